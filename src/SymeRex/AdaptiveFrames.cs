namespace SymeRex;

internal sealed class AdaptiveFrames
{
    internal PictureQuality EncodingQuality => throw new NotImplementedException();
    internal int Width(int monitor, PictureQuality quality, bool relay) => throw new NotImplementedException();
    internal void Observe(long frameMs, long inputMs) => throw new NotImplementedException();
    internal Request BuildRequest(int monitor, PictureQuality quality, bool relay, bool frameScaling, bool unchangedFrames) => throw new NotImplementedException();
    internal void Reset() { }
}
