/*
 * Enforces bookings for the logged-in Windows user from the tray agent. A countdown timer warns
 * the user and finally logs them off when no booking exists. Once a booking is found, the user is
 * matched to it either silently, by comparing the directory email with the booking's user or
 * operator, or through the interactive IRIS login form. A separate path handles provider admins.
 * GetCurrentBookingAsync keeps reusing the cached booking while it is still inside its time window
 * and otherwise asks the API for one. These methods share state: the current booking, the
 * authenticated user, the provider-admin flag, _lastRun and one lazily created interval timer, and
 * two zero-timeout semaphores keep timer ticks and login prompts from overlapping.
 */
using IniParser.Model;
using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Exceptions;
using IrisUserAgent.Iris;
using IrisUserAgent.Properties;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace IrisUserAgent
{
    public partial class SysTrayApp : Form
    {
        /// <summary>
        /// Handles Elapsed for the no-booking countdown, which a System.Timers.Timer raises on a
        /// thread-pool thread. The method is async void, so every exception is caught below and
        /// none escapes. The UI work is marshalled through Utilities.RunOnMainForm.
        /// </summary>
        private async void OnNoBookingCountdownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _defaultLogger.Trace("BEGIN OnNoBookingCountdownTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");

            try
            {
                // _lastRunNoBooking is the reference point of the countdown. The five-minute limit
                // below is measured from it.
                TimeSpan ts = DateTime.Now - _lastRunNoBooking;
                // Past five minutes, logoff is forced only when logins are enforced. Without
                // enforcement the tick shows nothing and still goes on to run the booking check
                // below.
                if (ts.TotalMinutes > 5)
                {
                    if (_configAgentEnforceLogins)
                    {
                        throw new LogOffException("Final countdown reached.", false);
                    }
                }
                else
                {
                    Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.Icon);

                    // Whole minutes left, truncated. At 2.7 minutes elapsed, (int)2.7 = 2, so 3
                    // minutes are reported. At exactly 5.0 neither the logoff branch nor the
                    // balloon fires, because timeLeft is 0.
                    int timeLeft = 5 - (int)ts.TotalMinutes;
                    if (timeLeft > 0 && _configAgentEnforceLogins)
                    {
                        Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Please make booking to prevent logoff",
                            $"You are about to be logged off in {timeLeft.ToString()} minutes,{Environment.NewLine}" +
                            "as long as you have not made a booking in IRIS!", ToolTipIcon.Warning);
                    }
                }

                // If another thread is already running - do not execute the job again.
                //
                if (!await _semaphoreTimer.WaitAsync(0))
                {
                    // WaitAsync(0) does not block. If the previous tick is still checking, this
                    // tick is dropped rather than queued, but the warning above has already been
                    // shown.
                    return;
                }

                // Start Task
                //
                try
                {
                    // Any exception from the check passes through the finally, which frees the
                    // semaphore. It then reaches the outer catch, so one failing tick does not
                    // block later ticks.
                    await OnNoBookingCountdownTimerAsync();
                }
                // Release Thread    
                finally
                {
                    _semaphoreTimer.Release();
                }
            }
            catch (Exception ex)
            {
                // The icon turns red for every exception that reaches this handler, including a
                // logoff that is then skipped because enforcement is off.
                Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconRed);

                // Without enforcement a LogOffException is dropped here apart from the red icon:
                // no balloon, no log entry and no logoff.
                if (ex is LogOffException)
                {
                    if (_configAgentEnforceLogins)
                    {
                        string baloonText = "You are about to be logged off!";
                        if (!string.IsNullOrEmpty(ex.Message))
                        {
                            baloonText += $"{Environment.NewLine}{ex.Message}";
                        }
                        // The balloon is shown for 21000 ms, but LogOff is called right after it
                        // rather than when it closes.
                        Utilities.ShowNotification(_trayIcon, 21000, "Logoff", baloonText, ToolTipIcon.Error);

                        LogOff();
                    }
                }
                else
                {
                    // Any other failure is shown to the user with its message and logged with its
                    // full details.
                    Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Exception", Utilities.GetExceptionMessage(ex, false), ToolTipIcon.Error);
                    _defaultLogger.Error(ex);
                }
            }
            finally
            {
                _defaultLogger.Trace("END OnNoBookingCountdownTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");
            }
        }

        /// <summary>
        /// Runs one countdown check. InitialBookingValidationExceptionAsync returns its failure
        /// instead of throwing it, and null means a valid booking now exists. In that case the
        /// countdown stops, the periodic interval timer takes over, and user authentication starts
        /// on the form's thread.
        /// </summary>
        private async Task OnNoBookingCountdownTimerAsync()
        {
            Exception ex = await InitialBookingValidationExceptionAsync(false);

            if (ex == null)
            {
                // The countdown is stopped before the interval timer starts, so the two timers do
                // not both act on the same booking state.
                _noBookingCountdownTimer.Stop();

                // The interval timer is created on first use and reused afterwards. Start is
                // called whether it was just created or was stopped earlier.
                if (_intervalTimer == null)
                {
                    _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                    _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                }
                _intervalTimer.Start();

                // Control.Invoke runs the lambda on the form's thread because authentication shows
                // forms and balloons. The async lambda is an async void Action, so Invoke returns
                // at its first await and this method does not wait for authentication to finish.
                Invoke(new Action(async () =>
                {
                    await StartUserAuthenticationAsync();
                }));
            }
            else if (!(ex is LogOffException) || ex.Message != _NOBOOKINGMSG)
            {
                // Reached for every failure except the expected LogOffException carrying
                // _NOBOOKINGMSG, which just lets the countdown continue. The caller turns a
                // rethrown LogOffException into a logoff when enforcing and anything else into an
                // error balloon.
                throw ex;
            }
        }

        /// <summary>
        /// Authenticates the current user against _currentResourceBookingRecord. It first tries a
        /// silent match of the directory email against the booking's user or operator, then the
        /// next booking, and finally the interactive IRIS login. ldapOnly stops before the
        /// interactive step. startTimerIfNeeded creates and starts the interval timer only when
        /// none exists yet.
        /// </summary>
        private async Task StartUserAuthenticationAsync(bool ldapOnly = false, bool startTimerIfNeeded = false)
        {
            _defaultLogger.Trace("BEGIN StartUserAuthentication(bool ldapOnly = false)");

            try
            {
                if (_currentResourceBookingRecord != null)
                {
                    // If the booking's user cannot be resolved, nothing further happens: no
                    // directory match, no login form and no timer creation.
                    UserDTO currentUser = await GetUserAsync(_currentResourceBookingRecord);
                    if (currentUser != null)
                    {
                        // LDAP
                        if (_configLdapEnabled &&
                            !string.IsNullOrEmpty(_configLdapSearchFilter) && !string.IsNullOrEmpty(_configLdapEmailAttribute))
                        {
                            // This silent path runs only when the directory lookup is enabled and
                            // both the search filter and the email attribute are configured. The
                            // operator is optional and stays null when the booking has no
                            // OperatorId.
                            UserDTO operatorUser = null;
                            if (_currentResourceBookingRecord.OperatorId.HasValue)
                            {
                                operatorUser = await GetUserAsync(_currentResourceBookingRecord.OperatorId.Value);
                            }

                            // Compare Organization.
                            if (_currentResourceBookingRecord.Organization != null)
                            {
                                // The booking is accepted here if either the user or the operator
                                // belongs to the booking's organization. A booking without an
                                // organization is only logged, and control falls through to the
                                // interactive login.
                                if (currentUser.Organization.Id == _currentResourceBookingRecord.Organization.Id ||
                                    (operatorUser != null && (operatorUser.Organization.Id == _currentResourceBookingRecord.Organization.Id)))
                                {
                                    // An empty directory email, which GetEmailCurrentUserFromLDAP
                                    // returns for local accounts or failed lookups, skips the
                                    // silent match without any log entry and leads to the
                                    // interactive login.
                                    if (!string.IsNullOrEmpty(_emailCurrentUserFromLDAP))
                                    {
                                        // Only the IRIS email is lowercased here.
                                        // _emailCurrentUserFromLDAP is compared exactly as it was
                                        // stored.
                                        if (currentUser.Email.ToLower() == _emailCurrentUserFromLDAP ||
                                            (operatorUser != null && operatorUser.Email.ToLower() == _emailCurrentUserFromLDAP))
                                        {
                                            // UserOrOperator
                                            if (currentUser.Email.ToLower() == _emailCurrentUserFromLDAP)
                                            {
                                                // When both the user and the operator match, the
                                                // booking's user takes priority.
                                                _currentAuthUser = currentUser;
                                            }
                                            else
                                            {
                                                _currentAuthUser = operatorUser;
                                            }

                                            // Provider-admin status needs both the IRIS flag and a
                                            // positive Utilities.IsProviderAdmin check on the
                                            // email, so either one alone is not enough.
                                            _isProviderAdmin = _currentAuthUser.IsProviderAdmin && Utilities.IsProviderAdmin(_currentAuthUser.Email);
                                            // Publishes the booking that was just accepted so that
                                            // other code reading Utilities.LatestValidBooking sees
                                            // it.
                                            Utilities.LatestValidBooking = _currentResourceBookingRecord;

                                            // Records the time of this successful authentication.
                                            _lastRun = DateTime.Now;

                                            // The timer is created and started only when none
                                            // exists. An existing timer that is stopped is not
                                            // restarted on this path.
                                            if (startTimerIfNeeded)
                                            {
                                                if (_intervalTimer == null)
                                                {
                                                    _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                                    _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                                                    _intervalTimer.Start();
                                                }
                                            }
                                            // A successful silent match returns here, before the
                                            // interactive login is reached.
                                            return;
                                        }
                                        else
                                        {
                                            // Email current user does not match with email from current booking!
                                            // Try with next booking.
                                            //
                                            ResourceBookingRecordDTO nextBooking = await GetNextBookingAsync();
                                            // When the email does not match the current booking,
                                            // the next booking is tried. This lets its user or
                                            // operator be accepted silently when they arrive
                                            // within the early-arrival window.
                                            if (nextBooking != null)
                                            {
                                                UserDTO nextUser = await GetUserAsync(nextBooking);
                                                if (nextUser != null)
                                                {
                                                    UserDTO nextOperatorUser = null;
                                                    if (nextBooking.OperatorId.HasValue)
                                                    {
                                                        nextOperatorUser = await GetUserAsync(nextBooking.OperatorId.Value);
                                                    }

                                                    // Compare Organization.
                                                    if (nextBooking.Organization != null)
                                                    {
                                                        if (nextUser.Organization.Id == nextBooking.Organization.Id ||
                                                            (nextOperatorUser != null && (nextOperatorUser.Organization.Id == nextBooking.Organization.Id)))
                                                        {
                                                            // LDAP-AUTH [START]
                                                            if (nextUser.Email.ToLower() == _emailCurrentUserFromLDAP ||
                                                                (nextOperatorUser != null && nextOperatorUser.Email.ToLower() == _emailCurrentUserFromLDAP))
                                                            {
                                                                // Fifteen minutes is the default early-arrival
                                                                // allowance. It is replaced only when the next
                                                                // booking's misuse info provides its own value.
                                                                int earlyArrivalMinutes = 15;

                                                                // Misuse Info (Early Arrival)
                                                                if (nextBooking.MisuseInfo != null)
                                                                {
                                                                    if (nextBooking.MisuseInfo.EarlyArrivalMinutes.HasValue)
                                                                    {
                                                                        earlyArrivalMinutes = nextBooking.MisuseInfo.EarlyArrivalMinutes.Value;
                                                                    }
                                                                }

                                                                // For example, a booking starting in 10 minutes with
                                                                // a 15-minute allowance passes (10 <= 15), while one
                                                                // starting in 20 minutes does not. A start that has
                                                                // already passed gives a negative value and is
                                                                // accepted.
                                                                if ((nextBooking.Start - DateTime.Now).TotalMinutes <= earlyArrivalMinutes)
                                                                {
                                                                    // The next booking replaces the current one. All
                                                                    // later checks and the login prompt then work with
                                                                    // it.
                                                                    _currentResourceBookingRecord = nextBooking;

                                                                    if (nextUser.Email.ToLower() == _emailCurrentUserFromLDAP)
                                                                    {
                                                                        _currentAuthUser = nextUser;
                                                                    }
                                                                    else
                                                                    {
                                                                        _currentAuthUser = nextOperatorUser;
                                                                    }

                                                                    _isProviderAdmin = _currentAuthUser.IsProviderAdmin && Utilities.IsProviderAdmin(_currentAuthUser.Email);
                                                                    Utilities.LatestValidBooking = _currentResourceBookingRecord;

                                                                    _lastRun = DateTime.Now;

                                                                    _defaultLogger.Debug("LDAP authentication: Email of current user matches with email from next booking record and within allowed early arrival time.");

                                                                    if (startTimerIfNeeded)
                                                                    {
                                                                        if (_intervalTimer == null)
                                                                        {
                                                                            _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                                                            _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                                                                            _intervalTimer.Start();
                                                                        }
                                                                    }
                                                                    return;
                                                                }
                                                                // After this message control falls through to the
                                                                // general mismatch message below and then to the
                                                                // interactive login for the next booking.
                                                                _defaultLogger.Debug($"LDAP authentication: Email of current user matches with email from next booking record, however it is not within allowed early arrival time ({earlyArrivalMinutes} minutes).");
                                                            } // [END]
                                                        }
                                                        else
                                                        {
                                                            _defaultLogger.Debug("LDAP authentication: Organization of current user does not match with organization of this resource.");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        _defaultLogger.Debug("LDAP authentication: Organization from booking record is empty!");
                                                    }
                                                }
                                            }
                                            // Reached whenever the silent match on the next
                                            // booking fails. This message can therefore follow the
                                            // organization or early-arrival messages logged above.
                                            _defaultLogger.Debug("LDAP authentication: Email of current user does not match with email from booking record.");
                                        }
                                    }
                                }
                                else
                                {
                                    _defaultLogger.Debug("LDAP authentication: Organization of current user does not match with organization of this resource.");
                                }
                            }
                            else
                            {
                                _defaultLogger.Debug("LDAP authentication: Organization from booking record is empty!");
                            }
                        }

                        // Reached when the silent match failed or the directory lookup is not
                        // configured. The timer is still ensured before the interactive login is
                        // considered.
                        if (startTimerIfNeeded)
                        {
                            if (_intervalTimer == null)
                            {
                                _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                                _intervalTimer.Start();
                            }
                        }

                        // With ldapOnly, an unmatched user is left as is: no login form is shown.
                        if (ldapOnly)
                        {
                            return;
                        }

                        // Zero-timeout check that allows at most one login prompt at a time. A
                        // second caller returns at once instead of opening another form.
                        if (!await _semaphoreIrisLoginAsync.WaitAsync(0))
                        {                            
                            return;
                        }
                        
                        try
                        {
                            // The interval timer is stopped while the login form is open, so its
                            // Elapsed handler does not run during login. It is restarted on
                            // success in the continuation below.
                            if (_intervalTimer != null)
                            {
                                _intervalTimer.Stop();
                            }

                            // Interactive, show login form
                            //
                            string name = Utilities.GetFullUserName(currentUser.FirstName, currentUser.LastName, currentUser.Email);

                            // The balloon shows the booking's user and time range for 14000 ms.
                            // Utilities.GetTextShortBooking supplies a short form of the same
                            // details as the last argument.
                            Utilities.ShowNotification(_trayIcon, 14000,
                                "Authentication",
                                $"There is booking for {name}{Environment.NewLine}" +
                                $"Start: {_currentResourceBookingRecord.Start.ToString("dd.MM.yyyy HH:mm")}{Environment.NewLine}" +
                                $"End: {_currentResourceBookingRecord.End.ToString("dd.MM.yyyy HH:mm")}{Environment.NewLine}" +
                                "Please authenticate yourself in IRIS to proof that you are this user.", ToolTipIcon.Info, 
                                Utilities.GetTextShortBooking(currentUser.FirstName, currentUser.LastName, currentUser.Email, 
                                _currentResourceBookingRecord.Start, _currentResourceBookingRecord.End));

                            // [#59112] - Close State and Resource Wizard forms
                            if (!CloseOpenForms())
                            {
                                // If other open forms cannot be closed, the login is abandoned.
                                // The finally still frees the semaphore, but the interval timer
                                // stays stopped.
                                return;
                            }

                            // The scheduler is captured before the await. The continuation below
                            // runs on it rather than on the default scheduler.
                            TaskScheduler taskScheduler = MyTaskScheduler.Current;

                            // Whether postponing is allowed is decided once, before the form
                            // opens, and passed into the login.
                            bool isPostponeAllowed = IsPostponeAllowed();

                            // The continuation's task is what gets awaited. The login semaphore
                            // therefore stays held until the result has been handled and the form
                            // minimized.
                            await _irisAuthClient.LoginAsync(_currentResourceBookingRecord, currentUser, _configAgentEnforceLogins,
                                _configAgentIncludeLocalAdmins, isPostponeAllowed)
                            .ContinueWith(t =>
                            {
                                try
                                {
                                    if (t.IsFaulted)
                                    {
                                        // Rethrows the first inner exception of the
                                        // AggregateException, so HandleMainException sees the
                                        // original type, such as a LogOffException. A cancelled
                                        // task is not faulted, so its t.Result throws and is
                                        // caught below as well.
                                        throw t.Exception.InnerException;
                                    }
                                    else
                                    {
                                        UserDTO result = t.Result;
                                        if (result != null)
                                        {
                                            // The user returned by the login becomes the
                                            // authenticated user, even if they are not the
                                            // booking's user.
                                            _currentAuthUser = result;
                                            _isProviderAdmin = _currentAuthUser.IsProviderAdmin && Utilities.IsProviderAdmin(_currentAuthUser.Email);

                                            _lastRun = DateTime.Now;
                                            // The timer is created if needed and then started.
                                            // This resumes the periodic checks stopped before the
                                            // form opened.
                                            if (_intervalTimer == null)
                                            {
                                                _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                                                _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                                            }

                                            _intervalTimer.Start();
                                        }
                                        else
                                        {
                                            // A successful call without a user is treated as an
                                            // error and goes to HandleMainException.
                                            throw new ApplicationException("Unexpected response from IRIS (result missing).");
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    HandleMainException(ex);
                                }
                                finally
                                {
                                    // The login form is minimized in every outcome. The argument
                                    // tells the form whether a postponement is currently active.
                                    MyIrisLoginFormController.Current.MinimizeLoginForm(_postponeProcessingIntervalUntil.HasValue);
                                }
                            }, taskScheduler);
                        }
                        finally
                        {
                            _semaphoreIrisLoginAsync.Release();
                        }
                    }
                }
                else if (_intervalTimer == null)
                {
                    // Without a current booking there is nothing to authenticate. This only makes
                    // sure a periodic timer exists.
                    _intervalTimer = new System.Timers.Timer(_INTERVALTIMESECONDS);
                    _intervalTimer.Elapsed += OnIntervalTimer_Elapsed;
                    _intervalTimer.Start();
                }
            }
            catch (Exception ex)
            {
                // Failures from the lookups, the directory match or form closing all go through
                // HandleMainException, the same handler the login continuation uses.
                HandleMainException(ex);
            }
            finally
            {
                _defaultLogger.Trace("END StartUserAuthentication(bool ldapOnly = false)");
            }
        }

        /// <summary>
        /// Handles a provider-admin login. When the directory lookup is configured, the decision
        /// rests only on the directory email: a non-admin gets a LogOffException, and an admin gets
        /// a success balloon, a green icon and a stopped interval timer. Without the directory
        /// lookup, the resource is fetched once.
        /// </summary>
        private async Task StartUserAuthenticationProviderAdminAsync()
        {
            _defaultLogger.Trace("BEGIN StartUserAuthenticationProviderAdmin()");
            try
            {
                // LDAP
                if (_configLdapEnabled &&
                    !string.IsNullOrEmpty(_configLdapSearchFilter) && !string.IsNullOrEmpty(_configLdapEmailAttribute))
                {
                    _isProviderAdmin = Utilities.IsProviderAdmin(_emailCurrentUserFromLDAP);
                    if (!_isProviderAdmin)
                    {
                        if (_currentResourceBookingRecord == null)
                        {
                            // With no booking, the logoff carries _NOBOOKINGMSG and an
                            // AuthenticateException built from the client id. An invalid GUID in
                            // _configClientId throws here and ends in HandleMainException.
                            Guid id = new Guid(_configClientId);

                            throw new LogOffException(_NOBOOKINGMSG,
                                new AuthenticateException(id), false);
                        }
                        else
                        {
                            // If a booking exists but the user is not a provider admin, a plain
                            // LogOffException is raised. HandleMainException decides what happens
                            // next.
                            throw new LogOffException(false);
                        }

                    }
                    else
                    {
                        string baloonText = "You are provider admin!";
                        Utilities.ShowNotification(_trayIcon, 21000, "Success", baloonText, ToolTipIcon.Info);

                        // An admin is left unrestricted: the interval timer is stopped and the
                        // periodic booking checks do not run while it stays stopped.
                        Utilities.RunOnMainForm(() => _trayIcon.Icon = Resources.IconGreen);
                        if (_intervalTimer != null)
                        {
                            _intervalTimer.Stop();
                        }

                        return;
                    }
                }


                // The flag is set before the call and never cleared here, so the resource is
                // fetched only on the first call. The returned resource is discarded.
                if (!_providerAdminAuthStarted)
                {
                    _providerAdminAuthStarted = true;

                    await GetResourceAsync();
                }

            }
            catch (Exception ex)
            {
                HandleMainException(ex);
            }
            finally
            {
                _defaultLogger.Trace("END StartUserAuthenticationProviderAdmin()");
            }
        }

        /// <summary>
        /// Looks up the current Windows user in the configured directory and returns the first
        /// value of the configured email attribute. The result is an empty string for local
        /// accounts, when nothing is found, or on any error.
        /// </summary>
        private string GetEmailCurrentUserFromLDAP()
        {
            _defaultLogger.Trace("BEGIN GetEmailCurrentUserFromLDAP()");

            string result = string.Empty;

            // Username
            string username = Environment.UserName;
            // Names found in the local machine account store skip the directory lookup entirely.
            // This includes a domain user whose name matches a local account.
            if (!IsLocalAccount(username))
            {
                try
                {
                    // Binds to the configured directory path with AuthenticationTypes.None.
                    using (DirectoryEntry de = new DirectoryEntry(_configLdapConnection))
                    {
                        de.AuthenticationType = AuthenticationTypes.None;

                        using DirectorySearcher dSearch = new DirectorySearcher(de);

                        // (&(|(objectClass=user)(objectClass=foreignSecurityPrincipal))(sAMAccountName={0}))
                        string ldapSearchFilter = _configLdapSearchFilter;
                        // Escapes LDAP filter metacharacters as hex escapes, for example "a(b"
                        // becomes "a\28b". The backslash is replaced first so the backslashes
                        // added by the later replacements are not escaped again.
                        string escapedUsername = username
                            .Replace("\\", "\\5c")
                            .Replace("*", "\\2a")
                            .Replace("(", "\\28")
                            .Replace(")", "\\29")
                            .Replace("\0", "\\00");
                        // The configured filter must contain a {0} placeholder, which receives the
                        // escaped user name.
                        dSearch.Filter = string.Format(ldapSearchFilter, escapedUsername);

                        using SearchResultCollection sResultSet = dSearch.FindAll();
                        // When several entries match, the first one is used, and only the first
                        // value of the email attribute is read.
                        if (sResultSet.Count > 0)
                        {
                            SearchResult sResult = sResultSet[0];
                            if (sResult.Properties[_configLdapEmailAttribute].Count > 0)
                            {
                                result = sResult.Properties[_configLdapEmailAttribute][0].ToString();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Every directory error gives an empty email, which makes callers fall back to
                    // the interactive login.
                    result = string.Empty;
                }
            }

            _defaultLogger.Trace("END GetEmailCurrentUserFromLDAP()");

            return result;
        }

        /// <summary>
        /// Returns true when the name resolves to a principal in the local machine's account store.
        /// The context and the principal are both disposed when the method returns.
        /// </summary>
        private bool IsLocalAccount(string accountName)
        {
            using PrincipalContext context = new PrincipalContext(ContextType.Machine);
            using Principal user = Principal.FindByIdentity(context, accountName);
            return (user != null);
        }

        /// <summary>
        /// Fetches the provider-admin list from the API, with trace logging around the call.
        /// </summary>
        private async Task<List<string>> GetProviderAdminsAsync()
        {
            _defaultLogger.Trace("BEGIN GetProviderAdmins()");

            List<string> response = await _irisApiClient.GetProviderAdminsAsync();

            _defaultLogger.Trace("END GetProviderAdmins()");

            return response;
        }

        /// <summary>
        /// Forwards the call to the API client without logging.
        /// </summary>
        private async Task<ResourceDTO> GetResourceAsync()
        {
            return await _irisApiClient.GetResourceAsync();
        }

        /// <summary>
        /// Returns the booking that applies now. The cached _currentResourceBookingRecord is reused
        /// while it is still inside its start and end window, unless forceRefetch is set. Otherwise
        /// a new booking is chosen from the API's current and overlapping next bookings. A booking
        /// that ends within one minute is returned as null.
        /// </summary>
        private async Task<ResourceBookingRecordDTO> GetCurrentBookingAsync(bool forceRefetch = false)
        {
            _defaultLogger.Trace("BEGIN GetCurrentBooking(bool forceRefetch = false)");

            try
            {
                // The debug text is built only when debug logging is enabled, so the formatting
                // costs nothing otherwise.
                if (_defaultLogger.IsDebugEnabled)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(string.Format("forceRefetch: {0}", forceRefetch ? "TRUE" : "FALSE"));

                    if (_currentResourceBookingRecord != null)
                    {
                        string s = "S: {0}, E: {1}";
                        s = string.Format(s,
                            _currentResourceBookingRecord.Start.ToString("dd.MM.yyyy HH:mm"),
                            _currentResourceBookingRecord.End.ToString("dd.MM.yyyy HH:mm"));
                        sb.AppendLine(string.Format("Current Booking Record: {0}", s));
                    }
                    else
                    {
                        sb.AppendLine(string.Format("Current Booking Record: {0}", "<NULL>"));
                    }

                    _defaultLogger.Debug(sb.ToString());
                }

                ResourceBookingRecordDTO result = null;
                DateTime now = DateTime.Now;
                if (_currentResourceBookingRecord != null)
                {
                    // The start side passes if the booking has started, has no early-arrival
                    // policy, or is within that allowance. The end side passes if the booking has
                    // not ended, has no overrun limit, does not force logout, or is within the
                    // overrun. Example: start 10:00 with 15 minutes early arrival at 9:50 passes
                    // (9:45 <= 9:50); end 11:00 with a 10-minute forced overrun passes at 11:05
                    // but fails at 11:15.
                    if ((_currentResourceBookingRecord.Start <= now ||
                         _currentResourceBookingRecord.MisuseInfo == null || !_currentResourceBookingRecord.MisuseInfo.EarlyArrivalMinutes.HasValue ||
                         _currentResourceBookingRecord.Start.AddMinutes(
                             _currentResourceBookingRecord.MisuseInfo.EarlyArrivalMinutes.Value * -1) <= now) &&
                        (_currentResourceBookingRecord.End >= now ||
                         _currentResourceBookingRecord.MisuseInfo == null || !_currentResourceBookingRecord.MisuseInfo.MaximumOverrunMinutes.HasValue ||
                         !_currentResourceBookingRecord.MisuseInfo.IsForceLogout ||
                         _currentResourceBookingRecord.End.AddMinutes(_currentResourceBookingRecord.MisuseInfo.MaximumOverrunMinutes.Value) >=
                         now))
                    {
                        // With forceRefetch, a cached booking that is still valid is not returned.
                        // The method falls through to a new query instead.
                        if (!forceRefetch)
                        {
                            if (_defaultLogger.IsDebugEnabled)
                            {
                                _defaultLogger.Debug("RETURN Current Booking Record");

                                string condition = string.Empty;
                                if (_currentResourceBookingRecord.Start <= now)
                                {
                                    condition = "started in the past";
                                }
                                else
                                {
                                    // Only the first two start cases can occur here, because the
                                    // outer condition already failed bookings that start beyond
                                    // the early-arrival allowance.
                                    if (_currentResourceBookingRecord.MisuseInfo == null ||
                                        !_currentResourceBookingRecord.MisuseInfo.EarlyArrivalMinutes.HasValue)
                                    {
                                        condition = "starts in the future, but there is no misuse policy for early arrival";
                                    }
                                    else if (_currentResourceBookingRecord.Start.AddMinutes(
                                                 _currentResourceBookingRecord.MisuseInfo.EarlyArrivalMinutes.Value * -1) <= now)
                                    {
                                        condition = $"starts in the future and there is misuse policy for early arrival within limit of {_currentResourceBookingRecord.MisuseInfo.EarlyArrivalMinutes.Value.ToString()} minutes";
                                    }
                                }
                                _defaultLogger.Debug($"Condition Start - {condition}");

                                condition = string.Empty;
                                if (_currentResourceBookingRecord.End >= now)
                                {
                                    condition = "ends in the future";
                                }
                                else
                                {
                                    if (_currentResourceBookingRecord.MisuseInfo == null ||
                                        (!_currentResourceBookingRecord.MisuseInfo.MaximumOverrunMinutes.HasValue ||
                                         !_currentResourceBookingRecord.MisuseInfo.IsForceLogout))
                                    {
                                        condition = "already ended, but no misuse policy for max. overrun or logout not forced";
                                    }
                                    else if (_currentResourceBookingRecord.End.AddMinutes(_currentResourceBookingRecord.MisuseInfo.MaximumOverrunMinutes.Value) >= now)
                                    {
                                        condition = $"already ended and there is misuse policy for max. overrun but still within limit of {_currentResourceBookingRecord.MisuseInfo.MaximumOverrunMinutes.Value.ToString()} minutes";
                                    }
                                }
                                _defaultLogger.Debug($"Condition End - {condition}");
                            }

                            return _currentResourceBookingRecord;
                        }
                    }
                    else if (_currentResourceBookingRecord.End <= now)
                    {
                        // #50342
                        if (_currentResourceBookingRecord.BookingGuid != _lastBookingGuidSendEmailExpired)
                        {
                            // Sends the expiry email once per booking GUID. The GUID is stored
                            // only when SendEmailExpiredAsync returns true, so a failed or refused
                            // send is tried again on a later call. Errors are logged and do not
                            // stop the booking lookup.
                            try
                            {
                                if (await SendEmailExpiredAsync(_currentResourceBookingRecord))
                                {
                                    _lastBookingGuidSendEmailExpired = _currentResourceBookingRecord.BookingGuid;
                                }
                            }
                            catch (Exception ex)
                            {
                                _defaultLogger.Error(ex);
                            }
                        }
                    }
                }

                // Utilities.SelectBookingRecordAsync picks the result from the candidates this
                // delegate returns. The delegate reads the current bookings from the API first and
                // narrows them to the cached context when it can.
                result = await Utilities.SelectBookingRecordAsync(_irisApiClient,
                    async () =>
                    {
                        IEnumerable<ResourceBookingRecordDTO> currentBookings = await _irisApiClient.GetCurrentBookingsAsync();
                        if (_currentResourceBookingRecord != null)
                        {
                            // If user or operator has more than 1 active booking, get the matching user or operator.
                            if (_currentAuthUser != null && _currentAuthUser.Id != _currentResourceBookingRecord.UserId &&
                                currentBookings.Count() > 1 && currentBookings.Any(x => x.UserId == _currentAuthUser.Id))
                            {
                                return currentBookings.Where(x => x.UserId == _currentAuthUser.Id).ToList();
                            }
                            else if (currentBookings.Any(x => x.Id == _currentResourceBookingRecord.Id))
                            {
                                // Otherwise, if the cached booking is still among the current
                                // ones, only it is offered, so the selection stays on it.
                                return currentBookings.Where(x => x.Id == _currentResourceBookingRecord.Id).ToList();
                            }
                        }

                        // Reached when there is no cached booking or it no longer appears in the
                        // API's current list.
                        IEnumerable<ResourceBookingRecordDTO> bookings = GetValidBookings(currentBookings, now);
                        if (bookings.Any())
                        {
                            IEnumerable<ResourceBookingRecordDTO> nextBookings = await _irisApiClient.GetNextBookingsAsync();
                            nextBookings = GetValidBookings(nextBookings, now);

                            if (nextBookings.Any())
                            {
                                // Next bookings that start before the earliest-ending current
                                // booking are added. With the earliest end at 10:30, a next
                                // booking at 10:15 is added, but one at exactly 10:30 is not,
                                // because the comparison is strict.
                                var bookingEarliestEnd = bookings.OrderBy(p => p.End).First();
                                foreach (ResourceBookingRecordDTO nb in nextBookings)
                                {
                                    if (nb.Start < bookingEarliestEnd.End)
                                    {
                                        bookings = bookings.Append(nb);
                                    }
                                }
                            }
                        }

                        return bookings;
                    });

                if (result != null)
                {
                    // If booking will be effective in less than 1 minute, end it - set result to NULL.
                    // If result is not NULL, timer will not be stopped anmore!
                    if (result.End <= DateTime.Now.AddMinutes(1))
                    {
                        _defaultLogger.Debug("Returned Booking Record ends in less than 1 minute - it's set to <NULL>.");
                        if (!_configAgentStealthMode)
                        {
                            // The warning is shown only outside stealth mode, and only when the
                            // authenticated user is the booking's user or operator.
                            if (_currentAuthUser != null && IsMatchingUserOrOperator(result, _currentAuthUser.Id))
                            {
                                Utilities.ShowNotification(_trayIcon, _SHOWBALOONTIMEOUT, "Warning",
                                $"Current booking ends in less than 1 minute.",
                                 ToolTipIcon.Info);
                            }
                        }

                        result = null;
                    }

                }

                // Logs the booking being returned, or <NULL>, including one just dropped for
                // ending too soon.
                if (_defaultLogger.IsDebugEnabled)
                {
                    _defaultLogger.Debug("RETURN Booking Record");

                    StringBuilder sb = new StringBuilder();
                    if (result != null)
                    {
                        string s = "S: {0}, E: {1}";
                        s = string.Format(s,
                            result.Start.ToString("dd.MM.yyyy HH:mm"),
                            result.End.ToString("dd.MM.yyyy HH:mm"));
                        sb.AppendLine(string.Format("New Booking Record: {0}", s));
                    }
                    else
                    {
                        sb.AppendLine(string.Format("New Booking Record: {0}", "<NULL>"));
                    }

                    _defaultLogger.Debug(sb.ToString());
                }

                return result;
            }
            finally
            {
                _defaultLogger.Trace("END GetCurrentBooking(bool forceRefetch = false)");
            }
        }
    }
}
