/*
 * Relaunches the current executable with Administrator rights through the UAC runas verb and
 * passes state from the old process to the new one. RestartForAccess starts the elevated child
 * with the parent's id, start time, user SID, a named event and five mode words. The child calls
 * PrepareRestart, which validates those arguments, checks that the parent is the same process,
 * sets the event, waits for the parent to exit and turns the modes into flags through
 * ResumeArguments. ConfigureStartup uses the same launcher for a separate elevated configuration
 * step and waits for its exit code.
 */
using System.ComponentModel;
using System.Security.Principal;
using System.Diagnostics;

namespace SymeRex;

/// <summary>
///     Controls the machine-wide Administrator request.
/// </summary>
internal static class Elevation
{
    public static string UserSid => WindowsIdentity.GetCurrent().User!.Value;

    /// <summary>
    /// True only when the current token is in the Administrators role, which on a UAC-filtered
    /// token stays false until the process is elevated.
    /// </summary>
    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity)
                .IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    internal static ProcessStartInfo ElevatedStart(params string[] args)
    {
        // Shell execution is required for the runas verb; the working directory is pinned to the
        // application folder.
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        };
        foreach (var argument in args)
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// Returns false when the UAC prompt is declined (native error 1223), true when the child exits
    /// with code 0, and throws IOException on any other exit code.
    /// </summary>
    public static async Task<bool> ConfigureStartup(bool enabled)
    {
        try
        {
            using var child = Process.Start(ElevatedStart(
                "--configure-elevated-startup",
                enabled ? "enable" : "disable",
                UserSid)) ?? throw new IOException("Не удалось запустить настройку.");
            await child.WaitForExitAsync().ConfigureAwait(false);
            if (child.ExitCode != 0)
                throw new IOException("Не удалось завершить настройку автозапуска. Проверьте сообщение окна настройки.");
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false;
        }
    }

    /// <summary>
    ///     The old process remains available until the elevated process signals
    ///     that it is ready.
    /// </summary>
    public static async Task<bool> RestartForAccess(bool startHost = true,
        bool autoStart = false, bool skipUpdate = true, bool forceUpdate = false,
        bool keepAccessOff = false)
    {
        // A fresh GUID per attempt gives the manual-reset event a unique name in the session-local
        // namespace, which PrepareRestart checks by prefix and GUID format.
        var handshake = @"Local\ArtDesc-Elevate-" + Guid.NewGuid().ToString("N");
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, handshake);
        using var parent = Process.GetCurrentProcess();
        try
        {
            using var child = Process.Start(ElevatedStart(
                "--restart-elevated",
                parent.Id.ToString(), parent.StartTime.ToUniversalTime().Ticks.ToString(),
                UserSid, handshake, startHost ? "start-host" : "idle",
                autoStart ? "autostart" : "manual", skipUpdate ? "skip-update" : "check-update",
                forceUpdate ? "force-update" : "normal-update",
                keepAccessOff ? "keep-off" : "normal-access")) ??
                throw new IOException("Не удалось перезапустить ArtDesc.");
            // The wait runs on the thread pool so the caller is not blocked; if the child does not
            // signal within 10 seconds, the current process keeps running and IOException is
            // raised.
            if (!await Task.Run(() => ready.WaitOne(TimeSpan.FromSeconds(10))).ConfigureAwait(false))
                throw new IOException("Повышенный процесс не подтвердил готовность. Текущее приложение продолжает работать.");
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false;
        }
    }

    /// <summary>
    /// Flags are emitted in a fixed order; for example (false, false, false, true, true) yields
    /// --force-update then --keep-access-off, and all false yields an empty array.
    /// </summary>
    internal static string[] ResumeArguments(bool startHost, bool autoStart,
        bool skipUpdate, bool forceUpdate = false, bool keepAccessOff = false)
    {
        var args = new List<string>();
        if (startHost) args.Add("--start-host");
        if (autoStart) args.Add("--autostart");
        if (skipUpdate) args.Add("--skip-update-once");
        if (forceUpdate) args.Add("--force-update");
        if (keepAccessOff) args.Add("--keep-access-off");
        return [.. args];
    }

    public static string[] PrepareRestart(string[] args)
    {
        // Expects ten arguments as built by RestartForAccess, with parent id, start ticks, SID,
        // event name and the five mode words at indexes 1 to 9. The event name must be the
        // 22-character prefix followed by a 32-digit N-format GUID, so args[4][22..] is only the
        // GUID.
        if (args.Length != 10 || !IsAdministrator ||
            args[3] != UserSid || !int.TryParse(args[1], out var parentId) ||
            !long.TryParse(args[2], out var parentStart) ||
            args[5] is not ("start-host" or "idle") ||
            args[6] is not ("autostart" or "manual") ||
            args[7] is not ("skip-update" or "check-update") ||
            args[8] is not ("force-update" or "normal-update") ||
            args[9] is not ("keep-off" or "normal-access") ||
            !args[4].StartsWith(@"Local\ArtDesc-Elevate-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(args[4][22..], "N", out _))
        {
            throw new IOException("Для перезапуска подтвердите UAC под той же учётной записью администратора Windows.");
        }
        using var parent = Process.GetProcessById(parentId);
        // Matching both start time and executable path guards against the parent id having been
        // reused by another process.
        if (parent.StartTime.ToUniversalTime().Ticks != parentStart ||
            !string.Equals(parent.MainModule?.FileName, Environment.ProcessPath,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Исходный процесс ArtDesc изменился.");
        }
        using var ready = EventWaitHandle.OpenExisting(args[4]);
        // Signalling first lets the parent's RestartForAccess return true, then the child waits up
        // to 20 seconds for the parent to exit before resuming.
        ready.Set();
        if (!parent.WaitForExit(20_000))
            throw new IOException("Предыдущий ArtDesc не завершился. Закройте его и повторите запуск от администратора.");
        return ResumeArguments(args[5] == "start-host", args[6] == "autostart",
            args[7] == "skip-update", args[8] == "force-update",
            args[9] == "keep-off");
    }
}
