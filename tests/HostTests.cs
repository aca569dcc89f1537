using System.Net;
using System.Security.Cryptography;

namespace SymeRex;

/// <summary>"Включить входящий доступ": the host part of SelfTest, through Connection as the Viewer joins it.</summary>
internal static class HostTests
{
    internal static async Task Run()
    {
        using var certificate = DesktopPauseTests.Certificate();
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var accepted = 0;
        using var host = new Host(certificate, () => secret, _ => { }, false);
        host.SessionAccepted += () => Interlocked.Increment(ref accepted);
        host.Start(IPAddress.Loopback, 0);
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var direct = new ServerOptions { RelayEnabled = false };
        var peer = new Invite("Тест", "localhost", host.BoundPort, Storage.Fingerprint(certificate), secret);
        using var screen = await Connection.Open(peer, "screen", "", cancel.Token, direct);
        var hello = await Wire.Receive<Hello>(screen.Stream, 16384, cancel.Token);
        if (hello.Error is not null || hello.Screens.Length == 0 || hello.Version != Protocol.Version || hello.Session.Length != 64 || accepted != 1)
            throw new Exception("Handshake must describe the screens and bind a fresh session");

        await Wire.Send(screen.Stream, new Request(-1, [], PictureQuality.Medium, false, 960), cancel.Token);
        using (var image = Image.FromStream(new MemoryStream(await Wire.Read(screen.Stream, Wire.MaxFrameBytes, cancel.Token))))
            if (image.Width is 0 or > 960) throw new Exception("The host must capture the desktop at the requested width");

        await Refused(Connection.Open(peer with { Secret = new string('0', 64) }, "screen", "", cancel.Token, direct)
            .ContinueWith(t => Wire.Receive<Hello>(t.Result.Stream, 16384, cancel.Token)).Unwrap(), "Wrong access token answered");
        using (var second = await Connection.Open(peer, "screen", "", cancel.Token, direct))
            if ((await Wire.Receive<Hello>(second.Stream, 16384, cancel.Token)).Error is null || accepted != 1)
                throw new Exception("A second controller must get a busy answer");

        using var input = await Connection.Open(peer, "input", hello.Session, cancel.Token, direct);
        using (await Connection.Open(peer, "files", hello.Session, cancel.Token, direct))
        {
            await Wire.Send(input.Stream, new Request(-1, []), cancel.Token);
            if ((await Wire.Receive<Reply>(input.Stream, 4096, cancel.Token)).Error is not null)
                throw new Exception("Input must answer while a file channel waits");
        }
        await Refused(Connection.Open(peer, "clipboard", new string('0', 64), cancel.Token, direct), "Wrong session accepted");

        host.Stop();
        await Refused(Wire.Read(screen.Stream, 16, cancel.Token), "Stop must close the screen channel");
        await Refused(Wire.Read(input.Stream, 16, cancel.Token), "Stop must close the input channel");
    }

    private static async Task Refused(Task attempt, string failure)
    {
        try { await attempt; }
        catch (IOException) { return; }
        catch (AggregateException ex) when (ex.InnerException is IOException) { return; }
        throw new Exception(failure);
    }
}
