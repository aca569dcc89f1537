/*
 * Packs a list of Invite peers into a password-protected byte blob and back, and reads or writes
 * such blobs on disk. Encrypt validates the list, serializes it to JSON, derives a key from the
 * password with PBKDF2 over a random salt and seals the JSON with AES-GCM. Decrypt reverses those
 * steps and validates the list again. The blob holds 8 magic bytes, a 16-byte salt at offset 8, a
 * 12-byte nonce at 24, a 16-byte tag at 36 and the ciphertext from 52, and the first 36 bytes are
 * authenticated as associated data. Merge combines two peer lists by fingerprint.
 */
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SymeRex;
/// <summary>Versioned PBKDF2/AES-GCM container for a user's saved trusted peers.</summary>
internal static class ConnectionArchive
{
    /// <summary>
    /// Upper bound on a whole blob, header included; Encrypt, Decrypt and Read all enforce it.
    /// </summary>
    internal const int MaxBytes = 2 * 1024 * 1024;
    private static readonly byte[] Magic = "ARTCON01"u8.ToArray();
    /// <summary>
    /// Header is the authenticated prefix of magic, salt and nonce, and Tag is the GCM tag length.
    /// Tag is also used as the salt length, so the fixed overhead is 36 + 16 = 52 bytes.
    /// </summary>
    private const int Header = 36, Tag = 16;
    private static List<Invite> Validate(List<Invite> peers)
    {
        // A JSON document that is literally null deserializes to null in Decrypt and is rejected
        // here as invalid data.
        if (peers == null || peers.Count > 1000)
            throw new InvalidDataException("Некорректный список подключений (не более 1000).");
        try
        {
            // Re-encodes each peer through Storage and decodes it back, so every entry is rebuilt
            // by that path, then keeps the first peer for each fingerprint, ignoring case.
            return peers.Select(p => Storage.Decode(Storage.Encode(p))).DistinctBy(p => p.Fingerprint, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is FormatException or NullReferenceException or ArgumentException)
        {
            throw new InvalidDataException("Файл содержит некорректные подключения.", ex);
        }
    }
    internal static byte[] Encrypt(List<Invite> peers, string password)
    {
        if (password.Length is < 8 or > 1024) throw new ArgumentException("Пароль должен содержать от 8 до 1024 символов.");
        var payload = JsonSerializer.SerializeToUtf8Bytes(Validate(peers));
        // Keeps the finished blob within MaxBytes so that Decrypt and Read will accept it.
        if (payload.Length > MaxBytes - 52) throw new InvalidDataException("Слишком большой список подключений.");
        var data = new byte[52 + payload.Length];
        Magic.CopyTo(data, 0);
        RandomNumberGenerator.Fill(data.AsSpan(8, Tag));
        RandomNumberGenerator.Fill(data.AsSpan(24, 12));
        // 600,000 SHA-256 iterations yield a 32-byte AES-256 key. Decrypt must use the same
        // parameters, or every file fails authentication.
        var key = Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(), data.AsSpan(8, Tag), 600_000, HashAlgorithmName.SHA256, 32);
        // The key and the plaintext JSON are wiped in the finally block whether or not encryption
        // succeeds.
        try
        {
            using var gcm = new AesGcm(key, Tag);
            // Passing the first 36 bytes as associated data binds the magic, salt and nonce to the
            // tag, so a change to any of them makes decryption fail.
            gcm.Encrypt(data.AsSpan(24, 12), payload, data.AsSpan(52), data.AsSpan(Header, Tag), data.AsSpan(0, Header));
            return data;
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(payload); }
    }
    internal static List<Invite> Decrypt(byte[] data, string password)
    {
        if (data.Length < 52 || data.Length > MaxBytes || !data.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("Это не поддерживаемый файл подключений ArtDesc.");
        // Only the length is checked here; a wrong password shows up later as a failed tag check.
        if (password.Length is < 1 or > 1024) throw new ArgumentException("Введите пароль файла.");
        var key = Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(), data.AsSpan(8, Tag), 600_000, HashAlgorithmName.SHA256, 32);
        // GCM ciphertext is as long as the plaintext, so the buffer is the blob minus the 52 fixed
        // bytes.
        var payload = new byte[data.Length - Header - Tag];
        try
        {
            using var gcm = new AesGcm(key, Tag);
            // A wrong password and any modified byte both fail tag verification, so both get the
            // same message.
            try { gcm.Decrypt(data.AsSpan(24, 12), data.AsSpan(52, data.Length - Header - Tag), data.AsSpan(Header, Tag), payload, data.AsSpan(0, Header)); }
            catch (CryptographicException) { throw new InvalidDataException("Неверный пароль или файл повреждён."); }
            return Validate(JsonSerializer.Deserialize<List<Invite>>(payload)!);
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(payload); }
    }
    /// <summary>The local/shared identity wins on a fingerprint collision.</summary>
    internal static List<Invite> Merge(List<Invite> existing, List<Invite> imported)
    {
        var result = existing.ToList();
        var known = existing.Select(p => p.Fingerprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Existing entries keep their order and win over imports. An imported peer is appended
        // only if its fingerprint, compared case-insensitively, is not yet known, which also drops
        // repeats within imported. For example, existing [A] and imported [a, C] give [A, C].
        foreach (var peer in imported) if (known.Add(peer.Fingerprint)) result.Add(peer);
        return result;
    }
    internal static byte[] Read(string path)
    {
        using var stream = File.OpenRead(path);
        // Checks the size before allocating, so an oversized file is rejected without being read;
        // ReadExactly throws if the file delivers fewer bytes.
        if (stream.Length is < 52 or > MaxBytes) throw new InvalidDataException("Неподдерживаемый размер файла подключений.");
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        return data;
    }
    internal static void Write(string path, byte[] data)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writes to a uniquely named temporary file beside the target, then moves it over the
        // target, replacing it with one rename instead of writing in place. If the write or the
        // move fails, the finally block removes the leftover temporary file.
        try { File.WriteAllBytes(temp, data); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
