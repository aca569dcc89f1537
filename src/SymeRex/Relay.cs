/*
 * Opens an authenticated session with the relay and exchanges newline-terminated JSON messages
 * over it. Open connects the transport, either WebSocket with a TCP fallback for one specific
 * relay endpoint or plain TCP, and runs TLS accepted only by a certificate fingerprint pin. It
 * then reads the welcome and sends either a viewer connect or a host registration signed over the
 * server's challenge, and waits for ready. On success the caller owns the returned SslStream. On
 * any failure both the stream and the socket are disposed before the exception is rethrown.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace SymeRex;

internal static class Relay
{
    /// <summary>
    /// Reading one byte at a time stops exactly at the newline, so no bytes of the next message are
    /// consumed. A line is capped at 16 KiB, and the stream ending before a newline throws
    /// EndOfStreamException.
    /// </summary>
    internal static async Task<JsonElement> Read(Stream stream, CancellationToken ct)
    {
        using var line = new MemoryStream();
        var one = new byte[1];
        while (line.Length < 16 * 1024)
        {
            if (await stream.ReadAsync(one, ct) == 0) throw new EndOfStreamException();
            if (one[0] == '\n') return JsonSerializer.Deserialize<JsonElement>(line.ToArray());
            line.WriteByte(one[0]);
        }
        throw new InvalidDataException("Слишком большой ответ сервера.");
    }

    static async Task Send(Stream stream, object message, CancellationToken ct)
    {
        // Each message is UTF-8 JSON followed by '\n', written in one call and flushed so the peer
        // can read it at once.
        var data = JsonSerializer.SerializeToUtf8Bytes(message);
        var payload = new byte[data.Length + 1];
        data.CopyTo(payload, 0);
        payload[^1] = (byte)'\n';
        await stream.WriteAsync(payload, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// A null certificate never matches. The fingerprint is compared with the pin ordinally and
    /// without regard to case.
    /// </summary>
    internal static bool Matches(X509Certificate? certificate, string pin)
        => certificate is not null && Storage.Fingerprint(certificate).Equals(pin, StringComparison.OrdinalIgnoreCase);

    internal static async Task<SslStream> Open(
        ServerOptions config, string device, X509Certificate2? identity, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        SslStream? ssl = null;
        try
        {
            // One deadline, linked to the caller's token, bounds the connect, TLS handshake and
            // welcome to 10 seconds.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            var watch = Stopwatch.StartNew();
            Stream transport;
            // Only for this host, by address or name, on port 45832 is a WebSocket connection on
            // port 443 tried first, with its own 4-second limit.
            if (config.RelayPort == 45832 &&
                (config.RelayHost == "203.0.113.10" ||
                 config.RelayHost.Equals("relay.example", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(4));
                    transport = await WebSocketStream.Connect(
                        new Uri("wss://relay.example/relay"), connectTimeout.Token);
                    AppLog.Write("relay.transport", "protocol=wss; port=443");
                }
                catch (Exception error) when (!deadline.IsCancellationRequested)
                {
                    AppLog.Error("relay.wss.fallback", error, "");
                    await client.ConnectAsync(config.RelayHost, config.RelayPort, deadline.Token);
                    transport = new NetworkStream(client.Client, ownsSocket: true);
                }
            }
            else
            {
                await client.ConnectAsync(config.RelayHost, config.RelayPort, deadline.Token);
                transport = new NetworkStream(client.Client, ownsSocket: true);
            }
            AppLog.Write("relay.tcp", $"elapsed_ms={watch.ElapsedMilliseconds}");
            watch.Restart();
            // The callback ignores the policy errors and accepts the server only when its
            // certificate matches the pin. Because leaveInnerStreamOpen is false, disposing ssl
            // also closes the transport.
            ssl = new SslStream(transport, leaveInnerStreamOpen: false, (_, cert, _, _) => Matches(cert, config.CertificatePin));
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = config.RelayHost,
                CertificateChainPolicy = PinnedTls.Policy(),
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, deadline.Token);
            AppLog.Write("relay.tls", $"elapsed_ms={watch.ElapsedMilliseconds}");
            watch.Restart();
            var welcome = await Read(ssl, deadline.Token);
            // Without an identity this side connects as a viewer to the device. With one it
            // registers as the host and must prove it holds the key.
            if (identity is null) await Send(ssl, new { action = "connect", device }, deadline.Token);
            else
            {
                // The challenge must decode from base64 to exactly 32 bytes. The proof is an RSA
                // SHA-256 PKCS#1 signature over the fixed UTF-8 prefix followed by the challenge,
                // and a certificate without an RSA private key throws.
                var challenge = Convert.FromBase64String(welcome.GetProperty("challenge").GetString()!);
                if (challenge.Length != 32) throw new InvalidDataException("Некорректная проверка сервера.");
                using var key = identity.GetRSAPrivateKey() ?? throw new CryptographicException();
                var data = Encoding.UTF8.GetBytes("CyreRex relay v1:").Concat(challenge).ToArray();
                await Send(ssl, new
                {
                    action = "host",
                    device,
                    certificate = Convert.ToBase64String(identity.RawData),
                    proof = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
                }, deadline.Token);
            }
            // CancelAfter restarts the timer from now, giving a viewer 10 seconds and a host 60
            // seconds to receive the ready reply.
            deadline.CancelAfter(TimeSpan.FromSeconds(identity is null ? 10 : 60));
            var response = await Read(ssl, deadline.Token);
            // The reply must contain ready set to true. Otherwise the server's error text, or a
            // generic message, is thrown as an IOException.
            if (!response.TryGetProperty("ready", out var ready) || !ready.GetBoolean())
                throw new IOException(response.TryGetProperty("error", out var error)
                    ? error.GetString()! : "Сервер не подтвердил подключение.");
            return ssl;
        }
        catch
        {
            // The SslStream is disposed along with its transport, then the TcpClient, before the
            // original exception is rethrown.
            ssl?.Dispose();
            client.Dispose();
            throw;
        }
    }
}
