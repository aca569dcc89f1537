using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SymeRex;

/// <summary>
/// Входящий доступ: TLS с сертификатом этого ПК, канал экрана (один управляющий),
/// ввод, файлы и буфер обмена, привязанные к сеансу экрана.
/// </summary>
internal sealed class Host : IDisposable
{
    private readonly X509Certificate2 certificate;
    private readonly Func<string> secret;
    private readonly Action<string> status;
    // Агент экрана входа Windows: только вход, без файлов и буфера обмена.
    private readonly bool loginOnly;
    private readonly InputController input = new();
    private readonly ConcurrentDictionary<IDisposable, bool> open = new();
    private readonly object gate = new();
    private TcpListener? listener;
    private CancellationTokenSource? lifetime;
    private string? session;
    internal event Action? SessionAccepted;
    internal ServerOptions? RelayOptions { get; init; }
    internal Func<bool>? DesktopAvailable { get; init; }
    internal Func<int, PictureQuality, byte[]>? CaptureFrame { get; init; }
    internal int BoundPort { get; private set; }
    internal bool Running => listener is not null;

    public Host(X509Certificate2 certificate, Func<string> secret, Action<string> status, bool loginOnly)
    {
        this.certificate = certificate; this.secret = secret; this.status = status; this.loginOnly = loginOnly;
    }

    internal void Start(IPAddress? address, int port)
    {
        var server = new TcpListener(address ?? IPAddress.Any, port);
        server.Start();
        lock (gate)
        {
            listener = server;
            lifetime = new CancellationTokenSource();
            BoundPort = ((IPEndPoint)server.LocalEndpoint).Port;
        }
        _ = Accept(server, lifetime.Token);
        if ((RelayOptions ?? ServerSettings.Load()) is { RelayEnabled: true } relay) _ = Register(relay, lifetime.Token);
        AppLog.Write("host.start", $"port={BoundPort}");
        status($"Входящий доступ включён · порт {BoundPort}");
    }

    internal void Stop()
    {
        lock (gate)
        {
            if (listener is null) return;
            listener.Stop();
            listener = null;
            lifetime!.Cancel();
            session = null;
        }
        foreach (var connection in open.Keys) connection.Dispose();
        AppLog.Write("host.stop", "");
        status("Входящий доступ выключен.");
    }

    public void Dispose() => Stop();

    private async Task Accept(TcpListener server, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await server.AcceptTcpClientAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException ex) { AppLog.Error("host.accept.failed", ex); continue; }
            client.NoDelay = true;
            _ = Serve(client, client.GetStream(), ct);
        }
    }

    /// <summary>Регистрация на сервере-посреднике: каждого пришедшего через него обслуживает Serve, затем ждём следующего.</summary>
    private async Task Register(ServerOptions relay, CancellationToken ct)
    {
        var device = Storage.Fingerprint(certificate);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var tunnel = await Relay.Open(relay, device, certificate, ct);
                AppLog.Write("host.relay.viewer", "");
                _ = Serve(tunnel, tunnel, ct);
            }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AppLog.Error("host.relay.failed", ex);
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Один входящий канал: TLS, код доступа, затем экран, ввод, файлы или буфер.</summary>
    private async Task Serve(IDisposable owner, Stream transport, CancellationToken ct)
    {
        var ssl = new SslStream(transport, false);
        open[owner] = true; open[ssl] = true;
        try
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct);
            handshake.CancelAfter(TimeSpan.FromSeconds(15));
            await ssl.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false).WaitAsync(handshake.Token);
            var hello = (await Wire.Receive<string>(ssl, 1024, handshake.Token)).Split('|');
            if (!SameText(hello[0], secret())) { AppLog.Write("host.denied", "reason=secret"); return; }
            if (hello.Length == 1) { await Screen(ssl, ct); return; }
            if (hello.Length != 3 || hello[1] is not ("input" or "files" or "clipboard")) return;
            var current = Volatile.Read(ref session);
            if (current is null || !SameText(hello[2], current))
            {
                await Wire.Send(ssl, new Reply("Сеанс завершён. Подключитесь заново."), handshake.Token);
                return;
            }
            if (loginOnly && hello[1] != "input")
            {
                await Wire.Send(ssl, new Reply("На экране входа Windows файлы и буфер обмена недоступны."), handshake.Token);
                return;
            }
            await Wire.Send(ssl, new Reply(null), handshake.Token);
            if (hello[1] == "input") await Input(ssl, current, ct);
            else if (hello[1] == "files") await FileTransfer.Serve(ssl, ct);
            else await ClipboardBridge.Serve(ssl, input, ct);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or AuthenticationException or
            ObjectDisposedException or InvalidDataException or System.Text.Json.JsonException)
        {
            if (!ct.IsCancellationRequested) AppLog.Write("host.channel.closed", ex.GetType().Name + ": " + ex.Message);
        }
        catch (Exception ex) { AppLog.Error("host.channel.failed", ex); }
        finally
        {
            open.TryRemove(owner, out _); open.TryRemove(ssl, out _);
            ssl.Dispose(); owner.Dispose();
        }
    }

    private async Task Screen(SslStream ssl, CancellationToken ct)
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (gate)
            if (session is null) session = id;
            else id = "";
        if (id.Length == 0)
        {
            await Wire.Send(ssl, new Hello("Компьютер уже управляется другим подключением.", Environment.MachineName, []), ct);
            return;
        }
        try
        {
            var screens = System.Windows.Forms.Screen.AllScreens
                .Select(s => new DisplayInfo(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height)).ToArray();
            AppLog.Write("host.session.accepted", "");
            status("Подключён удалённый специалист.");
            SessionAccepted?.Invoke();
            await Wire.Send(ssl, new Hello(null!, Environment.MachineName, screens, Protocol.Version, id, loginOnly,
                QualityControl: true, DesktopPause: true, FrameScaling: true, UnchangedFrames: true, DeltaFrames: true), ct);
            var reuse = new FrameReuse();
            var delta = new FrameDelta();
            var paused = false;
            while (!ct.IsCancellationRequested)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(TimeSpan.FromSeconds(60));
                var request = await Wire.Receive<Request>(ssl, 64 * 1024, idle.Token);
                var frame = Capture(request);
                if (frame is null)
                {
                    if (!paused) AppLog.Write("host.desktop.paused", "");
                    paused = true;
                    reuse.Reset(); delta.Reset();
                    await Wire.Write(ssl, [], ct);
                    continue;
                }
                if (paused) AppLog.Write("host.desktop.resumed", "");
                paused = false;
                frame = reuse.Prepare(frame, request);
                if (!FrameReuse.IsUnchanged(frame)) frame = delta.Prepare(frame, request);
                await Wire.Write(ssl, frame, ct);
            }
        }
        finally
        {
            lock (gate) if (session == id) session = null;
            if (Running) status($"Сеанс завершён · входящий доступ включён · порт {BoundPort}");
        }
    }

    /// <summary>Кадр JPEG или null, пока рабочий стол недоступен (запрос UAC, экран блокировки).</summary>
    private byte[]? Capture(Request request)
    {
        if (DesktopAvailable?.Invoke() == false) return null;
        try
        {
            return CaptureFrame is { } hook ? hook(request.Monitor, request.Quality)
                : Desktop.CaptureScaled(request.Monitor, request.Quality, request.MaxWidth);
        }
        catch (DesktopUnavailableException) { return null; }
    }

    private async Task Input(SslStream ssl, string id, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(TimeSpan.FromSeconds(60));
            var request = await Wire.Receive<Request>(ssl, 256 * 1024, idle.Token);
            if (Volatile.Read(ref session) != id) return;
            var paused = DesktopAvailable?.Invoke() == false;
            string? error = null;
            if (!paused)
                try { lock (input) foreach (var e in request.Events) input.Apply(e, request.Monitor); }
                catch (DesktopUnavailableException) { paused = true; }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
                { error = ex.Message; }
            await Wire.Send(ssl, new Reply(error, paused), ct);
        }
    }

    private static bool SameText(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}
