/*
 * Runs as a Windows service that stores session booking logs arriving through the interop Server
 * and, when a Windows session logs off, ends that session's bookings through the IRIS web API.
 * OnStart loads the settings before it subscribes to the Server and starts the pipe, because
 * EndBookingNow reads _appSettings. Logs are written by the receive callback and drained by logoff
 * events. Ending a booking first obtains a client-credentials OAuth token, then posts to the
 * booking's endnow endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using IrisUserAgentInterop.Entities;
using NLog;
using Server = IrisUserAgentInterop.IrisWatchdogService.Server;

namespace IrisWatchdogService
{
    /// <summary>
    /// Windows service that receives the agents' session booking logs and ends
    /// the booking in IRIS once that Windows session logs off.
    /// </summary>
    public class WatchdogService : ServiceBase
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by SessionBookingLog.ID, so a log received again with the same ID replaces the
        /// earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, SessionBookingLog> _sessionBookingLogs = new ConcurrentDictionary<string, SessionBookingLog>();
        private Entities.AppSettings _appSettings;

        public static void Main(string[] args)
        {
            ServiceBase.Run(new WatchdogService());
        }

        public WatchdogService()
        {
            ServiceName = "IrisWatchdogService";
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            Server.SetupEventLog();
            // The first start argument overrides the configuration path; without it, the agent's
            // IrisUserAgent.exe.config beside the service executable is read.
            string appConfigPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IrisUserAgent.exe.config");
            _appSettings = BLL.AppSettings.GetAppSettings(appConfigPath);
            BLL.AppSettings.UpdateDefaultProxySettings(_appSettings);
            Server.SessionBookingLogReceived += OnSessionBookingLogReceived;
            Server.StartPipe();
            _logger.Info("Watchdog service started.");
        }

        protected override void OnStop()
        {
            Server.StopServer();
            _logger.Info("Watchdog service stopped.");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Only logoff acts; locking, disconnecting and other session changes leave the stored
            // logs alone.
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                EndSessionBookings(changeDescription.SessionId);
            }
        }

        public void OnSessionBookingLogReceived(SessionBookingLog sessionBookingLog, Exception exception, EventArgs e)
        {
            // A receive error is only logged, and nothing is stored for it.
            if (exception != null)
            {
                _logger.Error(exception);
                return;
            }
            _sessionBookingLogs[sessionBookingLog.ID] = sessionBookingLog;
            _logger.Info($"Session booking log received: session {sessionBookingLog.ID}, booking {sessionBookingLog.BookingGuid}.");
        }

        public void EndSessionBookings(int sessionId)
        {
            // The matches are copied with ToList before entries are removed. Each log is removed
            // even when AgentTriggerEndSession is false, so logs never accumulate, but the booking
            // is then left unchanged.
            foreach (var sessionBookingLog in _sessionBookingLogs.Values.Where(p => p.SessionId == sessionId).ToList())
            {
                _sessionBookingLogs.TryRemove(sessionBookingLog.ID, out _);
                if (!_appSettings.AgentTriggerEndSession)
                {
                    continue;
                }
                try
                {
                    EndBookingNow(sessionBookingLog.BookingGuid);
                    _logger.Info($"Booking {sessionBookingLog.BookingGuid} of session {sessionBookingLog.ID} has been ended.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Booking {sessionBookingLog.BookingGuid} of session {sessionBookingLog.ID} could not be ended.");
                }
            }
        }

        private void EndBookingNow(Guid bookingGuid)
        {
            // An empty IrisApiUrl falls back to IrisBaseUrl. Excluded-domain entries are trimmed,
            // and empty ones from a null setting or ",," are skipped.
            string apiUrl = string.IsNullOrEmpty(_appSettings.IrisApiUrl) ? _appSettings.IrisBaseUrl : _appSettings.IrisApiUrl;
            foreach (string domain in (_appSettings.IrisApiUrlExcludedDomains ?? string.Empty).Split(',').Select(p => p.Trim()))
            {
                if (!string.IsNullOrEmpty(domain) && _appSettings.IrisBaseUrl.Contains("://" + domain))
                {
                    apiUrl = _appSettings.IrisBaseUrl;
                }
            }
            if (_appSettings.AgentEnforceSSL)
            {
                apiUrl = Regex.Replace(apiUrl, "^http://", "https://", RegexOptions.IgnoreCase);
            }
            apiUrl = apiUrl.TrimEnd('/');

            using (var client = new WebClient())
            {
                // UploadValues sends a form-encoded POST. An error HTTP status makes WebClient
                // throw a WebException, which reaches the catch in EndSessionBookings.
                var token = client.UploadValues(apiUrl + "/sts/oauth/token", new NameValueCollection
                {
                    { "grant_type", "client_credentials" },
                    { "client_id", _appSettings.IrisClientId },
                    { "client_secret", _appSettings.IrisClientSecret },
                    { "scope", "resources" },
                });
                var accessToken = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(token)).Value<string>("access_token");
                // The same client and its Authorization header are reused for the endnow call, so
                // the token request must come first.
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
                client.UploadString(apiUrl + $"/api/bookings/{bookingGuid}/endnow?byAgent=true", "POST", string.Empty);
            }
        }
    }
}
