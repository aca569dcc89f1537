/*
 * Takes a screenshot of one monitor or of the whole virtual screen, draws the current mouse cursor
 * onto it and returns it as JPEG bytes. CaptureScaled copies the screen into a 24-bit bitmap and
 * overlays the cursor through user32 calls. Encode then shrinks the image to the width chosen by
 * the quality profile and lowers JPEG quality until the result fits Wire.MaxFrameBytes.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace SymeRex;

/// <summary>Captures the interactive desktop with the cursor composited.</summary>
internal static class Desktop
{
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

    /// <summary>
    /// Any non-negative monitor is clamped to a valid screen index, so 5 with two screens picks
    /// screen 1; a negative value selects the virtual screen spanning all monitors.
    /// </summary>
    public static Rectangle Bounds(int monitor)
    {
        var screens = Screen.AllScreens;
        return monitor >= 0 ? screens[Math.Clamp(monitor, 0, screens.Length - 1)].Bounds : SystemInformation.VirtualScreen;
    }

    public static byte[] Capture(int monitor, PictureQuality quality = PictureQuality.Medium)
        => CaptureScaled(monitor, quality, 0);
    internal static byte[] CaptureScaled(int monitor, PictureQuality quality, int maxWidth)
    {
        DesktopAccess.Require();
        BootNative.RequireLoginDesktop();
        var rect = Bounds(monitor);
        using var bmp = new Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            try { g.CopyFromScreen(rect.Location, Point.Empty, rect.Size); }
            catch (System.ComponentModel.Win32Exception ex) { throw new DesktopUnavailableException(ex); }
            // GetCursorInfo requires Size to hold the structure's size before the call.
            var ci = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
            // Flags must equal the showing value exactly; a hidden cursor is simply not drawn.
            if (GetCursorInfo(ref ci) && ci.Flags == 1 /*CURSOR_SHOWING*/)
            {
                // The device context is released in the finally block, before the Graphics object
                // is used again or disposed.
                var dc = g.GetHdc();
                try
                {
                    int hx = 0, hy = 0;
                    // GetIconInfo hands back mask and color bitmaps that the caller owns, so both
                    // are deleted once the hotspot has been read.
                    if (GetIconInfo(ci.Cursor, out var ii))
                    {
                        hx = (int)ii.HotspotX;
                        hy = (int)ii.HotspotY;
                        if (ii.Mask != IntPtr.Zero) DeleteObject(ii.Mask);
                        if (ii.Color != IntPtr.Zero) DeleteObject(ii.Color);
                    }
                    // The cursor position is in screen coordinates, so the capture origin and the
                    // hotspot are subtracted. With a virtual screen starting at X = -1920, a
                    // pointer at X = 100 with hotspot 0 is drawn at 2020.
                    DrawIconEx(dc, ci.Position.X - rect.X - hx, ci.Position.Y - rect.Y - hy, ci.Cursor, 0, 0, 0, IntPtr.Zero, 0x3);
                }
                finally { g.ReleaseHdc(dc); }
            }
        }
        return Encode(bmp, monitor, quality, maxWidth);
    }

    private static readonly System.Drawing.Imaging.ImageCodecInfo JpegEncoder =
        System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
    internal static byte[] Encode(Bitmap raw, int monitor, PictureQuality quality, int maxWidth = 0)
    {
        // Zero means no extra cap; any other width must lie between 320 and 7680.
        if (maxWidth != 0 && maxWidth is < 320 or > 7680) throw new InvalidDataException("Некорректное разрешение кадра.");
        var (preferredWidth, jpegQuality) = QualityPreference.Profile(quality, monitor < 0);
        var limit = maxWidth == 0 ? preferredWidth : Math.Min(preferredWidth, maxWidth);
        // Scale never exceeds 1, so images are only shrunk, and each side stays at least 1 pixel.
        // For example, a 3840 by 2160 capture with a limit of 1920 becomes 1920 by 1080.
        var scale = Math.Min(1d, limit / (double)raw.Width);
        using var scaled = scale < 1
            ? new Bitmap(raw, new Size(Math.Max(1, (int)(raw.Width * scale)), Math.Max(1, (int)(raw.Height * scale))))
            : null;
        using var jpeg = new MemoryStream();
        using var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
        // Each pass lowers quality by 10 down to a floor of 25, so a start of 75 tries 75, 65, 55,
        // 45, 35 and 25. The frame is refused if it still exceeds the limit at 25.
        for (var currentQuality = jpegQuality; ; currentQuality = Math.Max(25, currentQuality - 10))
        {
            using var qualityValue = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, currentQuality);
            encoderParams.Param[0] = qualityValue;
            // The stream is emptied before each attempt, so only the last encoding is returned.
            jpeg.SetLength(0);
            jpeg.Position = 0;
            (scaled ?? raw).Save(jpeg, JpegEncoder, encoderParams);
            if (jpeg.Length <= Wire.MaxFrameBytes) return jpeg.ToArray();
            if (currentQuality == 25) throw new IOException("Кадр слишком большой. Выберите один монитор или снизьте качество.");
        }
    }

    /// <summary>
    /// Sequential layout makes these structures match the native cursor and icon records that the
    /// user32 calls fill in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo { public int Size; public int Flags; public IntPtr Cursor; public Point Position; }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public int IsIcon;
        public uint HotspotX;
        public uint HotspotY;
        public IntPtr Mask;
        public IntPtr Color;
    }
}
