namespace SymeRex;

internal sealed class FrameReuse
{
    internal static bool IsUnchanged(byte[] frame) => throw new NotImplementedException();
    internal byte[] Prepare(byte[] frame, Request request) => throw new NotImplementedException();
    internal void Reset() => throw new NotImplementedException();
}
