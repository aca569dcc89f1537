/*
 * Builds the X.509 chain policy for the relay's TLS handshake, with certificate downloads and
 * revocation checks turned off.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SymeRex;

internal static class PinnedTls
{
    internal static X509ChainPolicy Policy() => new()
    {
        DisableCertificateDownloads = true,
        RevocationMode = X509RevocationMode.NoCheck,
    };
}
