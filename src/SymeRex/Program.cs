/*
 * Routes the process by its arguments. It starts service or agent modes, one-shot tool modes
 * (activation test, boot and startup setup, update apply, relay and self tests), a UI regression
 * run, or a render of preview screenshots. Without any of these it starts the normal interactive
 * app. That run holds a per-user named mutex so a second launch only asks the running instance to
 * come forward. It then loads settings, may enable logging, offers an elevated restart, may hand
 * off to the updater, runs MainForm and starts a new instance if the form asked for a restart.
 */
using System.Security.Principal;
namespace SymeRex;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Service and agent modes are checked before ApplicationConfiguration.Initialize, so they
        // exit without setting up WinForms.
        if (args.FirstOrDefault() == "--boot-service")
        {
            Environment.Exit(BootService.Dispatch());
            return;
        }
        if (args.FirstOrDefault() == "--boot-agent") { Environment.Exit(BootAccess.RunAgent(args)); return; }
        ApplicationConfiguration.Initialize();
        // An activation test send needs exactly two arguments, and the name must carry the fixed
        // prefix. The exit code is 0 only when Request returns true.
        if (args.Length == 2 && args[0] == "--activation-test-send" &&
            args[1].StartsWith("CyreRex.Activation.Test.", StringComparison.Ordinal))
        { Environment.Exit(InstanceActivation.Request(args[1], 1) ? 0 : 1); return; }
        if (args.FirstOrDefault() == "--configure-boot") { Environment.Exit(BootAccess.Configure(args)); return; }
        if (args.FirstOrDefault() == "--configure-elevated-startup")
        { Environment.Exit(ElevatedStartup.Configure(args)); return; }
        // This mode does not exit here. PrepareRestart replaces args, and the remaining checks
        // below run on the new arguments. If it throws, the message is shown and the process ends
        // without starting the app.
        if (args.FirstOrDefault() == "--restart-elevated")
        {
            try { args = Elevation.PrepareRestart(args); }
            catch (Exception error)
            { MessageBox.Show(error.Message, "CyreRex — запуск с правами администратора"); return; }
        }
        if (args.FirstOrDefault() == "--apply-update") { Environment.Exit(Updater.Apply(args)); return; }
        // From here on, flags are matched anywhere in args through Contains, not only in the first
        // position.
        if (args.Contains("--relay-benchmark")) { Environment.Exit(RelayTests.Run(benchmark: true)); return; }
        if (args.Contains("--relay-self-test"))
        { Environment.Exit(RelayTests.Run(args.Contains("--test-remote-update"))); return; }
        if (args.Contains("--self-test")) { Environment.Exit(SelfTest.Run()); return; }
        if (args.Contains("--ui-test") || args.Contains("--ui-test-manual"))
        {
            // The regression form runs its own message loop, and its Result becomes the process
            // exit code.
            using var regression = new UiRegression(args.Contains("--ui-test-manual"));
            Application.Run(regression);
            Environment.Exit(regression.Result);
            return;
        }
        // Render mode shows each form and lets pending layout and paint run through DoEvents. It
        // then saves bitmaps to the base directory: the normal size, an extra state (transfer for
        // the viewer, update for the main form), and the minimum size.
        if (args.Contains("--render-ui"))
        {
            using var main = new MainForm(false, true, false, false);
            using var viewer = new Viewer(new("Ноутбук", "", 0, "", ""), true);
            foreach (var form in new Form[] { main, viewer })
            {
                form.Show(); Application.DoEvents();
                using var bitmap = new Bitmap(form.Width, form.Height);
                // The capture rectangle keeps ClientRectangle's origin but takes the whole form
                // width and height, so the bitmap covers the full window size.
                form.DrawToBitmap(bitmap, form.ClientRectangle with { Width = form.Width, Height = form.Height });
                bitmap.Save(Path.Combine(AppContext.BaseDirectory, form == main ? "preview-main.png" : "preview-viewer.png"));
                if (form == viewer)
                {
                    viewer.PreviewTransfer();
                    using var transfer = new Bitmap(form.Width, form.Height);
                    form.DrawToBitmap(transfer, new(Point.Empty, form.Size));
                    transfer.Save(Path.Combine(AppContext.BaseDirectory, "preview-transfer.png"));
                }
                if (form == main)
                {
                    main.PreviewUpdate(); Application.DoEvents();
                    using var update = new Bitmap(form.Width, form.Height);
                    form.DrawToBitmap(update, new(Point.Empty, form.Size));
                    update.Save(Path.Combine(AppContext.BaseDirectory, "preview-update.png"));
                }
                // Shrinking to MinimumSize captures the narrowest layout the form allows.
                form.Size = form.MinimumSize; Application.DoEvents();
                using var narrow = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(narrow, new(Point.Empty, form.Size));
                narrow.Save(Path.Combine(AppContext.BaseDirectory, form == main ? "preview-main-narrow.png" : "preview-viewer-narrow.png"));
                form.Hide();
            }
            using var servers = ServerSettings.CreateDialog();
            servers.Show(); Application.DoEvents();
            using var serverBitmap = new Bitmap(servers.Width, servers.Height);
            servers.DrawToBitmap(serverBitmap, new(Point.Empty, servers.Size));
            serverBitmap.Save(Path.Combine(AppContext.BaseDirectory, "preview-servers.png"));
            servers.Close();
            using var notice = new ConnectionNotice();
            notice.Show(); Application.DoEvents();
            using var noticeBitmap = new Bitmap(notice.Width, notice.Height);
            notice.DrawToBitmap(noticeBitmap, new(Point.Empty, notice.Size));
            noticeBitmap.Save(Path.Combine(AppContext.BaseDirectory, "preview-notice.png"));
            notice.Close();
            return;
        }
        Mutex instance;
        // The name combines Local\ with the current user's SID, so each user in a session gets one
        // instance. If the mutex is already owned, or opening it is denied, another instance is
        // assumed. That instance is asked to activate unless this launch came from autostart,
        // which stays silent.
        try { instance = new(true, @"Local\SymeRex-" + WindowsIdentity.GetCurrent().User?.Value, out var owner); if (!owner) { instance.Dispose(); if (!args.Contains("--autostart")) InstanceActivation.Request(); return; } }
        catch (UnauthorizedAccessException) { if (!args.Contains("--autostart")) InstanceActivation.Request(); return; }
        using (instance)
        using (var activation = new InstanceActivation())
        {
            // Exceptions on the UI thread are shown as a message box rather than ending the
            // process.
            Application.ThreadException += (_, e) => MessageBox.Show(e.Exception.Message, "CyreRex");
            try
            {
                var settings = Storage.Load();
                // A failure to enable logging is reported but does not stop startup.
                if (settings.LoggingEnabled)
                    try { AppLog.SetEnabled(true); }
                    catch (Exception error) { MessageBox.Show("Журнал отключён: " + error.Message, "CyreRex"); }
                AppLog.Write("app.start", "administrator=" + Elevation.IsAdministrator);
                if (!Elevation.IsAdministrator)
                {
                    try
                    {
                        // The launch flags are passed to the elevated copy. A true result means an
                        // elevated instance took over, so this one returns. False means elevation
                        // was declined and the app continues unelevated. The async call is blocked
                        // on with GetResult on this STA thread.
                        if (Elevation.RestartForAccess(args.Contains("--start-host"), args.Contains("--autostart"), args.Contains("--skip-update-once"), args.Contains("--force-update"), args.Contains("--keep-access-off")).GetAwaiter().GetResult()) return;
                        AppLog.Write("elevation.declined", "");
                    }
                    catch (Exception error)
                    {
                        AppLog.Error("elevation.failed", error, "");
                        MessageBox.Show(error.Message, "CyreRex — обычный запуск");
                    }
                }
                // --skip-update-once suppresses the update check. --force-update runs it even when
                // AutoUpdate is off. When TryHandoff returns true the updater has taken over and
                // this process returns.
                if (!args.Contains("--skip-update-once") && (settings.AutoUpdate || args.Contains("--force-update")) &&
                    Updater.TryHandoff(args.Contains("--autostart"), args.Contains("--start-host"), args.Contains("--keep-access-off"))) return;
                using var main = new MainForm(args.Contains("--autostart"), false, args.Contains("--start-host"), args.Contains("--keep-access-off"));
                // Activation requests are attached only after the main window is first shown. Each
                // one is marshalled to the UI thread with BeginInvoke before RestoreFromLaunch
                // runs.
                main.Shown += (_, _) => activation.Attach(() => main.BeginInvoke(new Action(main.RestoreFromLaunch)));
                Application.Run(main);
                AppLog.Write("app.exit", "");
                if (main.RestartRequested)
                {
                    // The mutex is released on the thread that acquired it and disposed before the
                    // new instance starts, so the new process can take ownership. The using
                    // block's later dispose then acts on an already-disposed handle.
                    instance.ReleaseMutex();
                    instance.Dispose();
                    AppRestart.Start(main.RestartIncoming);
                }
            }
            catch (Exception error) { MessageBox.Show(error.Message, "CyreRex — ошибка запуска"); }
        }
    }
}
