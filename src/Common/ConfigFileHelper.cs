using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DALRITRO.Common
{
    /// <summary>
    /// An XML file in .NET config layout: configuration/appSettings/add key value.
    /// </summary>
    public class ConfigFileHelper
    {
        private readonly XmlDocument document = new XmlDocument();

        /// <summary>
        /// Opens the file (loadExisting: it must exist and be well formed) or starts a new one.
        /// </summary>
        public ConfigFileHelper(string filePath, bool loadExisting)
        {
            ConfigFilePath = filePath;
            if (loadExisting)
                document.Load(filePath);
            else
                document.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings /></configuration>");
        }

        public string ConfigFilePath { get; private set; }

        protected XmlDocument Document
        {
            get { return document; }
        }

        /// <summary>
        /// Adds or replaces each key and saves the file.
        /// </summary>
        public void SetAppSettings(Dictionary<string, string> appSettings)
        {
            XmlElement section = (XmlElement)document.SelectSingleNode("/configuration/appSettings");
            if (section == null)
                section = (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("appSettings"));
            foreach (KeyValuePair<string, string> setting in appSettings)
            {
                XmlElement add = FindSetting(setting.Key);
                if (add == null)
                {
                    add = (XmlElement)section.AppendChild(document.CreateElement("add"));
                    add.SetAttribute("key", setting.Key);
                }
                add.SetAttribute("value", setting.Value);
            }
            document.Save(ConfigFilePath);
        }

        /// <summary>
        /// Fills in the value of each key the file holds; the others keep theirs.
        /// </summary>
        public void GetAppSettings(Dictionary<string, string> appSettings)
        {
            foreach (string key in new List<string>(appSettings.Keys))
            {
                XmlElement add = FindSetting(key);
                if (add != null)
                    appSettings[key] = add.GetAttribute("value");
            }
        }

        /// <summary>
        /// The management server keeps the SQL login password as Base64 of DPAPI (local machine
        /// scope) over its UTF-8 text; returns a copy holding the plain password.
        /// </summary>
        public static SqlConnectionStringBuilder DecryptConnectionString(SqlConnectionStringBuilder connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString.ConnectionString);
            if (!string.IsNullOrEmpty(builder.Password))
                builder.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(builder.Password), null, DataProtectionScope.LocalMachine));
            return builder;
        }

        private XmlElement FindSetting(string key)
        {
            foreach (XmlElement add in document.SelectNodes("/configuration/appSettings/add"))
            {
                if (add.GetAttribute("key") == key)
                    return add;
            }
            return null;
        }
    }
}
