/*
 * Handles the tray agent's request to end the current booking session. It checks that the booked
 * user is the signed-in user and asks for confirmation. It then applies a three-minute rule and a
 * running-process rule, ends the booking, and either logs Windows off or resets the agent. The
 * shared interval timer is stopped while this work runs and restarted on every path where the
 * session stays open. The file also stores the result of user authentication and starts the timer,
 * gates exiting the agent behind an unlock password, and schedules the Windows logoff through an
 * ActionTimer.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using CefSharp;
using IrisUserAgent.Entities;
using CefSharp.WinForms;
using System.Net.Http;
using IrisUserAgent.Exceptions;
using System.Diagnostics;
using NLog;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Security.Principal;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using IrisUserAgent.BLL;
using System.Dynamic;
using IrisUserAgentInterop;
using IrisUserAgent.Forms;
using System.Security.Cryptography;

namespace IrisUserAgent
{
    public partial class SysTrayApp : Form
    {
        /// <summary>
        /// The "Default" logger takes trace, debug and error output, while the "EventLog" logger
        /// below records exit attempts made through OnExit.
        /// </summary>
        private static NLog.Logger _defaultLogger = NLog.LogManager.GetLogger("Default");
        private static NLog.Logger _eventLogger = NLog.LogManager.GetLogger("EventLog");
        private static string _appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static bool _openSettings = false;
        private static bool _openSettingsWizard = false;
        private static bool _allowOpenSettingsWizard = false;
        private static AppSettingsForm _appSettingsForm = null;
        private static AppSettingsWizardForm _appSettingsWizForm = null;
        private static ShowAppSettingsForm _showAppSettingsForm = null;
        /// <summary>
        /// showDialog controls whether a Yes/No confirmation is shown, and false counts as an
        /// automatic Yes. forcedByRule skips the three-minute rule, the process check and most
        /// warnings, and it is passed on to EndBookingSessionAsync. A failure from GetUserAsync is
        /// rethrown to the caller, because the outer try has only a finally block.
        /// </summary>
        private async Task HandleEndSessionAsync(bool showDialog = true, bool forcedByRule = false)
        {
            _defaultLogger.Trace("BEGIN HandleEndSession(bool force = false)");
            try
            {
                // Without a booking record there is nothing to end. Provider admins (by account or
                // by LDAP) still get an agent reset, and everyone else gets a warning unless the
                // call was forced by a rule.
                if (_currentResourceBookingRecord != null)
                {
                    // While _postponeProcessingIntervalUntil holds a value, the request is
                    // refused. Only non-forced callers are told, by the notification in the
                    // matching else branch.
                    if (!_postponeProcessingIntervalUntil.HasValue)
                    {
                        // The timer's earlier state is kept so that a failing user lookup or a
                        // failing end-session step can restore it. The timer is stopped so that
                        // OnIntervalTimer_Elapsed is not raised while the checks below run.
                        bool intervalTimerEnabled = false;
                        if (_intervalTimer != null)
                        {
                            intervalTimerEnabled = _intervalTimer.Enabled;
                            try { _intervalTimer.Stop(); } catch { }
                        }

                        UserDTO _user;
                        try
                        {
                            _user = await GetUserAsync(_currentResourceBookingRecord);
                        }
                        catch
                        {
                            // The timer is restarted only if it was running before the call, and
                            // the exception is then passed up unchanged.
                            if (intervalTimerEnabled)
                            {
                                _intervalTimer.Start();
                            }
                            throw;
                        }
                        // Only the owner of the booking record may end it. If the authenticated
                        // user or the looked-up user is null, or their Ids differ, the agent is
                        // reset with ByWrongBooking.
                        if (_currentAuthUser != null && _user != null && _currentAuthUser.Id == _user.Id)
                        {

                            DialogResult dialogResult = DialogResult.Yes;
                            if (showDialog)
                            {
                                // The prompt's default button is No, so the session ends only when
                                // the user picks Yes explicitly.
                                dialogResult = BLL.Utilities.ShowPromptYesNo("Are you sure you want to end active session?", "Confirmation", DialogResult.No, 20);
                            }
                            if (dialogResult == DialogResult.Yes)
                            {
                                try
                                {
                                    // doEndSession starts false and becomes true only in the
                                    // branches below that pass the time rule, or when the call is
                                    // forced by a rule.
                                    bool doEndSession = false;
                                    // The booking is fetched again by its guid. A null result is
                                    // treated as a cancelled booking, which leaves doEndSession
                                    // false, so the timer is simply restarted.
                                    var booking = await GetBookingAsync(_currentResourceBookingRecord.BookingGuid);

                                    if (booking != null)
                                    {
                                        if (!forcedByRule)
                                        {
                                            // The start time used for the three-minute rule comes
                                            // from the current booking when its guid matches the
                                            // fetched one. Otherwise it comes from the fetched
                                            // booking. For a start of 10:00, a request at 10:02
                                            // only shows the warning, while one at 10:03 or later
                                            // goes ahead.
                                            var _currentBooking = await GetCurrentBookingAsync(true);
                                            if (_currentBooking != null)
                                            {
                                                if (booking.BookingGuid == _currentBooking.BookingGuid)
                                                {
                                                    if (DateTime.Now >= _currentBooking.Start.AddMinutes(3))
                                                    {
                                                        doEndSession = true;
                                                    }
                                                    else
                                                    {
                                                        BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning", "Sorry, you can only end session if booking has started at least 3 minutes ago.", ToolTipIcon.Warning);
                                                    }
                                                }
                                                else
                                                {
                                                    if (DateTime.Now >= booking.Start.AddMinutes(3))
                                                    {
                                                        doEndSession = true;
                                                    }
                                                    else
                                                    {
                                                        BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning", "Sorry, you can only end session if booking has started at least 3 minutes ago.", ToolTipIcon.Warning);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (DateTime.Now >= booking.Start.AddMinutes(3))
                                                {
                                                    doEndSession = true;
                                                }
                                                else
                                                {
                                                    BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning", "Sorry, you can only end session if booking has started at least 3 minutes ago.", ToolTipIcon.Warning);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A rule-forced end ignores how long the booking has
                                            // been running.
                                            doEndSession = true;
                                        }
                                    }
                                    else
                                    {
                                        if (!forcedByRule)
                                        {
                                            BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning", "Checking active session has failed. Probably booking has been cancelled.", ToolTipIcon.Warning);
                                        }
                                    }

                                    // Windows logoff replaces the agent reset only when all of
                                    // these hold: logins are enforced, LDAP is enabled with a
                                    // search filter and an email attribute, the authenticated user
                                    // owns the booking, the lower-cased account email equals the
                                    // LDAP email, and both belong to the same organization.
                                    bool doLogOff = false;
                                    if (doEndSession)
                                    {
                                        if (_configAgentEnforceLogins && _configLdapEnabled && !string.IsNullOrEmpty(_configLdapSearchFilter)
                                        && !string.IsNullOrEmpty(_configLdapEmailAttribute))
                                        {
                                            if (_currentAuthUser != null && !string.IsNullOrEmpty(_emailCurrentUserFromLDAP))
                                            {
                                                // The LDAP email is compared against a lower-cased
                                                // value, so it matches only if it was stored in
                                                // lower case as well.
                                                if (_currentAuthUser.Id == _currentResourceBookingRecord.UserId && _emailCurrentUserFromLDAP == _currentAuthUser.Email.ToLower() && _currentResourceBookingRecord.Organization != null && _currentAuthUser.Organization.Id == _currentResourceBookingRecord.Organization.Id)
                                                {
                                                    doLogOff = true;
                                                }
                                            }
                                        }

                                        // The process check runs only when no logoff is planned,
                                        // the call is not forced, and monitoring items are
                                        // configured. A single running match cancels ending the
                                        // session.
                                        if (!doLogOff && !forcedByRule && _configProcessMonitoringItems != null && _configProcessMonitoringItems.Count > 0)
                                        {
                                            // Only processes in the agent's own Windows session
                                            // are considered, so programs in other users' sessions
                                            // never block this user.
                                            Process[] processes = Process.GetProcesses();
                                            int currentSessionID = Process.GetCurrentProcess().SessionId;
                                            Process[] currentSessionProcesses = processes.Where(p =>
                                            {
                                                return p.SessionId == currentSessionID;
                                            }).ToArray();
                                            foreach (Process process in currentSessionProcesses)
                                            {
                                                ProcessMonitoringItem _process = _configProcessMonitoringItems.Where(p =>
                                                {
                                                    // Names are compared case-insensitively by
                                                    // lower-casing both sides. The loop stops at the
                                                    // first match, so at most one warning appears,
                                                    // naming that item's DisplayName.
                                                    return p.ProcessName.ToLower() == process.ProcessName.ToLower();
                                                }).FirstOrDefault();
                                                if (_process != null)
                                                {
                                                    doEndSession = false;
                                                    BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning", string.Format("Ending of active session was cancelled, because application '{0}' is still running.\n\nPlease exit corresponding application first.", _process.DisplayName), ToolTipIcon.Warning);
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (doEndSession)
                                    {
                                        if (!forcedByRule)
                                        {
                                            // The second argument tells EndBookingSessionAsync
                                            // whether the end was forced by a rule.
                                            await EndBookingSessionAsync(booking, false);
                                        }
                                        else
                                        {
                                            await EndBookingSessionAsync(booking, true);
                                        }

                                        // A logoff is scheduled rather than run at once (see
                                        // LogOff). Otherwise the agent is reset with ByEndSession.
                                        if (doLogOff)
                                        {
                                            LogOff();
                                        }
                                        else
                                        {
                                            this.HandleResetAgent(ResetReason.ByEndSession);
                                        }
                                    }
                                    else
                                    {
                                        // When the session stays open, the timer is created if
                                        // needed and always restarted, even if it was not running
                                        // before this call. The catch block below, by contrast,
                                        // restarts it only if it had been running.
                                        if (_intervalTimer == null)
                                        {
                                            _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                            _intervalTimer.Elapsed += new ElapsedEventHandler(this.OnIntervalTimer_Elapsed);
                                        }
                                        _intervalTimer.Start();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Info and warning exceptions are shown with their own title,
                                    // or a default title if they have none, and are not logged.
                                    // Any other exception is shown as an error and written to the
                                    // default logger.
                                    if (ex is ApplicationInfoException)
                                    {
                                        ApplicationInfoException aiex = ex as ApplicationInfoException;
                                        BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, !string.IsNullOrEmpty(aiex.NotificationTitle) ? aiex.NotificationTitle : "Information", IrisUserAgent.BLL.Utilities.GetExceptionMessage(ex), ToolTipIcon.Info);
                                    }
                                    else if (ex is ApplicationWarningException)
                                    {
                                        ApplicationWarningException awex = ex as ApplicationWarningException;
                                        BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, !string.IsNullOrEmpty(awex.NotificationTitle) ? awex.NotificationTitle : "Warning", IrisUserAgent.BLL.Utilities.GetExceptionMessage(ex), ToolTipIcon.Warning);
                                    }
                                    else
                                    {
                                        BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Exception", IrisUserAgent.BLL.Utilities.GetExceptionMessage(ex), ToolTipIcon.Error);
                                        _defaultLogger.Error(ex);
                                    }

                                    if (intervalTimerEnabled)
                                    {
                                        _defaultLogger.Debug("Restart interval timer after exception when trying to end current session (booking).");
                                        if (_intervalTimer == null)
                                        {
                                            _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                            _intervalTimer.Elapsed += new ElapsedEventHandler(this.OnIntervalTimer_Elapsed);
                                        }
                                        _intervalTimer.Start();
                                    }
                                }
                            }
                            else
                            {
                                // The user did not confirm, so processing resumes by restarting
                                // the interval timer, creating it first if it is null.
                                if (_intervalTimer == null)
                                {
                                    _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                    _intervalTimer.Elapsed += new ElapsedEventHandler(this.OnIntervalTimer_Elapsed);
                                }
                                _intervalTimer.Start();
                            }
                        }
                        else
                        {
                            this.HandleResetAgent(ResetReason.ByWrongBooking);
                        }
                    }
                    else
                    {
                        if (!forcedByRule)
                        {
                            IrisUserAgent.BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning", "Sorry, the application is currently in a state that it cannot process your request.\nPlease try later.", ToolTipIcon.Warning);
                        }
                    }
                }
                else
                {
                    if (_isProviderAdmin || _isProviderAdminFromLDAP)
                    {
                        this.HandleResetAgent(ResetReason.ByEndSession);
                    }
                    else
                    {
                        if (!forcedByRule)
                        {
                            IrisUserAgent.BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning", "There is no active session.", ToolTipIcon.Warning);
                        }
                    }
                }
            }
            finally
            {
                // The clock window's action is cleared only for calls made without a dialog and
                // not forced by a rule. This happens on every exit path, including exceptions.
                if (!showDialog && !forcedByRule)
                {
                    ClockWindow.SetAction(null);
                }
                _defaultLogger.Trace("END HandleEndSession(bool force = false)");
            }
        }
        /// <summary>
        /// Both semaphores start with one free slot and allow at most one, so each lets a single
        /// holder in at a time.
        /// </summary>
        private static SemaphoreSlim _semaphoreTimer = new SemaphoreSlim(1, 1);
        private static SemaphoreSlim _semaphoreIrisLoginAsync = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Runs after the authentication task finishes. A stored user and a started interval timer
        /// are what make the later periodic processing possible. A null result changes no state and
        /// leaves the timer as it was. The login form is minimized in every case, including when an
        /// exception occurs.
        /// </summary>
        private void OnAuthenticateUserTaskCompleted(Task<UserDTO> task)
        {
            try
            {
                if (task.IsFaulted)
                {
                    // The task's AggregateException is unwrapped so that HandleMainException sees
                    // the real failure.
                    throw task.Exception.InnerException;
                }

                UserDTO authUser = task.Result;
                if (authUser != null)
                {
                    _currentAuthUser = authUser;
                    // Provider-admin status needs both the flag on the returned user and a
                    // separate check of the user's email by BLL.Utilities.
                    _isProviderAdmin = authUser.IsProviderAdmin && BLL.Utilities.IsProviderAdmin(_currentAuthUser.Email);
                    _lastRun = DateTime.Now;

                    if (_intervalTimer == null)
                    {
                        _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                        _intervalTimer.Elapsed += new ElapsedEventHandler(this.OnIntervalTimer_Elapsed);
                    }
                    _intervalTimer.Start();
                }
            }
            catch (Exception ex)
            {
                HandleMainException(ex);
            }
            finally
            {
                MyIrisLoginFormController.Current.MinimizeLoginForm(_postponeProcessingIntervalUntil.HasValue);
            }
        }
        /// <summary>
        /// Carries two outcome flags: whether a next valid booking exists, and whether the leave
        /// timer has elapsed.
        /// </summary>
        private class HandleNextBookingResult
        {
            public bool NextValidBookingExists { get; set; }

            public bool LeaveTimerElapsed { get; set; }
        }
        /// <summary>
        /// If no unlock password is configured, the agent exits at once. Otherwise the typed value
        /// must equal the unlock password, or the client secret if one is set. A wrong or missing
        /// entry only records the refused attempt in the event log.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            bool doExit = string.IsNullOrEmpty(_configAgentUnlockPassword);
            if (!doExit)
            {
                string validateUnlockPassword = BLL.Utilities.ShowPromptDialog("Please provide correct password within time limit of 20 seconds.", "Unlock Password", 20, true);
                // The client secret counts as a second accepted password only when it is
                // non-empty.
                if (validateUnlockPassword == _configAgentUnlockPassword || (!string.IsNullOrEmpty(_configClientSecret) && validateUnlockPassword == _configClientSecret))
                {
                    doExit = true;
                }
                else
                {
                    _eventLogger.Info(string.Format("Exiting Agent has been prevented (unlock password not correct): Version {0}, Windows Identity {1}", Application.ProductVersion, WindowsIdentity.GetCurrent().Name));
                }
            }
            if (doExit)
            {
                _eventLogger.Info(string.Format("Exiting Agent: Version {0}, Windows Identity {1}", Application.ProductVersion, WindowsIdentity.GetCurrent().Name));
                HandleExitAgent();
            }
        }
        /// <summary>
        /// Environment.Exit runs after the base handler no matter what it set on e, so closing this
        /// form always ends the process.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            _trayIcon.Dispose(); // Mono crashes or hangs at exit while the tray icon is alive
            Environment.Exit(Environment.ExitCode);
        }
        /// <summary>
        /// Both the interval timer and the no-booking countdown are stopped first, so no new
        /// session processing starts while the logoff is pending. Stop failures are ignored.
        /// </summary>
        private void LogOff()
        {
            _defaultLogger.Trace("BEGIN LogOff()");
            try
            {
                if (_intervalTimer != null)
                {
                    try { _intervalTimer.Stop(); } catch { }
                }

                if (_noBookingCountdownTimer != null)
                {
                    try { _noBookingCountdownTimer.Stop(); } catch { }
                }

                ActionTimer at = new ActionTimer();
                // LogOffAction is not called here directly but handed to an ActionTimer together
                // with the value 20000.
                at.Execute(() => { this.LogOffAction(); }, 20000);
            }
            finally
            {
                _defaultLogger.Trace("END LogOff()");
            }
        }
        /// <summary>
        /// Calls the Win32 ExitWindowsEx function with the flag value 4 and a reason code of 0.
        /// </summary>
        private void LogOffAction()
        {
            _defaultLogger.Trace("BEGIN LogOffAction()");
            try
            {
                ExitWindowsEx(4, 0);
            }
            finally
            {
                _defaultLogger.Trace("END LogOffAction()");
            }
        }
        /// <summary>
        /// Designer setup: it sets a fixed client size and loads the form icon from the form's
        /// resources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SysTrayApp));
            this.SuspendLayout();
            // 
            // SysTrayApp
            // 
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SysTrayApp";
            this.ResumeLayout(false);
        }
        /// <summary>
        /// Postponing is allowed only when configuration permits it and the user has not already
        /// postponed. For example, with the config set to true and _postponeByUserAlreadyTriggered
        /// true, the result is false.
        /// </summary>
        private bool IsPostponeAllowed()
        {
            bool result = _configAgentAllowPostpone;
            if (_postponeByUserAlreadyTriggered)
            {
                result = false;
            }
            return result;
        }
    }
}
