namespace SymeRex;

/// <summary>Окно, которое сворачивается в трей: кнопка «Свернуть» скрывает его, не пересоздавая HWND.</summary>
internal class TrayForm : Form
{
    internal TrayController? Tray { get; set; }

    protected override void WndProc(ref Message m)
    {
        // WM_SYSCOMMAND / SC_MINIMIZE: вместо сворачивания в панель задач — скрыть в трей.
        if (m.Msg == 0x0112 && ((int)m.WParam & 0xFFF0) == 0xF020 && Tray is not null) { Tray.Hide(this); return; }
        base.WndProc(ref m);
    }
}

/// <summary>Значок в области уведомлений: открыть, перезапустить с обновлением, выход.</summary>
internal sealed class TrayController : IDisposable
{
    private readonly Form main;
    private readonly NotifyIcon icon;
    private readonly List<Form> tracked = new();
    private bool exiting;
    private bool disposed;

    public TrayController(Form main, Action? restartWithUpdate)
    {
        this.main = main;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => Restore(main));
        if (restartWithUpdate is not null) menu.Items.Add("Перезапустить с обновлением", null, (_, _) => restartWithUpdate());
        menu.Items.Add("Выход", null, (_, _) => Exit());
        icon = new NotifyIcon { Icon = main.Icon, Text = "CyreRex", ContextMenuStrip = menu, Visible = true };
        icon.DoubleClick += (_, _) => Restore(main);
        if (main is TrayForm form) form.Tray = this;
    }

    internal void Restore(Form form)
    {
        form.Show();
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.BringToFront();
        form.Activate();
    }

    internal void Hide(Form form) => form.Hide();

    /// <summary>Закрывает окна просмотра и главное окно; отменённое закрытие снимает намерение выйти.</summary>
    internal void Exit()
    {
        if (exiting) return;
        exiting = true;
        foreach (var form in tracked.ToArray()) form.Close();
        main.Close();
        if (!main.IsDisposed) exiting = false;
    }

    internal void Track(Form form)
    {
        tracked.Add(form);
        form.FormClosed += (_, _) => tracked.Remove(form);
    }

    /// <summary>Закрытие пользователем скрывает окно в трей; выход, завершение Windows и прочее проходят.</summary>
    internal bool HideOnUserClose(FormClosingEventArgs e)
    {
        if (exiting || e.CloseReason != CloseReason.UserClosing) return false;
        e.Cancel = true;
        Hide(main);
        return true;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (main is TrayForm form && form.Tray == this) form.Tray = null;
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
    }
}
