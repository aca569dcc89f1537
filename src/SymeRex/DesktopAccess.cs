using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SymeRex;

/// <summary>Рабочий стол ввода недоступен, пока открыт запрос UAC или экран блокировки.</summary>
internal static class DesktopAccess
{
    [DllImport("user32.dll", SetLastError = true)] internal static extern IntPtr OpenInputDesktop(int flags, bool inherit, uint access);
    [DllImport("user32.dll")] internal static extern bool CloseDesktop(IntPtr desktop);

    internal static void Require()
    {
        var desktop = OpenInputDesktop(0, false, 0x0100 /*DESKTOP_SWITCHDESKTOP*/);
        if (desktop == IntPtr.Zero) throw new DesktopUnavailableException(new Win32Exception());
        CloseDesktop(desktop);
    }
}

internal sealed class DesktopUnavailableException(Exception inner) : IOException("Рабочий стол недоступен.", inner);
