/*
 * Self-check for ConnectionArchive that throws on the first failed expectation. It round-trips a
 * peer through Encrypt and Decrypt and checks that two encryptions differ and do not expose the
 * secret. It then expects malformed input to be rejected, checks that Merge keeps existing peers
 * first and round-trips a blob through a real file.
 */
using System.Text;

namespace SymeRex;
internal static class ConnectionArchiveTests
{
    internal static void Run()
    {
        var peer = new Invite("Сервер офиса", "OFFICE-PC", 45831, new string('A', 64), new string('B', 64));
        var encrypted = ConnectionArchive.Encrypt([peer], "Пароль переноса 123");
        if (!ConnectionArchive.Decrypt(encrypted, "Пароль переноса 123").SequenceEqual([peer]))
            throw new Exception("Archive credentials round trip");
        // The random salt and nonce must make two encryptions of the same list and password
        // differ.
        if (ConnectionArchive.Encrypt([peer], "Пароль переноса 123").SequenceEqual(encrypted))
            throw new Exception("Archive needs unique salt and nonce");
        // Reads the blob as text and searches it for the peer's secret, to confirm the secret is
        // not stored in readable form.
        if (Encoding.UTF8.GetString(encrypted).Contains(peer.Secret))
            throw new Exception("Plaintext credential in export");
        // An empty password fails Decrypt's length check before any key derivation.
        Throws(() => ConnectionArchive.Decrypt(encrypted, ""));
        var tampered = (byte[])encrypted.Clone(); tampered[^1] ^= 1;
        Throws(() => ConnectionArchive.Decrypt(tampered, ""));
        Throws(() => ConnectionArchive.Decrypt([1, 2, 3], "Пароль переноса 123"));
        Throws(() => ConnectionArchive.Decrypt(new byte[ConnectionArchive.MaxBytes + 1], "Пароль переноса 123"));
        // A URL as host must fail inside Encrypt's validation and surface as InvalidDataException
        // or ArgumentException.
        Throws(() => ConnectionArchive.Encrypt([peer with { Host = "https://example.com" }], "Пароль переноса 123"));
        Throws(() => ConnectionArchive.Encrypt([peer], "short"));

        var imported = peer with { Name = "Второй", Host = "192.168.3.22", Fingerprint = new string('C', 64) };
        // The first imported copy differs from the existing peer only in the case of its
        // fingerprint. Merge must therefore drop it and keep the original name and secret, while
        // the peer with the new fingerprint is appended.
        var merged = ConnectionArchive.Merge([peer], [
            peer with { Name = "Другое имя", Fingerprint = peer.Fingerprint.ToLowerInvariant(), Secret = new string('D', 64) },
            imported]);
        if (merged.Count != 2 || merged[0] != peer || merged[1] != imported)
            throw new Exception("Import must preserve existing contacts and credentials");

        var path = Path.Combine(AppContext.BaseDirectory, "archive-test-" + Guid.NewGuid().ToString("N") + ".artdesc");
        try
        {
            ConnectionArchive.Write(path, encrypted);
            if (!ConnectionArchive.Decrypt(ConnectionArchive.Read(path), "Пароль переноса 123").SequenceEqual([peer]))
                throw new Exception("Portable archive file round trip");
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }
    /// <summary>
    /// Only InvalidDataException and ArgumentException count as a rejection; any other exception
    /// escapes and fails the run.
    /// </summary>
    internal static void Throws(Action action)
    {
        var failed = false;
        try { action(); }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { failed = true; }
        if (!failed) throw new Exception("Invalid archive was accepted");
    }
}
