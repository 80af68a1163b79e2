/*
 * Runs one polling tick of the tray agent. Each time the interval timer fires, it checks the
 * network and whether the IRIS server can be reached, reacts to requests from the clock window,
 * and enforces the authentication countdown. It then lets OnIntervalTimerAsync look up the booking
 * and refreshes the tray icon, tooltip and clock window from the result. State lives in fields
 * shared with the login, reset and end-session helpers, such as _lastRun,
 * _postponeProcessingIntervalUntil, _agentOfflineSince, _currentAuthUser and
 * _currentResourceBookingRecord. Failures end in one outer catch that stops polling first and then
 * chooses by exception type between logoff, a no-booking countdown, an LDAP match or IRIS login,
 * ending the session, or a reset or one-minute hold. Many of those branches restart the interval
 * timer and create it first if it is null.
 */
using CefSharp;
using CefSharp.WinForms;
using IrisProtectedConfigurationProvider;
using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Exceptions;
using IrisUserAgent.Properties;
using IrisUserAgentInterop;
using IrisUserAgentInterop.Entities;
using Microsoft.Win32;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static IrisUserAgentInterop.ClockWindow;

namespace IrisUserAgent
{
    /// <summary>
    /// Summary description for SysTrayApp
    /// </summary>
    public partial class SysTrayApp : Form
    {
        #region Methods

        #region Private

        #region Methods

        /// <summary>
        /// Timer event to retrieve booking records periodically.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnIntervalTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Trace markers bracket the whole handler; the matching END line is written in the
            // finally block, so it appears on every exit, early returns included.
            _defaultLogger.Trace("BEGIN OnIntervalTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");

            // The user summary is built only when debug logging is on, so the string work is
            // skipped on ordinary ticks.
            if (_defaultLogger.IsDebugEnabled)
            {
                StringBuilder stringBuilder = new StringBuilder();

                if (_currentAuthUser != null)
                {
                    // The display name is built from first name, last name and email together and
                    // is reused in the one-line summary below.
                    string fullName = Utilities.GetFullUserName(_currentAuthUser.FirstName, _currentAuthUser.LastName, _currentAuthUser.Email);
                    // Both flags are written as the literals TRUE or FALSE, so the line has the
                    // form "Name (email) - IsLocal: FALSE, IsProviderAdmin: TRUE".
                    string currentAuthUserString = $"{fullName} ({_currentAuthUser.Email}) - IsLocal: {(_currentAuthUser.IsLocal ? "TRUE" : "FALSE")}, IsProviderAdmin: {(_currentAuthUser.IsProviderAdmin ? "TRUE" : "FALSE")}";
                    stringBuilder.AppendLine($"Current Auth. User: {currentAuthUserString}");
                }
                else
                {
                    // A missing user is logged as the literal <NULL>, so a debug line is still
                    // written on every tick, also before anyone has signed in.
                    stringBuilder.AppendLine($"Current Auth. User: {"<NULL>"}");
                }

                _defaultLogger.Debug(stringBuilder.ToString());
            }

            // Everything below runs in one try. Any exception from a tick, including the
            // LogOffException thrown on purpose for the countdown, reaches the catch that decides
            // between logoff, login, end of session and reset. Because this is an async void event
            // handler, no caller exists that could observe an exception escaping it.
            try
            {
                // The status is read before this tick changes it, so it reflects the previous
                // tick. The notifications below compare against it so they fire only on the change
                // from online to offline, not on every offline tick.
                ClockWindowStatus clockWindowStatus = ClockWindow.GetStatus();

                // A visible settings form skips the whole tick: server checks, countdown and
                // booking check. _lastRun is not touched in this branch, so time spent with the
                // form open still counts toward the logoff countdown once the form is closed.
                if (_appSettingsForm != null && _appSettingsForm.Visible == true)
                {
                    // in order to prevent killing process and to allow connection to Iris settings are not checked in this situation
                    string text = "Application settings are open and therefore bookings currently not checked.";
                    _defaultLogger.Debug(text);

                    // The same text also goes to the event logger as a warning, once per tick for
                    // as long as the form stays open.
                    _eventLogger.Warn(text);
                }
                else if (!Utilities.CheckConnectedState())
                {
                    // internet connection currently down, could be disconnected?
                    if (clockWindowStatus == ClockWindowStatus.IsOnline)
                    {
                        // Shown only when the previous status was online, so a longer outage
                        // produces one warning rather than one per tick.
                        Utilities.ShowNotification(_trayIcon, 21000, "Offline?", "Please check your network connection.", ToolTipIcon.Warning, "");
                    }

                    // Storing offline here is what makes the online comparison above false on the
                    // following ticks of the same outage.
                    ClockWindow.SetStatus(ClockWindowStatus.IsOffline);

                    // keep track of first occurence of this state
                    if (_agentOfflineSince == null)
                    {
                        // Only the first offline tick sets this. When an expired hold is finished
                        // later, _lastRun is pushed forward by the time since this moment, so
                        // offline time does not count toward the countdown.
                        _agentOfflineSince = DateTime.Now;
                    }
                }
                else
                {
                    // check if IRIS server can be reached
                    try
                    {
                        // Reachability of the base URL is tested first, through the client's
                        // configured proxy. A failure is turned into a WebException with
                        // ConnectFailure, so it takes the same catch path as a failed ping.
                        if (!Utilities.CheckAvailabilityWebsite(_irisApiClient.BaseUrl, _irisApiClient.WebProxy))
                        {
                            throw new WebException($"{_irisApiClient.BaseUrl} cannot be reached.", WebExceptionStatus.ConnectFailure);
                        }

                        // The ping identifies this agent by _configClientId. Any exception from
                        // it, or from the reachability test above, is handled by the catch below
                        // and ends the tick.
                        await _irisApiClient.SendApiPingAsync(_configClientId, 10);
                    }
                    catch (Exception pingException)
                    {
                        // The error is logged on every failed tick, while the notification below
                        // is shown only on the change from online.
                        _defaultLogger.Error(pingException);

                        if (clockWindowStatus == ClockWindowStatus.IsOnline)
                        {
                            Utilities.ShowNotification(_trayIcon, 21000, "Connectivity Issues", "Sorry, communication with IRIS server could not be established.", ToolTipIcon.Warning, "");
                        }

                        // set agent on hold for a minute
                        if (_postponeProcessingIntervalUntil == null)
                        {
                            // A server outage puts the agent on hold for one minute from the first
                            // failure. Later failures do not extend the hold, because the field is
                            // set only while it is null. Example: a first failure at 10:00:00 sets
                            // the hold to 10:01:00 even if the server stays down longer.
                            _postponeProcessingIntervalUntil = DateTime.Now.AddMinutes(1);
                            _defaultLogger.Info($"Due to connectivity issues agent is set on-hold until {_postponeProcessingIntervalUntil.Value.ToString("dd.MM.yyyy HH:mm:ss")}.");
                        }

                        // Marking the clock window offline keeps later failures of the same outage
                        // from showing the connectivity notification again.
                        ClockWindow.SetStatus(ClockWindowStatus.IsOffline);

                        // keep track of first occurence of this state
                        if (_agentOfflineSince == null)
                        {
                            // Records the start of the outage, as in the network-down branch, so
                            // that finishing the hold later shifts _lastRun by the outage length.
                            _agentOfflineSince = DateTime.Now;
                        }

                        // Returning here skips the clock window actions, countdown and booking
                        // check for this tick. Nothing stops the timer in this branch, so a later
                        // tick retries the server.
                        return;
                    }

                    // save clock window status
                    ClockWindow.SetStatus(ClockWindowStatus.IsOnline);

                    // react to clock window actions
                    ClockWindowActions? clockWindowActions = ClockWindow.GetAction();
                    // No action is returned when the clock window has not requested anything, and
                    // the rest of the tick then runs as usual.
                    if (clockWindowActions.HasValue)
                    {
                        switch (clockWindowActions.Value)
                        {
                            case ClockWindowActions.EndSession:
                                // Ending the session returns at once, before the countdown and
                                // booking check. This branch does not clear the requested action.
                                await HandleEndSessionAsync(showDialog: false, forcedByRule: false);
                                return;
                            case ClockWindowActions.StartAuthentication:
                                // The action is consumed first so that a single request starts
                                // authentication only once.
                                ClockWindow.SetAction(null);

                                // skip any countdown
                                if (_postponeProcessingIntervalUntil != null)
                                {
                                    // Setting the hold one second in the past makes the postpone
                                    // check below treat it as expired on this same tick, so
                                    // authentication starts without waiting out the rest of the
                                    // hold.
                                    _postponeProcessingIntervalUntil = DateTime.Now.AddSeconds(-1);
                                }
                                break;
                        }
                    }

                    // determine if conditions are met to continue processing
                    bool agentPostponedOccured = false;
                    // There are three cases. With no hold, the tick continues. With a hold still
                    // in the future, the tick ends. With an expired hold, it is finished in one of
                    // two ways depending on whether an outage was recorded.
                    if (_postponeProcessingIntervalUntil != null)
                    {
                        // can we finish postponing?
                        if (_postponeProcessingIntervalUntil > DateTime.Now)
                        {
                            // we need to exit here since we are still on hold
                            return;
                        }
                        else
                        {
                            // in this case agent was never on-hold and postpone was explicitely requested by user
                            if (_agentOfflineSince == null)
                            {
                                _postponeProcessingIntervalUntil = null;

                                // agent was postponed, reset in any case
                                agentPostponedOccured = true;

                                // With no outage recorded, the hold was a plain postponement. The
                                // agent is reset without restarting the timer, and
                                // agentPostponedOccured then skips the countdown check for the
                                // rest of this tick.
                                HandleResetAgent(ResetReason.ByPostponeFinished, restartTimer: false);
                            }
                            else
                            {
                                // agent was set on hold, extend countdown by current offline time
                                // set back last run accordingly to adjust check interval
                                TimeSpan timeSpanSinceProblem = DateTime.Now - (DateTime)_agentOfflineSince;
                                // Moving _lastRun forward by the outage length removes offline
                                // time from the countdown. Example: _lastRun 09:59, offline since
                                // 10:00 and now 10:03 give a span of 3 minutes and a new _lastRun
                                // of 10:02, so the interval below reads 1 minute instead of 4.
                                _lastRun = _lastRun.AddMinutes(timeSpanSinceProblem.TotalMinutes);
                                _agentOfflineSince = null;
                                // Clearing both fields ends the hold, and the next outage starts
                                // its own offline time and hold.
                                _postponeProcessingIntervalUntil = null;
                            }
                        }
                    }

                    // FALLBACK check for provider admins configured in iris
                    if (!Utilities.IsProviderAdminsInitialized)
                    {
                        // The provider admin list is loaded from IRIS only while Utilities reports
                        // it as uninitialized, and the result is stored on
                        // Utilities.ProviderAdmins.
                        List<string> resultList = await GetProviderAdminsAsync();
                        Utilities.ProviderAdmins = resultList;
                    }

                    // check for timeout
                    if (_lastExceptionInterval == null && agentPostponedOccured == false && _configAgentEnforceLogins == true)
                    {
                        // check if user is not in admin group or disregard concerning admin group membership
                        if (_isUserInAdminGroup == false || _configAgentIncludeLocalAdmins == true)
                        {
                            // check if user is lda admin
                            if (_isProviderAdminFromLDAP == false)
                            {
                                // The countdown only applies with no stored exception, no
                                // postponement finished on this tick, enforced logins, a user who
                                // is not an exempt local admin, and no LDAP provider admin.
                                // Measured from _lastRun: under one minute nothing happens, over
                                // five the agent logs off, and in between a warning is shown and
                                // the tick ends.
                                TimeSpan interval = DateTime.Now - _lastRun;
                                // check if something to do
                                if (interval.TotalMinutes >= 1)
                                {
                                    // check deadline
                                    if (interval.TotalMinutes > 5)
                                    {
                                        // in case of enforced (Authentifizierungszwang) do log off, otherwise just show warning
                                        if (_configAgentEnforceLogins == true)
                                        {
                                            // Thrown on purpose once more than 5 minutes have
                                            // passed. The outer catch shows the logoff
                                            // notification and calls LogOff, because the message
                                            // is neither of the two special cases handled there.
                                            throw new LogOffException("Final countdown reached.", false);
                                        }
                                        else if (_configAgentStealthMode == false)
                                        {
                                            string msg = "Final countdown reached.";
                                            Utilities.ShowNotification(_trayIcon, 21000, "Warning", msg, ToolTipIcon.Warning, "");
                                        }

                                        return;
                                    }
                                    else
                                    {
                                        // warning with countdown
                                        if (interval.TotalMinutes > 1)
                                        {
                                            // System.Timers.Timer raises Elapsed on a thread-pool
                                            // thread unless a SynchronizingObject is set, and the
                                            // timers created in this method set none. Tray changes
                                            // therefore go through RunOnMainForm.
                                            Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.Icon);

                                            // calculate minutes to wait
                                            int minutesToAuth = 5 - (int)interval.TotalMinutes;
                                            // minutesToAuth is 5 minus the whole minutes elapsed.
                                            // Example: 2.7 minutes gives 5 - 2 = 3. Exactly 5.0
                                            // minutes gives 0, which shows no notification but
                                            // still ends the tick.
                                            if (minutesToAuth > 0)
                                            {
                                                // in case of enforced (Authentifizierungszwang) do announce log off, otherwise just show warning
                                                if (_configAgentEnforceLogins == true)
                                                {
                                                    // The last argument carries a shorter variant of the
                                                    // same warning text, next to the full multi-line
                                                    // message.
                                                    Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Logoff Countdown", $"You are about to be logged off in {minutesToAuth.ToString()} minutes,{Environment.NewLine}as long as you have not successfully authenticated in IRIS!", ToolTipIcon.Warning, $"You are about to be logged off in {minutesToAuth.ToString()} minutes.");
                                                }
                                                else
                                                {
                                                    if (_configAgentStealthMode == false)
                                                    {
                                                        string msg = $"Please authenticate within next {minutesToAuth.ToString()} minutes.";
                                                        msg += $"{Environment.NewLine}{Environment.NewLine}But you will not be logged off, because corresponding policy is not activated on this agent.";
                                                        Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning", msg, ToolTipIcon.Warning, $"Please authenticate within next {minutesToAuth.ToString()} minutes.");
                                                    }
                                                }
                                            }

                                            // While the countdown runs, the booking check is
                                            // skipped, so a tick between 1 and 5 minutes only
                                            // warns.
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // check for new booking
                    if (await _semaphoreTimer.WaitAsync(0))
                    {
                        // The check above uses WaitAsync(0), which returns false at once when
                        // another tick still holds _semaphoreTimer. Elapsed events can overlap
                        // when a tick outlasts the interval, so overlapping ticks skip the booking
                        // logic instead of queueing behind it.
                        _defaultLogger.Trace("BEGIN Logic in OnIntervalTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");

                        // Exceptions are collected here instead of being thrown. That way the
                        // semaphore is released and the icon and clock window are refreshed before
                        // the exception is raised again at the end of this block.
                        Exception exceptionToRaise = null;
                        try
                        {
                            // check if logic should run?
                            lock (Utilities.LockIrisLoginFormException)
                            {
                                // check if user wants to get logged of actively
                                if (Utilities.IrisLoginFormException != null && Utilities.IrisLoginFormException is LogOffException)
                                {
                                    // A LogOffException left by the login form means the user
                                    // asked to log off there. It is read and cleared under the
                                    // lock so it is acted on once, and is replaced by a new
                                    // LogOffException with an empty message and true as its second
                                    // argument.
                                    _defaultLogger.Trace("Logoff has been triggered by user.");

                                    Utilities.IrisLoginFormException = null;
                                    exceptionToRaise = new LogOffException(string.Empty, true);
                                }
                            }

                            // throw exception outside of lock
                            if (exceptionToRaise != null)
                            {
                                // Thrown inside the try, so it is caught just below and follows
                                // the same path as a failure of OnIntervalTimerAsync.
                                throw exceptionToRaise;
                            }

                            // The icon and clock window updates below read
                            // _currentResourceBookingRecord and _currentAuthUser as they stand
                            // after this call, whether it succeeded or threw.
                            await OnIntervalTimerAsync();
                        }
                        catch (Exception ex)
                        {
                            exceptionToRaise = ex;
                        }

                        // Every exception between WaitAsync and here is caught and stored, so this
                        // Release is always reached and a failed tick cannot leave the semaphore
                        // held and block later ticks.
                        _semaphoreTimer.Release();

                        // set booking token in util for other usage
                        if (_currentResourceBookingRecord != null)
                        {
                            // The booking GUID is published on Utilities for other code and is set
                            // to null whenever no booking is held.
                            Utilities.CurrentBookingGuid = _currentResourceBookingRecord.BookingGuid;
                        }
                        else
                        {
                            Utilities.CurrentBookingGuid = null;
                        }

                        // update icon
                        if (_isUserInAdminGroup == true && _configAgentIncludeLocalAdmins == false || _isProviderAdminFromLDAP == true)
                        {
                            // workaround as this is used in this case, since only icons are available too, but not colored circle
                            Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconGreen);
                        }
                        else if (_currentResourceBookingRecord == null || _currentResourceBookingRecord.End <= DateTime.Now)
                        {
                            // Exempt users always get the green icon: local admins left out of
                            // enforcement, or LDAP provider admins, since && binds tighter than ||
                            // in that condition. Otherwise, a missing or finished booking gives
                            // the default icon.
                            Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.Icon);

                            // The tooltip says the booking has ended only when a booking exists
                            // and its end has passed. With no booking at all, the previous tooltip
                            // text is left as it is.
                            if (_currentResourceBookingRecord != null && _currentResourceBookingRecord.End <= DateTime.Now)
                            {
                                // display end of booking
                                Utilities.RunOnMainForm(() => _trayIcon.Text = "Booking has ended.");
                            }
                        }
                        else
                        {
                            // Reached only with a booking that ends in the future. The green icon
                            // also needs more than one minute left, a signed-in user and a
                            // positive IsMatchingUserOrOperator result; otherwise the icon is left
                            // unchanged on this tick.
                            if (_currentResourceBookingRecord != null)
                            {
                                // if there is a timewindow at least 1 minute in the future with a booking for a currently authenticated user, we are fine
                                if (_currentResourceBookingRecord.End > DateTime.Now.AddMinutes(1) && _currentAuthUser != null)
                                {
                                    // right icon display
                                    if (IsMatchingUserOrOperator(_currentResourceBookingRecord, _currentAuthUser.Id) == true)
                                    {
                                        // The tooltip then shows the signed-in user with the
                                        // booking's start and end in short form.
                                        Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconGreen);

                                        // display short currently approved booking
                                        Utilities.RunOnMainForm(() => _trayIcon.Text = Utilities.GetTextShortBooking(_currentAuthUser.FirstName, _currentAuthUser.LastName, _currentAuthUser.Email, _currentResourceBookingRecord.Start, _currentResourceBookingRecord.End));
                                    }
                                }
                            }
                        }

                        // clock window: switch new clock window status depending on booking
                        if (_currentResourceBookingRecord != null)
                        {
                            // check if clock window requested to end the session for this booking
                            ClockWindowActions? requestedClockWindowAction = ClockWindow.GetAction();
                            // The clock window gets booking data only when a user is signed in and
                            // it has not asked to end the session. A null action also passes this
                            // check, because null is not equal to EndSession. Otherwise the clock
                            // info is cleared.
                            if (_currentAuthUser != null && requestedClockWindowAction != ClockWindowActions.EndSession)
                            {
                                // we have logged in user and current booking
                                ClockInfo clockInfo = new ClockInfo();
                                clockInfo.BookingGuid = _currentResourceBookingRecord.BookingGuid;
                                clockInfo.StartTime = _currentResourceBookingRecord.Start;
                                clockInfo.EndTime = _currentResourceBookingRecord.End;
                                // The booked user is fetched from IRIS for the displayed name. If
                                // that lookup returns null, the signed-in user's name is shown
                                // instead.
                                var currentBookingUser = await GetUserAsync(_currentResourceBookingRecord);
                                if (currentBookingUser != null)
                                {
                                    clockInfo.UserFullName = Utilities.GetFullUserName(currentBookingUser.FirstName, currentBookingUser.LastName, currentBookingUser.Email);
                                }
                                else
                                {
                                    clockInfo.UserFullName = Utilities.GetFullUserName(_currentAuthUser.FirstName, _currentAuthUser.LastName, _currentAuthUser.Email);
                                }
                                // Marked valid only when the booked user was found and has the
                                // same Id as the signed-in user, so another booked user or a
                                // failed lookup shows as not valid.
                                clockInfo.IsCurrentValidBooking = (currentBookingUser != null && currentBookingUser.Id == _currentAuthUser.Id);

                                // write data to clock window
                                ClockWindow.WriteClockInfo(clockInfo);
                            }
                            else
                            {
                                ClockWindow.WriteClockInfo(null);
                            }
                        }
                        else
                        {
                            // write default data or provider data to clock window
                            if (_isProviderAdmin == true)
                            {
                                // Without a booking, a provider admin still gets a ClockInfo with
                                // only IsProviderAdmin set, and everyone else gets null.
                                ClockInfo clockInfo = new ClockInfo();
                                clockInfo.IsProviderAdmin = true;
                                ClockWindow.WriteClockInfo(clockInfo);
                            }
                            else
                            {
                                ClockWindow.WriteClockInfo(null);
                            }
                        }

                        _defaultLogger.Trace("END Logic in OnIntervalTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");

                        // raise exception outside of semaphore context
                        if (exceptionToRaise != null)
                        {
                            // ExceptionDispatchInfo rethrows the stored exception with its
                            // original stack trace, so the outer catch sees its real type, such as
                            // LogOffException or AuthenticateException, after the display has
                            // already been refreshed.
                            ExceptionDispatchInfo.Capture(exceptionToRaise).Throw();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The red icon marks the failure, and some branches below set it back.
                // _lastExceptionInterval, stored next, being non-null disables the countdown check
                // on later ticks.
                Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconRed);

                // store for later use
                _lastExceptionInterval = ex;

                // log error
                _defaultLogger.Error(ex);

                //stop polling to forbid popup flooding
                if (this._intervalTimer != null)
                {
                    // Polling stops before any handling so that dialogs and notifications raised
                    // here cannot pile up from further ticks. Each branch below decides on its own
                    // whether to start it again.
                    this._intervalTimer.Stop();
                }

                // A failure inside this handling falls to the last catch, which notifies, logs and
                // restarts polling. For example, the ArgumentNullException thrown for an empty
                // ResourceGuid still ends in a restart.
                try
                {
                    if (ex is LogOffException lofex)
                    {
                        // _NOBOOKINGMSG is handled in two ways. With an AuthenticateException
                        // inside, HandleLoginRtokenAsync is tried. Otherwise, the no-booking
                        // countdown timer is started.
                        if (lofex.Message == _NOBOOKINGMSG)
                        {
                            if (lofex.InnerException != null && lofex.InnerException is AuthenticateException)
                            {
                                // special case to consider when forceLogout triggered and no SSO booking found, then we need to check for another Iris feature
                                var authenticateException = lofex.InnerException as AuthenticateException;
                                // An empty ResourceGuid is rejected before HandleLoginRtokenAsync
                                // is called, and the resulting ArgumentNullException goes to the
                                // last catch.
                                if (authenticateException.ResourceGuid == Guid.Empty)
                                {
                                    throw new ArgumentNullException("ResourceGuid");
                                }

                                await HandleLoginRtokenAsync(authenticateException);
                            }
                            else
                            {
                                // ensure countdown is done or starts again
                                if (_noBookingCountdownTimer == null)
                                {
                                    // The no-booking timer is created once and reused on later
                                    // no-booking failures, with the same interval as the polling
                                    // timer.
                                    _noBookingCountdownTimer = new System.Timers.Timer();
                                    _noBookingCountdownTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnNoBookingCountdownTimer_Elapsed);
                                    _noBookingCountdownTimer.Interval = _INTERVALTIMESECONDS;
                                }

                                // Only the no-booking timer is started on this path, and
                                // _intervalTimer stays stopped.
                                _noBookingCountdownTimer.Start();

                                // IMPORTANT: do never modify _lastRun again in same iteration, because countdown starts with this
                                _lastRunNoBooking = DateTime.Now;
                            }

                            // This return skips the logoff notice and LogOff below.
                            return;
                        }
                        else if (lofex.Message == _WRONGUSER)
                        {
                            // special case to consider when forceLogout triggered and another different user uses station afterwards
                            // this is a mini feature so put this here instead of redesigning the whole logic again
                            if (_currentResourceBookingRecord != null)
                            {
                                // The wrong-user warning applies when the booking has no
                                // MisuseInfo or its IsForceLogout is false. A force-logout booking
                                // instead checks the signed-in user against the latest valid
                                // booking.
                                if (_currentResourceBookingRecord.MisuseInfo == null || (_currentResourceBookingRecord.MisuseInfo != null && _currentResourceBookingRecord.MisuseInfo.IsForceLogout == false))
                                {
                                    // only display notification once
                                    if (_wrongUserNotificationShown == false)
                                    {
                                        // _wrongUserNotificationShown limits the warning to a
                                        // single display while the flag stays set. The reset below
                                        // still runs every time.
                                        Utilities.ShowNotification(_trayIcon, 56000, "Warning", "There is valid booking for different user!", ToolTipIcon.Warning, "");
                                        _wrongUserNotificationShown = true;
                                    }

                                    // just reset agent to remove any past exception status
                                    HandleResetAgent(ResetReason.ByWrongBooking, restartTimer: true);

                                    // After the reset, this return skips the logoff notice and
                                    // LogOff.
                                    return;
                                }
                                else
                                {
                                    if (_currentAuthUser != null)
                                    {
                                        // in this regard arguments against latest valid booking are still fine!
                                        var latestValidBooking = Utilities.LatestValidBooking;
                                        // If the signed-in user matches the latest valid booking,
                                        // the agent is reset and keeps running. Any other outcome
                                        // falls through to the logoff notice.
                                        if (latestValidBooking != null)
                                        {
                                            if (IsMatchingUserOrOperator(latestValidBooking, _currentAuthUser.Id) == true)
                                            {
                                                HandleResetAgent(ResetReason.ByWrongBooking, restartTimer: true);

                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // display 
                        {
                            // Reached for every LogOffException not handled above, including the
                            // final countdown and the user's own logoff request. The empty message
                            // of that request adds no second line.
                            string message = "You are about to be logged off!";
                            if (!string.IsNullOrEmpty(lofex.Message))
                            {
                                message += Environment.NewLine + lofex.Message;
                            }
                            // The notification is shown before LogOff is called, so the user sees
                            // the reason first.
                            Utilities.ShowNotification(_trayIcon, 21000, "Logoff", message, ToolTipIcon.Error, "");
                        }

                        // do logout
                        this.LogOff();
                    }
                    else if (ex is AuthenticateException aex)
                    {
                        // An AuthenticateException must carry a booking or a resource GUID. With
                        // neither, the ArgumentNullException goes to the last catch, which
                        // restarts polling.
                        if (aex.Booking == null && aex.ResourceGuid == Guid.Empty)
                        {
                            throw new ArgumentNullException("Booking or ResourceGuid");
                        }

                        if (aex.Booking != null)
                        {
                            // since we have a booking here, we need to fetch user regardless of if we always display or not the resourcequestform first
                            UserDTO user = await GetUserAsync(aex.Booking);
                            // With a booking, the booked user is needed both for the LDAP match
                            // and for the login form.
                            if (user != null)
                            {
                                // WaitAsync(0) lets only one login flow run at a time. Another
                                // AuthenticateException that arrives while it is held just
                                // restarts polling in the else branch.
                                if (await _semaphoreIrisLoginAsync.WaitAsync(0))
                                {
                                    // reset current auth user to not reach getCurrentUser by other processes
                                    _currentAuthUser = null;

                                    try
                                    {
                                        // check provider administrator flag
                                        UserDTO providerAdminUser = null;
                                        // When the booking names an operator, that operator is
                                        // loaded as a second candidate for the LDAP match.
                                        if (aex.Booking.OperatorId != null)
                                        {
                                            providerAdminUser = await GetUserAsync(aex.Booking.OperatorId.Value);
                                        }

                                        bool result = true;
                                        // ensure that the booking is for the current station 
                                        // ensure when LDAP is used that the booked user is identical with the current user
                                        // ensure when LDAP is not used that the booked user is the current user
                                        if (_configLdapEnabled == true && !string.IsNullOrEmpty(_configLdapSearchFilter) && !string.IsNullOrEmpty(_configLdapEmailAttribute)
                                            && aex.Booking.Organization != null)
                                        {
                                            // in case the searchfilter is used and also orga filtering by appconfig is added
                                            if (user.Organization.Id == aex.Booking.Organization.Id || (providerAdminUser != null && providerAdminUser.Organization.Id == aex.Booking.Organization.Id))
                                            {
                                                // email is _emailCurrentUserFromLDAP for _currentResourceRecord is checked in CheckBookingForAssignment
                                                // in this sense _emailCurrentUserFromLDAP could be also null from the beginning
                                                if (!string.IsNullOrEmpty(_emailCurrentUserFromLDAP))
                                                {
                                                    // Emails from IRIS are lowercased before comparing,
                                                    // while _emailCurrentUserFromLDAP is compared as
                                                    // stored. A match signs in the booked user, or the
                                                    // operator when only the operator matches, without
                                                    // showing the login form.
                                                    if (user.Email.ToLower() == _emailCurrentUserFromLDAP || (providerAdminUser != null && providerAdminUser.Email.ToLower() == _emailCurrentUserFromLDAP))
                                                    {
                                                        // change message in case of provideradmin
                                                        if (user.Email.ToLower() == _emailCurrentUserFromLDAP)
                                                        {
                                                            this._currentAuthUser = user;
                                                        }
                                                        else
                                                        {
                                                            this._currentAuthUser = providerAdminUser;
                                                        }

                                                        // _isProviderAdmin needs both the IsProviderAdmin
                                                        // flag from IRIS and a positive
                                                        // Utilities.IsProviderAdmin result for the email.
                                                        this._isProviderAdmin = this._currentAuthUser.IsProviderAdmin && Utilities.IsProviderAdmin(this._currentAuthUser.Email);
                                                        // Setting _lastRun to now restarts the logoff
                                                        // countdown from this sign-in.
                                                        this._lastRun = DateTime.Now;

                                                        if (this._intervalTimer == null)
                                                        {
                                                            this._intervalTimer = new System.Timers.Timer();
                                                            this._intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                                            this._intervalTimer.Interval = _INTERVALTIMESECONDS;
                                                        }
                                                        this._intervalTimer.Start();

                                                        // This return leaves through the finally below,
                                                        // which releases _semaphoreIrisLoginAsync.
                                                        return;
                                                    }
                                                }
                                            }
                                        }

                                        // default to enable login form
                                        result = true;

                                        // qubus mode: check for provider admin finished ?
                                        if (this._isProviderAdmin == true)
                                        {
                                            // display also provider dominated users in this state, by default we have to show, 
                                            // however the subsequent check can prevent this
                                            result = false;

                                            // _isProviderAdmin still holds its value from before
                                            // _currentAuthUser was cleared. A provider admin
                                            // starts with result false and is asked at most once
                                            // every 5 minutes. Example: a question at 10:00 blocks
                                            // the next until 10:05, and meanwhile result stays
                                            // false, so the code below only restarts polling.
                                            if (_lastCheckProviderAdminNewBooking == DateTime.MinValue || _lastCheckProviderAdminNewBooking.AddMinutes(5) <= DateTime.Now)
                                            {
                                                // in order to display this only once in 5 minutes
                                                _lastCheckProviderAdminNewBooking = DateTime.Now;

                                                string fullUserName = Utilities.GetFullUserName(user.FirstName, user.LastName, user.Email);
                                                // DefaultDesktopOnly shows the box on the active
                                                // desktop. Answering No keeps the current session,
                                                // resets the icon and resumes polling.
                                                if (MessageBox.Show(string.Format("There is booking for {0}\r\nStart: {1}\r\nEnd: {2}" + "\r\n\r\nDo you want to login as this user in IRIS?\r\nWARNING: Any open session in IRIS will be closed!",
                                                fullUserName, aex.Booking.Start.ToString("dd.MM.yyyy HH:mm"), aex.Booking.End.ToString("dd.MM.yyyy HH:mm")), "Authentication",
                                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.No)
                                                {
                                                    // reset icon
                                                    Utilities.RunOnMainForm(() => this._trayIcon.Icon = Resources.Icon);

                                                    if (this._intervalTimer == null)
                                                    {
                                                        this._intervalTimer = new System.Timers.Timer();
                                                        this._intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                                        this._intervalTimer.Interval = _INTERVALTIMESECONDS;
                                                    }
                                                    this._intervalTimer.Start();
                                                    return;
                                                }

                                                // avoids that valid booking will be closed right after it started...
                                                if (aex.Booking.End <= DateTime.Now.AddMinutes(1))
                                                {
                                                    // reset icon
                                                    Utilities.RunOnMainForm(() => this._trayIcon.Icon = Resources.Icon);

                                                    if (this._intervalTimer == null)
                                                    {
                                                        this._intervalTimer = new System.Timers.Timer();
                                                        this._intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                                        this._intervalTimer.Interval = _INTERVALTIMESECONDS;
                                                    }
                                                    this._intervalTimer.Start();

                                                    // This warning is shown after the timer has been
                                                    // restarted, so polling continues while the box is
                                                    // open.
                                                    MessageBox.Show("You will not be logged out now as current booking has ended or will end soon.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                                                    return;
                                                }

                                                // set flag so that the routine will display authentication dialog
                                                result = true;
                                            }
                                        }

                                        // A booking that ends within one minute gets no login.
                                        // Example: at 09:59:45, a booking ending at 10:00:30 is
                                        // skipped and polling resumes.
                                        if (aex.Booking.End <= DateTime.Now.AddMinutes(1))
                                        {
                                            // reset icon
                                            Utilities.RunOnMainForm(() => this._trayIcon.Icon = Resources.Icon);

                                            if (this._intervalTimer == null)
                                            {
                                                this._intervalTimer = new System.Timers.Timer();
                                                this._intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                                this._intervalTimer.Interval = _INTERVALTIMESECONDS;
                                            }
                                            this._intervalTimer.Start();

                                            return;
                                        }
                                        else if (result == false)
                                        {
                                            // result is false here only for a provider admin
                                            // inside the 5-minute quiet period.
                                            if (this._intervalTimer == null)
                                            {
                                                this._intervalTimer = new System.Timers.Timer();
                                                this._intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                                this._intervalTimer.Interval = _INTERVALTIMESECONDS;
                                            }
                                            this._intervalTimer.Start();

                                            return;
                                        }

                                        string fullUserName2 = Utilities.GetFullUserName(user.FirstName, user.LastName, user.Email);
                                        // The notification shows the booked user and times. The
                                        // last argument is the short form of the same booking.
                                        Utilities.ShowNotification(_trayIcon, 14000, "Authentication", string.Format("There is booking for {0}\r\nStart: {1}\r\nEnd: {2}" + "\r\nPlease authenticate yourself in IRIS to proof that you are this user.", fullUserName2, aex.Booking.Start.ToString("dd.MM.yyyy HH:mm"), aex.Booking.End.ToString("dd.MM.yyyy HH:mm")), ToolTipIcon.Info, Utilities.GetTextShortBooking(user.FirstName, user.LastName, user.Email, aex.Booking.Start, aex.Booking.End));

                                        // NOTE: due to long running task we should close open forms before continuing
                                        if (this.CloseOpenForms() == false)
                                        {
                                            // reset countdown
                                            if (this._intervalTimer == null)
                                            {
                                                // If CloseOpenForms returns false, the login is not
                                                // started and polling resumes instead.
                                                this._intervalTimer = new System.Timers.Timer();
                                                this._intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                                this._intervalTimer.Interval = _INTERVALTIMESECONDS;
                                            }
                                            this._intervalTimer.Start();

                                            return;
                                        }

                                        // The scheduler is captured before the await and passed to
                                        // ContinueWith, so the continuation runs on it rather than
                                        // on the default scheduler.
                                        TaskScheduler uiTaskScheduler = MyTaskScheduler.Current;

                                        // check if specific case allows postponing
                                        bool isPostponeAllowed = IsPostponeAllowed();

                                        // Awaiting the ContinueWith task waits until the
                                        // continuation has finished. _semaphoreIrisLoginAsync
                                        // therefore stays held for the whole login and is released
                                        // in the finally below only afterwards.
                                        await this._irisAuthClient.LoginAsync(aex.Booking, user, _configAgentEnforceLogins, _configAgentIncludeLocalAdmins, isPostponeAllowed).ContinueWith(t =>
                                        {
                                            try
                                            {
                                                if (t.IsFaulted)
                                                {
                                                    // For a faulted task, the first inner exception of
                                                    // the AggregateException is rethrown, so
                                                    // HandleMainException receives the real error rather
                                                    // than the wrapper.
                                                    throw t.Exception.InnerException;
                                                }

                                                var loginUser = t.Result;
                                                // A null result leaves _currentAuthUser null, and
                                                // this continuation does not restart polling.
                                                if (loginUser != null)
                                                {
                                                    this._currentAuthUser = loginUser;
                                                    this._isProviderAdmin = this._currentAuthUser.IsProviderAdmin && Utilities.IsProviderAdmin(this._currentAuthUser.Email);
                                                    this._lastRun = DateTime.Now;

                                                    if (this._intervalTimer == null)
                                                    {
                                                        // The new timer is fully set up in a local variable
                                                        // before it is assigned, so the field never holds a
                                                        // timer without its handler and interval.
                                                        System.Timers.Timer newTimer = new System.Timers.Timer();
                                                        newTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                                        newTimer.Interval = _INTERVALTIMESECONDS;
                                                        this._intervalTimer = newTimer;
                                                    }
                                                    this._intervalTimer.Start();
                                                }
                                            }
                                            catch (Exception loginEx)
                                            {
                                                HandleMainException(loginEx);
                                            }
                                            finally
                                            {
                                                // The login form is minimized whether the login
                                                // succeeded or failed. enforceMinimize is true while
                                                // a postponement is pending.
                                                MyIrisLoginFormController.Current.MinimizeLoginForm(enforceMinimize: this._postponeProcessingIntervalUntil != null);
                                            }

                                        }, uiTaskScheduler);
                                    }
                                    finally
                                    {
                                        _semaphoreIrisLoginAsync.Release();
                                    }
                                }
                                else
                                {
                                    // login already in progress: restart polling stopped above
                                    this._intervalTimer?.Start();
                                }
                            }
                            else
                            {
                                // booked user not found: restart polling stopped above
                                this._intervalTimer?.Start();
                            }
                        }
                        else
                        {
                            // Without a booking but with a resource GUID, HandleLoginRtokenAsync
                            // handles the case. Polling is not restarted in this branch.
                            if (aex.ResourceGuid != Guid.Empty)
                            {
                                bool handled = await HandleLoginRtokenAsync(aex);
                            }
                        }
                    }
                    else if (ex is EndSessionException)
                    {
                        // forcedByRule is true here, unlike the clock window's end-session request
                        // earlier in the tick, which passes false.
                        await HandleEndSessionAsync(showDialog: false, forcedByRule: true);
                    }
                    else
                    {
                        // Any other failure marks the clock window as disposed and shows the
                        // exception text.
                        ClockWindow.SetStatus(ClockWindowStatus.IsDisposed);

                        // After the notification, an ApplicationException resets the agent with a
                        // timer restart. Any other type puts the agent on a one-minute hold
                        // instead.
                        Utilities.ShowNotification(this._trayIcon, _SHOWBALOONTIMEOUT, "Exception", Utilities.GetExceptionMessage(ex), ToolTipIcon.Error, "");

                        // reset everything on exception
                        if (ex is ApplicationException)
                        {
                            // reset agent
                            HandleResetAgent(ResetReason.ByException, restartTimer: true);
                        }
                        else
                        {
                            // in case of unknown exception set agent on hold for a minute
                            this._postponeProcessingIntervalUntil = DateTime.Now.AddMinutes(1);

                            // add offline since if there is a booking
                            if (_currentResourceBookingRecord != null && _agentOfflineSince == null)
                            {
                                // The outage start is recorded only when there is a booking. When
                                // the hold expires, the postpone check then shifts _lastRun by the
                                // time since. Without a booking, the expired hold takes the reset
                                // path instead.
                                _agentOfflineSince = DateTime.Now;
                            }

                            //reset polling
                            if (this._intervalTimer == null)
                            {
                                this._intervalTimer = new System.Timers.Timer();
                                this._intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                this._intervalTimer.Interval = _INTERVALTIMESECONDS;
                            }
                            // Polling restarts at once. Ticks before the hold expires return early
                            // at the postpone check, after the server checks.
                            this._intervalTimer.Start();

                            // The log line states when the one-minute hold ends.
                            _defaultLogger.Info($"Due to unknown exception agent is set on-hold until {_postponeProcessingIntervalUntil.Value.ToString("dd.MM.yyyy HH:mm:ss")}.");
                        }
                    }
                }
                catch (Exception ex3)
                {
                    // Last resort for failures inside the handlers above: the user is told, the
                    // error is logged and polling is restarted so the agent keeps running.
                    Utilities.ShowNotification(_trayIcon, 56000, "General Exception", "Sorry, there was an exception in error handler, which should not happen!", ToolTipIcon.Error, "");

                    // log error
                    _defaultLogger.Error(ex3);

                    //restart polling
                    if (this._intervalTimer == null)
                    {
                        this._intervalTimer = new System.Timers.Timer();
                        this._intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                        this._intervalTimer.Interval = _INTERVALTIMESECONDS;
                    }
                    this._intervalTimer.Start();
                }
            }
            finally
            {
                // Written on every exit from the handler, including early returns and handled
                // exceptions.
                _defaultLogger.Trace("END OnIntervalTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");
            }
        }

        #endregion

        #endregion

        #endregion
    }
}
