using System.Diagnostics;
using SymeRex;

// Runs each test suite that works under Mono and prints PASS/FAIL per suite.
// The program's data folder points at a fresh temporary profile first, whose server
// settings keep every run on this machine (no relay unless a test passes its own).
var profile = Path.Combine(Path.GetTempPath(), "symerex-tests-" + Guid.NewGuid().ToString("N"));
Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
Environment.SetEnvironmentVariable("LOCALAPPDATA", profile);
ServerSettings.Save(JobTests.OnThisMachine);

var suites = new (string Name, Func<Task> Run)[]
{
    ("ConnectionArchiveTests", () => Sync(ConnectionArchiveTests.Run)),
    ("ConnectionRaceTests", ConnectionRaceTests.Run),
    ("ClipboardTests", ClipboardTests.Run),
    ("ClipboardProcessTests", ClipboardProcessTests.Run),
    ("UpdaterTests", UpdaterTests.Run),
    ("DnsRetryTests", DnsRetryTests.Run),
    ("HostTests", HostTests.Run),
    ("RelayRouteTests", RelayRouteTests.Run),
    ("QualityTests", () => Sync(QualityTests.Run)),
    ("FrameDeltaTests", () => Sync(FrameDeltaTests.Run)),
    ("DesktopPauseTests", DesktopPauseTests.Run),
    ("BootTests", BootTests.Run),
    ("ViewerRecoveryTests", ViewerRecoveryTests.Run),
    ("PairingCodeTests", () => Sync(JobTests.PairingCode)),
    ("ServerSettingsTests", () => Sync(JobTests.ServerSettingsRules)),
    ("InputTests", () => Sync(InputTests.Run)),
    ("TrayTests", () => Sync(TrayTests.Run)),
    ("ElevatedStartupTests", () => Sync(ElevatedStartupTests.Run)),
    ("StartupTests", () => Sync(StartupTests.Run)),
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
