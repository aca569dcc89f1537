using System.Runtime.InteropServices;

namespace SymeRex;

/// <summary>После обновления exe Проводник показывает старый значок, пока не сбросить кэш значков.</summary>
internal static class ShellIcon
{
    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    /// <summary>Один раз на путь и версию программы: SHCNE_ASSOCCHANGED.</summary>
    internal static void RefreshIfNeeded(Settings settings)
    {
        var marker = Path.Combine(Storage.Root, "shell-icon.txt");
        var current = Environment.ProcessPath + "|" + typeof(ShellIcon).Assembly.GetName().Version;
        try
        {
            if (File.Exists(marker) && File.ReadAllText(marker) == current) return;
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            File.WriteAllText(marker, current);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { AppLog.Error("shell.icon.failed", error); }
    }
}
