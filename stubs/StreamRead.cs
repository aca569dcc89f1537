// Stand-in: .NET 5+ Stream reads (ReadAsync(Memory), ReadExactlyAsync, ReadExactly). Polyfill's
// versions hand the token to net48's Stream.ReadAsync, which checks it only before the read
// starts, so a read on a socket or TLS stream never times out. These give up when the token is
// cancelled; the stream is then left to be disposed, as after a cancelled read on .NET 5+.
using System.Runtime.InteropServices;

namespace SymeRex;

internal static class StreamReadStubs
{
    extension(Stream stream)
    {
        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment)) throw new NotSupportedException("Array-backed buffers only.");
            var read = stream.ReadAsync(segment.Array!, segment.Offset, segment.Count, ct);
            return ct.CanBeCanceled ? await read.WaitAsync(ct) : await read;
        }

        public async ValueTask ReadExactlyAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            for (var total = 0; total < buffer.Length;)
            {
                var read = await stream.ReadAsync(buffer[total..], ct);
                total += read > 0 ? read : throw new EndOfStreamException();
            }
        }

        public void ReadExactly(byte[] buffer)
        {
            for (var total = 0; total < buffer.Length;)
            {
                var read = stream.Read(buffer, total, buffer.Length - total);
                total += read > 0 ? read : throw new EndOfStreamException();
            }
        }
    }
}
