/*
 * Runs a chain of checks on picture-quality handling and throws on the first failure. It covers
 * default request quality, round trips of the preference file, encoder width for each quality, and
 * adaptive width limits. It also checks unchanged-frame detection, Hello compatibility and
 * rejection of invalid values. A uniquely named file in the base directory serves as the
 * preference file and is deleted in the finally block.
 */
using System.Text.Json;

namespace SymeRex;

internal static class QualityTests
{
    internal static void Run()
    {
        // A request JSON with no Quality field must deserialize as Medium.
        if (JsonSerializer.Deserialize<Request>("{\"Monitor\":0,\"Events\":[]}")!.Quality != PictureQuality.Medium)
            throw new Exception("Legacy request must default to medium");
        var file = Path.Combine(AppContext.BaseDirectory, "quality-test-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            if (QualityPreference.Read(file) != PictureQuality.Auto) throw new Exception("First launch quality");
            QualityPreference.Write(PictureQuality.Auto, file);
            if (QualityPreference.Read(file) != PictureQuality.Auto) throw new Exception("Auto preference round trip");
            using var bitmap = new Bitmap(4000, 400);
            using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); g.DrawLine(Pens.Black, 0, 0, 3999, 399); }
            // The expected widths are indexed by (int)quality for Low through Ultra. On monitor 0,
            // the 4000-pixel source is scaled to the single-monitor widths 1280, 1920 and 2560. It
            // stays 4000 under Ultra's 7680 limit. Every frame must also fit within
            // Wire.MaxFrameBytes.
            var expected = new[] { 1280, 1920, 2560, 4000 };
            foreach (var quality in new[] { PictureQuality.Low, PictureQuality.Medium, PictureQuality.High, PictureQuality.Ultra })
            {
                QualityPreference.Write(quality, file);
                if (QualityPreference.Read(file) != quality) throw new Exception("Saved quality round trip");
                using var stream = new MemoryStream(Desktop.Encode(bitmap, 0, quality));
                using var image = Image.FromStream(stream);
                if (image.Width != expected[(int)quality] || stream.Length > Wire.MaxFrameBytes)
                    throw new Exception("Quality frame dimensions");
                if (JsonSerializer.Deserialize<Request>(JsonSerializer.Serialize(new Request(0, [], quality, false)))!.Quality
                    != quality) throw new Exception("Quality protocol round trip");
            }
            // An explicit width of 960 on the 4000×400 source must keep the aspect ratio: 400 ×
            // 960 / 4000 = 96.
            using (var stream = new MemoryStream(Desktop.Encode(bitmap, -1, PictureQuality.Medium, 960)))
            using (var image = Image.FromStream(stream))
                if (image.Width != 960 || image.Height != 96) throw new Exception("Adaptive encoding must preserve aspect ratio");
            var adaptive = new AdaptiveFrames();
            // A relay session on monitor -1 at Medium starts at Medium's all-monitor width, 2880.
            if (adaptive.Width(-1, PictureQuality.Medium, relay: true) != 2880) throw new Exception("Relay initial frame limit");
            // Two slow observations must make the encoding quality react, while the width stays at
            // 2880.
            adaptive.Observe(2000, 60); adaptive.Observe(2000, 60);
            if (adaptive.EncodingQuality != PictureQuality.Medium) throw new Exception("Auto compression must react to slow frames");
            if (adaptive.Width(-1, PictureQuality.Medium, relay: true) != 2880) throw new Exception("Slow frames must preserve readable resolution");
            // Twenty fast observations must not lift the width above Medium's 2880 ceiling.
            for (var i = 0; i < 20; i++) adaptive.Observe(80, 60);
            if (adaptive.Width(-1, PictureQuality.Medium, relay: true) != 2880)
                throw new Exception("Medium profile ceiling");
            // Changing the monitor or quality resets adaptation, so Ultra on monitor 0 starts at
            // 7680. One hundred very slow observations then lower it, but never below 1920.
            if (adaptive.Width(0, PictureQuality.Ultra, relay: false) != 7680) throw new Exception("Monitor/quality change must reset adaptation");
            for (var i = 0; i < 100; i++) adaptive.Observe(5000, 60);
            if (adaptive.Width(0, PictureQuality.Ultra, relay: false) != 1920) throw new Exception("Readable minimum width bound");
            foreach (var quality in new[] { PictureQuality.Low, PictureQuality.Medium, PictureQuality.High, PictureQuality.Ultra })
            {
                // Any quality other than Auto must be sent unchanged with MaxWidth 0, whatever
                // flags are passed.
                var manual = adaptive.BuildRequest(-1, quality, true, true, true);
                if (manual.Quality != quality || manual.MaxWidth != 0) throw new Exception("Manual mode must never adapt");
            }
            adaptive.Reset();
            var auto = adaptive.BuildRequest(-1, PictureQuality.Auto, true, false, false);
            // Auto must be replaced by a concrete quality in the request, so hosts that only know
            // the older values can read it.
            if (auto.Quality == PictureQuality.Auto || auto.MaxWidth != 0) throw new Exception("Auto must send legacy-compatible quality");
            var reuse = new FrameReuse();
            var request = new Request(-1, [], PictureQuality.Medium, false, 0, SupportsUnchangedFrames: true);
            var first = new byte[] { 1, 2, 3, 4 };
            // The first frame must be sent in full, and an identical repeat must then be flagged
            // unchanged.
            if (FrameReuse.IsUnchanged(reuse.Prepare(first, request)) || !FrameReuse.IsUnchanged(reuse.Prepare(first, request)))
                throw new Exception("Unchanged frame detection");
            // A one-byte change, a monitor switch, a Reset, or a client without
            // SupportsUnchangedFrames must each produce a full frame.
            if (FrameReuse.IsUnchanged(reuse.Prepare([1, 2, 3, 5], request))) throw new Exception("Changed pixels must be delivered");
            if (FrameReuse.IsUnchanged(reuse.Prepare(first, request with { Monitor = 0 }))) throw new Exception("Monitor switch must send a full frame");
            reuse.Reset();
            if (FrameReuse.IsUnchanged(reuse.Prepare(first, request))) throw new Exception("Desktop resume must send a full frame");
            if (FrameReuse.IsUnchanged(reuse.Prepare(first, request with { SupportsUnchangedFrames = false })))
                throw new Exception("Legacy clients require full frames");
            // A Hello without FrameScaling must deserialize with it false.
            if (JsonSerializer.Deserialize<Hello>("{\"Name\":\"old\",\"Screens\":[]}")!.FrameScaling)
                throw new Exception("Old host must not advertise adaptive frames");
            // An out-of-range stored value must fall back to Auto, and Profile must throw
            // InvalidDataException for an undefined quality.
            File.WriteAllText(file, "999");
            if (QualityPreference.Read(file) != PictureQuality.Auto) throw new Exception("Invalid preference fallback");
            var rejected = false;
            try { QualityPreference.Profile((PictureQuality)999, false); } catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception("Invalid remote quality must be rejected");
        }
        finally { if (File.Exists(file)) File.Delete(file); }
    }
}
