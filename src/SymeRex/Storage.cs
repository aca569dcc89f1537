using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SymeRex;

/// <summary>Настройки пользователя, код подключения и TLS-удостоверение этого ПК.</summary>
internal static class Storage
{
    internal static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreRex");
    static string SettingsPath => Path.Combine(Root, "settings.dat");
    static string IdentityPath => Path.Combine(Root, "identity.dat");

    internal static Settings Load()
    {
        if (!File.Exists(SettingsPath)) return new Settings();
        var data = Protect(File.ReadAllBytes(SettingsPath), false, false);
        return JsonSerializer.Deserialize<Settings>(data) ?? throw new InvalidDataException("Файл настроек повреждён.");
    }

    internal static void Save(Settings settings) =>
        WriteAtomic(SettingsPath, Protect(JsonSerializer.SerializeToUtf8Bytes(settings), true, false));

    internal static string Encode(Invite invite) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(invite));

    internal static Invite Decode(string code)
    {
        Invite? invite;
        try { invite = JsonSerializer.Deserialize<Invite>(Convert.FromBase64String(code.Trim())); }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        { throw new FormatException("Код компьютера повреждён. Скопируйте его заново.", ex); }
        if (invite is null || string.IsNullOrWhiteSpace(invite.Name) || invite.Name.Length > 100 ||
            invite.Port is < 1 or > 65535 || !Hex64(invite.Fingerprint) || !Hex64(invite.Secret))
            throw new FormatException("Код компьютера повреждён. Скопируйте его заново.");
        if (!Network.ValidHost(invite.Host))
            throw new FormatException("Адрес в коде не относится к локальной сети: " + invite.Host);
        return invite;
    }

    static bool Hex64(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    internal static string Fingerprint(X509Certificate certificate)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(certificate.GetRawCertData()));
    }

    internal static byte[] Protect(byte[] data, bool protect, bool machine)
    {
        var scope = machine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        return protect ? ProtectedData.Protect(data, null, scope) : ProtectedData.Unprotect(data, null, scope);
    }

    /// <summary>Постоянный самоподписанный сертификат: его отпечаток входит в код подключения.</summary>
    internal static X509Certificate2 Certificate()
    {
        if (!File.Exists(IdentityPath))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + Environment.MachineName, key,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            WriteAtomic(IdentityPath, Protect(created.Export(X509ContentType.Pfx), true, false));
        }
        return X509CertificateLoader.LoadPkcs12(Protect(File.ReadAllBytes(IdentityPath), false, false), null,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
    }

    internal static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ConnectionArchive.Write(path, data);
    }
}
