/*
 * Wraps the Iris REST API for one configured resource. The constructor checks the settings, trims
 * the base URLs, picks an optional system proxy and builds a single RestClient that every call
 * shares. Each public method builds a request and gets a bearer token from GetAccessTokenAsync. It
 * then fills the {id} segment, runs the request and counts only 200 or 302 as success, throwing
 * otherwise. GetAccessTokenAsync keeps the token in _authorizationToken and posts a
 * client-credentials request to sts/oauth/token only when no token is held or the held one is
 * within 30 seconds of expiry. ReadUpdateAccessToken then parses the reply through
 * GetDataFromResponse and replaces the held token.
 */
using IrisUserAgent.BLL;
using IrisUserAgent.Entities;
using IrisUserAgent.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace IrisUserAgent.Iris
{
    public class IrisApiClient
    {
        private readonly Entities.AppSettings _appSettings;

        /// <summary>
        /// Credentials from settings. Every token request sends both, and most endpoints also send
        /// the client id as the {id} of the resource.
        /// </summary>
        private readonly string _configClientId;
        private readonly string _configClientSecret;
        private readonly RestClient _restClientApi;
        private readonly string _baseUrl;
        private readonly IWebProxy _webProxy;
        /// <summary>
        /// Separate auth client, built in the constructor from the auth base URL with the same
        /// credentials, proxy and timeout.
        /// </summary>
        private readonly IrisAuthClient _irisAuthClient;
        /// <summary>
        /// Held token state. It is null until the first successful token request, and
        /// ReadUpdateAccessToken replaces it on each refresh.
        /// </summary>
        private AuthorizationState _authorizationToken;

        public RestClient RestClient
        {
            get { return _restClientApi; }
        }

        public string BaseUrl
        {
            get { return _baseUrl; }
        }

        public IWebProxy WebProxy
        {
            get { return _webProxy; }
        }

        /// <summary>
        /// A held token counts as expired this many seconds before its real expiry; with expires_in
        /// 3600 it is reused for 3570 seconds.
        /// </summary>
        private int _authorizationExpirationThresholdSeconds = 30;

        public IrisApiClient(Entities.AppSettings appSettings, int authenticationTimeoutMinutes)
        {
            // All three values must be non-empty before anything is built, otherwise
            // AppSettingsException is thrown and no client exists.
            if (string.IsNullOrEmpty(appSettings.IrisBaseUrl) || string.IsNullOrEmpty(appSettings.IrisClientId) || string.IsNullOrEmpty(appSettings.IrisClientSecret))
            {
                throw new AppSettingsException("Missing settings!");
            }
            _appSettings = appSettings;
            _configClientId = appSettings.IrisClientId;
            _configClientSecret = appSettings.IrisClientSecret;

            Guid g;
            // The client id must also parse as a GUID; a non-empty value such as a plain name
            // passes the check above but fails here.
            if (Guid.TryParse(appSettings.IrisClientId, out g) == false)
            {
                throw new AppSettingsException("Value of 'IRIS GUID' could not be parsed to valid GUID!");
            }

            // At most one trailing slash is removed, so 'x/' becomes 'x' while 'x//' stays 'x/'.
            // Request resources are then appended as relative paths.
            string baseUrl = appSettings.IrisApiUrlSafe;
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Remove(baseUrl.Length - 1);
            }
            RestClientOptions options = new RestClientOptions(baseUrl);
            _baseUrl = baseUrl;
            _webProxy = null;
            // A proxy is used only when settings enable it. It is the system default proxy with
            // the process's default credentials, and when the system reports none the options stay
            // without a proxy.
            if (appSettings.WebProxyEnabled == true)
            {
                _webProxy = WebRequest.DefaultWebProxy;
                if (_webProxy != null)
                {
                    _webProxy.Credentials = CredentialCache.DefaultCredentials;
                }
            }

            if (_webProxy != null)
            {
                options.Proxy = _webProxy;
            }

            // This one client serves all API calls and also the token request, so the token path
            // is resolved against the API base URL as well.
            _restClientApi = new RestClient(options, null, null, false);

            // The auth base URL is trimmed the same way before being handed to IrisAuthClient
            // together with the API URL.
            string irisBaseUrl = appSettings.IrisBaseUrlSafe;
            if (irisBaseUrl.EndsWith("/"))
            {
                irisBaseUrl = irisBaseUrl.Remove(irisBaseUrl.Length - 1);
            }

            _irisAuthClient = new IrisAuthClient(irisBaseUrl, baseUrl, _configClientId, _configClientSecret, authenticationTimeoutMinutes, _webProxy);
        }

        #region Public Methods

        /// <summary>
        /// Returns the bookings current for this resource. A 200 or 302 is success; any other
        /// status, 404 included, throws InvalidOperationException with text from
        /// Utilities.GetErrorDetails.
        /// </summary>
        public async Task<IEnumerable<ResourceBookingRecordDTO>> GetCurrentBookingsAsync()
        {
            var request = new RestRequest();
            request.Method = Method.Get;
            // Awaiting the token first may send a token request before this one, and any exception
            // it throws reaches the caller unchanged; every method below does the same.
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/resources/{id}/currentbookings";
            // The configured client id fills {id}, so the resource is addressed by the same GUID
            // used to authenticate.
            request.AddParameter("id", _configClientId, ParameterType.UrlSegment);

            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if(restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
            IEnumerable<ResourceBookingRecordDTO> result = JsonConvert.DeserializeObject<IEnumerable<ResourceBookingRecordDTO>>(restResponse.Content);

            return result;
        }
        /// <summary>
        /// Fetches the resource record for the configured client id, with the same success rule as
        /// the booking calls.
        /// </summary>
        public async Task<ResourceDTO> GetResourceAsync()
        {
            var request = new RestRequest();
            request.Method = Method.Get;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/resources/{id}";
            request.AddParameter("id", _configClientId, ParameterType.UrlSegment);

            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
            ResourceDTO result = JsonConvert.DeserializeObject<ResourceDTO>(restResponse.Content);

            return result;
        }
        /// <summary>
        /// Asks the server to end the booking at once; a null booking returns without sending
        /// anything.
        /// </summary>
        public async Task EndBookingSessionAsync(ResourceBookingRecordDTO booking, bool byAgent = false)
        {
            if (booking != null) 
            {
                var request = new RestRequest();
                request.Method = Method.Post;
                request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

                //url
                request.Resource = "api/bookings/{id}/endnow";
                request.AddParameter("id", booking.BookingGuid, ParameterType.UrlSegment);
                // The byAgent flag is added only when true, so passing false and omitting it send
                // the same request.
                if (byAgent)
                {
                    request.AddParameter("byAgent", true, ParameterType.QueryString);
                }
                //execution
                var restResponse = await _restClientApi.ExecuteAsync(request);
                if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
                {
                    // if 403 -> return value is explanation why session cannot be ended yet.
                    if (restResponse.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // The body text becomes the warning message; an empty body falls back to
                        // the generic error details.
                        string msg = restResponse.Content;
                        if (string.IsNullOrEmpty(msg) == true)
                        {
                            msg = Utilities.GetErrorDetails(restResponse);
                        }
                        // A 403 surfaces as ApplicationWarningException instead of
                        // InvalidOperationException.
                        throw new ApplicationWarningException(msg, "End Session forbidden");
                    }

                    throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
                }
            }
        }
        /// <summary>
        /// PUT whose reply body is parsed as a JSON boolean and returned. BookingGuid is read
        /// unconditionally, so booking must not be null.
        /// </summary>
        public async Task<bool> SendEmailExpiredAsync(ResourceBookingRecordDTO booking)
        {
            var request = new RestRequest();
            request.Method = Method.Put;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/bookings/{id}/sendemailexpired";
            request.AddParameter("id", booking.BookingGuid, ParameterType.UrlSegment);
            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
            bool result = JsonConvert.DeserializeObject<bool>(restResponse.Content);

            return result;
        }
        /// <summary>
        /// Returns the admin entries of this resource, each lowercased.
        /// </summary>
        public async Task<List<string>> GetProviderAdminsAsync()
        {
            List<string> result = new List<string>();
            
            var request = new RestRequest();
            request.Method = Method.Get;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/resources/{id}/admins";
            request.AddParameter("id", _configClientId, ParameterType.UrlSegment);

            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
            // The body is decrypted with SimpleCryptography first, and only the decrypted text is
            // parsed as a JSON list of strings.
            result = JsonConvert.DeserializeObject<List<string>>(IrisProtectedConfigurationProvider.SimpleCryptography.Decrypt(restResponse.Content,""));
            // ConvertAll builds a new list with each entry lowercased, so 'Ab' becomes 'ab'; an
            // empty list is returned as it is.
            if (result.Count > 0)
            {
                result = result.ConvertAll(p => p.ToLower());
            }
            return result;
        }
        /// <summary>
        /// Fetches one user; the numeric id is placed in the {id} segment.
        /// </summary>
        public async Task<UserDTO> GetUserAsync(int userId)
        {
            var request = new RestRequest();
            request.Method = Method.Get;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/users/{id}";
            request.AddParameter("id", userId, ParameterType.UrlSegment);

            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
            UserDTO result = JsonConvert.DeserializeObject<UserDTO>(restResponse.Content);

            return result;
        }

        /// <summary>
        /// Returns a single next booking for this resource, while GetNextBookingsAsync below
        /// returns a collection from the nextbookings endpoint.
        /// </summary>
        public async Task<ResourceBookingRecordDTO> GetNextBookingAsync()
        {
            var request = new RestRequest();
            request.Method = Method.Get;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/resources/{id}/nextbooking";
            request.AddParameter("id", _configClientId, ParameterType.UrlSegment);

            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
            ResourceBookingRecordDTO result = JsonConvert.DeserializeObject<ResourceBookingRecordDTO>(restResponse.Content);

            return result;
        }

        public async Task<IEnumerable<ResourceBookingRecordDTO>> GetNextBookingsAsync()
        {
            var request = new RestRequest();
            request.Method = Method.Get;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/resources/{id}/nextbookings";
            request.AddParameter("id", _configClientId, ParameterType.UrlSegment);

            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
            IEnumerable<ResourceBookingRecordDTO> result = JsonConvert.DeserializeObject< IEnumerable<ResourceBookingRecordDTO>>(restResponse.Content);

            return result;
        }

        /// <summary>
        /// Uses the booking GUID given by the caller rather than the configured client id.
        /// </summary>
        public async Task<ResourceBookingRecordDTO> GetBookingAsync(Guid id)
        {
            var request = new RestRequest();
            request.Method = Method.Get;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/bookings/{id}";
            request.AddParameter("id", id, ParameterType.UrlSegment);

            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
            ResourceBookingRecordDTO result = JsonConvert.DeserializeObject<ResourceBookingRecordDTO>(restResponse.Content);

            return result;
        }
        /// <summary>
        /// Pings the resource for the given clientId, which may differ from the configured one. The
        /// method returns true or throws, never false.
        /// </summary>
        public async Task<bool> SendApiPingAsync(string clientId, int timeoutSeconds = 0)
        {
            var request = new RestRequest();
            request.Method = Method.Get;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/resources/{id}/ping";
            request.AddParameter("id", clientId, ParameterType.UrlSegment);
            // A positive value sets a per-request timeout, so 5 gives a five-second limit; 0 or a
            // negative value keeps the client default.
            if (timeoutSeconds > 0)
            {
                request.Timeout = new TimeSpan(0, 0, timeoutSeconds);
            }

            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }

            return true;
        }

        /// <summary>
        /// Records a log entry for the booking; the result is only success or an exception.
        /// </summary>
        public async Task InsertLogAsync(ResourceBookingRecordDTO booking)
        {
            var request = new RestRequest();
            request.Method = Method.Put;
            request.AddHeader("Authorization", "Bearer " + await GetAccessTokenAsync());

            //url
            request.Resource = "api/bookings/{id}/insertlog";
            request.AddParameter("id", booking.BookingGuid, ParameterType.UrlSegment);
            request.AddParameter("checkended", 1, ParameterType.QueryString); //send always

            //execution
            var restResponse = await _restClientApi.ExecuteAsync(request);
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.Found)
            {
                // A 410 Gone is raised as EndSessionException instead of the generic
                // InvalidOperationException.
                if(restResponse.StatusCode == HttpStatusCode.Gone)
                    throw new EndSessionException("Current booking has expired.");
                throw new InvalidOperationException(Utilities.GetErrorDetails(restResponse));
            }
        }
        #endregion Public Methods



        #region Private methods

        /// <summary>
        /// Gets the access token from API.
        /// 
        /// </summary>
        /// <returns>The access token.</returns>
        private async Task<string> GetAccessTokenAsync()
        {
            string scope = "resources";
            //ako mame token neskoncil, zkusi jej znovu pouzit
            if (_authorizationToken != null)
            {
                // With an expiry, the token is reused only while now is before expiry minus the
                // threshold; expiry 12:00:00 allows reuse until 11:59:30.
                if (_authorizationToken.AccessTokenExpirationUtc.HasValue)
                {
                    DateTime utc = DateTime.UtcNow;
                    DateTime tokenEndAsThreshold = ((DateTime)_authorizationToken.AccessTokenExpirationUtc).AddSeconds(-_authorizationExpirationThresholdSeconds);
                    if (tokenEndAsThreshold > utc)
                    {
                        return _authorizationToken.AccessToken;
                    }
                }
                else
                {
                    // With no expiry (a missing, zero or unparseable expires_in), the held token
                    // is reused for the life of this instance.
                    return _authorizationToken.AccessToken;
                }
            }

            // Client-credentials grant sent as form fields with the fixed "resources" scope.
            var request = new RestRequest("sts/oauth/token", Method.Post);
            request.AddHeader("accept", "application/json");
            request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
            request.AddParameter("client_id", _configClientId, ParameterType.GetOrPost);
            request.AddParameter("client_secret", _configClientSecret, ParameterType.GetOrPost);
            request.AddParameter("scope", scope, ParameterType.GetOrPost);

            var restResponse = await _restClientApi.ExecuteSafeAsync<Dictionary<string, string>>(request);
            // A 401 is reported as ArgumentException about the credentials. Any other status
            // except 200 and 304 becomes InvalidOperationException prefixed with the status code,
            // with the transport exception as inner exception when there is one.
            if (restResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new ArgumentException("Invalid clientid, secret or domain!");
            }
            if (restResponse.StatusCode != HttpStatusCode.OK && restResponse.StatusCode != HttpStatusCode.NotModified)
            {
                if (restResponse.ErrorException != null)
                    throw new InvalidOperationException($"{restResponse.StatusCode} - {Utilities.GetErrorDetails(restResponse)}", restResponse.ErrorException);
                throw new InvalidOperationException($"{restResponse.StatusCode} - {Utilities.GetErrorDetails(restResponse)}");
            }

            string result = ReadUpdateAccessToken(restResponse);
            return result;
        }

        /// <summary>
        /// Reads one string from the token reply, first from the typed Data dictionary and, only
        /// when Data is null, from Content parsed as a JSON object. A missing key, a non-object
        /// body or empty content gives an empty string. When Data exists but lacks the key, Content
        /// is not checked.
        /// </summary>
        private static string GetDataFromResponse(RestResponse<Dictionary<string, string>> restResponse, string key)
        {
            string result = string.Empty;
            if (restResponse.Data != null)
            {
                if (restResponse.Data.ContainsKey(key) == true)
                {
                    result = restResponse.Data[key];
                }
            }
            else if (string.IsNullOrEmpty(restResponse.Content) == false)
            {
                object commandObject = JsonConvert.DeserializeObject(restResponse.Content);
                if (commandObject != null && commandObject is JObject)
                {
                    JObject jObj = (JObject)commandObject;
                    if (jObj.ContainsKey(key) == true)
                    {
                        // Value<string> also turns a non-string token into text, so the number
                        // 3600 is read as "3600".
                        result = jObj[key].Value<string>();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Requires access_token, works out an optional expiry from expires_in, then stores both as
        /// the new held token.
        /// </summary>
        private string ReadUpdateAccessToken(RestResponse<Dictionary<string, string>> restResponse)
        {
            string accessToken = GetDataFromResponse(restResponse, "access_token");
            if (string.IsNullOrEmpty(accessToken) == true)
            {
                throw new ApplicationException("The 'access_token' was not provided by 'sts/oauth/token' endpoint!");
            }

            DateTime? accessTokenExpirationUtc = null;
            int expiresIn;
            string expires_in = GetDataFromResponse(restResponse, "expires_in");
            // Only a positive integer counts: "3600" gives now plus 3600 seconds, while "0", "-5"
            // or "3600.5" leave the expiry null.
            if (string.IsNullOrEmpty(expires_in) == false &&
                int.TryParse(expires_in, out expiresIn) == true && expiresIn > 0)
            {
                accessTokenExpirationUtc = DateTime.UtcNow.AddSeconds(expiresIn);
            }

            //authorization response
            _authorizationToken = new AuthorizationState(accessToken, accessTokenExpirationUtc);
            return accessToken;
        }
        #endregion

    }
}
