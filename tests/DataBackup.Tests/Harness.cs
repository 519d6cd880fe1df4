using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DALRITRO.Tools.DataBackup;
using Microsoft.Win32;
using Xunit;

// The window tests share one display and one registry: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataBackup.Tests
{
    /// <summary>
    /// The stand-in management server, installed afresh into a folder of its own, in a registry
    /// hive of the tests' own.
    /// </summary>
    internal sealed class TestServer
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private static readonly string ServiceKey = @"SYSTEM\CurrentControlSet\Services\mbMgmtSvc";

        static TestServer()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public TestServer(params string[] installArguments)
        {
            Folder = NewFolder();
            DALRITRO.Common.Utility.CopyDirectory(StubBuild("ManagementServer"), Folder);
            File.Copy(Path.Combine(Root, "stubs/ManagementServer/App.config"), Path.Combine(Folder, "DALRITRO.Server.WindowsService.exe.config"), true);
            var install = Run("mono", new[] { Path.Combine(Folder, "DALRITRO.Server.WindowsService.exe"), "/install" }.Concat(installArguments).ToArray());
            Assert.Equal(0, install.Item1);
        }

        public string Folder { get; private set; }

        public string Status
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKey))
                    return (string)key.GetValue("Status");
            }
        }

        public static void Uninstall()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        }

        /// <summary>The folder a stand-in in stubs/ is built into, beside these tests.</summary>
        public static string StubBuild(string stub)
        {
            return Path.Combine(Root, "stubs", stub, "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "DataBackup.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs a program to its end: its exit code and what it printed.</summary>
        public static Tuple<int, string> Run(string program, params string[] arguments)
        {
            var start = new ProcessStartInfo(program, string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }
    }

    /// <summary>
    /// The tool's window on a UI thread of its own, as Program.Main runs it; its message boxes
    /// are answered as a user would, through their buttons.
    /// </summary>
    internal sealed class Window
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        public Window()
        {
            var shown = new ManualResetEventSlim();
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    Form = new FrmMain();
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                }
                catch (Exception e)
                {
                    failure = e;
                    shown.Set();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(Timeout), "The window did not open.");
            Assert.Null(failure);
        }

        /// <summary>A window whose form is built and driven by the caller's own UI thread.</summary>
        public Window(FrmMain form)
        {
            Form = form;
        }

        public FrmMain Form { get; private set; }

        public T Get<T>(Func<FrmMain, T> read)
        {
            return (T)Form.Invoke(read, Form);
        }

        public void Do(Action<FrmMain> action)
        {
            Form.Invoke(action, Form);
        }

        /// <summary>Chooses the action and the location, and clicks Start.</summary>
        public void Start(bool backup, string location)
        {
            Do(f =>
            {
                ((RadioButton)f.Controls[backup ? "rbBackup" : "rbRestore"]).Checked = true;
                f.Controls["txtPath"].Text = location;
                ((Button)f.Controls["btnExecute"]).PerformClick();
            });
        }

        /// <summary>Waits for the next message box, clicks its button and returns its text.</summary>
        public string Answer(string button)
        {
            string text = Showing();
            Click(button);
            return text;
        }

        /// <summary>Waits for a message box and returns its text.</summary>
        public string Showing()
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < Timeout)
            {
                string text = Get(f => Box() == null ? null
                    : (string)Box().GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Box()));
                if (text != null)
                    return text;
                Thread.Sleep(50);
            }
            throw new TimeoutException("No message box showed.");
        }

        /// <summary>Clicks a button of the message box that shows, and waits until it has gone.</summary>
        public void Click(string button)
        {
            Form box = Get(f => Box());
            Do(f => box.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick());
            while (box.Visible)
                Thread.Sleep(20);
        }

        private static Form Box()
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.GetType().Name == "MessageBoxForm" && o.Visible);
        }

        /// <summary>True once the window has closed.</summary>
        public bool Closed()
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Form.IsDisposed && watch.Elapsed < Timeout)
                Thread.Sleep(20);
            return Form.IsDisposed;
        }
    }
}
