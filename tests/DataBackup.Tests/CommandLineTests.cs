/*
 * Checks the tool's command-line paths: a backup run through the no-GUI form calls, and malformed
 * arguments run through the real executable. The first test drives the form on an STA thread the
 * way the command line does and answers its message boxes from the test thread. The second reads
 * the exit code and printed text of a separate process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DALRITRO.Tools.DataBackup;
using Xunit;

namespace DataBackup.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void BackupEndsOnlyOnceTheWorkIsDone()
        {
            var server = new TestServer();
            string location = TestServer.NewFolder();
            // Hands the form to the test thread before ExecuteWork starts, so the boxes it raises
            // can be found and answered while the worker thread waits.
            var built = new TaskCompletionSource<FrmMain>();
            // As Program.Main joins them for "backup /location DIR".
            var main = new Thread(() =>
            {
                var form = new FrmMain();
                form.InitializeNoGui(true, location);
                built.SetResult(form);
                form.ExecuteWork();
                form.WaitOnExecution();
            });
            main.SetApartmentState(ApartmentState.STA);
            main.Start();

            var window = new Window(built.Task.Result);
            Assert.Equal(GlobalStrings.BackupData_Message, window.Answer("Yes"));
            Assert.Equal(GlobalStrings.BackupBeenCompleted_Message, window.Answer("No"));
            // The join must succeed within 30 seconds, after both boxes were answered, so
            // WaitOnExecution returns once the work is done.
            Assert.True(main.Join(TimeSpan.FromSeconds(30)));

            Assert.Equal("Running", server.Status);
            string backup = Directory.GetDirectories(location).Single();
            // The backup holds the three copied folders, plus the config, the validation file and
            // its own MbmcBackupConfig.xml.
            Assert.Equal(new[] { "App_Data", "Data", "PackageTemplate" }, Directory.GetDirectories(backup).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "DALRITRO.Server.WindowsService.exe.config", "MbmcBackupConfig.xml", "Validation.dat" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Theory]
        [InlineData("something", "Neither backup or restore command options were passed, exiting.")]
        [InlineData("backup", "Restore or backup path to the file location was not specified, exiting.")]
        public void MistakesAreToldAndEndWithExitCodeOne(string argument, string message)
        {
            Tuple<int, string> run = TestServer.Run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataBackup.exe"), argument);
            Assert.Equal(Tuple.Create(1, message), Tuple.Create(run.Item1, run.Item2.Trim()));
        }
    }
}
