using IrisUserAgent.Entities;
using IrisUserAgent.Exceptions;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using NLog;

namespace IrisUserAgent.BLL
{
    public static class AppSettings
    {
        private static string _appFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        private static string _defaultIrisApiUrl = "https://agent-api.example";
        private static string _defaultIrisApiUrlExcludedDomains = "localhost,staging-host.example,facility-portal.example";

        #region get / save app settings
        /// <summary>
        /// Protects the appSettings section before reading. Without admin rights on an unprotected
        /// file, this throws AppSettingsException. Missing keys get defaults. Notifications are
        /// shown only when showWarnings is true.
        /// </summary>
        public static Entities.AppSettings GetAppSettings(bool includeProcessMonitoring = false, bool showWarnings = false, string iniIrisApiUrlExcludedDomains = "")
        {
            ProtectAppSettings();
            Entities.AppSettings settings = null; ;
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            var doc = XDocument.Parse(config.GetSection("appSettings").SectionInformation.GetRawXml());
            if (doc.Root.Element("EncryptedData") != null) // Mono returns a protected section's encrypted XML: use its decrypted settings
                doc = new XDocument(new XElement("appSettings", config.AppSettings.Settings.AllKeys.Select(k => new XElement("add", new XAttribute("key", k), new XAttribute("value", config.AppSettings.Settings[k].Value)))));
            // Each lookup takes the first add element with that key, so a duplicate key is
            // ignored. Every add element needs a key attribute, or .Value throws
            // NullReferenceException.
            var iris_baseUrl = doc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:BaseUrl").FirstOrDefault();
            var iris_apiUrl = doc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:ApiUrl").FirstOrDefault();
            var iris_apiUrlExcludedDomains = doc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:ApiUrlExcludedDomains").FirstOrDefault();
            var iris_clientid = doc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:ClientId").FirstOrDefault();
            var iris_clientsecret = doc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:ClientSecret").FirstOrDefault();
            var agent_enforceSSL = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:EnforceSSL").FirstOrDefault();
            var agent_enableAuth = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:EnableAuth").FirstOrDefault();
            var agent_enforceLogin = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:EnforceLogins").FirstOrDefault();
            var agent_includeLocalAdmins = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:IncludeLocalAdmins").FirstOrDefault();
            var agent_requireBookingIfUsed = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:RequireBookingIfUsed").FirstOrDefault();
            var agent_stealthMode = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:StealthMode").FirstOrDefault();
            var agent_sendEmailExpired = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:SendEmailExpired").FirstOrDefault();
            var agent_triggerEndSession = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:TriggerEndSession").FirstOrDefault();
            var agent_showClock = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:ShowClock").FirstOrDefault();
            var agent_darkMode = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:DarkMode").FirstOrDefault();
            var agent_keepCalendarOpen = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:KeepCalendarOpen").FirstOrDefault();
            var agent_clockScalingFactor = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:ClockScalingFactor").FirstOrDefault();
            var agent_allowPostpone = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:AllowPostpone").FirstOrDefault();
            var agent_maxMinutesPostpone = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:MaxMinutesPostpone").FirstOrDefault();
            var agent_unlockPassword = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:UnlockPassword").FirstOrDefault();
            var agent_loggingLevel = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:LoggingLevel").FirstOrDefault();
            var agent_webproxy_bypasslist = doc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:WebProxyBypassList").FirstOrDefault();
            var ldap_connection = doc.Descendants("add").Where(p => p.Attribute("key").Value == "ldap:Connection").FirstOrDefault();
            var ldap_searchfilter = doc.Descendants("add").Where(p => p.Attribute("key").Value == "ldap:SearchFilter").FirstOrDefault();
            var ldap_emailattribute = doc.Descendants("add").Where(p => p.Attribute("key").Value == "ldap:EmailAttribute").FirstOrDefault();
            var ldap_enabled = doc.Descendants("add").Where(p => p.Attribute("key").Value == "ldap:Enabled").FirstOrDefault();

            if(iris_apiUrl == null || iris_apiUrlExcludedDomains == null)
            {
                if(showWarnings)
                {
                    Utilities.ShowNotification(null, 21000, "Wrong configuration", "Settings for API URL are missing." + Environment.NewLine + "Please open and save the agent settings (which fixes this issue) or contact your local administrator.", ToolTipIcon.Warning);
                }
            }

            settings = new Entities.AppSettings
            {
                IrisBaseUrl = (iris_baseUrl != null) ? iris_baseUrl.Attribute("value").Value : string.Empty,
                IrisApiUrl = (iris_apiUrl != null) ? iris_apiUrl.Attribute("value").Value : _defaultIrisApiUrl,
            };
            // An empty value also falls back to the default, not only a missing key.
            if (string.IsNullOrEmpty(settings.IrisApiUrl))
            {
                settings.IrisApiUrl = _defaultIrisApiUrl;
            }
            string apiUrlExcludedDomains = (iris_apiUrlExcludedDomains != null) ? iris_apiUrlExcludedDomains.Attribute("value").Value : _defaultIrisApiUrlExcludedDomains;
            if (string.IsNullOrEmpty(apiUrlExcludedDomains))
            {
                apiUrlExcludedDomains = _defaultIrisApiUrlExcludedDomains;
            }
            // A non-empty ini value that differs wins for this result only. It reaches the config
            // file only if the caller later saves these settings.
            if (!string.IsNullOrEmpty(iniIrisApiUrlExcludedDomains) && apiUrlExcludedDomains != iniIrisApiUrlExcludedDomains)
            {
                if (showWarnings)
                {
                    Utilities.ShowNotification(null, 21000, "Mismatched setting", "A setting has been overridden locally, which need reconfiguration of IRIS Base & API URL." + Environment.NewLine + "Please reenter IRIS Base and test the connection before saving the agent settings. Contact your local administrator if necessary.", ToolTipIcon.Warning);
                }
                settings.IrisApiUrlExcludedDomains = iniIrisApiUrlExcludedDomains;
            }
            else
            {
                settings.IrisApiUrlExcludedDomains = apiUrlExcludedDomains;
            }
            settings.IrisClientId = (iris_clientid != null) ? iris_clientid.Attribute("value").Value : string.Empty;
            settings.IrisClientSecret = (iris_clientsecret != null) ? iris_clientsecret.Attribute("value").Value : string.Empty;
            // A flag is true only for the exact lowercase text "true", so "True" reads as false.
            // EnforceSSL defaults to true when the key is missing; the other flags default to
            // false.
            settings.AgentEnforceSSL = (agent_enforceSSL != null) ? agent_enforceSSL.Attribute("value").Value == "true" ? true : false : true;
            settings.AgentEnableAuth = (agent_enableAuth != null) ? agent_enableAuth.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentEnforceLogins = (agent_enforceLogin != null) ? agent_enforceLogin.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentIncludeLocalAdmins = (agent_includeLocalAdmins != null) ? agent_includeLocalAdmins.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentRequireBookingIfUsed = (agent_requireBookingIfUsed != null) ? agent_requireBookingIfUsed.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentStealthMode = (agent_stealthMode != null) ? agent_stealthMode.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentSendEmailExpired = (agent_sendEmailExpired != null) ? agent_sendEmailExpired.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentTriggerEndSession = (agent_triggerEndSession != null) ? agent_triggerEndSession.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentShowClock = (agent_showClock != null) ? agent_showClock.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentDarkMode = (agent_darkMode != null) ? agent_darkMode.Attribute("value").Value == "true" ? true : false : false;
            settings.AgentKeepCalendarOpen = (agent_keepCalendarOpen != null) ? agent_keepCalendarOpen.Attribute("value").Value == "true" ? true : false : false;
            double scalingFactor = double.MinValue;
            // The value is parsed with the current culture, matching the "N1" text written by
            // SaveAppSettings. A missing or unparsable value gives 1.
            settings.AgentClockScalingFactor = (agent_clockScalingFactor != null && Double.TryParse(agent_clockScalingFactor.Attribute("value").Value, out scalingFactor)) ? scalingFactor : 1;
            // Out-of-range factors are moved one decimal place, only once. 0.08 becomes 0.8 and 12
            // becomes 1.2, but 0.01 becomes 0.1 and 150 becomes 15.
            if ((settings.AgentClockScalingFactor < 0.5) || (settings.AgentClockScalingFactor > 1.5))
            {
                if (settings.AgentClockScalingFactor < 0.5)
                {
                    settings.AgentClockScalingFactor = settings.AgentClockScalingFactor * 10;
                }
                else
                {
                    settings.AgentClockScalingFactor = settings.AgentClockScalingFactor / 10;
                }
            }
            settings.AgentAllowPostpone = (agent_allowPostpone != null) ? agent_allowPostpone.Attribute("value").Value == "true" ? true : false : false;
            int maxMinutesPostpone = int.MinValue;
            // Missing or non-integer text gives 10.
            settings.AgentMaxMinutesPostpone = (agent_maxMinutesPostpone != null && int.TryParse(agent_maxMinutesPostpone.Attribute("value").Value, out maxMinutesPostpone)) ? maxMinutesPostpone : 10;
            settings.AgentUnlockPassword = (agent_unlockPassword != null) ? agent_unlockPassword.Attribute("value").Value : string.Empty;
            settings.AgentLoggingLevel = (agent_loggingLevel != null) ? agent_loggingLevel.Attribute("value").Value : "Info";
            settings.LdapConnection = ldap_connection != null ? ldap_connection.Attribute("value").Value : string.Empty;
            settings.LdapSearchFilter = ldap_searchfilter != null ? ldap_searchfilter.Attribute("value").Value : string.Empty;
            // Undoes the extra escaping added in SaveAppSettings. The value comes back from the
            // file as "&amp;", and this turns it into "&".
            if (!string.IsNullOrEmpty(settings.LdapSearchFilter) && settings.LdapSearchFilter.Contains("&amp;"))
            {
                settings.LdapSearchFilter = settings.LdapSearchFilter.Replace("&amp;", "&");
            }
            settings.LdapEmailAttribute = ldap_emailattribute != null ? ldap_emailattribute.Attribute("value").Value : string.Empty;
            settings.LdapEnabled = ldap_enabled != null ? ldap_enabled.Attribute("value").Value == "true" ? true : false : false;

            // Proxy fields start empty so they have defined values when no proxy element is
            // configured.
            settings.WebProxyEnabled = false;
            settings.WebProxyAddress = string.Empty;
            settings.WebProxyAutoDetect = false;
            settings.WebProxySystemDefault = false;
            settings.WebProxyScriptLocation = string.Empty;
            settings.AgentWebProxyBypassList = (agent_webproxy_bypasslist != null) ? agent_webproxy_bypasslist.Attribute("value").Value.Trim() : string.Empty;

            var currentProxyConfig = config.GetSection("system.net/defaultProxy") as DefaultProxySection;
            if(currentProxyConfig != null && currentProxyConfig.Proxy != null)
            {
                settings.WebProxyEnabled = currentProxyConfig.Enabled;
                settings.WebProxyAddress = currentProxyConfig.Proxy.ProxyAddress != null ? currentProxyConfig.Proxy.ProxyAddress.ToString() : string.Empty;
                settings.WebProxyAutoDetect = currentProxyConfig.Proxy.AutoDetect == ProxyElement.AutoDetectValues.True ? true : false;
                settings.WebProxySystemDefault = currentProxyConfig.Proxy.UseSystemDefault == ProxyElement.UseSystemDefaultValues.True ? true : false;
                settings.WebProxyScriptLocation = currentProxyConfig.Proxy.ScriptLocation?.IsAbsoluteUri == true ? currentProxyConfig.Proxy.ScriptLocation.AbsoluteUri : string.Empty; // Mono reads an empty scriptLocation as a relative URI
                // Only a warning. SaveDefaultProxySettings always resets BypassOnLocal to
                // Unspecified.
                if (currentProxyConfig.Proxy.BypassOnLocal == ProxyElement.BypassOnLocalValues.True)
                {
                    if (showWarnings)
                    {
                        Utilities.ShowNotification(null, 21000, "Wrong configuration", "The proxy setting BypassOnLocal is currently activated but not supported by embedded browser." + Environment.NewLine + "Please open and save agent settings (which fixes this issue) or contact your local administrator.", ToolTipIcon.Warning);
                    }
                }
                // Entries with an empty address are dropped. SequenceEqual depends on order and
                // case, so the same hosts in another order are reported as a mismatch.
                if (currentProxyConfig.BypassList != null && currentProxyConfig.BypassList.Count > 0)
                {
                    var configbypasslist = new List<string>();
                    foreach (BypassElement bypassElement in currentProxyConfig.BypassList)
                    {
                        if (!string.IsNullOrEmpty(bypassElement.Address))
                        {
                            configbypasslist.Add(bypassElement.Address);
                        }
                    }
                    bool reportmismatch = false;
                    // A mismatch is reported when exactly one list is empty, or when both have
                    // entries that differ.
                    if(configbypasslist.Count > 0)
                    {
                        if(settings.WebProxyBypassList.Count == 0)
                        {
                            reportmismatch = true;
                        } else if(!configbypasslist.SequenceEqual(settings.WebProxyBypassList))
                        {
                            reportmismatch = true;
                        }
                    }  else
                    {
                        if(settings.WebProxyBypassList.Count > 0)
                        {
                            reportmismatch = true;
                        }
                    }
                    if(reportmismatch == true)
                    {
                        if (showWarnings)
                        {
                            Utilities.ShowNotification(null, 21000, "Missing or wrong configuration", "There is a mismatch of proxy settings (bypass list)." + Environment.NewLine + "Please review and save agent settings or contact your local administrator.", ToolTipIcon.Warning);
                        }
                    }
                }
            }
            
            if(includeProcessMonitoring)
            {
                // The file sits next to the executable. If it is missing, ProcessMonitoring is
                // left unset.
                string fileName = Path.Combine(_appFolder, ".ProcessMonitoring.txt");
                if (File.Exists(fileName))
                {
                    settings.ProcessMonitoring = File.ReadAllText(fileName, Encoding.UTF8);
                }
            }

            return settings;
        }

        /// <summary>
        /// Decrypts the section so values are written in plain form, then always reprotects in
        /// finally, even when a step throws. The keys iris:BaseUrl, iris:ClientId and
        /// iris:ClientSecret must already exist, because the indexer yields null for a missing key.
        /// Every other key is added if it is absent.
        /// </summary>
        public static void SaveAppSettings(Entities.AppSettings appSettings, bool includeProcessMonitoring = false)
        {
            try
            {
                UnprotectAppSettings();
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                config.AppSettings.Settings["iris:BaseUrl"].Value = appSettings.IrisBaseUrl;
                if(config.AppSettings.Settings.AllKeys.Where(p => p == "iris:ApiUrl").Count() == 0)
                {
                    config.AppSettings.Settings.Add("iris:ApiUrl", appSettings.IrisApiUrl);
                }
                else
                {
                    config.AppSettings.Settings["iris:ApiUrl"].Value = appSettings.IrisApiUrl;
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "iris:ApiUrlExcludedDomains").Count() == 0)
                {
                    config.AppSettings.Settings.Add("iris:ApiUrlExcludedDomains", appSettings.IrisApiUrlExcludedDomains);
                }
                else
                {
                    config.AppSettings.Settings["iris:ApiUrlExcludedDomains"].Value = appSettings.IrisApiUrlExcludedDomains;
                }
                config.AppSettings.Settings["iris:ClientId"].Value = appSettings.IrisClientId;
                config.AppSettings.Settings["iris:ClientSecret"].Value = appSettings.IrisClientSecret;
                if (config.AppSettings.Settings.AllKeys.Contains("agent:EnforceSSL"))
                {
                    config.AppSettings.Settings["agent:EnforceSSL"].Value = appSettings.AgentEnforceSSL ? "true" : "false";
                }
                else
                {
                    config.AppSettings.Settings.Add("agent:EnforceSSL", appSettings.AgentEnforceSSL ? "true" : "false");
                }
                if (config.AppSettings.Settings.AllKeys.Contains("agent:EnableAuth"))
                {
                    config.AppSettings.Settings["agent:EnableAuth"].Value = appSettings.AgentEnableAuth ? "true" : "false";
                }
                else
                {
                    config.AppSettings.Settings.Add("agent:EnableAuth", appSettings.AgentEnableAuth ? "true" : "false");
                }
                if (config.AppSettings.Settings.AllKeys.Contains("agent:EnforceLogins"))
                {
                    config.AppSettings.Settings["agent:EnforceLogins"].Value = appSettings.AgentEnforceLogins ? "true" : "false";
                }
                else
                {
                    config.AppSettings.Settings.Add("agent:EnforceLogins", appSettings.AgentEnforceLogins ? "true" : "false");
                }
                if(config.AppSettings.Settings.AllKeys.Contains("agent:IncludeLocalAdmins"))
                {
                    config.AppSettings.Settings["agent:IncludeLocalAdmins"].Value = appSettings.AgentIncludeLocalAdmins ? "true" : "false";
                }
                else
                {
                    config.AppSettings.Settings.Add("agent:IncludeLocalAdmins", appSettings.AgentIncludeLocalAdmins ? "true":"false");
                }
                if (config.AppSettings.Settings.AllKeys.Contains("agent:RequireBookingIfUsed"))
                {
                    config.AppSettings.Settings["agent:RequireBookingIfUsed"].Value = appSettings.AgentRequireBookingIfUsed ? "true" : "false";
                }
                else
                {
                    config.AppSettings.Settings.Add("agent:RequireBookingIfUsed", appSettings.AgentRequireBookingIfUsed ? "true" : "false");
                }
                if (config.AppSettings.Settings.AllKeys.Contains("agent:StealthMode"))
                {
                    config.AppSettings.Settings["agent:StealthMode"].Value = appSettings.AgentStealthMode ? "true" : "false";
                } else
                {
                    config.AppSettings.Settings.Add("agent:StealthMode", appSettings.AgentStealthMode ? "true" : "false");
                }
                if(config.AppSettings.Settings.AllKeys.Where(p => p == "agent:SendEmailExpired").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:SendEmailExpired", appSettings.AgentSendEmailExpired ? "true" : "false");
                } else
                {
                    config.AppSettings.Settings["agent:SendEmailExpired"].Value = appSettings.AgentSendEmailExpired ? "true" : "false";
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:TriggerEndSession").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:TriggerEndSession", appSettings.AgentTriggerEndSession ? "true" : "false");
                }
                else
                {
                    config.AppSettings.Settings["agent:TriggerEndSession"].Value = appSettings.AgentTriggerEndSession ? "true" : "false";
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:ShowClock").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:ShowClock", appSettings.AgentShowClock ? "true" : "false");
                }
                else
                {
                    config.AppSettings.Settings["agent:ShowClock"].Value = appSettings.AgentShowClock ? "true" : "false";
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:DarkMode").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:DarkMode", appSettings.AgentDarkMode ? "true" : "false");
                }
                else
                {
                    config.AppSettings.Settings["agent:DarkMode"].Value = appSettings.AgentDarkMode ? "true": "false";
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:KeepCalendarOpen").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:KeepCalendarOpen", appSettings.AgentKeepCalendarOpen ? "true" : "false");
                }
                else
                {
                    config.AppSettings.Settings["agent:KeepCalendarOpen"].Value = appSettings.AgentKeepCalendarOpen ? "true" : "false";
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:ClockScalingFactor").Count() == 0)
                {
                    // One decimal in the current culture, so 1.24 is stored as "1.2".
                    config.AppSettings.Settings.Add("agent:ClockScalingFactor", appSettings.AgentClockScalingFactor.ToString("N1"));
                }
                else
                {
                    config.AppSettings.Settings["agent:ClockScalingFactor"].Value = appSettings.AgentClockScalingFactor.ToString("N1");
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:AllowPostpone").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:AllowPostpone", appSettings.AgentAllowPostpone ? "true" : "false");
                }
                else
                {
                    config.AppSettings.Settings["agent:AllowPostpone"].Value = appSettings.AgentAllowPostpone ? "true" : "false";
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:MaxMinutesPostpone").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:MaxMinutesPostpone", appSettings.AgentMaxMinutesPostpone.ToString());
                }
                else
                {
                    config.AppSettings.Settings["agent:MaxMinutesPostpone"].Value = appSettings.AgentMaxMinutesPostpone.ToString();
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:UnlockPassword").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:UnlockPassword", appSettings.AgentUnlockPassword);
                }
                else
                {
                    config.AppSettings.Settings["agent:UnlockPassword"].Value = appSettings.AgentUnlockPassword;
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:LoggingLevel").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:LoggingLevel", appSettings.AgentLoggingLevel);
                }
                else
                {
                    config.AppSettings.Settings["agent:LoggingLevel"].Value = appSettings.AgentLoggingLevel;
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "ldap:Connection").Count() == 0)
                {
                    config.AppSettings.Settings.Add("ldap:Connection", appSettings.LdapConnection);
                }
                else
                {
                    config.AppSettings.Settings["ldap:Connection"].Value = appSettings.LdapConnection;
                }
                // This changes the caller's object, so LdapSearchFilter holds "&amp;" instead of
                // "&" after saving. GetAppSettings reverses it.
                if(!string.IsNullOrEmpty(appSettings.LdapSearchFilter) && appSettings.LdapSearchFilter.Contains("&"))
                {
                    appSettings.LdapSearchFilter = appSettings.LdapSearchFilter.Replace("&", "&amp;");
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "ldap:SearchFilter").Count() == 0)
                {
                    config.AppSettings.Settings.Add("ldap:SearchFilter", appSettings.LdapSearchFilter);
                }
                else
                {
                    config.AppSettings.Settings["ldap:SearchFilter"].Value = appSettings.LdapSearchFilter;
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "ldap:EmailAttribute").Count() == 0)
                {
                    config.AppSettings.Settings.Add("ldap:EmailAttribute", appSettings.LdapEmailAttribute);
                }
                else
                {
                    config.AppSettings.Settings["ldap:EmailAttribute"].Value = appSettings.LdapEmailAttribute;
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "ldap:Enabled").Count() == 0)
                {
                    config.AppSettings.Settings.Add("ldap:Enabled", appSettings.LdapEnabled ? "true" : "false");
                }
                else
                {
                    config.AppSettings.Settings["ldap:Enabled"].Value = appSettings.LdapEnabled ? "true" : "false";
                }
                if (config.AppSettings.Settings.AllKeys.Where(p => p == "agent:WebProxyBypassList").Count() == 0)
                {
                    config.AppSettings.Settings.Add("agent:WebProxyBypassList", appSettings.AgentWebProxyBypassList);
                }
                else
                {
                    config.AppSettings.Settings["agent:WebProxyBypassList"].Value = appSettings.AgentWebProxyBypassList;
                }
                // Proxy changes go into the same config object so that a single Save writes
                // everything (see the comment in SaveDefaultProxySettings). If the NLog update
                // throws, nothing in config is saved.
                SaveDefaultProxySettings(appSettings, config);
                SaveNLogSettings(appSettings.AgentLoggingLevel);
                config.Save(ConfigurationSaveMode.Modified, true);
                // Drops the cached sections so the next ConfigurationManager read returns the
                // saved values.
                ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
                ConfigurationManager.RefreshSection("system.net/defaultProxy");
                if (includeProcessMonitoring)
                {
                    string fileName = Path.Combine(_appFolder, ".ProcessMonitoring.txt");
                    // FileMode.Create throws UnauthorizedAccessException on an existing hidden
                    // file, so the old file is deleted first.
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                    // Empty text leaves no file, which GetAppSettings reads as unset.
                    if (!string.IsNullOrEmpty(appSettings.ProcessMonitoring))
                    {
                        using (FileStream fs = new FileStream(fileName, FileMode.Create))
                        using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                        {
                            sw.Write(appSettings.ProcessMonitoring);
                        }
                        var fi = new FileInfo(fileName);
                        // Assigning Hidden replaces all other attributes of the file.
                        fi.Attributes = FileAttributes.Hidden;
                    }
                }
            } finally
            {
                ProtectAppSettings();
            }
        }

        /// <summary>
        /// Updates the first rule matching "Default" in memory to loggingLevel..Fatal, then writes
        /// minlevel into NLog.config so the level survives a restart. It does nothing if the rule
        /// has no levels or its lowest level already matches. It throws if the rule, the file, the
        /// rules element or the logger is missing. An unknown level name throws in FromString.
        /// </summary>
        public static void SaveNLogSettings(string loggingLevel)
        {
            var logRule = NLog.LogManager.Configuration.LoggingRules.Where(p => p.NameMatches("Default")).FirstOrDefault();
            if(logRule != null)
            {
                var loggingLevelObject = NLog.LogLevel.FromString(loggingLevel);
                if (logRule.Levels.Count > 0 && logRule.Levels[0] != loggingLevelObject)
                {
                    logRule.SetLoggingLevels(NLog.LogLevel.FromString(loggingLevel), NLog.LogLevel.Fatal);
                    NLog.LogManager.ReconfigExistingLoggers();
                } else
                {
                    return;
                }
                { 
                    string configFilePath = Path.Combine(_appFolder, "NLog.config");
                    if (File.Exists(configFilePath))
                    {
                        var settingsDocument = XDocument.Load(configFilePath);
                        // Elements must be in the NLog namespace. A config file without this xmlns
                        // matches nothing and throws below.
                        XNamespace ns = "http://www.nlog-project.org/schemas/NLog.xsd";
                        var ruleRoot = settingsDocument.Root.Elements().Where(p => p.Name == ns + "rules").FirstOrDefault();
                        if(ruleRoot != null)
                        {
                            // Every logger element needs a name attribute, and the Default logger
                            // needs a minlevel attribute, or this throws NullReferenceException.
                            var logger = ruleRoot.Elements().Where(p => p.Name == ns + "logger" && p.Attribute("name").Value == "Default").FirstOrDefault();
                            if(logger != null)
                            {
                                logger.Attribute("minlevel").Value = loggingLevel;
                                settingsDocument.Save(configFilePath);
                                return;
                            }
                            else
                            {
                                throw new ApplicationException("Default logger has not been configured!");
                            }
                        } else
                        {
                            throw new ApplicationException("Default logger has not been configured!");
                        }
                    }
                    else
                    {
                        throw new FileNotFoundException("Configuration file for NLog was not found!", configFilePath);
                    }
                }
            } else
            {
                throw new ApplicationException("Default logger has not been configured!");
            }
        }

        /// <summary>
        /// Every proxy field is reset first so values from an earlier save do not survive. System
        /// default cannot be combined with autodetect, an address or a script, and that combination
        /// throws. Otherwise at least one of the three must be given. The bypass list is kept only
        /// with an explicit address and without system default.
        /// </summary>
        private static void SaveDefaultProxySettings(Entities.AppSettings appSettings, Configuration config)
        {
            var defaultProxySection = (config.GetSection("system.net/defaultProxy") as DefaultProxySection);
            // Always set, whatever proxy mode is chosen.
            defaultProxySection.UseDefaultCredentials = true;
            defaultProxySection.Proxy.UseSystemDefault = ProxyElement.UseSystemDefaultValues.Unspecified;
            defaultProxySection.Proxy.AutoDetect = ProxyElement.AutoDetectValues.Unspecified;
            defaultProxySection.Proxy.ProxyAddress = null;
            defaultProxySection.Proxy.ScriptLocation = null;
            defaultProxySection.Proxy.BypassOnLocal = ProxyElement.BypassOnLocalValues.Unspecified;
            defaultProxySection.BypassList.Clear();                
            defaultProxySection.Enabled = appSettings.WebProxyEnabled;
            if (appSettings.WebProxyEnabled)
            {
                if (appSettings.WebProxySystemDefault)
                {
                    if (appSettings.WebProxyAutoDetect || !string.IsNullOrEmpty(appSettings.WebProxyAddress) || !string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                    {
                        throw new ApplicationException("Autodetect, proxyaddress or script (PAC) are not allowed to be given, if systemdefault is enabled.");
                    } else
                    {
                        defaultProxySection.Proxy.UseSystemDefault = ProxyElement.UseSystemDefaultValues.True;
                    }
                } else
                {
                    if (appSettings.WebProxyAutoDetect)
                    {
                        defaultProxySection.Proxy.AutoDetect = ProxyElement.AutoDetectValues.True;
                    }
                    else if (string.IsNullOrEmpty(appSettings.WebProxyAddress) && string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                    {
                        throw new ApplicationException("If systemdefault and autodetect have not been enabled, please provide either proxyaddress or script (PAC).");
                    }
                    if (!string.IsNullOrEmpty(appSettings.WebProxyAddress))
                    {
                        // new Uri throws UriFormatException for a relative or malformed address.
                        // That happens before Save, so the file stays as it was apart from the
                        // reprotection.
                        defaultProxySection.Proxy.ProxyAddress = new Uri(appSettings.WebProxyAddress);
                    }
                    if (!string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                    {
                        defaultProxySection.Proxy.ScriptLocation = new Uri(appSettings.WebProxyScriptLocation);
                    }
                }

                var bypasslist = appSettings.WebProxyBypassList;
                if (bypasslist != null && bypasslist.Count > 0)
                {
                    bool save = true;
                    // With only autodetect or a script (PAC), there is no address for the bypass
                    // list to apply to, so it is dropped.
                    if(appSettings.WebProxySystemDefault == true || string.IsNullOrEmpty(appSettings.WebProxyAddress))
                    {
                        save = false;
                    }
                    if (save)
                    {
                        foreach (var entry in bypasslist)
                        {
                            defaultProxySection.BypassList.Add(new BypassElement(entry));
                        }
                    }
                    else
                    {
                        if(appSettings.WebProxySystemDefault)
                        {
                            Utilities.ShowNotification(null, 21000, "Wrong configuration", "Provided bypasslist is ignored, because systemdefault is given." + Environment.NewLine + "Please review agent settings.", ToolTipIcon.Warning);
                        } else if(string.IsNullOrEmpty(appSettings.WebProxyAddress))
                        {
                            Utilities.ShowNotification(null, 21000, "Wrong configuration", "Provided bypasslist is ignored, because proxyaddress is not given." + Environment.NewLine + "Please review agent settings.", ToolTipIcon.Warning);
                        }
                    }
                }
            }
            // SaveAppSettings saves this configuration with the other settings: Mono drops appSettings when the same configuration is saved twice
            ConfigurationManager.RefreshSection("system.net/defaultProxy");
        }

        /// <summary>
        /// Does nothing once the section is protected. Protecting it the first time needs admin
        /// rights. If the admin check fails, the user is treated as a non-admin.
        /// </summary>
        private static void ProtectAppSettings()
        {
            bool isAdmin = false;
            try
            {
                isAdmin = ProcessInfo.IsUserInAdminGroup();
            } catch
            {

            }
            try
            {
                // Open the configuration file and retrieve 
                // the appSettings section.
                Configuration config = ConfigurationManager.
                    OpenExeConfiguration(ConfigurationUserLevel.None);
                SectionInformation section = config.GetSection("appSettings").SectionInformation;
                if (!section.IsProtected)
                {
                    if (isAdmin)
                    {
                        // The name must match a provider registered under that name in the
                        // configuration. ForceSave and Full write the whole section encrypted.
                        section.ProtectSection("IrisProtectedConfigurationProvider");
                        section.ForceSave = true;
                        config.Save(ConfigurationSaveMode.Full);
                    }
                    else
                    {
                        throw new AppSettingsException("Settings could not be protected!" + Environment.NewLine + "Agent needs to be configured with administration rights when started for the first time.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Admins get the original exception. Everyone else gets the same run-as-admin
                // message, whatever failed.
                if (isAdmin == true || ex is AppSettingsException)
                {
                    throw;
                } 
                else
                {
                    throw new AppSettingsException("Settings could not be protected!" + Environment.NewLine + "Agent needs to be configured with administration rights when started for the first time.");
                }
            }
        }

        /// <summary>
        /// Writes the section back to disk in plain form. SaveAppSettings reprotects it in its
        /// finally block.
        /// </summary>
        private static void UnprotectAppSettings()
        {
            Configuration config = ConfigurationManager.
            OpenExeConfiguration(ConfigurationUserLevel.None);
            SectionInformation section = config.GetSection("appSettings").SectionInformation;
            if (section.IsProtected)
            {
                section.UnprotectSection();
                section.ForceSave = true;
                config.Save(ConfigurationSaveMode.Full);
            }
        }
        #endregion
    }
}
