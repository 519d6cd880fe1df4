/*
 * Checks the configuration helpers and utility functions the tool relies on against real files,
 * registry keys and connection strings. Settings are written through one helper instance and read
 * through a fresh one, so the checks see what reached the file. Connection strings are built in
 * code and fed to the encryption and classification helpers.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using DALRITRO.Common;
using DALRITRO.Tools.DataBackup;
using Microsoft.Win32;
using ProductUpload.Utility;
using Xunit;

namespace DataBackup.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ConfigFileKeepsSettingsAndRefusesAMissingOrBrokenFile()
        {
            string file = Path.Combine(TestServer.NewFolder(), "settings.xml");
            // With false the file is created; with true it must already exist, as the missing-file
            // case shows.
            new ConfigFileHelper(file, false).SetAppSettings(new Dictionary<string, string> { { "A", "1" }, { "B", "2" } });
            new ConfigFileHelper(file, true).SetAppSettings(new Dictionary<string, string> { { "B", "3" } });

            // Only keys found in the file are filled: A and B get 1 and 3, and C keeps unset.
            var settings = new Dictionary<string, string> { { "A", "" }, { "B", "" }, { "C", "unset" } };
            new ConfigFileHelper(file, true).GetAppSettings(settings);
            Assert.Equal(new Dictionary<string, string> { { "A", "1" }, { "B", "3" }, { "C", "unset" } }, settings);

            Assert.ThrowsAny<IOException>(() => new ConfigFileHelper(file + ".missing", true));
            File.WriteAllText(file, "<configuration><appSettings>");
            // A truncated document fails in the constructor, before any read.
            Assert.Throws<XmlException>(() => new ConfigFileHelper(file, true));
        }

        [Fact]
        public void ServiceConfigSettersPersistAndTheConnectionStringIsRead()
        {
            var server = new TestServer();
            var config = new ServiceConfigFileHelper(server.Folder);
            config.SetClientCommAddress("a");
            config.SetDigitalSignature("b");
            config.SetSystemDisk("c");
            config.SetDatabaseDisk("d");

            config = new ServiceConfigFileHelper(server.Folder);
            Assert.Equal(new[] { "a", "b", "c", "d", "1.0" }, new[] { config.GetClientCommAddress(), config.GetDigitalSignature(), config.GetSystemDisk(), config.GetDatabaseDisk(), config.GetDatabaseVersion() });
            Assert.Equal(@".\SQLEXPRESS", config.GetConnectionString().DataSource);

            File.WriteAllText(config.ConfigFilePath, "<configuration><appSettings /></configuration>");
            // With no connection string entry the getter returns null, while a folder with no
            // config file fails in the constructor.
            Assert.Null(new ServiceConfigFileHelper(server.Folder).GetConnectionString());
            Assert.ThrowsAny<IOException>(() => new ServiceConfigFileHelper(TestServer.NewFolder()));
        }

        [Theory]
        [InlineData(@".\SQLEXPRESS", true)]
        [InlineData(@"(local)\SQLEXPRESS", true)]
        [InlineData(@"localhost\sqlexpress", true)]
        [InlineData(@"{0}\SQLEXPRESS", true)]
        [InlineData(@"otherhost\SQLEXPRESS", false)]
        [InlineData(@".\OTHER", false)]
        [InlineData(@"tcp:127.0.0.1,1433", false)]
        public void OnlyTheLocalExpressInstanceIsEmbedded(string dataSource, bool embedded)
        {
            // {0} becomes this machine's name, so the local host is matched as ., (local),
            // localhost or that name. The lower-case row shows host and instance are compared
            // without regard to case.
            var connectionString = new SqlConnectionStringBuilder { DataSource = string.Format(dataSource, Environment.MachineName) };
            Assert.Equal(embedded, ConnectionStringHelper.IsEmbeddedDatabase(connectionString));
        }

        [Fact]
        public void DecryptedConnectionStringHoldsThePlainPassword()
        {
            // Machine-scope DPAPI output in Base64; the semicolon and the non-ASCII letter
            // exercise quoting and UTF-8 decoding.
            string encrypted = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("pä55;word"), null, DataProtectionScope.LocalMachine));
            var connectionString = new SqlConnectionStringBuilder { DataSource = "db", UserID = "sa", Password = encrypted };

            SqlConnectionStringBuilder decrypted = ConfigFileHelper.DecryptConnectionString(connectionString);

            Assert.Equal("pä55;word", decrypted.Password);
            Assert.Equal("db", decrypted.DataSource);
            // The input builder keeps the encrypted password, so decryption works on a copy.
            Assert.Equal(encrypted, connectionString.Password);
            // The loggable form must not carry the plain password, checked here by its digits 55.
            Assert.DoesNotContain("55", ConnectionStringHelper.LoggableConnectionString(decrypted));
        }

        [Fact]
        public void CopyDirectoryCopiesEverythingAndOverwrites()
        {
            string source = TestServer.NewFolder();
            Directory.CreateDirectory(Path.Combine(source, "sub/deeper"));
            File.WriteAllText(Path.Combine(source, "top.txt"), "new");
            File.WriteAllText(Path.Combine(source, "sub/deeper/inner.txt"), "inner");
            string target = Path.Combine(TestServer.NewFolder(), "target");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "top.txt"), "old");

            // Nested folders are created under the target, and the existing top.txt is replaced.
            Utility.CopyDirectory(source, target);

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "top.txt")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(target, "sub/deeper/inner.txt")));
        }

        [Fact]
        public void ServicePathIsTheFolderOfTheRegisteredExecutable()
        {
            var server = new TestServer();
            Assert.Equal(server.Folder, Utility.GetServicePath("mbMgmtSvc"));

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\mbMgmtSvc"))
                key.SetValue("ImagePath", "\"/opt/server dir/server.exe\" -service");
            Assert.Equal("/opt/server dir", Utility.GetServicePath("mbMgmtSvc"));

            TestServer.Uninstall();
            // With the service key gone the result is an empty string rather than null or an
            // exception.
            Assert.Equal(string.Empty, Utility.GetServicePath("mbMgmtSvc"));
        }
    }
}
