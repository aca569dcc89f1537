namespace SymeRex;

internal class TrayForm : Form
{
}

internal sealed class TrayController : IDisposable
{
    public TrayController(Form main, Action? restartWithUpdate) { }
    internal void Restore(Form form) => throw new NotImplementedException();
    internal void Hide(Form form) => throw new NotImplementedException();
    internal void Exit() => throw new NotImplementedException();
    internal void Track(Form form) => throw new NotImplementedException();
    internal bool HideOnUserClose(FormClosingEventArgs e) => throw new NotImplementedException();
    public void Dispose() { }
}

internal static class TrayTests
{
    internal static void Run() => throw new NotImplementedException();
}
