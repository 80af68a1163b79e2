/*
 * Turns any exception from the agent's main processing into a response: logging by severity, a
 * tray notification, the tray icon colour, timer changes and, often, a reset of the agent's
 * session state. HandleMainException sorts the exception by type and message. The LogOffException
 * path may start an IRIS login through _irisAuthClient, and that login's continuation sends its
 * own failures back into HandleMainException. Several branches end in HandleResetAgent, which
 * clears the current user, booking and postpone deadline and restarts the shared interval timer.
 * HandleExitAgent stops the timers and exits, asking a local admin to confirm or enter a password
 * first. SetConfiguration copies settings into the _config fields and builds the IRIS clients, and
 * GetSettingsText formats those settings for the logs.
 */
using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Exceptions;
using IrisUserAgent.Forms;
using IrisUserAgent.Properties;
using IrisUserAgentInterop;
using IrisUserAgentInterop.Entities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace IrisUserAgent
{
    public partial class SysTrayApp : Form
    {

        /// <summary>
        /// The handler works in two passes. The first pass only logs, choosing the level from the
        /// exception's subtype. The second pass is one if/else chain in which the first matching
        /// type test wins: AppSettingsException, LogOffException, PostponingException,
        /// NewBookingException, ApplicationException, then everything else. A type that would also
        /// match a later test must keep its place above that test. The method is async void, so
        /// callers, including the login continuation below, cannot await it.
        /// </summary>
        private async void HandleMainException(Exception ex)
        {
            _defaultLogger.Trace("BEGIN HandleMainException(Exception ex)");

            // A forced logoff skips everything else. It shows the notification, calls LogOff and
            // returns before the icon turns red or the type chain runs. A LogOffException without
            // ForceLogOff is only logged as a warning and then handled in the LogOffException
            // branch further down.
            if (ex is LogOffException)
            {
                if (((LogOffException)ex).ForceLogOff == true)
                {
                    var message = "You are about to be logged off!";
                    if (!string.IsNullOrEmpty(ex.Message))
                    {
                        message += System.Environment.NewLine + ex.Message;
                    }
                    Utilities.ShowNotification(_trayIcon, 21000, "Logoff", message, ToolTipIcon.Error, "", false);
                    LogOff();
                    return;
                }
                else
                {
                    _eventLogger.Warn(ex);
                    _defaultLogger.Warn(ex);
                }
            }
            else if (ex is PostponingException == false)
            {
                if (ex is ApplicationInfoException)
                {
                    _eventLogger.Info(ex);
                    _defaultLogger.Info(ex);
                }
                else if (ex is ApplicationWarningException)
                {
                    _eventLogger.Warn(ex);
                    _defaultLogger.Warn(ex);
                }
                else
                {
                    _eventLogger.Error(ex);
                    _defaultLogger.Error(ex);
                }
            }

            // Every path that gets past the forced-logoff return sets the icon to red here. Later
            // branches may overwrite it, for example gray when postponing and green for a provider
            // admin.
            Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconRed);

            _defaultLogger.Debug(string.Format("User is local admin: {0}", _isUserInAdminGroup ? "TRUE" : "FALSE"));

            //For other exceptions as AuthenticateException, replace existing booking etc. the exact information or exception is required,
            //so a notification balloon is shown every time and no postponement either!
            if (ex is AppSettingsException)
            {
                // The advice added to the message depends on whether the Windows user is a local
                // admin: non-admins are told to contact an administrator, admins are told to fix
                // the settings.
                var msg = Utilities.GetExceptionMessage(ex, false);
                if (!_isUserInAdminGroup)
                {
                    msg += System.Environment.NewLine + "Please contact your local administrator.";
                }
                else
                {
                    msg += System.Environment.NewLine + "Please review and adapt settings correspondingly.";
                }
                Utilities.ShowNotification(_trayIcon, 21000, "Missing or wrong configuration", msg, ToolTipIcon.Warning, "", false);
            }
            else if (ex is LogOffException)
            {
                _defaultLogger.Debug("Handling LogOffException.");
                _defaultLogger.Debug(string.Format("Provider admin checked: {0}", _providerAdminChecked ? "TRUE" : "FALSE"));
                // The provider-admin lookup runs only once, because the flag is set before the
                // lookup, so any later LogOffException skips this block. If a user is already
                // authenticated, the lookup uses that user's e-mail address. Otherwise the code
                // starts the interval timer and may restart authentication through LDAP.
                if (_providerAdminChecked == false)
                {
                    _providerAdminChecked = true;
                    if (_currentAuthUser != null)
                    {
                        //check provider admin without notification (checks against LDAP servers are done as well)
                        _isProviderAdmin = Utilities.IsProviderAdmin(_currentAuthUser.Email);
                        _defaultLogger.Debug(string.Format("User is provider admin: {0}", _isProviderAdmin ? "TRUE" : "FALSE"));
                    }
                    else
                    {
                        //start timer for checks against IRIS
                        if (_intervalTimer == null)
                        {
                            _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                            _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                            _intervalTimer.Start();
                        }

                        //try LDAP check
                        if (_configLdapEnabled == true && !string.IsNullOrEmpty(_configLdapSearchFilter) && !string.IsNullOrEmpty(_configLdapEmailAttribute))
                        {
                            // All three LDAP settings must be present. Invoke runs the async
                            // provider-admin authentication on the form's thread, and the return
                            // skips all of the logoff handling below for this exception.
                            _defaultLogger.Debug("Restart authentication for provider admin.");
                            Invoke((Action)(async () => await StartUserAuthenticationProviderAdminAsync()));
                            return;
                        }
                    }
                }
                // Someone who is not a provider admin is handled by the exception message.
                // _NOBOOKINGMSG leads to a re-login or a no-booking countdown. Any other message
                // leads to the wrong-user check and then to logoff.
                if (_isProviderAdmin == false)
                {
                    //check additional /status /no-operator info + properly treat different use case for re-login with new operator for different resource
                    if (ex.Message == _NOBOOKINGMSG)
                    {
                        // An inner AuthenticateException means a re-login for a specific resource.
                        // Its ResourceGuid must not be empty. HandleLoginRtokenAsync is awaited,
                        // so the end-of-method trace runs only after it finishes.
                        if (ex.InnerException != null && ex.InnerException is AuthenticateException)
                        {
                            var authEx = ex.InnerException as AuthenticateException;
                            if (authEx.ResourceGuid == Guid.Empty)
                            {
                                throw new ArgumentNullException("ResourceGuid");
                            }
                            await HandleLoginRtokenAsync(authEx);
                        }
                        else
                        {
                            // When there is no inner AuthenticateException, the regular interval
                            // timer is stopped. The no-booking countdown timer then takes over the
                            // ticking until a booking arrives.
                            _defaultLogger.Debug("Give possibility to add booking within next 5 minutes.");
                            if (_intervalTimer != null)
                            {
                                _intervalTimer.Stop();
                            }

                            //if not already active, start a countdown block for a maximum of 5 minutes to give possibility to make a booking for the currently authenticated user
                            if (_noBookingCountdownTimer == null)
                            {
                                _noBookingCountdownTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                _noBookingCountdownTimer.Elapsed += OnNoBookingCountdownTimer_Elapsed;

                                //IRIS auth client check required, as agent will run in a timer based loop and wait until user has authenticated!
                                if (await _semaphoreIrisLoginAsync.WaitAsync(0))
                                {
                                    try
                                    {
                                        var message = "Please authenticate yourself in IRIS and make booking for current resource." + System.Environment.NewLine
                                            + "If you are provider admin of this resource, you will be authorized automatically after sign-in.";
                                        Utilities.ShowNotification(_trayIcon, 14000, "Authentication", message, ToolTipIcon.Info, "Please authenticate in IRIS and make booking for resource.");

                                        //first, make sure currently open support paper forms are closed
                                        if (!CloseOpenForms())
                                        {
                                            // This return leaves the whole method. The finally
                                            // block still releases the semaphore, but the
                                            // countdown timer created above is not started here
                                            // and the end-of-method trace is not written.
                                            return;
                                        }

                                        //then start a user authentication process
                                        var resourceGuid = new Guid(_configClientId);
                                        var scheduler = MyTaskScheduler.Current;
                                        var postponingPossible = IsPostponeAllowed();
                                        await _irisAuthClient
                                            .LoginAsync(resourceGuid, _configAgentEnforceLogins, _configAgentIncludeLocalAdmins, postponingPossible)
                                            .ContinueWith(t =>
                                            {
                                                // Inside the continuation, a faulted login rethrows
                                                // its first inner exception. A null result or a
                                                // result without a booking becomes an
                                                // ApplicationException. Every one of these is routed
                                                // back into HandleMainException, which is called
                                                // without awaiting it. The finally block always
                                                // minimizes the login form and passes along whether
                                                // a postpone deadline is currently set.
                                                try
                                                {
                                                    if (t.IsFaulted)
                                                    {
                                                        throw t.Exception.InnerException;
                                                    }
                                                    var logDto = t.Result;
                                                    if (logDto != null)
                                                    {
                                                        _currentAuthUser = logDto.User;

                                                        //check provider admin without notification (checks against LDAP servers are done as well)
                                                        if (_currentAuthUser.IsProviderAdmin && Utilities.IsProviderAdmin(_currentAuthUser.Email))
                                                        {
                                                            // A provider admin stops the countdown and keeps the
                                                            // interval timer as it is. The return only leaves
                                                            // this lambda, not HandleMainException.
                                                            _isProviderAdmin = true;
                                                            if (_noBookingCountdownTimer != null)
                                                            {
                                                                _noBookingCountdownTimer.Stop();
                                                            }

                                                            var msg = "You are provider admin!";
                                                            Utilities.ShowNotification(_trayIcon, 21000, "Success", msg, ToolTipIcon.Info);
                                                            Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconGreen);

                                                            //provider admins are not allowed to change booking / operator info so all managed via IRIS and no checking needed
                                                            return;
                                                        }
                                                        else if (logDto.Booking != null)
                                                        {
                                                            // A valid booking is adopted and the countdown is
                                                            // stopped. _lastRun is reset, and the interval timer
                                                            // is created if needed and restarted, which brings
                                                            // back normal periodic checking.
                                                            _currentResourceBookingRecord = logDto.Booking;

                                                            if (_noBookingCountdownTimer != null)
                                                            {
                                                                _noBookingCountdownTimer.Stop();
                                                            }
                                                            _lastRun = DateTime.Now;

                                                            if (_intervalTimer == null)
                                                            {
                                                                _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                                                _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                                                            }
                                                            _intervalTimer.Start();
                                                        }
                                                        else
                                                        {
                                                            throw new ApplicationException("Unexpected response from IRIS (booking missing).");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        throw new ApplicationException("Unexpected response from IRIS (result missing).");
                                                    }
                                                }
                                                catch (Exception innerEx)
                                                {
                                                    HandleMainException(innerEx);
                                                }
                                                finally
                                                {
                                                    //minimize login form
                                                    MyIrisLoginFormController.Current.MinimizeLoginForm(_postponeProcessingIntervalUntil.HasValue);
                                                }
                                            }, scheduler);
                                    }
                                    catch (Exception innerEx)
                                    {
                                        HandleMainException(innerEx);
                                    }
                                    finally
                                    {
                                        _semaphoreIrisLoginAsync.Release();
                                    }
                                }
                            }
                            _noBookingCountdownTimer.Start();
                            _lastRunNoBooking = DateTime.Now;
                        }
                    }
                    else
                    {
                        // This wrong-user handling applies only when a booking record is known.
                        // When the booking has no misuse info, or its misuse info does not force a
                        // logout, the agent resets instead of logging off.
                        if (ex.Message == _WRONGUSER && _currentResourceBookingRecord != null)
                        {
                            if (_currentResourceBookingRecord.MisuseInfo == null || (_currentResourceBookingRecord.MisuseInfo != null && !_currentResourceBookingRecord.MisuseInfo.IsForceLogout))
                            {
                                //show the following warning notification only once
                                if (!_wrongUserNotificationShown)
                                {
                                    Utilities.ShowNotification(_trayIcon, 56000, "Warning", "There is valid booking for different user!", ToolTipIcon.Warning);
                                    _wrongUserNotificationShown = true;
                                }
                                HandleResetAgent(ResetReason.ByWrongBooking);
                                return;
                            }
                            else
                            {
                                //in case we have force logout, we first need to check whether a new booking / operator re-login was done and correct, otherwise proceed with normal logoff
                                if (_currentAuthUser != null)
                                {
                                    var booking = Utilities.LatestValidBooking;
                                    if (booking != null && booking.UserId == _currentAuthUser.Id)
                                    {
                                        HandleResetAgent(ResetReason.ByWrongBooking);
                                        return;
                                    }
                                }
                            }
                        }
                        // The logoff notice appends the exception message on a new line when it
                        // has one.
                        var message = "You are about to be logged off!";
                        if (!string.IsNullOrEmpty(ex.Message))
                        {
                            message += System.Environment.NewLine + ex.Message;
                        }
                        Utilities.ShowNotification(_trayIcon, 21000, "Logoff", message, ToolTipIcon.Error, "", false);
                        LogOff();
                    }
                }
                else
                {
                    // A provider admin is never logged off. The success notice is shown and the
                    // icon turns green, overriding the red set earlier.
                    var msg = "You are provider admin!";
                    Utilities.ShowNotification(_trayIcon, 21000, "Success", msg, ToolTipIcon.Info);
                    Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconGreen);
                }
            }
            else if (ex is PostponingException)
            {
                PostponingException postponingEx = ex as PostponingException;

                // Postponing overrides the red icon with gray. int.MaxValue minutes is the marker
                // for an unlimited postponement.
                Utilities.SetTrayIconGray();

                if (postponingEx.MinutesToPostpone < int.MaxValue)
                {
                    var msg = string.Format("Postponing authentication for {0} minutes.", postponingEx.MinutesToPostpone.ToString());
                    Utilities.ShowNotification(_trayIcon, 21000, "Postponing", msg, ToolTipIcon.Info);
                    _eventLogger.Info(msg);

                    // For a finite postponement, the minutes are converted to milliseconds for the
                    // ActionTimer. For example, 15 minutes gives 15 * 60 * 1000 = 900000 ms, after
                    // which PostponingPeriodCompletedAction shows the exception's message. The
                    // deadline is set to now plus 15 minutes.
                    int intervalInMiliseconds = postponingEx.MinutesToPostpone * 60 * 1000;

                    ActionTimer callingTimer = new ActionTimer();
                    callingTimer.Execute(() => PostponingPeriodCompletedAction(postponingEx.Message), intervalInMiliseconds);

                    _postponeProcessingIntervalUntil = DateTime.Now.AddMinutes(postponingEx.MinutesToPostpone);
                }
                else
                {
                    var msg = "Postponing authentication unlimited!";
                    Utilities.ShowNotification(_trayIcon, 21000, "Postponing", msg, ToolTipIcon.Info);
                    _eventLogger.Info(msg);

                    // An unlimited postponement sets the deadline to DateTime.MaxValue. No
                    // completion timer is scheduled in this case.
                    _postponeProcessingIntervalUntil = DateTime.MaxValue;
                }
                // This flag is cleared again only by HandleResetAgent with ByEndSession or
                // ByWrongBooking.
                _postponeByUserAlreadyTriggered = true;

                // The clock window shows the deadline. The interval timer is created if needed and
                // started so it keeps ticking during the postponement.
                ClockWindow.SetPostponedEndTime(_postponeProcessingIntervalUntil);

                if (_intervalTimer == null)
                {
                    _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                    _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                }
                _intervalTimer.Start();

                //execute INI POSTPONINGSTART
                if (!string.IsNullOrEmpty(_iniPostponingStartPath))
                {
                    try
                    {
                        var error = string.Empty;
                        if (!Utilities.TryLaunch(_iniPostponingStartPath, _iniPostponingStartArgs, _iniPostponingStartWorkingDir, _iniPostponingStartHideWindow, out error))
                        {
                            if (!string.IsNullOrEmpty(error))
                            {
                                _defaultLogger.Error("Failure executing " + _iniPostponingStartPath + ": " + error);
                            }
                            else
                            {
                                _defaultLogger.Error("Failure executing " + _iniPostponingStartPath + ": No error returned.");
                            }
                        }
                        else
                        {
                            _defaultLogger.Debug("Executable " + _iniPostponingStartPath + " triggered successfully.");
                        }
                    }
                    catch (Exception exx)
                    {
                        _defaultLogger.Error("Failure executing " + _iniPostponingStartPath + ": " + exx.Message + ".");
                    }
                }
            }
            else if (ex is NewBookingException)
            {
                NewBookingException bookingException = ex as NewBookingException;
                // The exception supplies the notification title. A NewBookingInfoException is
                // shown with the info icon, and every other NewBookingException with the warning
                // icon.
                Utilities.ShowNotification(_trayIcon, 21000, bookingException.NotificationTitle, ex.Message, ex is NewBookingInfoException ? ToolTipIcon.Info : ToolTipIcon.Warning);

                //match operator id of user with operators of booking, otherwise logoff
                if (_currentAuthUser != null && IsMatchingUserOrOperator(bookingException.Booking, _currentAuthUser.Id))
                {
                    _currentResourceBookingRecord = bookingException.Booking;
                    _lastRun = DateTime.Now;

                    if (_intervalTimer == null)
                    {
                        _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                        _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                    }
                    _intervalTimer.Start();
                    return;
                }
                else
                {
                    HandleResetAgent(ResetReason.ByWrongBooking);
                }
            }
            else if (ex is ApplicationException)
            {
                // This branch is reached by application exceptions not caught earlier in the
                // chain, including the "Unexpected response" errors thrown from the login
                // continuation. The notification title defaults to "Exception". An info or warning
                // subtype replaces the title with its NotificationTitle when that title is not
                // empty.
                ClockWindow.SetStatus(ClockWindow.ClockWindowStatus.IsError);

                var title = "Exception";
                if (ex is ApplicationInfoException)
                {
                    var appInfoEx = ex as ApplicationInfoException;
                    if (!string.IsNullOrEmpty(appInfoEx.NotificationTitle))
                    {
                        title = appInfoEx.NotificationTitle;
                    }
                }
                else if (ex is ApplicationWarningException)
                {
                    var appWarningEx = ex as ApplicationWarningException;
                    if (!string.IsNullOrEmpty(appWarningEx.NotificationTitle))
                    {
                        title = appWarningEx.NotificationTitle;
                    }
                }

                // Only ApplicationInfoException gets the info icon. After the notice, the agent
                // always resets with ByWrongBooking.
                Utilities.ShowNotification(_trayIcon, 21000, title, ex.Message, ex is ApplicationInfoException ? ToolTipIcon.Info : ToolTipIcon.Warning);
                HandleResetAgent(ResetReason.ByWrongBooking);
            }
            else
            {
                // Any unknown exception shows the error status and a notification. It then puts
                // the agent on hold for one minute through _postponeProcessingIntervalUntil and
                // keeps the interval timer running.
                ClockWindow.SetStatus(ClockWindow.ClockWindowStatus.IsError);

                var msg = Utilities.GetExceptionMessage(ex, false);
                if (!_isUserInAdminGroup)
                {
                    msg += System.Environment.NewLine + "Please contact your local administrator.";
                }
                Utilities.ShowNotification(_trayIcon, 21000, "Exception", msg, ToolTipIcon.Error, "", false);

                _postponeProcessingIntervalUntil = DateTime.Now.AddMinutes(1); //give the system a chance to recover from for example network problems etc.

                //start timer for further calls after re-login!
                if (_intervalTimer == null)
                {
                    _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                    _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                }
                _intervalTimer.Start();
                // Reading .Value is valid here because the deadline was just assigned. The log
                // entry shows the hold end in dd.MM.yyyy HH:mm:ss format.
                _defaultLogger.Info(string.Format("Due to unknown exception agent is set on-hold until {0}.", _postponeProcessingIntervalUntil.Value.ToString("dd.MM.yyyy HH:mm:ss")));
            }

            _defaultLogger.Trace("END HandleMainException(Exception ex)");
        }

        /// <summary>
        /// Clears the session state: the authenticated user, the booking, the current booking GUID
        /// in Utilities, the remembered notification and expiry GUIDs, and the provider-admin and
        /// success flags. The reason decides what else is cleared or set. ByEndSession and
        /// ByWrongBooking also clear the postpone-by-user and provider-admin notification state.
        /// ByWrongBooking forces a new authentication and keeps the wrong-user notice flag. The
        /// default reason adds a one-minute hold. ByPostponeFinished launches the POSTPONINGEND
        /// program.
        /// </summary>
        private void HandleResetAgent(ResetReason reason, bool restartTimer = true)
        {
            // The postpone deadline is always cleared first. A PostponingPeriodCompletedAction
            // that fires later therefore finds no deadline and shows no notice.
            _lastExceptionInterval = null;
            _postponeProcessingIntervalUntil = null;

            if (reason == ResetReason.ByEndSession || reason == ResetReason.ByWrongBooking)
            {
                _postponeByUserAlreadyTriggered = false;
                _providerAdminNotificationDisplayed = false;
                _lastCheckProviderAdminNoBooking = DateTime.MinValue;
            }
            _currentAuthUser = null;
            _currentResourceBookingRecord = null;
            Utilities.CurrentBookingGuid = null;
            _lastBookingGuidSendEmailExpired = Guid.Empty;
            _lastBookingGuidNotificationShown = Guid.Empty;

            _isProviderAdmin = false;
            _providerAdminAuthStarted = false;
            _successNotificationShown = false;

            // Only ByWrongBooking sets _enforceAuthenticationWrongBooking and leaves
            // _wrongUserNotificationShown unchanged. Every other reason clears both flags.
            if (reason == ResetReason.ByWrongBooking)
            {
                _enforceAuthenticationWrongBooking = true;
            }
            else
            {
                _enforceAuthenticationWrongBooking = false;
                _wrongUserNotificationShown = false;
            }

            // The ResetReason member whose value is zero sets a fresh one-minute hold. This
            // overwrites the null assigned at the start of the method.
            if (reason == default(ResetReason))
            {
                //wait at least one minute before doing anything else
                _postponeProcessingIntervalUntil = DateTime.Now.AddMinutes(1);
            }

            // The clock window's info text is cleared.
            ClockWindow.WriteClockInfo(null);

            //make sure to reset exception object before continuing
            lock (Utilities.LockIrisLoginFormException)
            {
                Utilities.IrisLoginFormException = null;
            }

            // With restartTimer left at its default of true, the interval timer is created if
            // needed and started. Passing false leaves the timer as it is.
            if (restartTimer == true)
            {
                if (_intervalTimer == null)
                {
                    _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                    _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                }
                _intervalTimer.Start();
            }

            //execute INI POSTPONINGEND after postponing
            if (reason == ResetReason.ByPostponeFinished && !string.IsNullOrEmpty(_iniPostponingEndPath))
            {
                try
                {
                    var error = string.Empty;
                    if (!Utilities.TryLaunch(_iniPostponingEndPath, _iniPostponingEndArgs, _iniPostponingEndWorkingDir, _iniPostponingEndHideWindow, out error))
                    {
                        if (!string.IsNullOrEmpty(error))
                        {
                            _defaultLogger.Error("Failure executing " + _iniPostponingEndPath + ": " + error);
                        }
                        else
                        {
                            _defaultLogger.Error("Failure executing " + _iniPostponingEndPath + ": No error returned.");
                        }
                    }
                    else
                    {
                        _defaultLogger.Debug("Executable " + _iniPostponingEndPath + " triggered successfully.");
                    }
                }
                catch (Exception exx)
                {
                    _defaultLogger.Error("Failure executing " + _iniPostponingEndPath + ": " + exx.Message + ".");
                }
            }
        }

        /// <summary>
        /// Closes the agent. A user who is not a local admin always exits without being asked. For
        /// a local admin, unless the exit is immediate, one of three checks runs depending on the
        /// settings: a Yes/No question, an unlock-password prompt or a secret-key prompt. The trace
        /// at the end is written on every path, including the early return.
        /// </summary>
        private void HandleExitAgent(bool doExitAppImmediately = false)
        {
            _defaultLogger.Trace("BEGIN HandleExitAgent(bool doExitAppImmediately = false)");

            try
            {
                // For non-admins, both timers are stopped first, each Stop wrapped in its own
                // empty catch. The early return skips the admin handling below.
                if (!_isUserInAdminGroup)
                {
                    //stop timers in order not to display any balloons, etc.
                    if (_intervalTimer != null)
                    {
                        try
                        {
                            _intervalTimer.Stop();
                        }
                        catch { }
                    }
                    if (_noBookingCountdownTimer != null)
                    {
                        try
                        {
                            _noBookingCountdownTimer.Stop();
                        }
                        catch { }
                    }

                    // A non-immediate exit is delayed by _SHOWBALOONTIMEOUT through an
                    // ActionTimer. Application.Exit is then marshalled with BeginInvoke.
                    if (!doExitAppImmediately)
                    {
                        ActionTimer callingTimer = new ActionTimer();
                        callingTimer.Execute(() => BeginInvoke(new Action(Application.Exit)), _SHOWBALOONTIMEOUT); // on the UI thread: Mono raises the closing events on the calling thread
                    }
                    else
                    {
                        Application.Exit();
                    }
                    return;
                }

                bool exitAllowed = true;
                // When local admins are not included in enforcement, a Yes/No box decides: Yes
                // keeps the agent open. When they are included, a password prompt is used instead.
                // If neither an unlock password nor a client secret is configured, exitAllowed
                // stays true and the app exits after the delay.
                if (!doExitAppImmediately)
                {
                    if (!_configAgentIncludeLocalAdmins)
                    {
                        if (MessageBox.Show("Do you want to keep IRIS User Agent open for fixing any settings (e.g. wrong network settings etc.)?" + System.Environment.NewLine
                            + "If you click 'No' and watchdog service is running, be aware that IRIS User Agent will be restarted automatically.",
                            "Exit Application", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            exitAllowed = false;
                        }
                    }
                    else if (!string.IsNullOrEmpty(_configAgentUnlockPassword))
                    {
                        var userInput = Utilities.ShowPromptDialog("If you provide correct password within time limit of 30 seconds, Agent will not be re-started.", "Unlock Password", _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES, true);
                        // Either the unlock password or, when one is configured, the client secret
                        // unlocks the agent. The IsNullOrEmpty check means the secret is compared
                        // only when it is set. Any other input shows a notice and changes the exit
                        // to an immediate one.
                        if (userInput == _configAgentUnlockPassword || (!string.IsNullOrEmpty(_configClientSecret) && userInput == _configClientSecret))
                        {
                            exitAllowed = false;
                        }
                        else
                        {
                            Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Wrong password", "Wrong password provided. Agent is getting re-started.", ToolTipIcon.Error);
                            doExitAppImmediately = true;
                        }
                    }
                    else if (!string.IsNullOrEmpty(_configClientSecret))
                    {
                        var userInput = Utilities.ShowPromptDialog("If you provide correct secret key within time limit of 30 seconds, Agent will not be re-started.", "IRIS Secret Key", _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES, true);
                        // The secret-key prompt is used only when there is no unlock password. A
                        // wrong key also changes the exit to an immediate one.
                        if (userInput == _configClientSecret)
                        {
                            exitAllowed = false;
                        }
                        else
                        {
                            Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Wrong secret key", "Wrong secret key provided. Agent is getting re-started.", ToolTipIcon.Error);
                            doExitAppImmediately = true;
                        }
                    }
                }

                // When the admin has chosen to keep the agent open, exitAllowed is false and
                // nothing is stopped or closed. Otherwise both timers are stopped and the app
                // exits, either after the balloon delay or right away.
                if (exitAllowed)
                {
                    //stop timers in order not to display any balloons, etc.
                    if (_intervalTimer != null)
                    {
                        _intervalTimer.Stop();
                    }
                    if (_noBookingCountdownTimer != null)
                    {
                        try
                        {
                            _noBookingCountdownTimer.Stop();
                        }
                        catch { }
                    }

                    if (!doExitAppImmediately)
                    {
                        ActionTimer callingTimer = new ActionTimer();
                        callingTimer.Execute(() => BeginInvoke(new Action(Application.Exit)), _SHOWBALOONTIMEOUT); // on the UI thread: Mono raises the closing events on the calling thread
                    }
                    else
                    {
                        Application.Exit();
                    }
                }
            }
            finally
            {
                _defaultLogger.Trace("END HandleExitAgent(bool doExitAppImmediately = false)");
            }

        }

        /// <summary>
        /// This runs when the ActionTimer from a finite postponement fires. The clock's end time is
        /// always cleared. The notice and event-log entry appear only if a deadline is still set,
        /// so a reset that happened in the meantime suppresses them.
        /// </summary>
        private void PostponingPeriodCompletedAction(string message)
        {
            ClockWindow.SetPostponedEndTime(null); //reset the time span shown on clock window. Postponing mode is handled differently.

            if (_postponeProcessingIntervalUntil.HasValue)
            {
                Utilities.ShowNotification(_trayIcon, 14000, "Postponing", message, ToolTipIcon.Info);
                _eventLogger.Info(message);
            }
        }

        /// <summary>
        /// Copies the settings into the _config fields and pushes the keep-calendar flag into
        /// Utilities. The API client is built first because the auth client takes its WebProxy. If
        /// the client ID does not parse, an AppSettingsException is thrown after the fields above
        /// have been assigned, and _configClientId keeps its previous value.
        /// </summary>
        private void SetConfiguration(Entities.AppSettings appSettings)
        {
            _defaultLogger.Trace("BEGIN SetConfiguration(Entities.AppSettings appSettings)");

            _configAgentEnforceSSL = appSettings.AgentEnforceSSL;
            _configAgentEnableAuth = appSettings.AgentEnableAuth;
            _configAgentEnforceLogins = appSettings.AgentEnforceLogins;
            _configAgentIncludeLocalAdmins = appSettings.AgentIncludeLocalAdmins;
            _configAgentUnlockPassword = appSettings.AgentUnlockPassword;
            _configAgentLoggingLevel = appSettings.AgentLoggingLevel;
            _configAgentRequireBookingIfUsed = appSettings.AgentRequireBookingIfUsed;
            _configAgentStealthMode = appSettings.AgentStealthMode;
            _configAgentSendEmailExpired = appSettings.AgentSendEmailExpired;
            _configAgentKeepCalendarOpen = appSettings.AgentKeepCalendarOpen;
            Utilities.IrisLoginFormKeepCalendarOpen = _configAgentKeepCalendarOpen;
            _configAgentTriggerEndSession = appSettings.AgentTriggerEndSession;
            _configAgentShowClock = appSettings.AgentShowClock;
            _configAgentDarkMode = appSettings.AgentDarkMode;
            _configAgentClockScalingFactor = appSettings.AgentClockScalingFactor;
            _configAgentAllowPostpone = appSettings.AgentAllowPostpone;
            _configAgentMaxMinutesPostpone = appSettings.AgentMaxMinutesPostpone;

            _configLdapConnection = appSettings.LdapConnection;
            _configLdapSearchFilter = appSettings.LdapSearchFilter;
            _configLdapEmailAttribute = appSettings.LdapEmailAttribute;
            _configLdapEnabled = appSettings.LdapEnabled;

            _configProcessMonitoringItems = appSettings.ProcessMonitoringItems;

            _configClientSecret = appSettings.IrisClientSecret;

            _irisApiClient = new Iris.IrisApiClient(appSettings, _AUTHENTICATIONTIMEOUTMINUTES);

            Guid configClientId = Guid.Empty;
            if (Guid.TryParse(appSettings.IrisClientId, out configClientId))
            {
                _configClientId = appSettings.IrisClientId;
            }
            else
            {
                throw new AppSettingsException("Value of 'IRIS GUID' could not be parsed to valid GUID!");
            }

            // Only one trailing slash is removed from each URL. For example, "host/" becomes
            // "host", while "host//" becomes "host/".
            var irisBaseUrl = appSettings.IrisBaseUrlSafe;
            if (irisBaseUrl.EndsWith("/"))
            {
                irisBaseUrl = irisBaseUrl.Remove(irisBaseUrl.Length - 1);
            }

            var irisApiUrl = appSettings.IrisApiUrlSafe;
            if (irisApiUrl.EndsWith("/"))
            {
                irisApiUrl = irisApiUrl.Remove(irisApiUrl.Length - 1);
            }

            _irisAuthClient = new Iris.IrisAuthClient(irisBaseUrl, irisApiUrl, _configClientId, _configClientSecret,
                _AUTHENTICATIONTIMEOUTMINUTES, _irisApiClient.WebProxy);

            // The download root is set only for a non-empty base URL that does not contain
            // "localhost". Otherwise _downloadRootUrl keeps its current value. The test root is
            // chosen when the base URL contains the test host name or the INI flag
            // _iniDownloadTestVersion is set.
            if (!string.IsNullOrEmpty(irisBaseUrl) && !irisBaseUrl.Contains("localhost"))
            {
                _downloadRootUrl = "https://downloads.example/prod";
                if (irisBaseUrl.Contains("test.vendor.example") || _iniDownloadTestVersion)
                {
                    _downloadRootUrl = "https://downloads.example/test";
                }
            }

            // The same settings text is written to the debug log and as an Info entry to the event
            // log.
            string settingsText = GetSettingsText(appSettings);
            _defaultLogger.Debug(settingsText);
            _eventLogger.Info(settingsText);

            _defaultLogger.Trace("END SetConfiguration(Entities.AppSettings appSettings)");
        }

        /// <summary>The settings as SetConfiguration logs them and Show Settings shows them, secrets camouflaged.</summary>
        internal static string GetSettingsText(Entities.AppSettings appSettings)
        {
            // Each setting becomes one "Label: value" line. Booleans appear as TRUE or FALSE.
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("Settings:");
            sb.AppendLine(string.Format("IRIS Base URL: {0}", appSettings.IrisBaseUrlSafe));
            sb.AppendLine(string.Format("IRIS API URL: {0}", appSettings.IrisApiUrlSafe));
            // The client ID and the secret key go through ShowAppSettingsForm.GetCamouflagedValue
            // with the arguments 3, _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES and 3, so the raw
            // values are never written out.
            sb.AppendLine(string.Format("IRIS GUID: {0}", ShowAppSettingsForm.GetCamouflagedValue(appSettings.IrisClientId, 3, _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES, 3)));
            sb.AppendLine(string.Format("IRIS Secret Key: {0}", ShowAppSettingsForm.GetCamouflagedValue(appSettings.IrisClientSecret, 3, _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES, 3)));
            sb.AppendLine(string.Format("Enforce SSL: {0}", appSettings.AgentEnforceSSL ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Enable Auth.: {0}", appSettings.AgentEnableAuth ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Enforce Logins: {0}", appSettings.AgentEnforceLogins ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Incl. Local Admins: {0}", appSettings.AgentIncludeLocalAdmins ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Req. Booking if Used: {0}", appSettings.AgentRequireBookingIfUsed ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Stealth Mode: {0}", appSettings.AgentStealthMode ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Send Email Expired: {0}", appSettings.AgentSendEmailExpired ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Keep Calendar Open (after login): {0}", appSettings.AgentKeepCalendarOpen ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Trigger End Session (after logoff): {0}", appSettings.AgentTriggerEndSession ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Show Clock: {0}", appSettings.AgentShowClock ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Allow Postpone: {0}", appSettings.AgentAllowPostpone ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Max. Minutes Postpone: {0}", appSettings.AgentMaxMinutesPostpone.ToString()));
            // The N1 format shows one decimal place with the current culture's separators. For
            // example, a factor of 2 appears as "2.0".
            sb.AppendLine(string.Format("Clock Scaling Factor: {0}", appSettings.AgentClockScalingFactor.ToString("N1")));
            sb.AppendLine(string.Format("Clock Dark Mode: {0}", appSettings.AgentDarkMode ? "TRUE" : "FALSE"));
            // Only whether an unlock password is set is reported, never the password itself.
            sb.AppendLine(string.Format("Unlock Password: {0}", !string.IsNullOrEmpty(appSettings.AgentUnlockPassword) ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Logging Level: {0}", appSettings.AgentLoggingLevel));
            // The proxy and LDAP values appear as configured, without camouflage.
            sb.AppendLine(string.Format("Web Proxy Address: {0}", appSettings.WebProxyAddress));
            sb.AppendLine(string.Format("Web Proxy Enabled: {0}", appSettings.WebProxyEnabled ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Web Proxy SystemDefault: {0}", appSettings.WebProxySystemDefault ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Web Proxy AutoDetect: {0}", appSettings.WebProxyAutoDetect ? "TRUE" : "FALSE"));
            sb.AppendLine(string.Format("Web Proxy Script Location (PAC): {0}", appSettings.WebProxyScriptLocation));
            sb.AppendLine(string.Format("Web Proxy Bypass List: {0}", appSettings.AgentWebProxyBypassList));
            sb.AppendLine(string.Format("LDAP Path: {0}", appSettings.LdapConnection));
            sb.AppendLine(string.Format("LDAP Search (person): {0}", appSettings.LdapSearchFilter));
            sb.AppendLine(string.Format("LDAP Attribute (email): {0}", appSettings.LdapEmailAttribute));
            sb.AppendLine(string.Format("LDAP Enabled: {0}", appSettings.LdapEnabled ? "TRUE" : "FALSE"));

            return sb.ToString();
        }

    }
}
