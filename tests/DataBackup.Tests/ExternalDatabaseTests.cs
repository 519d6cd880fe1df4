/*
 * Runs backup and restore against a server whose connection string points at a separate database
 * program on a free loopback port, its table held in a text file. The constructor gives each test
 * a fresh table, process and server; Dispose kills the process unless a test already ended it.
 * Rewriting the table between steps changes the version and owner the database reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DALRITRO.Common;
using Xunit;

namespace DataBackup.Tests
{
    /// <summary>
    /// A server whose database is the SQL Server stand-in, on a free port of this machine.
    /// </summary>
    public class ExternalDatabaseTests : IDisposable
    {
        private const string OwnerId = "5e0e8047-5a7d-4f1b-a3a4-c797d6fa41cf";
        private readonly string table = Path.Combine(TestServer.NewFolder(), "TBL_MISC.txt");
        private readonly Process database;
        private readonly TestServer server;

        public ExternalDatabaseTests()
        {
            // Port 0 makes the system pick a free port, which is read and then released for the
            // database program.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Table("1.0", null);
            string program = Path.Combine(TestServer.StubBuild("SqlServer"), "SqlServer.exe");
            database = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} sa S3cret! \"{2}\"", program, port, table))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The first output line must start with Listening before the server is installed
            // against that port.
            Assert.StartsWith("Listening", database.StandardOutput.ReadLine());
            server = new TestServer(string.Format("Data Source=127.0.0.1,{0};Initial Catalog=ManagementServer;User ID=sa;Password=S3cret!", port), "1.0");
        }

        private string Owner
        {
            // The owner is the second tab-separated column of the row whose ID is OwnerId.
            get { return File.ReadAllLines(table).Single(l => l.StartsWith(OwnerId)).Split('\t')[1]; }
        }

        public void Dispose()
        {
            if (!database.HasExited)
                database.Kill();
        }

        [Fact]
        public void BackupWarnsAndRestoreClaimsTheDatabase()
        {
            string backup = WindowJobTests.BackUp(server, external: true);

            WindowJobTests.Restore(server, backup);

            // Restore claims the database by recording this machine's fully qualified name as its
            // owner.
            Assert.Equal(Utility.GetFQDN(), Owner);
        }

        [Fact]
        public void RestoreIsRefusedUnlessTheDatabaseFitsAndIsFree()
        {
            string backup = WindowJobTests.BackUp(server, external: true);
            Directory.Delete(Path.Combine(server.Folder, "App_Data"), true);
            var window = new Window();

            // Refusals in turn: owned by another host, a version other than the backup's 1.0, then
            // no database at all.
            Table("1.0", "other.example");
            Assert.Equal("This database is currently being used by another management server (other.example).", WindowJobTests.Refusal(window, false, backup));
            Assert.Equal("other.example", Owner);
            Table("0.9", null);
            Assert.Equal("The database version does not match your server backup.", WindowJobTests.Refusal(window, false, backup));
            database.Kill();
            database.WaitForExit();
            Assert.Equal("Failed to verify the external database.", WindowJobTests.Refusal(window, false, backup));

            // App_Data, deleted beforehand, is still missing, so no refused restore copied
            // anything back, and the service keeps running.
            Assert.False(Directory.Exists(Path.Combine(server.Folder, "App_Data")));
            Assert.Equal("Running", server.Status);
            window.Do(f => f.Close());
            Assert.True(window.Closed());
        }

        private void Table(string version, string owner)
        {
            // The first data row holds the version and the OwnerId row the owner, written as \N
            // when there is none.
            File.WriteAllText(table, string.Format("ID\tContent\n266d75cd-f8b8-4f17-8eaa-b953923308a9\t{0}\n{1}\t{2}\n", version, OwnerId, owner ?? @"\N"));
        }
    }
}
