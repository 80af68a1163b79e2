/*
 * Handles the booking side of the tray agent and the tray menu actions. Booking lists from the API
 * client are narrowed to the bookings that apply right now, and the chosen booking is logged
 * (throttled), reported to the watchdog service and handed to configured start and end
 * executables. The agent also decides whether to send an expiry email. The booking methods share
 * `_lastAddBookingLog` and `BLL.Utilities.LatestValidBooking`, which record the last logged
 * booking across calls. The settings, wizard and show-settings forms are created lazily, reused,
 * and hidden rather than disposed, so the static close methods can reach them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IrisUserAgent
{
    public partial class SysTrayApp : System.Windows.Forms.Form
    {
        #region Methods
        /// <summary>
        /// Narrows fetched bookings to the ones that apply at `now`, ordered by start. Example at
        /// 10:00: A (user 1, 10:00-11:00), B (user 2, 10:10-10:30) and C (user 1, 10:50-12:00) all
        /// end after 10:05. C starts more than 15 minutes ahead, so it drops out and leaves [A, B].
        /// B starts before A ends, so both conflict. If the signed-in user is user 2, only [B] is
        /// returned.
        /// </summary>
        private IEnumerable<Entities.ResourceBookingRecordDTO> GetValidBookings(IEnumerable<Entities.ResourceBookingRecordDTO> bookings, DateTime now)
        {
            // `Count()` enumerates the sequence, so each check may re-run a deferred query; the
            // `ToList()` calls after each filter keep later counts cheap.
            if (bookings.Count() == 0)
                return bookings;

            // Bookings that end within the next five minutes count as finished and are dropped.
            bookings = bookings.Where(p => p.End > now.AddMinutes(5)).ToList();
            if (bookings.Count() == 0)
                return bookings;

            // `&&` binds tighter than `||`, so a booking passes if its own early-arrival window
            // has opened or if it starts within 15 minutes. The wider of the two windows wins; an
            // early-arrival value of 5 still admits a booking starting in 10 minutes.
            bookings = bookings.Where(p => p.MisuseInfo is not null && p.MisuseInfo.EarlyArrivalMinutes.HasValue && (p.Start.AddMinutes(p.MisuseInfo.EarlyArrivalMinutes.Value * -1) <= now) || p.Start.AddMinutes(-15) <= now).OrderBy(p => p.Start).ToList();
            // Zero or one remaining booking needs no conflict resolution.
            if (bookings.Count() < 2)
                return bookings;

            var earliestBooking = bookings.First();
            // Only bookings that start before the earliest one ends count as conflicting; later,
            // non-overlapping bookings are discarded from the result.
            var otherConflictingBookings = bookings.Where(p => p.Id != earliestBooking.Id && p.Start < earliestBooking.End).OrderBy(p => p.Start);
            if (!otherConflictingBookings.Any())
            {
                return new List<Entities.ResourceBookingRecordDTO>{ earliestBooking };
            }

            List<Entities.ResourceBookingRecordDTO> bookingsConflicting = otherConflictingBookings.ToList();
            bookingsConflicting.Insert(0, earliestBooking);

            // Keeps each user's earliest booking. GroupBy yields groups in order of first
            // appearance, and the input is sorted by start, so the list stays ordered by start.
            // The list is never empty here, so the `Any()` check always replaces it.
            var otherConflictingBookingsDistinctUser = bookingsConflicting.GroupBy(x => x.UserId).Select(g => g.OrderBy(x => x.Start).First()).ToList();
            if(otherConflictingBookingsDistinctUser.Any())
                bookingsConflicting = otherConflictingBookingsDistinctUser;

            // This was made, because e.g. if excusive session booking with other user exists as well.
            if (_currentAuthUser is not null && bookingsConflicting.Count(x => x.UserId == _currentAuthUser.Id) == 1)
            {
                // After grouping, each user appears at most once, so a count of 1 just means the
                // signed-in user is among the conflicts, and only that user's booking is returned.
                return bookingsConflicting.Where(x => x.UserId == _currentAuthUser.Id).ToList();
            }

            return bookingsConflicting;
        }

        /// <summary>
        /// Returns the booking the agent should treat as next, or null. Selection among the
        /// filtered candidates is delegated to `SelectBookingRecordAsync`, and the result is then
        /// checked against a one-hour horizon.
        /// </summary>
        private async Task<Entities.ResourceBookingRecordDTO> GetNextBookingAsync()
        {            
            _defaultLogger.Trace("BEGIN GetNextBooking()");

            // One timestamp is captured so that the filter inside the delegate and the one-hour
            // check below judge against the same instant.
            DateTime now = DateTime.Now;
            // The delegate fetches and filters on each invocation, so whatever
            // `SelectBookingRecordAsync` does with it always receives bookings filtered against
            // this method's `now`.
            var bookingRecord = await BLL.Utilities.SelectBookingRecordAsync(_irisApiClient, async () =>
            {
                var bookings = await _irisApiClient.GetNextBookingsAsync();
                return GetValidBookings(bookings, now);
            });

            if (bookingRecord is not null)
            {
                // A booking more than an hour away is kept only if its early-arrival window is
                // already open. Example: start 12:00, now 10:30, 120 early-arrival minutes gives
                // 10:00 ≤ 10:30, so it is kept; without misuse info it becomes null.
                if (bookingRecord.Start.AddHours(-1d) > now)
                {
                    if (bookingRecord.MisuseInfo is not null && bookingRecord.MisuseInfo.EarlyArrivalMinutes.HasValue)
                    {
                        if (bookingRecord.Start.AddMinutes(-bookingRecord.MisuseInfo.EarlyArrivalMinutes.Value) > now)
                        {
                            bookingRecord = null;
                        }
                    }
                    else
                    {
                        bookingRecord = null;
                    }
                }
            }

            if (_defaultLogger.IsDebugEnabled)
            {
                _defaultLogger.Debug("RETURN Booking Record");
                StringBuilder debugLogString = new StringBuilder();

                if (bookingRecord is not null)
                {
                    string dateRangeString = string.Format("S: {0}, E: {1}",
                        bookingRecord.Start.ToString("dd.MM.yyyy HH:mm"),
                        bookingRecord.End.ToString("dd.MM.yyyy HH:mm"));
                    debugLogString.AppendLine(string.Format("Next Booking Record: {0}", dateRangeString));
                }
                else
                {
                    debugLogString.AppendLine(string.Format("Next Booking Record: {0}", "<NULL>"));
                }

                _defaultLogger.Debug(debugLogString.ToString());
            }
            _defaultLogger.Trace("END GetNextBooking()");

            return bookingRecord;
        }

        /// <summary>
        /// Fetches one booking by id and, at debug level, logs its start and end or `&lt;NULL&gt;`.
        /// </summary>
        private async Task<Entities.ResourceBookingRecordDTO> GetBookingAsync(Guid id)
        {
            _defaultLogger.Trace("BEGIN GetBooking(Guid id)");

            var bookingRecord = await _irisApiClient.GetBookingAsync(id);

            if (_defaultLogger.IsDebugEnabled)
            {
                _defaultLogger.Debug("RETURN Booking Record");
                StringBuilder debugLogString = new StringBuilder();

                if (bookingRecord is not null)
                {
                    string dateRangeString = string.Format("S: {0}, E: {1}",
                        bookingRecord.Start.ToString("dd.MM.yyyy HH:mm"),
                        bookingRecord.End.ToString("dd.MM.yyyy HH:mm"));
                    debugLogString.AppendLine(string.Format("Booking Record: {0}", dateRangeString));
                }
                else
                {
                    debugLogString.AppendLine(string.Format("Booking Record: {0}", "<NULL>"));
                }

                _defaultLogger.Debug(debugLogString.ToString());
            }
            _defaultLogger.Trace("END GetBooking(Guid id)");

            return bookingRecord;
        }

        /// <summary>
        /// Records that a booking is in use and runs the configured start executable once per
        /// booking. A null booking does nothing. The log insert is throttled, but the launch check
        /// runs on every call.
        /// </summary>
        private async Task AddBookingLogAsync(Entities.ResourceBookingRecordDTO booking)
        {
            _defaultLogger.Trace("BEGIN AddBookingLog(Entities.ResourceBookingRecordDTO booking)");

            if (booking is not null)
            {
                bool doAddBookingLog = false;

                // `DateTime.MinValue` marks that nothing has been logged yet, so the first call
                // always logs. After that, a log is written only once
                // `_ADDBOOKINGLOGINTERVALSECONDS` have passed.
                if (_lastAddBookingLog == DateTime.MinValue)
                {
                    doAddBookingLog = true;
                }
                else if ((DateTime.Now - _lastAddBookingLog).TotalSeconds >= _ADDBOOKINGLOGINTERVALSECONDS)
                {
                    doAddBookingLog = true;
                }

                if (doAddBookingLog)
                {
                    // If this insert throws, the exception leaves the method before
                    // `_lastAddBookingLog` is updated, so the next call tries again without
                    // waiting for the interval.
                    await _irisApiClient.InsertLogAsync(booking);

                    if (_configAgentTriggerEndSession)
                    {
                        _defaultLogger.Trace("Trying to inform watchdog service about BookingLog");
                        try
                        {
                            // Reports the booking together with this process's session id and the
                            // current Windows user and domain. A cancelled task is ignored
                            // silently; any other failure is only logged, so logging continues.
                            await IrisUserAgentInterop.IrisWatchdogService.Client.SendSessionBookingLogAync(
                                new IrisUserAgentInterop.Entities.SessionBookingLog()
                                {
                                    BookingGuid = booking.BookingGuid,
                                    SessionId =  System.Diagnostics.Process.GetCurrentProcess().SessionId,
                                    User = Environment.UserName,
                                    Domain = Environment.UserDomainName
                                });
                        }
                        catch (System.Threading.Tasks.TaskCanceledException)
                        { }
                        catch (Exception ex)
                        {
                            _defaultLogger.Warn("There was an exception when trying to inform watchdog service about BookingLog.");
                            _defaultLogger.Error(ex);
                        }
                    }

                    // The interval is measured from when the insert and notification finished, not
                    // from when they started.
                    _lastAddBookingLog = DateTime.Now;
                }
                else
                {
                    _defaultLogger.Trace(string.Format("AddBookingLog cancelled, because it is in time limit of {0} seconds.", _ADDBOOKINGLOGINTERVALSECONDS.ToString()));
                }

                if (!string.IsNullOrEmpty(_iniBookingStartPath))
                {
                    // The start executable runs only when the booking differs from the last one
                    // passed here, so repeated calls for the same booking launch it once.
                    if(BLL.Utilities.LatestValidBooking == null || (BLL.Utilities.LatestValidBooking.BookingGuid != booking.BookingGuid))
                    {
                        try
                        {
                            // When the arguments contain the quoted `{{booking.json}}`
                            // placeholder, the booking is handed to the executable. The user is
                            // loaded first, and the security key is blanked on the booking's user
                            // object itself, which changes it for every other holder of that
                            // object.
                            if (!string.IsNullOrEmpty(_iniBookingStartArgs) && _iniBookingStartArgs.Contains("\"{{booking.json}}\""))
                            {
                                if (booking.User == null)
                                {
                                    await GetUserAsync(booking);
                                }
                                if (booking.User != null && booking.User.SecurityKey != Guid.Empty)
                                {
                                    // To leave empty, because is confidential
                                    booking.User.SecurityKey = Guid.Empty;                                            
                                }
                            }

                            string error = string.Empty;
                            // `TryLaunch` reports failure through its return value and `error`;
                            // exceptions are caught below. Neither path stops the method, and
                            // `LatestValidBooking` is still set, so a failed launch is not retried
                            // for the same booking.
                            if (BLL.Utilities.TryLaunch(_iniBookingStartPath, _iniBookingStartArgs, _iniBookingStartWorkingDir, _iniBookingStartHideWindow, out error, booking))
                            {
                                _defaultLogger.Debug("Executable " + _iniBookingStartPath + " triggered successfully.");
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(error))
                                    _defaultLogger.Error("Failure executing " + _iniBookingStartPath + ": " + error);
                                else
                                    _defaultLogger.Error("Failure executing " + _iniBookingStartPath + ": No error returned.");
                            }
                        }
                        catch (Exception ex)
                        {
                            _defaultLogger.Error("Failure executing " + _iniBookingStartPath + ": " + ex.Message + ".");
                        }
                    }
                }

                // Updated whenever the booking is non-null, whether or not this call logged or
                // launched anything.
                BLL.Utilities.LatestValidBooking = booking;
            }

            _defaultLogger.Trace("END AddBookingLog(Entities.ResourceBookingRecordDTO booking)");
        }

        /// <summary>
        /// Ends the session through the API, then runs the configured end executable on every call,
        /// with no once-per-booking check. If the API call throws, the executable is not run.
        /// </summary>
        private async Task EndBookingSessionAsync(Entities.ResourceBookingRecordDTO booking, bool byAgent = false)
        {
            _defaultLogger.Trace("BEGIN EndBookingSession(Entities.ResourceBookingRecordDTO booking)");

            await _irisApiClient.EndBookingSessionAsync(booking, byAgent);

            if (!string.IsNullOrEmpty(_iniBookingEndPath))
            {
                try
                {
                    // Same placeholder handling as in the start path: the user is loaded and its
                    // security key is cleared on the booking object before it is passed on.
                    if (!string.IsNullOrEmpty(_iniBookingEndArgs) && _iniBookingEndArgs.Contains("\"{{booking.json}}\""))
                    {
                        if (booking.User == null)
                        {
                            await GetUserAsync(booking);
                        }
                        if (booking.User != null && booking.User.SecurityKey != Guid.Empty)
                        {
                            // To leave empty, because is confidential
                            booking.User.SecurityKey = Guid.Empty;
                        }
                    }

                    string error = string.Empty;
                    if (BLL.Utilities.TryLaunch(_iniBookingEndPath, _iniBookingEndArgs, _iniBookingEndWorkingDir, _iniBookingEndHideWindow, out error, booking))
                    {
                        _defaultLogger.Debug("Executable " + _iniBookingEndPath + " triggered successfully.");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(error))
                            _defaultLogger.Error("Failure executing " + _iniBookingEndPath + ": " + error);
                        else
                            _defaultLogger.Error("Failure executing " + _iniBookingEndPath + ": No error returned.");
                    }
                }
                catch (Exception ex)
                {
                    _defaultLogger.Error("Failure executing " + _iniBookingEndPath + ": " + ex.Message + ".");
                }
            }

            _defaultLogger.Trace("END EndBookingSession(Entities.ResourceBookingRecordDTO booking)");
        }

        /// <summary>
        /// Returns true when the email was sent successfully, when sending is disabled, or when it
        /// is suppressed because the next booking follows for a matching user. It returns false for
        /// a null booking while sending is enabled.
        /// </summary>
        private async Task<bool> SendEmailExpiredAsync(Entities.ResourceBookingRecordDTO booking)
        {
            bool returnValue = false;

            _defaultLogger.Trace("BEGIN SendEmailExpired(Entities.ResourceBookingRecordDTO booking)");

            if (_configAgentSendEmailExpired)
            {
                if (booking is not null)
                {
                    bool doSend = true;
                    // Each call fetches the next booking again, so the decision reflects the
                    // current server state.
                    Entities.ResourceBookingRecordDTO nextBoooking = await GetNextBookingAsync();
                    if(nextBoooking is not null)
                    {
                        if(IsMatchingUserOrOperator(nextBoooking, booking))
                        {
                            // If next booking is less than 15 minutes away. 15 minutes are used, because early arrival makes no sense in case of exclusive/sequential use.
                            if (nextBoooking.MisuseInfo is not null)
                            {
                                // If misuse info exists but has no early-arrival value, the email
                                // is sent; the 15-minute fallback only applies when there is no
                                // misuse info at all.
                                if (nextBoooking.MisuseInfo.EarlyArrivalMinutes.HasValue)
                                {
                                    // A next booking that already started gives negative minutes,
                                    // which also suppresses the email. Example: start in 10
                                    // minutes with no misuse info gives 10 ≤ 15, so no email is
                                    // sent.
                                    if((nextBoooking.Start - DateTime.Now).TotalMinutes <= nextBoooking.MisuseInfo.EarlyArrivalMinutes.Value)
                                        doSend = false;
                                }
                            }
                            else if ((nextBoooking.Start - DateTime.Now).TotalMinutes <= 15)
                            {
                                doSend = false;
                            }
                        }                        
                    }

                    if (doSend)
                        returnValue = await _irisApiClient.SendEmailExpiredAsync(booking);
                    else
                    {
                        // A suppressed email counts as handled, so callers see success.
                        returnValue = true;
                        _defaultLogger.Debug("Email about expiry has not been sent, because next booking is for same user.");
                    }
                }
            }
            else
            {
                returnValue = true;
                _defaultLogger.Debug("Agent setting 'Send Email Expired' is disabled, and therefore no email is sent about expiry.");
            }

            _defaultLogger.Trace("END SendEmailExpired(Entities.ResourceBookingRecordDTO booking)");

            return returnValue;
        }

        /// <summary>
        /// Reuses the user already attached to the booking only if its id matches `UserId`.
        /// Otherwise it fetches the user and stores the result back on the booking, which may be
        /// null.
        /// </summary>
        private async Task<Entities.UserDTO> GetUserAsync(Entities.ResourceBookingRecordDTO booking)
        {
            Entities.UserDTO user = booking.User;
            if (user is null || user.Id != booking.UserId)
            {
                user = await GetUserAsync(booking.UserId);
                booking.User = user;
            }

            return user;
        }

        private async Task<Entities.UserDTO> GetUserAsync(int userId)
        {
            _defaultLogger.Trace("BEGIN GetUser(int userId)");

            var user = await _irisApiClient.GetUserAsync(userId);

            _defaultLogger.Trace("END GetUser(int userId)");

            return user;
        }

        /// <summary>
        /// As an `async void` event handler, any exception from `OpenSettingsAsync` is not caught
        /// here.
        /// </summary>
        private async void OnSettingsMenuClicked(object sender, EventArgs e)
        {
            await OpenSettingsAsync();
        }

        /// <summary>
        /// Must run on the UI thread; `OpenSettingsAsync` ensures this.
        /// </summary>
        private async Task OpenSettingsInternalAsync(Entities.DownloadSettings downloadSettings = null)
        {
            // The form is created and subscribed once. Because the subscription sits inside the
            // null check, the change handler is never attached twice.
            if (_appSettingsForm is null)
            {
                _appSettingsForm = new Forms.AppSettingsForm(_intervalTimer);
                _appSettingsForm.AppSettingsChanged += _appSettingsForm_AppSettingsChanged;
            }

            // Access is checked on every open; if it is refused, the form is hidden.
            if (_appSettingsForm.AccessAllowed(_configAgentUnlockPassword, _configClientSecret))
            {
                // The update check runs only when the caller passed no download settings and a
                // download URL and API client exist. Its requests go through the client's proxy.
                if (downloadSettings is null && !string.IsNullOrEmpty(_downloadRootUrl) && _irisApiClient is not null)
                {
                    string appVersionRemote = await BLL.Utilities.CheckVersionUpdateAsync(_downloadRootUrl, _irisApiClient.WebProxy);

                    // An empty remote version means no update information, so `downloadSettings`
                    // stays null when passed to the form.
                    if (!string.IsNullOrEmpty(appVersionRemote))
                    {
                        string releaseNotes = await BLL.Utilities.GetReleaseNotesAsync(_downloadRootUrl, _irisApiClient.WebProxy);

                        downloadSettings = new Entities.DownloadSettings();
                        downloadSettings.AppVersionRemote = appVersionRemote;
                        downloadSettings.DownloadRootUrl = _downloadRootUrl;
                        downloadSettings.WebProxy = _irisApiClient.WebProxy;
                        downloadSettings.ReleaseNotes = releaseNotes;
                    }
                }

                // The form reloads settings on each open, so it shows the current configuration.
                _appSettingsForm.ReadAppSettings(downloadSettings, _iniIrisApiUrlExcludedDomains);
                _appSettingsForm.Show();
            }
            else
            {
                _appSettingsForm.Hide();
            }
        }

        /// <summary>
        /// Marshals the settings opening onto the UI dispatcher when called from another thread.
        /// </summary>
        private async Task OpenSettingsAsync(Entities.DownloadSettings downloadSettings = null)
        {
            System.Windows.Threading.Dispatcher dispatcher = MyUIDispatcher.Current;
            if (dispatcher.CheckAccess())
            {
                await OpenSettingsInternalAsync(downloadSettings);
            }
            else
            {
                // The async lambda becomes an `async void` delegate, so `Invoke` returns at its
                // first `await`. This method can therefore complete before the form is shown, and
                // later exceptions do not reach the caller.
                dispatcher.Invoke((Delegate)new Action(async delegate // the cast binds the overload that Mono has too (it lacks Invoke(Action))
                {
                    await OpenSettingsInternalAsync(downloadSettings);
                }));
            }
        }

        /// <summary>
        /// Hides the static form instance, leaving it for reuse by the next open.
        /// </summary>
        internal static void CloseSettings()
        {
            if(_appSettingsForm is not null)
                _appSettingsForm.Hide();
        }

        /// <summary>
        /// Lazily creates the wizard form and shows it only if its own access check passes.
        /// </summary>
        private void OpenSettingsWizInternal()
        {
            if (_appSettingsWizForm is null)
            {
                _appSettingsWizForm = new Forms.AppSettingsWizardForm();
            }

            if (_appSettingsWizForm.AccessAllowed())
            {
                _appSettingsWizForm.Show();
            }
            else
            {
                _appSettingsWizForm.Hide();
            }
        }

        private void OpenSettingsWiz()
        {
            System.Windows.Threading.Dispatcher dispatcher = MyUIDispatcher.Current;
            if (dispatcher.CheckAccess())
            {
                OpenSettingsWizInternal();
            }
            else
            {
                // The wizard path is synchronous, so here `Invoke` waits until the form has been
                // shown or hidden.
                dispatcher.Invoke((Delegate)new Action(delegate // the cast binds the overload that Mono has too (it lacks Invoke(Action))
                {
                    OpenSettingsWizInternal();
                }));
            }
        }

        internal static void CloseSettingsWiz()
        {
            if (_appSettingsWizForm is not null)
                _appSettingsWizForm.Hide();
        }

        /// <summary>
        /// Reuses one read-only settings form and rereads the settings before each show.
        /// </summary>
        private void OnShowSettingsMenuClicked(object sender, EventArgs e)
        {
            if (_showAppSettingsForm is null)
            {
                _showAppSettingsForm = new Forms.ShowAppSettingsForm();
            }

            _showAppSettingsForm.ReadAppSettings();
            _showAppSettingsForm.Show();
        }

        internal static void CloseShowSettings()
        {
            if (_showAppSettingsForm is not null)
                _showAppSettingsForm.Hide();
        }

        /// <summary>
        /// Reloads the stored settings after the settings form saves, applies them, and exits the
        /// application if the form asked for that. On failure the tray icon turns red and a balloon
        /// shows the error.
        /// </summary>
        protected void _appSettingsForm_AppSettingsChanged(Forms.AppSettingsForm appSettingsForm, EventArgs e)
        {
            _defaultLogger.Trace("BEGIN _appSettingsForm_AppSettingsChanged(AppSettingsForm appSettingsForm, EventArgs e)");

            try
            {
                Entities.AppSettings appSettings = BLL.AppSettings.GetAppSettings(true, false, "");
                // If no settings are returned, nothing is applied and the exit request is ignored.
                if (appSettings is not null)
                {
                    SetConfiguration(appSettings);

                    if (appSettingsForm.ExitAfterSave)
                    {
                        Application.Exit();
                    }
                }
            }
            catch (Exception ex)
            {
                _trayIcon.Icon = Properties.Resources.IconRed;
                BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Exception", BLL.Utilities.GetExceptionMessage(ex, false), ToolTipIcon.Error);
                _defaultLogger.Error(ex);
            }
            finally
            {
                _defaultLogger.Trace("END _appSettingsForm_AppSettingsChanged(AppSettingsForm appSettingsForm, EventArgs e)");
            }
        }

        /// <summary>
        /// Releases resources in order: tray icon, browser engine, then clock window status, before
        /// the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Release the icon resource.
                _trayIcon.Dispose();

                // Shutdown errors are swallowed so that the clock status update and `base.Dispose`
                // still run.
                try
                {
                    CefSharp.Cef.Shutdown();
                }
                catch
                { }

                IrisUserAgentInterop.ClockWindow.SetStatus(IrisUserAgentInterop.ClockWindow.ClockWindowStatus.IsDisposed);

                _defaultLogger.Trace("Dispose");
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Cycles the session clock: it creates it on first use, hides it when visible and
        /// otherwise makes it visible.
        /// </summary>
        private void OnShowHideSessionClockMenuClicked(object sender, EventArgs e)
        {
            _defaultLogger.Trace("BEGIN OnShowHideSessionClockMenuClicked(object sender, EventArgs e)");

            try
            {
                var clockVisibilityStatus = IrisUserAgentInterop.ClockWindow.GetVisibilityStatus();
                // Only the uninitialized state creates the window, with the configured scaling and
                // dark mode; later clicks only switch visibility.
                if (clockVisibilityStatus == IrisUserAgentInterop.ClockWindow.ClockVisibilityStatus.IsUninitialized)
                    BLL.Utilities.ShowClock(_configAgentClockScalingFactor, _configAgentDarkMode);
                else if (clockVisibilityStatus == IrisUserAgentInterop.ClockWindow.ClockVisibilityStatus.IsVisible)
                    IrisUserAgentInterop.ClockWindow.SetVisibilityStatus(IrisUserAgentInterop.ClockWindow.ClockVisibilityStatus.IsHidden);
                else
                    IrisUserAgentInterop.ClockWindow.SetVisibilityStatus(IrisUserAgentInterop.ClockWindow.ClockVisibilityStatus.IsVisible);
            }
            catch (Exception ex)
            {
                BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Exception", BLL.Utilities.GetExceptionMessage(ex, false), ToolTipIcon.Error);
                _defaultLogger.Error(ex);
            }
            finally
            {
                _defaultLogger.Trace("END OnShowHideSessionClockMenuClicked(object sender, EventArgs e)");
            }
        }

        /// <summary>
        /// `async void` handler. The try block keeps failures of the end-session flow from escaping
        /// to the message loop and shows them as a notification instead.
        /// </summary>
        private async void OnEndSessionMenuClicked(object sender, EventArgs e)
        {
            _defaultLogger.Trace("BEGIN OnEndSessionMenuClicked(object sender, EventArgs e)");

            try
            {
                await HandleEndSessionAsync(true, false);
            }
            catch (Exception ex)
            {
                BLL.Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Exception", BLL.Utilities.GetExceptionMessage(ex, false), ToolTipIcon.Error);
                _defaultLogger.Error(ex);
            }
            finally
            {
                _defaultLogger.Trace("END OnEndSessionMenuClicked(object sender, EventArgs e)");
            }
        }
        #endregion
    }
}
