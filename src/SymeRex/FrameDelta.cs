namespace SymeRex;

internal static class FrameDelta
{
    internal static bool IsDelta(byte[] frame) => throw new NotImplementedException();
    internal static Image Decode(byte[] frame, Bitmap? baseline, bool deltaFrames) => throw new NotImplementedException();
}

internal static class FrameDeltaTests
{
    internal static void Run() => throw new NotImplementedException();
}
