using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;

namespace SymeRex;

sealed class Connection : IDisposable
{
    static readonly ConcurrentDictionary<string, bool> relayRoutes = new();
    readonly IDisposable client;
    public SslStream Stream { get; }
    public bool ViaRelay { get; private init; }
    Connection(IDisposable owner, SslStream stream) { client = owner; Stream = stream; }

    public static async Task<Connection> Open(
        Invite peer, string channel, string session, CancellationToken ct,
        ServerOptions? serverOptions = null, bool forceRelay = false)
    {
        var config = serverOptions ?? ServerSettings.Load();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        {
            bool preferRelay = relayRoutes.ContainsKey(peer.Fingerprint);
            Connection? result = null;
            try
            {
                result = forceRelay && config.RelayEnabled
                    ? await OpenRoute(peer, config, true, timeout.Token).ConfigureAwait(false)
                    : !config.RelayEnabled
                        ? await OpenRoute(peer, config, false, timeout.Token).ConfigureAwait(false)
                        : await ConnectionRace.Open(
                            token => OpenRoute(peer, config, preferRelay, token),
                            token => OpenRoute(peer, config, !preferRelay, token),
                            timeout.Token, 350).ConfigureAwait(false);
                await Wire.Send(result.Stream, channel == "screen" ? peer.Secret : $"{peer.Secret}|{channel}|{session}", timeout.Token)
                    .ConfigureAwait(false);
                if (channel != "screen")
                {
                    var reply = await Wire.Receive<Reply>(result.Stream, 4096, timeout.Token)
                        .ConfigureAwait(false);
                    if (reply.Error != null) throw new IOException(reply.Error);
                }
                if (channel == "screen")
                {
                    if (result.ViaRelay) relayRoutes[peer.Fingerprint] = true;
                    else relayRoutes.TryRemove(peer.Fingerprint, out _);
                }
                AppLog.Write(
                    "connect.ready",
                    $"channel={channel}; route={(result.ViaRelay ? "relay" : "direct")}; elapsed_ms={watch.ElapsedMilliseconds}");
                return result;
            }
            catch
            {
                result?.Dispose();
                throw;
            }
        }
    }

    static async Task<Connection> OpenRoute(Invite peer, ServerOptions config, bool relay, CancellationToken ct)
    {
        IDisposable? owner = null;
        SslStream? ssl = null;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            Stream transport;
            if (relay)
            {
                var tunnel = await Relay.Open(config, peer.Fingerprint, null, ct).ConfigureAwait(false);
                owner = tunnel;
                transport = tunnel;
            }
            else
            {
                var tcp = new TcpClient { NoDelay = true };
                owner = tcp;
                var addresses = await Network.Resolve(peer.Host, ct).ConfigureAwait(false);
                AppLog.Write("connect.dns", $"elapsed_ms={watch.ElapsedMilliseconds}");
                await tcp.ConnectAsync(addresses, peer.Port, ct).ConfigureAwait(false);
                transport = tcp.GetStream();
            }
            AppLog.Write("connect.transport", $"route={(relay ? "relay" : "direct")}; elapsed_ms={watch.ElapsedMilliseconds}");
            ssl = new SslStream(transport, false, (_, cert, _, _) => Relay.Matches(cert, peer.Fingerprint));
            var tlsWatch = System.Diagnostics.Stopwatch.StartNew();
            await ssl.AuthenticateAsClientAsync(new() {
                TargetHost = "SymeRex",
                CertificateChainPolicy = PinnedTls.Policy(),
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }, ct).ConfigureAwait(false);
            AppLog.Write(
                "connect.peer_tls",
                $"route={(relay ? "relay" : "direct")}; elapsed_ms={tlsWatch.ElapsedMilliseconds}");
            ct.ThrowIfCancellationRequested();
            return new Connection(owner, ssl) { ViaRelay = relay };
        }
        catch
        {
            ssl?.Dispose(); owner?.Dispose(); throw;
        }
    }

    public void Dispose() { Stream.Dispose(); client.Dispose(); }
}
