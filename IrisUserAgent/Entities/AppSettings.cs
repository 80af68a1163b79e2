/*
 * Holds the agent's configuration and derives ready-to-use forms from the raw strings. The base
 * URL is validated and normalised, and the API URL is replaced by that base URL when the base URL
 * contains "://" followed by an excluded domain. The proxy bypass setting becomes anchored regular
 * expressions, and the multi-line process-monitoring text is parsed into name and display-name
 * pairs. Every derived property reads the raw values on each call, except the process list, which
 * is parsed once and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace IrisUserAgent.Entities
{
    public class AppSettings
    {
        public string IrisBaseUrl { get; set; }

        /// <summary>
        /// Returns IrisBaseUrl, but enforce SSL (force HTTPS), if AgentEnforceSSL flag is true.
        /// </summary>
        public string IrisBaseUrlSafe
        {
            // Null or empty is returned unchanged. Any other value must parse as an absolute http
            // or https URI, or a UriFormatException is thrown, which also reaches callers of
            // IrisApiUrlSafe. The whole string, path included, is lower-cased.
            get
            {
                string irisBaseUrl = IrisBaseUrl;
                if (!string.IsNullOrEmpty(irisBaseUrl))
                {
                    if (Uri.TryCreate(irisBaseUrl, UriKind.Absolute, out Uri uri)
                            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        irisBaseUrl = irisBaseUrl.ToLower(); // All lower-case (clean up remote configuration)
                        if (AgentEnforceSSL && irisBaseUrl.StartsWith("http://"))
                        {
                            irisBaseUrl = irisBaseUrl.Replace("http://", "https://");
                        }
                    }
                    else
                    {
                        // Uri is not valid - throw exception
                        throw new UriFormatException(string.Format("Invalid URI '{0}' detected.", irisBaseUrl));
                    }
                }
                return irisBaseUrl;
            }
        }

        public string IrisApiUrl { get; set; }

        public string IrisApiUrlExcludedDomains { get; set; }

        /// <summary>
        /// Splits on commas without dropping empty or blank entries; IrisApiUrlSafe trims each
        /// entry and skips the blank ones. A new list is built on every access.
        /// </summary>
        private List<string> IrisApiUrlExcludedDomainsList
        {
            get
            {
                // Build comma-separated URLs list
                List<string> irisApiUrlExcludedDomainsList = new List<string>();
                if (!string.IsNullOrEmpty(IrisApiUrlExcludedDomains))
                {
                    irisApiUrlExcludedDomainsList = IrisApiUrlExcludedDomains.Split(',').ToList();
                }

                return irisApiUrlExcludedDomainsList;
            }

        }

        public string IrisApiUrlSafe
        {
            get
            {
                string apiUrl = IrisApiUrl;
                if (!string.IsNullOrEmpty(IrisBaseUrl) && IrisApiUrlExcludedDomainsList.Count > 0)
                {
                    foreach (string domain in IrisApiUrlExcludedDomainsList)
                    {
                        // Check whether one of the excluded domains is found in the BaseUrl
                        // If so, apply the BaseUrl as well
                        if (!string.IsNullOrEmpty(domain.Trim()))
                        {
                            var protocolString = "://" + domain.Trim();
                            var isDomainExcluded = IrisBaseUrl.Contains(protocolString);
                            if (isDomainExcluded)
                            {
                                apiUrl = IrisBaseUrlSafe;
                                break;
                            }
                        }
                    }
                }

                return apiUrl;
            }
        }

        public string IrisClientId { get; set; }
        public string IrisClientSecret { get; set; }
        public bool AgentEnforceSSL { get; set; }
        public bool AgentEnableAuth { get; set; }
        public bool AgentEnforceLogins { get; set; }
        public bool AgentIncludeLocalAdmins { get; set; }
        public bool AgentRequireBookingIfUsed { get; set; }
        public bool AgentStealthMode { get; set; }
        public bool AgentSendEmailExpired { get; set; }
        public bool AgentTriggerEndSession { get; set; }
        public bool AgentShowClock { get; set; }
        public bool AgentDarkMode { get; set; }
        public double AgentClockScalingFactor { get; set; }
        public bool AgentKeepCalendarOpen { get; set; }
        public int AgentMaxMinutesPostpone { get; set; }
        public bool AgentAllowPostpone { get; set; }
        public string AgentUnlockPassword { get; set; }
        public string AgentLoggingLevel { get; set; }
        public string AgentWebProxyBypassList { get; set; }
        public string WebProxyAddress { get; set; }
        public string WebProxyScriptLocation { get; set; }
        public bool WebProxyAutoDetect { get; set; }
        public bool WebProxySystemDefault { get; set; }
        public bool WebProxyEnabled { get; set; }

        /// <summary>
        /// Turns comma-separated wildcard patterns into anchored regular expressions, rebuilt on
        /// every access. Dots are escaped before stars are replaced, so the dot inside the inserted
        /// character class is not escaped a second time. For example, " *.corp.local" trims to
        /// "*.corp.local", becomes "*\.corp\.local", then "[\w-\.]+\.corp\.local", and finally
        /// "^[\w-\.]+\.corp\.local$". An entry made only of spaces survives the split and becomes
        /// "^$".
        /// </summary>
        public List<string> WebProxyBypassList
        {
            get 
            {
                // Build comma-separated services list
                List<string> setting = new List<string>();
                if (!string.IsNullOrEmpty(AgentWebProxyBypassList))
                {
                    setting = AgentWebProxyBypassList.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                // Replace '.' and '*'
                // This apparently (double) escapes for use in a regex
                if (setting.Count > 0)
                {
                    for (int i = 0; i < setting.Count; i++)
                    {
                        string item = setting[i].Trim();
                        if(item.Contains("."))
                        {
                            item = item.Replace(".", "\\.");
                        }
                        if(item.Contains("*"))
                        {
                            item = item.Replace("*", "[\\w-\\.]+");
                        }
                        item = string.Format("^{0}$", item);
                        setting[i] = item;
                    }
                }

                return setting;
            }
        }

        public string LdapConnection { get; set; }
        public string LdapSearchFilter { get; set; }
        public string LdapEmailAttribute { get; set; }
        public bool LdapEnabled { get; set; }

        public string ProcessMonitoring { get; set; }
        private List<ProcessMonitoringItem> _processMonitoringItems;
        /// <summary>
        /// Parsed on first access and cached, so later changes to ProcessMonitoring are not seen by
        /// the same instance. Lines are split on Environment.NewLine, and each non-blank line is
        /// either "name" or "name;display text".
        /// </summary>
        public List<ProcessMonitoringItem> ProcessMonitoringItems
        {
            get 
            {
                if (_processMonitoringItems == null)
                {
                    _processMonitoringItems = new List<ProcessMonitoringItem>();
                    if(!string.IsNullOrEmpty(ProcessMonitoring))
                    {
                        string[] setting = ProcessMonitoring.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string item in setting)
                        {
                            var itemTrimmed = item.Trim();
                            if (!string.IsNullOrEmpty(itemTrimmed))
                            {
                                var processItem = new ProcessMonitoringItem();
                                // Process process name and optional display text
                                if (itemTrimmed.Contains(";"))
                                {
                                    // Only the first semicolon splits the line, so any later
                                    // semicolons stay in the display text. A line whose part
                                    // before the semicolon is blank is skipped. For example, "
                                    // reportgen.EXE ; Reports " gives ProcessName "reportgen" and
                                    // DisplayName "Reports", and "reportgen.exe;" gives
                                    // "reportgen" for both.
                                    string processName = itemTrimmed.Substring(0, itemTrimmed.IndexOf(";")).Trim();
                                    if (!string.IsNullOrEmpty(processName))
                                    {
                                        // Check whether the specified process name ends with ".exe"
                                        if (processName.ToLower().EndsWith(".exe"))
                                        {
                                            // Yes - remove it.
                                            processName = processName.Substring(0, processName.Length - 4);
                                        }

                                        // Set process name
                                        processItem.ProcessName = processName;

                                        // Process display text
                                        string displayName = itemTrimmed.Substring(itemTrimmed.IndexOf(";") + 1).Trim();
                                        processItem.DisplayName = !string.IsNullOrEmpty(displayName) ? displayName : processName;

                                        // Store processItem
                                        _processMonitoringItems.Add(processItem);
                                    }
                                }
                                else
                                {
                                    // Check whether the specified process name ends with ".exe"
                                    if (itemTrimmed.ToLower().EndsWith(".exe"))
                                    {
                                        // Yes - remove it.
                                        itemTrimmed = itemTrimmed.Substring(0, itemTrimmed.Length - 4);
                                    }

                                    // Without a semicolon, the trimmed line minus any ".exe"
                                    // suffix (matched in any case) is used as both the name and
                                    // the display text.
                                    processItem.ProcessName = itemTrimmed;
                                    processItem.DisplayName = itemTrimmed;
                                    _processMonitoringItems.Add(processItem);
                                }
                            }
                        }
                    }
                }

                return _processMonitoringItems;
            }
        }

    }

    /// <summary>
    /// One parsed monitoring entry, whose ProcessName has no ".exe" suffix and whose DisplayName
    /// falls back to ProcessName.
    /// </summary>
    public class ProcessMonitoringItem
    {
        public string ProcessName { get; set; }
        public string DisplayName { get; set;}
    }

}
