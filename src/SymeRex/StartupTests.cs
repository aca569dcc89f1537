using Microsoft.Win32;

namespace SymeRex;

internal static class StartupTests
{
    static void Check(bool ok, string what) { if (!ok) throw new Exception("Startup: " + what); }

    internal static void Run()
    {
        Check(new Settings() is { AutoStartAndAllow: false, ElevatedStartup: false }, "autostart must be off by default");
        Check(StartupRegistration.Command(@"C:\Program Files\Cyre Rex\CyreRex.exe") ==
            "\"C:\\Program Files\\Cyre Rex\\CyreRex.exe\" --autostart", "path with spaces must be quoted");
        foreach (var bad in new[] { "CyreRex.exe", "C:\\a\"b.exe" })
        {
            try { StartupRegistration.Command(bad); throw new Exception("Startup: path accepted: " + bad); }
            catch (IOException) { }
        }
        // Свежий ключ на каждое чтение: реестр Mono не показывает старому ключу чужие записи.
        static object? Value(string name) { using var run = Registry.CurrentUser.OpenSubKey(StartupRegistration.RunKey); return run?.GetValue(name); }
        static void Set(string name, object? value)
        {
            using var run = Registry.CurrentUser.CreateSubKey(StartupRegistration.RunKey);
            if (value is null) run.DeleteValue(name, false); else run.SetValue(name, value);
        }
        const string own = StartupRegistration.ValueName, unrelated = "CyreRex.Test.Unrelated";
        var before = Storage.Load();
        var previous = Value(own);
        Set(unrelated, "keep");
        try
        {
            StartupRegistration.SaveMode(Storage.Load(), true, false);
            Check(Storage.Load() is { AutoStartAndAllow: true, ElevatedStartup: false } &&
                Value(own) as string == StartupRegistration.Command(Environment.ProcessPath!),
                "plain autostart must persist and register the quoted command");
            StartupRegistration.SaveMode(Storage.Load(), true, true);
            Check(Storage.Load() is { AutoStartAndAllow: true, ElevatedStartup: true } && Value(own) is null,
                "elevated autostart must leave no Run value");
            StartupRegistration.SaveMode(Storage.Load(), true, false);
            StartupRegistration.SaveMode(Storage.Load(), false, false);
            Check(Storage.Load() is { AutoStartAndAllow: false, ElevatedStartup: false } &&
                Value(own) is null && Value(unrelated) as string == "keep", "removal must clear only its own value");
        }
        finally
        {
            Set(unrelated, null);
            Set(own, previous);
            Storage.Save(before);
        }
    }
}
