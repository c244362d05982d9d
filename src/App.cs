using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Valsaza
{
    public class App : IDisposable
    {
        /// <summary>
        /// The following check prevents a Valsaza release from being operated
        /// after it has expired.  
        /// </summary>
#if VALSAZA_RELEASE
        private static DateTime _expiryDate = new DateTime(2008, 5, 14);
#else
        private static DateTime _expiryDate = DateTime.MaxValue;
#endif

        /// <summary>
        /// File size in bytes after which log file should be compacted.
        /// </summary>
        private static readonly int MaxLogFileLength = 1024 * 1024;  // 1MB

        /// <summary>
        /// Number of trailing log file bytes kept when compacting and written to the crash log.
        /// </summary>
        private static readonly int MaxLogFileCrashInfoLength = 100 * 1024;  // 100KB

        private static readonly ILog _logger = LogManager.GetLogger(typeof(App));

        private ChatMgr _chatMgr;
        private DataMgr _dataMgr;
        private NdisMgr _ndisMgr;
        private PresenceMgr _presenceMgr;
        private JabberMgr _jabberMgr;
        private SettingsMgr _settingsMgr;
        private ResourceManager _resourceMgr;
        private SyncMgr _syncMgr;
        private TrackingMgr _trackingMgr;
        private MainForm _mainForm;
        private SplashForm _splashForm;
        private string _userFolder;
        private string _logFilePath;
        private Thread _mainThread;
        private bool _allowMultipleInstances;
        private bool _isDebug;
        private bool _isOpen;
        private bool _isSuspended;
        private bool _wasOpenBeforeSuspend;
        private Exception _installNewDataFolderException;
        private SyncMgr.ProgressHandler _syncProgressHandler;
        private ServiceController _rendezvousService;
        private bool _isDataEncrypted = true;

        private static readonly int SW_RESTORE = 9;  //  For ShowWindowAsync

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int FindWindow (string className, string windowName);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow (IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindowAsync (IntPtr hWnd, int nCmdShow);

        #region Public methods

        [ STAThread ]
        public static void Main (string[] args)
        {
            App app = new App();
            Application.ThreadException += new ThreadExceptionEventHandler(app.OnThreadException);

            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(app.OnPowerModeChanged);

            try 
            {
                app.Run(args);
            }
            catch (Exception e)
            {
                app.HandleException(e);
            }

            _logger.Info("v" + App.Version + " stopped");

            // Remove Event Handler
            SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(app.OnPowerModeChanged);

            // Remove Event Handler
            Application.ThreadException -= new ThreadExceptionEventHandler(app.OnThreadException);

            app.Dispose();
        }

        public void Dispose()
        {
            if (_mainForm != null)
            {
                _mainForm.Dispose();
                _mainForm = null;
            }
            if (_splashForm != null)
            {
                _splashForm.Dispose();
                _splashForm = null;
            }
        }

        public static string Name
        {
            get { return Assembly.GetExecutingAssembly().GetName().Name; }
        }

        public static Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public string UserFolder
        {
            get { return _userFolder; }
        }

        public SyncMgr SyncMgr
        {
            get { return _syncMgr; }
        }

        public DataMgr DataMgr
        {
            get { return _dataMgr; }
        }

        public NdisMgr NdisMgr
        {
            get { return _ndisMgr; }
        }

        public PresenceMgr PresenceMgr
        {
            get { return _presenceMgr; }
        }

        public JabberMgr JabberMgr
        {
            get { return _jabberMgr; }
        }

        public SettingsMgr SettingsMgr
        {
            get { return _settingsMgr; }
        }

        public ChatMgr ChatMgr
        {
            get { return _chatMgr; }
        }

        public TrackingMgr TrackingMgr
        {
            get { return _trackingMgr; }
        }

        public MainForm MainForm
        {
            get { return _mainForm; }
        }

        public ResourceManager ResourceMgr
        {
            get { return _resourceMgr; }
        }

        public Thread MainThread
        {
            get { return _mainThread; }
        }

        public bool IsDebug
        {
            get { return _isDebug; }
        }
        
        public DialogResult DoOptionsDialog ()
        {
            DialogResult result;
            OptionsForm dlg = new OptionsForm(this);
            dlg.Username = _settingsMgr.Username;
            dlg.Password = _settingsMgr.Password;
            dlg.Server = _settingsMgr.SyncServer;
            dlg.RunAtStartup = _settingsMgr.RunAtStartup;
            dlg.StartMinimized = _settingsMgr.StartMinimized;
            dlg.ShowFriendsNotifications = _settingsMgr.ShowFriendsNotifications;
            dlg.ShowUsersWithMatchesNotifications = _settingsMgr.ShowUsersWithMatchesNotifications;
            dlg.ShowUsersWithoutMatchesNotifications = _settingsMgr.ShowUsersWithoutMatchesNotifications;
            if (!_isOpen)
            {
                dlg.CancelButtonText = "Quit";
            }
            result = dlg.ShowDialog(_mainForm);
            if (result == DialogResult.OK)
            {
                bool accountChanged = !dlg.Username.Equals(_settingsMgr.Username) ||
                                      !dlg.Password.Equals(_settingsMgr.Password) ||
                                      !dlg.Server.Equals(_settingsMgr.SyncServer);
                if (_isOpen)
                {
                    if (accountChanged && 
                        MessageBox.Show(_mainForm, _resourceMgr.GetString("ChangeAccountWarning"),
                        Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    {
                        return DialogResult.Cancel;
                    }
                }

                _settingsMgr.Username = dlg.Username;
                _settingsMgr.Password = dlg.Password;
                _settingsMgr.SyncServer = dlg.Server;
                _settingsMgr.RunAtStartup = dlg.RunAtStartup;
                _settingsMgr.StartMinimized = dlg.StartMinimized;
                _settingsMgr.ShowFriendsNotifications = dlg.ShowFriendsNotifications;
                _settingsMgr.ShowUsersWithMatchesNotifications = dlg.ShowUsersWithMatchesNotifications;
                _settingsMgr.ShowUsersWithoutMatchesNotifications = dlg.ShowUsersWithoutMatchesNotifications;

                try
                {
                    _settingsMgr.Save();
                }
                catch (Exception e)
                {
                    MessageBox.Show(_mainForm, _resourceMgr.GetString("SaveSettingsError"), Name,
                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    _logger.Error(new ExceptionInfo(e));
                    if (accountChanged && _isOpen)
                    {
                        Application.Exit();
                        return DialogResult.Cancel;
                    }
                }

                SetRunAtStartupRegistryKey(dlg.RunAtStartup);

                if (accountChanged && _isOpen) 
                {
                    // Clear the data folder so that new account data can be synced into a clean directory.
                    // There is nothing worse than running one account with another account's data. So to
                    // be safe, we also close the app if an error occurs.

                    string dataFolder = this.DataMgr.DataFolder;
                    Close(CloseStatus.Account);
                    try 
                    {
                        if (Directory.Exists(dataFolder))
                        {
                            Directory.Delete(dataFolder, true);
                        }
                        Directory.CreateDirectory(dataFolder);
                    }
                    catch (Exception e)
                    {
                        // Delete properties file so that application will restart the Settings wizard.
                        try
                        {
                            File.Delete(this.SettingsMgr.PropertiesPath);
                        }
                        catch
                        {
                            _logger.Error(new ExceptionInfo(e));
                        }

                        MessageBox.Show(_mainForm, _resourceMgr.GetString("CreateUserDirectoryError"), Name,
                            MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        _logger.Error(new ExceptionInfo(e));

                        // we can't use the data folder, so close the app.
                        Application.Exit();
                        return DialogResult.Cancel;
                    }

                    if (!Open(true))
                    {
                        Application.Exit();
                        return DialogResult.Cancel;
                    }
                }
            }
            return result;
        }

        public DialogResult DoConfirmFriendsDialog ()
        {
            ConfirmFriendsForm dlg = new ConfirmFriendsForm();
            dlg.CheckedFriends = new ArrayList(_dataMgr.UnconfirmedFriends);
            DialogResult result = dlg.ShowDialog(_mainForm);
            if (result == DialogResult.OK)
            {
                _dataMgr.SetConfirmedFriends(dlg.CheckedFriends);
                _dataMgr.SetNotConfirmedFriends(dlg.UncheckedFriends);
            }
            return result;
        }

        public DialogResult DoSyncDialog ()
        {
            _installNewDataFolderException = null;
            DialogResult result;
            if ((result = new SyncForm(this).ShowDialog(_mainForm)) == DialogResult.OK &&
                _installNewDataFolderException != null)
            {
                MessageBox.Show(_mainForm, _resourceMgr.GetString("InstallNewDataFolderError"), Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            return result;
        }

        public void ShowHelp (Form ownerForm)
        {
            try
            {
                string url = "file:///" +
                    Application.StartupPath.Replace('\\', '/') + "/help/index.html";
                Process.Start(url);
            }
            catch (Win32Exception e)
            {
                _logger.Debug(new ExceptionInfo(e));
                MessageBox.Show(ownerForm, _resourceMgr.GetString("BrowserLaunchError"), Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        #endregion

        #region Private methods

        private App () 
        {
            _userFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Valsaza";
        }

        private void Run (string[] args)
        {
            _mainThread = Thread.CurrentThread;
            _mainThread.Name = "Main";

            ParseCommandLine(args);
            _resourceMgr = new ResourceManager("Valsaza.App", Assembly.GetExecutingAssembly());

            if (DateTime.Now.CompareTo(_expiryDate) > 0)
            {
                string message = "This beta release expired on " + _expiryDate.ToShortDateString() +
                    ". Please download a new version from the Valsaza web site.";
                MessageBox.Show(_mainForm, message, Name, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return;
            }

            if (!CheckUserDirectoryExists())
            {
                return;
            }
            if (!ConfigureLogger())
            {
                return;
            }
            if (!StartRendezvousService()) {
                return;
            }

            // open remaining service
            _splashForm = new SplashForm();
            _splashForm.Show();
            _splashForm.Update();

            _chatMgr = new ChatMgr(this);
            _dataMgr = new DataMgr(this);
            _ndisMgr = new NdisMgr(this);
            _presenceMgr = new PresenceMgr(this);
            _jabberMgr = new JabberMgr(this);
            _settingsMgr = new SettingsMgr(this);
            _syncMgr = new SyncMgr(this);
            _trackingMgr = new TrackingMgr(this);
            _syncMgr.IsDataEncrypted = _isDataEncrypted;

            _settingsMgr.Open();

            _mainForm = new MainForm(this);
            _mainForm.Show();
            _mainForm.Update();

            if (!Open(false))
            {
                StopRendezvousService();
                Application.Exit();
                return;
            }

            _trackingMgr.TrackStartAppEvent();
            Application.Run(_mainForm);
            _trackingMgr.TrackStopAppEvent();

            Close(CloseStatus.Exit);

            StopRendezvousService();
        }

        private bool Open (bool doSync)
        {
            if (_isOpen)
            {
                return true;
            }

            // open temporary services
            _syncProgressHandler = new SyncMgr.ProgressHandler(OnSyncProgress);
            SyncMgr.OnProgress += _syncProgressHandler;

            _settingsMgr.Open();
            bool doSettings = false;
            if (_settingsMgr.Username == null || _settingsMgr.Password == null || _settingsMgr.SyncServer == null)
            {
                // First-time start. Get user settings.
                doSettings = true;
            }
            while (!_dataMgr.IsOpen)
            {
                if (doSettings)
                {
                    if (DoOptionsDialog() != DialogResult.OK)
                    {
                        _syncMgr.Close();
                        _settingsMgr.Close();
                        return false;
                    }
                    doSync = true;
                }

                bool syncSucceeded = true;
                if (doSync)
                {
                    _syncMgr.Open();
                    if (DoSyncDialog() != DialogResult.OK)
                    {
                        syncSucceeded = false;
                    }
                }
                if (syncSucceeded)
                {
                    _dataMgr.Open();
                    if (!_dataMgr.IsOpen)
                    {
                        MessageBox.Show(_mainForm, _resourceMgr.GetString("OpenDataFailedError"),
                            Name, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }

                doSettings = true;
            }

            if (LaunchAppUpdate())
            {
                _syncMgr.Close();
                _dataMgr.Close();
                _settingsMgr.Close();
                return false;
            }

            _trackingMgr.Open();

            // open remaining services
            _ndisMgr.Open();
            _chatMgr.Open();
            if (_chatMgr.ServicePort == -1)
            {
                MessageBox.Show(_mainForm, _resourceMgr.GetString("CreateServicePortError"),
                    Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _logger.Error("Open: failed to create chat listener port");
            }
            _presenceMgr.Open();
            if (!_presenceMgr.IsOpen)
            {
                MessageBox.Show(_mainForm, _resourceMgr.GetString("RendezvousPresenceError"),
                    Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _logger.Error("Open: failed to initialize Rendezvous");
            }
            _jabberMgr.Open();
            _syncMgr.Open();

            _mainForm.Reload();

            if (_dataMgr.UnconfirmedFriends.Count != 0 &&
                _dataMgr.ConfirmedFriendsStr == null && _dataMgr.NotConfirmedFriendsStr == null &&
                DoConfirmFriendsDialog() == DialogResult.OK) 
            {
                // Sync confirmed or not confirmed friends, if they've changed.
                _syncMgr.ForcedBackgroundSyncTimerInterval = 1000;
            }
            _syncMgr.IsBackgroundSyncEnabled = true;
            _isOpen = true;

            return true;
        }

        private void Close (CloseStatus closeStatus)
        {
            if (!_isOpen)
            {
                return;
            }

            SyncMgr.OnProgress -= _syncProgressHandler;
            _syncProgressHandler = null;

            _syncMgr.Close();
            _jabberMgr.Close();
            _presenceMgr.Close(closeStatus);
            _chatMgr.Close(closeStatus);
            _ndisMgr.Close(closeStatus);
            _trackingMgr.Close();
            _dataMgr.Close();

            try
            {
                _settingsMgr.Save();
            }
            catch (Exception e)
            {
                MessageBox.Show(_mainForm, _resourceMgr.GetString("SaveSettingsError"), Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
                _logger.Error(new ExceptionInfo(e));
            }
            _settingsMgr.Close();

            _isOpen = false;
        }

        #endregion

        #region Event handlers

        private void OnSyncProgress (object[] args)
        {
            OnSyncProgress((SyncMgr.SyncType)args[0], (SyncMgr.SyncState)args[1], (string)args[2]);
        }

        private void OnSyncProgress (SyncMgr.SyncType syncType, SyncMgr.SyncState syncState, string status)
        {
            bool closed;

            if (Thread.CurrentThread != _mainThread)
            {
                _mainForm.ControlInvoker.Invoke(
                    new MethodCallInvoker(OnSyncProgress),
                    new object[] {syncType, syncState, status});
                return;
            }

            _mainForm.StatusBarText = status;

            if (syncType == SyncMgr.SyncType.Status) 
            {
                if ((syncState == SyncMgr.SyncState.SyncSucceeded || 
                     syncState == SyncMgr.SyncState.SyncFailed) && _isOpen)
                {
                    _syncMgr.IsBackgroundSyncEnabled = true;
                }
            }
            else if (syncType == SyncMgr.SyncType.Data) 
            {
                if (syncState == SyncMgr.SyncState.SyncSucceeded)
                {
                    closed = _isOpen;
                    if (closed)
                    {
                        Close(CloseStatus.Sync);
                    }
                    try
                    {
                        _syncMgr.InstallNewDataFolder();
                    }
                    catch (Exception e)
                    {
                        _mainForm.StatusBarText = _resourceMgr.GetString("InstallNewDataFolderError");
                        _logger.Error(new ExceptionInfo(e));
                        _installNewDataFolderException = e;
                    }
                    if (closed && !Open(false))
                    {
                        Application.Exit();
                        return;
                    }
                    _trackingMgr.TrackSyncEvent(true);
                }
                else if (syncState == SyncMgr.SyncState.SyncFailed) 
                {
                    if (_isOpen)
                    {
                        _syncMgr.IsBackgroundSyncEnabled = true;
                    }
                    _trackingMgr.TrackSyncEvent(false);
                }
            }
        }

        /// <summary>
        /// Called by the system before the system is suspended or returns
        /// from a suspend state; Valsaza will shutdown before a suspend and
        /// reopen when the system resumes.
        /// </summary>
        private void OnPowerModeChanged (object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                // System is suspending so close Valsaza if it's open.
                if (!_isSuspended)
                {
                    _isSuspended = true;
                    _wasOpenBeforeSuspend = _isOpen;
                    if (_isOpen)
                    {
                        Close(CloseStatus.Suspend);
                    }
                }
            }
            else if (e.Mode == PowerModes.Resume)
            {
                // System is coming back from a suspend so open Valsaza if it was open
                // when the system was suspended.
                if (_isSuspended)
                {
                    _isSuspended = false;
                    if (_wasOpenBeforeSuspend)
                    {
                        Open(false);
                    }
                }
            }
        }

        private void OnThreadException(object sender, ThreadExceptionEventArgs t)
        {
            HandleException(t.Exception);
            Application.Exit();
        }

        // We are in the process of exiting and an unhandled exception 
        // has occurred so print a crash log and exit the app. 
        private void HandleException(Exception ex)
        {
            // close the splash form if it's visible
            try 
            {
                if (_splashForm != null && _splashForm.Visible)
                {
                    _splashForm.Close();
                }
            }
            catch 
            {
            }

            // print assertion Info to the log file
            try
            {
                _logger.Error("Run() threw " + new ExceptionInfo(ex));
            }
            catch
            {
            }

            // append the log file to $/crash.log
            try
            {
                WriteCrashLog();
            }
            catch
            {
            }

            // show fatal error dialog
            try 
            {
                string message = StringUtils.FormatErrorMsg(_resourceMgr.GetString("AppExceptionError"), ex);
                MessageBox.Show(_mainForm, message, Name, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The crash log contains:
        /// 
        /// 1. Crash information such as the assertion, stack trace, environment info, etc.
        /// 2. The last X KB of the log file.
        /// </summary>
        private void WriteCrashLog()
        {
            // The managers may not exist yet when the crash comes during startup.
            string crashLogFilePath = UserFolder + @"\data\crash.log";

            // buffer environment info
            StringBuilder info = new StringBuilder();
            info.Append("Environment" + StringUtils.NewLine);
            info.Append("   OS=" + Environment.OSVersion + StringUtils.NewLine);
            info.Append("   .NET=" + Environment.Version + StringUtils.NewLine);
            info.Append("   Valsaza=" + Version + StringUtils.NewLine);
            if (_ndisMgr != null && _ndisMgr.IsOpen)
            {
                info.Append(this.NdisMgr.AdaptersInfo);
            }
            // buffer log file trailer
            byte[] logFileData = FileUtils.ReadFile(_logFilePath);
            if (logFileData != null)
            {
                string logFileStr;
                if (logFileData.Length > MaxLogFileCrashInfoLength)
                {
                    logFileStr = Encoding.UTF8.GetString(logFileData, logFileData.Length - MaxLogFileCrashInfoLength, MaxLogFileCrashInfoLength);
                }
                else
                {
                    logFileStr = Encoding.UTF8.GetString(logFileData, 0, logFileData.Length);
                }
                info.Append("Log File" + StringUtils.NewLine);
                info.Append(logFileStr);
                info.Append(StringUtils.NewLine);
            }

            // overwrite crash.log
            try
            {
                FileUtils.WriteFile(crashLogFilePath, Encoding.UTF8.GetBytes(info.ToString()));
            }
            catch
            {
            }
        }

        private void ParseCommandLine (string[] args)
        {
            CommandLine cl = new CommandLine(args);

            if (cl["multi"] != null)
            {
                _allowMultipleInstances = true;
            }
            if (cl["userdir"] != null)
            {
                _userFolder = cl["userdir"];
            }
            if (cl["logfile"] != null)
            {
                _logFilePath = cl["logfile"];
            }
            if (cl["debug"] != null)
            {
                _isDebug = true;
            }
            if (cl["jabberconnect"] != null)
            {
                try
                {
                    JabberMgr.ConnectTimerIntervalSecs = Int32.Parse(cl["jabberconnect"]);
                }
                catch
                {
                }
            }
            if (cl["macupdate"] != null)
            {
                try
                {
                    JabberMgr.MacTimerIntervalSecs = Int32.Parse(cl["macupdate"]);
                }
                catch
                {
                }
            }
            if (cl["macexpiry"] != null)
            {
                try
                {
                    JabberMgr.MacExpirySecs = Int32.Parse(cl["macexpiry"]);
                }
                catch
                {
                }
            }
            if (cl["macfile"] != null)
            {
                NdisMgr.MacFilePath = cl["macfile"];
            }
            if (cl["disablebonjourbrowser"] != null)
            {
                PresenceMgr.IsBonjourBrowserDisabled = true;
            }
            if (cl["syncversion"] != null)
            {
                SyncMgr.DebugSyncVersion = cl["syncversion"];
            }
        }

        private bool ConfigureLogger ()
        {
            if (_logFilePath == null)
            {
                _logFilePath = _userFolder + @"\valsaza.log";
            }

            // Compact the log file if it's too big.
            try
            {
                FileInfo fileInfo = new FileInfo(_logFilePath);
                if (fileInfo.Exists && fileInfo.Length > MaxLogFileLength)
                {
                    byte[] logFileBuf = FileUtils.ReadFile(_logFilePath);
                    if (logFileBuf != null)
                    {
                        FileUtils.WriteFile(_logFilePath, logFileBuf, logFileBuf.Length-MaxLogFileCrashInfoLength, MaxLogFileCrashInfoLength);
                    }
                }
            }
            catch
            {
            }

            ILayout layout = new PatternLayout("%d{yy/MM/dd HH:mm:ss} [%t] %-5p %c %x - %m%n");
            try
            {
                IAppender appender = new FileAppender(layout, _logFilePath);
                BasicConfigurator.Configure(appender);
            }
            catch
            {
                // Previous instance of the app may still be executing.  Give the OS
                // a chance to completely stop the process that owns lock on the log file.
                Thread.Sleep(2000);

                if (!_allowMultipleInstances)
                {
                    if (SwitchToExistingProcess())
                    {
                        return false;
                    }
                }
                try
                {
                    IAppender appender = new FileAppender(layout, _logFilePath);
                    BasicConfigurator.Configure(appender);
                }
                catch (Exception e)
                {
                    MessageBox.Show(_mainForm, _resourceMgr.GetString("OpenLogFileError"), Name,
                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    _logger.Debug(new ExceptionInfo(e));
                    return false;
                }
            }

            // always log at the INFO level so that the messages in this file can always be trusted
            LogManager.GetLoggerRepository().Threshold = LogManager.GetLoggerRepository().LevelMap["INFO"];
            _logger.Info("v" + App.Version + " started");

            // now set the log level based on whether debug mode was requested
            string level;
            if (this.IsDebug) {
                level = "DEBUG";
            } else {
                level = "WARN";
            }

            LogManager.GetLoggerRepository().Threshold = LogManager.GetLoggerRepository().LevelMap[level];
            return true;
        }

        private bool CheckUserDirectoryExists ()
        {
            // Make sure valsaza user data folder exists.
            try
            {
                if (!Directory.Exists(UserFolder))
                {
                    Directory.CreateDirectory(UserFolder);
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(_mainForm, _resourceMgr.GetString("CreateUserDirectoryError"),
                    Name, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                _logger.Error(new ExceptionInfo(e));
                return false;
            }
        }

        private void SetRunAtStartupRegistryKey(bool runAtStartup)
        {
            RegistryKey hkcu = Registry.CurrentUser;
            RegistryKey runKey = null;
            try
            {
                runKey = hkcu.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (runAtStartup)
                {
                    runKey.SetValue(Name, Application.ExecutablePath);
                }
                else
                {
                    runKey.DeleteValue(Name);
                }
            }
            catch
            {
                // don't care
            }
            finally
            {
                try
                {
                    runKey.Close();
                }
                catch
                {
                }
                try
                {
                    hkcu.Close();
                }
                catch
                {
                }
            }
        }

        private bool StartRendezvousService ()
        {
            _rendezvousService = PresenceMgr.RendezvousService;
            if (_rendezvousService == null)
            {
                MessageBox.Show(_mainForm, _resourceMgr.GetString("RendezvousNotInstalledError"),
                    Name, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return false;
            }

            if (_rendezvousService.Status == ServiceControllerStatus.Running) 
            {
                return true;
            }

            try
            {
                _rendezvousService.Start();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(_mainForm, _resourceMgr.GetString("StartRendezvousServiceError"),
                    Name, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                _logger.Error(new ExceptionInfo(e));
                return false;
            }
        }

        private void StopRendezvousService ()
        {
            if (_rendezvousService == null)
            {
                return;
            }

            _rendezvousService.Refresh();
            if (_rendezvousService.Status == ServiceControllerStatus.Running && 
                PresenceMgr.ValsazaRendezvousServiceName.Equals(_rendezvousService.DisplayName) &&
                !_allowMultipleInstances) 
            {
                // If there are multiple instances of the app running and this is the last one to exit,
                // stopping the service could break the other instances, but this case isn't important
                // at this time. Since most users will run one instance of our app, we are probably safe.
                try
                {
                    _rendezvousService.Stop();
                }
                catch (Exception e)
                {
                    _logger.Debug(new ExceptionInfo(e));
                }
            }
        }

        private bool LaunchAppUpdate()
        {
            if (_dataMgr.AppUpdateInstallerPath != null) 
            {
                if (MessageBox.Show(_mainForm, _resourceMgr.GetString("AppUpdateQuestion"), 
                    App.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    try
                    {
                        Process.Start(_dataMgr.AppUpdateInstallerPath);
                    }
                    catch
                    {
                        // No installer runs, so the program is not closed for one.
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        private static bool SwitchToExistingProcess()
        {
            int id = Process.GetCurrentProcess().Id;
            Process existingProcess = null;
            foreach (Process process in Process.GetProcessesByName(Name))
            {
                if (process.Id != id)
                {
                    existingProcess = process;
                    break;
                }
            }
            if (existingProcess == null || existingProcess.HasExited)
            {
                return false;
            }

            IntPtr hWnd = new IntPtr(FindWindow(null, "Valsaza"));
            if (hWnd.ToInt32() == 0)
            {
                // no selectable window in the existing process
                return false;
            }

            ShowWindowAsync(hWnd, App.SW_RESTORE);
            SetForegroundWindow(hWnd);
            return true;
        }

        #endregion

        #region Public types

        public enum CloseStatus
        {
            Sync = 0,
            Account,
            Suspend,
            Exit
        }

        #endregion
    }
}
