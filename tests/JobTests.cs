using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace SymeRex;

/// <summary>Short tests for the jobs that no suite of the program covers.</summary>
internal static class JobTests
{
    internal static readonly ServerOptions OnThisMachine = new() { RelayHost = "127.0.0.1", RelayEnabled = false, LocalUpdates = "", RemoteUpdates = "" };

    static void Check(bool ok, string what) { if (!ok) throw new Exception(what); }

    static void Throws<T>(Action action, string what) where T : Exception
    {
        try { action(); }
        catch (T) { return; }
        throw new Exception(what);
    }

    /// <summary>"+" → paste a code: the peer is kept across restarts; a cut code, one without access token, an empty name or a bad address is refused.</summary>
    internal static void PairingCode()
    {
        var invite = new Invite("Бухгалтерия", "192.168.3.70", 45831, new string('A', 64), new string('B', 64));
        var code = Storage.Encode(invite);
        Throws<FormatException>(() => Storage.Decode(code[..^8]), "Cut code accepted");
        Throws<FormatException>(() => Storage.Decode(Storage.Encode(invite with { Secret = "" })), "Code without access token accepted");

        var settings = Storage.Load();
        settings.Peers.Add(Storage.Decode("  " + code + "\r\n"));
        Storage.Save(settings);
        var saved = Storage.Load();
        Check(saved.Peers.SequenceEqual([invite]) && saved.Secret == settings.Secret, "Saved peers and secret must survive a restart");
        Check(!File.ReadAllText(Path.Combine(Storage.Root, "settings.dat")).Contains(invite.Secret), "Settings must be protected on disk");
        Throws<ArgumentException>(() => invite.Edit(" "), "Empty name accepted");
        Throws<ArgumentException>(() => invite.Edit("Офис", "https://pc"), "Invalid address accepted");
    }

    /// <summary>"Серверы и источники обновлений": saved values come back; invalid ones are refused; a failed restart of incoming access is shown.</summary>
    internal static void ServerSettingsRules()
    {
        var options = new ServerOptions { RelayHost = "127.0.0.1", RelayPort = 45900, RelayEnabled = false, LocalUpdates = "/srv/updates", RemoteUpdates = "" };
        ServerSettings.Save(options);
        Check(ServerSettings.Load() == options, "Server settings round trip");
        Throws<ArgumentException>(() => ServerSettings.Save(options with { CertificatePin = "abc" }), "Short pin accepted");
        Throws<ArgumentException>(() => ServerSettings.Save(options with { RelayHost = "relay example" }), "Invalid relay host accepted");
        Throws<ArgumentException>(() => ServerSettings.Save(options with { LocalUpdates = "updates" }), "Relative update folder accepted");
        Check(ServerSettings.Load() == options, "A refused save must keep the previous settings");
        File.WriteAllText(Path.Combine(Storage.Root, "servers.json"),
            JsonSerializer.Serialize(options with { RemoteUpdates = "https://203.0.113.10:45833/" }));
        Check(ServerSettings.Load() is { RemoteUpdates: "https://updates.example/" }, "Old IP-based update server is upgraded");
        ServerSettings.Save(OnThisMachine);

        // Saved while incoming access runs and another program holds port 45831: the error is shown and the toggle offers access again.
        var taken = new TcpListener(IPAddress.Any, 45831);
        taken.Start();
        using var form = new MainForm();
        var host = (Host)typeof(MainForm).GetField("host", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        var shown = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                shown.Add(dialog.Text);
                if (Find(dialog, "Сохранить") is Button save) save.PerformClick(); else dialog.Close();
            }
        };
        try
        {
            form.Show();
            host.Start(IPAddress.Loopback, 0);
            ((Button)Find(form, "Серверы и источники обновлений")!).PerformClick();
            Check(shown.Contains("Запуск доступа") && !host.Running && Find(form, "Включить входящий доступ") is not null,
                "A failed restart of incoming access must be shown, with access offered again");
        }
        finally { host.Stop(); taken.Stop(); }
    }

    static Control? Find(Control root, string text) =>
        root.Text == text ? root : root.Controls.Cast<Control>().Select(c => Find(c, text)).FirstOrDefault(c => c is not null);
}
