/*
 * Runs a regression check of the update code and throws on the first unmet expectation. It signs
 * manifests with a freshly generated RSA key, then checks settings validation and upgrade, URL
 * trust rules, and manifest signature and file-name checks. Next it covers backup cleanup, offer
 * discovery, hash-checked staging, fallback across sources and cancellation. File steps run in a
 * uniquely named folder under the application directory, which is deleted afterwards even when a
 * check fails.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace SymeRex;

static class UpdaterTests
{
    public static async Task Run()
    {
        using var rsa = RSA.Create(2048);
        var key = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var exe = RandomNumberGenerator.GetBytes(2048);
        // The hex SHA-256 and byte length of exe are signed into the release, so staging can check
        // the copied file against both.
        var release = new ReleaseInfo("9.1.0", "SymeRex-9.1.0.exe", Convert.ToHexString(SHA256.HashData(exe)), exe.LongLength);
        var manifest = Signed(release, rsa);
        using var wrong = RSA.Create(2048);
        ServerSettings.Validate(new ServerOptions());
        // Upgrading must replace this stored endpoint with the default updates address.
        Require(ServerSettings.Upgrade(new ServerOptions
        {
            RemoteUpdates = "https://203.0.113.10:45833/",
        }).RemoteUpdates == "https://updates.example/");
        // A custom address must survive the upgrade unchanged.
        Require(ServerSettings.Upgrade(new ServerOptions
        {
            RemoteUpdates = "https://custom.example/",
        }).RemoteUpdates == "https://custom.example/");
        Require(Updater.UsesPublicTrust("https://updates.example/") &&
            !Updater.UsesPublicTrust("https://203.0.113.10:45833/"));
        // Public trust needs the exact https host with no explicit port: a longer host, plain http
        // or an added port must all fail.
        Require(!Updater.UsesPublicTrust("https://updates.example.attacker.example/") &&
            !Updater.UsesPublicTrust("http://updates.example/") &&
            !Updater.UsesPublicTrust("https://updates.example:45833/"));
        var badUrl = false;
        try { ServerSettings.Validate(new ServerOptions { RemoteUpdates = "http://example.test/" }); }
        catch (ArgumentException) { badUrl = true; }
        Require(badUrl);
        Require(Updater.VerifyManifest(manifest, key) == release);
        // A different plain file name still verifies, so the name need not match this program's.
        var named = release with { FileName = "CyreRex-9.1.0.exe" };
        Require(Updater.VerifyManifest(Signed(named, rsa), key) == named);
        var rejected = false;
        try { Updater.VerifyManifest(manifest, Convert.ToBase64String(wrong.ExportSubjectPublicKeyInfo())); }
        catch (InvalidDataException) { rejected = true; }
        Require(rejected);
        var envelope = JsonSerializer.Deserialize<ReleaseEnvelope>(manifest)!;
        // Only the payload changes and the original signature is kept, so verification must throw
        // once Size differs.
        var tampered = envelope with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(release with { Size = 3000L })) };
        rejected = false;
        try { Updater.VerifyManifest(JsonSerializer.SerializeToUtf8Bytes(tampered), key); }
        catch (InvalidDataException) { rejected = true; }
        Require(rejected);
        rejected = false;
        // A file name containing a relative path must be rejected even when it is correctly
        // signed.
        try { Updater.VerifyManifest(Signed(release with { FileName = "../other.exe" }, rsa), key); }
        catch (InvalidDataException) { rejected = true; }
        Require(rejected);

        var root = Path.Combine(AppContext.BaseDirectory, "update-test-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(root, "source");
        var cache = Path.Combine(root, "cache");
        Directory.CreateDirectory(source);
        try {
            var installed = Path.Combine(root, "CyreRex.exe");
            var backup = installed + ".previous";
            var unrelated = Path.Combine(root, "other.exe.previous");
            File.Copy(Environment.ProcessPath!, installed);
            File.Copy(Environment.ProcessPath!, backup);
            File.WriteAllText(unrelated, "keep");
            // Only installed + ".previous" may be removed; other .previous files and the installed
            // copy must remain.
            await Updater.CleanupPrevious(installed);
            Require(!File.Exists(backup) && File.Exists(installed) &&
                File.ReadAllText(unrelated) == "keep");
            // With no backup left, cleanup must still succeed.
            await Updater.CleanupPrevious(installed);
            File.WriteAllText(backup, "not an application backup");
            // A backup whose contents are not a copy of the program must be left in place.
            await Updater.CleanupPrevious(installed);
            Require(File.Exists(backup));

        await File.WriteAllBytesAsync(Path.Combine(source, "latest.json"), manifest);
        await File.WriteAllBytesAsync(Path.Combine(source, release.FileName), exe);
        // The missing directory listed first is skipped, and the offer comes from source because
        // 9.1.0 is newer than 9.0.0.
        var offer = await Updater.FindOffer([Path.Combine(root, "missing"), source], new(9, 0, 0), CancellationToken.None, key);
        Require(offer?.Source == source && offer.Value.Release == release);
        Require(await Updater.FindOffer([source], new(9, 1, 0), CancellationToken.None, key) == null);
        var staged = await Updater.Stage(source, cache, new(9, 0, 0), CancellationToken.None, key);
        Require(staged != null && Enumerable.SequenceEqual(File.ReadAllBytes(staged), exe));
        Require(await Updater.Stage(source, cache, new(9, 1, 0), CancellationToken.None, key) == null);
        // A current version equal to or above the release yields no staging.
        Require(await Updater.Stage(source, cache, new(10, 0, 0), CancellationToken.None, key) == null);
        // Counting cache folders before the failed stage shows that a hash mismatch leaves no
        // partial folder behind.
        var before = Directory.GetDirectories(cache).Length;
        exe[0] ^= 0xff;
        await File.WriteAllBytesAsync(Path.Combine(source, release.FileName), exe);
        rejected = false;
        try { await Updater.Stage(source, cache, new(9, 0, 0), CancellationToken.None, key); }
        catch (InvalidDataException) { rejected = true; }
        Require(rejected && Directory.GetDirectories(cache).Length == before);
        var fallback = Path.Combine(root, "fallback");
        Directory.CreateDirectory(fallback);
        await File.WriteAllBytesAsync(Path.Combine(fallback, "latest.json"), manifest);
        File.Copy(staged!, Path.Combine(fallback, release.FileName));
        // source still holds the altered bytes, so staging must fall through to fallback, which
        // holds the good copy staged earlier.
        var fallbackStaged = await Updater.StageFromSources([source, fallback], cache, new(9, 0, 0), CancellationToken.None, key);
        Require(fallbackStaged != null && Enumerable.SequenceEqual(File.ReadAllBytes(fallbackStaged), File.ReadAllBytes(staged)));
        using var cancellation = new CancellationTokenSource();
        // An already-cancelled token must surface as OperationCanceledException rather than as a
        // silent null.
        cancellation.Cancel();
        rejected = false;
        try { await Updater.Stage(source, cache, new(9, 0, 0), cancellation.Token, key); }
        catch (OperationCanceledException) { rejected = true; }
        Require(rejected);
        } finally { Directory.Delete(root, true); }
    }

    internal static void Require(bool ok) { if (!ok) throw new Exception("Update regression failed."); }
    /// <summary>
    /// Signs the exact serialized payload bytes with SHA-256 and PKCS#1 padding, then wraps payload
    /// and signature as base64 in the envelope that VerifyManifest reads.
    /// </summary>
    static byte[] Signed(ReleaseInfo value, RSA rsa)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        return JsonSerializer.SerializeToUtf8Bytes(new ReleaseEnvelope(
            Convert.ToBase64String(payload),
            Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));
    }
}
