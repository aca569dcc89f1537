namespace SymeRex;

internal static class WebSocketStream
{
    internal static Task<Stream> Connect(Uri uri, CancellationToken ct) => throw new NotImplementedException();
}
