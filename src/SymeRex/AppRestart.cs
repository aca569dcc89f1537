using System.Diagnostics;

namespace SymeRex;

internal static class AppRestart
{
    internal static ProcessStartInfo LaunchInfo(bool incoming) => throw new NotImplementedException();
    internal static void Start(bool incoming) => throw new NotImplementedException();
}
