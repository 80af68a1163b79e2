using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using IrisUserAgentInterop.Entities;
using Xunit;
using Pipe = IrisUserAgentInterop.IrisWatchdogService;

namespace IrisUserAgent.Tests
{
    [Collection("Config")]
    public class WatchdogTest
    {
        /// <summary>The agent's config as its first start leaves it: protected by the provider.</summary>
        public static string ProtectedAgentConfig(IrisStandIn iris, bool triggerEndSession)
        {
            // A fresh GUID name per call, so each config file is separate from any other test's.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            // The agent's App.config is copied from the build output next to the tests, so the
            // copy has every key the agent's config has.
            File.WriteAllText(path, File.ReadAllText(Path.Combine(RunningProgram.Bin, "..", "IrisUserAgent", "App.config")));
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
            config.AppSettings.Settings["iris:BaseUrl"].Value = iris.Url;
            config.AppSettings.Settings["iris:ClientId"].Value = IrisStandIn.ResourceId;
            config.AppSettings.Settings["iris:ClientSecret"].Value = IrisStandIn.Secret;
            config.AppSettings.Settings["agent:EnforceSSL"].Value = "false";
            config.AppSettings.Settings["agent:TriggerEndSession"].Value = triggerEndSession ? "true" : "false";
            // Protection is applied before saving, and Save with Full writes the encrypted
            // section, which the assertion then confirms.
            config.AppSettings.SectionInformation.ProtectSection("IrisProtectedConfigurationProvider");
            config.Save(ConfigurationSaveMode.Full);
            Assert.Contains("<EncryptedData>", File.ReadAllText(path));
            return path;
        }

        private static void StartAndReceive(IrisWatchdogService.WatchdogService service, string configPath, SessionBookingLog log)
        {
            // The config path is passed as the first start argument.
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new[] { configPath } });
            var received = new ManualResetEventSlim();
            // Only the log with the sent ID counts, and a null log from the event is ignored.
            Pipe.Server.SessionBookingLogReceivedHandler handler = (l, ex, e) => { if (l?.ID == log.ID) received.Set(); };
            // The handler is subscribed before sending, so the event cannot fire unseen.
            Pipe.Server.SessionBookingLogReceived += handler;
            Pipe.Client.SendSessionBookingLogAync(log).GetAwaiter().GetResult();
            // Waits up to 10 seconds for the server to report the log.
            Assert.True(received.Wait(10000));
            // Unsubscribing keeps this handler from outliving the call on the static event.
            Pipe.Server.SessionBookingLogReceived -= handler;
        }

        private static void LogOff(IrisWatchdogService.WatchdogService service, int sessionId)
        {
            // SessionChangeDescription is built through a non-public constructor taking the change
            // reason and session id.
            var logoff = (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { SessionChangeReason.SessionLogoff, sessionId }, null);
            typeof(ServiceBase).GetMethod("OnSessionChange", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { logoff });
        }

        [Fact]
        public void EndsTheBookingOfALoggedOffSessionOnlyWhenTriggerEndSessionIsSet()
        {
            // A booking GUID with 1 in its first field and zeros elsewhere, so the expected endnow
            // path is fixed.
            var booking = new Guid(1, 0, 0, new byte[8]);
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -10, 50)))
            {
                var service = new IrisWatchdogService.WatchdogService();
                StartAndReceive(service, ProtectedAgentConfig(iris, true), new SessionBookingLog { SessionId = 7, User = "jane", Domain = "lab", BookingGuid = booking });
                // Session 8 never sent a booking log, so its logoff must not end any booking.
                LogOff(service, 8);
                Assert.DoesNotContain("endnow", iris.Output);
                LogOff(service, 7);
                // The endnow request must be logged with status 200 and the byAgent flag.
                iris.WaitFor($"POST /api/bookings/{booking}/endnow?byAgent=true -> 200", 10);

                service = new IrisWatchdogService.WatchdogService();
                StartAndReceive(service, ProtectedAgentConfig(iris, false), new SessionBookingLog { SessionId = 9, User = "john", Domain = "lab", BookingGuid = booking });
                LogOff(service, 9);
                // The second service has TriggerEndSession off; after a second's wait, the only
                // endnow line in the output is still the first one.
                Thread.Sleep(1000);
                Assert.Single(iris.Output.Split('\n'), p => p.Contains("endnow"));
            }
        }

        [Fact]
        public void ReadsAnUnprotectedAgentConfigWithoutTheOptionalIrisKeys()
        {
            var booking = new Guid(1, 0, 0, new byte[8]);
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -10, 50)))
            {
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
                // A hand-written, unprotected config with only the required iris and agent keys
                // and the default proxy disabled.
                File.WriteAllText(path, $"<configuration><appSettings><add key=\"iris:BaseUrl\" value=\"{iris.Url}\" /><add key=\"iris:ClientId\" value=\"{IrisStandIn.ResourceId}\" />"
                    + $"<add key=\"iris:ClientSecret\" value=\"{IrisStandIn.Secret}\" /><add key=\"agent:EnforceSSL\" value=\"false\" /><add key=\"agent:TriggerEndSession\" value=\"true\" /></appSettings>"
                    + "<system.net><defaultProxy enabled=\"false\" /></system.net></configuration>");
                var service = new IrisWatchdogService.WatchdogService();
                StartAndReceive(service, path, new SessionBookingLog { SessionId = 7, User = "jane", Domain = "lab", BookingGuid = booking });
                LogOff(service, 7);
                iris.WaitFor($"POST /api/bookings/{booking}/endnow?byAgent=true -> 200", 10);
            }
        }
    }
}
