/*
 * Runs an end-to-end self-test of remote connections and writes PASS and FAIL lines to
 * relay-test.log beside the executable. There are two modes. The update mode checks the update
 * source fallback and the HTTPS pin, and starts no host. The default mode starts a local Host with
 * a throwaway certificate, then drives screen, input and files channels against it. Test adds a
 * PASS line after each stage and throws at the first failed check, so the log shows how far the
 * run got. Benchmark mode turns on timing logs, sends a larger frame and runs a shorter loop.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SymeRex;

static class RelayTests
{
    /// <summary>
    /// Returns 0 when Test completes and 1 when it throws. The log is written in both cases, so any
    /// PASS lines already collected stay in front of the FAIL line.
    /// </summary>
    internal static int Run(bool updates = false, bool benchmark = false)
    {
        var lines = new List<string>();

        if (benchmark)
        {
            // Points AppLog at connection-timing.log and enables it before any connection opens,
            // so the timings from the whole run are captured.
            AppLog.UseTestPath(Path.Combine(
                AppContext.BaseDirectory, "connection-timing.log"));
            AppLog.SetEnabled(true);
        }

        try
        {
            Test(lines, updates, benchmark).GetAwaiter().GetResult();

            File.WriteAllLines(Path.Combine(
                AppContext.BaseDirectory,
                "relay-test.log"), lines);

            return 0;
        }
        catch (Exception exception)
        {
            lines.Add("FAIL " + exception);

            File.WriteAllLines(Path.Combine(
                AppContext.BaseDirectory,
                "relay-test.log"), lines);

            return 1;
        }
    }

    static async Task Test(
        List<string> lines, bool updates, bool benchmark)
    {
        var options = new ServerOptions();

        // One three-minute token bounds every await below. If it fires, the cancellation exception
        // reaches Run and becomes a FAIL line.
        using var src = new CancellationTokenSource(TimeSpan.FromMinutes(3));

        if (updates)
        {
            // Each run gets a unique directory name. The finally block deletes it whether staging
            // succeeded or threw.
            string root = Path.Combine(
                AppContext.BaseDirectory,
                "remote-test-" + Guid.NewGuid().ToString("N"));

            try
            {
                // The first source is a path inside a directory that has not been created, so the
                // offer is only accepted if it came from RemoteUpdates. Version 0.0.0 makes any
                // published version count as newer.
                var missing = await Updater.FindOffer(
                    new[]
                    {
                        Path.Combine(root, "unavailable"),
                        options.RemoteUpdates
                    },
                    new Version(0, 0, 0),
                    src.Token,
                    null);

                if (missing?.Source != options.RemoteUpdates)
                    throw new Exception("Remote fallback failed");

                string? file = await Updater.Stage(
                    options.RemoteUpdates,
                    root,
                    new Version(0, 0, 0),
                    src.Token,
                    null,
                    null);

                if (file == null)
                    throw new Exception("Remote stage failed");

                lines.Add(
                    "PASS Missing local source -> HTTPS fallback, " +
                    "signed manifest, downloaded EXE size and SHA256");

                string wrong = new string('0', 64);

                // This client carries a 64-character pin that the real server certificate is
                // expected not to match.
                using var client = Updater.CreateHttpClient(wrong, null);

                bool wrongPinDenied = false;

                // Only HttpRequestException counts as a rejection. A successful response, or any
                // other exception, fails the test.
                try
                {
                    await client.GetAsync(
                        options.RemoteUpdates + "latest.json",
                        src.Token);
                }
                catch (HttpRequestException)
                {
                    wrongPinDenied = true;
                }

                if (!wrongPinDenied)
                    throw new Exception("Wrong server certificate accepted");

                lines.Add("PASS Wrong HTTPS certificate pin rejected");
            }
            finally
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }

            return;
        }

        using var rsa = RSA.Create(2048);

        var request = new CertificateRequest(
            "CN=ArtDescRelayTest",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // The validity window runs from one day before now to one day after, so the certificate is
        // current during the test.
        using var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddDays(1));

        // Exports the certificate to PKCS#12 and loads it back with its private key. The host
        // serves this loaded copy, and the invite's fingerprint is computed from it.
        using var loadedCertificate =
            X509CertificateLoader.LoadPkcs12(
                certificate.Export(X509ContentType.Pfx),
                null,
                X509KeyStorageFlags.DefaultKeySet);

        // 32 random bytes become 64 hex characters. The host's callback returns this same value
        // and the invite carries it, so the two sides can match.
        string secret = Convert.ToHexString(
            RandomNumberGenerator.GetBytes(32));

        // CaptureFrame always returns this one array: 512 KiB of random bytes in benchmark mode,
        // otherwise 4 bytes. Every full frame read back must therefore equal it byte for byte.
        var frame = benchmark
            ? RandomNumberGenerator.GetBytes(512 * 1024)
            : new byte[] { 1, 2, 3, 4 };

        var frameTimes = new List<long>();

        var inputTimes = new List<long>();

        using var server = new Host(
            loadedCertificate,
            () => secret,
            _ => { },
            false)
        {
            RelayOptions = options,
            DesktopAvailable = () => true,
            CaptureFrame = (_, _) => frame
        };

        server.Start(IPAddress.Loopback, 0);

        // Binding port 0 gets a free port from the OS, which is then released. The invite targets
        // that port on localhost, where no listener is left after Stop.
        var freePort = new TcpListener(IPAddress.Loopback, 0);
        freePort.Start();
        int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
        freePort.Stop();

        var invite = new Invite(
            "Произвольное имя",
            "localhost",
            port,
            Storage.Fingerprint(loadedCertificate),
            secret);

        await Task.Delay(2500, src.Token);

        // The reported setup time covers opening the screen channel, reading Hello and opening the
        // input channel.
        var timer = Stopwatch.StartNew();

        using var screen = await Connection.Open(
            invite,
            "screen",
            "",
            src.Token,
            options,
            false);

        // Hello is capped at 16 KiB. Its 64-character session is what binds the input and files
        // channels to this screen connection.
        var hello = await Wire.Receive<Hello>(
            screen.Stream,
            16 * 1024,
            src.Token);

        if (hello.Error != null ||
            hello.Session.Length != 64)
            throw new Exception("Relay authentication failed");

        lines.Add(
            "PASS Direct unavailable -> Ubuntu relay -> pinned " +
            "end-to-end TLS and secret authentication");

        using var input = await Connection.Open(
            invite,
            "input",
            hello.Session,
            src.Token,
            options,
            false);

        lines.Add(
            $"PASS Screen and input setup: {timer.ElapsedMilliseconds} ms " +
            "(including TLS and authentication)");

        // The files channel is opened and disposed at once. This stage only checks that a third
        // channel can join the session.
        using (var files = await Connection.Open(
            invite,
            "files",
            hello.Session,
            src.Token,
            options,
            false))
        {
        }

        lines.Add("PASS Independent screen/input/file channels through relay");

        var benchmarkTimer = Stopwatch.StartNew();

        // Each pass sends a screen request (fourth argument true) that must return the full frame,
        // then an input request (fourth argument false) that must return an error-free Reply. The
        // two round trips are timed separately. Every pass ends with a one-second delay, so a 65 s
        // run gives at most about 65 samples.
        while (benchmarkTimer.Elapsed < TimeSpan.FromSeconds(
            benchmark ? 12 : 65))
        {
            var requestTimer = Stopwatch.StartNew();

            await Wire.Send(
                screen.Stream,
                new Request(
                    -1,
                    Array.Empty<InputEvent>(),
                    PictureQuality.Medium,
                    true,
                    0,
                    false,
                    false),
                src.Token);

            var response = await Wire.Read(
                screen.Stream,
                Wire.MaxFrameBytes,
                src.Token);

            if (!response.AsSpan().SequenceEqual(frame))
                throw new Exception("Frame mismatch");

            frameTimes.Add(requestTimer.ElapsedMilliseconds);

            requestTimer.Restart();

            await Wire.Send(
                input.Stream,
                new Request(
                    -1,
                    Array.Empty<InputEvent>(),
                    PictureQuality.Medium,
                    false,
                    0,
                    false,
                    false),
                src.Token);

            var reply = await Wire.Receive<Reply>(
                input.Stream,
                4096,
                src.Token);

            if (reply.Error != null)
                throw new Exception("Input heartbeat failed");

            inputTimes.Add(requestTimer.ElapsedMilliseconds);

            await Task.Delay(1000, src.Token);
        }

        // Both lists hold at least one sample, because the loop condition is true on its first
        // check. Average would throw on an empty list.
        lines.Add(
            $"PASS Synthetic frame {frame.Length} bytes: " +
            $"mean {frameTimes.Average():F0} ms; input mean " +
            $"{inputTimes.Average():F0} ms; samples {frameTimes.Count}");

        if (!hello.UnchangedFrames)
            throw new Exception("Missing unchanged-frame capability");

        // Unlike the loop's requests, this one sets the sixth argument to true, and the checks
        // below treat it as the optimized request.
        var first = new Request(
            -1,
            Array.Empty<InputEvent>(),
            PictureQuality.Medium,
            false,
            0,
            true,
            false);

        await Wire.Send(
            screen.Stream,
            first,
            src.Token);

        var firstFrame = await Wire.Read(
            screen.Stream,
            Wire.MaxFrameBytes,
            src.Token);

        if (!firstFrame.AsSpan().SequenceEqual(frame))
            throw new Exception(
                "First optimized frame must be complete");

        await Wire.Send(
            screen.Stream,
            first,
            src.Token);

        // Sending the identical request again must return the compact unchanged marker that
        // FrameReuse recognizes, not the frame.
        var repeated = await Wire.Read(
            screen.Stream,
            Wire.MaxFrameBytes,
            src.Token);

        if (!FrameReuse.IsUnchanged(repeated))
            throw new Exception(
                "Repeated frame must use compact response");

        // The with-copy changes only Monitor, from -1 to 0. This change must make the host send
        // the full frame again.
        await Wire.Send(
            screen.Stream,
            first with
            {
                Monitor = 0
            },
            src.Token);

        var changed = await Wire.Read(
            screen.Stream,
            Wire.MaxFrameBytes,
            src.Token);

        if (!changed.AsSpan().SequenceEqual(frame))
            throw new Exception(
                "Monitor change must restore full frame");

        lines.Add(
            "PASS Repeated frame reduced to 1 byte; monitor switch " +
            "restores full frame through relay");

        bool rejected = false;

        try
        {
            // Only the relay pin is overridden, so an AuthenticationException can only come from
            // the relay certificate check. If the call unexpectedly succeeds, using disposes the
            // connection and the check below fails.
            using var wrongPin = await Relay.Open(
                options with
                {
                    CertificatePin = new string('0', 64)
                },
                invite.Fingerprint,
                null,
                src.Token);
        }
        catch (AuthenticationException)
        {
            rejected = true;
        }

        if (!rejected)
            throw new Exception("Relay certificate mismatch accepted");

        lines.Add("PASS Relay server certificate pin mismatch rejected");

        bool denied = false;

        try
        {
            // Opens a channel with an all-zero session and otherwise valid invite details. Only
            // IOException counts as a denial.
            using var wrongSession = await Connection.Open(
                invite,
                "files",
                new string('0', 64),
                src.Token,
                options,
                false);
        }
        catch (IOException)
        {
            denied = true;
        }

        if (!denied)
            throw new Exception("Wrong session accepted");

        lines.Add("PASS Invalid session token denied through relay");

        server.Stop();
    }
}
