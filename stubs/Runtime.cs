// Stand-in: .NET 5–10 runtime members that net48 and Polyfill lack, and Mono's gaps
// (Environment.ProcessPath must name SymeRex.exe, not mono; WindowsIdentity.User throws
// NotImplementedException under Mono; Path.GetInvalidFileNameChars answers Unix's two characters,
// so under Mono a Harmony prefix answers Windows' set). Only the members the program calls.
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using HarmonyLib;

namespace SymeRex;

internal static class RuntimeStubs
{
    [ModuleInitializer]
    internal static void Install()
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        new Harmony("SymeRex.stubs.Runtime").Patch(AccessTools.Method(typeof(Path), nameof(Path.GetInvalidFileNameChars)),
            prefix: new HarmonyMethod(typeof(RuntimeStubs), nameof(GetInvalidFileNameChars)));
    }

    // Windows' characters that no file name may hold: control characters and " < > | : * ? \ /
    static bool GetInvalidFileNameChars(ref char[] __result)
    {
        __result = [.. Enumerable.Range(0, 32).Select(c => (char)c), .. "\"<>|:*?\\/"];
        return false;
    }

    extension(Environment)
    {
        /// <summary>Milliseconds since the system started.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

        /// <summary>The program's own executable (under Mono the process is mono itself).</summary>
        public static string? ProcessPath => typeof(RuntimeStubs).Assembly.Location;
    }

    extension(Path)
    {
        /// <summary>Windows drive or UNC path, or an absolute Unix path.</summary>
        public static bool IsPathFullyQualified(string path) =>
            path.StartsWith("/") || path.StartsWith(@"\\") ||
            path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/';
    }

    extension(TcpListener listener)
    {
        public Task<TcpClient> AcceptTcpClientAsync(CancellationToken ct) => listener.AcceptTcpClientAsync().WaitAsync(ct);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}

/// <summary>
/// Stand-in for WindowsIdentity: Mono has no SID for a Unix user, so User answers the
/// stable "Unix User" SID S-1-22-1-&lt;uid&gt; (the form Samba uses).
/// </summary>
internal sealed class WindowsIdentity(IntPtr token) : System.Security.Principal.WindowsIdentity(token)
{
    public new static WindowsIdentity GetCurrent() => new(System.Security.Principal.WindowsIdentity.GetCurrent().Token);
    public new SecurityIdentifier? User => Type.GetType("Mono.Runtime") is null ? base.User : new("S-1-22-1-" + Token.ToInt64());
}
