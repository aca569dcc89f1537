namespace SymeRex;

internal sealed class InstanceActivation : IDisposable
{
    internal static bool Request(string name = "", int attempts = 1) => throw new NotImplementedException();
    internal void Attach(Action restore) => throw new NotImplementedException();
    public void Dispose() { }
}
