using Xunit;

namespace IrisUserAgent.Tests
{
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
                iris.WaitFor($"GET /api/resources/{IrisStandIn.ResourceId}/ping -> 200");
                iris.WaitFor($"GET /api/resources/{IrisStandIn.ResourceId}/admins -> 200");
                Assert.Equal("#20A040", Agent.TrayIconColour());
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
                System.Threading.Thread.Sleep(1000);
                Assert.Equal("#909090", Agent.TrayIconColour());
                Assert.DoesNotContain("/ping", iris.Output);
            }
        }

        [Fact]
        public void BookedUserSignsInAndTheBookingIsLogged()
        {
            using (var iris = IrisStandIn.Start(IrisStandIn.Booking(1, 1, -10, 50)))
            using (var agent = Agent.Start(Agent.Prepare(iris, "agent:IncludeLocalAdmins=true")))
            {
                iris.WaitFor("GET /auth/?btoken=");
                iris.SignIn("jane.doe@example.org");
                iris.WaitFor("/getauthuser/?key=");
                iris.WaitFor("PUT /api/bookings/00000001-0000-0000-0000-000000000000/insertlog?checkended=1 -> 200");
                agent.WaitForLog("Notification 'Success': Authentication was successful.");
                Assert.Equal("#20A040", Agent.TrayIconColour());
            }
        }
    }
}
