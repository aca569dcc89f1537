/*
 * Builds the main tray-backed window that shows this computer's connection code, switches incoming
 * access on a Host, manages the saved list of peers, and offers an update download and install in
 * place. The constructor wires the controls and handlers. The Shown handler then runs the startup
 * work in a fixed order: shell icon refresh, cleanup of the previous update, elevated startup
 * registration, boot service sync, an optional host start, and finally hiding to the tray. A
 * shared configuring flag serialises the long asynchronous operations (startup, boot service,
 * import/export, install); it disables the form while they run and blocks a user close. Changes
 * are written through Storage.Save on one in-memory Settings object, and most handlers roll the
 * in-memory value back when the save throws. Preview mode uses fresh settings, a throwaway
 * certificate and sample peers, and skips update checks, downloads, connect, import/export and the
 * startup work.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SymeRex;

internal sealed class MainForm : TrayForm
{
    /// <summary>
    /// Set by RestoreFromLaunch so that the Shown handler does not hide a startup launch to the
    /// tray after the window has been explicitly restored.
    /// </summary>
    private bool openedFromLaunch;
    private readonly Settings settings;
    private readonly X509Certificate2 certificate;
    private readonly Host host;
    /// <summary>
    /// Null in preview mode, so every use goes through a null-conditional call or a null check.
    /// </summary>
    private readonly TrayController? tray;
    /// <summary>
    /// Holds the latest notice window. It is disposed and replaced on each accepted session and
    /// disposed when the form closes.
    /// </summary>
    private ConnectionNotice? connectionNotice;
    private readonly ToolTip tips = new ToolTip { AutoPopDelay = 10000 };
    private readonly Panel peers = new Panel { Dock = DockStyle.Fill };
    /// <summary>
    /// SmallChange 116 equals one peer row (104) plus the 12-pixel gap that ResizeCards adds, so
    /// one arrow click scrolls by exactly one row.
    /// </summary>
    private readonly VScrollBar peerScroll = new VScrollBar { Dock = DockStyle.Right, Visible = false, SmallChange = 116 };
    private readonly ComboBox addresses = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label status = new Label { AutoSize = false, ForeColor = Color.DimGray };
    private readonly Button toggle = new Button { Height = 42 };
    private readonly CheckBox autoStart = new CheckBox { Text = "Запускать вместе с Windows", AutoSize = true };
    private readonly CheckBox autoUpdate = new CheckBox { Text = "Обновлять при запуске", AutoSize = true };
    private readonly CheckBox logging = new CheckBox { Text = "Вести журнал событий", AutoSize = true };
    private readonly CheckBox bootAccess = new CheckBox { Text = "Доступ до входа в Windows", AutoSize = true };
    /// <summary>
    /// Reentrancy guard for the long asynchronous operations. While it is true, most handlers
    /// return early and FormClosing cancels a close requested by the user.
    /// </summary>
    private bool configuring;
    private readonly bool preview;
    private readonly Button updateDownload = new Button { Visible = false, Height = 42, Width = 390 };
    /// <summary>
    /// Cancelled and disposed in FormClosed. Both update tasks link their timeouts to it, so
    /// closing the window ends any pending check or download.
    /// </summary>
    private readonly CancellationTokenSource updateLifetime = new CancellationTokenSource();
    /// <summary>
    /// These two flags keep focus-triggered checks and button-triggered downloads from overlapping
    /// each other.
    /// </summary>
    private bool checkingUpdate;
    private bool downloadingUpdate;
    /// <summary>
    /// Null when the last check found nothing. It holds the source passed to DownloadAvailable and
    /// the release whose version the button shows.
    /// </summary>
    private (string Source, ReleaseInfo Release)? availableUpdate;
    /// <summary>
    /// Result of DownloadAvailable. Once it is non-null, the update button switches from
    /// downloading to installing, and focus checks stop.
    /// </summary>
    private string? downloadedUpdate;

    /// <summary>
    /// Brings forward any visible owned dialog as well, so that a dialog that was open over the
    /// main window is not left behind it. Does nothing once the form is disposed or disposing.
    /// </summary>
    internal void RestoreFromLaunch()
    {
        if (IsDisposed || Disposing) return;
        openedFromLaunch = true;
        tray?.Restore(this);
        foreach (Form form in OwnedForms.Where(f => f.Visible))
        { form.BringToFront(); form.Activate(); }
    }

    /// <summary>
    /// Set only by RestartWithUpdate. RestartIncoming records whether the host was running at the
    /// moment the restart was requested.
    /// </summary>
    internal bool RestartRequested { get; private set; }
    internal bool RestartIncoming { get; private set; }

    /// <summary>
    /// Показывает новую версию без блокирующих окон и установки.
    /// </summary>
    private async Task CheckUpdateOnFocus()
    {
        // Runs on every Activated event. The guards skip it in preview, while a check or download
        // is in progress, or after a download has finished, so repeated focus changes never start
        // overlapping requests.
        if (preview || checkingUpdate || downloadingUpdate ||
            downloadedUpdate is not null || IsDisposed) return;
        checkingUpdate = true;
        try
        {
            // The 18-second limit is linked to updateLifetime, so either the timeout or a window
            // close cancels the check. Both end up in the silent OperationCanceledException catch.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(18));
            var update = await Updater.CheckAvailable(timeout.Token);
            // Re-checked after the await, because the window may have closed or a download may
            // have started while the check was pending.
            if (IsDisposed || Disposing || downloadingUpdate) return;
            if (downloadedUpdate is not null) return;
            // A null result hides the button again, so an update that was offered earlier
            // disappears if it is no longer reported.
            availableUpdate = update;
            updateDownload.Visible = update is not null;
            if (update is not null)
            {
                updateDownload.Text = $"Доступно обновление {update.Value.Release.Version} · Скачать";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Error("update.focus.failed", ex); }
        finally { checkingUpdate = false; }
    }

    private async Task DownloadUpdate()
    {
        // Needs a known update. Also refuses while another download or a configuring operation is
        // running, so a double click cannot start two downloads.
        if (preview || downloadingUpdate || configuring || availableUpdate is null) return;
        // The button is disabled for the whole operation and re-enabled only in the finally block.
        downloadingUpdate = true; updateDownload.Enabled = false;
        try
        {
            if (downloadedUpdate is not null)
            {
                // Два щелчка по одной кнопке: первый качает, второй подтверждает установку.
                configuring = true;
                // configuring is raised during installation so the user cannot close the window
                // mid-install. If InstallDownloaded throws, the catch below shows the message and
                // the finally restores the install caption, which lets the user retry.
                try { await Updater.InstallDownloaded(downloadedUpdate, host.Running, updateLifetime.Token); }
                finally { configuring = false; }
                // Exit is reached only after InstallDownloaded returns without throwing.
                tray?.Exit();
                return;
            }
            // A separate 3-minute cap for the download, also linked to the window lifetime.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
            cancel.CancelAfter(TimeSpan.FromMinutes(3));
            updateDownload.Text = "Загрузка обновления…";
            // Progress<T> created on the UI thread posts its callbacks back to that thread.
            // Example: 5242880 bytes / 1048576.0 shows "5.0 МБ". Late callbacks after the download
            // ends or the form closes are ignored.
            var progress = new Progress<long>(bytes =>
            {
                if (!IsDisposed && !Disposing && downloadingUpdate)
                    updateDownload.Text = $"Загрузка обновления · {bytes / 1048576.0:F1} МБ";
            });
            downloadedUpdate = await Updater.DownloadAvailable(availableUpdate.Value.Source, cancel.Token, progress);
            // A null result is turned into an exception so that it reaches the same message-box
            // path as other failures.
            if (downloadedUpdate is null)
                throw new IOException("Не удалось скачать обновление. Проверьте доступность источников и повторите попытку.");
        }
        catch (OperationCanceledException) { /* закрытие окна */ }
        catch (Exception ex)
        {
            if (!IsDisposed && !Disposing) MessageBox.Show(this, ex.Message, "Обновление CyreRex");
        }
        finally
        {
            downloadingUpdate = false;
            if (!IsDisposed && !Disposing)
            {
                updateDownload.Enabled = true;
                // Picks the caption from the outcome: download again when nothing was saved, or
                // install-and-restart when a file is ready. The next click then takes the install
                // branch above.
                updateDownload.Text = downloadedUpdate is null
                    ? $"Доступно обновление {availableUpdate?.Release.Version} · Скачать"
                    : "Установить обновление · Перезапустить";
            }
        }
    }

    /// <summary>
    /// Only works in preview mode. It shows the update button with a fixed sample version so the
    /// layout can be seen without a network check.
    /// </summary>
    internal void PreviewUpdate()
    {
        if (!preview) return;
        updateDownload.Text = "Доступно обновление 0.8.5 · Скачать";
        updateDownload.Visible = true;
    }

    /// <summary>
    /// startupLaunch asks for the window to be hidden to the tray after showing. startHost asks for
    /// the host to start even when auto-start is off. keepAccessOff suppresses both of those host
    /// starts.
    /// </summary>
    public MainForm(
        bool startupLaunch = false,
        bool preview = false,
        bool startHost = false,
        bool keepAccessOff = false)
    {
        this.preview = preview;
        // Preview never reads stored settings, so sample peers added below stay in memory only,
        // unless a later handler saves.
        settings = preview ? new Settings() : Storage.Load();
        if (preview)
        {
            // Отдельный профиль: синтетика не перезаписывает настройки.
            using var key = RSA.Create(2048);
            // A throwaway 2048-bit RSA self-signed certificate, valid from one day ago to one day
            // ahead, so preview needs no stored certificate.
            var request = new CertificateRequest("CN=Preview", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            settings.Peers.Add(new Invite("AI Server", "192.168.3.207", 45831, "demo1", ""));
            settings.Peers.Add(new Invite("Домашний компьютер", "100.64.0.2", 45831, "demo2", ""));
        }
        else
        {
            Storage.Save(settings);
            certificate = Storage.Certificate();
        }
        // The secret is passed as a delegate that reads settings.Secret on each call. This lets
        // the host see the new value after revocation without being rebuilt.
        host = new Host(
            certificate, () => settings.Secret, UpdateStatus,
            loginOnly: false);
        // Accepted sessions raise a notice window only outside preview. The handler is removed
        // again in FormClosed.
        if (!preview) host.SessionAccepted += ShowConnectionNotice;
        Text = "CyreRex · ООО «Пример»";
        Size = new Size(1100, 820);
        MinimumSize = new Size(980, 760);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        Font = new Font("Segoe UI", 10F);
        BackColor = UiTheme.Canvas;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 24, 24, 12),
            ColumnCount = 2,
            RowCount = 1
        };
        // The sidebar column is fixed at 350 pixels, and the peer list takes the remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 350));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var sidebar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Margin = new Padding(0, 0, 20, 0)
        };

        // Card children are placed by absolute coordinates inside the 318×282 card. The card width
        // is adjusted later by the sidebar resize handler.
        var thisPc = Card(318, 282);
        thisPc.Controls.Add(Label("ЭТОТ КОМПЬЮТЕР", 18, 15, 280, 24, 9, Color.DimGray));
        thisPc.Controls.Add(Label(Environment.MachineName, 18, 42, 280, 28, 14, UiTheme.Ink, true));
        addresses.SetBounds(18, 88, 185, 28);
        var refresh = IconButton("refresh", "Обновить адреса");
        refresh.SetBounds(210, 80, 40, 40);
        refresh.Click += (_, _) => RefreshAddresses();
        var copy = IconButton("copy", "Копировать код этого компьютера");
        copy.SetBounds(254, 80, 40, 40);
        copy.Click += (_, _) => CopyCode();
        status.SetBounds(18, 130, 280, 48);
        toggle.SetBounds(18, 188, 280, 42);
        // The toggle is async, because stopping may first have to disable the boot service and
        // starting may retry.
        toggle.Click += async (_, _) => await ToggleAccess();
        var revoke = new LinkLabel
        {
            Text = "Отозвать ранее выданные коды",
            Location = new Point(18, 244),
            AutoSize = true,
            LinkColor = Color.DimGray,
            ActiveLinkColor = UiTheme.Accent
        };
        // Order matters here: the boot service is disabled first (the whole action aborts if that
        // fails), then the host is stopped, then the secret is replaced and saved.
        revoke.LinkClicked += async (_, _) =>
        {
            if (MessageBox.Show(this, "Отключить текущую сессию и отозвать все коды доступа к этому ПК?", "Отзыв доступа", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            if (!await DisableBoot()) return;
            host.Stop();
            // 32 random bytes give a 64-character hex secret. Codes copied earlier carry the old
            // secret value, which no longer equals this one.
            settings.Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            Storage.Save(settings);
            SyncToggle();
        };
        thisPc.Controls.AddRange(new Control[] { addresses, refresh, copy, status, toggle, revoke });

        var preferences = Card(318, 336);
        preferences.Controls.Add(Label("НАСТРОЙКИ", 18, 14, 280, 24, 9, Color.DimGray));
        AddSetting(preferences, autoStart, "Доступ после входа в Windows", 48);
        AddSetting(preferences, bootAccess, "Служба для экрана ввода PIN", 104);
        AddSetting(preferences, autoUpdate, "Локальная папка → сервер", 160);
        AddSetting(preferences, logging, "Файл log.txt рядом с приложением", 216);
        var serverButton = new Button { Text = "Серверы и источники обновлений", Location = new Point(18, 278), Size = new Size(280, 42) };
        // Ignored in preview or when the dialog is cancelled. After it is accepted, a running host
        // is stopped and started again, and the boot service is re-synchronised when it is
        // installed and the process is elevated.
        serverButton.Click += async (_, _) =>
        {
            if (preview || !ServerSettings.ShowDialog(this)) return;
            if (host.Running)
            {
                host.Stop();
                // If the restart fails, the host stays stopped, and SyncToggle updates the button
                // to show that.
                try { host.Start(null, 45831); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Запуск доступа"); SyncToggle(); }
            }
            if (!BootAccess.Installed || !Elevation.IsAdministrator) return;
            configuring = true; Enabled = false;
            // Synchronize runs on a worker thread, while configuring and the disabled form keep
            // the user from starting other operations.
            try { await Task.Run(() => BootAccess.Synchronize(settings, certificate)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Настройки службы"); }
            finally { configuring = false; Enabled = true; }
        };
        preferences.Controls.Add(serverButton);
        sidebar.Controls.AddRange(new Control[] { thisPc, preferences });
        // Each sidebar card is stretched to the sidebar's client width minus room for a scroll
        // bar, but is never narrower than 300 pixels.
        sidebar.SizeChanged += (_, _) =>
        {
            foreach (Control c in sidebar.Controls)
                c.Width = Math.Max(300, sidebar.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
        };

        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(20), Margin = Padding.Empty };

        var contactsHeader = new Panel { Dock = DockStyle.Top, Height = 94 };
        contactsHeader.Controls.Add(Label("Мои компьютеры", 0, 0, 350, 38, 22, UiTheme.Ink, true));
        contactsHeader.Controls.Add(Label("Выберите устройство для подключения", 1, 44, 450, 30, 10, Color.DimGray));
        var add = IconButton("plus", "Добавить компьютер по коду");
        add.Selected = true;
        add.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // This first position is provisional. The header's SizeChanged handler below pins the
        // button to the right edge.
        add.Location = new Point(panel.Width - 80, 2);
        add.Click += (_, _) => AddPeer();
        var export = IconButton("export", "Экспорт сохранённых подключений");
        var import = IconButton("import", "Импорт подключений из файла");
        export.Click += async (_, _) => await TransferConnections(true);
        import.Click += async (_, _) => await TransferConnections(false);
        // Keeps the three icon buttons right-aligned at 44-pixel steps: add sits 40 pixels from
        // the edge, import 44 to its left, and export 88 to its left.
        contactsHeader.SizeChanged += (_, _) =>
        {
            add.Left = contactsHeader.ClientSize.Width - 40;
            export.Left = add.Left - 88; import.Left = add.Left - 44;
        };
        export.Top = import.Top = 2;
        contactsHeader.Controls.AddRange(new Control[] { export, import, add });
        var peerPane = new Panel { Dock = DockStyle.Fill };
        peerPane.Controls.Add(peers);
        peerPane.Controls.Add(peerScroll);
        panel.Controls.Add(peerPane);
        panel.Controls.Add(contactsHeader);
        // Scrolling is done by hand. Both a scroll value change and a resize re-run ResizeCards,
        // which repositions every row.
        peerScroll.ValueChanged += (_, _) => ResizeCards();
        peers.SizeChanged += (_, _) => ResizeCards();

        layout.Controls.Add(sidebar, 0, 0);
        layout.Controls.Add(panel, 1, 0);

        var legal = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            Padding = new Padding(24, 5, 20, 0),
            Text = $"CyreRex {Updater.Current}   ·   TLS   ·   Ctrl+C / Ctrl+V — текст и файлы",
            ForeColor = Color.DimGray
        };
        tips.SetToolTip(legal, "Источники обновлений — в настройках серверов");
        var header = UiTheme.Header("Удалённый доступ");
        // Single() throws unless the header contains exactly one Label. That caption is hidden
        // while the update button is shown in the same place.
        var headerCaption = header.Controls.OfType<Label>().Single();
        updateDownload.VisibleChanged += (_, _) =>
            headerCaption.Visible = !updateDownload.Visible;
        tips.SetToolTip(updateDownload, "Скачать без отключения сеансов. После загрузки можно установить обновление с перезапуском.");
        // Keeps the update button 24 pixels from the header's right edge and 22 from its top.
        header.SizeChanged += (_, _) =>
            updateDownload.Location = new Point(header.ClientSize.Width - updateDownload.Width - 24, 22);
        header.Controls.Add(updateDownload);
        updateDownload.BringToFront();
        updateDownload.Click += async (_, _) => await DownloadUpdate();
        Controls.Add(layout);
        Controls.Add(legal);
        Controls.Add(header);
        UiTheme.Apply(this);
        UiTheme.Primary(toggle);
        UiTheme.Primary(updateDownload);
        // Every activation attempts an update check; CheckUpdateOnFocus decides whether one
        // actually runs.
        Activated += async (_, _) => await CheckUpdateOnFocus();
        autoStart.Checked = settings.AutoStartAndAllow;
        autoUpdate.Checked = settings.AutoUpdate;
        logging.Checked = AppLog.Enabled;
        // The checkboxes get their initial values before their CheckedChanged handlers are
        // attached, so loading them does not trigger any configuration.
        bootAccess.Checked = !preview && BootAccess.Installed;
        bootAccess.CheckedChanged += async (_, _) => await ConfigureBoot();
        autoStart.CheckedChanged += async (_, _) => await ConfigureStartup();
        // The equality guard also stops re-entry when the catch puts Checked back to its previous
        // value, because that fires this handler again with matching values.
        autoUpdate.CheckedChanged += (_, _) =>
        {
            if (autoUpdate.Checked == settings.AutoUpdate) return;
            var previous = settings.AutoUpdate;
            try { settings.AutoUpdate = autoUpdate.Checked; Storage.Save(settings); }
            catch (Exception ex) { settings.AutoUpdate = previous; autoUpdate.Checked = previous; MessageBox.Show(this, ex.Message, "Обновления"); }
        };
        // If enabling the log or saving fails, logging is forced off. Unchecking the box re-enters
        // this handler with false.
        logging.CheckedChanged += (_, _) =>
        {
            try
            {
                AppLog.SetEnabled(logging.Checked);
                settings.LoggingEnabled = logging.Checked;
                Storage.Save(settings);
            }
            catch (Exception ex)
            {
                AppLog.SetEnabled(false);
                settings.LoggingEnabled = false;
                logging.Checked = false;
                MessageBox.Show(this, ex.Message, "Журнал");
            }
        };
        // AppLog can report a failure at any time, and LogFailed marshals it onto the UI thread.
        // The subscription is removed in FormClosed.
        AppLog.Failed += LogFailed;
        RefreshAddresses();
        RefreshPeers();
        SyncToggle();
        UpdateStatus(Elevation.IsAdministrator
            ? "Готов к подключению · права администратора"
            : "Обычные права · исходящие подключения доступны");
        // The tray controller receives RestartWithUpdate as its restart callback. Preview runs
        // without a tray.
        if (!preview) tray = new TrayController(this, RestartWithUpdate);
        FormClosing += (_, e) =>
        {
            // Пока меняется автозапуск или служба, закрытие окна пользователем не прерывает
            // await и не оставляет недосозданную задачу/службу.
            if (configuring && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
            // When the tray hides the window instead of closing it, the host keeps running. It is
            // disposed only on a real close.
            if (e.Cancel || tray?.HideOnUserClose(e) == true) return;
            host.Dispose();
        };
        // Cancelling updateLifetime first ends any pending update task before the other resources
        // are released.
        FormClosed += (_, _) =>
        {
            updateLifetime.Cancel();
            updateLifetime.Dispose();
            host.SessionAccepted -= ShowConnectionNotice;
            connectionNotice?.Dispose();
            AppLog.Failed -= LogFailed;
            tray?.Dispose();
            tips.Dispose();
        };
        // Startup work runs after the first show rather than in the constructor, so the status
        // text and message boxes have a visible window.
        Shown += async (_, _) =>
        {
            if (preview) return;
            ShellIcon.RefreshIfNeeded(settings);
            // Cleanup of the previous update is posted to run later, so it does not delay the rest
            // of this handler.
            BeginInvoke(async () => await Updater.CleanupPrevious(Environment.ProcessPath!));
            // Registers elevated startup once, when auto-start is on, the flag is not yet set and
            // the process is elevated. The flag is set in memory only when Configure returns 0.
            if (settings.AutoStartAndAllow && !settings.ElevatedStartup &&
                Elevation.IsAdministrator && ElevatedStartup.Configure(["--configure-elevated-startup", "enable", Elevation.UserSid!]) == 0)
                settings.ElevatedStartup = true;
            // The boot service is re-synchronised with the current settings and certificate. A
            // failure is only shown in the status line.
            if (BootAccess.Installed && Elevation.IsAdministrator)
            {
                configuring = true; Enabled = false;
                try { await Task.Run(() => BootAccess.Synchronize(settings, certificate)); }
                catch (Exception ex) { UpdateStatus("Не удалось обновить службу: " + ex.Message); }
                finally { configuring = false; Enabled = true; }
            }
            // Starting the host needs elevation. Without it, the window stays idle and the toggle
            // offers a restart instead.
            if (!keepAccessOff && (settings.AutoStartAndAllow || startHost) && Elevation.IsAdministrator)
            {
                try { await StartHost(); SyncToggle(); }
                catch (Exception ex) { UpdateStatus("Не удалось включить доступ: " + ex.Message); }
            }
            // A startup launch goes to the tray unless RestoreFromLaunch already ran while this
            // handler was awaiting.
            if (startupLaunch && !openedFromLaunch) tray?.Hide(this);
        };
    }

    /// <summary>
    /// White card with a 16-pixel bottom margin, so cards stacked in the sidebar flow are spaced
    /// apart.
    /// </summary>
    private static Panel Card(int width, int height) => new Panel
    {
        Width = width, Height = height,
        BackColor = Color.White,
        Margin = new Padding(0, 0, 0, 16)
    };

    /// <summary>
    /// Fixed-bounds label in Segoe UI at the given size. AutoEllipsis shortens text that does not
    /// fit instead of clipping it.
    /// </summary>
    private static Label Label(string text, int x, int y, int w, int h, float size, Color color, bool bold = false)
        => new Label
        {
            Text = text,
            Bounds = new Rectangle(x, y, w, h),
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color,
            AutoEllipsis = true
        };

    private void AddSetting(Panel panel, CheckBox check, string help, int top)
    {
        check.Location = new Point(18, top);
        panel.Controls.Add(check);
        panel.Controls.Add(Label(help, 38, top + 25, 260, 22, 9F, Color.DimGray));
    }

    /// <summary>
    /// Every icon button gets its description as a tooltip as well.
    /// </summary>
    private GlyphButton IconButton(string glyph, string description)
    {
        var button = new GlyphButton(glyph, description);
        tips.SetToolTip(button, description);
        return button;
    }

    /// <summary>
    /// Lists the network addresses first and the machine name last, so the first entry, which is
    /// selected by default, is an address whenever one exists.
    /// </summary>
    private void RefreshAddresses()
    {
        addresses.Items.Clear();
        addresses.Items.AddRange(Network.Addresses());
        addresses.Items.Add(Environment.MachineName);
        tips.SetToolTip(addresses, "Выберите IP или сетевое имя для кода подключения");
        // Preview replaces the whole list with one sample entry.
        if (preview)
        {
            addresses.Items.Clear();
            addresses.Items.Add("192.168.3.70");
        }
        // Outside preview the list always contains at least the machine name, so an item is always
        // selected there.
        if (addresses.Items.Count > 0) addresses.SelectedIndex = 0;
    }

    private void CopyCode()
    {
        // SelectedItem is null when the list is empty, and the message below then asks the user to
        // refresh.
        if (addresses.SelectedItem is not string address)
        {
            MessageBox.Show(this, "Нет адресов. Проверьте сеть и обновите список.", "Код компьютера");
            return;
        }
        // The copied code bundles this machine's name, the chosen address, the constant 45831 that
        // is also passed to Host.Start, the certificate fingerprint and the current secret.
        Clipboard.SetText(Storage.Encode(new Invite(
            Environment.MachineName, address, 45831, Storage.Fingerprint(certificate), settings.Secret)));
        UpdateStatus("Код скопирован. Передавайте его только на свои устройства.");
    }

    /// <summary>
    /// Stops the host when it is running. Otherwise it either restarts elevated, when the process
    /// lacks admin rights, or starts the host in place.
    /// </summary>
    private async Task ToggleAccess()
    {
        if (host.Running)
        {
            // Сначала убеждаемся, что служба экрана входа не возобновит тот же сеанс.
            if (!await DisableBoot()) return;
            host.Stop();
            SyncToggle();
            return;
        }
        if (!Elevation.IsAdministrator)
        {
            // The form is locked while the elevated instance is being launched, so the user cannot
            // close it or start another action in the meantime.
            configuring = true; Enabled = false;
            bool restarted = false;
            try { restarted = await Elevation.RestartForAccess(true, false, true, false, false); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Запуск доступа"); }
            finally { configuring = false; Enabled = true; }
            // Завершаем только после успешного старта повышенного экземпляра.
            if (restarted) { if (tray != null) tray.Exit(); else Close(); }
            // When the restart was declined or failed, this instance simply keeps running.
            return;
        }
        try
        {
            await StartHost();
            SyncToggle();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Запуск доступа");
        }
    }

    /// <summary>
    /// Callback for the tray. It is refused while a configuring operation runs or while a restart
    /// is already in progress.
    /// </summary>
    private void RestartWithUpdate()
    {
        if (configuring || RestartRequested) return;
        // Records whether incoming access was running, before Exit shuts the host down.
        RestartIncoming = host.Running;
        RestartRequested = true;
        AppLog.Write("app.restart.requested", "check_update=true");
        tray?.Exit();
        // If the form is still alive after Exit, the exit did not happen, and the flag is cleared
        // so that a later restart can run.
        if (!IsDisposed) RestartRequested = false;
    }

    /// <summary>
    /// When the boot service is installed and the address is still in use, the start is retried.
    /// Attempts 0–11 wait 250 ms each (3 s in total), and the 13th failure is rethrown. Any other
    /// exception is rethrown immediately.
    /// </summary>
    private async Task StartHost()
    {
        for (int attempt = 0; ; attempt++)
        {
            try { host.Start(null, 45831); break; }
            catch (System.Net.Sockets.SocketException ex)
                when (BootAccess.Installed &&
                      ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse &&
                      attempt < 12)
            { await Task.Delay(250); continue; }
        }
    }

    /// <summary>
    /// Returns true when there is nothing to disable or when disabling succeeded. It returns false
    /// after a refusal or an error, and callers then abort their own action.
    /// </summary>
    private async Task<bool> DisableBoot()
    {
        if (!BootAccess.Installed) return true;
        // Saves and restores the caller's configuring state. When this runs inside
        // ConfigureStartup, configuring stays true and the form stays disabled, so only the outer
        // finally releases the lock.
        var previous = configuring;
        configuring = true; Enabled = false;
        try
        {
            if (!await BootAccess.ConfigureAsync(false)) return false;
            // Setting Checked fires ConfigureBoot, which returns at once because configuring is
            // true and the box already matches the installed state.
            bootAccess.Checked = false;
            return true;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Отключение службы"); return false; }
        finally { configuring = previous; Enabled = !previous; }
    }

    /// <summary>
    /// Reacts to the boot-access checkbox. Nothing happens when the box already matches the
    /// installed state or while another operation holds configuring.
    /// </summary>
    private async Task ConfigureBoot()
    {
        if (configuring || bootAccess.Checked == BootAccess.Installed) return;
        configuring = true; Enabled = false;
        try
        {
            if (await BootAccess.ConfigureAsync(bootAccess.Checked))
            {
                // Only the two startup flags are copied back from storage, so the in-memory
                // settings agree with what was persisted after the service change, without
                // touching peers or the secret.
                var loaded = Storage.Load();
                settings.AutoStartAndAllow = loaded.AutoStartAndAllow;
                settings.ElevatedStartup = loaded.ElevatedStartup;
                autoStart.Checked = settings.AutoStartAndAllow;
                UpdateStatus(BootAccess.Installed
                        ? "Служба включена. После перезагрузки доступен экран входа."
                        : "Доступ до входа в Windows выключен.");
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Доступ до входа в Windows"); }
        finally
        {
            // Runs on success, refusal and error alike. Both checkboxes are reset to the stored
            // flags and to the real install state, so the UI never shows a choice that did not
            // take effect.
            var loaded = Storage.Load();
            settings.AutoStartAndAllow = loaded.AutoStartAndAllow;
            settings.ElevatedStartup = loaded.ElevatedStartup;
            autoStart.Checked = settings.AutoStartAndAllow;
            bootAccess.Checked = BootAccess.Installed;
            configuring = false; Enabled = true;
        }
    }

    /// <summary>
    /// Reacts to the auto-start checkbox and skips when the box already matches the stored flag.
    /// The finally always puts the box back to the stored value.
    /// </summary>
    private async Task ConfigureStartup()
    {
        if (configuring || autoStart.Checked == settings.AutoStartAndAllow) return;
        configuring = true; Enabled = false;
        try
        {
            // Turning auto-start off first removes the boot service. If that fails, the method
            // returns, and the finally re-checks the box.
            if (!autoStart.Checked && BootAccess.Installed && !await DisableBoot()) return;
            if (await Elevation.ConfigureStartup(autoStart.Checked))
            {
                var loaded = Storage.Load();
                settings.AutoStartAndAllow = loaded.AutoStartAndAllow;
                settings.ElevatedStartup = loaded.ElevatedStartup;
                UpdateStatus(settings.AutoStartAndAllow
                    ? "Автозапуск и входящий доступ включены." : "Автозапуск выключен.");
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Автозапуск"); }
        finally { autoStart.Checked = settings.AutoStartAndAllow; configuring = false; Enabled = true; }
    }

    /// <summary>
    /// The button caption always reflects host.Running at the time it is called, so callers invoke
    /// it after every start or stop.
    /// </summary>
    private void SyncToggle() => toggle.Text = host.Running ? "Выключить входящий доступ" : "Включить входящий доступ";

    /// <summary>
    /// May be raised off the UI thread, so the work is posted with BeginInvoke. That needs a
    /// created handle, and it can still throw InvalidOperationException if the handle disappears
    /// between the check and the call.
    /// </summary>
    private void ShowConnectionNotice()
    {
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try
        {
            BeginInvoke(() =>
            {
                // Re-checked on the UI thread. The previous notice is disposed before a new one is
                // shown, so at most one stays open.
                if (IsDisposed || Disposing || !host.Running) return;
                connectionNotice?.Dispose();
                connectionNotice = new ConnectionNotice();
                connectionNotice.Show();
            });
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it re-posts itself. Each status also becomes the
    /// tooltip and a log entry.
    /// </summary>
    private void UpdateStatus(string text)
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(() => UpdateStatus(text)); }
            catch (InvalidOperationException) { }
            return;
        }
        status.Text = text;
        tips.SetToolTip(status, text);
        AppLog.Write("host.status", text);
    }

    /// <summary>
    /// Unchecking the box here fires the logging handler, which turns logging off and saves that
    /// setting.
    /// </summary>
    private void LogFailed(string message)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() => { logging.Checked = false; UpdateStatus(message); });
    }

    /// <summary>
    /// Lays the rows out by hand. Example: three rows of height 104 give contentHeight 3×116 = 348.
    /// With a 300-pixel client area, the scroll bar shows with Maximum 347 and LargeChange 300, and
    /// the rows are drawn starting at minus the scroll value.
    /// </summary>
    private void ResizeCards()
    {
        peers.SuspendLayout();
        int contentHeight = peers.Controls.Cast<Control>().Sum(c => c.Height + 12);
        // LargeChange is kept at least 1, because the client height can be 0 while minimised.
        peerScroll.LargeChange = Math.Max(1, peers.ClientSize.Height);
        peerScroll.Maximum = Math.Max(0, contentHeight - 1);
        peerScroll.Visible = contentHeight > peers.ClientSize.Height;
        int top = -peerScroll.Value;
        foreach (Control card in peers.Controls)
        {
            // Each row is as wide as the panel minus room for the scroll bar, but never narrower
            // than 200 pixels. Row heights are kept as they are.
            card.SetBounds(0, top, Math.Max(200, peers.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4), card.Height);
            top += card.Height + 12;
        }
        peers.ResumeLayout(true);
    }

    /// <summary>
    /// Rebuilds every row from settings.Peers. Old rows are disposed first so their fonts and
    /// buttons are released, then ResizeCards positions the new ones.
    /// </summary>
    private void RefreshPeers()
    {
        foreach (Control control in peers.Controls.Cast<Control>().ToArray())
            control.Dispose();
        peers.Controls.Clear();
        // An empty list gets a single hint label instead of rows, and ResizeCards lays that label
        // out like a row.
        if (settings.Peers.Count == 0)
            peers.Controls.Add(new Label
            {
                Text = "Здесь появятся ваши компьютеры.\nНажмите + и вставьте код другого устройства.",
                Height = 100, Padding = new Padding(12), ForeColor = Color.DimGray
            });
        foreach (var peer in settings.Peers)
        {
            var row = new Panel
            {
                Height = 104, BackColor = UiTheme.Canvas,
                Margin = new Padding(0, 0, 0, 12), Padding = new Padding(12), TabStop = true,
                AccessibleName = peer.Name
            };
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 140,
                Padding = new Padding(0, 16, 0, 0),
                WrapContents = false
            };
            var connect = IconButton("connect", "Подключиться: " + peer.Name);
            connect.Selected = true;
            var edit = IconButton("edit", "Изменить название и адрес: " + peer.Name);
            var delete = IconButton("trash", "Убрать из списка: " + peer.Name);
            // The handlers capture this Invite instance. Rename and remove look it up again by
            // reference in settings.Peers.
            connect.Click += (_, _) => Connect(peer);
            edit.Click += (_, _) => RenamePeer(peer);
            delete.Click += (_, _) => RemovePeer(peer);
            actions.Controls.AddRange(new Control[] { connect, edit, delete });

            var text = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 7, 5, 0) };
            var title = new Label
            {
                Text = peer.Name,
                Dock = DockStyle.Top,
                Height = 31,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                AutoEllipsis = true
            };
            var endpoint = new Label
            {
                Text = peer.Host, Dock = DockStyle.Top, Height = 25, ForeColor = Color.DimGray,
                AutoEllipsis = true
            };
            // Docked controls are laid out in reverse of the order they were added. The title,
            // added last, takes the top and the endpoint sits below it; in the row, the actions
            // panel is docked right before the text panel fills what is left.
            text.Controls.Add(endpoint);
            text.Controls.Add(title);
            row.Controls.Add(text);
            row.Controls.Add(actions);
            title.DoubleClick += (_, _) => Connect(peer);
            // The row is a tab stop, so a focused row reacts to F2 (rename) and Enter (connect).
            row.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.F2) { e.Handled = true; RenamePeer(peer); }
                if (e.KeyCode == Keys.Return) { e.Handled = true; Connect(peer); }
            };
            peers.Controls.Add(row);
        }
        ResizeCards();
    }

    /// <summary>
    /// Opens a separate viewer window per click. The tray tracks each viewer; preview does nothing.
    /// </summary>
    private void Connect(Invite peer)
    {
        if (preview) return;
        var viewer = new Viewer(peer, false);
        tray?.Track(viewer);
        viewer.Show();
    }

    private void RemovePeer(Invite peer)
    {
        if (MessageBox.Show(this, $"Убрать «{peer.Name}» из списка?", "Удаление компьютера", MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;
        // The index is taken after the confirmation, so a peer that is no longer in the list is
        // ignored. On a failed save the peer goes back to the same position.
        var index = settings.Peers.IndexOf(peer);
        if (index < 0) return;
        settings.Peers.RemoveAt(index);
        try { Storage.Save(settings); RefreshPeers(); }
        catch (Exception ex) { settings.Peers.Insert(index, peer); MessageBox.Show(this, ex.Message, "Не удалось сохранить"); }
    }

    private void RenamePeer(Invite peer)
    {
        // The index is found before the dialog opens and is reused by the save handler to replace
        // the entry in place.
        var index = settings.Peers.IndexOf(peer);
        if (index < 0) return;
        using var dialog = new Form
        {
            Text = "Изменить компьютер", ClientSize = new Size(520, 320), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        var name = new TextBox { Text = peer.Name, Bounds = new Rectangle(20, 48, 480, 30), MaxLength = 100 };
        var changeAddress = new CheckBox { Text = "Изменить адрес подключения", AutoSize = true, Location = new Point(20, 108) };
        var address = new TextBox
        {
            Text = peer.Host, Bounds = new Rectangle(20, 145, 480, 30), MaxLength = 253,
            ReadOnly = true, PlaceholderText = "OFFICE-PC или 192.168.3.70"
        };
        // The address stays read-only until the box is ticked. Unticking restores the original
        // host text.
        changeAddress.CheckedChanged += (_, _) =>
        {
            address.ReadOnly = !changeAddress.Checked;
            if (!changeAddress.Checked) address.Text = peer.Host;
        };
        var save = new Button { Text = "Сохранить", Bounds = new Rectangle(360, 262, 140, 38) };
        var cancel = new Button { Text = "Отмена", Bounds = new Rectangle(210, 262, 140, 38), DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange(new Control[]
        {
            Label("Название в списке", 20, 18, 480, 26, 10, UiTheme.Ink),
            name, changeAddress, address,
            Label("Название в списке — любая удобная подпись.\nАдрес меняйте только при изменении IP или сетевого имени ПК.", 20, 191, 480, 54, 9, Color.DimGray), save, cancel
        });
        UiTheme.Apply(dialog); UiTheme.Primary(save);
        dialog.AcceptButton = save; dialog.CancelButton = cancel;
        // Edit gets null for the address unless the address box was unlocked. A failed save
        // restores the old entry and leaves the dialog open.
        save.Click += (_, _) =>
        {
            var previous = settings.Peers[index];
            try
            {
                settings.Peers[index] = peer.Edit(name.Text, changeAddress.Checked ? address.Text : null);
                Storage.Save(settings); RefreshPeers(); dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { settings.Peers[index] = previous; MessageBox.Show(dialog, ex.Message, "Не удалось сохранить"); }
        };
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// One method serves both directions. It asks for a file and a password first, then holds
    /// configuring while the file work runs on a worker thread.
    /// </summary>
    private async Task TransferConnections(bool exporting)
    {
        if (preview || configuring) return;
        if (exporting && settings.Peers.Count == 0)
        {
            MessageBox.Show(this, "Нет сохранённых подключений для экспорта.", "Экспорт");
            return;
        }
        // Export uses a save dialog with an overwrite prompt, import an open dialog that requires
        // an existing file. Both share the .cyrerex filter.
        using var file = exporting
            ? (FileDialog)new SaveFileDialog { FileName = "CyreRex-connections.cyrerex", OverwritePrompt = true }
            : new OpenFileDialog { CheckFileExists = true };
        file.Filter = "Подключения CyreRex (*.cyrerex)|*.cyrerex";
        file.DefaultExt = "cyrerex"; file.AddExtension = true;
        if (file.ShowDialog(this) != DialogResult.OK) return;
        var password = ArchivePassword(exporting);
        if (password is null) return;
        configuring = true; Enabled = false;
        try
        {
            if (exporting)
            {
                // The list is copied on the UI thread before encryption starts in the background,
                // so the worker never reads the live list.
                var snapshot = settings.Peers.ToList();
                await Task.Run(() => ConnectionArchive.Write(file.FileName, ConnectionArchive.Encrypt(snapshot, password)));
                MessageBox.Show(this, $"Сохранено подключений: {snapshot.Count}. Передайте файл и пароль другому администратору.", "Экспорт завершён");
                return;
            }
            // Reading and decrypting run off the UI thread. A wrong password or a bad file
            // surfaces as an exception in the catch below.
            var incoming = await Task.Run(() => ConnectionArchive.Decrypt(ConnectionArchive.Read(file.FileName), password));
            var original = settings.Peers;
            var merged = ConnectionArchive.Merge(original, incoming);
            settings.Peers = merged;
            // The previous list is restored if the merged list cannot be saved, and the rethrow
            // lets the outer catch report the error.
            try { Storage.Save(settings); }
            catch { settings.Peers = original; throw; }
            RefreshPeers();
            // Counts come from list sizes. Example: 5 stored, 3 incoming, 7 merged gives
            // "Добавлено: 2" and 1 already in the list.
            var added = merged.Count - original.Count;
            MessageBox.Show(this, $"Добавлено: {added}. Уже были в списке: {incoming.Count - added}. Существующие записи сохранены.", "Импорт завершён");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, exporting ? "Не удалось экспортировать" : "Не удалось импортировать");
        }
        finally { configuring = false; Enabled = true; }
    }

    /// <summary>
    /// Returns the entered password, or null when the dialog is cancelled.
    /// </summary>
    private string? ArchivePassword(bool exporting)
    {
        using var dialog = new Form
        {
            Text = exporting ? "Пароль файла экспорта" : "Пароль файла подключений",
            ClientSize = new Size(510, exporting ? 285 : 220), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        var password = new TextBox
        {
            Bounds = new Rectangle(20, 85, 470, 30), UseSystemPasswordChar = true, MaxLength = 1024,
            PlaceholderText = exporting ? "Пароль — не менее 8 символов" : "Пароль файла"
        };
        var repeat = new TextBox { Bounds = new Rectangle(20, 145, 470, 30), UseSystemPasswordChar = true, MaxLength = 1024, PlaceholderText = "Повторите пароль" };
        var save = new Button { Text = exporting ? "Экспортировать" : "Импортировать", Bounds = new Rectangle(325, dialog.ClientSize.Height - 58, 165, 38) };
        var cancel = new Button { Text = "Отмена", Bounds = new Rectangle(190, dialog.ClientSize.Height - 58, 125, 38), DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange([
            Label(exporting
                ? "Файл содержит доступ к сохранённым компьютерам.\nПароль потребуется для импорта другим администратором."
                : "Введите пароль, который был задан при экспорте.", 20, 20, 470, 55, 10, UiTheme.Ink),
            password, save, cancel
        ]);
        // The repeat field, and the taller dialog for it, exist only for export.
        if (exporting) dialog.Controls.Add(repeat);
        UiTheme.Apply(dialog); UiTheme.Primary(save);
        dialog.AcceptButton = save; dialog.CancelButton = cancel;
        save.Click += (_, _) =>
        {
            // Export needs at least 8 characters typed identically in both fields. The dialog
            // stays open after the warning.
            if (exporting && (password.Text.Length < 8 || password.Text != repeat.Text))
            {
                MessageBox.Show(dialog, "Введите одинаковый пароль не короче 8 символов в обоих полях.");
                return;
            }
            // Import accepts any non-empty password. An empty field just keeps the dialog open,
            // with no message.
            if (password.Text.Length == 0) return;
            dialog.DialogResult = DialogResult.OK;
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? password.Text : null;
    }

    /// <summary>
    /// Accepts a pasted code. An existing entry with the same certificate fingerprint is replaced
    /// instead of duplicated, and the new invite goes to the end of the list.
    /// </summary>
    private void AddPeer()
    {
        ShowEntry("Добавить компьютер по коду", "", true, value =>
        {
            var invite = Storage.Decode(value);
            var previous = settings.Peers.ToList();
            settings.Peers.RemoveAll(p => p.Fingerprint == invite.Fingerprint);
            settings.Peers.Add(invite);
            // The copy taken before removal is restored if the save fails. The rethrow reaches
            // ShowEntry, which shows the error and keeps the dialog open for a corrected code.
            try { Storage.Save(settings); }
            catch { settings.Peers = previous; throw; }
            RefreshPeers();
        });
    }

    /// <summary>
    /// Generic single-field dialog. saveAction receives the trimmed text; if it throws, its message
    /// is shown and the dialog stays open.
    /// </summary>
    private void ShowEntry(string caption, string initial, bool multiline, Action<string> saveAction)
    {
        using var dialog = new Form
        {
            Text = caption, ClientSize = new Size(520, multiline ? 220 : 160),
            Padding = new Padding(20), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        var entry = new TextBox
        {
            Text = initial, Multiline = multiline, Dock = DockStyle.Top,
            Height = multiline ? 100 : 30, MaxLength = multiline ? 8192 : 100,
            PlaceholderText = multiline ? "Вставьте код другого компьютера" : "Название"
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft
        };
        var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Save starts enabled only when there is initial text, and the TextChanged handler keeps
        // it disabled for whitespace-only input.
        var save = new Button { Text = "Сохранить", AutoSize = true, Enabled = !string.IsNullOrWhiteSpace(initial) };
        buttons.Controls.AddRange(new Control[] { cancel, save });
        dialog.Controls.Add(entry);
        dialog.Controls.Add(buttons);
        UiTheme.Apply(dialog); UiTheme.Primary(save);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        entry.TextChanged += (_, _) => save.Enabled = !string.IsNullOrWhiteSpace(entry.Text);
        dialog.Shown += (_, _) => { entry.Focus(); entry.SelectAll(); };
        // The whitespace check is repeated, because the Enter key can trigger the accept button.
        // Only a saveAction that completes without throwing closes the dialog with OK.
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(entry.Text)) return;
            try
            {
                saveAction(entry.Text.Trim());
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(dialog, ex.Message, caption);
            }
        };
        dialog.ShowDialog(this);
    }
}
