using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace SymeRex;

/// <summary>Isolated validation for the tray flow; all dialogs are closed automatically.</summary>
sealed class UiRegression : TrayForm
{
    /// <summary>
    /// Exit status of the run: it starts at 1 and is set to 0 only after both test loops finish, so
    /// any exception or early close leaves it at 1.
    /// </summary>
    public int Result { get; private set; } = 1;

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TitleInfo
    {
        public int Size;
        public NativeRect Title;
        /// <summary>
        /// ByValArray with SizeConst 6 makes both arrays inline fixed-length blocks, so callers
        /// must preallocate exactly six elements before marshaling, as both call sites do.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public uint[] States;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public NativeRect[] Rectangles;
    }

    /// <summary>
    /// SendMessageW bound with a ref TitleInfo signature, so the message's lParam points at the
    /// struct and the window fills it in place.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetTitleInfo(IntPtr window, int message, IntPtr wParam, ref TitleInfo info);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    public UiRegression(bool waitForClick = false)
    {
        Text = "CyreRex — тест сворачивания";
        Size = new Size(500, 180);
        Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Проверка ввода при свёрнутом окне сервера.\nОкна закроются автоматически."
        });
        // With waitForClick the run starts only from the button and the Shown hook below is
        // skipped by the early return; otherwise the test starts as soon as the form is first
        // shown.
        if (waitForClick)
        {
            var begin = new Button { Text = "Начать тест", Dock = DockStyle.Bottom, Height = 40 };
            Controls.Add(begin);
            begin.BringToFront();
            AcceptButton = begin;
            begin.Click += async (_, _) =>
            {
                // Disabling the button before awaiting keeps a second click from starting a
                // parallel run over the same streams.
                begin.Enabled = false;
                await Test();
            };
            return;
        }
        Shown += async (_, _) => await Test();
    }

    private async Task Test()
    {
        var lines = new List<string>();
        try
        {
        string? secret = null;
        Connection? input = null;
        CancellationTokenSource? ct = null;
        ScreenView? box = null;
        // Sends one button event and waits for its Reply, so each press or release is confirmed
        // before the next. Coordinates are normalized against the virtual screen: with area X =
        // -1920, Width = 3840 and target X = 0, targetX = 1920 / 3839 ≈ 0.5001, so the left edge
        // maps to 0 and the right edge to 1.
        async Task SendButton(Point target, bool down)
        {
            var area = SystemInformation.VirtualScreen;
            var targetX = (target.X - area.X) / (double)(area.Width - 1);
            var targetY = (target.Y - area.Y) / (double)(area.Height - 1);
            await Wire.Send(input!.Stream, new Request(-1, [new InputEvent("button", targetX, targetY, 1, down)]), ct!.Token);
            var answer = await Wire.Receive<Reply>(input.Stream, 4096, ct.Token);
            if (answer.Error != null) throw new IOException(answer.Error);
        }
        using var tray = new TrayController(this, null);
        using var rsa = RSA.Create(2048);
        // Self-signed certificate valid from one day before to one day after now, so clock skew
        // within a day still accepts it.
        using var generated = new CertificateRequest(
            "CN=CyreRex-UI-Test",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1).CreateSelfSigned(
                DateTimeOffset.UtcNow.AddDays(-1),
                DateTimeOffset.UtcNow.AddDays(1));
        // Reloads the certificate from its own PFX export; the host is given this reloaded copy,
        // not the generated one, and both are disposed at scope end.
        using var certificate = X509CertificateLoader.LoadPkcs12(
            generated.Export(X509ContentType.Pfx),
            null,
            X509KeyStorageFlags.DefaultKeySet);
        secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var host = new Host(certificate, () => secret!, _ => { }, false);
        // Port 0 lets the system pick a free loopback port, read back through host.BoundPort when
        // building the invite.
        host.Start(System.Net.IPAddress.Loopback, 0);
        // One 60-second token bounds every send, receive and delay below, so a stalled step ends
        // the run with a cancellation failure instead of hanging.
        ct = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
        // The invite pins the host by its certificate fingerprint and carries the same secret the
        // host returns from its provider.
        var peer = new Invite("Fixture", "127.0.0.1", host.BoundPort, Storage.Fingerprint(certificate), secret);
        // The screen connection must open first: its Hello supplies the session id that the input
        // connection is opened with.
        using var screen = await Connection.Open(peer, "screen", "", ct.Token);
        var hello = await Wire.Receive<Hello>(screen.Stream, 16 * 1024, ct.Token);
        input = await Connection.Open(peer, "input", hello.Session!, ct.Token);
        try
        {
        using var fixture = new Form
        {
            Text = "CyreRex — приём тестового ввода",
            Width = 450,
            Height = 180,
            KeyPreview = true,
            TopMost = true
        };
        box = new ScreenView { Dock = DockStyle.Top, Height = 50, BackColor = Color.LightCyan };
        fixture.Controls.Add(box);
        var button = new Button
        {
            Dock = DockStyle.Bottom,
            Height = 45,
            Text = "Проверка удалённого щелчка"
        };
        fixture.Controls.Add(button);
        fixture.Show();
        // Saved so later phases can prove that hiding to the tray and restoring reuse the same
        // native window.
        var originalHostHandle = Handle;
        int phase;
        // Phase 0 runs with the host normal, phase 1 first hides it to the tray through a remote
        // caption click, phase 2 first restores it; each phase then runs the same key, click and
        // screen checks.
        for (phase = 0; phase < 3; ++phase)
        {
            if (phase == 1)
            {
                TopMost = true;
                BringToFront();
                Activate();
                await Task.Delay(200, ct.Token);
                // The host must be foreground so the remote click lands on its own caption.
                if (GetForegroundWindow() != Handle) throw new IOException("Нет фокуса тестового сервера.");
                var info = new TitleInfo { Size = Marshal.SizeOf<TitleInfo>(), States = new uint[6], Rectangles = new NativeRect[6] };
                // The message at 0x033f fills info; the code reads Rectangles[2] as the minimize
                // button and treats an empty rectangle (Right <= Left) as missing.
                GetTitleInfo(Handle, 0x033f, IntPtr.Zero, ref info);
                var minimizeButton = info.Rectangles[2];
                if (minimizeButton.Right <= minimizeButton.Left)
                    throw new IOException("Нет кнопки сворачивания тестового сервера.");
                var all = SystemInformation.VirtualScreen;
                var x = ((minimizeButton.Left + minimizeButton.Right) / 2.0 - all.X) / (all.Width - 1);
                var y = ((minimizeButton.Top + minimizeButton.Bottom) / 2.0 - all.Y) / (all.Height - 1);
                await Task.Run(async () =>
                {
                    foreach (var down in new[] { true, false })
                    {
                        await Wire.Send(input!.Stream, new Request(-1, [new InputEvent("button", x, y, 1, down)]), ct.Token);
                        if ((await Wire.Receive<Reply>(input.Stream, 4096, ct.Token)).Error != null)
                            throw new IOException("Ошибка сворачивания сервера.");
                        await Task.Delay(80, ct.Token);
                    }
                }, ct.Token);
                await Task.Delay(300, ct.Token);
                // Hiding to the tray must leave the form invisible but not minimized, and with the
                // same handle.
                if (Visible || WindowState == FormWindowState.Minimized || Handle != originalHostHandle)
                    throw new IOException("Скрытие в трей изменило HWND или не скрыло окно.");
                lines.Add("PASS remote caption minimize hides host without recreating HWND");
                var point = button.PointToScreen(new Point(button.Width / 2, button.Height / 2));
                // Checks that the window under the button's center belongs to the fixture form, so
                // the remote click cannot hit some other window.
                if (GetAncestor(WindowFromPoint(point), 2) != fixture.Handle)
                    throw new IOException("Тестовая кнопка перекрыта.");
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the Click handler.
                var afterHide = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler afterHideHandler = (_, _) => afterHide.TrySetResult(true);
                button.Click += afterHideHandler;
                try
                {
                    x = (point.X - all.X) / (double)(all.Width - 1);
                    y = (point.Y - all.Y) / (double)(all.Height - 1);
                    // Press and release go in one request, so a single Reply covers both.
                    await Wire.Send(input.Stream, new Request(-1,
                    [
                        new InputEvent("button", x, y, 1, true),
                        new InputEvent("button", x, y, 1, false)
                    ]), ct.Token);
                    if ((await Wire.Receive<Reply>(input.Stream, 4096, ct.Token)).Error != null)
                        throw new IOException("Ошибка щелчка после трея.");
                    await afterHide.Task.WaitAsync(TimeSpan.FromSeconds(3), ct.Token);
                }
                finally { button.Click -= afterHideHandler; }
                lines.Add("PASS first click after tray hide reaches underlying window without forced activation");
                // 24 beats of 500 ms give the 12 seconds named in the log line; the screen channel
                // is polled on beats 0, 8 and 16, three frames in all.
                for (var beat = 0; beat < 24; ++beat)
                {
                    // An empty request acts as a heartbeat; reading its Reply keeps the
                    // request/reply stream in step.
                    await Wire.Send(input.Stream, new Request(-1, []), ct.Token);
                    if ((await Wire.Receive<Reply>(input.Stream, 4096, ct.Token)).Error != null)
                        throw new IOException("Ошибка канала ввода в трее.");
                    if (beat % 8 == 0)
                    {
                        await Wire.Send(screen.Stream, new Request(-1, []), ct.Token);
                        await Wire.Read(screen.Stream, Wire.MaxFrameBytes, ct.Token);
                    }
                    await Task.Delay(500, ct.Token);
                }
                lines.Add("PASS input heartbeat and screen survive 12 seconds hidden in tray");
            }
            else if (phase == 2)
            {
                TopMost = false;
                // Restore must bring the form back visible with its original handle; TopMost is
                // cleared first so the host no longer stays above the fixture.
                tray.Restore(this);
                if (!Visible || Handle != originalHostHandle)
                    throw new IOException("Окно не восстановилось из трея.");
            }

            // Up to 10 attempts of 150 ms, about 1.5 seconds, to get the fixture into the
            // foreground; the check after the loop fails if that did not work.
            for (var beat = 0; beat < 10 && GetForegroundWindow() != fixture.Handle; ++beat)
            {
                fixture.BringToFront();
                fixture.Activate();
                await Task.Delay(150, ct.Token);
            }
            // Focus goes to the ScreenView so the injected key events raise its KeyInput event.
            box.Focus();
            if (GetForegroundWindow() != fixture.Handle)
                throw new IOException("Тест остановлен: Windows не передала фокус тестовому окну.");
            var pressed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var released = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<InputEvent> handler = e =>
            {
                // Press and release complete separately by Down, so both halves of key 135 must
                // arrive within the waits below.
                if (e.Code == 135) (e.Down ? pressed : released).TrySetResult(true);
            };
            box.KeyInput += handler;
            try
            {
                await Wire.Send(input.Stream, new Request(-1,
                [
                    new InputEvent("key", 0, 0, 135, true),
                    new InputEvent("key", 0, 0, 135, false)
                ]), ct.Token);
                var reply = await Wire.Receive<Reply>(input.Stream, 4096, ct.Token);
                if (reply.Error != null) throw new IOException(reply.Error);
                await pressed.Task.WaitAsync(TimeSpan.FromSeconds(3), ct.Token);
                await released.Task.WaitAsync(TimeSpan.FromSeconds(3), ct.Token);
            }
            finally { box.KeyInput -= handler; }

            var clicked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler clickHandler = (_, _) => clicked.TrySetResult(true);
            button.Click += clickHandler;
            try
            {
                if (GetForegroundWindow() != fixture.Handle) throw new IOException("Тест остановлен: сменился фокус.");
                var point = button.PointToScreen(new Point(button.Width / 2, button.Height / 2));
                var all = SystemInformation.VirtualScreen;
                var x = (point.X - all.X) / (double)(all.Width - 1);
                var y = (point.Y - all.Y) / (double)(all.Height - 1);
                await Wire.Send(input.Stream, new Request(-1,
                [
                    new InputEvent("button", x, y, 1, true),
                    new InputEvent("button", x, y, 1, false)
                ]), ct.Token);
                var reply = await Wire.Receive<Reply>(input.Stream, 4096, ct.Token);
                if (reply.Error != null) throw new IOException(reply.Error);
                await clicked.Task.WaitAsync(TimeSpan.FromSeconds(3), ct.Token);
            }
            finally { button.Click -= clickHandler; }
            await Wire.Send(screen.Stream, new Request(-1, []), ct.Token);
            // A zero-length frame after a screen request counts as failure.
            if ((await Wire.Read(screen.Stream, Wire.MaxFrameBytes, ct.Token)).Length == 0)
                throw new IOException("Пустой кадр.");
            lines.Add("PASS keyboard, mouse click and screen with host " + (phase == 1 ? "hidden in tray" : phase == 2 ? "restored from tray" : "normal"));
        }
        // The phase variable is reused as the counter for three document-window rounds.
        phase = 0;
        while (phase < 3)
        {
            fixture.Activate();
            box.Focus();
            // Opened at the fixture's location and topmost so it covers the fixture; using var
            // disposes it at the end of each round.
            using var document = new Form
            {
                Text = "CyreRex — тестовое окно документа",
                Size = new Size(500, 240),
                StartPosition = FormStartPosition.Manual,
                Location = fixture.Location,
                TopMost = true
            };
            document.Show();
            document.Activate();
            await Task.Delay(200, ct.Token);
            if (GetForegroundWindow() != document.Handle)
                throw new IOException("Тест смены окон остановлен: нет фокуса тестового документа.");
            var info = new TitleInfo { Size = Marshal.SizeOf<TitleInfo>(), States = new uint[6], Rectangles = new NativeRect[6] };
            GetTitleInfo(document.Handle, 0x033f, IntPtr.Zero, ref info);
            var minimizeButton = info.Rectangles[2];
            if (minimizeButton.Right <= minimizeButton.Left)
                throw new IOException("Не удалось определить кнопку сворачивания.");
            // Integer midpoint of the caption button in screen pixels, e.g. Left 400 and Right 446
            // give X 423; SendButton normalizes it.
            var minimizePoint = new Point((minimizeButton.Left + minimizeButton.Right) / 2, (minimizeButton.Top + minimizeButton.Bottom) / 2);
            await Task.Run(async () =>
            {
                await SendButton(minimizePoint, true);
                await Task.Delay(80, ct.Token);
                await SendButton(minimizePoint, false);
            }, ct.Token);
            await Task.Delay(300, ct.Token);
            // The remote click on the document caption must leave it minimized, which uncovers the
            // fixture button checked next.
            if (document.WindowState != FormWindowState.Minimized)
                throw new IOException("Удалённый щелчок не свернул тестовый документ.");
            var point = button.PointToScreen(new Point(button.Width / 2, button.Height / 2));
            if (GetAncestor(WindowFromPoint(point), 2) != fixture.Handle)
                throw new IOException("Тест остановлен: кнопка перекрыта другим окном.");
            var clicked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler clickHandler = (_, _) =>
            {
                // Refocusing the ScreenView inside the click handler lets the key check that
                // follows reach it.
                box.Focus();
                clicked.TrySetResult(true);
            };
            button.Click += clickHandler;
            try
            {
                await SendButton(point, true);
                await SendButton(point, false);
                await clicked.Task.WaitAsync(TimeSpan.FromSeconds(3), ct.Token);
            }
            finally { button.Click -= clickHandler; }
            if (GetForegroundWindow() != fixture.Handle)
                throw new IOException("Тест остановлен: фокус не у проверочного окна.");
            var up = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only the release of key 135 is awaited in these rounds.
            Action<InputEvent> handler = e => { if (e.Code == 135 && !e.Down) up.TrySetResult(true); };
            box.KeyInput += handler;
            try
            {
                await Wire.Send(input.Stream, new Request(-1,
                [
                    new InputEvent("key", 0, 0, 135, true),
                    new InputEvent("key", 0, 0, 135, false)
                ]), ct.Token);
                var reply = await Wire.Receive<Reply>(input.Stream, 4096, ct.Token);
                if (reply.Error != null) throw new IOException(reply.Error);
                await up.Task.WaitAsync(TimeSpan.FromSeconds(3), ct.Token);
            }
            finally { box.KeyInput -= handler; }
            await Wire.Send(screen.Stream, new Request(-1, []), ct.Token);
            await Wire.Read(screen.Stream, Wire.MaxFrameBytes, ct.Token);
            // The pre-increment both advances the loop and numbers the rounds #1, #2 and #3 in the
            // log.
            lines.Add($"PASS remote minimize click on document, then mouse and keyboard in underlying window #{++phase}");
        }
        Result = 0;
        }
        finally
        {
            // The input connection is disposed by hand because it is assigned inside the try; the
            // screen connection is disposed by its using.
            input?.Dispose();
        }
        }
        finally
        {
            ct?.Dispose();
        }
        }
        catch (Exception ex)
        {
            // The full exception text, stack trace included, is logged; Result stays 1.
            lines.Add("FAIL " + ex);
        }
        finally
        {
            // The log is written to ui-test.log beside the executable and the form closed on
            // success and on failure alike, so the run always ends by itself.
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "ui-test.log"), lines);
            Close();
        }
    }
}
