using System.IO;
using Xunit;

namespace IrisUserAgent.Tests
{
    public class IrisTestConnectionTest
    {
        private static string Run(string args, out int exitCode)
        {
            string folder = Path.Combine(RunningProgram.Bin, "IrisTestConnection");
            // No loop condition: the loop only ends through the return, which is forced on the
            // third attempt whatever the result.
            for (int attempt = 1; ; attempt++)
            {
                using (var program = new RunningProgram(Path.Combine(folder, "IrisTestConnection.exe"), args, folder))
                {
                    exitCode = program.WaitForExit();
                    // Mono here now and then aborts in its own thread shutdown after the program has ended: run it again then
                    if (exitCode != 134 || !program.Output.Contains("* Assertion at mono-threads.c") || attempt == 3)
                        return program.Output;
                }
            }
        }

        [Fact]
        public void ConnectsToTheTenantOrSaysWhyNot()
        {
            using (var iris = IrisStandIn.Start())
            {
                // The success message shows the URL with a trailing slash added, though it was
                // passed without one.
                Assert.Contains($"Successfully connected to {iris.Url}/!", Run($"-i {IrisStandIn.ResourceId} -s {IrisStandIn.Secret} -u {iris.Url}", out int exitCode));
                Assert.Equal(0, exitCode);
                // Here the URL is passed with its trailing slash and only the secret is wrong, so
                // the failure points at the credentials, not the URL form.
                Assert.Contains("Invalid clientid, secret or domain!", Run($"-i {IrisStandIn.ResourceId} -s wrong -u {iris.Url}/", out exitCode));
                Assert.NotEqual(0, exitCode);
            }
            // Port 9 on localhost is used as an address nothing answers on; only the message is
            // checked here, not the exit code.
            Assert.Contains("cannot be reached.", Run($"-i {IrisStandIn.ResourceId} -s {IrisStandIn.Secret} -u http://localhost:9", out int code));
        }

        [Fact]
        public void RefusesContradictoryProxyOptionsAndWrongArguments()
        {
            string id = $"-i {IrisStandIn.ResourceId} -s {IrisStandIn.Secret} -u http://localhost:9";
            // Enabling -e alone, without a proxy address or PAC script, is rejected.
            Assert.Contains("Wrong settings.\nIf systemdefault and autodetect have not been enabled, please provide either proxyaddress or script (PAC).", Run($"{id} -e true", out int exitCode));
            Assert.Equal(255, exitCode); // -1 as the process sees it
            // A proxy address given together with -d true is refused.
            Assert.Contains("Autodetect, proxyaddress or script (PAC) are not allowed to be given, if systemdefault is enabled.", Run($"{id} -d true -p http://localhost:3128", out exitCode));
            // A bypass list without -p only draws a warning, so this exit code is not asserted.
            Assert.Contains("Provided bypasslist is ignored, because proxyaddress is not given.", Run($"{id} -a true -b *.example.org", out exitCode));
            // Neither -i nor -u is given.
            Assert.Contains("Invalid arguments detected!", Run("-s secret", out exitCode));
            Assert.Equal(255, exitCode); // -1 as the process sees it
            // Help ends with exit code 1, unlike the 255 of the argument errors.
            Run("--help", out exitCode);
            Assert.Equal(1, exitCode);
        }
    }
}
