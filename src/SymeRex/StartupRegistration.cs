namespace SymeRex;

internal static class StartupRegistration
{
    internal static string Command(string executable) => throw new NotImplementedException();
    internal static void SaveMode(Settings settings, bool autoStart, bool elevated) => throw new NotImplementedException();
}

internal static class StartupTests
{
    internal static void Run() => throw new NotImplementedException();
}
