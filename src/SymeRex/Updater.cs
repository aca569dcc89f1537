/*
 * Checks the configured update sources for a signed release manifest newer than the running
 * version, copies the named executable into a fresh folder under the private cache, checks its
 * size and SHA-256, and launches that staged copy with --apply-update. Control runs from FindOffer
 * through StageFromSources and Stage to LaunchInstaller in the old process, then into Apply in the
 * new one. Apply waits for the old process to exit, swaps the executable with File.Replace, keeps
 * a ".previous" backup, and restarts the program; CleanupPrevious later deletes that backup.
 * VerifyManifest runs again at install time, against the manifest copy saved beside the staged
 * binary. Each source attempt gets its own linked timeout so a stalled source falls through to the
 * next, while the caller's token bounds the whole run.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace SymeRex;

static class Updater
{
    public const string Source = @"\\192.168.3.45\sambashare\share\99. IT\SymeRex";
    /// <summary>
    /// Every staged folder lives here, and both InstallDownloaded and Apply refuse an executable
    /// whose full path is not beneath it.
    /// </summary>
    private static string Cache => Path.Combine(Storage.Root, "Updates");
    /// <summary>
    /// Trimmed to three parts (major.minor.build), so a revision number in the assembly version
    /// plays no part in comparisons with manifest versions.
    /// </summary>
    public static Version Current =>
        Version.Parse(Assembly.GetExecutingAssembly().GetName().Version!.ToString(3));

    /// <summary>
    /// Only an absolute https URI counts as remote; anything else, including UNC paths, is read
    /// through the file system.
    /// </summary>
    private static bool IsRemote(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme == "https";
    private static Uri SourceUri(string source, string file) =>
        new(source.TrimEnd('/') + "/" + file);
    // Public CA validation needs no certificate pin.
    internal static bool UsesPublicTrust(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" &&
        uri.IsDefaultPort &&
        uri.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a client in one of two modes: normal CA validation for the designated public origin,
    /// or validation against a certificate pin.
    /// </summary>
    internal static HttpClient CreateHttpClient(string? pin = null,
        string? source = null)
    {
        // An explicit pin always selects the pinned mode; without one, the source (or, if null,
        // the configured remote origin) decides.
        if (pin is null && UsesPublicTrust(source ??
            ServerSettings.Load().RemoteUpdates))
        {
            // Redirects are off, so a response cannot move the request to another host or scheme;
            // ConnectTimeout bounds only connection setup.
            var publicHandler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromSeconds(5)
            };
            return new HttpClient(publicHandler)
            {
                // Each call supplies its own cancellation ceiling.
                Timeout = Timeout.InfiniteTimeSpan
            };
        }
        // The pin comes from the caller or from server settings, and Relay.Matches alone decides
        // whether the presented certificate is accepted.
        var trusted = pin ?? ServerSettings.Load().CertificatePin;
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                CertificateChainPolicy = PinnedTls.Policy(),
                RemoteCertificateValidationCallback =
                    (_, cert, _, _) => Relay.Matches(cert, trusted)
            }
        };
        return new HttpClient(handler)
        {
            // See the public-HTTPS branch: keep the caller-owned tokens as the
            // only elapsed-time ceilings.
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    // Reads a manifest, rejecting an obviously oversized response first.
    internal static async Task<byte[]> ReadManifest(string source,
        CancellationToken ct)
    {
        // Any non-https source is treated as a directory path holding latest.json.
        if (!IsRemote(source))
        {
            // A dead share refuses an SMB connection near-instantly, whereas
            // reading a missing file could block for a long time.
            if (Uri.TryCreate(source, UriKind.Absolute, out var unc) && unc.IsUnc)
            {
                using var probe = new TcpClient();
                using var reachability =
                    CancellationTokenSource.CreateLinkedTokenSource(ct);
                reachability.CancelAfter(TimeSpan.FromMilliseconds(500));
                // A refused connection, or the 500 ms cancellation, throws here; FindOffer catches
                // that and logs the source as unavailable.
                await probe.ConnectAsync(unc.Host, 445, reachability.Token);
            }
            var file = Path.Combine(source, "latest.json");
            // The 32 KiB (32768 byte) limit is checked before reading; FileInfo.Length throws
            // FileNotFoundException when the manifest is absent.
            if (new FileInfo(file).Length > 32 * 1024)
                throw new InvalidDataException("Слишком большой манифест.");
            return await File.ReadAllBytesAsync(file, ct);
        }
        // Over HTTPS the body is streamed, so the size limit holds even when the server sends no
        // Content-Length.
        using var http = CreateHttpClient(source: source);
        using var stream = await http.GetStreamAsync(
            SourceUri(source, "latest.json"), ct);
        using var result = new MemoryStream();
        var buffer = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Checked before writing; e.g. 30000 bytes held plus a 4096-byte chunk gives 34096 >
            // 32768 and throws.
            if (result.Length + count > 32 * 1024)
                throw new InvalidDataException("Слишком большой манифест.");
            result.Write(buffer, 0, count);
        }
        return result.ToArray();
    }

    // The local source first, then the server's remote origin, without blanks
    // or duplicates.
    private static string[] Sources()
    {
        // Distinct compares ordinally, so two spellings of one path differing only in case both
        // remain; with both settings blank the array is empty.
        var settings = ServerSettings.Load();
        return new[] { settings.LocalUpdates, settings.RemoteUpdates }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray();
    }

    // Returns the serving source with the release, or null.
    internal static Task<(string Source, ReleaseInfo Release)?> CheckAvailable(
        CancellationToken ct) =>
        Task.Run(() => FindOffer(Sources(), Current, ct), ct);
    /// <summary>
    /// The given source is tried first; Distinct drops its second appearance if it is also
    /// configured.
    /// </summary>
    internal static Task<string?> DownloadAvailable(string source,
        CancellationToken ct, IProgress<long>? progress = null) =>
        Task.Run(() => StageFromSources(
            new[] { source }.Concat(Sources()).Distinct(), Cache, Current, ct,
            progress: progress), ct);

    // Installs a release already staged in the private cache after checking
    // its manifest and hash once more.
    internal static async Task InstallDownloaded(string stage, bool startHost,
        CancellationToken ct)
    {
        var executable = Path.GetFullPath(stage);
        // The separator suffix stops a sibling such as "Updates2" from passing as a path inside
        // the cache.
        if (!executable.StartsWith(Path.GetFullPath(Cache) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            throw new IOException("Обновление находится вне кэша.");
        // The manifest copy that Stage wrote beside the executable is re-verified against the
        // built-in key.
        var release = VerifyManifest(await File.ReadAllBytesAsync(
            Path.Combine(Path.GetDirectoryName(executable)!, "latest.json"), ct));
        // The same or an older version is refused, e.g. a staged 1.4.0 while 1.4.0 is running.
        if (Version.Parse(release.Version) <= Current)
            throw new IOException("Эта версия уже установлена.");
        await VerifyFile(executable, release, ct);
        ct.ThrowIfCancellationRequested();
        // Auto-start is never requested here, and keep-access-off is set exactly when the host is
        // not started.
        LaunchInstaller(executable, false, startHost, !startHost);
    }

    // Hands off to the staged binary, whose Apply installs it over the
    // running executable once this process has exited.
    private static void LaunchInstaller(string stage, bool autoStart,
        bool startHost, bool keepAccessOff)
    {
        // The process id and start time passed on let Apply tell this process apart from a later
        // one that reuses the same id.
        using var current = Process.GetCurrentProcess();
        var start = new ProcessStartInfo(stage) { UseShellExecute = false, CreateNoWindow = true };
        // Apply reads these by position: args[1] is the target path, args[2] the id, args[3] the
        // start-time ticks.
        start.ArgumentList.Add("--apply-update");
        start.ArgumentList.Add(Environment.ProcessPath!);
        start.ArgumentList.Add(current.Id.ToString());
        start.ArgumentList.Add(current.StartTime.ToUniversalTime().Ticks.ToString());
        if (autoStart) start.ArgumentList.Add("--autostart");
        if (startHost) start.ArgumentList.Add("--start-host");
        if (keepAccessOff) start.ArgumentList.Add("--keep-access-off");
        // The handle is disposed at once; the installer runs on independently and waits for this
        // process to exit.
        using var process = Process.Start(start)
            ?? throw new IOException("Не удалось запустить установку обновления.");
    }

    // The first source holding a verified release offer, with its validated
    // manifest, or null when every source is unreachable, stale, or invalid.
    // Each attempt carries its own budget, so a stalled source can neither hang
    // startup nor strand the failover behind itself; `ct` is the caller's
    // overall ceiling.
    internal static async Task<(string Source, ReleaseInfo Release)?> FindOffer(
        IEnumerable<string> sources, Version current, CancellationToken ct,
        string? publicKey = null)
    {
        // Sources are tried in order, and the first one whose verified manifest is newer than
        // current wins.
        foreach (var source in sources)
        {
            // The per-source budget is 8 s for https and 2 s otherwise, each also ended by the
            // caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Local is cheap and near-instant, so any delay is already pathological.
            timeout.CancelAfter(IsRemote(source)
                ? TimeSpan.FromSeconds(8) : TimeSpan.FromSeconds(2));
            try
            {
                // Task.Run with WaitAsync lets the timeout end the wait even if a synchronous file
                // call inside ReadManifest blocks.
                var manifest = await Task.Run(
                    () => ReadManifest(source, timeout.Token))
                    .WaitAsync(timeout.Token);
                // A valid manifest that is not newer moves on to the next source without logging.
                var found = VerifyManifest(manifest, publicKey);
                if (Version.Parse(found.Version) > current)
                    return (source, found);
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                // Network shares and HTTPS both fail through ordinary I/O
                // exceptions. The caller retains its overall budget.
                Log("Источник обновлений недоступен: " + exception.Message);
            }
            // Stops between sources once the caller cancels; a per-source timeout alone is logged
            // by the filter above and the loop continues.
            ct.ThrowIfCancellationRequested();
        }
        // Reached when no source offered anything newer, including when the list is empty.
        return null;
    }

    /// <summary>
    /// Accepts a JSON envelope whose base64 payload is signed with RSA PKCS#1 v1.5 over SHA-256;
    /// publicKey, when given, replaces the built-in SubjectPublicKeyInfo.
    /// </summary>
    internal static ReleaseInfo VerifyManifest(byte[] data,
        string? publicKey = null)
    {
        // Repeated here because InstallDownloaded and Apply read manifest bytes without going
        // through ReadManifest.
        if (data.Length > 32 * 1024)
            throw new InvalidDataException("Слишком большой манифест.");
        var envelope = JsonSerializer.Deserialize<ReleaseEnvelope>(data)
            ?? throw new InvalidDataException();
        // The signature covers these decoded payload bytes exactly, so the payload is parsed as
        // JSON only after verification.
        var manifest = Convert.FromBase64String(envelope.Payload);
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ??
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAw3f6FUdGxkzVSncMocpMauBcaoSGkUb3hAsj2tg8dypnvOsJTbgEYJoc1aJZNftxXNi8bC46gbRRQjFiLY022V3BaPBiwtYReHEsH6PimnrGFBN6dDi/LwPZLDuYcO/MkzuKQvCZFu715I3wN5pXjHCv860T36enilLYpOP8ry3/mFGUlSI5PLVPYgyWahADk0UWRLKq1QGp2OaaBBCJEwUxOcsW3/Z0GWp4GjkCPKo2whSgvTQvYPcpX8gBv6Hy/8B8xslWXaEVoPmDor7XEOV0FMPYb+bMtuiNZ5Ey3s/zOSvMC7dB3H8WnlKHd2XVNyiy2nlObubJdxOrBTwCndUk4WTvKjqaUWxNeinnTYwQ38jycpaCGkgRMwWaPemB9GXqjNukeDg6d0+vQFVtiOVKYRH3lgblavLxfOXo91jGLVdc9zuvme1VrQdTzKHO247AGjKHh6U7P6lVOpMXxUeb6v5tFHQoxHrk1APMlArwu8Eqgk6EdBsbBnoC7VbBAgMBAAE="),
            out _);
        if (!rsa.VerifyData(manifest, Convert.FromBase64String(envelope.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Подпись обновления недействительна.");
        var release = JsonSerializer.Deserialize<ReleaseInfo>(manifest)
            ?? throw new InvalidDataException();
        if (!Version.TryParse(release.Version, out var version) || version.Major < 0 ||
            version.Build < 0 ||
            (release.FileName != "SymeRex-" + version.ToString(3) + ".exe" &&
             release.FileName != "CyreRex-" + version.ToString(3) + ".exe") ||
            release.Size < 1024 || release.Size > 300_000_000 ||
            release.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException("Некорректное описание обновления.");
        return release;
    }

    internal static async Task VerifyFile(string path, ReleaseInfo release,
        CancellationToken ct)
    {
        using var file = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
        // The cheap size check runs before hashing, so a file of the wrong length is never hashed.
        if (file.Length != release.Size)
            throw new InvalidDataException("Размер обновления не совпадает.");
        var computed = Convert.ToHexString(
            await SHA256.HashDataAsync(file, ct));
        // Convert.ToHexString returns uppercase, so the comparison ignores case to accept a
        // lowercase manifest hash.
        if (!computed.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Контрольная сумма обновления не совпадает.");
    }

    // Stages one advertised source, or returns null when it carries no
    // release newer than `current` — leaving any other source to supersede it.
    internal static async Task<string?> Stage(string source, string cache,
        Version current, CancellationToken ct, string? publicKey = null,
        IProgress<long>? progress = null)
    {
        // Reads and verifies the manifest before creating anything, so an outdated or invalid
        // source leaves no folder behind.
        var manifest = await ReadManifest(source, ct);
        var release = VerifyManifest(manifest, publicKey);
        if (Version.Parse(release.Version) <= current)
            return null;
        ct.ThrowIfCancellationRequested();
        // A new random folder per attempt lets FileMode.CreateNew below succeed even after an
        // earlier attempt left files.
        var directory = Path.Combine(cache, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var complete = false;
        try
        {
            // The staged file has a fixed name whatever release.FileName says; only the source
            // side uses the manifest's name.
            var path = Path.Combine(directory, "CyreRex.exe");
            // No client is created for a local source, and input then comes from a file in the
            // source directory.
            using var http = IsRemote(source) ? CreateHttpClient(source: source) : null;
            using var input = http is not null
                ? await http.GetStreamAsync(SourceUri(source, release.FileName), ct)
                : new FileStream(Path.Combine(source, release.FileName),
                    FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
                    useAsync: true);
            using var output = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
            // A truncated share file must fail before its SHA-256 is considered,
            // instead of merely truncating the temporary staging file.
            if (!input.CanSeek || input.Length == release.Size)
            {
                var buffer = new byte[128 * 1024];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) != 0)
                {
                    total += read;
                    // A stream that grows beyond the advertised size is stopped at once instead of
                    // filling the disk.
                    if (total > release.Size)
                        throw new InvalidDataException("Размер обновления изменился.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Reports cumulative bytes, which DownloadWithProgress shows as megabytes.
                    progress?.Report(total);
                }
            }
            else
                throw new InvalidDataException("Обновление опубликовано не полностью.");
            // Closes the output so its data is flushed before VerifyFile reopens the same path for
            // reading.
            await output.DisposeAsync();
            await VerifyFile(path, release, ct);
            // Saving the manifest beside the executable lets InstallDownloaded and Apply re-verify
            // it later from the cache.
            await File.WriteAllBytesAsync(Path.Combine(directory, "latest.json"),
                manifest, ct);
            complete = true;
            return path;
        }
        finally
        {
            // Any exit before success, including cancellation or a hash mismatch, removes the
            // folder; only IOException from that removal is ignored.
            if (!complete)
            {
                try { Directory.Delete(directory, true); }
                catch (IOException) { }
            }
        }
    }

    // Stages the release from the first source advertising a newer one.
    internal static async Task<string?> StageFromSources(IEnumerable<string> sources,
        string cache, Version current, CancellationToken ct, string? publicKey = null,
        IProgress<long>? progress = null)
    {
        // Sources are tried in order; a source with nothing newer yields null and the next one is
        // tried.
        foreach (var candidate in sources)
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each attempt gets 2 minutes for https or 30 seconds for a local source, inside the
            // caller's token.
            attempt.CancelAfter(IsRemote(candidate)
                ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(30));
            try
            {
                var staged = await Task.Run(
                    () => Stage(candidate, cache, current, attempt.Token, publicKey,
                        progress)).WaitAsync(attempt.Token);
                // A result that arrives after the caller has cancelled is not returned.
                ct.ThrowIfCancellationRequested();
                if (staged is not null)
                    return staged;
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                // Failures of one source are logged and the loop moves on while the caller's token
                // stays live.
                Log("Загрузка из источника: " + exception.Message);
            }
            ct.ThrowIfCancellationRequested();
        }
        return null;
    }

    // Checks the update sources before the window appears. Returns true when
    // the original process must exit because an update process now owns the
    // executable.
    public static bool TryHandoff(bool autoStart, bool startHost = false,
        bool keepAccessOff = false)
    {
        // 18 seconds bounds the offer search; the download that follows uses its own 3-minute
        // limit.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(18));
        try
        {
            // A process running from a UNC path does not hand off and starts the current version.
            if (new Uri(Environment.ProcessPath!).IsUnc)
                return false; // Running from the share itself.
            // Blocks synchronously because this runs before any window exists.
            var found = Task.Run(() => FindOffer(Sources(), Current, deadline.Token))
                .WaitAsync(deadline.Token).GetAwaiter().GetResult();
            if (found is null)
                return false;
            var sourceStage = DownloadWithProgress(found.Value.Release,
                found.Value.Source);
            if (sourceStage is null)
                return false;
            // After a successful launch the caller must exit; Apply waits up to 15 seconds for
            // that.
            LaunchInstaller(sourceStage, autoStart, startHost, keepAccessOff);
            return true;
        }
        catch (Exception exception)
        {
            // Any failure, including the deadline, is logged and returns false, so the current
            // version starts.
            Log("Проверка обновлений: " + exception.Message);
            return false;
        }
        finally
        {
            // Cancelling signals any search task still running after an early return.
            deadline.Cancel();
        }
    }

    // Downloads the offered release, starting with its own source, behind a
    // small progress window that lets the user skip the update.
    private static string? DownloadWithProgress(ReleaseInfo offered, string source)
    {
        // One 3-minute limit covers all sources tried from this window, and closing the window
        // also cancels it.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        using var window = new Form
        {
            Text = "Обновление CyreRex", Width = 480, Height = 175,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var label = new Label { Dock = DockStyle.Fill, Padding = new Padding(18),
            Text = "Загрузка версии " + offered.Version + "…" };
        var button = new Button { Dock = DockStyle.Bottom, Height = 40,
            Text = "Пропустить и запустить текущую версию" };
        window.Controls.Add(label);
        window.Controls.Add(button);
        string? result = null;
        var finished = false;
        // Closing the window before the download finishes cancels it.
        button.Click += (_, _) => window.Close();
        // finished is set before the automatic close, so a completed download is not cancelled by
        // its own window closing.
        window.FormClosing += (_, _) => { if (!finished) cancellation.Cancel(); };
        // Work starts on Shown so the dialog is visible first; Progress created here posts its
        // updates back to the UI thread.
        window.Shown += async (_, _) =>
        {
            var progress = new Progress<long>(bytes =>
            {
                if (!window.IsDisposed) label.Text =
                    $"Загрузка версии {offered.Version}: " +
                    $"{bytes / 1048576.0:F1} / {offered.Size / 1048576.0:F1} МБ";
            });
            try
            {
                // Keeps the offering source and the sources configured after it; if it is no
                // longer configured, the list is empty and nothing is downloaded.
                var candidates = Sources().SkipWhile(s => s != source).ToArray();
                result = await StageFromSources(candidates, Cache, Current,
                    cancellation.Token, progress: progress);
            }
            catch (Exception exception)
            {
                Log("Загрузка обновления: " + exception.Message);
            }
            finally
            {
                finished = true;
                if (!window.IsDisposed) window.Close();
            }
        };
        // Blocks until the window closes, by the button, the user, or the finally block above.
        window.ShowDialog();
        return result;
    }

    // The update process itself: install the verified release into the target
    // path and start it.
    public static int Apply(string[] args)
    {
        string? path = null;
        string? replacement = null;
        string? backup = null;
        var replaced = false;
        var targetStarted = false;
        try
        {
            // args[0] is the --apply-update flag; the others follow the order LaunchInstaller
            // uses.
            if (args.Length < 4 || !int.TryParse(args[2], out var pid) ||
                !long.TryParse(args[3], out var startedTicks))
                throw new ArgumentException("Некорректные параметры обновления.");
            // The running installer must itself sit inside the update cache.
            var source = Path.GetFullPath(Environment.ProcessPath!);
            if (!source.StartsWith(Path.GetFullPath(Cache) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("Установщик запущен вне кэша обновлений.");
            var verified = VerifyManifest(File.ReadAllBytes(Path.Combine(
                Path.GetDirectoryName(source)!, "latest.json")));
            // The installer's own version must equal the verified manifest's, and its file must
            // match the manifest's size and hash.
            if (Version.Parse(verified.Version) != Current)
                throw new IOException("Версия установщика не совпадает с манифестом.");
            VerifyFile(source, verified, CancellationToken.None).GetAwaiter().GetResult();
            path = Path.GetFullPath(args[1]);
            // The target must be a fully qualified, non-UNC .exe other than the installer, whose
            // version resource names one of the program's two product names; GetVersionInfo throws
            // if the file is missing.
            if (!Path.IsPathFullyQualified(args[1]) ||
                new Uri(path).IsUnc ||
                !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                path.Equals(source, StringComparison.OrdinalIgnoreCase) ||
                FileVersionInfo.GetVersionInfo(path).ProductName is not ("SymeRex" or "CyreRex"))
                throw new IOException("Недопустимый путь установки CyreRex.");
            // From here on any failure restarts the target; earlier failures start nothing, since
            // the path was not yet accepted.
            targetStarted = true;
            Process? parent = null;
            // A process that has already exited makes GetProcessById throw, and installation goes
            // ahead without waiting.
            try { parent = Process.GetProcessById(pid); }
            catch (ArgumentException) { }
            using (parent)
                if (parent is not null)
                {
                    // Start time and main module must both match, so a different process that
                    // reused the id is rejected.
                    if (parent.StartTime.ToUniversalTime().Ticks != startedTicks ||
                        !string.Equals(parent.MainModule?.FileName, path,
                            StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Процесс обновления изменился.");
                    if (!parent.WaitForExit(15_000))
                        throw new IOException("Предыдущая версия ещё работает.");
                }
            // The copy is made beside the target so File.Replace works on a single volume.
            replacement = path + ".update-" + Guid.NewGuid().ToString("N");
            backup = path + ".previous";
            File.Copy(source, replacement, overwrite: false);
            // Puts the new file in place and keeps the old executable as ".previous" for rollback
            // and for CleanupPrevious.
            File.Replace(replacement, path, backup, true);
            replaced = true;
            // --verify-install is never added by LaunchInstaller; it is passed on only when
            // present in the arguments.
            StartTarget(path, args.Contains("--autostart"),
                args.Contains("--verify-install"),
                args.Contains("--start-host"),
                args.Contains("--keep-access-off"));
            Log("Установлена версия " + verified.Version);
            return 0;
        }
        catch (Exception exception)
        {
            Log("Установка обновления: " + exception.Message);
            try
            {
                // The backup is copied back only if the swap itself had succeeded.
                if (replaced && path is not null && backup is not null)
                    File.Copy(backup, path, true);
                if (targetStarted && path is not null && File.Exists(path))
                    // Restart whichever version is now in place.
                    StartTarget(path,
                        args.Contains("--autostart"),
                        args.Contains("--verify-install"),
                        args.Contains("--start-host"),
                        args.Contains("--keep-access-off"));
            }
            catch (Exception restoreError) { Log("Возврат к предыдущей версии: " + restoreError.Message); }
            return 1;
        }
        finally
        {
            // After a successful File.Replace the temporary copy is already gone, and deleting a
            // missing file does not throw.
            if (replacement is not null)
                try { File.Delete(replacement); } catch (IOException) { }
        }
    }

    private static void StartTarget(string target, bool autoStart,
        bool verifyInstall = false, bool startHost = false, bool keepAccessOff = false)
    {
        // Runs the target from its own folder; --skip-update-once is always the first argument.
        var start = new ProcessStartInfo(target) { UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(target)! };
        start.ArgumentList.Add("--skip-update-once");
        if (verifyInstall) start.ArgumentList.Add("--self-test");
        if (autoStart) start.ArgumentList.Add("--autostart");
        if (startHost) start.ArgumentList.Add("--start-host");
        if (keepAccessOff) start.ArgumentList.Add("--keep-access-off");
        using var process = Process.Start(start)
            ?? throw new IOException("Не удалось запустить CyreRex.");
    }

    private static void Log(string message) => AppLog.Write("update", message);

    // Removes the pre-update backup, retrying a few times while it is in use.
    internal static async Task CleanupPrevious(string executable)
    {
        // Up to five tries one second apart, about 4 seconds of waiting before the fifth failure
        // is logged.
        var backup = Path.GetFullPath(executable) + ".previous";
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (!File.Exists(backup))
                    break;
                // A backup that is a reparse point is left in place.
                if ((File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0)
                    break; // Never follow a swapped backup anywhere.
                var info = FileVersionInfo.GetVersionInfo(backup);
                // Only the program's own earlier executable.
                if (info.ProductName is not ("SymeRex" or "CyreRex"))
                    break;
                // A backup whose file version cannot be parsed or is newer than the running
                // assembly is kept.
                if (!Version.TryParse(info.FileVersion, out var backupVersion) ||
                    backupVersion > Assembly.GetExecutingAssembly().GetName().Version)
                    break;
                File.Delete(backup);
                AppLog.Write("update.backup.removed", "");
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the fifth failure is logged, as an error; earlier ones wait and retry.
                if (attempt == 4)
                {
                    AppLog.Error("update.backup.cleanup.failed", ex, "");
                    break;
                }
                await Task.Delay(1000); // In use or access-denied: retry later.
            }
        }
    }
}
