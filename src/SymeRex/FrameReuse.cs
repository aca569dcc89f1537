using System.Security.Cryptography;

namespace SymeRex;

/// <summary>Повтор того же кадра отвечается одним байтом (клиенты с UnchangedFrames).</summary>
internal sealed class FrameReuse
{
    private static readonly byte[] Unchanged = [0];
    private byte[]? last;
    private (int Monitor, PictureQuality Quality, int MaxWidth) key;

    internal static bool IsUnchanged(byte[] frame) => frame.Length == 1 && frame[0] == Unchanged[0];

    internal byte[] Prepare(byte[] frame, Request request)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(frame);
        var same = request.SupportsUnchangedFrames && last is not null && key == (request.Monitor, request.Quality, request.MaxWidth)
            && hash.AsSpan().SequenceEqual(last);
        (last, key) = (request.SupportsUnchangedFrames ? hash : null, (request.Monitor, request.Quality, request.MaxWidth));
        return same ? Unchanged : frame;
    }

    internal void Reset() => last = null;
}
