/*
 * Signs a user in for a booking or a resource by opening a browser at an IRIS authentication page
 * and then polling the REST API until the server reports who authenticated. Both public LoginAsync
 * overloads build an encrypted token, start the browser and then await a timer-driven poll. A
 * 12-second System.Timers.Timer runs OnLoginTimerAsync on the thread pool, and that method writes
 * its result, any exception and any notification text into shared fields under locks. Meanwhile
 * the awaiting caller loops every 50 ms, shows pending notifications, and returns or rethrows once
 * the done flag is set. Every API call carries a client-credentials bearer token that is fetched
 * from the base URL and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Exceptions;
using IrisUserAgentInterop;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using static IrisUserAgent.BLL.Utilities;

namespace IrisUserAgent.Iris
{
    #region Class Declaration And Variables
    /// <summary>
    /// Holds one cached access token and one set of login-poll fields per instance, so only one
    /// login at a time should use an instance; the poll fields are reset at the start of each
    /// login.
    /// </summary>
    public class IrisAuthClient
    {
        #region Variables
        /// <summary>
        /// The Default logger gets trace and debug detail, while the EventLog logger gets a shorter
        /// copy of the notable login events.
        /// </summary>
        private static NLog.Logger _defaultLogger = NLog.LogManager.GetLogger("Default");
        private static NLog.Logger _eventLogger = NLog.LogManager.GetLogger("EventLog");
        /// <summary>
        /// The client id serves both as the OAuth client_id and as the resource id in the
        /// current-booking URL.
        /// </summary>
        private string? _configClientId = string.Empty;
        private string? _configClientSecret = string.Empty;
        /// <summary>
        /// This is null until the first token request succeeds; a null expiration inside it means
        /// the token is reused with no time limit.
        /// </summary>
        private AuthorizationState _authorizationToken;

        /// <summary>
        /// This client targets the base URL, which serves the token endpoint and the browser login
        /// pages; _restClientApi targets the separate API URL.
        /// </summary>
        private RestClient _restClient;
        private RestClient _restClientApi;
        /// <summary>
        /// These are String.Format templates whose {0} receives the escaped token, and each one
        /// starts with "/" so it can be appended to a base URL with its trailing slash trimmed.
        /// </summary>
        private string _authUrlBtoken = "/auth/?btoken={0}";
        /// <summary>
        /// The {id} and {key} placeholders, including the one in the query part, are filled by
        /// RestSharp UrlSegment parameters when the request is built.
        /// </summary>
        private string _apiUrlBtoken = "/api/bookings/{id}/getauthuser/?key={key}";
        private string _authUrlRtoken = "/auth/?rtoken={0}";
        private string _apiUrlRtoken = "/api/authlogs/{id}/getauthuser/?key={key}";

        /// <summary>
        /// This lock guards the reset of the poll fields below, and the catch path in the tick
        /// handler uses it when storing the final exception.
        /// </summary>
        private static object _lockLoginTimer = new object();
        private ResourceBookingRecordDTO? _loginTimerBooking = null;
        private Guid _loginTimerAuthKeyRToken = Guid.Empty;
        private AuthLogDTO? _loginTimerAuthLogDTO = null;
        private bool _loginTimerEnforceLogins = false;
        private bool _loginTimerIncludeLocalAdmins = false;
        private UserDTO? _loginTimerUser = null;
        /// <summary>
        /// The counter counts timer ticks, and the tick logic runs only once it reaches 0 or more.
        /// The btoken flow starts it at -2 so that the first two 12-second ticks are skipped, while
        /// the rtoken flow starts it at 0.
        /// </summary>
        private int _loginTimerCounter = 0;
        private DateTime _loginTimerAuthStart = DateTime.MinValue;
        /// <summary>
        /// This holds the last whole minute for which a reminder was queued, so each elapsed minute
        /// queues at most one notification.
        /// </summary>
        private int _loginTimerMinutesBackup = 0;
        private Exception? _loginTimerException = null;
        private bool _loginTimerDone = false;
        /// <summary>
        /// The timer is created on first use and then reused by later logins, with its Elapsed
        /// handler attached only once.
        /// </summary>
        private System.Timers.Timer? _loginTimer = null;
        /// <summary>
        /// Because the semaphore is static and has a single slot, ticks from any instance cannot
        /// run the poll logic at the same time, and a tick that finds the slot busy is skipped.
        /// </summary>
        private static SemaphoreSlim _semaphoreLoginTimer = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Notification text goes from the timer thread to the awaiting caller through
        /// _loginTimerNotification; an empty string means nothing is pending.
        /// </summary>
        private static object _lockLoginTimerNotification = new object();
        private string _loginTimerNotification = string.Empty;
        /// <summary>
        /// The value 5 is only the initial value, because the constructor always replaces it with
        /// its own argument.
        /// </summary>
        private int _authenticationTimeoutMinutes = 5;
        #endregion

        #region IrisAuthClient Constructor
        /// <summary>
        /// The constructor configures two REST clients that share one optional proxy and stores the
        /// credentials and the timeout used by the poll.
        /// </summary>
        public IrisAuthClient(string baseUrl, string apiUrl, string clientId, string clientSecret, int authenticationTimeoutMinutes, System.Net.IWebProxy? webProxy = null)
        {
            #region Rest Client using Base Url
            if(baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Remove(baseUrl.Count() - 1);
            }
            RestClientOptions restClientOptions = new RestClientOptions(baseUrl);
            if(webProxy != null)
            {
                restClientOptions.Proxy = webProxy;
            }
            _restClient = new RestClient(restClientOptions);
            #endregion

            #region Rest Client using Api Url
            RestClientOptions restClientAPIOptions = new RestClientOptions(apiUrl);
            if(webProxy != null)
            {
                restClientAPIOptions.Proxy = webProxy;
            }
            _restClientApi = new RestClient(restClientAPIOptions);
            #endregion

            #region Assign Values
            _configClientId = clientId;
            _configClientSecret = clientSecret;
            _authenticationTimeoutMinutes = authenticationTimeoutMinutes;
            #endregion
        }
        #endregion

        #region GetAccessToken Region Calling The OAuth Token Endpoint
        /// <summary>
        /// Returns the cached token while it is unexpired or has no expiration. Otherwise it posts
        /// a client-credentials request to sts/oauth/token and caches the new token through
        /// ReadUpdateAccessToken. Each API helper calls this before every request, so a 12-second
        /// poll only reaches the token endpoint once the token has expired.
        /// </summary>
        private async Task<string> GetAccessTokenAsync()
        {
            //
            // More scopes can be requested, depending on what the application requires
            //
            string scope = "resources";  

            //
            // If we have a valid access token, re-use it instead of requesting a new one
            //
            if(_authorizationToken != null)
            {
                // A cached token with no expiration, which happens when expires_in was missing,
                // non-numeric or not positive, skips this branch and is returned at once.
                if(((Nullable<DateTime>)_authorizationToken?.AccessTokenExpirationUtc) != null)
                {
                    DateTime utcNow = DateTime.UtcNow;
                    if((DateTime)_authorizationToken?.AccessTokenExpirationUtc > utcNow)
                    {
                        return _authorizationToken?.AccessToken;
                    }
                }
                else
                {
                    return _authorizationToken?.AccessToken;
                }
            }

            #region Prepare Request
            // The resource is relative to _restClient, so the token request goes to the base URL
            // and not the API URL.
            var request = new RestRequest("sts/oauth/token", Method.Post);

            //
            // Allows the caller of the service to receive a response in the form of a JSON object
            //
            request.AddHeader("accept", "application/json");

            //
            // Add a parameter for the 'grant_type'
            //
            request.AddParameter("grant_type", "client_credentials");

            //
            // Add a parameter for the 'client_id'
            //
            request.AddParameter("client_id", _configClientId);

            //
            // Add a parameter for the 'client_secret'
            //
            request.AddParameter("client_secret", _configClientSecret);

            //
            // Add a parameter for the 'scope'
            //
            request.AddParameter("scope", scope);
            #endregion

            //
            // Make the request to the token endpoint, include the parameters beforehand added to the request
            //
            RestResponse<Dictionary<string, string>> response = await _restClient.ExecuteSafeAsync<Dictionary<string, string>>(request);

            // A 401 response is reported as ArgumentException, which is distinct from the
            // InvalidOperationException used for every other failure status.
            if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                //
                // Unauthorized means invalid clientid and secret
                //
                throw new ArgumentException("Invalid clientid, secret or domain!");
            }
            else if(response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.NotModified/*NotModified is NOT an error*/)
            {
                // The transport exception, when there is one, is kept as the inner exception so
                // that network failures are not reduced to a bare status code.
                if(response.ErrorException != null)
                {
                    throw new InvalidOperationException(string.Format("{0} - {1}", response.StatusCode, Utilities.GetErrorDetails(response)), response.ErrorException);
                }
                throw new InvalidOperationException(string.Format("{0} - {1}", response.StatusCode, Utilities.GetErrorDetails(response)));
            }

            // A 200 or 304 response reaches this point, and ReadUpdateAccessToken throws if it
            // carries no access_token.
            return ReadUpdateAccessToken(response);
        }
        #endregion

        #region GetDataFromResponse Region
        /// <summary>
        /// Looks a key up in the deserialized dictionary, or in the raw JSON when deserialization
        /// produced nothing. A missing key, empty content or non-object JSON all yield an empty
        /// string rather than null.
        /// </summary>
        private static string GetDataFromResponse(RestResponse<Dictionary<string, string>> restResponse, string key)
        {
            string value = string.Empty;

            // When the typed dictionary exists but lacks the key, the raw content is not
            // consulted, so the result is an empty string.
            if(restResponse.Data != null)
            {
                if(restResponse.Data.ContainsKey(key))
                {
                    value = restResponse.Data[key];
                }
            }
            else if(!String.IsNullOrEmpty(restResponse.Content))
            {
                // This fallback covers bodies that would not map to Dictionary<string,string>,
                // such as an expires_in sent as a number; JObject still reads such a value as a
                // string.
                object? jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                if(jsonResponse != null && jsonResponse is Newtonsoft.Json.Linq.JObject)
                {
                    var jobject = (Newtonsoft.Json.Linq.JObject)jsonResponse as Newtonsoft.Json.Linq.JObject;
                    if(jobject.ContainsKey(key))
                    {
                        value = jobject[key].Value<string>();
                    }
                }
            }

            return value;
        }
        #endregion

        #region ReadUpdateAccessToken Read Update AccessToken Region
        /// <summary>
        /// Extracts the token and its lifetime from the response and replaces the cached
        /// AuthorizationState, so each successful token call overwrites the previous token.
        /// </summary>
        private string ReadUpdateAccessToken(RestResponse<Dictionary<string, string>> restResponse)
        {
            string accessToken = GetDataFromResponse(restResponse, "access_token");
            if(string.IsNullOrEmpty(accessToken))
            {
                throw new ApplicationException("The 'access_token' was not provided by 'sts/oauth/token' endpoint!");
            }

            // The expiration stays null unless expires_in parses as a positive integer, and a null
            // expiration makes GetAccessTokenAsync reuse the token indefinitely.
            DateTime? access_token_expiration_utc = null;
            string expiresIn = GetDataFromResponse(restResponse, "expires_in");
            if(!string.IsNullOrEmpty(expiresIn))
            {
                int expires_in;
                if(Int32.TryParse(expiresIn, out expires_in))
                {
                    // For example, expires_in "3600" read at 10:00:00 UTC gives an expiration of
                    // 11:00:00 UTC, and the token is reused until then.
                    if(expires_in > 0)
                    {
                        //
                        // Calculate when the token will expire based on the expires_in time that the service
                        // provided and the current time
                        //
                        access_token_expiration_utc = DateTime.UtcNow.AddSeconds(expires_in);
                    }
                }
            }

            // This cache is written without a lock and read from timer threads.
            _authorizationToken = new AuthorizationState(accessToken, access_token_expiration_utc);

            return accessToken;
        }
        #endregion

        #region GetCurrentBooking Region Start Iris Authentication On Distribution Engine
        /// <summary>
        /// Asks the API which booking is current for this resource, where the resource id is the
        /// configured client id. It is used by the poll every third tick to detect a changed or
        /// missing booking.
        /// </summary>
        private async Task<ResourceBookingRecordDTO?> GetCurrentBookingAsync()
        {
            _defaultLogger.Trace($"BEGIN IrisAuthClient.GetCurrentBooking()");

            //
            // Add requirement header
            //
            var request = new RestRequest
            {
                Method = Method.Get
            };
            // GetAccessTokenAsync runs before the request is executed, so a failed token request
            // throws from here.
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());
            request.Resource = $"api/resources/{{id}}/currentbooking";
            // The id segment fills the {id} placeholder in the resource path set above.
            request.AddParameter("id", _configClientId, ParameterType.UrlSegment);

            ///
            /// Make the request to the resource, include the previously provisioned access token
            ///
            var response = _restClientApi.Execute(request);

            ///
            ///Check to see if response is valid
            ///
            if(response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.Found)
            {
                // Both 200 and 302 count as success here, and any other status throws; the poll's
                // own catch turns such failures into "no answer this time".
                throw new InvalidOperationException(Utilities.GetErrorDetails(response));
            }

            ///
            /// Get JSON response for Booking
            ///
            ResourceBookingRecordDTO? booking = JsonConvert.DeserializeObject<ResourceBookingRecordDTO>(response.Content);
            // A body of "null" or an empty body gives a null booking, which the btoken poll treats
            // as an expired or deleted booking.
            _defaultLogger.Trace($"END IrisAuthClient.GetCurrentBooking()");
            return booking;
        }
        #endregion

        #region LoginAsync Region Start Iris Authentication On Distribution Engine
        /// <summary>
        /// Starts the btoken login for a booking and returns the user the API reports for that
        /// booking. It throws whatever the poll raised, such as a timeout, a new booking, a log-off
        /// or an error from the login form.
        /// </summary>
        public async Task<UserDTO?> LoginAsync(ResourceBookingRecordDTO booking, UserDTO? user, bool enforceLogins, bool includeLocalAdmins, bool allowPostpone = false)
        {
            _defaultLogger.Trace($"BEGIN LoginAsync(Entities.ResourceBookingRecordDTO booking)");

            UserDTO? user1 = null;
            try
            {
                // ClockWindow.Reset() runs before the browser is started for this login.
                ClockWindow.Reset();

                // The btoken is the encrypted booking GUID, and the server later resolves the user
                // through that same booking GUID.
                string btoken = CreateBtoken(booking);

                // The base URL's trailing slash is trimmed before appending, because the template
                // begins with "/", which avoids a double slash.
                string browserURL = _restClient.Options.BaseUrl.AbsoluteUri.TrimEnd(new char[] { '/' }) + String.Format(_authUrlBtoken, Uri.EscapeDataString(btoken));

                // The logged URL contains GetCamouflagedValue's result in place of the escaped
                // token, while the browser receives the unmodified URL built above.
                string logMessage1 = String.Format("Starting IRIS login window - URL: {0}", _restClient.Options.BaseUrl.AbsoluteUri.TrimEnd(new char[] { '/' }) + String.Format(_authUrlBtoken, Forms.ShowAppSettingsForm.GetCamouflagedValue(Uri.EscapeDataString(btoken), 3, 30, 3)));
                _defaultLogger.Debug(logMessage1);
                _eventLogger.Info(logMessage1);

                #region Start Browser
                // The browser is started before polling begins, and allowPostpone is passed on to
                // that call.
                Utilities.StartIrisAuthentication(browserURL, allowPostpone);
                #endregion

                // The method does not return until the poll sets its done flag, either with a user
                // or with a stored exception that is rethrown here.
                user1 = await GetUserTimerAsync(booking, enforceLogins, includeLocalAdmins);
            }
            finally
            {
                _defaultLogger.Trace($"END LoginAsync(Entities.ResourceBookingRecordDTO booking)");
            }
            return user1;
        }
        #endregion

        #region GetUserTimer Timer Get User Region
        /// <summary>
        /// Resets the shared poll state for a btoken login, starts the timer, and waits by polling
        /// the done flag. Notification text that the timer thread queues is shown from this
        /// awaiting context rather than from the timer thread.
        /// </summary>
        private async Task<UserDTO?> GetUserTimerAsync(ResourceBookingRecordDTO booking, bool enforceLogins, bool includeLocalAdmins)
        {
            _defaultLogger.Trace($"BEGIN GetUserTimer(Entities.ResourceBookingRecordDTO booking, bool enforceLogins)");

            // The reset happens under the same lock the tick handler uses when storing its
            // exception, so the fields start clean before the timer is started below.
            lock(_lockLoginTimer)
            {
                _loginTimerBooking = booking;
                _loginTimerEnforceLogins = enforceLogins;
                _loginTimerIncludeLocalAdmins = includeLocalAdmins;
                _loginTimerAuthKeyRToken = Guid.Empty;
                _loginTimerAuthLogDTO = null;
                _loginTimerUser = null;
                _loginTimerException = null;
                _loginTimerAuthStart = DateTime.Now;
                _loginTimerMinutesBackup = 0;
                // A starting value of -2 means the first two ticks do nothing, so the first server
                // check happens on the third tick, about 36 seconds after the start.
                _loginTimerCounter = -2;
                _loginTimerDone = false;
            }

            // A notification left over from an earlier login is cleared so that it is not shown
            // for this one.
            lock(_lockLoginTimerNotification)
            {
                _loginTimerNotification = string.Empty;
            }

            // The handler is attached only when the timer is created, so reusing the timer never
            // adds a second subscription.
            if(_loginTimer == null)
            {
                _loginTimer = new System.Timers.Timer(12000);
                _loginTimer.Elapsed += OnLoginTimer_Elapsed;
            }
            // Calling Start on a timer that was stopped by an earlier login resumes it with the
            // same 12-second interval.
            _loginTimer.Start();

            _defaultLogger.Trace($"LoginTimer was started");

            // The loop checks the flag every 50 ms, which lets it show notifications promptly
            // between the 12-second ticks.
            while(_loginTimerDone == false)
            {
                await Task.Delay(50);

                lock(_lockLoginTimerNotification)
                {
                    if(!string.IsNullOrEmpty(_loginTimerNotification))
                    {
                        // Each queued notification is shown once for 20 seconds and then cleared.
                        Utilities.ShowNotification(null, 20000, "Authentication", _loginTimerNotification, ToolTipIcon.Warning);
                        _loginTimerNotification = string.Empty;
                    }
                }
            }

            // An exception that a tick stored is rethrown here, so a timeout, a new booking or a
            // log-off surfaces from LoginAsync.
            if(_loginTimerException != null)
            {
                throw _loginTimerException;
            }

            _defaultLogger.Trace($"END GetUserTimer(Entities.ResourceBookingRecordDTO booking, bool enforceLogins)");

            return _loginTimerUser;
        }
        #endregion

        #region GetAuthLogTimer Timer Get Auth Log Region
        /// <summary>
        /// Performs the rtoken counterpart of GetUserTimerAsync: it leaves the booking empty and
        /// sets the auth key, which sends the tick logic into its rtoken branch, and it returns the
        /// filtered auth log.
        /// </summary>
        private async Task<AuthLogDTO?> GetAuthLogTimerAsync(Guid resourceGuid, bool enforceLogins, bool includeLocalAdmins, Guid authKey)
        {
            _defaultLogger.Trace($"BEGIN GetAuthLogTimer(Guid resourceGuid, bool enforceLogins, Guid authKey)");

            lock(_lockLoginTimer)
            {
                _loginTimerBooking = null;
                _loginTimerEnforceLogins = enforceLogins;
                _loginTimerIncludeLocalAdmins = includeLocalAdmins;
                _loginTimerAuthKeyRToken = authKey;
                _loginTimerAuthLogDTO = null;
                _loginTimerUser = null;
                _loginTimerException = null;
                _loginTimerAuthStart = DateTime.Now;
                _loginTimerMinutesBackup = 0;
                // A starting value of 0 makes the first tick, about 12 seconds after the start,
                // query the auth log right away.
                _loginTimerCounter = 0;
                _loginTimerDone = false;
            }

            lock(_lockLoginTimerNotification)
            {
                _loginTimerNotification = string.Empty;
            }

            if(_loginTimer == null)
            {
                _loginTimer = new System.Timers.Timer(12000);
                _loginTimer.Elapsed += OnLoginTimer_Elapsed;
            }
            _loginTimer.Start();

            _defaultLogger.Trace($"LoginTimer was started");

            while(_loginTimerDone == false)
            {
                await Task.Delay(50);

                lock(_lockLoginTimerNotification)
                {
                    if(!string.IsNullOrEmpty(_loginTimerNotification))
                    {
                        Utilities.ShowNotification(null, 20000, "Authentication", _loginTimerNotification, ToolTipIcon.Warning);
                        _loginTimerNotification = string.Empty;
                    }
                }
                // SpinWait briefly busy-waits after each 50 ms delay; the btoken loop has no such
                // step.
                Thread.SpinWait(10);
            }

            if(_loginTimerException != null)
            {
                throw _loginTimerException;
            }

            _defaultLogger.Trace($"END GetAuthLogTimer(Guid resourceGuid, bool enforceLogins, Guid authKey)");

            return _loginTimerAuthLogDTO;
        }
        #endregion

        #region OnLoginTimer_Elapsed Timer Elapsed Event Region
        /// <summary>
        /// This async void timer handler runs on a thread-pool thread. It is the only place the
        /// poll counter advances and the only place a tick's exception is turned into stored state,
        /// the done flag and a stopped timer.
        /// </summary>
        private async void OnLoginTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            _defaultLogger.Trace($"BEGIN OnLoginTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");

            try
            {
                // WaitAsync(0) does not wait. If a previous tick is still running, for example one
                // blocked on a slow HTTP call, this tick skips all logic and does not advance the
                // counter.
                bool success = await _semaphoreLoginTimer.WaitAsync(0);
                if(success == true)
                {
                    _defaultLogger.Trace($"BEGIN Logic in OnLoginTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");
                    try
                    {
                        await OnLoginTimerAsync();
                    }
                    finally
                    {
                        // The counter advances even when the tick threw, so the tick numbering
                        // stays consistent for the every-third-tick booking check.
                        _loginTimerCounter++;  // Increment counter for every timer tick...
                        _semaphoreLoginTimer.Release();
                        _defaultLogger.Trace($"END Logic in OnLoginTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");
                    }
                }
            }
            catch(Exception ex)
            {
                // Postponement and log-off are expected outcomes and are not logged as errors, but
                // they still stop the poll and reach the caller.
                if(!(ex is PostponingException || ex is LogOffException))
                {
                    _defaultLogger.Trace($"There was an exception in OnLoginTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");
                    _defaultLogger.Error(ex);
                }

                // The timer is stopped before the done flag is set, so no further tick runs
                // against state the caller is already reading.
                if(_loginTimer != null)
                {
                    _loginTimer.Stop();
                    _defaultLogger.Trace($"LoginTimer was stopped");
                }

                // The exception is stored before the done flag is set, so the waiting loop always
                // finds the exception once it sees done.
                lock(_lockLoginTimer)
                {
                    _loginTimerException = ex;
                    _loginTimerDone = true;
                }
            }
            finally
            {
                _defaultLogger.Trace($"END OnLoginTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)");
            }
        }
        #endregion

        #region OnLoginTimerAsync() Region With Conditions
        /// <summary>
        /// Performs one poll step. It chooses the btoken flow when a booking is set and there is no
        /// auth key, and the rtoken flow when an auth key is set. It finishes by setting the done
        /// flag after stopping the timer, or it throws to end the login, or it returns quietly so
        /// the next tick polls again.
        /// </summary>
        private async Task OnLoginTimerAsync()
        {
            // Ticks with a negative counter do nothing, which is how the btoken flow's initial
            // delay of two ticks is produced.
            if(_loginTimerCounter >= 0)  // Start logic after some time...
            {
                // The start time is taken again at the first active tick, so the timeout counts
                // from when polling begins and not from when the browser opened.
                if(_loginTimerCounter == 0)
                {
                    _loginTimerAuthStart = DateTime.Now;
                }

                #region Check If There Was An Exception In Process of Login Form
                Exception? formException = null;
                // A login-form exception is taken and cleared under its lock, so it is thrown once
                // and ends this login instead of leaking into the next one.
                lock(Utilities.LockIrisLoginFormException)
                {
                    if(Utilities.IrisLoginFormException != null)
                    {
                        formException = Utilities.IrisLoginFormException;
                        Utilities.IrisLoginFormException = null;
                    }
                }
                if(formException != null)
                {
                    throw formException;
                }
                #endregion

                ResourceBookingRecordDTO? currentBooking;

                #region BTOKEN
                // The btoken flow applies when there is no auth key and a booking is set; the
                // check on the booking guards the dereferences of _loginTimerBooking below.
                if(_loginTimerAuthKeyRToken == Guid.Empty && _loginTimerBooking != null)  // btoken...
                {
                    _defaultLogger.Trace($"ENTER Logic in OnLoginTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) for btoken");

                    // The booking check runs when the counter is 3, 6, 9 and so on, which is every
                    // 36 seconds once polling has started; counter 0 is excluded by the first
                    // condition.
                    if(_loginTimerCounter > 0 && _loginTimerCounter % 3 == 0)  // Every 3rd tick AND not at the first tick...
                    {
                        // Check if there is new current booking at Distribution Engine => Yes, throw NewBookingWarningException...
                        currentBooking = null;
                        try {
                            // A failed lookup falls back to the login booking itself, so a network
                            // error passes the GUID comparison and never counts as a change.
                            currentBooking = await GetCurrentBookingAsync();
                        }
                        catch { currentBooking = _loginTimerBooking; }  // a failed check keeps the booking until the next one
                        if(currentBooking != null)
                        {
                            // A different booking GUID ends the login with
                            // NewBookingWarningException, which carries the new booking for the
                            // caller.
                            if(currentBooking.BookingGuid != _loginTimerBooking.BookingGuid)
                            {
                                throw new NewBookingWarningException(currentBooking, "Booking is not valid anymore. There is new booking.", "Invalid Booking");
                            }
                        }
                        else
                        {
                            // A null result, which only a successful lookup returning no booking
                            // can produce, ends the login as an expired or deleted booking.
                            throw new ApplicationWarningException("Booking is not valid anymore. It has either expired or been deleted.", "Invalid Booking");
                        }
                    }

                    // A fresh key for each request has to come back as the user's SecurityKey,
                    // which ties the answer to this specific poll.
                    Guid key = Guid.NewGuid();
                    _loginTimerUser = await GetUserAsync(_loginTimerBooking.BookingGuid, key);
                    // A user ends the btoken flow, while a null user means nobody has
                    // authenticated yet.
                    if(_loginTimerUser != null)
                    {
                        if(_loginTimer != null)
                        {
                            _loginTimer.Stop();
                            _defaultLogger.Trace($"LoginTimer was stopped");
                        }
                        _loginTimerDone = true;
                    }
                    else
                    {
                        DateTime now = DateTime.Now;
                        // Once the booking's end time has passed, the login fails regardless of
                        // the timeout settings.
                        if(_loginTimerBooking.End <= now)  // End of booking...
                        {
                            throw new ApplicationWarningException("Current booking has ended.", "Invalid Booking");
                        }

                        // The whole-minute value of this span drives both the timeout and the
                        // per-minute reminders, for example 2 minutes 40 seconds counts as 2.
                        TimeSpan timeSpan = now - _loginTimerAuthStart;

                        _defaultLogger.Trace($"Timespan since authentication start for btoken is {(int)timeSpan.TotalMinutes}m{timeSpan.Seconds}s");

                        if(_loginTimerEnforceLogins == true)
                        {
                            // With a 5-minute limit, the timeout fires on the first tick at or
                            // after 5 full minutes since polling began.
                            if((int)timeSpan.TotalMinutes >= _authenticationTimeoutMinutes)  // enforcedLogins == TRUE => Timeout...
                            {
                                // A log-off requires enforced logins and, unless local admins are
                                // included, a user who is not a local admin; in every other
                                // timeout case the login fails with a warning.
                                if(_loginTimerEnforceLogins && (!ProcessInfo.IsUserInAdminGroup() || _loginTimerIncludeLocalAdmins))
                                {
                                    if(_loginTimerBooking.MisuseInfo != null && _loginTimerBooking.MisuseInfo.IsForceLogout)
                                    {
                                        string logOffMessage = "Final countdown reached.";
                                        throw new LogOffException(logOffMessage, false);
                                    }
                                }

                                throw new ApplicationWarningException(string.Format("Time limit of {0} minutes reached when retrieving authentication data from IRIS.", _authenticationTimeoutMinutes));
                            }
                            else if((int)timeSpan.TotalMinutes > _loginTimerMinutesBackup)
                            {
                                // With a limit of 5, the first tick after 1 minute queues "within
                                // next 4 minute(s)", and the backup becomes 1 so that the same
                                // minute does not queue the message again.
                                int diff = _authenticationTimeoutMinutes - (int)timeSpan.TotalMinutes;

                                string notification = string.Format("Please authenticate yourself within next {0} minute(s)!", diff.ToString());
                                lock(_lockLoginTimerNotification)
                                {
                                    _loginTimerNotification = notification;
                                }

                                _loginTimerMinutesBackup = (int)timeSpan.TotalMinutes;
                            }
                        }
                        else
                        {
                            // Without enforced logins there is no timeout, and a reminder is
                            // queued once for each new elapsed minute until the booking ends or a
                            // user appears.
                            if((int)timeSpan.TotalMinutes > _loginTimerMinutesBackup)
                            {
                                string notification = "Please authenticate yourself for current booking!";
                                lock(_lockLoginTimerNotification)
                                {
                                    _loginTimerNotification = notification;
                                }

                                _loginTimerMinutesBackup = (int)timeSpan.TotalMinutes;
                            }
                        }
                    }
                }
                #endregion

                #region Rtoken
                else if(_loginTimerAuthKeyRToken != Guid.Empty)
                {
                    // The rtoken flow applies whenever an auth key is set; polling waits for the
                    // auth log and watches for a new booking every third tick.
                    _defaultLogger.Trace($"ENTER Logic in OnLoginTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) for rtoken");

                    // Check if there is new current booking at Distribution Engine => Yes, throw NewBookingInfoException...
                    currentBooking = null;
                    // Unlike the btoken flow, a failed lookup here leaves currentBooking null, so
                    // an error is never mistaken for a new booking.
                    if(_loginTimerCounter > 0 && _loginTimerCounter % 3 == 0)   // Every 3rd tick AND not at the first tick...
                    {
                        try {
                            currentBooking = await GetCurrentBookingAsync();
                        }
                        catch {}
                    }

                    Guid key = Guid.NewGuid();
                    // GetAuthLogAsync returns null unless the log has a user who is a provider
                    // admin, has a booking, or has misuse info.
                    _loginTimerAuthLogDTO = await GetAuthLogAsync(_loginTimerAuthKeyRToken, key);
                    if(_loginTimerAuthLogDTO != null)
                    {
                        // Only a provider admin or an attached booking completes the login, so an
                        // auth log that carries just misuse info is kept but polling continues.
                        if((_loginTimerAuthLogDTO.User != null && _loginTimerAuthLogDTO.User.IsProviderAdmin) || _loginTimerAuthLogDTO.Booking != null)
                        {
                            if(_loginTimer != null)
                            {
                                _loginTimer.Stop();
                                _defaultLogger.Trace($"LoginTimer was stopped");
                            }
                            _loginTimerDone = true;
                            return;  // Finished!
                        }
                    }

                    // This check runs only after the auth log has not completed the login, so a
                    // login that finishes on the same tick is not overridden by a new booking.
                    if(currentBooking != null)  // If there is no booking, continue to get new login data from authlog!
                    {
                        throw new NewBookingInfoException(currentBooking, "There is new booking.");
                    }

                    TimeSpan timeSpan = DateTime.Now - _loginTimerAuthStart;

                    _defaultLogger.Trace($"Timespan since authentication start for rtoken is {(int)timeSpan.TotalMinutes}m{timeSpan.Seconds}s");

                    if(_loginTimerEnforceLogins == true)
                    {
                        // Without enforced logins the rtoken flow has no timeout and no reminders,
                        // so it ends only on a completed auth log, a new booking or an exception.
                        if((int)timeSpan.TotalMinutes >= _authenticationTimeoutMinutes)  // enforcedLogins == TRUE => Timeout...
                        {
                            // LatestValidBooking is read from Utilities and used only in the
                            // log-off decision below.
                            var latestBooking = Utilities.LatestValidBooking;

                            if(_loginTimerEnforceLogins && (!ProcessInfo.IsUserInAdminGroup() || _loginTimerIncludeLocalAdmins))
                            {
                                // A log-off follows when the auth log or the latest valid booking
                                // demands a forced logout, or when neither of them exists.
                                if((_loginTimerAuthLogDTO != null && _loginTimerAuthLogDTO.MisuseInfo != null && _loginTimerAuthLogDTO.MisuseInfo.IsForceLogout) ||
                                   (latestBooking != null && latestBooking.MisuseInfo != null && latestBooking.MisuseInfo.IsForceLogout) ||
                                   (_loginTimerAuthLogDTO == null && latestBooking == null))
                                {
                                    string logOffMessage = "Final countdown reached.";
                                    throw new LogOffException(logOffMessage, false);
                                }
                            }
                            
                            // A timeout that does not log off fails with the same warning as the
                            // btoken flow.
                            throw new ApplicationWarningException(string.Format("Time limit of {0} minutes reached when retrieving authentication data from IRIS.", _authenticationTimeoutMinutes));
                        }
                        else if((int)timeSpan.TotalMinutes > _loginTimerMinutesBackup)
                        {
                            int diff = _authenticationTimeoutMinutes - (int)timeSpan.TotalMinutes;

                            string notification = string.Format("Please authenticate yourself within next {0} minute(s)!", diff.ToString());
                            lock(_lockLoginTimerNotification)
                            {
                                _loginTimerNotification = notification;
                            }

                            _loginTimerMinutesBackup = (int)timeSpan.TotalMinutes;
                        }
                    }
                }
                #endregion

                else
                {
                    // This branch is reached only when there is no auth key and no booking at the
                    // same time.
                    throw new ApplicationException("Sorry, this should never happen! Exception in OnLoginTimer_Elapsed due to invalid parameters (not valid for btoken nor rtoken).");
                }
            }
        }
        #endregion

        #region CreateBtoken Region
        /// <summary>
        /// Encrypts the booking GUID's string form to produce the btoken used in the browser URL.
        /// </summary>
        private string CreateBtoken(ResourceBookingRecordDTO booking)
        {
            string encrypytedString = string.Empty;

            encrypytedString = IrisProtectedConfigurationProvider.SimpleCryptography.Encrypt(booking.BookingGuid.ToString(), "");

            return encrypytedString;
        }
        #endregion

        #region GetUser UserDTO Region
        /// <summary>
        /// Makes one poll request for the user tied to a booking. It returns null when the body is
        /// empty or deserializes to nothing, and it throws on a bad status or when the returned
        /// SecurityKey does not match the key sent.
        /// </summary>
        private async Task<UserDTO?> GetUserAsync(Guid bookingGuid, Guid key)
        {
            _defaultLogger.Trace($"BEGIN GetUser(Guid bookingGuid, Guid key)");

            UserDTO? user = null;

            //
            // Add requirement header
            //
            var request = new RestRequest
            {
                Method = Method.Get
            };
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());
            // The btoken endpoint template is used here, and the id and key segments below fill
            // its placeholders.
            request.Resource = _apiUrlBtoken;
            request.AddParameter("id", bookingGuid, ParameterType.UrlSegment);
            request.AddParameter("key", key, ParameterType.UrlSegment);

            ///
            /// Make the request to the resource, include the previously provisioned access token
            ///
            var response = _restClientApi.Execute(request);

            ///
            ///Check to see if response is valid
            ///
            if(response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(response));
            }

            ///
            /// Get JSON response
            ///
            if(!String.IsNullOrEmpty(response.Content))
            {
                // The response body is decrypted before deserialization, with the same
                // SimpleCryptography used to build the tokens.
                string jsonContent = IrisProtectedConfigurationProvider.SimpleCryptography.Decrypt(response.Content, "");

                ///
                /// Process response which is the requested JSON data for UserDTO
                ///
                user = JsonConvert.DeserializeObject<UserDTO>(jsonContent);
                if(user != null)
                {
                    // A SecurityKey that differs from the key of this request makes the whole
                    // login fail instead of accepting the answer.
                    if(user.SecurityKey != key)
                    {
                        throw new System.ApplicationException("Unexpected response when retrieving authentication data from IRIS.");
                    }

                    _defaultLogger.Debug(String.Format("User '{0}' was returned from /api/bookings/{{id}}/getauthuser.", user.Email));
                    _eventLogger.Info(String.Format("User '{0}' was returned from /api/bookings/{{id}}/getauthuser.", user.Email));
                }
                else
                {
                    _defaultLogger.Warn("No user was returned from /api/bookings/{id}/getauthuser!");
                    _eventLogger.Warn("No user was returned from /api/bookings/{id}/getauthuser!");
                }
            }

            _defaultLogger.Trace($"END GetUser(Guid bookingGuid, Guid key)");
            return user;
        }

        #endregion

        #region LoginAsync Region Start Iris Authentication On AuthLog
        /// <summary>
        /// Starts the rtoken login for a resource and returns the completed auth log. It logs
        /// whether that auth log included a user and rethrows anything the poll raised.
        /// </summary>
        public async Task<AuthLogDTO?> LoginAsync(Guid resourceGuid, bool enforceLogins, bool includeLocalAdmins, bool allowPostpone = false)
        {
            _defaultLogger.Trace($"BEGIN LoginAsync(Guid resourceGuid)");

            AuthLogDTO? authLog = null;
            try
            {
                ClockWindow.Reset();

                // This fresh auth key goes into the rtoken and also serves as the id of the auth
                // log that is polled.
                Guid authKey = Guid.NewGuid();

                // The auth key passed on to the poll must equal the one encrypted into this token,
                // otherwise the poll looks up the wrong auth log.
                string rtoken = CreateRtoken(resourceGuid, authKey);

                // The URL is built the same way as in the btoken overload, but with the rtoken
                // template.
                string browserURL = _restClient.Options.BaseUrl.AbsoluteUri.TrimEnd(new char[] { '/' }) + String.Format(_authUrlRtoken, Uri.EscapeDataString(rtoken));

                string logMessage1 = String.Format("Starting IRIS login window - URL: {0}", _restClient.Options.BaseUrl.AbsoluteUri.TrimEnd(new char[] { '/' }) + String.Format(_authUrlRtoken, Forms.ShowAppSettingsForm.GetCamouflagedValue(Uri.EscapeDataString(rtoken), 3, 30, 3)));
                _defaultLogger.Debug(logMessage1);
                _eventLogger.Info(logMessage1);

                #region Start Browser
                // The browser is started before polling begins, as in the btoken overload.
                Utilities.StartIrisAuthentication(browserURL, allowPostpone);
                #endregion

                // The returned auth log has a user who is a provider admin, or it has a booking,
                // because the poll only completes on those cases.
                authLog = await GetAuthLogTimerAsync(resourceGuid, enforceLogins, includeLocalAdmins, authKey);
                // The user check covers an auth log that completed through its booking, since the
                // log must then have a user to pass GetAuthLogAsync's filter.
                if(authLog != null && authLog.User != null)
                {
                    _defaultLogger.Debug(String.Format("User '{0}' was returned from /auth/?rtoken={{id}}.", authLog.User.Email));
                    _eventLogger.Info(String.Format("User '{0}' was returned from /auth/?rtoken={{id}}.", authLog.User.Email));
                }
                else
                {
                    _defaultLogger.Warn("No user was returned from /auth/?rtoken={id}!");
                    _eventLogger.Warn("No user was returned from /auth/?rtoken={id}!");
                }
            }
            finally
            {
                _defaultLogger.Trace($"END LoginAsync(Guid resourceGuid)");
            }
            return authLog;
        }
        #endregion

        #region CreateRtoken Region
        /// <summary>
        /// Encrypts the resource GUID and the auth key joined by "_", in the form
        /// "&lt;resource&gt;_&lt;authKey&gt;", to produce the rtoken.
        /// </summary>
        private string CreateRtoken(Guid resourceGuid, Guid authKey)
        {
            string encrypytedString = string.Empty;

            encrypytedString = IrisProtectedConfigurationProvider.SimpleCryptography.Encrypt(resourceGuid.ToString() + "_" + authKey.ToString(), "");

            return encrypytedString;
        }
        #endregion

        #region GetAuthLog AuthLogDTO Region
        /// <summary>
        /// Makes one poll request for the auth log created under authKey. It verifies that both the
        /// log's AuthKey and its user's SecurityKey match this request, and it returns null when
        /// the log is not yet usable.
        /// </summary>
        private async Task<AuthLogDTO?> GetAuthLogAsync(Guid authKey, Guid key)
        {
            _defaultLogger.Trace($"BEGIN GetAuthLog(Guid authKey, Guid key)");

            AuthLogDTO? authLog = null;

            //
            // Add requirement header
            //
            var request = new RestRequest
            {
                Method = Method.Get
            };
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());
            request.Resource = _apiUrlRtoken;
            // The auth key fills {id}, so the URL addresses the auth log and not the resource.
            request.AddParameter("id", authKey, ParameterType.UrlSegment);
            request.AddParameter("key", key, ParameterType.UrlSegment);

            ///
            /// Make the request to the resource, include the previously provisioned access token
            ///
            var response = _restClientApi.Execute(request);

            ///
            ///Check to see if response is valid
            ///
            if(response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(response));
            }

            ///
            /// Get JSON response
            ///
            if(!String.IsNullOrEmpty(response.Content))
            {
                string jsonContent = IrisProtectedConfigurationProvider.SimpleCryptography.Decrypt(response.Content, "");

                ///
                /// Process response which is the requested JSON data for AuthLogDTO
                ///
                authLog = JsonConvert.DeserializeObject<AuthLogDTO>(jsonContent);
                if(authLog != null)
                {
                    _defaultLogger.Trace($"AuthLog was returned in GetAuthLog(Guid authKey, Guid key)");

                    // A mismatched AuthKey, or a user whose SecurityKey differs from this
                    // request's key, throws and ends the login.
                    if(authLog.AuthKey != authKey || (authLog.User != null && (authLog.User.SecurityKey != key)))
                    {
                        throw new System.ApplicationException("Unexpected response when retrieving authentication data from IRIS.");
                    }

                    // Logs without a user are discarded, as are logs whose user is not a provider
                    // admin and that have neither a booking nor misuse info.
                    if(authLog.User != null)
                    {
                        if(!authLog.User.IsProviderAdmin && authLog.Booking == null && authLog.MisuseInfo == null)
                        {
                            authLog = null;
                        }
                    }
                    else
                    {
                        authLog = null;
                    }
                }
            }

            _defaultLogger.Trace($"END GetAuthLog(Guid authKey, Guid key)");
            return authLog;
        }
        #endregion
    }
    #endregion
}
