namespace SymeRex;

internal static class Protocol
{
    // 4: буфер обмена, состояние мыши и привязка каналов к сеансу.
    internal const int Version = 4;
}

internal record InputEvent(string Kind, double X, double Y, int Code, bool Down);

internal record Request(int Monitor, InputEvent[] Events, PictureQuality Quality = PictureQuality.Medium,
                        bool Relay = false, int MaxWidth = 0, bool SupportsUnchangedFrames = false,
                        bool SupportsDeltaFrames = false);

internal record DisplayInfo(int X, int Y, int Width, int Height);

internal record ClipData(string Kind, string? Text, string[]? Paths);
