using System.IO.Compression;
using System.Linq;
using System.Drawing.Imaging;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;

namespace SymeRex;

static class ClipboardBridge
{
    const int TextLimit = 1024 * 1024;
    [DllImport("user32.dll")] internal static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    static Task<ClipData> Read() => FileTransfer.ClipboardCall<ClipData>(() =>
    {
        if (Clipboard.ContainsFileDropList()) return new("files", "", Clipboard.GetFileDropList().Cast<string>().ToArray());
        if (Clipboard.ContainsText()) return new("text", Clipboard.GetText(), null);
        throw new IOException("В буфере нет текста или файлов.");
    });
    static async Task Set(ClipData data)
    {
        if (data.Kind == "files") await FileTransfer.SetClipboard(data.Paths!);
        else await FileTransfer.ClipboardCall(() => { Clipboard.SetText(data.Text ?? ""); return true; });
    }
    internal static async Task Send(Stream stream, ClipData data, CancellationToken ct, IProgress<string>? progress)
    {
        if (data.Kind == "text" && Encoding.UTF8.GetByteCount(data.Text ?? "") > TextLimit) throw new IOException("Лимит текста — 1 МБ.");
        if (data.Kind is not ("text" or "files")) throw new InvalidDataException("Неизвестный формат буфера.");
        await Wire.Send(stream, new ClipData(data.Kind, data.Text, null), ct);
        if (data.Kind == "files") await FileTransfer.Send(stream, data.Paths ?? Array.Empty<string>(), ct, progress);
    }
    internal static async Task<ClipData> Receive(Stream stream, string folder, CancellationToken ct, IProgress<string>? progress)
    {
        var header = await Wire.Receive<ClipData>(stream, 6 * 1024 * 1024 + 256, ct);
        if (header.Kind == "text" && header.Text is not null && Encoding.UTF8.GetByteCount(header.Text) <= TextLimit) return header;
        if (header.Kind == "files")
        {
            var paths = await FileTransfer.Receive(stream, folder, ct, progress);
            return new("files", "", paths);
        }
        throw new InvalidDataException("Неподдерживаемый формат или размер буфера.");
    }
    public static async Task Serve(Stream stream, InputController input, CancellationToken ct)
    {
        using var safety = CancellationTokenSource.CreateLinkedTokenSource(ct);
        safety.CancelAfter(TimeSpan.FromMinutes(30));
        ct = safety.Token;
        var command = await Wire.Receive<string>(stream, 64, ct);
        var foreground = GetForegroundWindow();
        if (command == "copy")
        {
            var before = GetClipboardSequenceNumber();
            lock (input) input.Shortcut(Keys.C);
            for (int i = 0; i < 40 && before == GetClipboardSequenceNumber(); i++)
                await Task.Delay(50, ct);
            if (before == GetClipboardSequenceNumber())
            {
                await Wire.Send(stream, new Reply("Приложение не скопировало данные. Выделите текст или файлы.", false), ct);
                return;
            }
            var data = await Read();
            await Wire.Send(stream, new Reply(null), ct);
            await Send(stream, data, ct, null);
        }
        else if (command == "paste")
        {
            var data = await Receive(stream, Path.Combine(Storage.Root, "Received"), ct, null);
            ct.ThrowIfCancellationRequested();
            await Set(data);
            ct.ThrowIfCancellationRequested();
            if (foreground != GetForegroundWindow()) { await Wire.Send(stream, new Reply("Окно на удалённом ПК изменилось. Данные доставлены; вставьте их вручную.", false), ct); return; }
            else { lock (input) input.Shortcut(Keys.V); await Wire.Send(stream, new Reply(null), ct); }
        }
        else throw new InvalidDataException("Неизвестная операция буфера.");
        AppLog.Write("clipboard.host.complete", command);
    }
    public static async Task Transfer(Invite peer, string session, bool paste, CancellationToken ct, IProgress<string>? progress)
    {
        using var safety = CancellationTokenSource.CreateLinkedTokenSource(ct);
        safety.CancelAfter(TimeSpan.FromMinutes(30));
        ct = safety.Token;
        uint before = GetClipboardSequenceNumber();
        ClipData? local = paste ? await Read() : null;
        using var conn = await Connection.Open(peer, "clipboard", session, ct);
        using var registration = ct.Register(conn.Dispose);
        await Wire.Send(conn.Stream, paste ? "paste" : "copy", ct);
        if (paste) await Send(conn.Stream, local!, ct, progress);
        Reply status = await Wire.Receive<Reply>(conn.Stream, 4096, ct);
        if (status.Error != null) throw new IOException(status.Error);
        if (!paste)
        {
            var data = await Receive(conn.Stream, Path.Combine(Storage.Root, "Received"), ct, progress);
            ct.ThrowIfCancellationRequested();
            if (before != GetClipboardSequenceNumber()) throw new IOException("Местный буфер уже изменён — полученные данные не заменили новое содержимое.");
            await Set(data);
        }
        progress?.Report(paste ? "Вставлено на удалённом ПК" : "Скопировано · можно вставлять Ctrl+V на этом ПК");
    }
}

static class ClipboardTests
{
    public static async Task Run()
    {
        var context = SynchronizationContext.Current;
        using (var view = new ScreenView())
        {
            var calls = new List<bool>();
            var events = new List<InputEvent>();
            view.ClipboardShortcut = calls.Add;
            view.KeyInput += events.Add;
            Key(view, "OnKeyDown", Keys.Control | Keys.C); Key(view, "OnKeyDown", Keys.Control | Keys.C);
            Key(view, "OnKeyUp", Keys.C); Key(view, "OnKeyDown", Keys.Control | Keys.V); Key(view, "OnKeyUp", Keys.V);
            Key(view, "OnKeyDown", Keys.A); Key(view, "OnKeyUp", Keys.A);
            if (!calls.SequenceEqual([false, true]) || events.Count != 2 || events.Any(e => e.Code != 65)) throw new Exception("Clipboard shortcuts must consume both transitions and ignore auto-repeat");
        }
        SynchronizationContext.SetSynchronizationContext(context);

        var root = Path.Combine(AppContext.BaseDirectory, "clipboard-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var originalLog = AppLog.FilePath;
        try
        {
            var log = Path.Combine(root, "log.txt");
            AppLog.UseTestPath(log);
            AppLog.Write("ignored");
            if (File.Exists(log) || new Settings().LoggingEnabled) throw new Exception("Logging must default off");
            AppLog.SetEnabled(true);
            await Task.WhenAll(Enumerable.Range(0, 40).Select(i => Task.Run(() => AppLog.Write("test", i.ToString()))));
            AppLog.SetEnabled(false);
            long enabledLength = new FileInfo(log).Length;
            AppLog.Write("ignored");
            var lines = File.ReadAllLines(log);
            if (lines.Count(x => x.Contains("[INFO] test ")) != 40 || lines.Count(x => x.Contains("logging.enabled")) != 1
                || lines.Count(x => x.Contains("logging.disabled")) != 1 || new FileInfo(log).Length != enabledLength) throw new Exception("Log lost events or wrote while disabled");
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var sender = new System.Net.Sockets.TcpClient();
                await sender.ConnectAsync(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, timeout.Token);
                using var receiver = await listener.AcceptTcpClientAsync(timeout.Token);
                var file = Path.Combine(root, "пример.txt");
                await File.WriteAllTextAsync(file, "Содержимое файла");
                foreach (ClipData data in new[] { new ClipData("text", "Текст\r\n日本語 😀", null), new ClipData("files", "", [file]) })
                {
                    var receiving = ClipboardBridge.Receive(receiver.GetStream(), Path.Combine(root, "received"), timeout.Token, null);
                    await ClipboardBridge.Send(sender.GetStream(), data, timeout.Token, null);
                    ClipData actual = await receiving;
                    if (actual.Kind != data.Kind || (data.Kind == "text" && actual.Text != data.Text) || (data.Kind == "files" && File.ReadAllText(actual.Paths![0]) != File.ReadAllText(file))) throw new Exception("Clipboard round trip mismatch");
                }
                bool rejected = false;
                try { await ClipboardBridge.Send(sender.GetStream(), new ClipData("text", new string('x', 1024 * 1024 + 1), null), timeout.Token, null); } catch (IOException) { rejected = true; }
                if (!rejected) throw new Exception("Oversized text accepted");
                await Wire.Send(sender.GetStream(), new ClipData("unknown", "", null), timeout.Token);
                rejected = false;
                try { await ClipboardBridge.Receive(receiver.GetStream(), root, timeout.Token, null); } catch (InvalidDataException) { rejected = true; }
                if (!rejected) throw new Exception("Unknown clipboard format accepted");
            }
            finally { listener.Stop(); }
        }
        finally { AppLog.UseTestPath(originalLog); Directory.Delete(root, true); }
    }
    static void Key(ScreenView view, string method, Keys key) =>
        typeof(Control).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(view, [new KeyEventArgs(key)]);
}
