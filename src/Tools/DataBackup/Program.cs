/*
 * Main chooses a console mode or a GUI mode by whether any argument follows the executable path.
 * With arguments, it reads "backup" or "restore" and the token after "/location", drives FrmMain
 * through InitializeNoGui, ExecuteWork and WaitOnExecution in that order, and exits with 0 on
 * success or 1 on a missing option or any exception. Without arguments, it sets up Windows Forms,
 * warns and returns if Utility.IsRunningProcess reports the process name as running, and otherwise
 * runs FrmMain as a window.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Diagnostics;
using DALRITRO.Common;

namespace DALRITRO.Tools.DataBackup
{
    static class Program
    {
        private const string STR_BACK_UP_COMMAND = "backup";
        private const string STR_RESTORE_COMMAND = "restore";
        private const string STR_LOCATION = "/location";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string[] commandargs = Environment.GetCommandLineArgs();
            bool doBack = false;
            string strLocation = string.Empty;

            // GetCommandLineArgs puts the executable path at index 0, so a length above 1 means at
            // least one user argument.
            if (commandargs != null && commandargs.Length > 1)
            {
                int iBackup = Array.IndexOf(commandargs, STR_BACK_UP_COMMAND);
                int iRestore = Array.IndexOf(commandargs, STR_RESTORE_COMMAND);
                int iLocation = Array.IndexOf(commandargs, STR_LOCATION);

                // "backup" wins when both commands are given, so "backup restore /location X"
                // backs up.
                if (iBackup > -1)
                    doBack = true;
                else if (iRestore > -1 && iBackup == -1)
                    doBack = false;
                else
                {
                    Console.WriteLine("Neither backup or restore command options were passed, exiting.");
                    // Environment.Exit ends the process here, so the location check never runs
                    // without a command.
                    Environment.Exit(1);
                }
                // The location is the token directly after "/location".
                if (iLocation > -1 && commandargs.Length > iLocation + 1)
                    strLocation = commandargs[iLocation+1];
                else
                {
                    Console.WriteLine("Restore or backup path to the file location was not specified, exiting.");
                    Environment.Exit(1);
                }

                try
                {
                    FrmMain frmMain = new FrmMain();
                    frmMain.InitializeNoGui(doBack, strLocation);
                    // The form is set up for console use before the work starts, and Exit(0) is
                    // reached only after WaitOnExecution returns.
                    frmMain.ExecuteWork();
                    frmMain.WaitOnExecution();
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error in executing restore or back up: {0}", ex.ToString());
                    Environment.Exit(1);
                }
            }
            else
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.Automatic);

                // run one instance only
                string curProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                if (DALRITRO.Common.Utility.IsRunningProcess(curProcessName, true))
                {
                    string[] curProcessCommandLine = Utility.GetProcessCommandLine(curProcessName, Process.GetCurrentProcess().Id);
                    // The body returns on its first pass, so at most one warning is shown, and
                    // none if the array is empty.
                    for (int i = 0; i < curProcessCommandLine.Length; i++)
                    {
                        // The message box gets a TopMost form as its owner; that form itself is
                        // never shown.
                        Form dummyform = new Form();
                        dummyform.TopMost = true;
                        MessageBox.Show(dummyform, "The management server data backup and restoration tool is already running.", "Management Server Data Backup and Restoration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        dummyform = null;
                        return;
                    }
                }

                Application.Run(new FrmMain());
            }
        }
    }
}
