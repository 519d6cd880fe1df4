/*
 * Checks window-level behaviour: finding another running copy of the tool, the Browse button's
 * folder dialog, and refusing to close while the backup completion box is open. The dialog test
 * reads the form's private folder dialog through reflection and polls it from the test thread.
 * This is needed because the modal dialog holds the form's UI thread until it closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DALRITRO.Common;
using DALRITRO.Tools.DataBackup;
using Xunit;

namespace DataBackup.Tests
{
    public class WindowControlTests
    {
        [Fact]
        public void ARunningDataBackupIsFoundByItsCommandLine()
        {
            // The other copy runs under mono, so it must be recognised through its command line;
            // the check is false before it starts and after it is killed.
            Assert.False(Utility.IsRunningProcess("DataBackup", true));
            using (Process other = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataBackup.exe") + "\"") { UseShellExecute = false }))
            {
                try
                {
                    Assert.True(Utility.IsRunningProcess("DataBackup", true));
                    Assert.Contains(Utility.GetProcessCommandLine(other.ProcessName, other.Id), token => token.EndsWith("DataBackup.exe"));
                    // A name that does not match gives an empty list even for the right process
                    // id.
                    Assert.Empty(Utility.GetProcessCommandLine("another name", other.Id));
                }
                finally
                {
                    other.Kill();
                    other.WaitForExit();
                }
            }
            Assert.False(Utility.IsRunningProcess("DataBackup", true));
        }

        [Fact]
        public void BrowseStartsFromTheBoxAndPutsTheChosenFolderThere()
        {
            string start = TestServer.NewFolder();
            var window = new Window();
            window.Do(f => f.Controls["txtPath"].Text = start);
            // BeginInvoke rather than Do, because the click opens a modal dialog and Invoke would
            // not return until it closed.
            window.Form.BeginInvoke(new Action(() => ((Button)window.Form.Controls["btnBrowse"]).PerformClick()));

            Form shown = null;
            while (shown == null)
                shown = window.Get(f => Application.OpenForms.Cast<Form>().SingleOrDefault(o => o.Text == "Browse For Folder"));
            TreeView tree = window.Get(f => shown.Controls.OfType<TreeView>().Single());
            var dialog = (FolderBrowserDialog)typeof(FrmMain).GetField("fbDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window.Form);
            // The dialog must open on the folder typed in the path box.
            Assert.True(SpinWait.SpinUntil(() => window.Get(f => dialog.SelectedPath) == start, 10000));

            // The user picks their own folder in the dialog's tree and clicks OK.
            string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Selecting Personal under the tree's first node must move SelectedPath to the user's
            // personal folder, which OK then copies to the path box.
            window.Do(f => tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Personal"));
            Assert.True(SpinWait.SpinUntil(() => window.Get(f => dialog.SelectedPath) == personal, 10000));
            window.Do(f => shown.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick());

            Assert.True(SpinWait.SpinUntil(() => window.Get(f => f.Controls["txtPath"].Text) == personal, 10000));
            window.Do(f => ((Button)f.Controls["btnCancel"]).PerformClick());
            Assert.True(window.Closed());
        }

        [Fact]
        public void ClosingIsRefusedWhileABackupRuns()
        {
            var server = new TestServer();
            var window = new Window();
            window.Start(true, TestServer.NewFolder());
            window.Answer("Yes");
            Assert.Equal(GlobalStrings.BackupBeenCompleted_Message, window.Showing());

            // Close is ignored while the completion box is open; the form goes only after the box
            // is answered with No.
            window.Do(f => f.Close());
            Assert.False(window.Get(f => f.IsDisposed));
            window.Click("No");
            Assert.True(window.Closed());
        }
    }
}
