using System.Net;
using System.Security.Authentication;
using System.Text;

namespace SymeRex;

internal static class BootTests
{
    internal static async Task Run()
    {
        if (!Refusal(["--boot-agent", "0"]).Contains("сеанс")) throw new Exception("The agent must refuse the services session 0");
        if (!Refusal(["--boot-agent", "1"]).Contains("SYSTEM")) throw new Exception("The agent must run only as SYSTEM");

        var folder = BootAccess.Folder;
        var servers = Path.Combine(Storage.Root, "servers.json");
        var previous = File.Exists(servers) ? File.ReadAllBytes(servers) : null;
        var local = new ServerOptions { RelayHost = "127.0.0.1", RelayEnabled = false };
        BootAccess.Folder = Path.Combine(Path.GetTempPath(), "symerex-boot-" + Guid.NewGuid().ToString("N"));
        try
        {
            ServerSettings.Save(local);
            using var certificate = DesktopPauseTests.Certificate();
            var settings = new Settings();
            BootAccess.Synchronize(settings, certificate);
            if (Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(BootAccess.Folder, "boot.dat"))).Contains(settings.Secret))
                throw new Exception("The service's copy must be encrypted");
            using var host = BootAccess.Agent();
            if (host.RelayOptions != local) throw new Exception("The agent must use this PC's server settings");
            host.Start(IPAddress.Loopback, 0);
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var direct = new ServerOptions { RelayEnabled = false };
            var peer = new Invite("Экран входа", "127.0.0.1", host.BoundPort, Storage.Fingerprint(certificate), settings.Secret);

            await Refused(Connection.Open(peer with { Fingerprint = new string('0', 64) }, "screen", "", cancel.Token, direct),
                ex => ex is AuthenticationException, "A wrong certificate fingerprint must be refused");
            using var screen = await Connection.Open(peer, "screen", "", cancel.Token, direct);
            var hello = await Wire.Receive<Hello>(screen.Stream, 16384, cancel.Token);
            if (hello.Error is not null || hello.Version < 4 || hello.Session.Length != 64 || !hello.LoginOnly)
                throw new Exception("The agent must greet a version-4 viewer as the sign-in screen");
            foreach (var channel in new[] { "files", "clipboard" })
                await Refused(Connection.Open(peer, channel, hello.Session, cancel.Token, direct),
                    ex => ex is IOException && ex.Message.Contains("экране входа"), channel + " must be refused on the sign-in screen");
            using var input = await Connection.Open(peer, "input", hello.Session, cancel.Token, direct);
            await Wire.Send(input.Stream, new Request(-1, []), cancel.Token);
            if (await Wire.Receive<Reply>(input.Stream, 4096, cancel.Token) is not { Error: null, Paused: false })
                throw new Exception("Input must answer on its own channel on the sign-in screen");
        }
        finally
        {
            try { Directory.Delete(BootAccess.Folder, true); } catch (IOException) { }
            BootAccess.Folder = folder;
            if (previous is not null) File.WriteAllBytes(servers, previous);
            else File.Delete(servers);
        }
    }

    private static string Refusal(string[] args)
    {
        var error = Console.Error;
        using var text = new StringWriter();
        Console.SetError(text);
        try { if (BootAccess.RunAgent(args) != 1) throw new Exception("The agent must exit with 1 when refused"); }
        finally { Console.SetError(error); }
        return text.ToString();
    }

    private static async Task Refused(Task attempt, Func<Exception, bool> expected, string failure)
    {
        try { await attempt; }
        catch (Exception ex) when (expected(ex)) { return; }
        throw new Exception(failure);
    }
}
