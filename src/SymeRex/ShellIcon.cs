namespace SymeRex;

internal static class ShellIcon
{
    internal static void RefreshIfNeeded(Settings settings) => throw new NotImplementedException();
}
