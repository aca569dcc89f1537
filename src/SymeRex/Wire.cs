/*
 * Sends and receives length-prefixed frames over a stream: a 4-byte little-endian length followed
 * by the payload, with JSON helpers layered on top for typed messages. Send serializes to UTF-8
 * and hands the bytes to Write, while Receive reads one frame and deserializes it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace SymeRex;

internal static class Wire
{
    public const int MaxFrameBytes = 16 * 1024 * 1024;

    public static async Task Write(Stream stream, byte[] data, CancellationToken ct)
    {
        if (data.Length > MaxFrameBytes) throw new InvalidDataException("Слишком большой пакет.");
        // A 16380-byte payload plus its 4-byte prefix makes exactly 16384 bytes; larger payloads
        // skip the copy and go out as two writes.
        if (data.Length <= 16380)
        {
            // 4-байтный префикс + полезная нагрузка в арендованный буфер -> один write вместо двух.
            var packet = ArrayPool<byte>.Shared.Rent(data.Length + 4);
            try
            {
                BinaryPrimitives.WriteInt32LittleEndian(packet, data.Length);
                data.CopyTo(packet, 4);
                // The rented array can be longer than requested, so only the first length plus 4
                // bytes are written.
                await stream.WriteAsync(packet.AsMemory(0, data.Length + 4), ct);
            }
            finally { ArrayPool<byte>.Shared.Return(packet, clearArray: true); }
            return;
        }
        var head = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(head, data.Length);
        await stream.WriteAsync(head, ct);
        await stream.WriteAsync(data, ct);
    }

    public static async Task<byte[]> Read(Stream stream, int max, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var n = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A header with its top bit set reads as negative and is rejected before anything is
        // allocated.
        if (n < 0 || n > max) throw new InvalidDataException("Некорректный размер пакета.");
        var data = new byte[n];
        await stream.ReadExactlyAsync(data, ct);
        return data;
    }

    public static Task Send<T>(Stream stream, T value, CancellationToken ct)
        => Write(stream, JsonSerializer.SerializeToUtf8Bytes(value), ct);

    public static async Task<T> Receive<T>(Stream stream, int max, CancellationToken ct)
    {
        var bytes = await Read(stream, max, ct);
        // A payload of the JSON literal null deserializes to null and is turned into an exception.
        return JsonSerializer.Deserialize<T>(bytes) ?? throw new InvalidDataException("Пустой пакет.");
    }
}

internal record Hello(string Error, string Name, DisplayInfo[] Screens, int Version = 1, string Session = "",
                       bool LoginOnly = false, bool QualityControl = false, bool DesktopPause = false,
                       bool FrameScaling = false, bool UnchangedFrames = false, bool DeltaFrames = false);
internal record Reply(string? Error = null, bool Paused = false);
