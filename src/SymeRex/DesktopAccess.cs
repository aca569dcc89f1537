namespace SymeRex;

internal static class DesktopAccess
{
    internal static void Require() => throw new NotImplementedException();
}

internal sealed class DesktopUnavailableException(Exception inner) : IOException("Рабочий стол недоступен.", inner);

internal static class DesktopPauseTests
{
    internal static Task Run() => throw new NotImplementedException();
}

internal static class ViewerRecoveryTests
{
    internal static Task Run() => throw new NotImplementedException();
}
