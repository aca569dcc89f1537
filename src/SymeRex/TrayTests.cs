using System.Reflection;

namespace SymeRex;

internal static class TrayTests
{
    static void Check(bool ok, string what) { if (!ok) throw new Exception("Tray: " + what); }

    internal static void Run()
    {
        // Как ClipboardTests: окна теста не оставляют синхронизацию WinForms потоку самопроверки.
        var context = SynchronizationContext.Current;
        try { Lifecycle(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    private static void Lifecycle()
    {
        using var form = new TrayForm { Text = "CyreRex — тест трея" };
        using var viewer = new TrayForm();
        var tray = new TrayController(form, null);
        int hostDisposed = 0;
        var configuring = false;
        // Как в MainForm: узел закрывается, только если закрытие не превратилось в скрытие.
        form.FormClosing += (_, e) =>
        {
            if (configuring && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
            if (e.Cancel || tray.HideOnUserClose(e)) return;
            hostDisposed++;
        };
        form.FormClosed += (_, _) => tray.Dispose();
        form.Show(); Application.DoEvents();
        var handle = form.Handle;
        form.Close();
        Check(!form.Visible && !form.IsDisposed && form.Handle == handle && hostDisposed == 0,
            "caption close must hide to the tray, keep the handle and the host");
        tray.Restore(form);
        var minimize = Message.Create(handle, 0x0112, (IntPtr)0xF020, IntPtr.Zero);
        typeof(TrayForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [minimize]);
        Check(!form.Visible && form.WindowState != FormWindowState.Minimized && form.Handle == handle,
            "caption minimize must hide to the tray without minimizing");
        tray.Restore(form);
        configuring = true;
        tray.Exit();
        configuring = false;
        Check(form.Visible && !form.IsDisposed && hostDisposed == 0, "cancelled exit must keep the window");
        form.Close();
        Check(!form.Visible && !form.IsDisposed, "after a cancelled exit a close must hide again");
        var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        Check(!tray.HideOnUserClose(shutdown) && !shutdown.Cancel, "Windows shutdown must pass");
        tray.Track(viewer);
        viewer.Show();
        tray.Exit();
        tray.Exit();
        tray.Dispose();
        Check(form.IsDisposed && viewer.IsDisposed && hostDisposed == 1, "tray exit must close the windows and dispose the host once");
    }
}
