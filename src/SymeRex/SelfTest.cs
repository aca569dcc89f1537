/*
 * Runs an end-to-end self-test of the app and writes each passed check, or the first failure, to
 * self-test.log beside the executable. Run blocks on the async Tests method and turns its outcome
 * into an exit code: 0 when every check passed, 1 when any exception escaped. Tests runs in order:
 * host-name filtering, pairing codes, the helper suites, mouse-state repair, wire framing and
 * pointer mapping, then a live loopback host with pinned TLS. TestFiles covers transfer-path
 * validation and real socket transfers. Every check appends to one shared static list, so the log
 * keeps all passes up to the point of failure.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;

namespace SymeRex;

internal static class SelfTest
{
    /// <summary>
    /// Collects PASS lines in the order checks succeed. Run writes the list out; nothing here
    /// clears it.
    /// </summary>
    private static readonly List<string> results = new();

    /// <summary>
    /// The failing check's name becomes the exception message, so the first failure stops the whole
    /// run and skips every later check.
    /// </summary>
    private static void Check(bool ok, string name)
    {
        if (!ok) throw new Exception(name);
        results.Add("PASS " + name);
    }

    /// <summary>
    /// The FAIL line uses the exception's full ToString, so the log holds its type, message and
    /// stack trace.
    /// </summary>
    public static int Run()
    {
        var rc = 0;
        try
        {
            Tests().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            results.Add("FAIL " + ex);
            rc = 1;
        }
        // Overwrites any earlier log, and runs on both outcomes, so a failed run still records the
        // passes that came before it.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test.log"), results);
        return rc;
    }

    private static async Task Tests()
    {
        // Accepted forms: a bare machine name, a dotted local name, a multi-label DNS name, an
        // underscore name and a private IPv4 literal.
        foreach (var name in new[]
        {
            "OFFICE-PC", "server.office.local", "my-pc.tail123.ts.net", "PC_01", "192.168.3.70"
        })
            Check(Network.ValidHost(name), "Valid network host: " + name);

        // Rejected forms: a URL scheme, a UNC share, a port suffix, an empty label, a leading
        // hyphen, a public address, an empty string and an embedded space.
        foreach (var name in new[]
        {
            "https://pc", @"\\pc\share", "pc:45831", "pc..local", "-pc", "8.8.8.8", "", "pc name"
        })
            Check(!Network.ValidHost(name), "Invalid or public host rejected: " + name);
        // SequenceEqual means only the private IPv4 may remain, and in that order; the public
        // address and IPv6 loopback must both be dropped.
        Check(Network.ConnectableAddresses(new[]
        {
            IPAddress.Parse("8.8.8.8"), IPAddress.Parse("192.168.3.70"), IPAddress.IPv6Loopback
        }).SequenceEqual([IPAddress.Parse("192.168.3.70")]), "DNS results filtered before connecting");

        var hostInvite = new Invite("Office", "OFFICE-PC", 45831,
            new string('A', 64), new string('B', 64));
        // The == works as value equality because Invite is a record (it is used with "with"
        // below), so every field must survive Encode then Decode.
        Check(Storage.Decode(Storage.Encode(hostInvite)) == hostInvite,
            "Hostname invite preserves name, TLS identity and access token");
        // Resolves through the system resolver and only needs at least one loopback address back,
        // since localhost can return IPv4 and IPv6 entries.
        Check((await Network.Resolve("localhost", CancellationToken.None)).Any(IPAddress.IsLoopback),
            "System resolver supports hostnames");
        await DnsRetryTests.Run();
        await ConnectionRaceTests.Run();
        // Check(true, ...) only records a PASS line. It is reached only if the suite just above
        // returned without throwing, and the same holds for the lines that follow.
        Check(true, "Connection routes: immediate LAN, fast relay fallback, authenticated winner, loser disposal and cancellation");
        Check(true, "DNS 11004 retries: ten retries, 1.5 second interval, early success, cancellation and unrelated errors");
        ConnectionArchiveTests.Run();
        Check(true, "Connection transfer: encrypted portable round trip, unique salt, bad password/tampering/size rejection, merge preserves existing credentials");
        QualityTests.Run();
        FrameDeltaTests.Run();
        Check(true, "Delta frames: small edits, exact reconstruction, invalid/truncated packets, monitor/quality/UAC reset");
        Check(true, "Picture quality: medium default, legacy requests, all presets encoded, persisted selection, invalid values");
        TrayTests.Run();
        Check(true, "Tray lifecycle: caption close preserves handle and host, cancelled exit resets intent, Windows shutdown passes, tray exit disposes once");
        await ViewerRecoveryTests.Run();
        Check(true, "Viewer reconnects in same window after host disconnect/restart, fresh authenticated session");
        await DesktopPauseTests.Run();
        Check(true, "UAC desktop pause: 16 seconds without disconnect, input heartbeat, legacy JPEG, capture-switch race and same-session resume");
        await BootTests.Run();
        Check(true, "Boot access: SYSTEM boundary, invalid sessions, machine DPAPI, legacy protocol, pinned TLS, file/clipboard denial and independent input");
        await ClipboardTests.Run();
        Check(true, "Optional log concurrency and disabled state; clipboard text/files, Unicode, size and format guards");
        ElevatedStartupTests.Run();
        Check(true, "Elevated startup: explicit runas, XML escaping, user binding, rights, local paths, missing task lookup and Windows schema validation without registering a task");
        StartupTests.Run();
        Check(true, "Startup defaults, persistence, quoted path, registration, removal and unrelated values");
        await UpdaterTests.Run();
        Check(true, "Signed updates: legacy/ArtDesc manifests, selective backup cleanup, staging, tampering, wrong key, unsafe path, downgrade, checksum and cancellation");
        var mouseWrites = new List<uint[]>();
        // MouseTestSink captures each batch that would be injected, so the checks compare exact
        // values and their order.
        var mouse = new InputController { MouseTestSink = batch => mouseWrites.Add(batch) };
        // Leaves the controller believing button 1 is held, then clears the sink so that only the
        // next call's writes are counted.
        mouse.Apply(new InputEvent("button", 0.5, 0.5, 1, true), -1);
        mouseWrites.Clear();
        // The pointer event reports no pressed button while a press is remembered, so two batches
        // are expected: the release value alone first, then the move.
        mouse.Apply(new InputEvent("pointer", 0.5, 0.5, 0, false), -1);
        Check(mouseWrites.Count == 2 && mouseWrites[0].SequenceEqual([4U]),
            "Pointer state repairs a missing mouse-up before moving");
        mouse.Apply(new InputEvent("button", 0.5, 0.5, 1, true), -1);
        mouseWrites.Clear();
        // Here the pointer still reports button 1 pressed, so there is exactly one batch and no
        // release value, which keeps a drag going.
        mouse.Apply(new InputEvent("pointer", 0.6, 0.6, 1, false), -1);
        Check(mouseWrites.Count == 1 && !mouseWrites[0].Contains(4U),
            "Held button snapshot preserves intentional dragging");
        mouseWrites.Clear();
        // A second press while one is already remembered must release it first, then send position
        // and press together in one batch.
        mouse.Apply(new InputEvent("button", 0.5, 0.5, 1, true), -1);
        Check(mouseWrites[0].SequenceEqual([4U]) && mouseWrites[1].SequenceEqual([0xC001U, 2U]),
            "New click recovers stale button and injects position plus down atomically");
        mouseWrites.Clear();
        // releaseButtons must send exactly one batch holding only the single release value for the
        // held button.
        mouse.Apply(new InputEvent("releaseButtons", 0, 0, 0, false), -1);
        Check(mouseWrites.Single().SequenceEqual([4U]), "Lost capture releases held mouse button");
        mouseWrites.Clear();
        mouse.Apply(new InputEvent("resetMouse", 0, 0, 0, false), -1);
        Check(mouseWrites.Single().SequenceEqual([4U, 0x10U, 0x40U]),
            "Explicit reset releases all three mouse buttons");

        var secret = System.Text.Encoding.UTF8.GetBytes("SymeRex private settings");
        // The inner call with true and the outer call with false are expected to undo each other
        // and give back the original bytes.
        Check(Storage.Protect(Storage.Protect(secret, true, false), false, false).SequenceEqual(secret),
            "Windows DPAPI round trip");
        var invite = new Invite("ПК №2", "100.65.1.2", 45831,
            new string('A', 64), new string('B', 64));
        Check(Storage.Decode(Storage.Encode(invite)) == invite, "Pairing code round trip");
        var rejected = false;
        // The try covers Encode and Decode together, so a FormatException from either one counts
        // as rejection.
        try { Storage.Decode(Storage.Encode(invite with { Host = "8.8.8.8" })); }
        catch (FormatException) { rejected = true; }
        Check(rejected, "Public IP pairing rejected");
        Check(Network.Allowed(IPAddress.Parse("100.127.255.254"))
            && !Network.Allowed(IPAddress.Parse("100.128.0.1"))
            && !Network.Allowed(IPAddress.Parse("172.32.0.1")), "Network boundary checks");

        using (var wire = new MemoryStream())
        {
            await Wire.Send(wire, new Request(-1, [new InputEvent("move", .5, .25, 0, false)]),
                CancellationToken.None);
            // The stream has to be rewound after Send, otherwise Receive would start reading at
            // the end of the written frame.
            wire.Position = 0;
            var request = await Wire.Receive<Request>(wire, 4096, CancellationToken.None);
            Check(request.Monitor == -1 && request.Events[0].X == .5, "Protocol round trip");
            using var oversized = new MemoryStream();
            var size = new byte[4];
            // A length prefix of int.MaxValue with no body. Read must throw InvalidDataException
            // by comparing the prefix with MaxFrameBytes, before it allocates or reads any body.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(size, int.MaxValue);
            oversized.Write(size);
            oversized.Position = 0;
            var tooLarge = false;
            try { await Wire.Read(oversized, Wire.MaxFrameBytes, CancellationToken.None); }
            catch (InvalidDataException) { tooLarge = true; }
            Check(tooLarge, "Oversized packet rejected before allocation");
        }

        // A 1920x1080 image fitted into 1000x1000 is 1000 wide and 562.5 high, leaving 218.75 px
        // bars above and below; the centre (500,500) maps to (0.5,0.5).
        var mapped = Viewer.MapPoint(new Size(1000, 1000), new Size(1920, 1080),
            new Point(500, 500), false);
        Check(mapped is { } point && Math.Abs(point.X - .5) < .001 && Math.Abs(point.Y - .5) < .001,
            "Letterbox pointer mapping");
        // y = 10 falls inside the top bar (below 218.75), so without the drag flag no point is
        // produced.
        var black = Viewer.MapPoint(new Size(1000, 1000), new Size(1920, 1080),
            new Point(500, 10), false);
        Check(black is null, "Black margins do not produce input");
        // With the drag flag set, (-20,10) lies outside the image on both axes and is clamped to
        // (0,0).
        var released = Viewer.MapPoint(new Size(1000, 1000), new Size(1920, 1080),
            new Point(-20, 10), true);
        Check(released == new PointF(0, 0), "Drag release outside image is clamped");
        await TestFiles();

        // A self-signed certificate valid from yesterday to tomorrow, so clock skew around the run
        // cannot make it expire.
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=SymeRex-Test", rsa, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddDays(1));
        // Re-imported from a PFX export so the host receives a certificate loaded together with
        // its private key.
        using var serverCert = X509CertificateLoader.LoadPkcs12(cert.Export(
            X509ContentType.Pfx), null, X509KeyStorageFlags.DefaultKeySet);
        // 32 random bytes give a 64-character hex access token for this run.
        var secretText = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var host = new Host(serverCert, () => secretText, _ => { }, false);
        var acceptedCount = 0;
        // Asynchronous continuations keep the event handler from running the waiting test code
        // inline on the host's thread.
        var accepted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.SessionAccepted += () =>
        {
            Interlocked.Increment(ref acceptedCount);
            accepted.TrySetResult();
        };
        // Port 0 lets the OS pick a free port; BoundPort is read afterwards for every connection.
        host.Start(IPAddress.Loopback, 0);
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var input = new TcpClient();
        await input.ConnectAsync(IPAddress.Loopback, host.BoundPort, cancel.Token);
        // The callback accepts the server only by fingerprint match, which is what lets the
        // self-signed certificate pass; TargetHost takes no part in that decision.
        using var inputTls = new SslStream(input.GetStream(), false,
            (_, cert, _, _) => cert is not null
                && Storage.Fingerprint(cert) == Storage.Fingerprint(serverCert));
        await inputTls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "SymeRex"
        }, cancel.Token);
        // The access token is the first message on the primary channel; the Hello reply comes only
        // after it.
        await Wire.Send(inputTls, secretText, cancel.Token);
        var hello = await Wire.Receive<Hello>(inputTls, 16384, cancel.Token);
        // Waits for the event, bounded by the 20-second token, before counting, so the count is
        // not read while the event is still pending.
        await accepted.Task.WaitAsync(cancel.Token);
        Check(acceptedCount == 1, "Authenticated primary connection triggers client notification");
        Check(hello.Error is null && hello.Screens.Length > 0,
            "Pinned TLS and authentication handshake");
        Check(hello.Version == Protocol.Version && hello.Session.Length == 64,
            "Version 4 clipboard and mouse-state protocol and session binding advertised");
        var connection = new Invite("localhost", "localhost", host.BoundPort,
            Storage.Fingerprint(serverCert), secretText);
        // The rename uses a non-ASCII name, and the JSON round trip must keep everything except
        // Name identical to the original.
        var renamed = connection.Edit("Бухгалтерия — рабочий стол № 1");
        var restoredContact = JsonSerializer.Deserialize<Invite>(JsonSerializer.Serialize(renamed));
        Check(restoredContact!.Host == connection.Host
            && restoredContact.Secret == connection.Secret
            && restoredContact.Fingerprint == connection.Fingerprint
            && restoredContact.Port == connection.Port
            && restoredContact.Name != restoredContact.Host,
            "Renaming and persistence preserve address, port, access token and TLS identity");
        // Secondary channels are opened by purpose name and bound to the session value returned in
        // Hello.
        using var managed = await Connection.Open(restoredContact, "input",
            hello.Session, cancel.Token);
        await Wire.Send(managed.Stream, new Request(-1, [], PictureQuality.Medium, false, 0, false, false), cancel.Token);
        var info = await Wire.Receive<Reply>(managed.Stream, 4096, cancel.Token);
        Check(info.Error is null, "Renamed contact connects by hostname over TLS and input channel responds");
        // Requests go out on the input channel while the files channel is open, so the two
        // channels must not block each other.
        using (var files = await Connection.Open(restoredContact, "files",
            hello.Session, cancel.Token))
        {
            await Wire.Send(managed.Stream, new Request(-1, [], PictureQuality.Medium, false, 0, false, false), cancel.Token);
            var input2 = await Wire.Receive<Reply>(managed.Stream, 4096, cancel.Token);
            Check(input2.Error is null, "Input channel stays responsive while file channel is waiting");
        }
        var stale = false;
        try
        {
            // A session value other than hello.Session must make Open throw IOException.
            using var blocked = await Connection.Open(restoredContact, "files",
                new string('0', 64), cancel.Token);
        }
        catch (IOException) { stale = true; }
        Check(stale, "File channel with wrong session token rejected");

        await Wire.Send(inputTls, new Request(-1, [], PictureQuality.Medium, false, 0, false, false), cancel.Token);
        // On the primary channel the reply is a raw image frame, so it is read with Wire.Read and
        // decoded rather than deserialized.
        var bytes = await Wire.Read(inputTls, Wire.MaxFrameBytes, cancel.Token);
        using var capturedMemory = new MemoryStream(bytes);
        using var captured = Image.FromStream(capturedMemory);
        Check(captured.Width > 0 && captured.Width <= 2880 && captured.Height > 0,
            "Host captures all displays and transfers a decodable frame");
        Check(hello.FrameScaling, "Host advertises adaptive frame capability");

        // The fifth argument asks for a frame width of 960; the decoded image must be no wider
        // than that.
        await Wire.Send(inputTls, new Request(-1, [], PictureQuality.Medium, false, 960, false, false), cancel.Token);
        bytes = await Wire.Read(inputTls, Wire.MaxFrameBytes, cancel.Token);
        using var scaledMemory = new MemoryStream(bytes);
        using var scaled = Image.FromStream(scaledMemory);
        Check(scaled.Width > 0 && scaled.Width <= 960,
            "Negotiated frame width is applied by host over TLS");

        using var unauthenticated = new TcpClient();
        await unauthenticated.ConnectAsync(IPAddress.Loopback, host.BoundPort, cancel.Token);
        using var unauthenticatedTls = new SslStream(unauthenticated.GetStream(), false,
            (_, cert, _, _) => cert is not null
                && Storage.Fingerprint(cert) == Storage.Fingerprint(serverCert));
        await unauthenticatedTls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "SymeRex"
        }, cancel.Token);
        // The wrong token must end the connection before any Hello with screen data is sent, so
        // the read has to fail with IOException.
        await Wire.Send(unauthenticatedTls, new string('0', 64), cancel.Token);
        var denied = false;
        try { await Wire.Receive<Hello>(unauthenticatedTls, 16384, cancel.Token); }
        catch (IOException) { denied = true; }
        Check(denied, "Wrong access token rejected before screen metadata");

        using var second = new TcpClient();
        await second.ConnectAsync(IPAddress.Loopback, host.BoundPort, cancel.Token);
        using var secondTls = new SslStream(second.GetStream(), false,
            (_, cert, _, _) => cert is not null
                && Storage.Fingerprint(cert) == Storage.Fingerprint(serverCert));
        await secondTls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "SymeRex"
        }, cancel.Token);
        await Wire.Send(secondTls, secretText, cancel.Token);
        // The correct token while the first controller is still connected gets a Hello carrying an
        // error instead of a second session.
        var busy = await Wire.Receive<Hello>(secondTls, 16384, cancel.Token);
        Check(busy.Error is not null, "Concurrent controller rejected");
        Check(acceptedCount == 1,
            "Input/files, rejected authentication and busy sessions do not trigger extra notifications");

        // After Stop, both the primary TLS stream and the managed input channel must fail on their
        // next read.
        host.Stop();
        var closed = false;
        try { await Wire.Read(inputTls, Wire.MaxFrameBytes, cancel.Token); }
        catch (IOException) { closed = true; }
        Check(closed, "Stop access closes active TLS session");
        closed = false;
        try { await Wire.Read(managed.Stream, 4096, cancel.Token); }
        catch (IOException) { closed = true; }
        Check(closed, "Stop access also closes input channel");
    }

    private static async Task TestFiles()
    {
        // Covers parent traversal, rooted and drive paths, a colon stream name, a reserved device
        // name, a backslash and a trailing dot-space.
        foreach (var unsafePath in new[] { "../escape", "/absolute", "C:/escape",
            "a/../../escape", "name:stream", "CON", @"a\b", "x. " })
        {
            var rejected = false;
            try { FileTransfer.Validate(new FileManifest([new FileEntry(unsafePath, 0, false)])); }
            catch (InvalidDataException) { rejected = true; }
            Check(rejected, "Unsafe transfer path rejected: " + unsafePath);
        }
        // Two entries that differ only in case must be rejected together, since they would collide
        // on a case-insensitive file system.
        var collision = false;
        try
        {
            FileTransfer.Validate(new FileManifest(
            [
                new FileEntry("A", 0, false),
                new FileEntry("a", 0, false)
            ]));
        }
        catch (InvalidDataException) { collision = true; }
        Check(collision, "Case-insensitive file collision rejected");
        var oversize = false;
        try
        {
            // One byte over MaxBytes must fail in validation, before any file data is read.
            FileTransfer.Validate(new FileManifest([new FileEntry("large", FileTransfer.MaxBytes + 1, false)]));
        }
        catch (InvalidDataException) { oversize = true; }
        Check(oversize, "Transfer quota enforced before receiving bytes");

        // A unique folder under the base directory; the outer finally deletes it recursively
        // whatever happens.
        var root = Path.Combine(AppContext.BaseDirectory, "file-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var source = Path.Combine(root, "Папка");
            Directory.CreateDirectory(Path.Combine(source, "empty"));
            var payload = RandomNumberGenerator.GetBytes(700_000);
            await File.WriteAllBytesAsync(Path.Combine(source, "данные.bin"), payload);
            // An empty subfolder and a zero-length file check that structure without data still
            // arrives.
            await File.WriteAllBytesAsync(Path.Combine(source, "zero.txt"), []);

            var fileServer = new TcpListener(IPAddress.Loopback, 0);
            fileServer.Start();
            try
            {
                using var fileCancel = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var sender = new TcpClient();
                await sender.ConnectAsync(IPAddress.Loopback,
                    ((IPEndPoint)fileServer.LocalEndpoint).Port, fileCancel.Token);
                using var receiver = await fileServer.AcceptTcpClientAsync(fileCancel.Token);
                var receiveRoot = Path.Combine(root, "received");
                // Receive starts before Send and is awaited afterwards so both ends run at once;
                // done one after the other, 700,000 bytes could fill the socket buffers and stall.
                var receive = FileTransfer.Receive(receiver.GetStream(), receiveRoot, fileCancel.Token);
                await FileTransfer.Send(sender.GetStream(), [source], fileCancel.Token);
                var roots = await receive;
                // One source folder gives one received root, and roots[0] is that folder's path on
                // the receiving side.
                Check(roots.Length == 1 && File.ReadAllBytes(Path.Combine(roots[0],
                    "данные.bin")).SequenceEqual(payload),
                    "Multi-chunk binary file and Cyrillic folder round trip");
                Check(Directory.Exists(Path.Combine(roots[0], "empty"))
                    && new FileInfo(Path.Combine(roots[0], "zero.txt")).Length == 0,
                    "Empty directories and empty files preserved");
            }
            finally { fileServer.Stop(); }

            var interruptedServer = new TcpListener(IPAddress.Loopback, 0);
            interruptedServer.Start();
            try
            {
                using var interruptedCancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var interruptedSender = new TcpClient();
                await interruptedSender.ConnectAsync(IPAddress.Loopback,
                    ((IPEndPoint)interruptedServer.LocalEndpoint).Port, interruptedCancel.Token);
                using var interruptedReceiver = await interruptedServer.AcceptTcpClientAsync(interruptedCancel.Token);
                var interruptedRoot = Path.Combine(root, "interrupted");
                var interruptedTask = FileTransfer.Receive(interruptedReceiver.GetStream(), interruptedRoot,
                    interruptedCancel.Token);
                // The sender is driven by hand: a manifest declaring 10 bytes, the receiver's
                // Reply, then only 3 bytes before the socket is closed.
                await Wire.Send(interruptedSender.GetStream(), new FileManifest(
                    [new FileEntry("partial.bin", 10, false)]), interruptedCancel.Token);
                await Wire.Receive<Reply>(interruptedSender.GetStream(), 4096, interruptedCancel.Token);
                await Wire.Write(interruptedSender.GetStream(), [1, 2, 3], interruptedCancel.Token);
                interruptedSender.Dispose();
                var interrupted = false;
                try { await interruptedTask; }
                catch (IOException) { interrupted = true; }
                // The receiver must throw IOException and leave its target folder present but
                // empty, since enumerating a missing folder would throw instead.
                Check(interrupted && !Directory.EnumerateFileSystemEntries(interruptedRoot).Any(),
                    "Interrupted transfers remove partial files");
            }
            finally { interruptedServer.Stop(); }
        }
        finally { Directory.Delete(root, true); }
    }
}
