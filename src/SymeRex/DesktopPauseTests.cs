using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SymeRex;

internal static class DesktopPauseTests
{
    internal static async Task Run()
    {
        using var certificate = Certificate();
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var screenshot = new Bitmap(800, 450);
        using (var g = Graphics.FromImage(screenshot)) { g.Clear(Color.White); g.DrawEllipse(Pens.Black, 100, 100, 300, 200); }
        var jpeg = Desktop.Encode(screenshot, -1, PictureQuality.Medium);
        bool available = true, switching = false;
        var accepted = 0;
        using var host = new Host(certificate, () => secret, _ => { }, false)
        {
            DesktopAvailable = () => Volatile.Read(ref available),
            CaptureFrame = (_, _) => Volatile.Read(ref switching) ? throw new DesktopUnavailableException(new IOException("UAC")) : jpeg
        };
        host.SessionAccepted += () => Interlocked.Increment(ref accepted);
        host.Start(IPAddress.Loopback, 0);
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var peer = new Invite("Тест", "127.0.0.1", host.BoundPort, Storage.Fingerprint(certificate), secret);
        var direct = new ServerOptions { RelayEnabled = false };
        using var screen = await Connection.Open(peer, "screen", "", cancel.Token, direct);
        var hello = await Wire.Receive<Hello>(screen.Stream, 16384, cancel.Token);
        using var input = await Connection.Open(peer, "input", hello.Session, cancel.Token, direct);
        var modern = new Request(-1, [], PictureQuality.Medium, false, 0, true, true);
        async Task<byte[]> Frame(Request request)
        {
            await Wire.Send(screen.Stream, request, cancel.Token);
            return await Wire.Read(screen.Stream, Wire.MaxFrameBytes, cancel.Token);
        }
        async Task<Reply> Heartbeat(params InputEvent[] events)
        {
            await Wire.Send(input.Stream, new Request(-1, events), cancel.Token);
            return await Wire.Receive<Reply>(input.Stream, 4096, cancel.Token);
        }
        if (!hello.DesktopPause || !(await Frame(modern)).SequenceEqual(jpeg)) throw new Exception("Host must start with a full frame");

        Volatile.Write(ref available, false);
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(16); await Task.Delay(500, cancel.Token))
        {
            if ((await Frame(modern)).Length != 0) throw new Exception("An unavailable desktop must answer empty frames");
            if (await Heartbeat(new InputEvent("key", 0, 0, 65, true)) is not { Paused: true, Error: null })
                throw new Exception("Input heartbeat must report the pause without applying input");
        }
        Volatile.Write(ref available, true);
        Volatile.Write(ref switching, true);
        if ((await Frame(modern)).Length != 0) throw new Exception("A desktop switch during capture must pause, not disconnect");
        Volatile.Write(ref switching, false);
        if (!(await Frame(modern)).SequenceEqual(jpeg)) throw new Exception("Resume must send a full frame, not an unchanged or delta answer");
        if (!(await Frame(new Request(-1, []))).SequenceEqual(jpeg)) throw new Exception("A legacy client must receive a JPEG");
        if (await Heartbeat() is not { Paused: false, Error: null } || Volatile.Read(ref accepted) != 1)
            throw new Exception("The same session must continue after the pause");
    }

    internal static X509Certificate2 Certificate()
    {
        using var rsa = RSA.Create(2048);
        using var generated = new CertificateRequest("CN=SymeRex-Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(generated.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.DefaultKeySet);
    }
}
