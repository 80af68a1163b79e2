/*
 * Reads the service's settings from a given exe.config file into an Entities.AppSettings object,
 * and writes proxy settings back to the configuration of the running executable. GetAppSettings
 * takes one of two paths, depending on whether the appSettings section is protected. One path
 * parses the section's XML; the other reads the settings collection. Both paths give the same
 * defaults. It then resets the web proxy fields and fills them from the system.net/defaultProxy
 * section. UpdateDefaultProxySettings checks that the proxy options fit together, rewrites that
 * section, saves it and refreshes it, so later reads in this process see the new values.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using IrisWatchdogService.Entities;
using NLog;

namespace IrisWatchdogService.BLL
{
    /// <summary>
    /// Provides access to application settings from the service executable
    /// configuration file.
    /// </summary>
    public static class AppSettings
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the application settings from the specified configuration
        /// file.
        /// </summary>
        /// <param name="appConfigPath">The path of the executable application
        /// configuration file.</param>
        public static Entities.AppSettings GetAppSettings(string appConfigPath)
        {
            _logger.Info("Retrieving application settings from '" + appConfigPath + "'.");

            // Both branches of the protection check assign this, so it is never null by the time
            // the proxy fields are set below.
            Entities.AppSettings appSettings = null;

            //reading from .exe.config
            var configMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = appConfigPath
            };

            //Get the exe.config file - its application settings are stored there
            var intcon = ConfigurationManager.OpenMappedExeConfiguration
            (configMap, ConfigurationUserLevel.None);

            //Get the appSettings section in the exe.configuration file:
            var appSettingsSecInfo = intcon.GetSection("appSettings").SectionInformation;
            // This flag decides which of the two reading paths below is used.
            _logger.Trace("3: appSettingsSecInfo.IsProtected=" + appSettingsSecInfo.IsProtected);

            //has configuration been protected?
            if (appSettingsSecInfo.IsProtected == true)
            {
                // In this branch every key is found by searching the section's add elements as
                // XML, not by going through the settings collection.
                var rawXml = appSettingsSecInfo.GetRawXml();
                var xDoc = XDocument.Parse(rawXml);
                if (xDoc.Root.Element("EncryptedData") != null) // Mono returns a protected section's encrypted XML: use its decrypted settings
                    xDoc = new XDocument(new XElement("appSettings", intcon.AppSettings.Settings.AllKeys.Select(k => new XElement("add", new XAttribute("key", k), new XAttribute("value", intcon.AppSettings.Settings[k].Value)))));

                // Each lookup takes the first add element whose key matches exactly, so a key that
                // appears twice gives its first value.
                var iris_domainNode    = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "auth0:Domain").FirstOrDefault();
                var iris_clientIdNode  = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "auth0:ClientId").FirstOrDefault();

                var iris_baseUrlNode    = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:BaseUrl").FirstOrDefault();
                var iris_apiUrlNode     = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:ApiUrl").FirstOrDefault();
                var iris_excludedUrlNode= xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:ApiUrlExcludedDomains").FirstOrDefault();
                var iris_clientIdNode2  = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:ClientId").FirstOrDefault();
                var iris_secretNode     = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "iris:ClientSecret").FirstOrDefault();
                
                var app_enforceSSLNode  = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:EnforceSSL").FirstOrDefault();
                var app_triggerEndSessionNode  = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "agent:TriggerEndSession").FirstOrDefault();

                var app_ldapEnabledNode  = xDoc.Descendants("add").Where(p => p.Attribute("key").Value == "ldap:Enabled").FirstOrDefault();

                appSettings = new Entities.AppSettings();
                // A missing key gives an empty string, the same result as the unprotected branch.
                appSettings.IrisBaseUrl               = (iris_baseUrlNode != null) ? iris_baseUrlNode.Attribute("value").Value : string.Empty;
                appSettings.IrisApiUrl                = (iris_apiUrlNode != null) ? iris_apiUrlNode.Attribute("value").Value : string.Empty;
                appSettings.IrisApiUrlExcludedDomains = (iris_excludedUrlNode != null) ? iris_excludedUrlNode.Attribute("value").Value : string.Empty;
                appSettings.IrisClientId              = (iris_clientIdNode2 != null) ? iris_clientIdNode2.Attribute("value").Value : string.Empty;
                appSettings.IrisClientSecret          = (iris_secretNode != null) ? iris_secretNode.Attribute("value").Value : string.Empty;

                // Only the exact lowercase text "true" counts as true. For example, value="True"
                // or "1" gives false. A missing EnforceSSL key defaults to true; the other two
                // flags default to false. An empty value compares unequal to "true" and so gives
                // false here.
                appSettings.AgentEnforceSSL           = (app_enforceSSLNode != null) ? app_enforceSSLNode.Attribute("value").Value == "true" : true;
                appSettings.AgentTriggerEndSession    = (app_triggerEndSessionNode != null) ? app_triggerEndSessionNode.Attribute("value").Value == "true" : false;

                appSettings.LdapEnabled               = (app_ldapEnabledNode != null) ? app_ldapEnabledNode.Attribute("value").Value == "true" : false;
            }
            else
            {
                appSettings = new Entities.AppSettings();
                // The settings indexer returns null for a missing key, and ?. with ?? turns that
                // into an empty string.
                appSettings.IrisBaseUrl               = intcon.AppSettings.Settings["iris:BaseUrl"]?.Value ?? string.Empty;
                appSettings.IrisApiUrl                = intcon.AppSettings.Settings["iris:ApiUrl"]?.Value ?? string.Empty;
                appSettings.IrisApiUrlExcludedDomains = intcon.AppSettings.Settings["iris:ApiUrlExcludedDomains"]?.Value ?? string.Empty;
                appSettings.IrisClientId              = intcon.AppSettings.Settings["iris:ClientId"]?.Value ?? string.Empty;
                appSettings.IrisClientSecret          = intcon.AppSettings.Settings["iris:ClientSecret"]?.Value ?? string.Empty;
                
                // Presence is checked first because reading .Value on a missing key would
                // dereference null. Unlike the protected branch, an empty value here keeps the
                // default of true instead of becoming false.
                if(intcon.AppSettings.Settings.AllKeys.Where(p => p == "agent:EnforceSSL").Count() == 0)
                {
                    appSettings.AgentEnforceSSL           = true;
                }
                else
                {
                    appSettings.AgentEnforceSSL           = !string.IsNullOrEmpty(intcon.AppSettings.Settings["agent:EnforceSSL"].Value) ?
                        intcon.AppSettings.Settings["agent:EnforceSSL"].Value == "true" : true;
                }
                
                // A missing key and an empty value both give false; only the exact text "true"
                // turns this flag on.
                if(intcon.AppSettings.Settings.AllKeys.Where(p => p == "agent:TriggerEndSession").Count() == 0)
                {
                    appSettings.AgentTriggerEndSession           = false;
                }
                else
                {
                    appSettings.AgentTriggerEndSession           = !string.IsNullOrEmpty(intcon.AppSettings.Settings["agent:TriggerEndSession"].Value) ?
                        intcon.AppSettings.Settings["agent:TriggerEndSession"].Value == "true" : false;
                }
                
                if(intcon.AppSettings.Settings.AllKeys.Where(p => p == "ldap:Enabled").Count() == 0)
                {
                    appSettings.LdapEnabled           = false;
                }
                else
                {
                    appSettings.LdapEnabled           = !string.IsNullOrEmpty(intcon.AppSettings.Settings["ldap:Enabled"].Value) ?
                        intcon.AppSettings.Settings["ldap:Enabled"].Value == "true" : false;
                }
            }

            // The proxy fields are reset to disabled and empty values before the section is read,
            // so with no defaultProxy section or proxy element the result reports no proxy.
            appSettings.WebProxyEnabled = false;
            appSettings.WebProxyAddress = string.Empty;
            appSettings.WebProxyScriptLocation = String.Empty;
            appSettings.WebProxyAutoDetect = false;
            appSettings.WebProxySystemDefault = false;

            // Whatever the entity starts with, this leaves an empty list ready to be filled from
            // the bypass entries.
            if (appSettings.WebProxyBypassList == null)
            {
                appSettings.WebProxyBypassList = new List<string>();
            }
            else
            {
                appSettings.WebProxyBypassList.Clear();
            }

            // The as cast yields null when the section is absent or has another type, and the null
            // check that follows then leaves the defaults set above.
            System.Net.Configuration.DefaultProxySection proxySection = intcon.GetSection("system.net/defaultProxy") as System.Net.Configuration.DefaultProxySection;
            if ((proxySection != null) && (proxySection.Proxy != null))
            {
                appSettings.WebProxyEnabled = proxySection.Enabled;
                appSettings.WebProxyAddress         = (proxySection.Proxy.ProxyAddress != null)     ? proxySection.Proxy.ProxyAddress.ToString()    : string.Empty;
                // Only an absolute script URI is copied; anything else is stored as an empty
                // string.
                appSettings.WebProxyScriptLocation  = (proxySection.Proxy.ScriptLocation?.IsAbsoluteUri == true) ? proxySection.Proxy.ScriptLocation.AbsoluteUri : string.Empty; // Mono reads an empty scriptLocation as a relative URI
                
                // Both Unspecified and False map to false, so only an explicit True turns these
                // flags on.
                appSettings.WebProxyAutoDetect      = proxySection.Proxy.AutoDetect     == System.Net.Configuration.ProxyElement.AutoDetectValues.True ? true : false;
                appSettings.WebProxySystemDefault   = proxySection.Proxy.UseSystemDefault == System.Net.Configuration.ProxyElement.UseSystemDefaultValues.True ? true : false;

                // Entries with a blank address are skipped; the others keep their configured
                // order.
                if ( (proxySection.BypassList != null) && (proxySection.BypassList.Count > 0))
                {
                    for (int i = 0; i < proxySection.BypassList.Count; i++)
                    {
                        System.Net.Configuration.BypassElement be = proxySection.BypassList[i];
                        if (!string.IsNullOrEmpty(be.Address))
                        {
                            appSettings.WebProxyBypassList.Add(be.Address);
                        }
                    }
                }
            }
            return appSettings;
        }

        /// <summary>
        /// Updates the web proxy settings for the application.
        /// </summary>
        public static void UpdateDefaultProxySettings(Entities.AppSettings appSettings)
        {
            // This opens the configuration of the currently running executable, not the path that
            // was passed to GetAppSettings.
            Configuration conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            System.Net.Configuration.DefaultProxySection proxySection = conf.GetSection("system.net/defaultProxy") as System.Net.Configuration.DefaultProxySection;
            // Without a defaultProxy section nothing is changed or saved.
            if (proxySection != null)
            {
                // Every proxy value is cleared to Unspecified or null and the bypass list is
                // emptied first, so options saved earlier don't carry over; only the chosen mode
                // is written back.
                proxySection.UseDefaultCredentials = true;

                proxySection.Proxy.UseSystemDefault = System.Net.Configuration.ProxyElement.UseSystemDefaultValues.Unspecified;
                proxySection.Proxy.AutoDetect       = System.Net.Configuration.ProxyElement.AutoDetectValues.Unspecified;
                proxySection.Proxy.ProxyAddress     = null;
                proxySection.Proxy.ScriptLocation   = null;
                proxySection.Proxy.BypassOnLocal    = System.Net.Configuration.ProxyElement.BypassOnLocalValues.Unspecified;
                
                proxySection.BypassList.Clear();
                // Enabled is written even when it is false; in that case the proxy element stays
                // cleared and is saved that way.
                proxySection.Enabled = appSettings.WebProxyEnabled;

                if (appSettings.WebProxyEnabled)
                {
                    if (appSettings.WebProxySystemDefault)
                    {
                        // System default excludes autodetect, an address and a script. The
                        // exception is thrown before Save, so the file on disk stays as it was.
                        if (appSettings.WebProxyAutoDetect || !string.IsNullOrEmpty(appSettings.WebProxyAddress) || !string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                        {
                            throw new ApplicationException("Autodetect, proxyaddress or script (PAC) are not allowed to be given, if systemdefault is enabled.");
                        }

                        proxySection.Proxy.UseSystemDefault = System.Net.Configuration.ProxyElement.UseSystemDefaultValues.True;
                    }
                    else
                    {
                        // Autodetect may be combined with an address or a script. For example,
                        // autodetect false with both address and script empty throws.
                        if (appSettings.WebProxyAutoDetect)
                        {
                            proxySection.Proxy.AutoDetect = System.Net.Configuration.ProxyElement.AutoDetectValues.True;
                        }
                        else if (string.IsNullOrEmpty(appSettings.WebProxyAddress) && string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                        {
                            throw new ApplicationException("If systemdefault and autodetect have not been enabled, please provide either proxyaddress or script (PAC).");
                        }

                        if (!string.IsNullOrEmpty(appSettings.WebProxyAddress))
                        {
                            // A string that is not a valid absolute URI makes the Uri constructor
                            // throw, again before anything is saved.
                            proxySection.Proxy.ProxyAddress = new Uri(appSettings.WebProxyAddress);
                        }

                        if (!string.IsNullOrEmpty(appSettings.WebProxyScriptLocation))
                        {
                            proxySection.Proxy.ScriptLocation = new Uri(appSettings.WebProxyScriptLocation);
                        }
                    }

                    var bypassList = appSettings.WebProxyBypassList;
                    if ((bypassList != null) && (bypassList.Count > 0))
                    {
                        var allowBypassList = true;

                        // Bypass entries are written only with an explicit proxy address and no
                        // system default. For example, a script-only setup with three bypass
                        // entries saves none of them.
                        if (appSettings.WebProxySystemDefault || string.IsNullOrEmpty(appSettings.WebProxyAddress))
                        {
                            allowBypassList = false;
                        }

                        if (allowBypassList)
                        {
                            foreach (string bypass in appSettings.WebProxyBypassList)
                            {
                                proxySection.BypassList.Add(new System.Net.Configuration.BypassElement(bypass));
                            }
                        }
                    }
                }

                // ConfigurationSaveMode.Modified writes the changed properties, and forceSaveAll
                // set to true saves the file even if nothing was detected as modified.
                conf.Save(ConfigurationSaveMode.Modified, true);
                // Refreshing drops the cached section, so the next read of system.net/defaultProxy
                // in this process loads the saved values from disk.
                ConfigurationManager.RefreshSection("system.net/defaultProxy");
            }
        }

    }
}
