using System.Security.Cryptography;

namespace SymeRex;

internal sealed class Settings
{
    public List<Invite> Peers { get; set; } = new();
    public string Secret { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public bool AutoUpdate { get; set; } = true;
    public bool LoggingEnabled { get; set; }
    public bool AutoStartAndAllow { get; set; }
    public bool ElevatedStartup { get; set; }
}
