// Stand-in for the relay server (relay.example:45832), which cannot be had here. It speaks
// what Relay.Open speaks: TLS with its own certificate (relay.pfx, the default pin in
// ServerOptions), a JSON line with a 32-byte challenge, then a host registration — proved by an
// RSA-SHA256 signature over "CyreRex relay v1:" + challenge with the certificate whose SHA-256
// is the device — or a viewer's connect for a device; once both meet, {"ready":true} to each,
// then bytes are piped both ways. Usage: mono RelayStub.exe [port] (loopback only).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

var port = args.Length > 0 ? int.Parse(args[0]) : 45832;
var certificate = new X509Certificate2(Path.Combine(AppContext.BaseDirectory, "relay.pfx"), "relay");
var waiting = new Dictionary<string, TaskCompletionSource<Stream>>(StringComparer.OrdinalIgnoreCase);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"relay stand-in on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    SslStream? ssl = new SslStream(client.GetStream());
    try
    {
        await ssl.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
        var challenge = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(challenge);
        await Send(ssl, "{\"challenge\":\"" + Convert.ToBase64String(challenge) + "\"}");
        var message = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(await ReadLine(ssl));
        var device = message["device"];
        if (message["action"] == "host")
        {
            using var host = new X509Certificate2(Convert.FromBase64String(message["certificate"]));
            using var sha = SHA256.Create();
            using var key = host.GetRSAPublicKey();
            var signed = Encoding.UTF8.GetBytes("CyreRex relay v1:").Concat(challenge).ToArray();
            if (!BitConverter.ToString(sha.ComputeHash(host.RawData)).Replace("-", "").Equals(device, StringComparison.OrdinalIgnoreCase) ||
                !key.VerifyData(signed, Convert.FromBase64String(message["proof"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                await Send(ssl, "{\"error\":\"Host proof rejected\"}");
                return;
            }
            var viewer = new TaskCompletionSource<Stream>();
            lock (waiting)
            {
                if (waiting.TryGetValue(device, out var previous)) previous.TrySetCanceled();
                waiting[device] = viewer;
            }
            Stream other;
            try { other = await viewer.Task; }
            catch (TaskCanceledException) { return; }
            try { await Send(ssl, "{\"ready\":true}"); }
            catch (IOException)
            {
                await Send(other, "{\"error\":\"Computer is not connected to the relay\"}");
                other.Dispose();
                throw;
            }
            await Send(other, "{\"ready\":true}");
            await Task.WhenAny(ssl.CopyToAsync(other), other.CopyToAsync(ssl));
            other.Dispose();
        }
        else if (message["action"] == "connect")
        {
            TaskCompletionSource<Stream>? host = null;
            for (var attempt = 0; attempt < 40 && host is null; attempt++)
            {
                lock (waiting) if (waiting.TryGetValue(device, out host)) waiting.Remove(device);
                if (host is null) await Task.Delay(200);
            }
            if (host is null || !host.TrySetResult(ssl)) await Send(ssl, "{\"error\":\"Computer is not connected to the relay\"}");
            else { ssl = null; }
        }
    }
    catch (Exception error) when (error is IOException or AuthenticationException or KeyNotFoundException or ArgumentException or FormatException or CryptographicException)
    {
        Console.WriteLine("connection closed: " + error.Message);
    }
    finally { ssl?.Dispose(); }
}

static async Task Send(Stream stream, string line)
{
    var data = Encoding.UTF8.GetBytes(line + "\n");
    await stream.WriteAsync(data, 0, data.Length);
    await stream.FlushAsync();
}

static async Task<string> ReadLine(Stream stream)
{
    var line = new MemoryStream();
    var one = new byte[1];
    while (line.Length < 16 * 1024)
    {
        if (await stream.ReadAsync(one, 0, 1) == 0) throw new IOException("Connection closed");
        if (one[0] == '\n') return Encoding.UTF8.GetString(line.ToArray());
        line.WriteByte(one[0]);
    }
    throw new IOException("Line too long");
}
