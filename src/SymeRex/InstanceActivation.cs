using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SymeRex;

/// <summary>
/// Первый экземпляр слушает локальный TCP-порт (127.0.0.1), записанный в файл в папке
/// пользователя; второй запуск просит его показать окно и завершается.
/// </summary>
internal sealed class InstanceActivation : IDisposable
{
    const string DefaultName = "CyreRex.Activation";
    private readonly object gate = new();
    private readonly string name;
    private readonly TcpListener? listener;
    private readonly string port = "";
    private Action? restore;
    private bool pending;
    private volatile bool stopped;

    public InstanceActivation(string name = "")
    {
        this.name = name.Length == 0 ? DefaultName : name;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            Directory.CreateDirectory(Storage.Root);
            File.WriteAllText(PortFile(this.name), port);
            new Thread(Listen) { IsBackground = true, Name = "activation" }.Start();
        }
        catch (Exception error)
        {
            AppLog.Error("activation.listen.failed", error);
            listener?.Stop();
            listener = null;
        }
    }

    static string PortFile(string name) => Path.Combine(Storage.Root, name + ".port");

    /// <summary>Просит слушающий экземпляр показать окно; true — он ответил.</summary>
    internal static bool Request(string name = "", int attempts = 1)
    {
        if (name.Length == 0) name = DefaultName;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (attempt > 0) Thread.Sleep(200);
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(PortFile(name))));
                client.ReceiveTimeout = 3000;
                var stream = client.GetStream();
                var line = Encoding.UTF8.GetBytes(name + "\n");
                stream.Write(line, 0, line.Length);
                if (new StreamReader(stream).ReadLine() == "ok") return true;
            }
            catch (Exception error) when (error is IOException or SocketException or FormatException or UnauthorizedAccessException) { }
        }
        return false;
    }

    /// <summary>Окно готово: выполнить просьбу, пришедшую раньше, и все следующие.</summary>
    internal void Attach(Action restore)
    {
        bool run;
        lock (gate) { this.restore = restore; run = pending; pending = false; }
        if (run) restore();
    }

    void Listen()
    {
        while (true)
        {
            try
            {
                using var client = listener!.AcceptTcpClient();
                client.ReceiveTimeout = 2000;
                var stream = client.GetStream();
                if (new StreamReader(stream).ReadLine() != name) continue;
                Action? action;
                lock (gate) { action = restore; pending = action is null; }
                action?.Invoke();
                var ok = Encoding.UTF8.GetBytes("ok\n");
                stream.Write(ok, 0, ok.Length);
            }
            catch (Exception error)
            {
                if (stopped) return;
                AppLog.Error("activation.failed", error);
            }
        }
    }

    public void Dispose()
    {
        if (listener is null || stopped) return;
        stopped = true;
        // После перезапуска файл уже может принадлежать новому экземпляру.
        try { if (File.ReadAllText(PortFile(name)) == port) File.Delete(PortFile(name)); }
        catch (IOException) { }
        listener.Stop();
    }
}
