/*
 * Backs up and restores an installed Windows service's data folders, service config file and
 * validation file, either through this dialog or from a headless caller that calls
 * InitializeNoGui, ExecuteWork and WaitOnExecution in that order. The Start button runs BackupData
 * or RestoreData on a background thread held in the thread field, and every message box and
 * control change from that thread goes back to the UI thread through Invoke or BeginInvoke. Both
 * workers check their inputs first, then disable the controls, stop the service, copy files, and
 * in a finally block restart the service and re-enable the controls, closing the form only after a
 * successful run. Backup writes an XML settings file next to the copies, and restore reads it to
 * find what to copy back. Restore also requires the installed executable version to match and, for
 * an external database, checks and rewrites a server-identity row in TBL_MISC.
 */
namespace DALRITRO.Tools.DataBackup
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    using System.Data.SqlClient;

    using ProductUpload.Utility;

    using DALRITRO.Common;


    /// <summary>
    /// Main Form.
    /// </summary>
    public partial class FrmMain : Form
    {
        #region Class Members

        /// <summary>
        /// These relative names are used two ways: combined with the service folder as copy sources
        /// on backup, and written into the backup settings so restore can resolve them against the
        /// backup folder. For example, "App_Data" is read from the service folder and lands as the
        /// App_Data folder inside the timestamped backup folder.
        /// </summary>
        private const string MEEDataPath = "App_Data";
        private const string MEESignaturePath = "Data";
        private const string MEEPackagePath = "PackageTemplate";
        private const string MEEServiceConfigPath = "DALRITRO.Server.WindowsService.exe.config";
        private const string MEEValidationPath = "Validation.dat";

        /// <summary>
        /// Caption of every message box that MsgBox shows from either worker.
        /// </summary>
        private const string SolutionName = "Management Server Data Backup and Restoration";
        /// <summary>
        /// Service name given to Utility to find the install folder and to stop and start the
        /// service around each run.
        /// </summary>
        private const string ServiceId = "mbMgmtSvc";
        /// <summary>
        /// ID of the TBL_MISC row whose Content ValidateDatabase compares with the database version
        /// read from the installed service config.
        /// </summary>
        private const string SchemaVersionId = "266d75cd-f8b8-4f17-8eaa-b953923308a9";
        /// <summary>
        /// ID of the TBL_MISC row holding a server FQDN. ValidateDatabase reads it,
        /// UpdateOtherDBMEEServerInfo writes this machine's FQDN into it, and ResetMEEServerInfo
        /// blanks it.
        /// </summary>
        private const string MEEServerInfoFQDN = "5e0e8047-5a7d-4f1b-a3a4-c797d6fa41cf";
 

        /// <summary>
        /// Worker running BackupData or RestoreData. It is null until the first Start, each click
        /// replaces it, and WaitOnExecution polls it.
        /// </summary>
        private System.Threading.Thread thread;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="FrmMain"/> class.
        /// </summary>
        public FrmMain ()
        {
            // Builds the designer controls, with rbBackup checked at start so Start defaults to
            // backup.
            InitializeComponent();
        }


        #region No GUI Entry

        /// <summary>
        /// Initializes the specified back up.
        /// </summary>
        /// <param name="backUp">if set to <c>true</c> [back up].</param>
        /// <param name="path">The path.</param>
        internal void InitializeNoGui(bool backUp, string path)
        {
            // The path and mode are put into the controls because the worker methods read them
            // from the controls, not from arguments.
            this.txtPath.Text = path;
            this.rbBackup.Checked = backUp;

            if (!backUp)
            {
                // Unchecking rbBackup on its own could leave neither radio button checked, so
                // rbRestore is checked to keep the pair consistent. btnExecute_Click itself only
                // reads rbBackup.
                this.rbRestore.Checked = true;
            }

            // The form is never shown, yet the worker reaches it through Invoke: give it its handle.
            this.CreateHandle();
        }
        /// <summary>
        /// Executes the work.
        /// </summary>
        internal void ExecuteWork()
        {
            // An empty path starts nothing. On a fresh form, thread then stays null and
            // WaitOnExecution returns at once.
            if (!string.IsNullOrEmpty(this.txtPath.Text))
            {
                // Null sender and arguments are fine here because btnExecute_Click reads neither.
                this.btnExecute_Click(null, null);
            }
        }
        /// <summary>
        /// Waits the on execution.
        /// </summary>
        internal void WaitOnExecution()
        {
            // Waits until the worker has ended, letting its Invoke and BeginInvoke calls through
            // to the form meanwhile, so that the UI thread never blocks on the worker.
            while (this.thread != null
                && this.thread.IsAlive)
            {
                // Join with a 50 ms timeout returns early while the worker is alive, so a pending
                // Invoke from the worker, such as a MsgBox prompt or the control disabling, waits
                // at most about that long before DoEvents serves it.
                this.thread.Join(System.TimeSpan.FromMilliseconds(50));
                Application.DoEvents();
            }
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// Handles the Click event of the btnBrowse control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // Seeds the folder dialog with the typed path. An empty box leaves the dialog's
            // previous selection in place.
            if(this.txtPath.Text.Length > 0)
            {
                this.fbDialog.SelectedPath = this.txtPath.Text;
            }
            
            // Replaces the description set by the designer each time the dialog opens.
            this.fbDialog.Description = "Please select the backup location.";

            // Only OK changes the text box. A cancelled dialog keeps whatever path was typed.
            if (DialogResult.OK ==  fbDialog.ShowDialog())
            {
                if (this.rbBackup.Checked)
                {
                    this.txtPath.Text =
                        this.fbDialog.SelectedPath;
                }
                else
                {
                    this.txtPath.Text =
                        this.fbDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the btnExecute control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void btnExecute_Click(object sender, EventArgs e)
        {
            // Only rbBackup is consulted, so any state in which it is unchecked runs a restore.
            if (this.rbBackup.Checked)
            {
                // Each click replaces the thread field, so WaitOnExecution only tracks the latest
                // worker.
                this.thread = new Thread(BackupData);
            }
            else
            {
                // Restore
                this.thread = new Thread(RestoreData);
            }
            // A background thread does not keep the process alive on its own. The click returns at
            // once, and the worker disables the controls itself through Invoke.
            this.thread.IsBackground = true;
            this.thread.Start();
        }


        /// <summary>
        /// Handles the Click event of the btnCancel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Close goes through FrmMain_FormClosing, which refuses to close while a run has
            // btnExecute disabled.
            this.Close();
        }


        /// <summary>
        /// Backups the data.
        /// </summary>
        private void BackupData()
        {
            // Check the target path.
            string backupBasePath = this.txtPath.Text.Trim();
            // Every check before the try block returns without stopping the service or changing
            // the controls. Because these returns come before the try, the finally block does not
            // run for them.
            if (backupBasePath.Length == 0)
            {
                MsgBox(
                    GlobalStrings.BackupLocationCannotBeEmpty_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                    return;
            }

            // A path that fails Utility.DirectoryIsValid is refused with a warning, the same way
            // an empty one is.
            if (!Utility.DirectoryIsValid(backupBasePath))
            {
                MsgBox(
                    GlobalStrings.BackupLocationInvalid_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Get the server directory
            string sctBasePath = Utility.GetServicePath(ServiceId);
            // A null or empty install path for ServiceId is reported as the server not being
            // installed.
            if (string.IsNullOrEmpty(sctBasePath))
            {
                MsgBox(
                    GlobalStrings.ManagementServerNotInstalled_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Confirm the directory is correct
            if (!Directory.Exists(sctBasePath))
            {
                MsgBox(GlobalStrings.ManagementServerPathInvalid_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // get the config file
            ServiceConfigFileHelper sctConfigFileHelper;
            try
            {
                // Any exception from opening the installed service config is logged in full and
                // shown to the user only as an invalid server path.
                sctConfigFileHelper =
                    new ServiceConfigFileHelper(sctBasePath);
            } 
            catch (Exception ex)
		    {
                    Trace.WriteLine(string.Format("Could not open the service config file: {0}", ex));
                    MsgBox(GlobalStrings.ManagementServerPathInvalid_Message,
                        SolutionName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
            }

            SqlConnectionStringBuilder connectionString =
                sctConfigFileHelper.GetConnectionString();
            // A config without a readable connection string is treated as a broken install, and
            // the backup stops here.
            if(connectionString == null)
            {
                MsgBox(
                    GlobalStrings.ManagementServerPathInvalid_Message,
                    SolutionName, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
    
            // MsgBox blocks this worker until the user answers. No aborts before anything is
            // stopped or written.
            if (DialogResult.No == MsgBox(GlobalStrings.BackupData_Message, 
                SolutionName, 
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Question))
            {
                return;
            }

            // An external database only produces a warning and the backup goes on. This method
            // copies files and folders only and never reads the database contents.
            if (!ConnectionStringHelper.IsEmbeddedDatabase(connectionString))
            {
                MsgBox(
                    GlobalStrings.ManagementServerUseExternalDatabase_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            // Set only after the last copy succeeds. The lambda posted in finally reads it to
            // decide whether to close the form.
            var isSuccess = false;
            try
            {
                // Invoke is synchronous, so the controls are disabled before the service stops. A
                // disabled btnExecute also makes FrmMain_FormClosing refuse to close until the
                // finally block re-enables it.
                this.Invoke(new Action(() =>
                    {
                        this.lblAction.Enabled = false;
                        this.lblPath.Enabled = false;
                        this.txtPath.Enabled = false;
                        this.btnBrowse.Enabled = false;
                        this.btnExecute.Enabled = false;
                        this.btnCancel.Enabled = false;
                        this.rbBackup.Enabled = false;
                        this.rbRestore.Enabled = false;

                        this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                    }));
                // Stop the service
                Utility.StopService(ServiceId);

                string clientCommAddress = sctConfigFileHelper.GetClientCommAddress();

                // Version of the installed service executable. Restore refuses any backup whose
                // recorded version string differs from the installed one.
                string meeVersion = 
                    Utility.GetFileVersion(
                        Path.Combine(
                        sctBasePath,
                        "DALRITRO.Server.WindowsService.exe"));
                
                string dataPath = 
                    Path.Combine(sctBasePath, MEEDataPath);
                string signaturePath = Path.Combine(sctBasePath,MEESignaturePath);
                string packagePath = Path.Combine(sctBasePath, MEEPackagePath);

                string hostName = ClientHostInfo.GetHostName();
                string domain = ClientHostInfo.GetDomain();
                bool isInDomain = ClientHostInfo.IsInDomain();
                string[] ipAddresses = Utility.GetLocalIPV4ArrayAddress();

                // Create the backup directory
                DateTime backupTime = DateTime.Now;
                // The name is "MbmcData_" followed by year, month, day, an underscore, then
                // 24-hour hours, minutes and seconds. The en-US culture keeps the digits and
                // calendar the same under any user locale. Two runs within the same second map to
                // the same folder, where the non-overwriting File.Copy of the config would throw
                // into the catch.
                string directoryName =
                    string.Format("MbmcData_{0}",
                    backupTime.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.GetCultureInfo("en-US")));
                backupBasePath = Path.Combine(
                    backupBasePath, directoryName);

                string configFilePath =
                    Path.Combine(backupBasePath,
                    "MbmcBackupConfig.xml");

                // Copy the config file
                var appSettings =
                    new Dictionary<string, string>();
                // "O" is the round-trip format, which keeps the local offset. RestoreData asks for
                // MEEVersion, the three folder keys and the two file keys. BackupTime, ServerPath,
                // HostName, Domain or Workgroup, and the IPAddress keys are only recorded.
                appSettings.Add("BackupTime", backupTime.ToString("O"));
                appSettings.Add("MEEServerAddress", clientCommAddress);
                appSettings.Add("MEEVersion", meeVersion);

                appSettings.Add("ServerPath", sctBasePath);
                appSettings.Add("HostName", hostName);
                // Exactly one of Domain or Workgroup is written, and both take their value from
                // ClientHostInfo.GetDomain.
                if(isInDomain)
                    appSettings.Add("Domain", domain);
                else
                    appSettings.Add("Workgroup", domain);
                
                if(ipAddresses != null)
                {
                    // Addresses are numbered from 1, so two addresses give IPAddress1 and
                    // IPAddress2. A null array adds no keys, which matters because Dictionary.Add
                    // throws on a duplicate key.
                    for (int i = 0, n = ipAddresses.Length; i < n; i++)
                    {
                        appSettings.Add(
                            "IPAddress" + (i + 1).ToString(),
                            ipAddresses[i]);
                    }
                }

                // Check the data path
                if(!Directory.Exists(dataPath))
                {
                    // A missing source folder is recorded as empty, in the settings too, so the
                    // copy step is skipped here and the entry is skipped on restore.
                    dataPath = "";
                }
                // Stores the relative name rather than the absolute source, so restore can combine
                // it with whatever folder the backup is opened from. For example, source
                // S\App_Data is recorded as "App_Data" and later read from B\App_Data.
                appSettings.Add("DataPath", dataPath.Length > 0 ? MEEDataPath : "");

                // Check the signature path
                if(!Directory.Exists(signaturePath))
                {
                    signaturePath = "";
                }
                appSettings.Add(
                    "SignaturePath", signaturePath.Length > 0 ? MEESignaturePath : "");

                // Check the package path
                if (!Directory.Exists(packagePath))
                {
                    packagePath = "";
                }
                appSettings.Add(
                    "PackagePath", packagePath.Length > 0 ? MEEPackagePath : "");

                // Both file names are recorded even when the validation file does not exist.
                // Restore requires the config file but checks the validation file again before
                // copying it.
                appSettings.Add(
                    "ServerConfigFile", MEEServiceConfigPath);
                appSettings.Add(
                    "ServerValidationFile", MEEValidationPath);

                // CreateDirectory also creates missing parent folders and does not fail if the
                // folder already exists. The settings file below needs this folder to exist.
                Directory.CreateDirectory(backupBasePath);

                ConfigFileHelper backupConfigHelper =
                    new ConfigFileHelper(
                    configFilePath, false);
                // save
                backupConfigHelper.SetAppSettings(appSettings);

                // Do the backup
                // 1. Data File
                if (dataPath.Length > 0)
                {
                    // Each folder is copied only if it existed at check time, keeping its relative
                    // name inside the timestamped folder.
                    Utility.CopyDirectory(
                        dataPath, Path.Combine(
                        backupBasePath, MEEDataPath));
                }
                // 2. Signature file
                if (signaturePath.Length > 0)
                {
                    Utility.CopyDirectory(
                        signaturePath, Path.Combine(
                        backupBasePath, MEESignaturePath));
                }
                // 3. Package Template
                if (packagePath.Length > 0)
                {
                    Utility.CopyDirectory(
                        packagePath, Path.Combine(
                        backupBasePath, MEEPackagePath));
                }
                // 4. Config File
                File.Copy(
                    sctConfigFileHelper.ConfigFilePath,
                    Path.Combine(backupBasePath, MEEServiceConfigPath));
                // 5. Validatation file
                string validationFile =
                    Path.Combine(sctBasePath, MEEValidationPath);
                // The validation file is optional and is copied only when present.
                if (File.Exists(validationFile))
                {
                    File.Copy(validationFile,
                        Path.Combine(
                        backupBasePath, MEEValidationPath));
                }

                // Set before the completion prompt, so the form still closes even if opening the
                // folder afterwards throws.
                isSuccess = true;
                
                if (DialogResult.Yes == MsgBox(GlobalStrings.BackupBeenCompleted_Message,
                    SolutionName,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question))
                {
                    // Open the folder.
                    backupBasePath = Path.Combine(Path.GetDirectoryName(backupBasePath), directoryName);
                    Process.Start(backupBasePath);
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the trace and only its message to the user. The
                // return still runs the finally block, which restarts the service.
                Trace.WriteLine(string.Format("There was a problem backing up: {0}", ex));
                MsgBox(
                    ex.Message, 
                    SolutionName,
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
                return;
            }
            finally
            {
                // Start it up
                this.TryStartService();

                // BeginInvoke posts the lambda and lets this worker end without waiting. Inside
                // it, btnExecute is re-enabled before Close, which lets FrmMain_FormClosing allow
                // the close on success.
                this.BeginInvoke(new Action(() =>
                {
                    this.lblAction.Enabled = true;
                    this.lblPath.Enabled = true;
                    this.txtPath.Enabled = true;
                    this.btnBrowse.Enabled = true;
                    this.btnExecute.Enabled = true;
                    this.btnCancel.Enabled = true;
                    this.rbBackup.Enabled = true;
                    this.rbRestore.Enabled = true;

                    this.Cursor = System.Windows.Forms.Cursors.Default;

                    if (isSuccess)
                    {
                        this.Close();
                    }
                }));

            }
        }


        /// <summary>
        /// Restores the data.
        /// </summary>
        private void RestoreData()
        {
            // Check the target path.
            string backupBasePath = this.txtPath.Text.Trim();
            // As in BackupData, all checks up to the confirmation prompt come before the try, so a
            // failed check leaves the service running and the controls untouched.
            if(backupBasePath.Length == 0)
            {
                MsgBox(
                    GlobalStrings.BackupLocationCannotBeEmpty_Message,
                    SolutionName, 
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                    return;
            }

            if (!Utility.DirectoryIsValid(backupBasePath))
            {
                MsgBox(
                    GlobalStrings.BackupLocationInvalid_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Open the config file
            ConfigFileHelper backupConfigFileHelper;
            try
            {
                // Any exception from opening the settings file in the chosen folder is logged and
                // shown as an invalid backup location.
                backupConfigFileHelper =
                    new ConfigFileHelper(
                    Path.Combine(
                        backupBasePath, "MbmcBackupConfig.xml"), 
                        true);
            }
            catch(Exception ex)
            {
                Trace.WriteLine(string.Format("There was a problem opening the backup config file: {0}", ex));
                MsgBox(GlobalStrings.BackupLocationInvalid_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Each key is seeded with an empty value before GetAppSettings is called. The checks
            // below treat a key that is still empty afterwards as absent.
            Dictionary<string, string> appSettings = 
                new Dictionary<string, string>();
            appSettings.Add("MEEServerAddress", "");
            appSettings.Add("MEEVersion", "");
            appSettings.Add("DataPath", "");
            appSettings.Add("SignaturePath", "");
            appSettings.Add("PackagePath", "");
            appSettings.Add("ServerConfigFile", "");
            appSettings.Add("ServerValidationFile", "");

            backupConfigFileHelper.GetAppSettings(appSettings);

            // Get the server version
            string meeVersion = appSettings["MEEVersion"];
            // An empty MEEVersion means the folder is not treated as a backup, and the restore
            // stops.
            if(string.IsNullOrEmpty(meeVersion))
            {
                MsgBox(GlobalStrings.BackupLocationInvalid_Message,
                    SolutionName, 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
                return;
            }

            // Confirm the data exists
            string dataPath = appSettings["DataPath"];
            // An empty DataPath means the backup recorded no such folder, so there is nothing to
            // check or copy. A non-empty one, such as "App_Data", must exist as a folder under
            // backupBasePath or the restore stops.
            if(!string.IsNullOrEmpty(dataPath))
            {
                dataPath = Path.Combine(
                    backupBasePath, dataPath);
                if(!Directory.Exists(dataPath))
                {
                    MsgBox(string.Format(GlobalStrings.DirectoryNotFound_Message, dataPath), 
                        SolutionName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }

            // Confirm the signature exists
            string signaturePath = appSettings["SignaturePath"];
            // Same rule as DataPath, applied to the signature folder.
            if (!string.IsNullOrEmpty(signaturePath))
            {
                signaturePath = Path.Combine(
                    backupBasePath, signaturePath);
                if (!Directory.Exists(signaturePath))
                {
                    MsgBox(string.Format(
                        GlobalStrings.DirectoryNotFound_Message, 
                        signaturePath), SolutionName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }

            // Confirm the package template exists
            string packagePath = appSettings["PackagePath"];
            // Same rule as DataPath, applied to the package template folder.
            if (!string.IsNullOrEmpty(packagePath))
            {
                packagePath = Path.Combine(
                    backupBasePath, packagePath);
                if (!Directory.Exists(packagePath))
                {
                    MsgBox(string.Format(
                        GlobalStrings.DirectoryNotFound_Message, 
                        packagePath), 
                        SolutionName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }

            // Confirm the config file exists
            string serverConfigFile =
                appSettings["ServerConfigFile"];
            // Same rule for the service config, except that it must exist as a file.
            if (!string.IsNullOrEmpty(serverConfigFile))
            {
                serverConfigFile = Path.Combine(
                    backupBasePath, serverConfigFile);
                if (!File.Exists(serverConfigFile))
                {
                    MsgBox(string.Format(
                        GlobalStrings.FileNotFound_Message, 
                        serverConfigFile), 
                        SolutionName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }

            // The validation file may not exists
            string validationFile =
                appSettings["ServerValidationFile"];
            // Only resolved here and not required to exist. Its existence is checked again just
            // before it is copied.
            if (!string.IsNullOrEmpty(validationFile))
            {
                validationFile = Path.Combine(
                    backupBasePath, validationFile);
            }

            // Confirm the server is installed
            string servicePath =
                Utility.GetServicePath(ServiceId);
            // Install location of the running system's service, which becomes the destination of
            // every copy.
            if(string.IsNullOrEmpty(servicePath))
            {
                MsgBox(GlobalStrings.ManagementServerNotInstalled_Message,
                    SolutionName, 
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Confirm that the server directory exists.
            if(!Directory.Exists(servicePath))
            {
                MsgBox(GlobalStrings.ManagementServerPathInvalid_Message,
                    SolutionName, 
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Exact string comparison between the installed executable's version and the version
            // recorded at backup time. Any difference refuses the restore.
            if(Utility.GetFileVersion(Path.Combine(servicePath,
                "DALRITRO.Server.WindowsService.exe")) != meeVersion)
            {
                MsgBox(GlobalStrings.BackupFileNotMatchServerInstallation_Message,
                    SolutionName, 
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Check access to the database

            // get the config file
            ServiceConfigFileHelper sctConfigFileHelper = null;
            // Opens the installed service config, not the one in the backup. Its connection string
            // drives the database checks below.
            try
            {
                sctConfigFileHelper =
                    new ServiceConfigFileHelper(servicePath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Could not open service config file: {0}", ex));
                MsgBox(GlobalStrings.ManagementServerPathInvalid_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            SqlConnectionStringBuilder connectionString =
                sctConfigFileHelper.GetConnectionString();
            if (connectionString == null)
            {
                MsgBox(GlobalStrings.ManagementServerPathInvalid_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            // This machine's FQDN, compared with the TBL_MISC row by ValidateDatabase and written
            // to it by UpdateOtherDBMEEServerInfo.
            string fqdn = Utility.GetFQDN();

            // An embedded database skips the version and server-identity checks entirely.
            if(!ConnectionStringHelper.IsEmbeddedDatabase(connectionString))
            {
                // Check the version first.
                string dbVersion = sctConfigFileHelper.GetDatabaseVersion();
                // An empty database version from the installed config stops the restore before any
                // query runs.
                if (string.IsNullOrEmpty(dbVersion))
                {
                    MsgBox(GlobalStrings.ManagementServerPathInvalid_Message,
                        SolutionName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Replaced with its decrypted form before use. This decrypted builder is later
                // passed to UpdateOtherDBMEEServerInfo.
                connectionString =
                    ConfigFileHelper.DecryptConnectionString(connectionString);

                // ValidateDatabase shows its own message on failure, so this line only returns.
                if (!this.ValidateDatabase(connectionString, dbVersion, fqdn))
                    return;
            }

            // The confirmation comes after every check, so answering No leaves everything as it
            // was.
            if (DialogResult.No == MsgBox(GlobalStrings.RestoreData_Message, 
                SolutionName, 
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Question))
            {
                return;
            }

            // Remember the current settings.
            string digitalSignature = 
                sctConfigFileHelper.GetDigitalSignature();
            // These values are read from the installed config before the backup copy overwrites
            // it. They are written back afterwards, so the restored config keeps this machine's
            // signature, disks and client address.
            string systemDisk =
                sctConfigFileHelper.GetSystemDisk();
            string databaseDisk =
                sctConfigFileHelper.GetDatabaseDisk();
            string clientCommAddress =
                sctConfigFileHelper.GetClientCommAddress();

            var isSuccess = false;
            try
            {
                // Same as in BackupData: the controls are disabled synchronously before the
                // service stops, which also blocks closing the form.
                this.Invoke(new Action(() =>
                {
                    this.lblAction.Enabled = false;
                    this.lblPath.Enabled = false;
                    this.txtPath.Enabled = false;
                    this.btnBrowse.Enabled = false;
                    this.btnExecute.Enabled = false;
                    this.btnCancel.Enabled = false;
                    this.rbBackup.Enabled = false;
                    this.rbRestore.Enabled = false;

                    this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                }));
                // Stop the service
                Utility.StopService(ServiceId);

                // Reset the database connection string
                SqlConnectionStringBuilder connectionString2 = sctConfigFileHelper.GetConnectionString();
                // Read again from the installed config. If it names an external database, that
                // database's FQDN row is blanked, and an error there is shown without stopping the
                // restore.
                if (connectionString2 != null && !ConnectionStringHelper.IsEmbeddedDatabase(connectionString2))
                {
                    try
                    {
                        connectionString2 = ConfigFileHelper.DecryptConnectionString(connectionString2);
                        ResetMEEServerInfo(connectionString2);
                    }
                    catch (Exception ex)
                    {
                        MsgBox(
                            ex.Message,
                            SolutionName,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }

                if(!ConnectionStringHelper.IsEmbeddedDatabase(connectionString))
                {
                    // Writes this machine's FQDN into the FQDN row through the connection string
                    // decrypted earlier. Unlike the reset above, an error here is not caught
                    // locally and goes to the outer catch before any file is copied.
                    UpdateOtherDBMEEServerInfo(
                        connectionString, fqdn);
                }

                // Do the restore
                // 1. Data File
                if (!string.IsNullOrEmpty(dataPath))
                {
                    // Copies each recorded folder from the backup back into the service folder
                    // under the same relative name.
                    Utility.CopyDirectory(
                        dataPath, Path.Combine(
                        servicePath, MEEDataPath));
                }
                // 2. Signature File
                if (!string.IsNullOrEmpty(signaturePath))
                {
                    Utility.CopyDirectory(
                        signaturePath, Path.Combine(
                        servicePath, MEESignaturePath));
                }
                // 3. Package File
                if (!string.IsNullOrEmpty(packagePath))
                {
                    Utility.CopyDirectory(
                        packagePath, Path.Combine(
                        servicePath, MEEPackagePath));
                }
                // 4. Config File
                if (!string.IsNullOrEmpty(serverConfigFile))
                {
                    // Overwrite is true here because the target config always exists in an
                    // installed service folder.
                    File.Copy(
                        serverConfigFile,
                        Path.Combine(servicePath, MEEServiceConfigPath), true);
                }

                // reload now.
                sctConfigFileHelper = new ServiceConfigFileHelper(servicePath);

                // 5. Validation file
                sctConfigFileHelper.SetDigitalSignature(digitalSignature);
                // These run on a helper built over servicePath after the copy, so they act on the
                // restored config rather than through the helper opened before it.
                sctConfigFileHelper.SetSystemDisk(systemDisk);
                sctConfigFileHelper.SetDatabaseDisk(databaseDisk);
                sctConfigFileHelper.SetClientCommAddress(clientCommAddress);

                // Copied, with overwrite, only if the backup recorded the file and it is actually
                // present.
                if (!string.IsNullOrEmpty(validationFile) && File.Exists(validationFile))
                {
                    File.Copy(validationFile,
                        Path.Combine(
                        servicePath,
                        MEEValidationPath), true);
                }

                // Set only after every copy and setter succeeds, so the lambda in the finally
                // block closes the form only on a full restore.
                isSuccess = true;
                MsgBox(GlobalStrings.RestorationBeenCompleted_Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

            }
            catch (Exception ex)
            {
                // Unlike BackupData there is no return here, but the finally block runs the same
                // way in either case.
                Trace.WriteLine(string.Format("There was an error restoring the backup: {0}", ex));
                MsgBox(
                    ex.Message,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                // Start it up
                this.TryStartService();

                // Posted without waiting, as in BackupData. Re-enabling btnExecute before Close
                // lets FrmMain_FormClosing allow the close.
                this.BeginInvoke(new Action(() =>
                {
                    this.lblAction.Enabled = true;
                    this.lblPath.Enabled = true;
                    this.txtPath.Enabled = true;
                    this.btnBrowse.Enabled = true;
                    this.btnExecute.Enabled = true;
                    this.btnCancel.Enabled = true;
                    this.rbBackup.Enabled = true;
                    this.rbRestore.Enabled = true;

                    this.Cursor = System.Windows.Forms.Cursors.Default;

                    // Close the form if succeed.
                    if (isSuccess)
                    {
                        this.Close();
                    }
                }));

            }
            return;
        }


        /// <summary>
        /// Validates the database.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="dbVersion">The database version.</param>
        /// <param name="fqdn">The FQDN.</param>
        private bool ValidateDatabase(
            SqlConnectionStringBuilder connectionString,
            string dbVersion,
            string fqdn)
        {
            // Validate the version first.
            string sql = "SELECT COUNT(*) FROM TBL_MISC WHERE ID=@ID AND Content=@Content";
            // Both queries use parameters. The version check must pass before the FQDN check runs.
            SqlParameter[] parms = new SqlParameter[] { 
                new SqlParameter("@ID", SchemaVersionId),
                new SqlParameter("@Content", dbVersion)
            };
            string errorMessage = null;
            try
            {
                using (SqlDataReader reader = SqlHelper.ExecuteReader(connectionString.ConnectionString,
                    CommandType.Text, sql, parms))
                {
                    // COUNT(*) returns exactly one row, so a count of 0 means no row with that ID
                    // has Content equal to dbVersion.
                    if (reader.Read())
                    {
                        int count = reader.GetInt32(0);
                        if (count == 0)
                        {
                            // invalid
                            errorMessage = "The database version does not match your server backup.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format(
                    "There was a problem getting the schema version from {0}: {1}",
                    ConnectionStringHelper.LoggableConnectionString(connectionString), ex));
                // A SqlException gets a fixed message for the user, and any other exception shows
                // its own message. Both are traced through LoggableConnectionString.
                if (ex is SqlException)
                {
                    errorMessage = "Failed to verify the external database.";
                }
                else
                {
                    errorMessage = ex.Message;
                }
            }
            if (errorMessage != null)
            {
                MsgBox(errorMessage,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // Valid the fqdn
            sql = "SELECT Content FROM TBL_MISC WHERE ID=@ID";
            // The second check only runs after the version check has passed.
            parms = new SqlParameter[] { 
                new SqlParameter("@ID", MEEServerInfoFQDN)
            };
            try
            {
                using (SqlDataReader reader = SqlHelper.ExecuteReader(connectionString.ConnectionString,
                    CommandType.Text, sql, parms))
                {
                    // Passes when no row exists, when Content is NULL, or when the trimmed value
                    // equals fqdn ignoring case, so "ABC " matches "abc". Any other non-null name
                    // fails the check.
                    if (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            string serverFqdn = reader.GetString(0).Trim();
                            if (!string.Equals(serverFqdn, fqdn, StringComparison.InvariantCultureIgnoreCase))
                            {
                                errorMessage = string.Format("This database is currently being used by another management server ({0}).", serverFqdn);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format(
                    "There was an error verifying the server using the external database {0}: {1}",
                    ConnectionStringHelper.LoggableConnectionString(connectionString), ex));
                // Same error mapping as the version query. The first message found is shown and
                // false is returned.
                if (ex is SqlException)
                {
                    errorMessage = "Failed to verify the external database.";
                }
                else
                {
                    errorMessage = ex.Message;
                }
            }

            if (errorMessage != null)
            {
                MsgBox(errorMessage,
                    SolutionName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Updates the other DBMEE server info.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="fqdn">The fqdn.</param>
        public void UpdateOtherDBMEEServerInfo(SqlConnectionStringBuilder connectionString, string fqdn)
        {
            // Updates only an existing row: if no row has that ID, nothing changes and no error
            // occurs. The affected row count is not checked, and exceptions go to the caller.
            string sql = @"UPDATE TBL_Misc SET Content=@Content WHERE ID=@ID";
            SqlParameter[] parms = new SqlParameter[]{
                    new SqlParameter("@ID", MEEServerInfoFQDN), 
                    new SqlParameter("@Content", fqdn)};

            // execute the command
            SqlHelper.ExecuteNonQuery(
                connectionString.ConnectionString,
                CommandType.Text,
                sql, parms);
        }

        /// <summary>
        /// Resets the MEE server info.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public void ResetMEEServerInfo(SqlConnectionStringBuilder connectionString)
        {
            // Same statement as UpdateOtherDBMEEServerInfo, but it writes an empty string rather
            // than NULL. Exceptions go to the caller, which in RestoreData catches them and shows
            // them.
            string sql = @"UPDATE TBL_Misc SET Content=@Content WHERE ID=@ID";
            SqlParameter[] parms = new SqlParameter[]{
                    new SqlParameter("@ID", MEEServerInfoFQDN), 
                    new SqlParameter("@Content", "")};

            // execute the command
            SqlHelper.ExecuteNonQuery(
                connectionString.ConnectionString,
                CommandType.Text,
                sql, parms);
        }

        /// <summary>
        /// Tries to start the service.
        /// </summary>
        private void TryStartService()
        {
            try
            {
                // Any exception is logged and shown, never rethrown, so the finally blocks that
                // call this always go on to re-enable the controls.
                Utility.StartService(ServiceId);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("There was a problem starting the {0} service: {1}", ServiceId, ex));
                MsgBox(string.Format("There was a problem starting the {0} service: {1}", 
                    ServiceId, ex.Message),
                    SolutionName,
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
            }

            return;
        }


        /// <summary>
        /// Messages the box.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="buttons">The buttons.</param>
        /// <param name="icon">The icon.</param>
        /// <returns></returns>
        private System.Windows.Forms.DialogResult MsgBox(string text, 
            string caption, 
            System.Windows.Forms.MessageBoxButtons buttons, 
            System.Windows.Forms.MessageBoxIcon icon)
        {
            // Invoke runs MessageBox.Show on the UI thread and blocks the calling worker until the
            // user answers. This is how the YesNo prompts return their result. Invoke needs a
            // window handle, which is why InitializeNoGui creates one for a form that is never
            // shown.
            return (System.Windows.Forms.DialogResult)this.Invoke(
                    new Func<DialogResult>(
                        () => {
                        return MessageBox.Show(this, text, caption, buttons, icon);
                    }));
        }

        /// <summary>
        /// Handles the FormClosing event of the FrmMain control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.FormClosingEventArgs"/> instance containing the event data.</param>
        private void FrmMain_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Closing is allowed only while btnExecute is enabled. The workers disable it for the
            // whole run, which blocks the title-bar close, Cancel and any Close call until the
            // finally lambda re-enables it.
            if (this.btnExecute.Enabled)
            {
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
            }
        }

        #endregion





    }
}
