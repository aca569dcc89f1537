// Stand-in: the .NET 5–10 TLS options API over net48's SslStream and HttpClientHandler.
// net48 cannot take a chain policy; the pinned validation callback decides alone.
// Mono's TLS stops at 1.2, so a request for TLS 1.3 falls back to 1.2.
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace SymeRex;

internal sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public X509ChainPolicy? CertificateChainPolicy { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
}

internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;

    public SslClientAuthenticationOptions? SslOptions
    {
        get; set
        {
            field = value;
            if (value?.RemoteCertificateValidationCallback is { } check)
                ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                    check(request, certificate, chain, errors);
        }
    }
}

internal static class X509CertificateLoader
{
    // Mono exports PKCS#12 without a password that its own btls cannot import: BouncyCastle reads it.
    // Mono writes a key's integers at their RSAParameters length, now and then with a leading zero
    // byte that strict DER forbids: BouncyCastle is told to accept them.
    public static X509Certificate2 LoadPkcs12(byte[] data, string? password, X509KeyStorageFlags flags)
    {
        Environment.SetEnvironmentVariable(Org.BouncyCastle.Asn1.DerInteger.AllowUnsafeProperty, "true");
        var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
        store.Load(new MemoryStream(data), (password ?? "").ToCharArray());
        return CertificateRequest.Load(store, flags);
    }
}

internal static class TlsStubs
{
    extension(SslStream ssl)
    {
        public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken ct)
        {
            var protocols = options.EnabledSslProtocols & ~SslProtocols.Tls13;
            return ssl.AuthenticateAsClientAsync(options.TargetHost ?? "", null,
                protocols == SslProtocols.None ? SslProtocols.Tls12 : protocols, false).WaitAsync(ct);
        }
    }

    extension(X509ChainPolicy policy)
    {
        /// <summary>Nothing to record: net48 takes no chain policy (see the top of this file).</summary>
        public bool DisableCertificateDownloads { set { } }
    }
}
