using System.Security.Cryptography.X509Certificates;

namespace SymeRex;

internal static class BootAccess
{
    internal static bool Installed => throw new NotImplementedException();
    internal static int RunAgent(string[] args) => throw new NotImplementedException();
    internal static int Configure(string[] args) => throw new NotImplementedException();
    internal static Task<bool> ConfigureAsync(bool enable) => throw new NotImplementedException();
    internal static void Synchronize(Settings settings, X509Certificate2 certificate) => throw new NotImplementedException();
}

internal static class BootService
{
    internal static int Dispatch() => throw new NotImplementedException();
}

internal static class BootNative
{
    internal static void RequireLoginDesktop() { }
}

internal static class BootTests
{
    internal static Task Run() => throw new NotImplementedException();
}
