using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SymeRex;

/// <summary>Только локальные сети: частные диапазоны, CGNAT (Tailscale) и loopback.</summary>
internal static class Network
{
    static readonly Regex Label = new("^[A-Za-z0-9_]([A-Za-z0-9_-]{0,61}[A-Za-z0-9_])?$", RegexOptions.CultureInvariant);

    internal static bool ValidHost(string host)
    {
        if (string.IsNullOrEmpty(host) || host.Length > 253) return false;
        if (IPAddress.TryParse(host, out var address)) return Allowed(address);
        return host.Split('.').All(Label.IsMatch);
    }

    internal static bool Allowed(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = address.GetAddressBytes();
        return b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] is >= 16 and <= 31) ||
            (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] is >= 64 and <= 127);
    }

    internal static IPAddress[] ConnectableAddresses(IEnumerable<IPAddress> addresses) =>
        addresses.Where(Allowed).Distinct().ToArray();

    /// <summary>
    /// Windows отвечает WSANO_DATA (11004), пока DNS-суффикс VPN ещё не готов:
    /// десять повторов через 1,5 с.
    /// </summary>
    internal static async Task<IPAddress[]> Resolve(string host, CancellationToken ct,
        Func<string, Task<IPAddress[]>>? lookup = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        lookup ??= Dns.GetHostAddressesAsync;
        delay ??= Task.Delay;
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var found = ConnectableAddresses(await lookup(host).WaitAsync(ct));
                return found.Length > 0 ? found
                    : throw new IOException("Адрес вне локальной сети: " + host);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.NoData && attempt < 10)
            {
                AppLog.Write("connect.dns.retry", $"attempt={attempt + 1}");
                await delay(TimeSpan.FromSeconds(1.5), ct);
            }
        }
    }

    internal static string[] Addresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .Where(a => Allowed(a) && !IPAddress.IsLoopback(a))
        .Select(a => a.ToString()).Distinct().ToArray();
}
