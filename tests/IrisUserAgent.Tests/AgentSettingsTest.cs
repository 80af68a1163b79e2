/*
 * Checks AppSettings against this test process's own configuration file. Set writes one raw
 * appSettings entry, GetAppSettings reads the whole set, and SaveAppSettings writes a changed set
 * that is then read back. Both tests share that file, so the xUnit collection runs them one at a
 * time.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;
using AppSettings = IrisUserAgent.BLL.AppSettings;

namespace IrisUserAgent.Tests
{
    /// <summary>The agent's settings reader and writer, on this process's config file (IrisUserAgent.Tests.dll.config).</summary>
    [Collection("Config")]
    public class AgentSettingsTest
    {
        /// <summary>
        /// Removing the key first leaves it holding only the new value; saving in Modified mode
        /// writes only what changed.
        /// </summary>
        private static void Set(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
        }

        [Fact]
        public void ReadsTheProtectedSectionAndBringsTheClockScalingIntoRange()
        {
            // The stored text keeps the entity itself, and the reader is expected to yield a plain
            // ampersand.
            Set("ldap:SearchFilter", "(&amp;(objectClass=person)(uid={0}))");
            // Pairs of raw value and expected factor: 12 gives 1.2, 0.08 gives 0.8, 1.3 stays as
            // it is, and non-numeric text gives 1.0.
            foreach (var scaling in new[] { ("12", 1.2), ("0.08", 0.8), ("1.3", 1.3), ("large", 1.0) })
            {
                Set("agent:ClockScalingFactor", scaling.Item1);
                var settings = AppSettings.GetAppSettings();
                Assert.Equal(scaling.Item2, settings.AgentClockScalingFactor, 3);
                Assert.Equal("(&(objectClass=person)(uid={0}))", settings.LdapSearchFilter);
                Assert.Equal("lab-secret", settings.IrisClientSecret);
            }
            Assert.Contains("<EncryptedData>", File.ReadAllText(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath));
        }

        [Fact]
        public void SavesProxySettingsAndRefusesContradictoryOnes()
        {
            var settings = AppSettings.GetAppSettings();
            // A proxy that is enabled with no system default, no autodetect, no address and no PAC
            // script must be refused with this exact message.
            settings.WebProxyEnabled = true;
            Assert.Equal("If systemdefault and autodetect have not been enabled, please provide either proxyaddress or script (PAC).",
                Assert.Throws<ApplicationException>(() => AppSettings.SaveAppSettings(settings)).Message);
            // System default combined with an explicit address is the other refused combination.
            settings.WebProxySystemDefault = true;
            settings.WebProxyAddress = "http://proxy.example:3128";
            Assert.Equal("Autodetect, proxyaddress or script (PAC) are not allowed to be given, if systemdefault is enabled.",
                Assert.Throws<ApplicationException>(() => AppSettings.SaveAppSettings(settings)).Message);

            settings.WebProxySystemDefault = false;
            settings.AgentWebProxyBypassList = "*.example.org";
            settings.IrisBaseUrl = "http://localhost:10";
            AppSettings.SaveAppSettings(settings);
            var saved = AppSettings.GetAppSettings();
            Assert.True(saved.WebProxyEnabled);
            // The proxy address comes back with a trailing slash, but the base URL does not.
            Assert.Equal("http://proxy.example:3128/", saved.WebProxyAddress);
            Assert.Equal("http://localhost:10", saved.IrisBaseUrl);
            // The wildcard entry comes back as an anchored pattern with each literal dot escaped.
            Assert.Equal(new[] { @"^[\w-\.]+\.example\.org$" }, saved.WebProxyBypassList);
            Assert.Contains("<EncryptedData>", File.ReadAllText(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath));

            saved.WebProxyEnabled = false;
            AppSettings.SaveAppSettings(saved);
            Assert.False(AppSettings.GetAppSettings().WebProxyEnabled);
        }
    }
}
