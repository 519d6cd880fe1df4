/*
 * Reads and writes the management server's settings in the config file beside its executable. The
 * constructor has the base class load that file into its XmlDocument. GetConnectionString reads
 * connectionStrings from that document directly, while each named accessor goes through GetSetting
 * or SetSetting, which wrap one key in a dictionary for the base class's appSettings methods.
 */
namespace DALRITRO.Tools.DataBackup
{
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Xml;

    using DALRITRO.Common;

    /// <summary>
    /// The management server's own config file, in the server's folder.
    /// </summary>
    public class ServiceConfigFileHelper : ConfigFileHelper
    {
        /// <summary>
        /// Opens the config in servicePath; throws when it is missing or unreadable.
        /// </summary>
        public ServiceConfigFileHelper(string servicePath)
            : base(Path.Combine(servicePath, "DALRITRO.Server.WindowsService.exe.config"), true)
        {
        }

        /// <summary>
        /// The server's database connection string, null when the config holds none.
        /// </summary>
        public SqlConnectionStringBuilder GetConnectionString()
        {
            // Only the first entry counts, and its password is returned as stored, for
            // DecryptConnectionString to turn into plain text; an entry with no connectionString
            // attribute gives an empty builder, not null.
            XmlElement add = (XmlElement)this.Document.SelectSingleNode("/configuration/connectionStrings/add");
            return add == null ? null : new SqlConnectionStringBuilder(add.GetAttribute("connectionString"));
        }

        public string GetClientCommAddress() { return this.GetSetting("ClientCommAddress"); }

        public void SetClientCommAddress(string value) { this.SetSetting("ClientCommAddress", value); }

        public string GetDigitalSignature() { return this.GetSetting("DigitalSignature"); }

        public void SetDigitalSignature(string value) { this.SetSetting("DigitalSignature", value); }

        public string GetSystemDisk() { return this.GetSetting("SystemDisk"); }

        public void SetSystemDisk(string value) { this.SetSetting("SystemDisk", value); }

        public string GetDatabaseDisk() { return this.GetSetting("DatabaseDisk"); }

        public void SetDatabaseDisk(string value) { this.SetSetting("DatabaseDisk", value); }

        public string GetDatabaseVersion() { return this.GetSetting("DatabaseVersion"); }

        private string GetSetting(string key)
        {
            // Seeded with null so that a key missing from the file gives null; a key present
            // without a value attribute gives an empty string.
            var settings = new Dictionary<string, string> { { key, null } };
            this.GetAppSettings(settings);
            return settings[key];
        }

        private void SetSetting(string key, string value)
        {
            // Every call saves the whole file.
            this.SetAppSettings(new Dictionary<string, string> { { key, value } });
        }
    }
}
