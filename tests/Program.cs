using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SymeRex;

// Runs the program's own self-test and relay self-test, and the tests of what they leave out;
// prints PASS/FAIL per suite.
// The program's data folder points at a fresh temporary profile first, whose server
// settings keep every run on this machine (no relay unless a test passes its own).
var profile = Path.Combine(Path.GetTempPath(), "symerex-tests-" + Guid.NewGuid().ToString("N"));
Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
Environment.SetEnvironmentVariable("LOCALAPPDATA", profile);
ServerSettings.Save(JobTests.OnThisMachine);

var suites = new (string Name, Func<Task> Run)[]
{
    ("SelfTest", () => Sync(() => Logged(SelfTest.Run(), "self-test.log"))),
    ("RelayTests", () => Sync(RelaySelfTest)),
    ("PairingCodeTests", () => Sync(JobTests.PairingCode)),
    ("ServerSettingsTests", () => Sync(JobTests.ServerSettingsRules)),
    ("InputTests", () => Sync(InputTests.Run)),
    ("ActivationTests", () => Sync(Activation)),
};

int passed = 0, failed = 0;
foreach (var (name, run) in args.Length == 0 ? suites : suites.Where(s => args.Contains(s.Name)))
{
    // Each suite starts on the main thread, as the program's own self-test does.
    try { run().GetAwaiter().GetResult(); Console.WriteLine("PASS " + name); passed++; }
    catch (Exception error) { Console.WriteLine($"FAIL {name}: {error}"); failed++; }
}
try { Directory.Delete(profile, true); } catch (IOException) { }
Console.WriteLine($"{passed} passed, {failed} failed");
return failed == 0 ? 0 : 1;

static Task Sync(Action test) { test(); return Task.CompletedTask; }

// The program's own suites log PASS lines and, on failure, one FAIL line beside the program.
static void Logged(int exitCode, string log)
{
    if (exitCode != 0)
        throw new Exception(File.ReadLines(Path.Combine(AppContext.BaseDirectory, log)).FirstOrDefault(line => line.StartsWith("FAIL")) ?? $"exit code {exitCode}");
}

// The program's --relay-self-test: its default server relay.example:45832, which must be this
// machine (/etc/hosts, as .ci/run and README set it), where the relay stand-in listens.
static void RelaySelfTest()
{
    if (!Dns.GetHostAddresses("relay.example").All(IPAddress.IsLoopback))
        throw new Exception("relay.example is not mapped to 127.0.0.1 in /etc/hosts: the relay self-test is not run");
    Process? relay = null;
    if (!Listening(45832))
    {
        relay = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "RelayStub.exe")}\" 45832")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        relay.StandardOutput.ReadLine();
    }
    try { Logged(RelayTests.Run(), "relay-test.log"); }
    finally { relay?.Kill(); }
}

static bool Listening(int port)
{
    try { using var client = new TcpClient("127.0.0.1", port); return true; }
    catch (SocketException) { return false; }
}

// A second start reaches the first instance (a request before its window is ready waits), and only while it listens.
static void Activation()
{
    var name = "CyreRex.Activation.Test." + Guid.NewGuid().ToString("N");
    int Send()
    {
        using var child = Process.Start(new ProcessStartInfo(typeof(InstanceActivation).Assembly.Location, "--activation-test-send " + name) { UseShellExecute = false })!;
        child.WaitForExit();
        return child.ExitCode;
    }
    var restored = 0;
    using (var first = new InstanceActivation(name))
    {
        if (Send() != 0) throw new Exception("The listening instance did not answer");
        first.Attach(() => restored++);
        if (Send() != 0 || restored != 2) throw new Exception($"Restore ran {restored} times, expected 2");
    }
    if (Send() != 1) throw new Exception("Answered with no instance listening");
}
