using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO.Compression;

namespace SymeRex;

/// <summary>
/// Разностные кадры: после полного JPEG хост передаёт только изменившиеся квадраты
/// декодированного кадра без потерь, и у клиента получается тот же кадр, что дал бы JPEG.
/// </summary>
internal sealed class FrameDelta
{
    private static readonly byte[] Magic = "SRD1"u8.ToArray();
    private const int Tile = 64, Header = 16;
    private Bitmap? previous;
    private (int Monitor, PictureQuality Quality, int MaxWidth) key;

    internal static bool IsDelta(byte[] frame) => frame.Length >= Header && frame.AsSpan(0, 4).SequenceEqual(Magic);

    /// <summary>Кадр для клиента: тот же JPEG или пакет изменений к предыдущему кадру.</summary>
    internal byte[] Prepare(byte[] jpeg, Request request)
    {
        if (!request.SupportsDeltaFrames || key != (request.Monitor, request.Quality, request.MaxWidth)) Reset();
        key = (request.Monitor, request.Quality, request.MaxWidth);
        if (!request.SupportsDeltaFrames) return jpeg;
        Bitmap current;
        try { current = Full(jpeg); }
        catch (ArgumentException) { Reset(); return jpeg; }
        var baseline = previous;
        previous = current;
        using (baseline)
        {
            if (baseline is null || baseline.Size != current.Size) return jpeg;
            var before = Pixels(baseline);
            var after = Pixels(current);
            var stride = current.Width * 3;
            var tiles = new List<Rectangle>();
            for (var y = 0; y < current.Height; y += Tile)
                for (var x = 0; x < current.Width; x += Tile)
                {
                    var tile = Rectangle.Intersect(new Rectangle(x, y, Tile, Tile), new Rectangle(Point.Empty, current.Size));
                    for (var row = tile.Top; row < tile.Bottom; row++)
                        if (!before.AsSpan(row * stride + tile.X * 3, tile.Width * 3).SequenceEqual(after.AsSpan(row * stride + tile.X * 3, tile.Width * 3)))
                        { tiles.Add(tile); break; }
                }
            if (tiles.Sum(t => t.Width * t.Height) * 2 > current.Width * current.Height) return jpeg;
            using var packet = new MemoryStream();
            var numbers = new byte[Header + tiles.Count * 16];
            Magic.CopyTo(numbers, 0);
            BinaryPrimitives.WriteInt32LittleEndian(numbers.AsSpan(4), current.Width);
            BinaryPrimitives.WriteInt32LittleEndian(numbers.AsSpan(8), current.Height);
            BinaryPrimitives.WriteInt32LittleEndian(numbers.AsSpan(12), tiles.Count);
            for (var i = 0; i < tiles.Count; i++)
                foreach (var (value, field) in new[] { (tiles[i].X, 0), (tiles[i].Y, 1), (tiles[i].Width, 2), (tiles[i].Height, 3) })
                    BinaryPrimitives.WriteInt32LittleEndian(numbers.AsSpan(Header + i * 16 + field * 4), value);
            packet.Write(numbers, 0, numbers.Length);
            using (var deflate = new DeflateStream(packet, CompressionLevel.Fastest, true))
                foreach (var tile in tiles)
                    for (var row = tile.Top; row < tile.Bottom; row++)
                        deflate.Write(after, row * stride + tile.X * 3, tile.Width * 3);
            return packet.Length < jpeg.Length ? packet.ToArray() : jpeg;
        }
    }

    internal void Reset()
    {
        previous?.Dispose();
        previous = null;
    }

    /// <summary>Полный кадр из JPEG или кадр-основа с применёнными изменениями.</summary>
    internal static Image Decode(byte[] frame, Bitmap? baseline, bool deltaFrames)
    {
        if (!IsDelta(frame)) return Full(frame);
        if (!deltaFrames || baseline is null) throw new InvalidDataException("Нет исходного кадра для разностного кадра.");
        int Number(int offset) => BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(offset));
        var (width, height, count) = (Number(4), Number(8), Number(12));
        if (width != baseline.Width || height != baseline.Height || count < 0 || count > (width / Tile + 1) * (height / Tile + 1)
            || frame.Length < Header + count * 16)
            throw new InvalidDataException("Повреждённый разностный кадр.");
        var bounds = new Rectangle(0, 0, width, height);
        var tiles = Enumerable.Range(0, count).Select(i => new Rectangle(
            Number(Header + i * 16), Number(Header + i * 16 + 4), Number(Header + i * 16 + 8), Number(Header + i * 16 + 12))).ToArray();
        if (tiles.Any(t => t.Width <= 0 || t.Height <= 0 || !bounds.Contains(t)))
            throw new InvalidDataException("Повреждённый разностный кадр.");
        var result = new Bitmap(baseline);
        try
        {
            var data = result.LockBits(bounds, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                using var deflate = new DeflateStream(new MemoryStream(frame, Header + count * 16, frame.Length - Header - count * 16), CompressionMode.Decompress);
                foreach (var tile in tiles)
                {
                    var row = new byte[tile.Width * 3];
                    for (var y = tile.Top; y < tile.Bottom; y++)
                    {
                        deflate.ReadExactly(row);
                        System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride + tile.X * 3, row.Length);
                    }
                }
                if (deflate.ReadByte() != -1) throw new InvalidDataException("Повреждённый разностный кадр.");
            }
            finally { result.UnlockBits(data); }
            return result;
        }
        catch (Exception ex)
        {
            result.Dispose();
            throw ex is InvalidDataException ? ex : new InvalidDataException("Повреждённый разностный кадр.", ex);
        }
    }

    private static Bitmap Full(byte[] jpeg)
    {
        using var stream = new MemoryStream(jpeg);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    internal static byte[] Pixels(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var stride = bitmap.Width * 3;
            var pixels = new byte[stride * bitmap.Height];
            for (var y = 0; y < bitmap.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * stride, stride);
            return pixels;
        }
        finally { bitmap.UnlockBits(data); }
    }
}
