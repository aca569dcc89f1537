using Microsoft.Win32;

namespace SymeRex;

/// <summary>Автозапуск: настройки пользователя и значение в HKCU\…\Run (без прав администратора).</summary>
internal static class StartupRegistration
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "CyreRex";

    internal static string Command(string executable) =>
        executable.Contains('"') || !Path.IsPathFullyQualified(executable)
            ? throw new IOException("Недопустимый путь к программе для автозапуска: " + executable)
            : $"\"{executable}\" --autostart";

    /// <summary>
    /// Повышенный автозапуск идёт через планировщик заданий, поэтому значение Run есть только
    /// при обычном автозапуске: иначе при входе стартовали бы два экземпляра.
    /// </summary>
    internal static void SaveMode(Settings settings, bool autoStart, bool elevated)
    {
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (autoStart && !elevated) run.SetValue(ValueName, Command(Environment.ProcessPath!));
            else run.DeleteValue(ValueName, false);
        }
        settings.AutoStartAndAllow = autoStart;
        settings.ElevatedStartup = elevated;
        Storage.Save(settings);
    }
}
