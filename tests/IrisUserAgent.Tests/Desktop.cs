/*
 * Test helpers that run the product's programs and drive the virtual desktop. RunningProgram
 * starts a process, gathers its stdout and stderr lines under a lock, and polls them with Wait.
 * LdapDirectory, IrisStandIn and Agent build on it for a directory server, the IRIS server and
 * agent copies. Desktop and Agent.TrayIconColour act on fixed screen positions through xdotool and
 * ImageMagick's import. An agent is set up in order: Prepare makes the folder and config, WriteIni
 * optionally adds programs, then Start runs it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace IrisUserAgent.Tests
{
    /// <summary>A program of the product (or the IRIS stand-in) started as its users start it, with its output collected.</summary>
    public class RunningProgram : IDisposable
    {
        /// <summary>
        /// Parent of the test assembly's folder; it holds the IrisServer and IrisUserAgent folders
        /// and serves as the native library path.
        /// </summary>
        public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        /// <summary>Starts the program (an .exe under Mono).</summary>
        public RunningProgram(string program, string args, string workingDir, params string[] environment)
        {
            // .exe files run through mono with their quoted path placed in front of the arguments,
            // so IrisServer.exe with '5000 "f"' becomes mono '".../IrisServer.exe" 5000 "f"'; any
            // other program runs directly.
            var startInfo = new ProcessStartInfo(program.EndsWith(".exe") ? "mono" : program, program.EndsWith(".exe") ? $"\"{program}\" {args}" : args)
            {
                WorkingDirectory = workingDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
            foreach (var variable in environment)
                startInfo.EnvironmentVariables[variable.Split('=')[0]] = variable.Substring(variable.IndexOf('=') + 1);
            _process = Process.Start(startInfo);
            // The handlers run on other threads, hence the lock; a null line marks the end of a
            // stream.
            _process.OutputDataReceived += (s, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
            // Asynchronous reading starts only after both handlers are attached.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public int WaitForExit(int seconds = 60)
        {
            Assert.True(_process.WaitForExit(seconds * 1000), "did not exit:\n" + Output);
            // The untimed wait also lets the asynchronous output handlers finish, so Output is
            // complete before the exit code is read.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        /// <summary>Waits until a line of the output contains the text.</summary>
        public string WaitFor(string text, int seconds = 60) => Wait(() => Output, text, seconds);

        /// <summary>
        /// Polls every 250 ms and returns the first line that contains the text, including lines
        /// that appeared before the call. After the deadline it fails and shows the text read last.
        /// </summary>
        public static string Wait(Func<string> read, string text, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                var line = read().Split('\n').FirstOrDefault(p => p.Contains(text));
                if (line != null)
                    return line;
                Thread.Sleep(250);
            }
            throw new Xunit.Sdk.XunitException($"'{text}' did not appear within {seconds}s in:\n{read()}");
        }

        public void Dispose()
        {
            // Kill throws if the process has already ended, and that exception is ignored.
            try { _process.Kill(); } catch { }
            _process.WaitForExit(5000);
        }
    }

    /// <summary>A private OpenLDAP directory (Debian's slapd) on a free port, with the people of ldap/people.ldif.</summary>
    public class LdapDirectory : RunningProgram
    {
        public string Connection { get; }

        private LdapDirectory(string folder, int port) : base("slapd", $"-f {folder}/slapd.conf -h ldap://localhost:{port}/ -d 0", folder)
        {
            // Connection string in the form that Agent.Prepare passes to the agent's
            // ldap:Connection setting, rooted at dc=example,dc=org.
            Connection = $"LDAP://localhost:{port}/dc=example,dc=org";
            // Gives slapd one second to start listening; nothing in its output is awaited.
            Thread.Sleep(1000);
        }

        public static LdapDirectory Start()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ldap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ldap");
            // The template's DIR placeholders are replaced with the fresh folder.
            File.WriteAllText(Path.Combine(folder, "slapd.conf"), File.ReadAllText(Path.Combine(data, "slapd.conf")).Replace("DIR", folder));
            // slapadd loads the people into the database before slapd starts, and it must exit
            // with code 0.
            using (var slapadd = new RunningProgram("slapadd", $"-f {folder}/slapd.conf -l {data}/people.ldif", folder))
                Assert.Equal(0, slapadd.WaitForExit());
            return new LdapDirectory(folder, IrisStandIn.FreePort());
        }
    }

    /// <summary>The IRIS stand-in of stubs/, started on a free port with a data file.</summary>
    public class IrisStandIn : RunningProgram
    {
        public const string ResourceId = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
        public const string Secret = "lab-secret";

        public int Port { get; }
        public string Url => $"http://localhost:{Port}";

        private IrisStandIn(int port, string dataFile)
            : base(Path.Combine(Bin, "IrisServer", "IrisServer.exe"), $"{port} \"{dataFile}\"", Bin)
        {
            Port = port;
            // Returns only after the server has printed 'listening', so requests can follow at
            // once.
            WaitFor("listening");
        }

        /// <summary>Starts the stand-in with resource, users and the given bookings (JSON objects, times in minutes from now).</summary>
        public static IrisStandIn Start(params string[] bookings)
        {
            int port = FreePort();
            string dataFile = Path.GetTempFileName();
            // Holds one resource with the client id and secret that Prepare gives the agent, three
            // users (the third a provider admin), and the bookings joined into the array; with no
            // bookings the array is empty.
            File.WriteAllText(dataFile, "{ \"resources\": [ { \"id\": \"" + ResourceId + "\", \"secret\": \"" + Secret + "\", \"name\": \"Confocal\" } ],"
                + " \"users\": [ { \"id\": 1, \"firstName\": \"Jane\", \"lastName\": \"Doe\", \"email\": \"jane.doe@example.org\", \"organizationId\": 1 },"
                + " { \"id\": 2, \"firstName\": \"John\", \"lastName\": \"Roe\", \"email\": \"john.roe@example.org\", \"organizationId\": 1 },"
                + " { \"id\": 3, \"firstName\": \"Ada\", \"lastName\": \"Admin\", \"email\": \"ada.admin@example.org\", \"organizationId\": 1, \"isProviderAdmin\": true } ],"
                + " \"bookings\": [ " + string.Join(",", bookings) + " ] }");
            return new IrisStandIn(port, dataFile);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is then released for the
        /// caller to use.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The GUID is built from the id alone, so id 1 gives 00000001-0000-0000-0000-000000000000.
        /// Invariant formatting stops 5.25 from being written with a comma.
        /// </summary>
        public static string Booking(int id, int userId, double start, double end, string misuse = "null") =>
            $"{{ \"id\": {id}, \"guid\": \"{new Guid(id, 0, 0, new byte[8])}\", \"resource\": \"{ResourceId}\", \"userId\": {userId}, \"start\": {start.ToString(System.Globalization.CultureInfo.InvariantCulture)}, \"end\": {end.ToString(System.Globalization.CultureInfo.InvariantCulture)}, \"misuseInfo\": {misuse} }}";

        /// <summary>
        /// Posts an empty body to the server's sign-in endpoint with the email and, when given, the
        /// minutes to book, then returns the response text.
        /// </summary>
        public string SignIn(string email, int? bookMinutes = null)
        {
            using (var client = new WebClient())
                return client.UploadString($"{Url}/auth/signin?email={email}" + (bookMinutes.HasValue ? $"&book={bookMinutes}" : ""), string.Empty);
        }
    }

    /// <summary>The virtual desktop as a person uses it: xdotool clicks and keys, the tray icon's menu.</summary>
    public static class Desktop
    {
        /// <summary>
        /// Vertical positions of the tray menu's entries, which Menu clicks at a fixed horizontal
        /// position.
        /// </summary>
        private static readonly Dictionary<string, int> _menuItems = new Dictionary<string, int>
        {
            ["Show Settings"] = 26, ["Adapt Settings"] = 45, ["Show/Hide Clock"] = 64, ["End Session"] = 83, ["Exit"] = 102,
        };

        public static string Xdotool(string args)
        {
            var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // The output is read to the end before waiting, so a full pipe cannot stall xdotool.
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output.Trim();
        }

        public static void Click(int x, int y)
        {
            Xdotool($"mousemove {x} {y} click 1");
            Thread.Sleep(500);
        }

        public static void Menu(string item)
        {
            // Right-clicks the tray icon, at the same point TrayIconColour samples, and waits for
            // the menu to open.
            Xdotool("mousemove 1267 13 click 3");
            Thread.Sleep(1500);
            Click(1190, _menuItems[item]);
        }

        /// <summary>
        /// The title is used as an anchored regular expression, so callers may pass patterns such
        /// as 'IRIS.*'; xdotool prints nothing when no visible window matches.
        /// </summary>
        public static bool IsShown(string title) => Xdotool($"search --onlyvisible --name \"^{title}$\"") != string.Empty;

        public static void WaitForWindow(string title, bool shown = true, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // Works for either state: with shown=false it waits until the window has gone.
            while (IsShown(title) != shown)
            {
                Assert.True(DateTime.Now < until, $"window '{title}' was {(shown ? "not " : "")}shown");
                Thread.Sleep(250);
            }
        }

        /// <summary>Types an answer into the window with this title and presses Return.</summary>
        public static void Answer(string title, string text = "")
        {
            WaitForWindow(title);
            // Activates the window and waits for that before typing; with no text, only Return is
            // pressed.
            Xdotool($"search --onlyvisible --name \"^{title}$\" windowactivate --sync");
            if (text != string.Empty)
                Xdotool($"type --delay 20 {text}");
            Xdotool("key Return");
            Thread.Sleep(500);
        }
    }

    /// <summary>A copy of the agent's folder with its own settings, started under the virtual desktop.</summary>
    public class Agent : RunningProgram
    {
        public string Folder { get; }
        /// <summary>
        /// Empty until the agent has created its log.
        /// </summary>
        public string Log => File.Exists(Path.Combine(Folder, "logs", "IrisUserAgent.log")) ? File.ReadAllText(Path.Combine(Folder, "logs", "IrisUserAgent.log")) : string.Empty;

        private Agent(string folder, string args, string[] environment) : base(Path.Combine(folder, "IrisUserAgent.exe"), args, folder, environment)
        {
            Folder = folder;
        }

        public static string Prepare(IrisStandIn iris, params string[] settings)
        {
            string folder = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Copies the built agent so that every test gets its own folder, config and logs.
            foreach (var file in Directory.GetFiles(Path.Combine(Bin, "IrisUserAgent")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var values = new Dictionary<string, string>
            {
                ["iris:BaseUrl"] = iris.Url, ["iris:ClientId"] = IrisStandIn.ResourceId, ["iris:ClientSecret"] = IrisStandIn.Secret, ["agent:EnforceSSL"] = "false",
            };
            foreach (var setting in settings)
                values[setting.Split('=')[0]] = setting.Substring(setting.IndexOf('=') + 1);
            string config = File.ReadAllText(Path.Combine(Bin, "..", "IrisUserAgent", "App.config"));
            foreach (var value in values)
                config = System.Text.RegularExpressions.Regex.Replace(config, $"key=\"{value.Key}\" value=\"[^\"]*\"", $"key=\"{value.Key}\" value=\"{value.Value}\"");
            File.WriteAllText(Path.Combine(folder, "IrisUserAgent.exe.config"), config);
            return folder;
        }

        public static Agent Start(string folder, string args = "", params string[] environment) => new Agent(folder, args, environment);

        /// <summary>Writes IrisUserAgent.ini with programs that append their section's name to a file of the agent's folder.</summary>
        public static void WriteIni(string folder, params string[] sections)
        {
            // For 'booking_start' this writes a section that runs /bin/sh to append
            // 'booking_start' to programs.txt, which ProgramsRun reads back.
            File.WriteAllText(Path.Combine(folder, "IrisUserAgent.ini"), string.Concat(sections.Select(p =>
                $"[{p}]\npath=/bin/sh\narguments=-c \"echo {p} >> {Path.Combine(folder, "programs.txt")}\"\n")));
        }

        public string ProgramsRun => File.Exists(Path.Combine(Folder, "programs.txt")) ? File.ReadAllText(Path.Combine(Folder, "programs.txt")) : string.Empty;

        public string WaitForLog(string text, int seconds = 60) => Wait(() => Log, text, seconds);

        /// <summary>Colour of the tray icon's centre pixel on the virtual desktop.</summary>
        public static string TrayIconColour()
        {
            // Crops one pixel at the tray icon from the root window and prints it as text; the
            // first uppercase hex colour is returned, or an empty string if none is found.
            var import = Process.Start(new ProcessStartInfo("import", "-window root -crop 1x1+1267+13 -depth 8 txt:-") { UseShellExecute = false, RedirectStandardOutput = true });
            string output = import.StandardOutput.ReadToEnd();
            import.WaitForExit();
            return System.Text.RegularExpressions.Regex.Match(output, "#[0-9A-F]{6}").Value;
        }
    }
}
