/*
 * Shows a small dialog that checks a Windows user name and password, then hands them to a service
 * executable and restarts that service. The constructor builds the form and pre-fills the user
 * name from the signed-in account. Clicking Verify or pressing Enter starts a single worker
 * thread, ThreadVerify. That thread checks the credentials with LogonUser, stops the service, runs
 * the service executable with the credentials as arguments, waits for it to exit and starts the
 * service again. The worker changes the UI only through methods that re-invoke themselves on the
 * UI thread. Success, closing the form and the Later button all end in ExitApp, which terminates
 * the process.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.ComponentModel;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using GMessageBox;
using JalteTra;
using Dalvonia;

namespace MelmeRex
{
    /// <summary>
    /// Each method that touches controls checks InvokeRequired first and, if needed, calls itself
    /// again through a cached delegate via Invoke, so the worker thread can call them directly.
    /// </summary>
    public class DalvoniaServerAuth : System.Windows.Forms.Form
    {
        #region DLLImports
        /// <summary>
        /// Returns nonzero on success; userNameSize goes in as the buffer capacity and is passed by
        /// reference so the call can write a length back.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);

        /// <summary>
        /// Returns nonzero when the credentials are accepted; ThreadVerify checks only the return
        /// value and does not use the token.
        /// </summary>
        [DllImport("advapi32.DLL", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        /// <summary>
        /// Cast to int for GetUserNameEx; the constructor uses only NameUserPrincipal and
        /// NameSamCompatible.
        /// </summary>
        private enum EXTENDED_NAME_FORMAT : int
        {
            NameUnknown = 0x00,
            NameFullyQualifiedDN = 0x01,
            NameSamCompatible = 0x02,
            NameDisplay = 0x03,
            NameUniqueId = 0x06,
            NameCanonical = 0x07,
            NameUserPrincipal = 0x08,
            NameCanonicalEx = 0x09,
            NameServicePrincipal = 0x0A,
            NameDnsDomain = 0x0C
        }
        #endregion

        /// <summary>
        /// Milliseconds, so 120000 gives up to 120 seconds for the net.exe wait and for each
        /// ServiceController status wait.
        /// </summary>
        private const int WaitTimeout = 120000;

        private JalteTra.Logger oLogger = null;
        /// <summary>
        /// The one worker thread; btnVerify_Click, OnFormClosing and ExitApp all check it so that
        /// no second verification starts and closing can warn while one runs.
        /// </summary>
        private Thread _verifyThread = null;

        /// <summary>
        /// Each delegate field is created on first use and then reused for every later marshalled
        /// call of the same method.
        /// </summary>
        private DelegateCloseWindow _delCloseWindow = null;
        /// <summary>
        /// Set on the UI thread just before the worker is aborted, so ThreadVerify's catch block
        /// can tell an abort during exit from a real failure and skip the error dialog.
        /// </summary>
        private bool _bExiting = false;
        private DelegateExitApp _delExit = null;
        private DialogWorkingDelegate _delDialogWorking = null;
        private DialogIdleDelegate _delDialogIdle = null;
        private ShowErrorMsgDelegate _delErrorMessage = null;
        private DelegateFormClosing _delFormClosing = null;

        /// <summary>
        /// Used by SetDialogWorkingState; the blue below matches the designer's button colour and
        /// is restored by SetDialogIdleState.
        /// </summary>
        private System.Drawing.Color _ColorButtonDisabled = Color.FromArgb(166, 166, 166);
        private System.Drawing.Color _ColorButtonBlue = Color.FromArgb(0, 114, 198);

        /// <summary>
        /// Shared settings instance that supplies the logs folder, root directory and service
        /// executable name.
        /// </summary>
        private Settings _settings = Settings.GetInstance();

        /// <summary>
        /// The greedy match runs from the -p argument to the last quote followed by " -". For -u
        /// "a" -p "pw" -d "D" -s "S" the log line becomes -u "a" -p ****** -s "S", so the domain is
        /// masked together with the password.
        /// </summary>
        Regex passRemove = new Regex(@"-p "".*"" -");

        /// <summary>
        /// The order matters: the designer controls must exist before fonts, texts and layout are
        /// set, and the settings must be loaded before the logger reads its folder from them.
        /// </summary>
        public DalvoniaServerAuth()
        {
            InitializeComponent();

            _settings.LoadFeaturesXML();

            // The log path is plain string concatenation, so LogsFolder must already end with a
            // separator.
            LogSettings sett = new LogSettings(true, LogActionType.Default, _settings._DalvoniaPaths.LogsFolder + "ServerAuthLog.txt", true, true, true);
            oLogger = new Logger("ServerAuth", sett);
            
            InitFormFonts();
            InitForm();
            InitMainPanel();
            FitPanelToView();
            // On a non-NT platform the form is closed and ExitApp ends the process before any
            // user-name lookup runs.
            if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT)
            {
                oLogger.LogToFile("Not on Windows (" + System.Environment.OSVersion.Platform + "): the password check and the service restart need Windows, closing");
                Close();
                ExitApp();
            }
            
            // The 1024-character buffer is shared by both lookups; len carries its capacity into
            // the native call.
            StringBuilder username = new StringBuilder(1024);
            uint len = (uint)username.Capacity;
            string username_str = string.Empty;

            oLogger.LogToFile("Using NameUserPrincipal");
            if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameUserPrincipal, username, ref len) != 0)
            {
                oLogger.LogToFile("Got Username: " + username);
                username_str = username.ToString();
                // A successful call can still yield an empty string, which takes the same fallback
                // as a failed call.
                if (!String.IsNullOrEmpty(username_str))
                {
                    txtUsername.Text = username_str;
                    txtUsername.Select(0, 0);
                    txtPassword.Focus();
                }
                else 
                {
                    oLogger.LogToFile("using NameSamCompatible");
                    if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameSamCompatible, username, ref len) != 0)
                    {
                        oLogger.LogToFile("Got Username: " + username);
                        username_str = username.ToString();
                        if (!String.IsNullOrEmpty(username_str))
                        {
                            txtUsername.Text = username_str;
                            txtUsername.Select(0, 0);
                            txtPassword.Focus();
                        }
                    }
                    else
                        oLogger.LogToFile("Windows Error: " + Marshal.GetLastWin32Error());
                }
            }
            else
            {
                oLogger.LogToFile("Windows Error: " + Marshal.GetLastWin32Error());
                if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameSamCompatible, username, ref len) != 0)
                {
                    oLogger.LogToFile("Got Username: " + username);
                    username_str = username.ToString();
                    if (!String.IsNullOrEmpty(username_str))
                    {
                        txtUsername.Text = username_str;
                        txtUsername.Select(0, 0);
                        txtPassword.Focus();
                    }
                }
                else
                    oLogger.LogToFile("Windows Error: " + Marshal.GetLastWin32Error());
            }

            // When both lookups give nothing, the user must type a name, so focus goes to that box
            // instead of the password.
            if (String.IsNullOrEmpty(txtUsername.Text))
                txtUsername.Focus();

            StartPosition = FormStartPosition.CenterScreen;
            // Enables the inputs and sets the blue buttons so the dialog starts ready for input.
            SetDialogIdleState();
        }

        /// <summary>
        /// Every text control gets the theme font at 14 pixels, replacing the designer's fixed
        /// Arial.
        /// </summary>
        private void InitFormFonts()
        {
            string theme_font = GHelper.GetFont();
            btnVerify.Font = new Font(theme_font, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            btnLater.Font = new Font(theme_font, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            txtPassword.Font = new Font(theme_font, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            lblPassword.Font = new Font(theme_font, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            txtUsername.Font = new Font(theme_font, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            lblUsername.Font = new Font(theme_font, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            lblInfo.Font = new Font(theme_font, 14, FontStyle.Regular, GraphicsUnit.Pixel);
            lblVerify.Font = new Font(theme_font, 14, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Replaces the designer's placeholder texts with resource strings; the colon is appended
        /// in code, not stored in the resources.
        /// </summary>
        private void InitMainPanel()
        {
            lblInfo.Text = GHelper.GetResourceString("IDS_WINPASS_CHANGE_INFO", true);
            lblUsername.Text = GHelper.GetResourceString("IDS_WIN_USERNAME", true) + ":";
            lblPassword.Text = GHelper.GetResourceString("PASSWORD", true) + ":";

            btnVerify.Text = GHelper.GetResourceString("IDS_VERIFY", true);
            btnLater.Text = GHelper.GetResourceString("LATER", true);

            imgLoader.Image = (Image)GHelper.GetResourceObject("RESTORE_LOADER");
            lblVerify.Text = GHelper.GetResourceString("IDS_VERIFYING_LOADER", true);
        }

        private void InitForm()
        {
            Text = GHelper.GetResourceString("IDS_SERVER_AUTH_TITLE", true);
            Icon = (Icon)GHelper.GetResourceObject("CLOUD_MAIN");
        }

        /// <summary>
        /// Sizes the window so the client area exactly fits pnlMain. For example, with pnlMain at
        /// 500x216 and a border that takes 16 by 39 pixels, the form becomes 516x255. The loader is
        /// then centred: (216/2 − 130/2, 500/2 − 200/2) gives top 43 and left 150.
        /// </summary>
        private void FitPanelToView()
        {
            Width = pnlMain.Width;
            Height = pnlMain.Height;
            int height_diff = Height - ClientRectangle.Height;
            int width_diff = Width - ClientRectangle.Width;
            Width = Width + width_diff;
            Height = Height + height_diff;

            pnlMain.Left = ClientRectangle.Left;
            pnlMain.Top = ClientRectangle.Top;
            pnlMain.Visible = true;
            pnlLoader.Visible = false;

            pnlLoader.Top = ClientRectangle.Height / 2 - pnlLoader.Height / 2;
            pnlLoader.Left = ClientRectangle.Width / 2 - pnlLoader.Width / 2;
        }

        /// <summary>
        /// Repeats the constructor's focus choice once the window is visible and raises it above
        /// other windows.
        /// </summary>
        private void DalvoniaServerAuth_Shown(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(txtUsername.Text))
                txtUsername.Focus();
            else
                txtPassword.Focus();

            SetForegroundWindow(Handle);
        }

        //set foreground window
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Wired to both text boxes and the Verify button, so Enter anywhere starts verification;
        /// the null EventArgs is safe because btnVerify_Click never reads it.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
                btnVerify_Click(sender, null);
        }

        /// <summary>
        /// Empty fields are rejected with a message and focus before any thread is created.
        /// </summary>
        private void btnVerify_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(txtUsername.Text))
            {
                oLogger.LogToFile("Invalid username specified: " + txtUsername.Text, LogActionStatus.Failure, LogActionType.Info);
                MsgBox.Show(GHelper.GetResourceString("ERR_INVALID_EMAIL", true), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                txtUsername.Focus();
                return;
            }
            else if (String.IsNullOrEmpty(txtPassword.Text))
            {
                oLogger.LogToFile("Invalid password specified: " + txtPassword.Text, LogActionStatus.Failure, LogActionType.Info);
                MsgBox.Show(GHelper.GetResourceString("ERR_INVALID_PASSWORD", true), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                txtPassword.Focus();
                return;
            }

            // A click while a verification thread is still alive is ignored, so only one runs at a
            // time.
            if (_verifyThread != null)
                if (_verifyThread.IsAlive)
                    return;

            // Start returns at once; the UI thread stays free while ThreadVerify marshals its
            // state changes back to it.
            _verifyThread = new Thread(() => ThreadVerify(txtUsername.Text, txtPassword.Text));
            _verifyThread.Start();
        }

        /// <summary>
        /// Runs on the worker thread. Every failure path shows a message and returns the dialog to
        /// idle so the user can retry, while success ends the application.
        /// </summary>
        private void ThreadVerify(string username, string password)
        {
            try
            {
                // An empty culture name gives the invariant culture for this thread.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
                SetDialogWorkingState();

                IntPtr userHandle = IntPtr.Zero;

                oLogger.LogToFile("Verifying user credentials, username: " + username + " password: *********");
                
                string authenticationDomain = string.Empty;
                // Splits "CORP\alice" into domain "CORP" and user "alice". A UPN such as
                // "alice@corp" has no backslash, so it goes to LogonUser whole with an empty
                // domain.
                if (username.Contains(@"\"))
                {
                    string[] username_domain = username.Split('\\');
                    authenticationDomain = username_domain[0];
                    username = username_domain[1];
                }
                
                // With no resolver, loading the config fetches no external entities. The default
                // service name stays in place unless root/name has text.
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                string serviceName = "Dalvonia 2 Service";
                string serviceConfigFile = Path.Combine(Settings.GetInstance()._DalvoniaPaths.RootDirectory, "service.config");
                doc.Load(serviceConfigFile);
                XmlNode node = doc.SelectSingleNode("root/name");
                if (node != null && !String.IsNullOrEmpty(node.InnerText))
                    serviceName = node.InnerText;
                // The service is changed only after Windows accepts the credentials; a rejected
                // logon leaves the service untouched.
                if (LogonUser(username, authenticationDomain, password, 2, 0, out userHandle) != 0)
                {
                    // stops the service
                    oLogger.LogToFile("credentials verified, stopping service to update credentials");
                    // The steps run in this order: stop the service, run its executable with the
                    // new credentials, wait for that process to exit, then start the service.
                    StopService(serviceName, WaitTimeout);
                    oLogger.LogToFile("service stopped (presumably)");
                    oLogger.LogToFile("Applying new credentials in service");
                    string dalvoniaServicePath = GHelper.AddBS(_settings._DalvoniaPaths.RootDirectory) + Settings.GetInstance().DalvoniaServiceExeName;
                    string serviceParams = String.Empty;
                    // Builds "alice@CORP" for the SID lookup; a lookup failure is only logged and
                    // leaves userSid empty, so -s "" is passed.
                    string userAndDomain = username;
                    if (!String.IsNullOrEmpty(authenticationDomain))
                        userAndDomain = userAndDomain + "@" + authenticationDomain;
                    string userSid = "";
                    try
                    {
                        userSid = WindowsAccountManager.GetAccountSid(userAndDomain);
                    }
                    catch (Exception ex)
                    {
                        oLogger.LogException("Failed getting SID for credentials: ", ex);
                    }

                    // Each value is escaped and wrapped in double quotes. The -d argument is added
                    // only when a domain was split off the user name.
                    if (String.IsNullOrEmpty(authenticationDomain))
                    {
                        serviceParams = String.Format(@"-u ""{0}"" -p ""{1}"" -s ""{2}""", EscapeArgument(username), EscapeArgument(password), EscapeArgument(userSid));
                    }
                    else
                    {
                        serviceParams = String.Format(@"-u ""{0}"" -p ""{1}"" -d ""{2}"" -s ""{3}""", EscapeArgument(username), EscapeArgument(password), EscapeArgument(authenticationDomain), EscapeArgument(userSid));
                    }
                    oLogger.LogToFile("Service Path: " + dalvoniaServicePath);
                    // Only the masked form of the arguments is logged; see passRemove for what the
                    // mask covers.
                    oLogger.LogToFile("CMD: " + passRemove.Replace(serviceParams,"-p ****** -"));
                    ProcessStartInfo processStart = new ProcessStartInfo();
                    processStart.FileName = dalvoniaServicePath;
                    processStart.Arguments = serviceParams;
                    processStart.CreateNoWindow = true;
                    // With shell execute on, Process.Start can return null instead of a Process,
                    // which the check below treats as failure.
                    processStart.UseShellExecute = true;
                    processStart.WindowStyle = ProcessWindowStyle.Hidden;
                    processStart.WorkingDirectory = _settings._DalvoniaPaths.RootDirectory;
                    Process serviceProcess = Process.Start(processStart);
                    if (serviceProcess == null)
                    {
                        oLogger.LogToFile("Failed to send credentials to service, failed to start process", LogActionStatus.Failure, LogActionType.Info);
                        ShowErrorMessage(GHelper.GetResourceString("IDS_ERR_GENERAL_OFFLINE", true));
                        SetDialogIdleState();
                        return;
                    }
                    oLogger.LogToFile("Waiting for service to exit, processing sent credentials");
                    // No timeout: the worker blocks until the executable exits, however long it
                    // takes.
                    serviceProcess.WaitForExit();
                    oLogger.LogToFile("starting dalvonia service");
                    StartService(serviceName, WaitTimeout);
                    oLogger.LogToFile("service started (presumably)");
                }
                else
                {
                        oLogger.LogToFile("Failed to verify user credentials. Windows returned error: " + Marshal.GetLastWin32Error());
                        ShowErrorMessage(GHelper.GetResourceString("IDS_WINDOWS_AUTH_ERR", true));
                        SetDialogIdleState();
                        return;
                }

                // Reached only on the LogonUser success path; ExitApp then terminates the whole
                // process.
                SetDialogIdleState();
                ExitApp();
            }
            catch (Exception ex)
            {
                // When ExitApp aborts this thread, the abort surfaces here with _bExiting already
                // true, so no dialog is shown during shutdown.
                if (!_bExiting)
                {
                    SetDialogIdleState();

                    oLogger.LogToFile("Exception while verifying/applying user credentials: " + ex.Message, LogActionStatus.Failure, LogActionType.WindowsException);
                    ShowErrorMessage(GHelper.GetResourceString("IDS_ERR_GENERAL_OFFLINE", true));
                }
            }
        }

        /// <summary>
        /// Closing on the UI thread raises OnFormClosing, which in turn calls ExitApp.
        /// </summary>
        private void CloseWindow()
        {
            if (InvokeRequired)
            {
                if (_delCloseWindow == null)
                    _delCloseWindow = new DelegateCloseWindow(CloseWindow);
                Invoke(_delCloseWindow, null);
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Marshals to the UI thread, then sets _bExiting before aborting the worker so its catch
        /// stays silent. Join waits for the worker to finish, and Environment.Exit then ends the
        /// process.
        /// </summary>
        private void ExitApp()
        {
            if (InvokeRequired)
            {
                if (_delExit == null)
                    _delExit = new DelegateExitApp(ExitApp);
                Invoke(_delExit, null);
            }
            else
            {
                _bExiting = true;

                if (_verifyThread != null)
                {
                    _verifyThread.Abort();
                    _verifyThread.Join();
                }
                Environment.Exit(0);
                System.Windows.Forms.Application.Exit();
            }
        }

        /// <summary>
        /// Shows the loader over the form and greys out all inputs so no second verification or
        /// close via Later can start mid-run.
        /// </summary>
        private void SetDialogWorkingState()
        {
            if (InvokeRequired)
            {
                if (_delDialogWorking == null)
                    _delDialogWorking = new DialogWorkingDelegate(SetDialogWorkingState);
                Invoke(_delDialogWorking, null);
            }
            else
            {
                pnlLoader.Visible = true;
                txtUsername.Enabled = false;
                txtPassword.Enabled = false;
                btnLater.Enabled = false;
                btnVerify.Enabled = false;
                btnLater.BackColor = _ColorButtonDisabled;
                btnVerify.BackColor = _ColorButtonDisabled;
            }
        }

        /// <summary>
        /// The exact reverse of SetDialogWorkingState; called at start-up and on every failure
        /// path.
        /// </summary>
        private void SetDialogIdleState()
        {
            if (InvokeRequired)
            {
                if (_delDialogIdle == null)
                    _delDialogIdle = new DialogIdleDelegate(SetDialogIdleState);
                Invoke(_delDialogIdle, null);
            }
            else
            {
                pnlLoader.Visible = false;
                txtUsername.Enabled = true;
                txtPassword.Enabled = true;
                btnLater.Enabled = true;
                btnVerify.Enabled = true;
                btnLater.BackColor = _ColorButtonBlue;
                btnVerify.BackColor = _ColorButtonBlue;
            }
        }

        /// <summary>
        /// A null or empty message shows nothing; otherwise focus returns to the user name after
        /// the box is closed.
        /// </summary>
        private void ShowErrorMessage(string error)
        {
            if (InvokeRequired)
            {
                if (_delErrorMessage == null)
                    _delErrorMessage = new ShowErrorMsgDelegate(ShowErrorMessage);
                Invoke(_delErrorMessage, new object[] { error });
            }
            else
            {
                if (String.IsNullOrEmpty(error))
                    return;
                MsgBox.Show(error, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                txtUsername.Focus();
            }
        }

        /// <summary>
        /// Reads the service name from service.config again and runs "net stop" with it. A nonzero
        /// exit code or any exception while starting the process falls back to ServiceController
        /// using the serviceName parameter. ThreadVerify passes a name read from the same file, so
        /// both paths normally target the same service.
        /// </summary>
        public void StopService(string serviceName, int timeoutMilliseconds)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            string varServiceName = "Dalvonia 2 Service";
            doc.Load(Path.Combine(Settings.GetInstance()._DalvoniaPaths.RootDirectory, "service.config"));
            XmlNode node = doc.SelectSingleNode("root/name");
            if (node != null && !String.IsNullOrEmpty(node.InnerText))
                varServiceName = node.InnerText;
            ProcessStartInfo processStart = new ProcessStartInfo();
            processStart.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "net.exe");
            processStart.Arguments = String.Format("stop \"{0}\"", varServiceName);
            processStart.CreateNoWindow = true;
            processStart.UseShellExecute = true;
            processStart.WindowStyle = ProcessWindowStyle.Hidden;
            try
            {
                Process process = Process.Start(processStart);
                // If net.exe is still running after the timeout, reading ExitCode throws, and the
                // outer catch runs the ServiceController fallback instead.
                process.WaitForExit(timeoutMilliseconds);
                if (process.ExitCode != 0)
                {
                    oLogger.LogToFile("Failed to stop service using \"net stop\", Could not create process... Reverting to service controller");
                    oLogger.LogToFile("Process Exit Code: " + process.ExitCode);
                    ServiceController sc = new ServiceController(serviceName);
                    try
                    {
                        // The wait uses the same timeout. A failure here is only logged, so the
                        // caller continues even if the service did not stop.
                        TimeSpan serviceWaitTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, serviceWaitTimeout);
                        sc.Refresh();
                    }
                    catch (Exception ex)
                    {
                        oLogger.LogToFile("Failed to start service. Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.WindowsException);
                    }
                }
            }
            catch (Exception ex)
            {
                oLogger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.WindowsException);
                oLogger.LogToFile("Failed to start service using \"net start\", Could not create process... Reverting to service controller");
                ServiceController sc = new ServiceController(serviceName);
                try
                {
                    TimeSpan serviceWaitTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, serviceWaitTimeout);
                    sc.Refresh();
                }
                catch (Exception ex2)
                {
                    oLogger.LogToFile("Failed to start service. Exception: " + ex2.Message, LogActionStatus.Failure, LogActionType.WindowsException);
                }
            }

        }

        /// <summary>
        /// Mirrors StopService with "net start" and a wait for the Running status. Errors are only
        /// logged, so ThreadVerify reaches ExitApp even if the service failed to start.
        /// </summary>
        public void StartService(string serviceName, int timeoutMilliseconds)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            string varServiceName = "Dalvonia 2 Service";
            doc.Load(Path.Combine(Settings.GetInstance()._DalvoniaPaths.RootDirectory, "service.config"));
            XmlNode node = doc.SelectSingleNode("root/name");
            if (node != null && !String.IsNullOrEmpty(node.InnerText))
                varServiceName = node.InnerText;
            ProcessStartInfo processStart = new ProcessStartInfo();
            processStart.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "net.exe");
            processStart.Arguments = String.Format("start \"{0}\"", varServiceName);
            processStart.CreateNoWindow = true;
            processStart.UseShellExecute = true;
            processStart.WindowStyle = ProcessWindowStyle.Hidden;
            try
            {
                Process process = Process.Start(processStart);
                process.WaitForExit(timeoutMilliseconds);
                if (process.ExitCode != 0)
                {
                    oLogger.LogToFile("Failed to start service using \"net start\", Could not create process... Reverting to service controller");
                    oLogger.LogToFile("Process Exit Code: " + process.ExitCode);
                    ServiceController sc = new ServiceController(serviceName);
                    try
                    {
                        TimeSpan serviceWaitTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, serviceWaitTimeout);
                        sc.Refresh();
                    }
                    catch (Exception ex)
                    {
                        oLogger.LogToFile("Failed to start service. Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.WindowsException);
                    }
                }
            }
            catch (Exception ex)
            {
                oLogger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.WindowsException);
                oLogger.LogToFile("Failed to start service using \"net start\", Could not create process... Reverting to service controller");
                ServiceController sc = new ServiceController(serviceName);
                try
                {
                    TimeSpan serviceWaitTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, serviceWaitTimeout);
                    sc.Refresh();
                }
                catch (Exception ex2)
                {
                    oLogger.LogToFile("Failed to start service. Exception: " + ex2.Message, LogActionStatus.Failure, LogActionType.WindowsException);
                }
            }
        }

        //escapes a value to be placed inside a double-quoted command line argument
        private static string EscapeArgument(string value)
        {
            // Null and empty are returned unchanged, so an empty SID still produces an empty
            // quoted argument.
            if (String.IsNullOrEmpty(value))
                return value;
            // Doubles any backslashes before a quote and escapes the quote itself. For a\"b the
            // match is \" and becomes \\\", giving a\\\"b, which the argument parser reads back as
            // a\"b.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote added by
            // the caller: C:\dir\ becomes C:\dir\\.
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        /// <summary>
        /// Signatures match the self-invoking methods above so each can pass itself to Invoke.
        /// </summary>
        private delegate void DelegateCloseWindow();
        private delegate void DelegateExitApp();
        private delegate void DelegateFormClosing(object sender, FormClosingEventArgs e);
        private delegate void DialogWorkingDelegate();
        private delegate void DialogIdleDelegate();
        private delegate void ShowErrorMsgDelegate(string errorString);

        /// <summary>
        /// While a verification runs, the user is asked to confirm; answering No cancels the close.
        /// In every other case ExitApp ends the process, so closing this form always ends the
        /// application.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (InvokeRequired)
            {
                if (_delFormClosing == null)
                    _delFormClosing = new DelegateFormClosing(OnFormClosing);
                Invoke(_delFormClosing, new object[] { sender, e });
            }
            else
            {
                if (_verifyThread != null)
                {
                    if (_verifyThread.IsAlive)
                    {
                        if (MsgBox.Show(GHelper.GetResourceString("IDS_ABORT_VERIFY", true), this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.No)
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
                ExitApp();
            }
        }

        /// <summary>
        /// Close raises OnFormClosing, which leads to ExitApp.
        /// </summary>
        private void btnLater_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sizes both text boxes from the label width. With pnlMain at 500 and a label 136 wide at
        /// x 25, each box is 500 − 136 − 54 = 310 wide and starts at 161 + 2 = 163.
        /// </summary>
        private void DalvoniaServerAuth_Load(object sender, EventArgs e)
        {
            txtUsername.Width = pnlMain.Width - lblUsername.Width - 54;
            txtPassword.Width = txtUsername.Width;
            txtUsername.Left = lblUsername.Right + 2;
            txtPassword.Left = txtUsername.Left;
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer container; Dispose releases it when the form is disposed.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Button btnVerify;
        private System.Windows.Forms.Button btnLater;
        private System.Windows.Forms.Panel pnlLoader;
        private System.Windows.Forms.Panel pnlVerifyInner;
        private System.Windows.Forms.PictureBox imgLoader;
        private System.Windows.Forms.Label lblVerify;

        /// <summary>
        /// Designer layout. The fonts, texts, form size and loader position set here are replaced
        /// at runtime by InitFormFonts, InitMainPanel, InitForm and FitPanelToView.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DalvoniaServerAuth));
            this.pnlMain = new System.Windows.Forms.Panel();
            this.btnVerify = new System.Windows.Forms.Button();
            this.btnLater = new System.Windows.Forms.Button();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblUsername = new System.Windows.Forms.Label();
            this.lblInfo = new System.Windows.Forms.Label();
            this.pnlLoader = new System.Windows.Forms.Panel();
            this.pnlVerifyInner = new System.Windows.Forms.Panel();
            this.imgLoader = new System.Windows.Forms.PictureBox();
            this.lblVerify = new System.Windows.Forms.Label();
            this.pnlMain.SuspendLayout();
            this.pnlLoader.SuspendLayout();
            this.pnlVerifyInner.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgLoader)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BackColor = System.Drawing.Color.White;
            this.pnlMain.Controls.Add(this.btnVerify);
            this.pnlMain.Controls.Add(this.btnLater);
            this.pnlMain.Controls.Add(this.txtPassword);
            this.pnlMain.Controls.Add(this.lblPassword);
            this.pnlMain.Controls.Add(this.txtUsername);
            this.pnlMain.Controls.Add(this.lblUsername);
            this.pnlMain.Controls.Add(this.lblInfo);
            this.pnlMain.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.pnlMain.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlMain.Location = new System.Drawing.Point(0, 0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(500, 216);
            this.pnlMain.TabIndex = 0;
            // 
            // btnVerify
            // 
            this.btnVerify.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnVerify.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnVerify.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnVerify.FlatAppearance.BorderSize = 0;
            this.btnVerify.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnVerify.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnVerify.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnVerify.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.btnVerify.ForeColor = System.Drawing.Color.White;
            this.btnVerify.Location = new System.Drawing.Point(266, 176);
            this.btnVerify.Name = "btnVerify";
            this.btnVerify.Size = new System.Drawing.Size(100, 30);
            this.btnVerify.TabIndex = 2;
            this.btnVerify.Text = "Verify";
            this.btnVerify.UseVisualStyleBackColor = false;
            this.btnVerify.Click += new System.EventHandler(this.btnVerify_Click);
            this.btnVerify.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
            // 
            // btnLater
            // 
            this.btnLater.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnLater.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnLater.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnLater.FlatAppearance.BorderSize = 0;
            this.btnLater.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnLater.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnLater.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLater.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.btnLater.ForeColor = System.Drawing.Color.White;
            this.btnLater.Location = new System.Drawing.Point(380, 176);
            this.btnLater.Name = "btnLater";
            this.btnLater.Size = new System.Drawing.Size(100, 30);
            this.btnLater.TabIndex = 3;
            this.btnLater.Text = "Later";
            this.btnLater.UseVisualStyleBackColor = false;
            this.btnLater.Click += new System.EventHandler(this.btnLater_Click);
            // 
            // txtPassword
            // 
            this.txtPassword.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.txtPassword.ImeMode = System.Windows.Forms.ImeMode.Disable;
            this.txtPassword.Location = new System.Drawing.Point(184, 123);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(296, 24);
            this.txtPassword.TabIndex = 1;
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblPassword.Location = new System.Drawing.Point(25, 126);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(73, 16);
            this.lblPassword.TabIndex = 3;
            this.lblPassword.Text = "Password:";
            // 
            // txtUsername
            // 
            this.txtUsername.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.txtUsername.Location = new System.Drawing.Point(184, 81);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(296, 24);
            this.txtUsername.TabIndex = 0;
            this.txtUsername.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblUsername.Location = new System.Drawing.Point(25, 84);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(136, 16);
            this.lblUsername.TabIndex = 1;
            this.lblUsername.Text = "Windows Username:";
            // 
            // lblInfo
            // 
            this.lblInfo.AutoSize = true;
            this.lblInfo.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblInfo.Location = new System.Drawing.Point(25, 16);
            this.lblInfo.MaximumSize = new System.Drawing.Size(400, 0);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(368, 32);
            this.lblInfo.TabIndex = 0;
            this.lblInfo.Text = "Dalvonia has detected that the Windows login password has changed. Please enter the" +
                " new one.";
            this.lblInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlLoader
            // 
            this.pnlLoader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.pnlLoader.Controls.Add(this.pnlVerifyInner);
            this.pnlLoader.Location = new System.Drawing.Point(525, 40);
            this.pnlLoader.Name = "pnlLoader";
            this.pnlLoader.Size = new System.Drawing.Size(200, 130);
            this.pnlLoader.TabIndex = 8;
            // 
            // pnlVerifyInner
            // 
            this.pnlVerifyInner.BackColor = System.Drawing.Color.White;
            this.pnlVerifyInner.Controls.Add(this.imgLoader);
            this.pnlVerifyInner.Controls.Add(this.lblVerify);
            this.pnlVerifyInner.Location = new System.Drawing.Point(4, 4);
            this.pnlVerifyInner.Name = "pnlVerifyInner";
            this.pnlVerifyInner.Size = new System.Drawing.Size(192, 122);
            this.pnlVerifyInner.TabIndex = 0;
            // 
            // imgLoader
            // 
            this.imgLoader.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.imgLoader.Location = new System.Drawing.Point(64, 8);
            this.imgLoader.Name = "imgLoader";
            this.imgLoader.Size = new System.Drawing.Size(64, 64);
            this.imgLoader.TabIndex = 1;
            this.imgLoader.TabStop = false;
            // 
            // lblVerify
            // 
            this.lblVerify.BackColor = System.Drawing.Color.White;
            this.lblVerify.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblVerify.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblVerify.Location = new System.Drawing.Point(1, 88);
            this.lblVerify.Name = "lblVerify";
            this.lblVerify.Size = new System.Drawing.Size(190, 30);
            this.lblVerify.TabIndex = 0;
            this.lblVerify.Text = "Verifying...";
            this.lblVerify.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // DalvoniaServerAuth
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(789, 231);
            this.Controls.Add(this.pnlLoader);
            this.Controls.Add(this.pnlMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DalvoniaServerAuth";
            this.Text = "Dalvonia Server Authentication";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.Load += new System.EventHandler(this.DalvoniaServerAuth_Load);
            this.Shown += new System.EventHandler(this.DalvoniaServerAuth_Shown);
            this.pnlMain.ResumeLayout(false);
            this.pnlMain.PerformLayout();
            this.pnlLoader.ResumeLayout(false);
            this.pnlVerifyInner.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgLoader)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
