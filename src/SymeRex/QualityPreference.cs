/*
 * Stores the chosen picture quality as an integer in a text file under the storage root, writing
 * it atomically. It also maps a quality to a pair of width limit and encoder quality, where the
 * width depends on whether all monitors are captured.
 */
namespace SymeRex;

internal static class QualityPreference
{
    static string FilePath => Path.Combine(Storage.Root, "picture-mode.txt");

    internal static PictureQuality Read(string? path = null)
    {
        try
        {
            // A missing file, text that is not an integer, a value outside 0..4, or an IO or
            // access error all yield Auto. For example, "999" reads as Auto.
            return int.TryParse(File.ReadAllText(path ?? FilePath), out var value) && value is >= 0 and <= 4 ? (PictureQuality)value : PictureQuality.Auto;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return PictureQuality.Auto; }
    }

    internal static void Write(PictureQuality value, string? path = null)
    {
        // Only defined enum values may be written, so any file this method produces parses back
        // within 0..4.
        if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
        path ??= FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The value is written to a uniquely named temporary file and then moved over the target,
        // so a reader never sees a half-written file. The finally block removes the temporary file
        // if the move did not happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, ((int)value).ToString()); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// For example, Medium gives width 2880 when all is true and 1920 otherwise, with quality 65.
    /// Ultra ignores the flag. Auto and any undefined value throw InvalidDataException.
    /// </summary>
    internal static (int Width, long Quality) Profile(PictureQuality quality, bool all) => quality switch
    {
        PictureQuality.Low => (all ? 1920 : 1280, 40),
        PictureQuality.Medium => (all ? 2880 : 1920, 65),
        PictureQuality.High => (all ? 3840 : 2560, 85),
        PictureQuality.Ultra => (7680, 95),
        _ => throw new InvalidDataException("Неизвестный режим качества."),
    };
}
