/*
 * A tray-resident Windows Forms agent: it starts hidden, reads command-line flags and optional INI
 * overrides, loads the app settings, and then decides what the user session is subject to. Main
 * sets the static settings flags before Application.Run builds the form. The constructor builds
 * the tray icon and menu. OnLoad then reads IrisUserAgent.ini before it awaits InitializeAsync,
 * because InitializeAsync passes the INI's excluded-domains value into the settings load.
 * InitializeAsync ends in one of several ways: it stays idle when the agent is disabled, or it
 * holds with a 5-second interval timer when offline or when the server is unreachable. Otherwise
 * it exempts local or provider admins, or validates the initial booking and starts user
 * authentication. Errors go to HandleMainException. The many private fields are the state that
 * these steps leave behind for the interval timer handler.
 */
using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Exceptions;
using IrisUserAgent.Iris;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using IrisUserAgentInterop;
using IniParser;
using IniParser.Model;
using IrisUserAgent.Properties;
using NLog;
using static IrisUserAgentInterop.ClockWindow;

namespace IrisUserAgent
{
    public partial class SysTrayApp : Form
    {
        //Tray
        private NotifyIcon _trayIcon;
        /// <summary>
        /// Tray context menu; the Exit entry is added only for members of the local admin group, so
        /// other users cannot close the agent from the tray.
        /// </summary>
        private ContextMenu _trayMenu;
        //Timer
        private System.Timers.Timer _intervalTimer;
        private System.Timers.Timer _noBookingCountdownTimer;

        /// <summary>
        /// Balloon display time in milliseconds; here it is used only for the Fatal Error
        /// notification in OnLoad, while the other notifications pass 21000.
        /// </summary>
        private const int _SHOWBALOONTIMEOUT = 7000; //7sec.
        private const int _ADDBOOKINGLOGINTERVALSECONDS = 60;
        private const int _CHECKCURRENTBOOKINGEXPIREDSECONDS = 60;
        private const int _AUTHENTICATIONTIMEOUTMINUTES = 5;
        private const int _CHECKPROVIDERADMINNOBOOKINGMINUTES = 5;
        private const int _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES = 30;
        private const int _WARNINGEARLYARRIVALINTERVALMINUTES = 5;
        /// <summary>
        /// System.Timers.Timer takes its interval in milliseconds, so 5000 makes the interval
        /// handler fire every 5 seconds.
        /// </summary>
        private const double _INTERVALTIMESECONDS = 5000; //5sec.
        private bool _providerAdminNotificationDisplayed = false;

        //Configuration
        private bool _configAgentEnableAuth;
        /// <summary>
        /// The _config flags are read in InitializeAsync only after SetConfiguration(appSettings)
        /// has run; before that they hold their C# defaults (false).
        /// </summary>
        private bool _configAgentEnforceLogins;
        private bool _configAgentIncludeLocalAdmins;
        private bool _configAgentRequireBookingIfUsed;
        private bool _configAgentStealthMode;
        private bool _configAgentSendEmailExpired;
        private bool _configAgentKeepCalendarOpen;
        private bool _configAgentTriggerEndSession;
        private bool _configAgentShowClock;
        private bool _configAgentDarkMode;
        private bool _configAgentAllowPostpone;
        private bool _configLdapEnabled;
        /// <summary>
        /// The _iniDownload flags come from the [download] section in OnLoad and are true only when
        /// the value is "on" in any letter case; a missing section or key leaves them false.
        /// </summary>
        private bool _iniDownloadSkip;
        private bool _iniDownloadAdminsOnly;
        private bool _iniDownloadTestVersion;

        /// <summary>
        /// Hide-window flags for the four INI program sections, parsed with the same "on" rule as
        /// the download flags.
        /// </summary>
        private bool _iniBookingStartHideWindow;
        private bool _iniBookingEndHideWindow;
        private bool _iniPostponingStartHideWindow;
        private bool _iniPostponingEndHideWindow;

        /// <summary>
        /// Client id sent with the startup API ping to check the client credentials.
        /// </summary>
        private string _configClientId = string.Empty;
        private string _configClientSecret = string.Empty;
        private bool _configAgentEnforceSSL = true; // Enforce security by default
        private string _configAgentUnlockPassword = string.Empty;
        private string _configAgentLoggingLevel = string.Empty;
        /// <summary>
        /// Passed to ShowClock together with the dark-mode flag when the clock is enabled.
        /// </summary>
        private double _configAgentClockScalingFactor = 1.0;
        private int _configAgentMaxMinutesPostpone = 10; //Minutes
        /// <summary>
        /// The LDAP email lookup in InitializeAsync runs only when LDAP is enabled and both the
        /// search filter and the email attribute are non-empty.
        /// </summary>
        private string _configLdapConnection = string.Empty;
        private string _configLdapSearchFilter = string.Empty;
        private string _configLdapEmailAttribute = string.Empty;
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        private List<ProcessMonitoringItem> _configProcessMonitoringItems = new List<ProcessMonitoringItem>();

        /// <summary>
        /// Read from [iris] ApiUrlExcludedDomains and passed to BLL.AppSettings.GetAppSettings,
        /// which is why OnLoad reads the INI before calling InitializeAsync.
        /// </summary>
        private string _iniIrisApiUrlExcludedDomains = string.Empty;
        /// <summary>
        /// Path, arguments and working directory of the four INI program sections; each stays an
        /// empty string when its section or key is absent, and a present value is stored verbatim.
        /// </summary>
        private string _iniBookingStartPath = string.Empty;
        private string _iniBookingStartArgs = string.Empty;
        private string _iniBookingStartWorkingDir = string.Empty;
        private string _iniBookingEndPath = string.Empty;
        private string _iniBookingEndArgs = string.Empty;
        private string _iniBookingEndWorkingDir = string.Empty;
        private string _iniPostponingStartPath = string.Empty;
        private string _iniPostponingStartArgs = string.Empty;
        private string _iniPostponingStartWorkingDir = string.Empty;
        private string _iniPostponingEndPath = string.Empty;
        private string _iniPostponingEndArgs = string.Empty;
        private string _iniPostponingEndWorkingDir = string.Empty;

        // Iris endpoints, ports, clients
        private IrisAuthClient _irisAuthClient;
        /// <summary>
        /// InitializeAsync uses its BaseUrl and WebProxy for the availability check, the ping, the
        /// version check and the release notes.
        /// </summary>
        private IrisApiClient _irisApiClient;

        //Download
        private string _downloadRootUrl = string.Empty;

        //Local administrator
        private bool _isUserInAdminGroup;
        /// <summary>
        /// Win32 ExitWindowsEx from user32.dll; it logs off, shuts down or restarts according to
        /// the flags and returns zero on failure.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int ExitWindowsEx(int operationFlag, int operationReason);

        //Temporary settings
        private Form _topMostForm = new Form() { TopMost = true, TopLevel = true };

        //General
        private Exception _lastExceptionInterval;
        /// <summary>
        /// These timestamps start at DateTime.MinValue, which lies before any real DateTime.Now.
        /// </summary>
        private DateTime _lastRun = DateTime.MinValue;
        private DateTime _lastCheckCurrentBookingExpired = DateTime.MinValue;
        private DateTime _lastRunNoBooking = DateTime.MinValue;
        private DateTime _lastCheckProviderAdminNewBooking = DateTime.MinValue;
        private DateTime _lastCheckProviderAdminNoBooking = DateTime.MinValue;
        private DateTime _lastAddBookingLog = DateTime.MinValue;
        private DateTime _lastWarningEarlyArrival = DateTime.MinValue;
        /// <summary>
        /// Null means processing is not on hold; a connectivity failure at startup sets it to one
        /// minute ahead, but only if it is still null, so a repeated failure does not push an
        /// existing hold further out.
        /// </summary>
        private DateTime? _postponeProcessingIntervalUntil = null;
        private bool _postponeByUserAlreadyTriggered = false;
        private DateTime? _agentOfflineSince = null;

        private UserDTO _currentAuthUser;
        /// <summary>
        /// Checked on the admin path after the initial booking validation; when it is set and has
        /// an Organization, authentication starts at once, and its BookingGuid is copied to
        /// BLL.Utilities.CurrentBookingGuid.
        /// </summary>
        private ResourceBookingRecordDTO _currentResourceBookingRecord = null;
        private bool _enforceAuthenticationWrongBooking;
        private bool _isProviderAdminFromLDAP;
        /// <summary>
        /// Stays empty unless the LDAP lookup succeeds; it is lowercased before the provider-admin
        /// test, and an empty value always means "not a provider admin from LDAP".
        /// </summary>
        private string _emailCurrentUserFromLDAP = string.Empty;
        private bool _providerAdminChecked;
        private bool _isProviderAdmin;
        private bool _providerAdminAuthStarted;
        private Guid _lastBookingGuidSendEmailExpired = Guid.Empty;
        private Guid _lastBookingGuidNotificationShown = Guid.Empty;
        private bool _successNotificationShown = false;
        private bool _wrongUserNotificationShown = false;
        private const string _NOBOOKINGMSG = "No booking associated for this resource.";
        private const string _WRONGUSER = "No booking associated for this user.";

        /// <summary>
        /// Windows Forms needs a single-threaded COM apartment on its UI thread for dialogs,
        /// clipboard and similar features.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Any failure while reading the arguments leaves both settings flags at their defaults
            // and startup goes on.
            try
            {
                // The first element is the program itself; flags match only as whole,
                // case-sensitive arguments, so "IrisUserAgent.exe /opensettingswiz" sets only
                // _openSettingsWizard, because "/opensettings" is not equal to that element.
                string[] args = Environment.GetCommandLineArgs();
                if (args.Length != 0)
                {
                    _openSettings = args.Contains("/opensettings");
                    _openSettingsWizard = args.Contains("/opensettingswiz");
                }
            }
            catch
            {
                //Ignore
            }

            Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled"); // Mono: no X input method; the login window's UI thread sets it up while the main thread filters its X events, which crashes the process
            Application.ThreadException += (sender, e) => _defaultLogger.Error(e.Exception); // Mono: log exceptions of the UI thread instead of showing its exception dialog
            // Blocks until the form closes; the flags set above are already in place when the
            // constructor and OnLoad run.
            Application.Run(new SysTrayApp());
        }

        /// <summary>
        /// If the admin-group check throws, _isUserInAdminGroup stays false, which hides Exit and
        /// turns off every admin-only path.
        /// </summary>
        public SysTrayApp()
        {
            try
            {
                _isUserInAdminGroup = BLL.ProcessInfo.IsUserInAdminGroup();
            }
            catch
            {
                //Ignore
            }

            // Menu captions must stay as they are, since HideItemsByCaption finds items by exact
            // text.
            _trayMenu = new ContextMenu();
            _trayMenu.MenuItems.Add("Show Settings", OnShowSettingsMenuClicked); //Show Settings
            _trayMenu.MenuItems.Add("Adapt Settings", OnSettingsMenuClicked); //Adapt Settings
            _trayMenu.MenuItems.Add("Show/Hide Clock", OnShowHideSessionClockMenuClicked); // Show/Hide Clock
            _trayMenu.MenuItems.Add("End Session", OnEndSessionMenuClicked); //End Session
            if (_isUserInAdminGroup)
            {
                _trayMenu.MenuItems.Add("Exit", OnExit);
            }

            // The icon is shown before the form loads, so the notifications from OnLoad and
            // InitializeAsync have a visible tray icon to attach to.
            _trayIcon = new NotifyIcon();
            _trayIcon.Text = "IRIS User Agent";
            _trayIcon.Icon = Resources.Icon;

            _trayIcon.ContextMenu = _trayMenu;
            _trayIcon.Visible = true;

            ShowInTaskbar = false; // set before the handle exists: Mono calls OnLoad again when the handle is recreated
            // Registers the form and the tray icon with BLL.Utilities so its static helpers, such
            // as RunOnMainForm and SetTrayIconGray, can reach them.
            BLL.Utilities.MainForm = this;
            BLL.Utilities.TrayIcon = _trayIcon;
        }

        /// <summary>
        /// Sets Visible to false on every item whose Text equals the caption exactly; the items are
        /// hidden, not removed, no match changes nothing, and duplicates are all hidden.
        /// </summary>
        private void HideItemsByCaption(ContextMenu contextMenu, string caption)
        {
            foreach (MenuItem item in contextMenu.MenuItems)
            {
                if (item.Text == caption)
                {
                    item.Visible = false;
                }
            }
        }

        /// <summary>
        /// An async void override: anything thrown before or during the awaited InitializeAsync
        /// must be caught here, because an escaping exception from async void would reach the UI
        /// thread's exception handler instead.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            // Hidden before base.OnLoad raises Load, so the tray-only form does not flash on
            // screen.
            Visible = false;
            base.OnLoad(e);
            Paint += (sender, args) => BeginInvoke(new Action(() => Visible = false)); // Mono maps the form once OnLoad has returned (after a modal prompt in OnLoad too); hidden once painted, i.e. once the window manager has shown it

            try
            {
                // The startup banner and the version go to the default log; one summary line also
                // goes to the event logger.
                _defaultLogger.Info($"========== Starting agent ==========");
                _defaultLogger.Info($"Application Version: {Application.ProductVersion}");
                _defaultLogger.Info($"Current Windows Identity: {WindowsIdentity.GetCurrent().Name}");
                _eventLogger.Info($"Starting Agent: Version {Application.ProductVersion}, Windows Identity {WindowsIdentity.GetCurrent().Name}");

                //For Iris
                MyTaskScheduler.Initialize();
                // These must run before InitializeAsync, which uses
                // MyIrisLoginFormController.Current.
                MyUIDispatcher.Initialize();
                MyIrisLoginFormController.Initialize();

                //Get settings from ini if present
                string iniFile = Path.Combine(_appFolder, "IrisUserAgent.ini");
                // The INI file is optional; without it every _ini field keeps its default.
                if (File.Exists(iniFile))
                {
                    _defaultLogger.Info("===== IrisUserAgent.ini =====");
                    // If ReadFile throws on an unreadable or malformed file, the catch below shows
                    // a Fatal Error balloon and InitializeAsync never runs.
                    var parser = new FileIniDataParser();
                    IniData data = parser.ReadFile(iniFile);
                    if (data.Sections.ContainsSection("iris"))
                    {
                        if (data["iris"].ContainsKey("ApiUrlExcludedDomains")) { _iniIrisApiUrlExcludedDomains = data["iris"]["ApiUrlExcludedDomains"]; _defaultLogger.Info($"iris:ApiUrlExcludedDomains = " + _iniIrisApiUrlExcludedDomains); }
                    }
                    if (data.Sections.ContainsSection("download"))
                    {
                        // Example: skip=On or skip=ON gives true through ToLower, while skip=yes,
                        // skip=1 or an empty value gives false.
                        if (data["download"].ContainsKey("skip")) { _iniDownloadSkip = !string.IsNullOrEmpty(data["download"]["skip"]) && data["download"]["skip"].ToLower() == "on"; _defaultLogger.Info($"download:skip = {_iniDownloadSkip}"); }
                        if (data["download"].ContainsKey("adminsonly")) { _iniDownloadAdminsOnly = !string.IsNullOrEmpty(data["download"]["adminsonly"]) && data["download"]["adminsonly"].ToLower() == "on"; _defaultLogger.Info($"download:adminsonly = {_iniDownloadAdminsOnly}"); }
                        if (data["download"].ContainsKey("testversion")) { _iniDownloadTestVersion = !string.IsNullOrEmpty(data["download"]["testversion"]) && data["download"]["testversion"].ToLower() == "on"; _defaultLogger.Info($"download:testversion = {_iniDownloadTestVersion}"); }
                    }
                    if (data.Sections.ContainsSection("booking_start"))
                    {
                        // Only keys that are present overwrite the defaults, so a section may set
                        // just a path and leave the arguments empty.
                        if (data["booking_start"].ContainsKey("path")) { _iniBookingStartPath = data["booking_start"]["path"]; _defaultLogger.Info($"booking_start:path = " + _iniBookingStartPath); }
                        if (data["booking_start"].ContainsKey("arguments")) { _iniBookingStartArgs = data["booking_start"]["arguments"]; _defaultLogger.Info($"booking_start:arguments = " + _iniBookingStartArgs); }
                        if (data["booking_start"].ContainsKey("workingdir")) { _iniBookingStartWorkingDir = data["booking_start"]["workingdir"]; _defaultLogger.Info($"booking_start:workingdir = " + _iniBookingStartWorkingDir); }
                        if (data["booking_start"].ContainsKey("hidewindow")) { _iniBookingStartHideWindow = !string.IsNullOrEmpty(data["booking_start"]["hidewindow"]) && data["booking_start"]["hidewindow"].ToLower() == "on"; _defaultLogger.Info($"booking_start:hidewindow = {_iniBookingStartHideWindow}"); }
                    }
                    if (data.Sections.ContainsSection("booking_end"))
                    {
                        if (data["booking_end"].ContainsKey("path")) { _iniBookingEndPath = data["booking_end"]["path"]; _defaultLogger.Info($"booking_end:path = " + _iniBookingEndPath); }
                        if (data["booking_end"].ContainsKey("arguments")) { _iniBookingEndArgs = data["booking_end"]["arguments"]; _defaultLogger.Info($"booking_end:arguments = " + _iniBookingEndArgs); }
                        if (data["booking_end"].ContainsKey("workingdir")) { _iniBookingEndWorkingDir = data["booking_end"]["workingdir"]; _defaultLogger.Info($"booking_end:workingdir = " + _iniBookingEndWorkingDir); }
                        if (data["booking_end"].ContainsKey("hidewindow")) { _iniBookingEndHideWindow = !string.IsNullOrEmpty(data["booking_end"]["hidewindow"]) && data["booking_end"]["hidewindow"].ToLower() == "on"; _defaultLogger.Info($"booking_end:hidewindow = {_iniBookingEndHideWindow}"); }
                    }
                    if (data.Sections.ContainsSection("postponing_start"))
                    {
                        if (data["postponing_start"].ContainsKey("path")) { _iniPostponingStartPath = data["postponing_start"]["path"]; _defaultLogger.Info($"postponing_start:path = " + _iniPostponingStartPath); }
                        if (data["postponing_start"].ContainsKey("arguments")) { _iniPostponingStartArgs = data["postponing_start"]["arguments"]; _defaultLogger.Info($"postponing_start:arguments = " + _iniPostponingStartArgs); }
                        if (data["postponing_start"].ContainsKey("workingdir")) { _iniPostponingStartWorkingDir = data["postponing_start"]["workingdir"]; _defaultLogger.Info($"postponing_start:workingdir = " + _iniPostponingStartWorkingDir); }
                        if (data["postponing_start"].ContainsKey("hidewindow")) { _iniPostponingStartHideWindow = !string.IsNullOrEmpty(data["postponing_start"]["hidewindow"]) && data["postponing_start"]["hidewindow"].ToLower() == "on"; _defaultLogger.Info($"postponing_start:hidewindow = {_iniPostponingStartHideWindow}"); }
                    }
                    if (data.Sections.ContainsSection("postponing_end"))
                    {
                        if (data["postponing_end"].ContainsKey("path")) { _iniPostponingEndPath = data["postponing_end"]["path"]; _defaultLogger.Info($"postponing_end:path = " + _iniPostponingEndPath); }
                        if (data["postponing_end"].ContainsKey("arguments")) { _iniPostponingEndArgs = data["postponing_end"]["arguments"]; _defaultLogger.Info($"postponing_end:arguments = " + _iniPostponingEndArgs); }
                        if (data["postponing_end"].ContainsKey("workingdir")) { _iniPostponingEndWorkingDir = data["postponing_end"]["workingdir"]; _defaultLogger.Info($"postponing_end:workingdir = " + _iniPostponingEndWorkingDir); }
                        if (data["postponing_end"].ContainsKey("hidewindow")) { _iniPostponingEndHideWindow = !string.IsNullOrEmpty(data["postponing_end"]["hidewindow"]) && data["postponing_end"]["hidewindow"].ToLower() == "on"; _defaultLogger.Info($"postponing_end:hidewindow = {_iniPostponingEndHideWindow}"); }
                    }
                }

                // InitializeAsync catches its own exceptions, so this catch mostly gets INI and
                // early startup errors.
                await InitializeAsync();
            }
            catch (Exception ex)
            {
                // Errors are shown as a 7-second balloon and logged; the agent stays running with
                // no interval timer.
                BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Fatal Error", BLL.Utilities.GetExceptionMessage(ex), ToolTipIcon.Error);
                _defaultLogger.Error(ex);
            }
        }

        /// <summary>
        /// Decides the session's mode from the loaded settings. The order is: settings wizard,
        /// logging and configuration, optional settings window, disabled check, clock, connectivity
        /// and credentials, version update, provider admins and LDAP email, admin exemption, and
        /// finally booking validation and authentication.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                // A null result leads to the final else branch, which only offers the settings
                // wizard.
                Entities.AppSettings appSettings = BLL.AppSettings.GetAppSettings(true, true, _iniIrisApiUrlExcludedDomains);

                // The wizard runs only when it is allowed, was asked for on the command line, and
                // the user is an admin-group member running elevated; it returns before any
                // configuration is applied.
                if (_allowOpenSettingsWizard && _openSettingsWizard && _isUserInAdminGroup && BLL.ProcessInfo.IsRunAsAdmin())
                {
                    OpenSettingsWiz();
                    return;
                }

                if (appSettings != null)
                {
                    // The NLog level is saved before SetConfiguration fills the _config fields
                    // that the rest of this method reads.
                    BLL.AppSettings.SaveNLogSettings(appSettings.AgentLoggingLevel);
                    SetConfiguration(appSettings);

                    // Runs only when _configAgentLoggingLevel is non-empty, while the level passed
                    // on is taken directly from appSettings.
                    if (!string.IsNullOrEmpty(_configAgentLoggingLevel))
                    {
                        string edgeDriverLogLevel = appSettings.AgentLoggingLevel;
                        MyIrisLoginFormController.Current.InitializeSettings(edgeDriverLogLevel, appSettings);
                    }

                    // A /opensettings request is silently ignored unless the user is an
                    // admin-group member running elevated; after the settings window, startup
                    // continues.
                    if (_openSettings)
                    {
                        // Check if running as administrator
                        if (_isUserInAdminGroup && BLL.ProcessInfo.IsRunAsAdmin())
                        {
                            await OpenSettingsAsync(null);
                        }
                    }

                    // Disabled agent: the balloon is skipped in stealth mode, the tray icon turns
                    // gray, and no timer is created, so nothing more happens in this session.
                    if (!_configAgentEnableAuth)
                    {
                        if (!_configAgentStealthMode)
                        {
                            string msg = $"Agent is disabled.";
                            BLL.Utilities.ShowNotification(_trayIcon, 21000, "Authentication not required", msg, ToolTipIcon.Info);
                        }
                        Utilities.SetTrayIconGray();
                        return; // silently exit
                    }

                    // The clock is shown before the connectivity check, so it also appears while
                    // offline.
                    if (_configAgentShowClock)
                    {
                        BLL.Utilities.ShowClock(_configAgentClockScalingFactor, _configAgentDarkMode);
                        ClockWindow.SetConfigAgentShowClock(true);
                    }

                    // Offline path: the agent holds and lets the interval timer retry instead of
                    // failing.
                    bool isConnected = BLL.Utilities.CheckConnectedState();
                    if (!isConnected)
                    {
                        //Offline: Iris and other applications might cause issues like shutting down or restarting application without any notice.
                        //So, we need to gracefully do nothing.                        

                        //Inform user that offline
                        BLL.Utilities.ShowNotification(_trayIcon, 21000, "Offline?", "Please check your network connection.", ToolTipIcon.Warning);

                        //Keep checking BY INTERVAL for being online: Let's try it in a minute from now again (hold).
                        if (_postponeProcessingIntervalUntil == null)
                        {
                            // Example: offline at 10:00:00 means a hold until 10:01:00, while the
                            // timer keeps firing every 5 seconds.
                            _postponeProcessingIntervalUntil = DateTime.Now.AddMinutes(1);
                            _defaultLogger.Info($"Due to connectivity issues agent is set on-hold until {((DateTime)_postponeProcessingIntervalUntil).ToString("dd.MM.yyyy HH:mm:ss")}.");
                        }

                        ClockWindow.SetStatus(ClockWindowStatus.IsOffline);
                        // System.Timers.Timer without a SynchronizingObject raises Elapsed on a
                        // thread-pool thread, so the handler cannot touch the UI directly.
                        _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                        _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                        _intervalTimer.Start();
                        return;
                    }

                    else
                    {
                        // With /opensettings the connectivity check, the ping and the version
                        // check are skipped, and control goes straight to the provider-admin
                        // lookup.
                        if (!_openSettings)
                        {
                            try
                            {
                                // Check if API website is available
                                bool isHostAvailable = await BLL.Utilities.CheckAvailabilityWebsiteAsync(_irisApiClient.BaseUrl, _irisApiClient.WebProxy);
                                // The ping runs only when the site answers; otherwise a
                                // WebException is thrown so that an unreachable host takes the
                                // same hold path as a failed ping.
                                if (isHostAvailable)
                                {
                                    //Ping API to check client credentials
                                    await _irisApiClient.SendApiPingAsync(_configClientId, 10);
                                }
                                else
                                {
                                    // Caught just below, not by the outer handler.
                                    throw new WebException($"{_irisApiClient.BaseUrl} cannot be reached.", WebExceptionStatus.ConnectFailure);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure here, including rejected client credentials, puts
                                // the agent on the same one-minute hold with the offline status as
                                // a lost network.
                                _defaultLogger.Error(ex);
                                BLL.Utilities.ShowNotification(_trayIcon, 21000, "Connectivity Issues", "Sorry, communication with IRIS server could not be established.", ToolTipIcon.Warning);
                                
                                //Keep checking by for being online: Let's try it in a minute from now again (hold).
                                if (_postponeProcessingIntervalUntil == null)
                                {
                                    _postponeProcessingIntervalUntil = DateTime.Now.AddMinutes(1);
                                    _defaultLogger.Info($"Due to connectivity issues agent is set on-hold until {((DateTime)_postponeProcessingIntervalUntil).ToString("dd.MM.yyyy HH:mm:ss")}.");
                                }

                                ClockWindow.SetStatus(ClockWindowStatus.IsOffline);
                                _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                                _intervalTimer.Start();
                                return;
                           }
                            
                            //Version Update
                            if (!string.IsNullOrEmpty(_downloadRootUrl) && !_iniDownloadSkip)
                            {
                                // Installation File present? Inform user to update/install...
                                if (_isUserInAdminGroup || (!_isUserInAdminGroup && (!string.IsNullOrEmpty(_configAgentUnlockPassword) && !_iniDownloadAdminsOnly)))
                                {
                                    // Reached for admin-group members, or for other users only
                                    // when an unlock password is configured and
                                    // download:adminsonly is off; an empty result means no newer
                                    // version.
                                    string appVersionRemote = await BLL.Utilities.CheckVersionUpdateAsync(_downloadRootUrl, _irisApiClient.WebProxy);
                                    if (!string.IsNullOrEmpty(appVersionRemote))
                                    {
                                        // Only an explicit Yes opens the settings; No passes as
                                        // the default, and any other answer continues startup.
                                        if (BLL.Utilities.ShowPromptYesNo("A newer version is available (" + appVersionRemote + ")\n\nDo you want to open the settings for updating?", "Version Update", DialogResult.No, 10) == DialogResult.Yes)
                                        {
                                            //Directly open settings window for updating the agent
                                            string releaseNotes = await BLL.Utilities.GetReleaseNotesAsync(_downloadRootUrl, _irisApiClient.WebProxy);
                                            // Bundles the remote version, the root URL, the proxy
                                            // and the release notes so the settings window can
                                            // offer the update.
                                            DownloadSettings downloadSettings = new DownloadSettings
                                            {
                                                AppVersionRemote = appVersionRemote,
                                                DownloadRootUrl = _downloadRootUrl,
                                                WebProxy = _irisApiClient.WebProxy,
                                                ReleaseNotes = releaseNotes
                                            };
                                            // After the settings window, startup continues with
                                            // the provider-admin lookup.
                                            await OpenSettingsAsync(downloadSettings);
                                        }
                                    }
                                }
                            }
                        }

                        // Get provider admins
                        BLL.Utilities.ProviderAdmins = await GetProviderAdminsAsync();

                        // Get e-mail address of current user
                        if (_configLdapEnabled &&
                            !string.IsNullOrEmpty(_configLdapSearchFilter) &&
                            !string.IsNullOrEmpty(_configLdapEmailAttribute))
                        {
                            // Lookup errors are swallowed, leaving the email empty, which also
                            // makes the provider-admin test below false.
                            try
                            {
                                _emailCurrentUserFromLDAP = GetEmailCurrentUserFromLDAP();
                                if (!string.IsNullOrEmpty(_emailCurrentUserFromLDAP))
                                {
                                    // Lowercased before it is compared with the provider-admin
                                    // list.
                                    _emailCurrentUserFromLDAP = _emailCurrentUserFromLDAP.ToLower();
                                    _defaultLogger.Debug($"LDAP: Email of current user is {_emailCurrentUserFromLDAP}.");
                                }
                            }
                            catch
                            {
                                ;
                            }
                        }

                        // Reset first, so an exception from IsProviderAdmin leaves the user
                        // treated as not a provider admin.
                        _isProviderAdminFromLDAP = false;
                        try
                        {
                            _isProviderAdminFromLDAP = !string.IsNullOrEmpty(_emailCurrentUserFromLDAP) && BLL.Utilities.IsProviderAdmin(_emailCurrentUserFromLDAP);
                        }
                        catch (Exception ex)
                        {
                            _defaultLogger.Error(ex);
                        }

                        // Exempt when the user is a local admin and local admins are not included,
                        // or is a provider admin by LDAP. Example: a local admin with
                        // IncludeLocalAdmins on who is not a provider admin is not exempt.
                        if ((!_configAgentIncludeLocalAdmins && _isUserInAdminGroup) || _isProviderAdminFromLDAP)
                        {
                            // A user who is both a local admin and a provider admin is labelled
                            // "Local Admin".
                            string role = _isUserInAdminGroup ? "Local Admin" : "Provider Admin";
                            string msg = $"You are {role} and will therefore not be forced to authenticate or being logged off.";
                            if (_isUserInAdminGroup)
                            {
                                msg += $"{Environment.NewLine}For changing this behaviour, please adapt local settings.";
                            }
                            _eventLogger.Info($"User {WindowsIdentity.GetCurrent().Name} is {role} and will therefore not be forced to authenticate or being logged off.");
                            if (!_configAgentStealthMode)
                            {
                                BLL.Utilities.ShowNotification(_trayIcon, 21000, role, msg, ToolTipIcon.Info);
                            }

                            // Marshalled onto the main form, because the icon belongs to the UI
                            // thread.
                            Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconGreen);

                            // Exempt users still get a booking check when logins are enforced, or
                            // when a booking is required and the session is in use.
                            if (_configAgentEnforceLogins ||
                                (_configAgentRequireBookingIfUsed && IrisUserAgent.BLL.WindowsSessionInfo.IsUsed()))
                            {
                                if (_configLdapEnabled &&
                                    !string.IsNullOrEmpty(_configLdapSearchFilter) &&
                                    !string.IsNullOrEmpty(_configLdapEmailAttribute))
                                {
                                    //Check booking guid validation error
                                    Exception exc = await InitialBookingValidationExceptionAsync(true);
                                    // With a valid booking that has an Organization and a known
                                    // LDAP email, authentication starts directly; otherwise the
                                    // interval timer takes over.
                                    if (exc == null)
                                    {
                                        //If a user from admin group is logging on the computer: we need to silently changed to non-admin user
                                        bool setTimer = true;
                                        if (_currentResourceBookingRecord != null && _currentResourceBookingRecord.Organization != null && !string.IsNullOrEmpty(_emailCurrentUserFromLDAP))
                                        {
                                            setTimer = false;
                                            // Invoke runs the lambda on the UI thread; because the
                                            // async lambda is an Action, it is async void, so
                                            // Invoke returns at its first await, and its
                                            // exceptions are not seen here.
                                            Invoke(new Action(async () =>
                                                await StartUserAuthenticationAsync(true, true)
                                            ));
                                        }
                                        if (setTimer)
                                        {
                                            _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                            _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                                            _intervalTimer.Start();
                                        }
                                    }
                                    else
                                    {
                                        _defaultLogger.Error(exc);
                                        // Only these three exception types start the interval
                                        // timer; configuration and other errors just show a
                                        // balloon and leave the agent without a timer.
                                        if (exc is ApplicationException || exc is LogOffException || exc is AuthenticateException)
                                        {
                                            _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                            _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                                            _intervalTimer.Start();
                                        }
                                        else if (exc is AppSettingsException)
                                        {
                                            msg = BLL.Utilities.GetExceptionMessage(exc);
                                            BLL.Utilities.ShowNotification(_trayIcon, 21000, "Missing or wrong configuration", msg, ToolTipIcon.Warning);
                                        }
                                        else
                                        {
                                            msg = BLL.Utilities.GetExceptionMessage(exc);
                                            BLL.Utilities.ShowNotification(_trayIcon, 21000, "Exception", msg, ToolTipIcon.Warning);
                                        }
                                    }
                                }
                            }

                            // Publishes the booking guid to BLL.Utilities, so the clock and
                            // postponing work for exempt users as well.
                            if (_currentResourceBookingRecord != null)
                            {
                                BLL.Utilities.CurrentBookingGuid = _currentResourceBookingRecord.BookingGuid;
                            }

                            return; // exit if member of admin group - session clock or postponing must be accessible for admin groups user as well!
                        }

                        //Exception occured (current booking not valid, wrong authenticated user...)
                        Exception exception = await InitialBookingValidationExceptionAsync(false);
                        // Non-exempt users: validation is called with false, and a clean result
                        // always leads to authentication on the UI thread.
                        if (exception == null)
                        {
                            Invoke(new Action(async () => await StartUserAuthenticationAsync(false, true)));
                        }
                        else
                        {
                            // Validation failures of any type go to HandleMainException, unlike
                            // the admin path, which picks its handling by exception type.
                            HandleMainException(exception);
                        }
                    }
                }
                else
                {
                    // No settings were found: only an elevated admin-group member gets the wizard,
                    // and everyone else gets an idle agent.
                    if (_allowOpenSettingsWizard && _isUserInAdminGroup && BLL.ProcessInfo.IsRunAsAdmin())
                    {
                        //Initial opening of wizard if no config is found
                        OpenSettingsWiz();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error that escapes the steps above, including errors in the settings windows
                // or the provider-admin lookup, ends here.
                HandleMainException(ex);
            }
        }
    }
}
