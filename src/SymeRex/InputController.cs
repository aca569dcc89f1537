namespace SymeRex;

internal sealed class InputController
{
    internal Action<uint[]>? MouseTestSink { get; set; }
    internal void Apply(InputEvent input, int monitor) => throw new NotImplementedException();
    internal void Shortcut(Keys key) => throw new NotImplementedException();
}
