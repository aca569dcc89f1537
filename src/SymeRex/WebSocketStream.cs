using System.Net.WebSockets;

namespace SymeRex;

/// <summary>Поток поверх WebSocket (двоичные сообщения): путь к серверу-посреднику через 443.</summary>
internal sealed class WebSocketStream(ClientWebSocket socket) : Stream
{
    internal static async Task<Stream> Connect(Uri uri, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        try { await socket.ConnectAsync(uri, ct); }
        catch { socket.Dispose(); throw; }
        return new WebSocketStream(socket);
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), ct);
            if (result.MessageType == WebSocketMessageType.Close) return 0;
            if (result.Count > 0 || count == 0) return result.Count;
        }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        socket.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, ct);

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override void Flush() { }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) socket.Dispose();
        base.Dispose(disposing);
    }
}
