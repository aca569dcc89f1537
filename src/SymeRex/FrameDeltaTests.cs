namespace SymeRex;

internal static class FrameDeltaTests
{
    internal static void Run()
    {
        using var screen = new Bitmap(1280, 720);
        using (var g = Graphics.FromImage(screen))
        {
            g.Clear(Color.White);
            for (var x = 0; x < 1280; x += 40) g.DrawLine(Pens.SteelBlue, x, 0, 1279 - x, 719);
        }
        var request = new Request(0, [], PictureQuality.Medium, false, 0, true, true);
        var host = new FrameDelta();
        var first = Desktop.Encode(screen, 0, PictureQuality.Medium);
        if (host.Prepare(first, request) != first) throw new Exception("The first frame must be a full JPEG");
        using var shown = (Bitmap)FrameDelta.Decode(first, null, true);

        using (var g = Graphics.FromImage(screen)) g.DrawString("Сохранить", SystemFonts.DefaultFont, Brushes.Black, 300, 200);
        var edited = Desktop.Encode(screen, 0, PictureQuality.Medium);
        var delta = host.Prepare(edited, request);
        if (!FrameDelta.IsDelta(delta) || delta.Length * 4 > edited.Length) throw new Exception("A small edit must travel as a small delta");
        using (var rebuilt = (Bitmap)FrameDelta.Decode(delta, shown, true))
        using (var expected = (Bitmap)FrameDelta.Decode(edited, null, true))
            if (!FrameDelta.Pixels(rebuilt).SequenceEqual(FrameDelta.Pixels(expected))) throw new Exception("A delta must rebuild the full frame exactly");

        foreach (var broken in new[] { delta.Take(delta.Length - 4).ToArray(), delta.Take(20).ToArray(), Patched(delta, 4, 999), Patched(delta, 16, 5000) })
            Refused(() => FrameDelta.Decode(broken, shown, true), "A cut or inconsistent delta was accepted");
        Refused(() => FrameDelta.Decode(delta, null, true), "A delta without its baseline was accepted");
        Refused(() => FrameDelta.Decode(delta, shown, false), "A delta was accepted by a client without delta support");

        foreach (var changed in new[] { request with { Monitor = 1 }, request with { Quality = PictureQuality.High }, request })
        {
            host.Prepare(edited, request);
            if (changed == request) host.Reset();
            if (host.Prepare(edited, changed) != edited) throw new Exception("Monitor, quality change and a desktop pause must restart from a full frame");
        }
    }

    private static byte[] Patched(byte[] packet, int offset, int value)
    {
        var copy = (byte[])packet.Clone();
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(copy.AsSpan(offset), value);
        return copy;
    }

    private static void Refused(Action decode, string message)
    {
        try { decode(); }
        catch (InvalidDataException) { return; }
        throw new Exception(message);
    }
}
