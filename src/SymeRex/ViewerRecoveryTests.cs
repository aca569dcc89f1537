using System.Net;
using System.Security.Cryptography;

namespace SymeRex;

internal static class ViewerRecoveryTests
{
    internal static Task Run()
    {
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var certificate = DesktopPauseTests.Certificate();
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var screenshot = new Bitmap(640, 360);
        var jpeg = Desktop.Encode(screenshot, -1, PictureQuality.Medium);
        var accepted = 0;
        using var host = new Host(certificate, () => secret, _ => { }, false) { CaptureFrame = (_, _) => jpeg };
        host.SessionAccepted += () => Interlocked.Increment(ref accepted);
        host.Start(IPAddress.Loopback, 0);
        var peer = new Invite("Тест", "127.0.0.1", host.BoundPort, Storage.Fingerprint(certificate), secret);
        try
        {
            using var viewer = new Viewer(peer) { TestServerOptions = new ServerOptions { RelayEnabled = false } };
            viewer.Show();
            Pump(() => viewer.SessionConnected && Volatile.Read(ref accepted) == 1, "The viewer did not connect");
            host.Stop();
            Pump(() => !viewer.SessionConnected, "The viewer did not notice the host going away");
            host.Start(IPAddress.Loopback, peer.Port);
            Pump(() => viewer.SessionConnected && Volatile.Read(ref accepted) == 2, "The viewer did not reconnect");
            if (viewer.IsDisposed || !viewer.Visible) throw new Exception("The viewer must reconnect in the same window");
            viewer.Close();
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        return Task.CompletedTask;
    }

    private static void Pump(Func<bool> done, string failure)
    {
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); !done(); Thread.Sleep(10))
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new Exception(failure);
            Application.DoEvents();
        }
    }
}
