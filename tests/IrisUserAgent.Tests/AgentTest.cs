/*
 * End-to-end tests of the agent on a virtual desktop. Each test starts IrisServer through
 * IrisStandIn with chosen bookings, builds a fresh agent folder with Agent.Prepare (and programs
 * with WriteIni), and starts the agent. It then watches the server's request lines, the agent's
 * log and output and the tray icon's colour, while Desktop drives menus and windows. Bookings are
 * given in minutes from now, so Booking(1, 1, -10, 50) is booking 1 of user 1, which started ten
 * minutes ago and ends in fifty. The using blocks kill the server and agent processes when they
 * end.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using IrisProtectedConfigurationProvider;
using Xunit;
using Pipe = IrisUserAgentInterop.IrisWatchdogService;

namespace IrisUserAgent.Tests
{
    /// <summary>
    /// Every test here uses the same desktop and its fixed screen positions, so the collection
    /// keeps them from running in parallel.
    /// </summary>
    [Collection("Desktop")]
    public class AgentTest
    {
        [Fact]
        public void StartsWithTrayIconAndExemptsLocalAdmins()
        {
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -10, 50)))
            using (var agent = Agent.Start(Agent.Prepare(iris)))
            {
                agent.WaitForLog("Notification 'Local Admin': You are Local Admin");
                // Even for an exempt user, the agent still reports to the server and fetches the
                // resource's admin list.
                iris.WaitFor($"GET /api/resources/{IrisStandIn.ResourceId}/ping -> 200");
                iris.WaitFor($"GET /api/resources/{IrisStandIn.ResourceId}/admins -> 200");
                Assert.Equal("#20A040", Agent.TrayIconColour());
                // Because the user is exempt as local admin, the agent never sends anyone to a
                // sign-in page.
                Assert.DoesNotContain("/auth/", iris.Output);
            }
        }

        [Fact]
        public void DisabledAgentSaysSoAndTurnsGray()
        {
            using (var iris = IrisStandIn.Start())
            using (var agent = Agent.Start(Agent.Prepare(iris, "agent:EnableAuth=false")))
            {
                agent.WaitForLog("Notification 'Authentication not required': Agent is disabled.");
                // Gives the tray icon a second to change after the notification before its colour
                // is sampled.
                System.Threading.Thread.Sleep(1000);
                Assert.Equal("#909090", Agent.TrayIconColour());
                // A disabled agent does not ping the server at all.
                Assert.DoesNotContain("/ping", iris.Output);
            }
        }

        /// <summary>
        /// The GUID that IrisStandIn.Booking derives from booking id 1.
        /// </summary>
        private const string BookingOne = "00000001-0000-0000-0000-000000000000";

        /// <summary>Starts an agent whose booked user has signed in.</summary>
        private static Agent SignedIn(IrisStandIn iris, params string[] settings) => SignedIn(iris, Agent.Prepare(iris, settings));

        /// <summary>
        /// Starts the agent and completes a sign-in through the server. The agent first opens the
        /// booking sign-in page (btoken), the server is then told that the user signed in, and the
        /// agent logs the booking. If any wait fails, the agent is disposed here, because the
        /// caller's using block never receives it.
        /// </summary>
        private static Agent SignedIn(IrisStandIn iris, string folder)
        {
            var agent = Agent.Start(folder);
            try
            {
                iris.WaitFor("GET /auth/?btoken=");
                iris.SignIn("jane.doe@example.org");
                iris.WaitFor($"PUT /api/bookings/{BookingOne}/insertlog?checkended=1 -> 200");
                return agent;
            }
            catch
            {
                agent.Dispose();
                throw;
            }
        }

        [Fact]
        public void BookedUserSignsInAndTheBookingIsLogged()
        {
            // The field is static and outlives a single run, so it is cleared first; otherwise an
            // earlier log could satisfy the final wait.
            SessionBookingLogReceived = null;
            Pipe.Server.SessionBookingLogReceived += (log, ex, e) => SessionBookingLogReceived = log;
            Pipe.Server.StartPipe();
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -10, 50)))
            {
                // IncludeLocalAdmins stops the local admin from being exempt, so the full sign-in
                // flow runs.
                string folder = Agent.Prepare(iris, "agent:IncludeLocalAdmins=true", "agent:TriggerEndSession=true");
                Agent.WriteIni(folder, "booking_start");
                using (var agent = Agent.Start(folder))
                {
                    iris.WaitFor("GET /auth/?btoken=");
                    // The agent polls for the signed-in user and must not log the booking before
                    // anyone has signed in.
                    iris.WaitFor("/getauthuser/?key=");
                    Assert.DoesNotContain("insertlog", iris.Output);
                    iris.SignIn("jane.doe@example.org");
                    iris.WaitFor($"PUT /api/bookings/{BookingOne}/insertlog?checkended=1 -> 200");
                    agent.WaitForLog("Notification 'Success': Authentication was successful.");
                    Assert.Equal("#20A040", Agent.TrayIconColour());
                    // The booking_start program from the ini file must have written its name.
                    RunningProgram.Wait(() => agent.ProgramsRun, "booking_start", 10);
                    // The booking log arrives over the pipe and carries the booking's GUID.
                    RunningProgram.Wait(() => SessionBookingLogReceived?.BookingGuid.ToString() ?? string.Empty, BookingOne, 10);
                }
            }
        }

        private static IrisUserAgentInterop.Entities.SessionBookingLog SessionBookingLogReceived;

        [Fact]
        public void NoBookingWithEnforcedLoginsOpensTheResourceSignIn()
        {
            using (var iris = IrisStandIn.Start())
            using (var agent = Agent.Start(Agent.Prepare(iris, "agent:IncludeLocalAdmins=true", "agent:EnforceLogins=true")))
            {
                agent.WaitForLog("Notification 'Authentication': Please authenticate yourself in IRIS and make booking for current resource.");
                // With no booking and enforced logins, the agent opens the resource sign-in page
                // (rtoken) instead of a booking page.
                iris.WaitFor("GET /auth/?rtoken=");
                // Signs in and asks the server to book 60 minutes; the agent must log that booking
                // within 90 seconds.
                iris.SignIn("john.roe@example.org", 60);
                iris.WaitFor("/insertlog?checkended=1 -> 200", 90);
                Assert.Equal("#20A040", Agent.TrayIconColour());
            }
        }

        [Fact]
        public void NextBookingWithMisuseInfoButNoEarlyArrivalLimitIsSignedInForAtTheStart()
        {
            // This booking starts in ten minutes and its misuse info sets only a late-arrival
            // limit. The agent must sign in for this next booking (btoken) rather than for the
            // resource.
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, 10, 70, "{ \"lateArrivalMinutes\": 5 }")))
            using (var agent = Agent.Start(Agent.Prepare(iris, "agent:IncludeLocalAdmins=true", "agent:EnforceLogins=true")))
            {
                iris.WaitFor("GET /auth/?btoken=");
                Assert.DoesNotContain("/auth/?rtoken=", iris.Output);
            }
        }

        [Fact]
        public void NoBookingWithoutEnforcedLoginsWarnsAndAsksForABookingOnlyWhenThePcIsUsed()
        {
            using (var iris = IrisStandIn.Start())
            {
                // With USER32_IDLE_SECONDS=300 in its environment, the agent warns but opens no
                // sign-in page within eight seconds.
                using (var agent = Agent.Start(Agent.Prepare(iris, "agent:IncludeLocalAdmins=true", "agent:RequireBookingIfUsed=true"), "", "USER32_IDLE_SECONDS=300"))
                {
                    agent.WaitForLog("Notification 'Warning': No booking associated for this resource.");
                    Thread.Sleep(8000);
                    Assert.DoesNotContain("/auth/", iris.Output);
                }
                // Without that variable, the same settings lead to the resource sign-in page
                // within 30 seconds.
                using (var agent = Agent.Start(Agent.Prepare(iris, "agent:IncludeLocalAdmins=true", "agent:RequireBookingIfUsed=true")))
                    iris.WaitFor("GET /auth/?rtoken=", 30);
            }
        }

        [Fact]
        public void LogoffFromTheLoginWindowLogsTheWindowsSessionOff()
        {
            using (var iris = IrisStandIn.Start())
            using (var agent = Agent.Start(Agent.Prepare(iris, "agent:IncludeLocalAdmins=true", "agent:EnforceLogins=true")))
            {
                iris.WaitFor("GET /auth/?rtoken=");
                Desktop.WaitForWindow("Please authenticate yourself in IRIS.*", false, 30); // the notification's balloon covers the buttons
                // Clicks a fixed screen position on the login window; the test passes only if this
                // leads to the logoff notification.
                Desktop.Click(1183, 773);
                agent.WaitForLog("Notification 'Logoff': You are about to be logged off!", 60);
                // This line comes from the agent's process output, not its log file, and reports
                // the logoff the agent would perform.
                agent.WaitFor("ExitWindowsEx(flags=4, reason=0): the Windows session would log off now.", 60);
            }
        }

        [Fact]
        public void PostponeFromTheLoginWindowPutsTheAgentOnHold()
        {
            using (var iris = IrisStandIn.Start())
            {
                // AllowPostpone offers postponing in the login window, and the ini file adds a
                // postponing_start program.
                string folder = Agent.Prepare(iris, "agent:IncludeLocalAdmins=true", "agent:EnforceLogins=true", "agent:AllowPostpone=true");
                Agent.WriteIni(folder, "postponing_start");
                using (var agent = Agent.Start(folder))
                {
                    iris.WaitFor("GET /auth/?rtoken=");
                    Desktop.WaitForWindow("Please authenticate yourself in IRIS.*", false, 30); // the notification's balloon covers the buttons
                    Desktop.Click(1040, 773);
                    agent.WaitForLog("Notification 'Postponing': Postponing authentication for 5 minutes.", 60);
                    // After postponing, the agent requests the server's page with agent=true.
                    iris.WaitFor("GET /?agent=true -> 200");
                    RunningProgram.Wait(() => agent.ProgramsRun, "postponing_start", 10);
                    Thread.Sleep(1000);
                    // While postponed, the tray icon shows the same colour as a disabled agent.
                    Assert.Equal("#909090", Agent.TrayIconColour());
                }
            }
        }

        [Fact]
        public void EndSessionFromTheMenuEndsTheBooking()
        {
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -10, 50)))
            {
                string folder = Agent.Prepare(iris, "agent:IncludeLocalAdmins=true");
                Agent.WriteIni(folder, "booking_end");
                using (var agent = SignedIn(iris, folder))
                {
                    agent.WaitForLog("Notification 'Success': Authentication was successful.");
                    Desktop.Menu("End Session");
                    Desktop.Answer("Confirmation");
                    iris.WaitFor($"POST /api/bookings/{BookingOne}/endnow -> 200");
                    RunningProgram.Wait(() => agent.ProgramsRun, "booking_end", 10);
                    // Once the booking has ended, the agent reports that no booking is associated.
                    agent.WaitForLog("Notification 'Warning': No booking associated for this resource.");
                }
            }
        }

        [Fact]
        public void TheAgentEndsTheSessionWhenTheBookingRunsOut()
        {
            // a booking is taken when it ends more than 5 minutes later; once IRIS reports it ended, the agent ends the session itself
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -10, 5.25)))
            {
                string folder = Agent.Prepare(iris, "agent:IncludeLocalAdmins=true");
                Agent.WriteIni(folder, "booking_end");
                using (var agent = SignedIn(iris, folder))
                {
                    // 5.25 minutes is five minutes fifteen seconds from now. The 420-second wait
                    // covers that end plus the agent's response, and byAgent=True marks the end as
                    // done by the agent.
                    iris.WaitFor($"POST /api/bookings/{BookingOne}/endnow?byAgent=True -> 200", 420);
                    RunningProgram.Wait(() => agent.ProgramsRun, "booking_end", 10);
                }
            }
        }

        [Fact]
        public void ClockShowsTheSessionAndEndsItOnlyThreeMinutesAfterTheStart()
        {
            // The booking started one minute ago, which is under the three-minute limit for ending
            // a session.
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -1, 50)))
            using (var agent = SignedIn(iris, "agent:IncludeLocalAdmins=true", "agent:ShowClock=true"))
            {
                // ShowClock opens the clock after sign-in; the menu entry then hides it and shows
                // it again.
                Desktop.WaitForWindow("IRIS Session Clock");
                Desktop.Menu("Show/Hide Clock");
                Desktop.WaitForWindow("IRIS Session Clock", false);
                Desktop.Menu("Show/Hide Clock");
                Desktop.WaitForWindow("IRIS Session Clock");
                // Clicks the clock window at a fixed position; the expected warning shows that
                // ending the session was refused.
                Desktop.Click(1059, 765);
                agent.WaitForLog("Notification 'Warning': Sorry, you can only end session if booking has started at least 3 minutes ago.");
                Assert.DoesNotContain("endnow", iris.Output);
            }
        }

        [Fact]
        public void ShowSettingsOpensTheReadOnlySettings()
        {
            using (var iris = IrisStandIn.Start())
            using (var agent = Agent.Start(Agent.Prepare(iris)))
            {
                agent.WaitForLog("Notification 'Local Admin'");
                Desktop.Menu("Show Settings");
                Desktop.WaitForWindow("IRIS User Agent - Settings");
            }
        }

        [Fact]
        public void AdaptSettingsNeedsThePasswordAndSavesProtectedSettingsThatApplyAtOnce()
        {
            using (var iris = IrisStandIn.Start())
            {
                string folder = Agent.Prepare(iris, "agent:UnlockPassword=open-sesame");
                // The /opensettings argument asks for the unlock password at start. A wrong answer
                // must leave the Adapt Settings window closed while the agent carries on.
                using (var agent = Agent.Start(folder, "/opensettings"))
                {
                    Desktop.Answer("Unlock Password", "wrong");
                    agent.WaitForLog("Notification 'Local Admin'");
                    Assert.False(Desktop.IsShown("IRIS User Agent - Adapt Settings"));
                    Desktop.Menu("Adapt Settings");
                    Desktop.Answer("Unlock Password", "open-sesame");
                    Desktop.WaitForWindow("IRIS User Agent - Adapt Settings");
                    // Two clicks at fixed positions in the settings window; the events log below
                    // shows that they switch Show Clock on, and the window closes after them.
                    Desktop.Click(486, 471);
                    Desktop.Click(310, 733);
                    Desktop.WaitForWindow("IRIS User Agent - Adapt Settings", false);
                    // The events log confirms the change took effect while the agent is still
                    // running.
                    RunningProgram.Wait(() => File.ReadAllText(Path.Combine(folder, "logs", "IrisUserAgent.events.log")), "Show Clock: TRUE", 10);
                    using (var windows = new RunningProgram("xprop", "-root _NET_CLIENT_LIST", folder)) // the tray's panel only: the main form is hidden, the prompts and the settings are closed
                        Assert.Single(Regex.Matches(windows.WaitFor("window id"), "0x[0-9a-f]+"));
                    string config = File.ReadAllText(Path.Combine(folder, "IrisUserAgent.exe.config"));
                    // Pulls the encrypted block out of the saved config (Singleline lets the
                    // pattern span lines) and decrypts it with SimpleCryptography and the given
                    // key.
                    string section = SimpleCryptography.Decrypt(Regex.Match(config, "<EncryptedData>(.*)</EncryptedData>", RegexOptions.Singleline).Groups[1].Value, "CHANGE_ME_KEY");
                    Assert.Contains("<add key=\"agent:ShowClock\" value=\"true\" />", section);
                    Assert.Contains($"<add key=\"iris:BaseUrl\" value=\"{iris.Url}\" />", section);
                }
            }
        }

        [Fact]
        public void ExitEndsTheAgentForAdmins()
        {
            using (var iris = IrisStandIn.Start())
            using (var agent = Agent.Start(Agent.Prepare(iris)))
            {
                agent.WaitForLog("Notification 'Local Admin'");
                Desktop.Menu("Exit");
                Desktop.WaitForWindow("Exit Application");
                // Confirms exit at a fixed position; the agent must end with exit code 0 within
                // two minutes.
                Desktop.Click(686, 443);
                Assert.Equal(0, agent.WaitForExit(120));
            }
        }

        [Fact]
        public void ProtectsItsSettingsOnFirstStartAndReadsThemOnTheNext()
        {
            using (var iris = IrisStandIn.Start())
            {
                string folder = Agent.Prepare(iris);
                using (var agent = Agent.Start(folder))
                    agent.WaitForLog("Notification 'Local Admin'");
                string config = File.ReadAllText(Path.Combine(folder, "IrisUserAgent.exe.config"));
                // The first start must rewrite the config so that appSettings is protected by the
                // custom provider and the client secret is absent in plain text.
                Assert.Contains("<appSettings configProtectionProvider=\"IrisProtectedConfigurationProvider\">", config);
                Assert.DoesNotContain(IrisStandIn.Secret, config);
                // Deleting the log stops the first run's notification from satisfying the second
                // wait.
                File.Delete(Path.Combine(folder, "logs", "IrisUserAgent.log"));
                using (var agent = Agent.Start(folder))
                    agent.WaitForLog("Notification 'Local Admin'");
                // One ping per start shows that the second start read the protected settings and
                // reached the server.
                Assert.Equal(2, Regex.Matches(iris.Output, "/ping -> 200").Count);
            }
        }
    
        [Fact]
        public void LdapSignsTheBookedUserInWithoutTheLoginWindowAndKnowsProviderAdmins()
        {
            using (var directory = LdapDirectory.Start())
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -10, 50)))
            {
                // Debug logging exposes the LDAP lookup line. The search filter is written with
                // '&amp;' because Prepare inserts values into the XML exactly as given.
                string[] ldap = { "agent:IncludeLocalAdmins=true", "agent:LoggingLevel=Debug", "ldap:Enabled=true", $"ldap:Connection={directory.Connection}",
                    "ldap:SearchFilter=(&amp;(objectClass=inetOrgPerson)(uid={0}))", "ldap:EmailAttribute=mail" };
                // USER and USERNAME set the account name; for the booked user's account the agent
                // finds the email in the directory and logs the booking without any sign-in page.
                using (var agent = Agent.Start(Agent.Prepare(iris, ldap), "", "USER=jdoe", "USERNAME=jdoe"))
                {
                    iris.WaitFor($"PUT /api/bookings/{BookingOne}/insertlog?checkended=1 -> 200");
                    agent.WaitForLog("LDAP: Email of current user is jane.doe@example.org.");
                    Assert.DoesNotContain("/auth/", iris.Output);
                }
                using (var agent = Agent.Start(Agent.Prepare(iris, ldap), "", "USER=aadmin", "USERNAME=aadmin"))
                {
                    // root is a local admin too, which names the role; with agent:IncludeLocalAdmins only the LDAP provider admin exempts
                    agent.WaitForLog("will therefore not be forced to authenticate or being logged off.");
                    // Gives the tray icon time to settle before its colour is read.
                    Thread.Sleep(1000);
                    Assert.Equal("#20A040", Agent.TrayIconColour());
                    Assert.DoesNotContain("/auth/", iris.Output);
                }
            }
        }
    }
}
