/*
 * Checks the rules the agent's jobs rest on by calling them directly in the agent's own assembly.
 * The booking rules are private methods of SysTrayApp, reached by reflection on an instance built
 * without its constructor. Every booking time is set in minutes relative to one fixed Now.
 * Settings parsing, launching a booking program, the postpone choices of the login window and the
 * keyboard filter are called through their own types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using IrisUserAgent.Entities;
using IrisUserAgent.Iris;
using Xunit;

namespace IrisUserAgent.Tests
{
    /// <summary>The rules the agent's jobs rest on, called in the agent's own assembly.</summary>
    public class RulesTest
    {
        /// <summary>
        /// GetValidBookings receives this value as its current time, so the minute offsets below
        /// give the same result on any day.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 10, 12, 0, 0);

        /// <summary>
        /// start and end are minutes from Now, so Booking(1, 1, -60, 4) began an hour ago and ends
        /// in four minutes; MisuseInfo exists only when an early arrival is given.
        /// </summary>
        private static ResourceBookingRecordDTO Booking(int id, int userId, int start, int end, int? earlyArrival = null, int? operatorId = null) => new ResourceBookingRecordDTO
        {
            Id = id, UserId = userId, OperatorId = operatorId, Start = Now.AddMinutes(start), End = Now.AddMinutes(end),
            MisuseInfo = earlyArrival.HasValue ? new MisuseInfo { EarlyArrivalMinutes = earlyArrival } : null,
        };

        /// <summary>The agent without its window: only its booking rules are called.</summary>
        private static object Agent(int? authUserId = null)
        {
            // GetUninitializedObject skips the constructor, so no window or tray icon is made and
            // every field keeps its default; only methods that need nothing beyond the fields set
            // here can be called.
            object agent = FormatterServices.GetUninitializedObject(typeof(SysTrayApp));
            if (authUserId.HasValue)
                Field("_currentAuthUser").SetValue(agent, new UserDTO { Id = authUserId.Value });
            return agent;
        }

        private static FieldInfo Field(string name) => typeof(SysTrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The returned bookings are reduced to their ids in the order the method returns them, so
        /// the assertions also check the order.
        /// </summary>
        private static List<int> ValidBookings(object agent, params ResourceBookingRecordDTO[] bookings) =>
            ((IEnumerable<ResourceBookingRecordDTO>)typeof(SysTrayApp).GetMethod("GetValidBookings", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(agent, new object[] { bookings.ToList(), Now })).Select(p => p.Id).ToList();

        [Fact]
        public void ValidBookingsKeepThoseRunningOrWithinEarlyArrivalAndResolveConflicts()
        {
            // ends within 5 minutes: gone; starts in 10 minutes: within the default 15; in 30 minutes: only with an early arrival of 30
            Assert.Equal(new List<int> { 2 }, ValidBookings(Agent(), Booking(1, 1, -60, 4), Booking(2, 1, 10, 60)));
            Assert.Empty(ValidBookings(Agent(), Booking(1, 1, 30, 60, earlyArrival: 20)));
            Assert.Equal(new List<int> { 1 }, ValidBookings(Agent(), Booking(1, 1, 30, 60, earlyArrival: 30)));
            // no conflict: the earliest only
            Assert.Equal(new List<int> { 1 }, ValidBookings(Agent(), Booking(1, 1, -10, 12), Booking(2, 2, 14, 60)));
            // conflicting bookings: one per user, the signed-in user's alone when it has one
            Assert.Equal(new List<int> { 1, 3 }, ValidBookings(Agent(), Booking(1, 1, -10, 50), Booking(2, 1, 0, 40), Booking(3, 2, 5, 60)));
            // User 2 is signed in and owns booking 3, so booking 1 of user 1 is dropped although
            // it started earlier.
            Assert.Equal(new List<int> { 3 }, ValidBookings(Agent(2), Booking(1, 1, -10, 50), Booking(3, 2, 5, 60)));
        }

        [Fact]
        public void UserOrOperatorMatchesEitherSideOfABooking()
        {
            // The two overloads share a name and are told apart by their parameter types: a
            // booking with a user id, or two bookings.
            var byUser = typeof(SysTrayApp).GetMethod("IsMatchingUserOrOperator", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ResourceBookingRecordDTO), typeof(int) }, null);
            var byBooking = typeof(SysTrayApp).GetMethod("IsMatchingUserOrOperator", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ResourceBookingRecordDTO), typeof(ResourceBookingRecordDTO) }, null);
            object agent = Agent();
            // The id 7 matches the booking's operator though its user is 1.
            Assert.True((bool)byUser.Invoke(agent, new object[] { Booking(1, 1, 0, 60, operatorId: 7), 7 }));
            Assert.False((bool)byUser.Invoke(agent, new object[] { Booking(1, 1, 0, 60), 7 }));
            // The first booking's operator 7 is the second booking's user.
            Assert.True((bool)byBooking.Invoke(agent, new object[] { Booking(1, 1, 0, 60, operatorId: 7), Booking(2, 7, 60, 90) }));
            Assert.True((bool)byBooking.Invoke(agent, new object[] { Booking(1, 1, 0, 60, operatorId: 7), Booking(2, 2, 60, 90, operatorId: 7) }));
            // Users 1 and 2 and operators 7 and 8 all differ, so neither side matches.
            Assert.False((bool)byBooking.Invoke(agent, new object[] { Booking(1, 1, 0, 60, operatorId: 7), Booking(2, 2, 60, 90, operatorId: 8) }));
        }

        [Fact]
        public void SettingsDeriveSafeUrlsProxyBypassPatternsAndMonitoredProcesses()
        {
            // With EnforceSSL the scheme becomes https, the host comes back lowercased and the
            // port is kept.
            var settings = new AppSettings { IrisBaseUrl = "HTTP://Lab-Iris:8080", AgentEnforceSSL = true };
            Assert.Equal("https://lab-iris:8080", settings.IrisBaseUrlSafe);
            // The base URL's host, localhost, is in the excluded list, so the safe API URL falls
            // back to the secured base URL instead of the API URL.
            settings = new AppSettings { IrisBaseUrl = "http://localhost:8080", IrisApiUrl = "https://api.example", IrisApiUrlExcludedDomains = "staging.example, localhost", AgentEnforceSSL = true };
            Assert.Equal("https://localhost:8080", settings.IrisApiUrlSafe);
            // Once localhost is no longer excluded, the configured API URL is used.
            settings.IrisApiUrlExcludedDomains = "staging.example";
            Assert.Equal("https://api.example", settings.IrisApiUrlSafe);
            // A scheme other than http or https makes the safe URL throw rather than be rewritten.
            settings.IrisBaseUrl = "ftp://iris.example";
            Assert.Throws<UriFormatException>(() => settings.IrisBaseUrlSafe);

            // Each entry is trimmed and turned into an anchored regular expression in which dots
            // are escaped and * matches a host label chain; the empty entry after the trailing
            // comma is dropped.
            settings.AgentWebProxyBypassList = "*.example.org, 127.0.0.1,";
            Assert.Equal(new List<string> { @"^[\w-\.]+\.example\.org$", @"^127\.0\.0\.1$" }, settings.WebProxyBypassList);

            // Each line is a process name with an optional display name after ';'. The ".exe"
            // ending is removed in any case, and lines of only whitespace are skipped. A missing
            // or empty display name falls back to the process name, so "Fiji.EXE;" becomes
            // Fiji:Fiji.
            settings.ProcessMonitoring = string.Join(Environment.NewLine, "Zen.exe;ZEN Imaging", "  ", "imagej", "Fiji.EXE;");
            Assert.Equal(new[] { "Zen:ZEN Imaging", "imagej:imagej", "Fiji:Fiji" }, settings.ProcessMonitoringItems.Select(p => p.ProcessName + ":" + p.DisplayName));
        }

        [Fact]
        public void BookingProgramsGetTheBookingJsonAsOneArgument()
        {
            // GetTempFileName creates the file empty, so a length of 0 means the launched program
            // has not written yet.
            string file = System.IO.Path.GetTempFileName();
            var booking = Booking(1, 1, 0, 60);
            // The quotes, backslash, colon and spaces check that the JSON reaches the program as
            // one intact argument.
            booking.User = new UserDTO { LastName = "Doe \"Lab\" C:\\" };
            // In the interpolated string the quadrupled braces yield the {{booking.json}}
            // placeholder, which the launch is expected to replace with the booking's JSON as the
            // shell's $1.
            Assert.True(BLL.Utilities.TryLaunch("/bin/sh", $"-c 'printf %s \"$1\" > {file}' sh \"{{{{booking.json}}}}\"", null, true, out string error, booking));
            // The test polls up to 50 × 100 ms = 5 seconds instead of assuming TryLaunch waits for
            // the program.
            for (int i = 0; i < 50 && new System.IO.FileInfo(file).Length == 0; i++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal(booking.User.LastName, Newtonsoft.Json.JsonConvert.DeserializeObject<ResourceBookingRecordDTO>(System.IO.File.ReadAllText(file)).User.LastName);
        }

        [Fact]
        public void LoginWindowOffersPostponeChoicesUpToTheMaximumAndUnlimitedBehindThePassword()
        {
            List<string> Choices(bool allowPostpone, int maxMinutes, string unlockPassword)
            {
                using (var form = new Forms.IrisLoginForm(new IrisLoginFormController(), "http://localhost", unlockPassword, Guid.Empty.ToString(), "secret", allowPostpone, maxMinutes))
                    return form.PostponeComboBox.Items.Cast<object>().Select(p => p.ToString()).ToList();
            }
            // The expected lists show fixed steps of 5, 10 and 30 minutes kept up to the maximum,
            // with the maximum itself added when it is not a step: 7 gives 5 and 7.
            Assert.Equal(new List<string> { "5 minutes", "7 minutes" }, Choices(true, 7, ""));
            // A maximum below the first step leaves only the maximum.
            Assert.Equal(new List<string> { "3 minutes" }, Choices(true, 3, ""));
            Assert.Equal(new List<string> { "5 minutes", "10 minutes", "30 minutes" }, Choices(true, 30, ""));
            // A non-empty unlock password adds the unlimited choice after the timed ones.
            Assert.Equal(new List<string> { "5 minutes", "10 minutes", "unlimited (password)" }, Choices(true, 10, "pw"));
            // With postponing disallowed, only the password-protected unlimited choice remains.
            Assert.Equal(new List<string> { "unlimited (password)" }, Choices(false, 10, "pw"));
        }

        [Fact]
        public void KeyboardFilterBlocksSwitchingAwayFromTheLoginWindow()
        {
            // With both flags off, ordinary keys including Tab pass.
            Assert.True(IrisLoginFormController.AllowKeyboardInput(false, false, Keys.A));
            Assert.True(IrisLoginFormController.AllowKeyboardInput(false, false, Keys.Tab));
            Assert.True(IrisLoginFormController.AllowKeyboardInput(false, true, Keys.C));
            // With the first flag set, Tab and Space are blocked; with the second set, C passes
            // but Escape does not.
            Assert.False(IrisLoginFormController.AllowKeyboardInput(true, false, Keys.Tab));
            Assert.False(IrisLoginFormController.AllowKeyboardInput(true, false, Keys.Space));
            Assert.False(IrisLoginFormController.AllowKeyboardInput(false, true, Keys.Escape));
            // The Windows, Apps, media and Menu (Alt) keys are blocked even with both flags off.
            Assert.False(IrisLoginFormController.AllowKeyboardInput(false, false, Keys.LWin));
            Assert.False(IrisLoginFormController.AllowKeyboardInput(false, false, Keys.Apps));
            Assert.False(IrisLoginFormController.AllowKeyboardInput(false, false, Keys.MediaPlayPause));
            Assert.False(IrisLoginFormController.AllowKeyboardInput(false, false, Keys.Menu));
        }
    }
}
