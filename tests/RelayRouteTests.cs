using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace SymeRex;

/// <summary>A viewer reaches a host whose direct port is closed, through the relay stand-in.</summary>
internal static class RelayRouteTests
{
    internal static async Task Run()
    {
        var relayPort = FreePort();
        using var relay = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "RelayStub.exe")}\" {relayPort}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            await relay.StandardOutput.ReadLineAsync();
            var options = new ServerOptions { RelayHost = "127.0.0.1", RelayPort = relayPort };
            using var certificate = DesktopPauseTests.Certificate();
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            byte[] frame = [1, 2, 3, 4];
            using var host = new Host(certificate, () => secret, _ => { }, false) { RelayOptions = options, CaptureFrame = (_, _) => frame };
            host.Start(IPAddress.Loopback, 0);
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var peer = new Invite("Через сервер", "localhost", FreePort(), Storage.Fingerprint(certificate), secret);
            using var screen = await Connection.Open(peer, "screen", "", cancel.Token, options);
            var hello = await Wire.Receive<Hello>(screen.Stream, 16384, cancel.Token);
            using var input = await Connection.Open(peer, "input", hello.Session, cancel.Token, options);
            await Wire.Send(input.Stream, new Request(-1, []), cancel.Token);
            if (!screen.ViaRelay || hello.Error is not null || (await Wire.Receive<Reply>(input.Stream, 4096, cancel.Token)).Error is not null)
                throw new Exception("Screen and input must work through the relay");
            var optimized = new Request(-1, [], PictureQuality.Medium, true, 0, true);
            foreach (var expected in new[] { frame, [0] })
            {
                await Wire.Send(screen.Stream, optimized, cancel.Token);
                if (!(await Wire.Read(screen.Stream, Wire.MaxFrameBytes, cancel.Token)).SequenceEqual(expected))
                    throw new Exception("Frames and unchanged answers must pass the relay intact");
            }
            try
            {
                using var pinned = await Relay.Open(options with { CertificatePin = new string('0', 64) }, peer.Fingerprint, null, cancel.Token);
                throw new Exception("A relay with another certificate was trusted");
            }
            catch (AuthenticationException) { }
            try
            {
                using var stale = await Connection.Open(peer, "files", new string('0', 64), cancel.Token, options);
                throw new Exception("A wrong session was accepted through the relay");
            }
            catch (IOException) { }
        }
        finally { relay.Kill(); }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }
}
