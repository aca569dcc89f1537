using System.Diagnostics;

namespace SymeRex;

/// <summary>«Перезапустить с обновлением»: новый экземпляр проверяет обновление и восстанавливает доступ.</summary>
internal static class AppRestart
{
    internal static ProcessStartInfo LaunchInfo(bool incoming)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        };
        start.ArgumentList.Add("--force-update");
        start.ArgumentList.Add(incoming ? "--start-host" : "--keep-access-off");
        return start;
    }

    internal static void Start(bool incoming)
    {
        using var process = Process.Start(LaunchInfo(incoming));
        AppLog.Write("app.restart.started", "incoming=" + incoming);
    }
}
