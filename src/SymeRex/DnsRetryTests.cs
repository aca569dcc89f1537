using System.Net;
using System.Net.Sockets;

namespace SymeRex;

internal static class DnsRetryTests
{
    internal static async Task Run()
    {
        var lookups = 0;
        var delays = new List<TimeSpan>();
        Task Delay(TimeSpan delay, CancellationToken ct) { delays.Add(delay); return Task.CompletedTask; }
        Task<IPAddress[]> NoData(string _) { lookups++; throw new SocketException((int)SocketError.NoData); }

        var failed = false;
        try { await Network.Resolve("OFFICE-PC", CancellationToken.None, NoData, Delay); }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.NoData) { failed = true; }
        if (!failed || lookups != 11 || delays.Count != 10 || delays.Any(d => d != TimeSpan.FromSeconds(1.5)))
            throw new Exception("DNS 11004 must be retried ten times, 1.5 s apart");

        lookups = 0; delays.Clear();
        var found = await Network.Resolve("OFFICE-PC", CancellationToken.None, _ => ++lookups < 3
            ? throw new SocketException((int)SocketError.NoData)
            : Task.FromResult(new[] { IPAddress.Parse("8.8.8.8"), IPAddress.Parse("192.168.3.70") }), Delay);
        if (lookups != 3 || delays.Count != 2 || !found.SequenceEqual([IPAddress.Parse("192.168.3.70")]))
            throw new Exception("DNS retry must stop at the first answer");

        lookups = 0;
        using var cancel = new CancellationTokenSource();
        failed = false;
        try { await Network.Resolve("OFFICE-PC", cancel.Token, NoData, (_, _) => { cancel.Cancel(); return Task.CompletedTask; }); }
        catch (OperationCanceledException) { failed = true; }
        if (!failed || lookups != 1) throw new Exception("DNS retry must stop on cancellation");

        lookups = 0; delays.Clear();
        failed = false;
        try { await Network.Resolve("OFFICE-PC", CancellationToken.None, _ => { lookups++; throw new SocketException((int)SocketError.HostNotFound); }, Delay); }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.HostNotFound) { failed = true; }
        if (!failed || lookups != 1 || delays.Count != 0) throw new Exception("Other DNS errors must not be retried");
    }
}
