/*
 * Runs whole backups and restores through the window and checks what reaches disk and the service.
 * BackUp and Restore, shared with ExternalDatabaseTests, start the action and answer each box in
 * the order the tool shows it. They require the service to be stopped while the completion box is
 * open and running again once the window has closed. Refusal answers one box with OK and leaves
 * the window open for the next attempt. A backup is the single folder created under the chosen
 * location, and that path is what a restore is given.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DALRITRO.Tools.DataBackup;
using Xunit;

namespace DataBackup.Tests
{
    public class WindowJobTests
    {
        [Fact]
        public void BackUpCopiesTheServerIntoATimestampedFolder()
        {
            var server = new TestServer();
            string backup = BackUp(server);

            // The folder name is MbmcData_ followed by an eight-digit date and a six-digit time.
            Assert.Matches(@"MbmcData_\d{8}_\d{6}$", backup);
            foreach (string part in new[] { "App_Data/Settings.txt", "Data/Signature.txt", "PackageTemplate/Template.txt", "DALRITRO.Server.WindowsService.exe.config", "Validation.dat" })
                Assert.Equal(File.ReadAllText(Path.Combine(server.Folder, part)), File.ReadAllText(Path.Combine(backup, part)));
            Dictionary<string, string> settings = XDocument.Load(Path.Combine(backup, "MbmcBackupConfig.xml"))
                .Descendants("add").ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
            // The backup config must hold at least these keys; Subset allows more.
            Assert.Subset(new HashSet<string>(settings.Keys), new HashSet<string> { "BackupTime", "HostName", "IPAddress1", "DataPath", "SignaturePath", "PackagePath", "ServerConfigFile", "ServerValidationFile" });
            // One of Domain or Workgroup must be present.
            Assert.True(settings.ContainsKey("Domain") || settings.ContainsKey("Workgroup"));
            Assert.Equal("localhost", settings["MEEServerAddress"]);
            Assert.Equal("2.1.0.0", settings["MEEVersion"]);
            Assert.Equal(server.Folder, settings["ServerPath"]);
        }

        [Fact]
        public void RestoreBringsTheBackupBackAndKeepsTheServersOwnSettings()
        {
            var server = new TestServer();
            string backup = BackUp(server);
            var config = new ServiceConfigFileHelper(server.Folder);
            // These settings change after the backup, so the restore can be seen to keep the
            // server's current values while taking DatabaseVersion back from the backup.
            config.SetDigitalSignature("own signature");
            config.SetSystemDisk("D:");
            config.SetDatabaseDisk("E:");
            config.SetClientCommAddress("own address");
            config.SetAppSettings(new Dictionary<string, string> { { "DatabaseVersion", "changed" } });
            // Deleting App_Data and changing Validation.dat make the restored copies
            // distinguishable from what was left.
            Directory.Delete(Path.Combine(server.Folder, "App_Data"), true);
            File.WriteAllText(Path.Combine(server.Folder, "Validation.dat"), "changed");

            Restore(server, backup);

            Assert.Equal(File.ReadAllText(Path.Combine(backup, "App_Data/Settings.txt")), File.ReadAllText(Path.Combine(server.Folder, "App_Data/Settings.txt")));
            Assert.Equal(File.ReadAllText(Path.Combine(backup, "Validation.dat")), File.ReadAllText(Path.Combine(server.Folder, "Validation.dat")));
            config = new ServiceConfigFileHelper(server.Folder);
            Assert.Equal("1.0", config.GetDatabaseVersion());
            Assert.Equal(new[] { "own signature", "D:", "E:", "own address" },
                new[] { config.GetDigitalSignature(), config.GetSystemDisk(), config.GetDatabaseDisk(), config.GetClientCommAddress() });
        }

        [Fact]
        public void BackupOfAServerWithoutAFolderRestores()
        {
            var server = new TestServer();
            Directory.Delete(Path.Combine(server.Folder, "PackageTemplate"), true);
            string backup = BackUp(server);
            // A folder missing from the server is simply absent from the backup, and restoring
            // that backup must still complete.
            Assert.False(Directory.Exists(Path.Combine(backup, "PackageTemplate")));

            Restore(server, backup);
        }

        [Fact]
        public void RefusalsShowTheirMessagesAndLeaveTheWindowOpen()
        {
            var server = new TestServer();
            string backup = BackUp(server);
            var window = new Window();

            // A location of only spaces counts as empty.
            Assert.Equal(GlobalStrings.BackupLocationCannotBeEmpty_Message, Refusal(window, true, "  "));
            Assert.Equal(GlobalStrings.BackupLocationInvalid_Message, Refusal(window, false, backup + "_missing"));

            string backupConfig = Path.Combine(backup, "MbmcBackupConfig.xml");
            string original = File.ReadAllText(backupConfig);
            // Changing the recorded version makes the backup not match the installed server; the
            // file is put back afterwards for the later cases.
            File.WriteAllText(backupConfig, original.Replace("2.1.0.0", "2.0.0.0"));
            Assert.Equal(GlobalStrings.BackupFileNotMatchServerInstallation_Message, Refusal(window, false, backup));
            File.WriteAllText(backupConfig, original);

            TestServer.Uninstall();
            // With the service uninstalled, both backup and restore are refused.
            Assert.Equal(GlobalStrings.ManagementServerNotInstalled_Message, Refusal(window, true, backup));
            Assert.Equal(GlobalStrings.ManagementServerNotInstalled_Message, Refusal(window, false, backup));

            Directory.Delete(Path.Combine(backup, "App_Data"), true);
            // The server is still uninstalled here, yet the missing App_Data is reported, so for a
            // restore the folder check comes before the installation check.
            Assert.Equal(string.Format(GlobalStrings.DirectoryNotFound_Message, Path.Combine(backup, "App_Data")), Refusal(window, false, backup));

            window.Do(f => ((System.Windows.Forms.Button)f.Controls["btnCancel"]).PerformClick());
            Assert.True(window.Closed());
        }

        /// <summary>Backs the server up through the window; returns the backup folder.</summary>
        internal static string BackUp(TestServer server, bool external = false)
        {
            string location = TestServer.NewFolder();
            var window = new Window();
            window.Start(true, location);
            Assert.Equal(GlobalStrings.BackupData_Message, window.Answer("Yes"));
            if (external)
                Assert.Equal(GlobalStrings.ManagementServerUseExternalDatabase_Message, window.Answer("OK"));
            // Showing, not Answer, so the service status is read while the completion box is still
            // open.
            Assert.Equal(GlobalStrings.BackupBeenCompleted_Message, window.Showing());
            Assert.Equal("Stopped", server.Status);
            // Answering No closes the window, after which the service must be running again.
            window.Click("No");
            Assert.True(window.Closed());
            Assert.Equal("Running", server.Status);
            return Directory.GetDirectories(location).Single();
        }

        /// <summary>Restores the backup through the window.</summary>
        internal static void Restore(TestServer server, string backup)
        {
            var window = new Window();
            window.Start(false, backup);
            Assert.Equal(GlobalStrings.RestoreData_Message, window.Answer("Yes"));
            Assert.Equal(GlobalStrings.RestorationBeenCompleted_Message, window.Showing());
            Assert.Equal("Stopped", server.Status);
            // The restore's completion box is answered with OK, not No.
            window.Click("OK");
            Assert.True(window.Closed());
            Assert.Equal("Running", server.Status);
        }

        internal static string Refusal(Window window, bool backup, string location)
        {
            window.Start(backup, location);
            // The refusal box is answered with OK and the window stays open, so one window serves
            // several refusals.
            return window.Answer("OK");
        }
    }
}
