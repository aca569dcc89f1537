using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SymeRex;

internal sealed class Host : IDisposable
{
    private readonly X509Certificate2 certificate;
    private readonly Func<string> secret;
    private readonly Action<string> status;
    private readonly bool ownsEngine;
    internal event Action? SessionAccepted;
    internal ServerOptions? RelayOptions { get; init; }
    internal Func<bool>? DesktopAvailable { get; init; }
    internal Func<int, PictureQuality, byte[]>? CaptureFrame { get; init; }
    internal int BoundPort { get; private set; }
    internal bool Running { get; private set; }

    public Host(X509Certificate2 certificate, Func<string> secret, Action<string> status, bool ownsEngine)
    {
        this.certificate = certificate; this.secret = secret; this.status = status; this.ownsEngine = ownsEngine;
    }

    internal void Start(IPAddress? address, int port) => throw new NotImplementedException();
    internal void Stop() { }
    public void Dispose() => Stop();
}
