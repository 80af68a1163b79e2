/*
 * Checks whether a resource booking covers the current moment for this machine's session, and
 * keeps _currentResourceBookingRecord in step with what the booking service returns.
 * InitialBookingValidationAsync makes a one-off decision from the current or next booking, and
 * InitialBookingValidationExceptionAsync wraps it so the exception is returned instead of thrown.
 * OnIntervalTimerAsync is the repeated check: it re-fetches and revalidates the current booking,
 * reconciles it with the authenticated user, falls back to HandleNextBookingAsync, prompts
 * provider admins and informs exempt admins. Outcomes reach callers as tray notifications or as
 * LogOffException and AuthenticateException. HandleLoginRtokenAsync answers an
 * AuthenticateException by stopping the interval timer, closing settings forms through
 * CloseOpenForms, running the login and restarting the timer, while all methods share _lastRun,
 * _currentAuthUser, the admin flags and the once-only notification flags.
 */
using System;
using System.Text;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Exceptions;
using IrisUserAgent.Properties;

using Microsoft.Win32;

using CloneExtensions;
using RestSharp;
namespace IrisUserAgent
{
    public partial class SysTrayApp : Form
    {
        #region main methods

        /// <summary>
        /// Runs InitialBookingValidationAsync and hands back any exception it throws as a value, or
        /// null on success, so the caller can inspect a LogOffException or AuthenticateException
        /// without its own try block.
        /// </summary>
        private async Task<Exception> InitialBookingValidationExceptionAsync(bool suppressNotifications = false)
        {
            try
            {
                await InitialBookingValidationAsync(suppressNotifications);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Sets _currentResourceBookingRecord to the booking that covers now. Failing that, it
        /// takes the next booking when its start lies inside the early-arrival window or it has no
        /// such limit. Otherwise it throws LogOffException when logins are enforced, or only warns.
        /// suppressNotifications silences the balloons but never the exceptions.
        /// </summary>
        private async Task InitialBookingValidationAsync(bool suppressNotifications = false)
        {
            _defaultLogger.Trace("BEGIN InitialBookingValidation(bool suppressNotifications = false)");

            try
            {
                // _lastRun is stamped before the awaited service calls and again after each
                // branch, so it reflects the latest attempt even if a call below throws.
                _lastRun = System.DateTime.Now;
                ResourceBookingRecordDTO currentBooking = await GetCurrentBookingAsync();
                if (currentBooking == null)
                {
                    // logOffMessageShown marks that the too-early path was taken, so the generic
                    // no-booking balloon further down does not follow as a second warning.
                    bool logOffMessageShown = false;
                    bool nextValidBookingExists = false;
                    ResourceBookingRecordDTO nextBooking = await GetNextBookingAsync();
                    if (nextBooking != null)
                    {
                        if (nextBooking.MisuseInfo != null)
                        {
                            // Builds one line per misuse limit the next booking defines. With no
                            // limits set the builder stays empty and no balloon is shown.
                            StringBuilder sbEarlyLateOverrun = new StringBuilder();
                            if (nextBooking.MisuseInfo.EarlyArrivalMinutes.HasValue)
                            {
                                sbEarlyLateOverrun.AppendLine(
                                    $"Early arrival: {nextBooking.MisuseInfo.EarlyArrivalMinutes.Value} min.");
                            }
                            if (nextBooking.MisuseInfo.LateArrivalMinutes.HasValue)
                            {
                                sbEarlyLateOverrun.AppendLine(
                                    $"Late arrival: {nextBooking.MisuseInfo.LateArrivalMinutes.Value} min.");
                            }
                            if (nextBooking.MisuseInfo.MaximumOverrunMinutes.HasValue)
                            {
                                sbEarlyLateOverrun.AppendLine(
                                    $"Max. overrun: {nextBooking.MisuseInfo.MaximumOverrunMinutes.Value} min.");
                            }
                            if (sbEarlyLateOverrun.Length > 0 && !suppressNotifications)
                            {
                                Utilities.ShowNotification(
                                    _trayIcon, _SHOWBALOONTIMEOUT, "Misuse Information",
                                    sbEarlyLateOverrun.ToString(), ToolTipIcon.Info
                                    );
                            }
                            // Example: a booking starting at 10:30, checked at 10:10, is 20
                            // minutes away. With EarlyArrivalMinutes 15 that exceeds the limit, so
                            // it is not accepted yet; at 10:16 it is 14 minutes away and is
                            // accepted. A start already in the past gives negative minutes and
                            // always passes.
                            if (nextBooking.MisuseInfo.EarlyArrivalMinutes.HasValue)
                            {
                                if ((nextBooking.Start - System.DateTime.Now).TotalMinutes <=
                                    nextBooking.MisuseInfo.EarlyArrivalMinutes.Value)
                                {
                                    this._currentResourceBookingRecord = nextBooking;
                                    nextValidBookingExists = true;
                                }
                                else
                                {
                                    if (_configAgentEnforceLogins)
                                    {
                                        // Under enforced logins a booking that is still too far
                                        // ahead ends the session with a LogOffException whose
                                        // message carries the start time and the allowed
                                        // early-arrival minutes.
                                        throw new LogOffException(
                                            string.Format("Next booking starts {0} and this is outside of allowed time range for early arrival ({1} min.).",
                                            nextBooking.Start.ToString("dd.MM.yyyy HH:mm"),
                                            nextBooking.MisuseInfo.EarlyArrivalMinutes.Value.ToString()), false);
                                    }
                                    else
                                    {
                                        if (!_configAgentStealthMode && !suppressNotifications)
                                        {
                                            // Same text as the exception above, shown as a
                                            // long-lived warning balloon when neither stealth mode
                                            // nor suppression applies.
                                            string errMsg = string.Format("Next booking starts {0} and this is outside of allowed time range for early arrival ({1} min.).",
                                            nextBooking.Start.ToString("dd.MM.yyyy HH:mm"),
                                            nextBooking.MisuseInfo.EarlyArrivalMinutes.Value.ToString());
                                            Utilities.ShowNotification(_trayIcon, 21000, "Warning", errMsg, ToolTipIcon.Warning,
                                                string.Format("Next booking starts {0}.", nextBooking.Start.ToString("dd.MM.yyyy HH:mm")));
                                            // Records when the early-arrival warning was last
                                            // shown.
                                            _lastWarningEarlyArrival = System.DateTime.Now;
                                        }
                                    }

                                    // Set in the non-enforcing branch even when stealth mode or
                                    // suppression hid the warning, which also keeps the no-booking
                                    // balloon below silent.
                                    logOffMessageShown = true;
                                }
                            }
                            else
                            {
                                // An early-arrival limit that is absent means the next booking is
                                // accepted no matter how far ahead it starts.
                                this._currentResourceBookingRecord = nextBooking;
                                nextValidBookingExists = true;
                            }
                        }
                        else
                        {
                            // Without misuse information there are no limits to check, so the next
                            // booking is accepted as the current record.
                            this._currentResourceBookingRecord = nextBooking;
                            nextValidBookingExists = true;
                        }
                    }

                    if (_defaultLogger.IsDebugEnabled)
                    {
                        _defaultLogger.Debug($"Next valid booking exists: {(nextValidBookingExists ? "TRUE" : "FALSE")}");
                    }

                    // Reached when there is no next booking or it is too early. The Guid
                    // constructor throws FormatException if _configClientId does not parse as a
                    // Guid.
                    if (!nextValidBookingExists)
                    {
                        if (_configAgentEnforceLogins)
                        {
                            Guid resourceGuid = new Guid(_configClientId);
                            // The log-off carries an AuthenticateException for this resource as
                            // its inner exception, so whoever handles the log-off also receives
                            // the resource to authenticate against.
                            throw new LogOffException(_NOBOOKINGMSG, new AuthenticateException(resourceGuid));
                        }
                        else
                        {
                            if (!_configAgentStealthMode && !logOffMessageShown && !suppressNotifications)
                            {
                                Utilities.ShowNotification(_trayIcon, 14000, "Warning", _NOBOOKINGMSG,
                                    ToolTipIcon.Warning, "");
                            }
                        }
                    }
                    // _lastRun is refreshed once the no-current-booking branch completes without
                    // throwing.
                    _lastRun = System.DateTime.Now;
                }
                else
                {
                    // A booking covering now is taken as is; whether it belongs to the signed-in
                    // user is checked only in the interval path.
                    this._currentResourceBookingRecord = currentBooking;
                    _lastRun = System.DateTime.Now;
                }
            }
            finally
            {
                // Logged in finally so the END trace appears even when a LogOffException leaves
                // the method.
                _defaultLogger.Trace("END InitialBookingValidation(bool suppressNotifications = false)");
            }
        }

        /// <summary>
        /// Two bookings match when any person on one also appears on the other: same user, either
        /// booking's operator equal to the other's user, or both operators present and equal.
        /// Example: A has user 5 and operator 9, B has user 9, so the second test matches. Two
        /// absent operators never match each other.
        /// </summary>
        private bool IsMatchingUserOrOperator(ResourceBookingRecordDTO booking1, ResourceBookingRecordDTO booking2)
        {
            bool isMatching = false;
            isMatching = booking1.UserId == booking2.UserId;
            if (!isMatching)
            {
                isMatching = booking1.OperatorId.HasValue && booking1.OperatorId.Value == booking2.UserId;
            }
            if (!isMatching)
            {
                isMatching = booking2.OperatorId.HasValue && booking2.OperatorId.Value == booking1.UserId;
            }
            if (!isMatching)
            {
                isMatching = booking1.OperatorId.HasValue && booking2.OperatorId.HasValue && booking1.OperatorId.Value == booking2.OperatorId.Value;
            }
            return isMatching;
        }

        /// <summary>
        /// True when userId is the booking's user, or its operator if one is set; with no operator
        /// only the user id is compared.
        /// </summary>
        private bool IsMatchingUserOrOperator(ResourceBookingRecordDTO booking, int userId)
        {
            bool isMatching = false;
            isMatching = booking.UserId == userId;
            if (!isMatching && booking.OperatorId.HasValue)
            {
                isMatching = booking.OperatorId.Value == userId;
            }
            return isMatching;
        }

        /// <summary>
        /// The repeated booking check, in stages: re-fetch and revalidate the current booking,
        /// reconcile it with the stored record and the signed-in user, handle the no-booking case,
        /// prompt provider admins, then inform exempt admins. Exceptions propagate to the caller,
        /// and the normal completion paths clear _lastExceptionInterval.
        /// </summary>
        private async Task OnIntervalTimerAsync()
        {
            _lastRun = System.DateTime.Now;

            // The first lookup of each run; its result is compared later against a second,
            // argument-true lookup or a lookup by Guid.
            ResourceBookingRecordDTO currentBooking = await GetCurrentBookingAsync();

            if (currentBooking != null)
            {
                // The first run that sees a booking only starts the revalidation clock. Later runs
                // re-fetch once the booking has ended or _CHECKCURRENTBOOKINGEXPIREDSECONDS have
                // passed since the last re-fetch.
                if (_lastCheckCurrentBookingExpired == DateTime.MinValue)
                {
                    _lastCheckCurrentBookingExpired = _lastRun;
                }
                else
                {
                    TimeSpan tsLastCheckCurrentBookingExpired = _lastRun - _lastCheckCurrentBookingExpired;
                    // Example with the constant at 60: last re-fetch at 10:00:00, now 10:00:45 and
                    // the booking ends 11:00, so neither condition holds and the first lookup
                    // stands. At 10:01:00 the 60 seconds are reached and it re-fetches.
                    if (currentBooking.End <= _lastRun || tsLastCheckCurrentBookingExpired.TotalSeconds >= _CHECKCURRENTBOOKINGEXPIREDSECONDS)
                    {
                        // The clock restarts before the awaited call, so a failing re-fetch is not
                        // retried until the interval passes again.
                        _lastCheckCurrentBookingExpired = _lastRun;
                        ResourceBookingRecordDTO currentBooking1 = await GetCurrentBookingAsync(true);

                        if (currentBooking1 != null)
                        {
                            // A different booking now covers the resource. If it shares a user or
                            // operator with the earlier result it simply replaces it.
                            if (currentBooking1.BookingGuid != currentBooking.BookingGuid)
                            {
                                if (IsMatchingUserOrOperator(currentBooking1, currentBooking))
                                {
                                    currentBooking = currentBooking1;
                                }
                                else
                                {
                                    // For a different person the new booking is taken first, but
                                    // the booking in Utilities.LatestValidBooking is re-fetched by
                                    // its Guid and wins again if it is still inside its allowed
                                    // time window.
                                    currentBooking = currentBooking1;
                                    ResourceBookingRecordDTO latestValidBooking = Utilities.LatestValidBooking;
                                    if (latestValidBooking != null)
                                    {
                                        var latestValidBookingInfo =
                                            $"S: {latestValidBooking.Start.ToString("dd.MM.yyyy HH:mm")}, E: {latestValidBooking.End.ToString("dd.MM.yyyy HH:mm")}";
                                        _defaultLogger.Debug($"Revalidation of latest valid Booking Record: {latestValidBookingInfo}");
                                        ResourceBookingRecordDTO latestValidBooking2 = await GetBookingAsync(latestValidBooking.BookingGuid);
                                        if (latestValidBooking2 != null)
                                        {
                                            DateTime dtLatestValidBookingCheck = _lastRun;
                                            // Too early means the start is still ahead and lies
                                            // beyond the early-arrival window. Example: start
                                            // 14:00, EarlyArrivalMinutes 15, now 13:40, so 13:45 >
                                            // 13:40 is true; at 13:50 it is false.
                                            bool isBeforeEarlyArrival = latestValidBooking2.Start > dtLatestValidBookingCheck
                                                && latestValidBooking2.MisuseInfo != null
                                                && latestValidBooking2.MisuseInfo.EarlyArrivalMinutes.HasValue
                                                && latestValidBooking2.Start.AddMinutes(latestValidBooking2.MisuseInfo.EarlyArrivalMinutes.Value * -1) > dtLatestValidBookingCheck;
                                            // Overrun only counts when the booking forces logout.
                                            // Example: end 12:00, MaximumOverrunMinutes 10, now
                                            // 12:15, so 12:10 < 12:15 is true; at 12:05 it is
                                            // false.
                                            bool isAfterMaximumOverrun = latestValidBooking2.End < dtLatestValidBookingCheck
                                                && latestValidBooking2.MisuseInfo != null
                                                && latestValidBooking2.MisuseInfo.MaximumOverrunMinutes.HasValue
                                                && latestValidBooking2.MisuseInfo.IsForceLogout
                                                && latestValidBooking2.End.AddMinutes(latestValidBooking2.MisuseInfo.MaximumOverrunMinutes.Value) < dtLatestValidBookingCheck;
                                            // The latest valid booking is restored only when
                                            // neither limit is broken; otherwise the new booking
                                            // stays.
                                            if (!isBeforeEarlyArrival && !isAfterMaximumOverrun)
                                            {
                                                currentBooking = latestValidBooking2;
                                                _defaultLogger.Debug($"Latest valid Booking Record within allowed time limit.");
                                            }
                                        }
                                    }
                                }
                            }
                            else if (currentBooking1.Start == currentBooking.Start && currentBooking1.End == currentBooking.End && currentBooking1.UserId == currentBooking.UserId && (currentBooking1.MisuseInfo == null || currentBooking.MisuseInfo == null || (currentBooking1.MisuseInfo.EarlyArrivalMinutes == currentBooking.MisuseInfo.EarlyArrivalMinutes && currentBooking1.MisuseInfo.LateArrivalMinutes == currentBooking.MisuseInfo.LateArrivalMinutes && currentBooking1.MisuseInfo.MaximumOverrunMinutes == currentBooking.MisuseInfo.MaximumOverrunMinutes && currentBooking1.MisuseInfo.IsForceLogout == currentBooking.MisuseInfo.IsForceLogout))) //Do nothing
                            {
                            }
                            else
                            {
                                // Same Guid but changed times, user or misuse limits, so the
                                // refreshed record replaces the earlier one. Missing misuse
                                // information on either side counts as unchanged.
                                currentBooking = currentBooking1;
                            }
                        }
                        else //No booking!
                        {
                            // The re-fetch found no current booking, so the known booking is
                            // looked up by Guid to see whether it still exists and whether it
                            // changed.
                            ResourceBookingRecordDTO currentBooking2 = await GetBookingAsync(currentBooking.BookingGuid);
                            if (currentBooking2 != null)
                            {
                                // Uses the same unchanged test as above; an unchanged booking
                                // keeps the earlier object.
                                if (currentBooking2.Start == currentBooking.Start && currentBooking2.End == currentBooking.End && currentBooking2.UserId == currentBooking.UserId && (currentBooking2.MisuseInfo == null || currentBooking.MisuseInfo == null || (currentBooking2.MisuseInfo.EarlyArrivalMinutes == currentBooking.MisuseInfo.EarlyArrivalMinutes && currentBooking2.MisuseInfo.LateArrivalMinutes == currentBooking.MisuseInfo.LateArrivalMinutes && currentBooking2.MisuseInfo.MaximumOverrunMinutes == currentBooking.MisuseInfo.MaximumOverrunMinutes && currentBooking2.MisuseInfo.IsForceLogout == currentBooking.MisuseInfo.IsForceLogout))) //Do nothing
                                {
                                }
                                else
                                {
                                    currentBooking = currentBooking2;
                                }
                            }
                            else
                            {
                                // The booking no longer exists, so this run continues as if there
                                // were no current booking.
                                currentBooking = null;
                            }

                            if (currentBooking != null)
                            {
                                // Applies the same early-arrival and overrun window tests as above
                                // to the booking itself.
                                DateTime dtCheck = _lastRun;
                                bool isBeforeEarlyArrival = currentBooking.Start > dtCheck
                                    && currentBooking.MisuseInfo != null
                                    && currentBooking.MisuseInfo.EarlyArrivalMinutes.HasValue
                                    && currentBooking.Start.AddMinutes(currentBooking.MisuseInfo.EarlyArrivalMinutes.Value * -1) > dtCheck;
                                bool isAfterMaximumOverrun = currentBooking.End < dtCheck
                                    && currentBooking.MisuseInfo != null
                                    && currentBooking.MisuseInfo.MaximumOverrunMinutes.HasValue
                                    && currentBooking.MisuseInfo.IsForceLogout
                                    && currentBooking.End.AddMinutes(currentBooking.MisuseInfo.MaximumOverrunMinutes.Value) < dtCheck;
                                // Outside its window the booking is dropped or turned into an
                                // authentication request. Local admins, unless included by
                                // configuration, and LDAP provider admins are exempt and keep the
                                // booking.
                                if (isBeforeEarlyArrival || isAfterMaximumOverrun)
                                {
                                    if (!_isUserInAdminGroup || _configAgentIncludeLocalAdmins)
                                    {
                                        if (!_isProviderAdminFromLDAP)
                                        {
                                            // When a booking is required for a used session,
                                            // non-provider-admins are sent to authentication;
                                            // provider admins lose the booking and the run
                                            // continues without one.
                                            if (_configAgentRequireBookingIfUsed && WindowsSessionInfo.IsUsed())
                                            {
                                                if (!_isProviderAdmin)
                                                {
                                                    throw new AuthenticateException(new Guid(_configClientId));
                                                }
                                                currentBooking = null;
                                            }
                                            else
                                            {
                                                // Otherwise the tray text reports no booking. The
                                                // booking is kept unless logins are enforced and it
                                                // forces logout, in which case the same split
                                                // between provider admins and others applies.
                                                Utilities.RunOnMainForm(() => _trayIcon.Text = _NOBOOKINGMSG);
                                                if (_configAgentEnforceLogins)
                                                {
                                                    if (currentBooking.MisuseInfo != null && currentBooking.MisuseInfo.IsForceLogout)
                                                    {
                                                        if (!_isProviderAdmin)
                                                        {
                                                            throw new AuthenticateException(new Guid(_configClientId));
                                                        }
                                                        currentBooking = null;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (currentBooking != null)
            {
                // Switching to a booking with a different Guid and a different user ends the
                // previous session first. This is skipped only when someone is signed in who was
                // not the previous booking's user.
                if (_currentResourceBookingRecord != null && _currentResourceBookingRecord.BookingGuid != currentBooking.BookingGuid && _currentResourceBookingRecord.UserId != currentBooking.UserId)
                {
                    bool removeOIEventLogEntry = true;
                    if (_currentAuthUser != null)
                    {
                        if (_currentResourceBookingRecord.UserId != _currentAuthUser.Id)
                        {
                            removeOIEventLogEntry = false;
                        }
                    }
                    if (removeOIEventLogEntry)
                    {
                        await HandleEndSessionAsync(false, true);
                    }
                }

                // Stored before the user check so HandleNextBookingAsync, the clone below and the
                // exceptions all see the booking found in this run.
                _currentResourceBookingRecord = currentBooking;
                // The signed-in user owns or operates the booking: green icon, booking tooltip, a
                // one-time success balloon and a booking log entry on every run.
                if (_currentAuthUser != null && IsMatchingUserOrOperator(currentBooking, _currentAuthUser.Id))
                {
                    Utilities.RunOnMainForm(() => _trayIcon.Icon = Properties.Resources.IconGreen);
                    Utilities.RunOnMainForm(() => _trayIcon.Text = Utilities.GetTextShortBooking(_currentAuthUser.FirstName, _currentAuthUser.LastName, _currentAuthUser.Email, currentBooking.Start, currentBooking.End));
                    if (!_successNotificationShown)
                    {
                        Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Success", "Authentication was successful.", ToolTipIcon.Info);
                        _successNotificationShown = true;
                    }
                    await AddBookingLogAsync(currentBooking);
                }
                else
                {
                    // The booking belongs to someone else. Local admins, unless included, and LDAP
                    // provider admins skip this whole block.
                    if ((!_isUserInAdminGroup || _configAgentIncludeLocalAdmins) && !_isProviderAdminFromLDAP) //Admins can be nonetheless provider admins
                    {
                        if (_configAgentEnforceLogins)
                        {
                            // A signed-in provider admin is only warned, once; anyone else gets a
                            // try at the next booking.
                            if (_currentAuthUser != null && _isProviderAdmin)
                            {
                                if (!_configAgentStealthMode && !_wrongUserNotificationShown)
                                {
                                    Utilities.ShowNotification(_trayIcon, 21000, "Warning", _WRONGUSER,
                                        ToolTipIcon.Warning);
                                    _wrongUserNotificationShown = true;
                                }
                            }
                            else
                            {
                                // Copied because HandleNextBookingAsync may overwrite
                                // _currentResourceBookingRecord with the next booking; the copy is
                                // put back when no valid next booking exists.
                                ResourceBookingRecordDTO currentResourceBookingRecordBackup = _currentResourceBookingRecord.GetClone();

                                HandleNextBookingResult handleNextBookingResult = await HandleNextBookingAsync();
                                // LeaveTimerElapsed means HandleNextBookingAsync already finished
                                // the handling and cleared _lastExceptionInterval, so this run
                                // stops here.
                                if (handleNextBookingResult.LeaveTimerElapsed)
                                {
                                    return;
                                }

                                if (handleNextBookingResult.NextValidBookingExists)
                                {
                                    await AddBookingLogAsync(_currentResourceBookingRecord);
                                }
                                else
                                {
                                    _currentResourceBookingRecord = currentResourceBookingRecordBackup;
                                    // _enforceAuthenticationWrongBooking works once: when set,
                                    // this wrong-user case asks for authentication on the booking
                                    // instead of logging off, and the flag is cleared.
                                    if (!_enforceAuthenticationWrongBooking)
                                    {
                                        throw new LogOffException(_WRONGUSER);
                                    }
                                    else
                                    {
                                        _enforceAuthenticationWrongBooking = false;
                                        throw new AuthenticateException(_currentResourceBookingRecord);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without enforced logins a signed-in wrong user gets one warning, and
                            // the run then tries the next booking.
                            if (_currentAuthUser != null && !_configAgentStealthMode && !_wrongUserNotificationShown)
                            {
                                Utilities.ShowNotification(_trayIcon, 21000, "Warning", _WRONGUSER, ToolTipIcon.Warning);
                                _wrongUserNotificationShown = true;
                            }

                            ResourceBookingRecordDTO currentResourceBookingRecordBackup = _currentResourceBookingRecord.GetClone();

                            HandleNextBookingResult handleNextBookingResult = await HandleNextBookingAsync();
                            if (handleNextBookingResult.LeaveTimerElapsed)
                            {
                                return;
                            }

                            if (handleNextBookingResult.NextValidBookingExists)
                            {
                                await AddBookingLogAsync(_currentResourceBookingRecord);
                            }
                            else
                            {
                                _currentResourceBookingRecord = currentResourceBookingRecordBackup;
                                // In a used session a wrong booking that is still running triggers
                                // authentication for it. An ended one triggers resource-level
                                // authentication only for non-provider-admins when a booking is
                                // required. An unused session just continues.
                                if (WindowsSessionInfo.IsUsed()) //Wrong booking => new authentication (request)
                                {
                                    if (_currentResourceBookingRecord.End > DateTime.Now) //Current booking?
                                    {
                                        throw new AuthenticateException(_currentResourceBookingRecord);
                                    }
                                    else
                                    {
                                        if (!_isProviderAdmin && _configAgentRequireBookingIfUsed)
                                        {
                                            throw new AuthenticateException(new Guid(_configClientId));
                                        }
                                    }
                                }
                            }
                            // This non-enforced branch returns here, skipping the provider-admin
                            // prompt and the exempt-admin notification stages.
                            _lastExceptionInterval = null;
                            return;
                        }
                    }
                }
            }
            else //No current booking exists
            {
                // The previous booking is gone, so its session is ended once before the record is
                // cleared.
                if (_currentResourceBookingRecord != null)
                {
                    await HandleEndSessionAsync(false, true);
                }
                _currentResourceBookingRecord = null;

                // Provider admins skip the next-booking lookup and are handled by the prompt stage
                // below.
                if (!_isProviderAdmin)
                {
                    HandleNextBookingResult handleNextBookingResult = await HandleNextBookingAsync();
                    if (handleNextBookingResult.LeaveTimerElapsed)
                    {
                        return;
                    }

                    if (handleNextBookingResult.NextValidBookingExists)
                    {
                        // HandleNextBookingAsync has already stored the next booking in
                        // _currentResourceBookingRecord, so that is what gets logged.
                        await AddBookingLogAsync(_currentResourceBookingRecord);
                    }
                    else if (!_isUserInAdminGroup || _configAgentIncludeLocalAdmins)
                    {
                        if (!_isProviderAdminFromLDAP)
                        {
                            if (_configAgentEnforceLogins)
                            {
                                Guid resourceGuid = new Guid(_configClientId);
                                // Same log-off as in the initial check: no usable booking under
                                // enforced logins.
                                throw new LogOffException(_NOBOOKINGMSG, new AuthenticateException(resourceGuid));
                            }
                            else
                            {
                                if (!_configAgentStealthMode)
                                {
                                    Utilities.ShowNotification(_trayIcon, 14000, "Warning", _NOBOOKINGMSG,
                                        ToolTipIcon.Warning, "");
                                }
                                // Without enforced logins the user is warned unless in stealth
                                // mode, and a used session still needs a booking when configured.
                                if (_configAgentRequireBookingIfUsed && WindowsSessionInfo.IsUsed())
                                {
                                    if (!_isProviderAdmin)
                                    {
                                        throw new AuthenticateException(new Guid(_configClientId));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Runs only when no booking record remains and a booking is required for a used
            // session. Non-provider-admins are sent to authentication; provider admins get the
            // timed prompt.
            if (!_isUserInAdminGroup || _configAgentIncludeLocalAdmins)
            {
                if (!_isProviderAdminFromLDAP)
                {
                    if (_currentResourceBookingRecord == null && _configAgentRequireBookingIfUsed && WindowsSessionInfo.IsUsed())
                    {
                        if (!_isProviderAdmin)
                        {
                            throw new AuthenticateException(new Guid(_configClientId));
                        }
                        else
                        {
                            #region provider admin prompt
                            // The first pass only starts the clock. After
                            // _CHECKPROVIDERADMINNOBOOKINGMINUTES the prompt appears once, and
                            // after a No answer it appears again only once
                            // _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES have passed since the
                            // last prompt.
                            if (_lastCheckProviderAdminNoBooking == DateTime.MinValue)
                            {
                                _lastCheckProviderAdminNoBooking = DateTime.Now;
                                _defaultLogger.Trace($"Check 'force authentication' for provider admin: Init");
                            }
                            else
                            {
                                TimeSpan checkProviderAdminTimeSpan = DateTime.Now - _lastCheckProviderAdminNoBooking;
                                if (checkProviderAdminTimeSpan.TotalMinutes >= _CHECKPROVIDERADMINNOBOOKINGMINUTES)
                                {
                                    if (!_providerAdminNotificationDisplayed || checkProviderAdminTimeSpan.TotalMinutes >= _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES)
                                    {
                                        _defaultLogger.Trace($"Check 'force authentication' for provider admin: Prompt");
                                        // The clock restarts before the blocking prompt, so the
                                        // wait until the next prompt counts from when this one was
                                        // shown.
                                        _lastCheckProviderAdminNoBooking = DateTime.Now;
                                        if (Utilities.ShowPromptYesNo("Current user is provider admin.\n\nDo you want to force authentication and new booking?", "No Booking", DialogResult.No, _ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES) == DialogResult.Yes)
                                        {
                                            _defaultLogger.Trace($"Check 'force authentication' for provider admin: Reset Agent (new booking)");
                                            // Yes resets the agent to take a new booking and ends
                                            // this run at once.
                                            HandleResetAgent(ResetReason.ByEndSession, false);
                                            return;
                                        }
                                        _defaultLogger.Trace($"Check 'force authentication' for provider admin: Skip prompts (but every {_ENFORCECHECKPROVIDERADMINNOBOOKINGMINUTES} minutes)");
                                        // After a No answer the prompt is only repeated on the
                                        // longer interval.
                                        _providerAdminNotificationDisplayed = true;
                                    }
                                }
                            }
                            #endregion provider admin prompt
                        }
                    }
                }
            }

            if (_currentResourceBookingRecord != null)
            {
                // && binds tighter than ||, so this is true for local admins not included by
                // configuration, or for any LDAP provider admin: exactly the users exempt above.
                // They are informed about someone else's booking instead of being logged off.
                if (!_configAgentIncludeLocalAdmins && _isUserInAdminGroup || _isProviderAdminFromLDAP)
                {
                    if (_currentAuthUser == null || _currentAuthUser.Id != _currentResourceBookingRecord.UserId)
                    {
                        ResourceBookingRecordDTO bookingLatestValid = Utilities.LatestValidBooking;
                        // Skipped when the record is the latest valid booking. Otherwise it runs
                        // once per booking Guid, stored before the lookup so a failing user lookup
                        // is not retried for that booking.
                        if (bookingLatestValid == null || bookingLatestValid.BookingGuid != _currentResourceBookingRecord.BookingGuid)
                        {
                            if (_currentResourceBookingRecord.BookingGuid != _lastBookingGuidNotificationShown)
                            {
                                _lastBookingGuidNotificationShown = _currentResourceBookingRecord.BookingGuid;

                                // Any failure in the user lookup or the notification is swallowed;
                                // only the balloon for this booking is lost.
                                try
                                {
                                    UserDTO userResult = await GetUserAsync(_currentResourceBookingRecord);
                                    if (userResult != null)
                                    {
                                        if (!_configAgentStealthMode)
                                        {
                                            string userFullName = Utilities.GetFullUserName(userResult.FirstName, userResult.LastName, userResult.Email);
                                            Utilities.ShowNotification(_trayIcon, 14000, "Booking", string.Format("There is booking for {0}{1}Start: {2}{1}End: {3}", userFullName, Environment.NewLine, _currentResourceBookingRecord.Start.ToString("dd.MM.yyyy HH:mm"), _currentResourceBookingRecord.End.ToString("dd.MM.yyyy HH:mm")),
                                                ToolTipIcon.Info, Utilities.GetTextShortBooking(userResult.FirstName, userResult.LastName, userResult.Email, _currentResourceBookingRecord.Start, _currentResourceBookingRecord.End));
                                        }
                                        else
                                        {
                                            // In stealth mode only the tooltip shows whose booking
                                            // it is.
                                            Utilities.RunOnMainForm(() => _trayIcon.Text = Utilities.GetTextShortBooking(userResult.FirstName, userResult.LastName, userResult.Email, _currentResourceBookingRecord.Start, _currentResourceBookingRecord.End));
                                        }
                                    }
                                }
                                catch
                                { }
                            }
                        }
                        // With logins enforced, or a booking required for a used session, and LDAP
                        // settings plus an LDAP email present, user authentication is started.
                        // Invoke runs the async lambda as an Action, so it returns at the lambda's
                        // first await without waiting for the authentication to finish.
                        if (_configAgentEnforceLogins || (_configAgentRequireBookingIfUsed && WindowsSessionInfo.IsUsed()))
                        {
                            if (_configLdapEnabled
                                && !string.IsNullOrEmpty(_configLdapSearchFilter)
                                && !string.IsNullOrEmpty(_configLdapEmailAttribute)
                                && _currentResourceBookingRecord.Organization != null
                                && !string.IsNullOrEmpty(_emailCurrentUserFromLDAP))
                            {
                                this.Invoke(new Action(async () => { await StartUserAuthenticationAsync(true, false); }));
                            }
                        }
                    }
                }
            }
            // Cleared when a run completes without an exception or an early return.
            _lastExceptionInterval = null;
        }

        /// <summary>
        /// Looks up the next booking and, if it lies within its early-arrival window or has no
        /// limit, stores it as the current record. NextValidBookingExists is set only when the
        /// signed-in user matches. LeaveTimerElapsed is set when the non-enforced wrong-user path
        /// has finished. Exempt admins get both false although the record is still replaced, and a
        /// booking that is too early leaves the record untouched.
        /// </summary>
        private async Task<HandleNextBookingResult> HandleNextBookingAsync()
        {
            HandleNextBookingResult HandleNextBookingResult = new HandleNextBookingResult { NextValidBookingExists = false, LeaveTimerElapsed = false };
            ResourceBookingRecordDTO nextBooking = await GetNextBookingAsync();
            if (nextBooking != null)
            {
                bool isNextBookingInFuture = false;
                if (nextBooking.MisuseInfo != null)
                {
                    if (nextBooking.MisuseInfo.EarlyArrivalMinutes.HasValue)
                    {
                        // Despite the name, true means the booking is close enough to accept.
                        // Example: 10 minutes before start with EarlyArrivalMinutes 15 gives 10 <=
                        // 15, so true; 20 minutes before gives false.
                        isNextBookingInFuture = (nextBooking.Start - System.DateTime.Now).TotalMinutes <= nextBooking.MisuseInfo.EarlyArrivalMinutes.Value;
                    }
                    else
                    {
                        isNextBookingInFuture = true;
                    }
                }
                else
                {
                    isNextBookingInFuture = true;
                }
                if (isNextBookingInFuture)
                {
                    this._currentResourceBookingRecord = nextBooking;

                    // Same success handling as for a current booking, but without the tooltip
                    // update and the booking log, which the caller writes.
                    if (_currentAuthUser != null && IsMatchingUserOrOperator(nextBooking, _currentAuthUser.Id))
                    {
                        Utilities.RunOnMainForm(() => _trayIcon.Icon = Properties.Resources.IconGreen);
                        if (!_successNotificationShown)
                        {
                            Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Success", "Authentication was successful.", ToolTipIcon.Info);
                            _successNotificationShown = true;
                        }
                        HandleNextBookingResult.NextValidBookingExists = true;
                    }
                    else
                    {
                        if (!_isUserInAdminGroup || _configAgentIncludeLocalAdmins)
                        {
                            if (!_isProviderAdminFromLDAP)
                            {
                                if (_configAgentEnforceLogins)
                                {
                                    // Uses the same one-shot _enforceAuthenticationWrongBooking
                                    // choice between log-off and authentication as the interval
                                    // path.
                                    if (!_enforceAuthenticationWrongBooking)
                                    {
                                        throw new LogOffException(_WRONGUSER);
                                    }
                                    else
                                    {
                                        _enforceAuthenticationWrongBooking = false;
                                        throw new AuthenticateException(_currentResourceBookingRecord);
                                    }
                                }
                                else
                                {
                                    if (_currentAuthUser != null && !_configAgentStealthMode &&
                                    !_wrongUserNotificationShown)
                                    {
                                        Utilities.ShowNotification(_trayIcon, 21000, "Warning",
                                            _WRONGUSER, ToolTipIcon.Warning);
                                        _wrongUserNotificationShown = true;
                                    }
                                    // In a used session the wrong next booking triggers
                                    // authentication for it. Otherwise resource-level
                                    // authentication is requested only for non-provider-admins
                                    // when a booking is required.
                                    if (WindowsSessionInfo.IsUsed())
                                    {
                                        throw new AuthenticateException(_currentResourceBookingRecord);
                                    }
                                    else
                                    {
                                        if (!_isProviderAdmin && _configAgentRequireBookingIfUsed)
                                        {
                                            Guid resourceGuid = new Guid(_configClientId);
                                            throw new AuthenticateException(resourceGuid);
                                        }
                                    }
                                    // Tells the caller to end its run, since this branch has
                                    // finished the handling itself.
                                    _lastExceptionInterval = null;
                                    HandleNextBookingResult.LeaveTimerElapsed = true;
                                    return HandleNextBookingResult;
                                }
                            }
                        }
                    }
                }
            }
            return HandleNextBookingResult;
        }

        /// <summary>
        /// Answers an authentication request. WaitAsync(0) lets only one login run at a time; a
        /// concurrent call returns true at once without doing anything. Returns false only when the
        /// user refuses to close the settings form.
        /// </summary>
        private async Task<bool> HandleLoginRtokenAsync(AuthenticateException authEx)
        {
            if (await _semaphoreIrisLoginAsync.WaitAsync(0)) //Handle main thread processing only once
            {
                // Signed-in user and provider-admin status are cleared up front, so a failed login
                // leaves nobody authenticated.
                _currentAuthUser = null;
                _isProviderAdmin = false;

                try
                {
                    _defaultLogger.Debug("Give possibility to add booking within next 5 minutes.");
                    if (_intervalTimer != null)
                    {
                        // The interval timer is stopped so no booking check runs while the login
                        // is in progress; it is restarted only after a successful login.
                        _intervalTimer.Stop();
                    }
                    string msg = "Please authenticate yourself in IRIS and make booking for current resource." + Environment.NewLine + @"If you are provider admin of this resource, you will be authorized automatically after sign-in.";
                    Utilities.ShowNotification(_trayIcon, 14000, "Authentication", msg, ToolTipIcon.Info,
                            "Please authenticate in IRIS and make booking for resource.");

                    if (!CloseOpenForms())
                    {
                        // Declining to close settings aborts the login; the finally block still
                        // releases the semaphore.
                        return false;
                    }
                    // The continuation runs on this captured scheduler, and the outer await waits
                    // for it, so the semaphore is released only after the login result has been
                    // handled.
                    TaskScheduler scheduler = MyTaskScheduler.Current;
                    bool postponeAllowed = IsPostponeAllowed();
                    await _irisAuthClient.LoginAsync(
                            authEx.ResourceGuid, _configAgentEnforceLogins,
                            _configAgentIncludeLocalAdmins, postponeAllowed
                        )
                        .ContinueWith(t =>
                        {
                            try
                            {
                                if (t.IsFaulted)
                                {
                                    // Rethrows the inner exception so HandleMainException receives
                                    // the login error itself rather than the AggregateException
                                    // wrapper.
                                    throw t.Exception.InnerException;
                                }
                                AuthLogDTO authResult = t.Result;
                                if (authResult != null)
                                {
                                    this._currentAuthUser = authResult.User;

                                    // Provider-admin status needs both the server's flag and
                                    // Utilities.IsProviderAdmin on the email. Every other result
                                    // must carry a booking, or it is treated as an unexpected
                                    // response.
                                    if (_currentAuthUser.IsProviderAdmin && Utilities.IsProviderAdmin(_currentAuthUser.Email))
                                    {
                                        this._isProviderAdmin = true;
                                        string providerMsg = "You are provider admin!";
                                        Utilities.ShowNotification(_trayIcon, 21000, "Success", providerMsg, ToolTipIcon.Info);
                                        Utilities.RunOnMainForm(() => _trayIcon.Icon = Properties.Resources.IconGreen);
                                    }
                                    else
                                    {
                                        if (authResult.Booking != null)
                                        {
                                            this._isProviderAdmin = false;
                                            this._currentResourceBookingRecord = authResult.Booking;
                                        }
                                        else
                                        {
                                            throw new ApplicationException(@"Unexpected response from IRIS (booking missing).");
                                        }
                                    }
                                    _lastRun = System.DateTime.Now;

                                    // The timer is created and its handler attached only once, so
                                    // later logins just restart it without adding duplicate
                                    // subscriptions.
                                    if (_intervalTimer == null)
                                    {
                                        _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                        _intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIntervalTimer_Elapsed);
                                    }
                                    _intervalTimer.Start();
                                }
                                else
                                {
                                    throw new ApplicationException(@"Unexpected response from IRIS (result missing).");
                                }
                            }
                            catch (Exception ex2)
                            {
                                // Login errors, including the two unexpected-response cases, go to
                                // the same main handler as errors from the outer block.
                                this.HandleMainException(ex2);
                            }
                            finally
                            {
                                // Runs after success or failure; whether a postponement is pending
                                // is passed on to the login form.
                                MyIrisLoginFormController.Current.MinimizeLoginForm(_postponeProcessingIntervalUntil.HasValue);
                            }
                        }, scheduler);
                }
                catch (Exception ex)
                {
                    HandleMainException(ex);
                }
                finally
                {
                    _semaphoreIrisLoginAsync.Release();
                }
            }
            return true;
        }

        /// <summary>
        /// The settings view form is hidden without asking. The settings form asks first, and
        /// declining returns false so the caller aborts the login.
        /// </summary>
        private bool CloseOpenForms()
        {
            #region hide application settings form ore it prevents login from displaying
            if (_showAppSettingsForm != null && _showAppSettingsForm.Visible)
            {
                Utilities.HideForm(_showAppSettingsForm);
            }

            if (_appSettingsForm != null && _appSettingsForm.Visible)
            {
                if (MessageBox.Show("Application settings are open and need to be closed before authentication process can continue." + Environment.NewLine + "Do you want close the settings form?",
                    "Close Settings", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Utilities.HideForm(_appSettingsForm);
                }
                else
                {
                    return false;
                }
            }
            #endregion
            return true;
        }
        #endregion
    }
}
