/*
 * Holds the agent settings the watchdog needs to end bookings: the API address and its exceptions,
 * client credentials, HTTPS enforcement, the switch for ending sessions, and web proxy options. It
 * performs no validation.
 */
using System.Collections.Generic;

namespace IrisWatchdogService.Entities
{
    /// <summary>
    /// The agent's settings as the watchdog service reads them from the agent's configuration file.
    /// </summary>
    public class AppSettings
    {
        public string IrisBaseUrl { get; set; }
        public string IrisApiUrl { get; set; }
        /// <summary>
        /// A comma-separated list of domains. When IrisBaseUrl contains one of them right after
        /// "://", the watchdog calls IrisBaseUrl instead of IrisApiUrl.
        /// </summary>
        public string IrisApiUrlExcludedDomains { get; set; }
        public string IrisClientId { get; set; }
        public string IrisClientSecret { get; set; }
        public bool AgentEnforceSSL { get; set; }
        public bool AgentTriggerEndSession { get; set; }
        public bool LdapEnabled { get; set; }
        public bool WebProxyEnabled { get; set; }
        public string WebProxyAddress { get; set; }
        public string WebProxyScriptLocation { get; set; }
        public bool WebProxyAutoDetect { get; set; }
        public bool WebProxySystemDefault { get; set; }
        public List<string> WebProxyBypassList { get; set; }
    }
}
