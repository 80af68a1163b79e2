using System.IO;
using Xunit;

namespace IrisUserAgent.Tests
{
    public class IrisTestConnectionTest
    {
        private static string Run(string args, out int exitCode)
        {
            string folder = Path.Combine(RunningProgram.Bin, "IrisTestConnection");
            using (var program = new RunningProgram(Path.Combine(folder, "IrisTestConnection.exe"), args, folder))
            {
                exitCode = program.WaitForExit();
                return program.Output;
            }
        }

        [Fact]
        public void ConnectsToTheTenantOrSaysWhyNot()
        {
            using (var iris = IrisStandIn.Start())
            {
                Assert.Contains($"Successfully connected to {iris.Url}/!", Run($"-i {IrisStandIn.ResourceId} -s {IrisStandIn.Secret} -u {iris.Url}", out int exitCode));
                Assert.Equal(0, exitCode);
                Assert.Contains("Invalid clientid, secret or domain!", Run($"-i {IrisStandIn.ResourceId} -s wrong -u {iris.Url}/", out exitCode));
                Assert.NotEqual(0, exitCode);
            }
            Assert.Contains("cannot be reached.", Run($"-i {IrisStandIn.ResourceId} -s {IrisStandIn.Secret} -u http://localhost:9", out int code));
        }
    }
}
