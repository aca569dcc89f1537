namespace SymeRex;

/// <summary>
/// Режим «Авто»: при медленных кадрах сначала сильнее сжимает, затем уменьшает ширину,
/// но не ниже читаемой; при быстрых возвращает ширину и качество.
/// </summary>
internal sealed class AdaptiveFrames
{
    private const int ReadableWidth = 1920;
    private (int Monitor, PictureQuality Quality, bool Relay)? key;
    private int width, ceiling, slow, fast;
    internal PictureQuality EncodingQuality { get; private set; } = PictureQuality.High;

    internal int Width(int monitor, PictureQuality quality, bool relay)
    {
        if (key != (monitor, quality, relay))
        {
            key = (monitor, quality, relay);
            ceiling = QualityPreference.Profile(quality, monitor < 0).Width;
            width = ceiling;
            (slow, fast, EncodingQuality) = (0, 0, PictureQuality.High);
        }
        return width;
    }

    internal void Observe(long frameMs, long inputMs)
    {
        if (frameMs > 300 + inputMs)
        {
            fast = 0;
            if (++slow < 2) return;
            slow = 0;
            if (EncodingQuality > PictureQuality.Low) EncodingQuality--;
            else width = Math.Max(Math.Min(ReadableWidth, ceiling), width * 3 / 4);
        }
        else if (frameMs < 150 + inputMs)
        {
            slow = 0;
            if (++fast < 5) return;
            fast = 0;
            if (width < ceiling) width = Math.Min(ceiling, width * 5 / 4);
            else if (EncodingQuality < PictureQuality.High) EncodingQuality++;
        }
    }

    internal Request BuildRequest(int monitor, PictureQuality quality, bool relay, bool frameScaling, bool unchangedFrames)
    {
        if (quality != PictureQuality.Auto) return new Request(monitor, [], quality, relay, 0, unchangedFrames);
        var maxWidth = Width(monitor, PictureQuality.Medium, relay);
        return new Request(monitor, [], EncodingQuality, relay, frameScaling ? maxWidth : 0, unchangedFrames);
    }

    internal void Reset() => key = null;
}
