/*
 * Shows a remote computer's screen in a window and sends local mouse and keyboard input back to
 * it. Run keeps calling ConnectAndDisplay and waits longer after each failure. Each attempt opens
 * a "screen" connection and reads a Hello, then opens an "input" connection bound to the Hello's
 * session. ScreenLoop then runs on the UI context while ControlLoop runs on a thread-pool task. UI
 * handlers pass input to Queue, which adds it to the shared events list and signals inputReady;
 * ControlLoop drains that list in batches. Both loops share one attempt token, so when either ends
 * the other stops, and ConnectAndDisplay's finally block resets the connection state.
 */
using System.IO;
using System.Net.Security;
using System.Security.Authentication;

namespace SymeRex;

internal sealed class Viewer : TrayForm
{
	private readonly Invite peer;
	private readonly ScreenView picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(18, 22, 30) };
	private readonly ComboBox quality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 112, Margin=new(0,9,8,0), AccessibleName = "Качество картинки" };
	/// <summary>
	/// The monitor the user asked for, where -1 means all monitors. ScreenLoop requests this one,
	/// and mouse input is dropped until displayedMonitor catches up with it.
	/// </summary>
	private int selectedMonitor = -1;
	/// <summary>
	/// Builds each frame request. In Auto quality it also learns from full-frame timings, and it is
	/// reset when the quality changes and on every new connection.
	/// </summary>
	private readonly AdaptiveFrames adaptiveFrames = new();
	private PictureQuality selectedQuality;
	private readonly FlowLayoutPanel monitorBar = new() { Dock = DockStyle.Fill, WrapContents = false };
	private readonly List<GlyphButton> monitorButtons = new();
	private readonly ToolTip tips = new();
	private readonly BusyIndicator busy = new();
	private readonly Label state = new() { Width = 180, Height = 40, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty };
	/// <summary>
	/// Pending input, written by Queue on the UI thread and drained by ControlLoop on the thread
	/// pool. Every access takes lock(events).
	/// </summary>
	private readonly List<InputEvent> events = new();
	/// <summary>
	/// The maximum count is 1, so any number of Queue calls between two drains collapse into a
	/// single wake-up for ControlLoop.
	/// </summary>
	private readonly SemaphoreSlim inputReady = new(0, 1);
	private readonly Label transferState = new() { Width = 220, Height = 40, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true, Margin = Padding.Empty };
	private readonly GlyphButton cancelTransfer = new("cancel", "Отменить передачу") { Visible = false };
	/// <summary>
	/// Written by ControlLoop on the thread pool and read by ScreenLoop through Volatile, so both
	/// sides use Volatile accesses.
	/// </summary>
	private long inputRoundTripMs;
	private long lastPerformanceLog;
	/// <summary>
	/// Non-null while a clipboard transfer runs. AutoClipboard uses it as its busy flag, and the
	/// cancel button, a desktop pause and a disconnect cancel through it.
	/// </summary>
	private CancellationTokenSource? transferStop;
	private string session = "";
	/// <summary>
	/// The monitor the current picture actually shows, reset to -1 on disconnect. It is also sent
	/// with every input batch.
	/// </summary>
	private int displayedMonitor = -1;
	private bool connected;
	internal bool SessionConnected => connected;
	internal ServerOptions? TestServerOptions;
	/// <summary>
	/// Set while the server answers frame requests with empty payloads. While it is set, Queue
	/// drops every event except "release".
	/// </summary>
	private bool desktopPaused;
	/// <summary>
	/// Cancelled when the form starts closing. It ends Run and every attempt token linked to it.
	/// </summary>
	private readonly CancellationTokenSource stop = new();

	public Viewer(Invite target, bool preview = false)
	{
		peer = target;
		Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
		Text = $"ArtDesc — {peer.Name}";
		Width = 1280;
		Height = 800;
		MinimumSize = new(820, 450);

		var top = new TableLayoutPanel
		{
			Dock = DockStyle.Top,
			Height = 66,
			Padding = new(14, 10, 14, 10),
			ColumnCount = 3,
			RowCount = 1,
			BackColor = Color.White
		};
		top.ColumnStyles.Add(new(SizeType.Absolute, 200));
		top.ColumnStyles.Add(new(SizeType.Percent, 100));
		top.ColumnStyles.Add(new(SizeType.Absolute, 224));

		var telemetry = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
		var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
		var disconnect = MakeIcon("exit", "Отключиться");
		var reset = MakeIcon("mouse", "Сбросить мышь");
		reset.Click += (_, _) => { Queue(new("resetMouse", 0, 0, 0, false)); picture.Focus(); };
		disconnect.Click += (_, _) => Close();
		quality.Items.AddRange(new object[]{ "Авто", "Низко", "Средне", "Качество", "Ультра" });
		// Preview mode ignores the stored preference, starts in Auto and keeps the combo enabled.
		// Otherwise the combo is enabled only when the Hello reports QualityControl.
		selectedQuality = preview ? PictureQuality.Auto : QualityPreference.Read();
		// Combo index 0 is Auto, and enum value n sits at index n+1. For example, enum value 2 is
		// shown at index 3.
		quality.SelectedIndex = selectedQuality == PictureQuality.Auto ? 0 : (int)selectedQuality + 1;
		quality.Enabled = preview;
		tips.SetToolTip(quality, "Авто — по скорости соединения. Остальные режимы — фиксированные.");
		quality.SelectionChangeCommitted += (_, _) =>
		{
			var selected = quality.SelectedIndex == 0 ? PictureQuality.Auto : (PictureQuality)(quality.SelectedIndex - 1);
			// The preference is written before selectedQuality changes. If the write throws, the
			// old quality stays in effect and the catch puts the combo back to match it.
			try { if (!preview) QualityPreference.Write(selected); selectedQuality = selected; adaptiveFrames.Reset(); }
			catch (Exception ex)
			{
				quality.SelectedIndex = selectedQuality == PictureQuality.Auto ? 0 : (int)selectedQuality + 1;
				MessageBox.Show(this, ex.Message, "Качество картинки");
			}
			picture.Focus();
		};
		actions.Controls.AddRange(new Control[] { quality, reset, disconnect });
		telemetry.Controls.AddRange(new Control[] { state, busy, transferState, cancelTransfer });
		// The transfer label gets whatever width the telemetry row has left after 262 px and never
		// goes below 70 px. For example, a 500 px row leaves it 238 px.
		telemetry.SizeChanged += (_, _) => transferState.Width = Math.Max(70, telemetry.ClientSize.Width - 262);
		tips.SetToolTip(cancelTransfer, "Отменить передачу");
		transferState.TextChanged += (_, _) => tips.SetToolTip(transferState, transferState.Text);
		cancelTransfer.Click += (_, _) => transferStop?.Cancel();
		top.Controls.Add(monitorBar, 0, 0);
		top.Controls.Add(telemetry, 1, 0);
		top.Controls.Add(actions, 2, 0);
		// Picture is added before top so that top docks first and the Fill-docked picture takes
		// only the space below it.
		Controls.Add(picture);
		Controls.Add(top);
		UiTheme.Apply(this);
		picture.BackColor = UiTheme.Ink;
		top.BackColor = Color.White;
		picture.ClipboardShortcut = paste => AutoClipboard(paste);
		// A preview shows two sample monitor buttons; a real connection rebuilds them from the
		// Hello's screen count.
		BuildMonitors(preview ? 2 : 0);
		if (preview)
		{
			state.Text = "Кадр 90 мс\nВвод 47 мс · TLS";
			transferState.Text = "Буфер синхронизирован";
		}
		FormClosed += (_, _) => tips.Dispose();

		picture.MouseMove += (_, e) => MouseEvent("pointer", e);
		// Capturing the mouse on press keeps drag events coming when the pointer leaves the
		// control. Losing capture sends "releaseButtons" so no remote button stays held.
		picture.MouseDown += (_, e) => { picture.Focus(); picture.Capture = true; MouseEvent("button", e, true); };
		picture.MouseUp += (_, e) => { MouseEvent("button", e, false); picture.Capture = false; };
		picture.MouseCaptureChanged += (_, _) => { if (!picture.Capture) Queue(new("releaseButtons", 0, 0, 0, false)); };
		picture.MouseWheel += (_, e) => MouseEvent("wheel", e);
		picture.KeyInput += Queue;
		picture.LostFocus += (_, _) => Queue(new("release", 0, 0, 0, false));
		Deactivate += (_, _) => Queue(new("release", 0, 0, 0, false));
		Activated += (_, _) => RestoreInputFocus();
		VisibleChanged += (_, _) => { if (Visible) RestoreInputFocus(); else Queue(new("release", 0, 0, 0, false)); };
		FormClosing += (_, e) =>
		{
			// Only the first close request is logged; later ones find stop already cancelled.
			if (!stop.IsCancellationRequested) AppLog.Write("viewer.close.requested", $"reason={e.CloseReason}");
			stop.Cancel();
		};
		FormClosed += (_, _) => { picture.Image?.Dispose(); picture.Image = null; };
		// Starting after Shown gives the connection loop a visible owner for its message boxes.
		if (!preview) Shown += async (_, _) => await Run();
	}

	private GlyphButton MakeIcon(string glyph, string description)
	{
		var button = new GlyphButton(glyph, description);
		tips.SetToolTip(button, description);
		return button;
	}

	private void BuildMonitors(int count)
	{
		// Controls.Clear does not dispose the removed buttons, so they are disposed here first.
		foreach (var control in monitorBar.Controls.Cast<Control>().ToArray()) control.Dispose();
		monitorBar.Controls.Clear(); monitorButtons.Clear();
		for (var monitor = 0; monitor < count; monitor++)
		{
			var local = monitor; // closure must retain this monitor's identity
			var button = MakeIcon("monitor", $"Монитор {monitor + 1}");
			button.Badge = (monitor + 1).ToString();
			button.Tag = monitor;
			button.Click += (_, _) => SelectMonitor(local);
			monitorButtons.Add(button); monitorBar.Controls.Add(button);
		}
		var all = MakeIcon("both", "Все мониторы");
		// The "all" button's Tag of -1 matches SelectMonitor(-1). It is disabled when there are no
		// monitors to choose from.
		all.Tag = -1; all.Enabled = count > 0; all.Selected = true;
		all.Click += (_, _) => SelectMonitor(-1); monitorButtons.Add(all); monitorBar.Controls.Add(all);
		var span = MakeIcon("expand", "Развернуть на локальные мониторы · F11 для выхода");
		span.Click += (_, _) => ToggleSpan();
		monitorBar.Controls.Add(span);
		monitorBar.AutoScroll = count > 2;
		// Every rebuild resets the selection to all monitors. ConnectAndDisplay restores an
		// earlier choice afterwards when that monitor still exists.
		SelectMonitor(-1);
	}

	private void SelectMonitor(int monitor)
	{
		selectedMonitor = monitor;
		// Only buttons in monitorButtons are highlighted, so the span button never is.
		foreach (var button in monitorButtons) button.Selected = (int)button.Tag! == monitor;
		// Queued input was aimed at the previous monitor's coordinates, so it is discarded and a
		// release is sent in its place.
		lock (events) events.Clear();
		Queue(new("release", 0, 0, 0, false));
		if (connected) picture.Focus();
	}

	internal void PreviewTransfer()
	{
		busy.Active = true;
		cancelTransfer.Visible = true;
		transferState.Text = "Передача · 12,4 / 28,0 МБ";
	}

	private void RestoreInputFocus()
	{
		if (!connected || !Visible || WindowState == FormWindowState.Minimized || !IsHandleCreated) return;
		// Never retain mouse or keyboard state across focus changes.
		Queue(new("release", 0, 0, 0, false));
		// Focus is moved after the current activation message is handled. The checks run again
		// because the form may have closed or disconnected by then.
		BeginInvoke(() =>
		{
			if (!IsDisposed && Visible && connected)
			{
				picture.Select();
				picture.Focus();
			}
		});
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Handled at form level, so Ctrl+Shift+F12 closes the viewer before the picture's key
		// handling can forward it. F11 is taken here only while the window spans the screens.
		if (keyData == (Keys.Control | Keys.Shift | Keys.F12))
		{
			Close();
			return true;
		}
		if (keyData == Keys.F11 && full) { ToggleSpan(); return true; }
		return base.ProcessCmdKey(ref msg, keyData);
	}

	private bool full;
	private Rectangle previousBounds;
	private FormWindowState previousState;

	private void ToggleSpan()
	{
		if (!full)
		{
			// The window must be Normal before Bounds is set, or a maximized window would not take
			// the virtual-screen rectangle that covers every local monitor.
			previousState = WindowState; previousBounds = Bounds;
			WindowState = FormWindowState.Normal;
			FormBorderStyle = FormBorderStyle.None;
			Bounds = SystemInformation.VirtualScreen;
		}
		else
		{
			// Restoring applies the border and bounds first and the saved window state last, so a
			// window that was maximized is maximized again.
			FormBorderStyle = FormBorderStyle.Sizable;
			Bounds = previousBounds;
			WindowState = previousState;
		}
		full = !full;
		picture.Focus();
	}

	private void Queue(InputEvent ev)
	{
		// While the desktop is paused only "release" passes. Before a connection exists nothing is
		// queued, and only dropped button events are logged.
		if (desktopPaused && ev.Kind != "release") return;
		if (!connected)
		{
			if (ev.Kind == "button")
				AppLog.Write("mouse.skipped", "reason=not_connected");
			return;
		}
		lock (events)
		{
			// Retain only the latest pointer position; buttons and wheel deltas
			// are never merged.
			if (ev.Kind is "move" or "pointer" &&
				events.Count > 0 && events[^1].Kind == ev.Kind && events[^1].Code == ev.Code)
				events[^1] = ev;
			else
			{
				// If the channel stalls and 500 events pile up, all of them are dropped and the
				// list restarts with a release so the remote side holds no keys or buttons.
				if (events.Count >= 500) { events.Clear(); events.Add(new("release", 0, 0, 0, false)); }
				events.Add(ev);
			}
			// The count is checked first because releasing a semaphore already at its maximum of 1
			// throws. The check runs under the lock, so two Queue calls cannot both release.
			if (inputReady.CurrentCount == 0) inputReady.Release();
		}
	}

	internal static PointF? MapPoint(Size client, Size image, Point point, bool clamp)
	{
		// Uses the same letterbox fit as Zoom. For a 1000×600 client and a 1920×1080 image, scale
		// is 0.5208, so w = 1000 and h = 562.5 with 18.75 px bars; point (500,300) maps to (0.5,
		// 0.5).
		var scale = Math.Min((double)client.Width / image.Width, (double)client.Height / image.Height);
		// A client with zero width or height gives a scale of 0, so there is no point to return.
		if (scale <= 0) return null;
		var w = image.Width * scale; var h = image.Height * scale;
		var x = (point.X - (client.Width - w) / 2) / w; var y = (point.Y - (client.Height - h) / 2) / h;
		// Without clamping, points in the letterbox bars give null. With clamping they snap to the
		// nearest image edge.
		if (!clamp && (x < 0 || x > 1 || y < 0 || y > 1)) return null;
		return new((float)Math.Clamp(x, 0, 1), (float)Math.Clamp(y, 0, 1));
	}

	private void MouseEvent(string kind, MouseEventArgs e, bool down = false)
	{
		if (kind == "button")
			AppLog.Write("mouse.viewer", $"button={e.Button}; down={down}; focused={picture.Focused}; capture={picture.Capture}");
		if (picture.Image is null || displayedMonitor != selectedMonitor)
		{
			if (kind == "button")
				AppLog.Write("mouse.skipped", "reason=frame_or_monitor_not_ready");
			return;
		}
		// Points are clamped while the mouse is captured or a button is released, so drags that
		// leave the image still reach its edge and a button-up is never lost.
		var p = MapPoint(picture.ClientSize, picture.Image.Size, e.Location, picture.Capture || (kind == "button" && !down));
		if (p is null)
		{
			if (kind == "button")
				AppLog.Write("mouse.skipped", "reason=outside_image");
			return;
		}
		// One field carries three meanings: the wheel delta, a bitmask of held buttons for pointer
		// moves (middle is 4), or a button number for clicks (middle is 3).
		var button = kind == "wheel" ? e.Delta :
			kind == "pointer" ? HeldMouseButtons() :
			e.Button == System.Windows.Forms.MouseButtons.Left ? 1 :
			e.Button == System.Windows.Forms.MouseButtons.Right ? 2 :
			e.Button == System.Windows.Forms.MouseButtons.Middle ? 3 : 0;
		Queue(new(kind, p.Value.X, p.Value.Y, button, down));
	}

	private static int HeldMouseButtons()
	{
		var buttons = System.Windows.Forms.Control.MouseButtons;
		return (buttons.HasFlag(System.Windows.Forms.MouseButtons.Left) ? 1 : 0) |
			(buttons.HasFlag(System.Windows.Forms.MouseButtons.Right) ? 2 : 0) |
			(buttons.HasFlag(System.Windows.Forms.MouseButtons.Middle) ? 4 : 0);
	}

	private async Task Run()
	{
		var failures = 0;
		while (!stop.IsCancellationRequested)
		{
			try
			{
				state.Text = failures == 0 ? "Подключение…" : $"Переподключение {failures}…";
				await ConnectAndDisplay();
				failures = 0;
			}
			catch (Exception) when (stop.IsCancellationRequested) { break; }
			catch (Exception error)
			{
				AppLog.Error("viewer.connection.failed", error);
				// Authentication failures and InvalidDataException end the retry loop. These
				// include the version check and a protocol mismatch in ScreenLoop.
				if (error is AuthenticationException or InvalidDataException)
				{
					MessageBox.Show(this, "Проверка соединения не пройдена.\n" + error.Message, "ArtDesc");
					break;
				}
				failures++;
				// Waits 2 s for each of the first three failures, then as many seconds as there
				// have been failures, up to 15. For example, the 4th failure waits 4 s and the
				// 20th waits 15 s.
				var delay = Math.Min(15, failures <= 3 ? 2 : failures);
				state.Text = "Связь потеряна";
				transferState.Text = $"Повтор через {delay} с · отключение кнопкой справа";
				try { await Task.Delay(TimeSpan.FromSeconds(delay), stop.Token); } catch (OperationCanceledException) { break; }
			}
		}
		if (!IsDisposed) Close();
	}

	private async Task ConnectAndDisplay()
	{
		// Linked to stop, so closing the form cancels the attempt. Either loop can also cancel it
		// alone, which ends the other loop.
		using var attempt = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
		var ct = attempt.Token;
		try
		{
			using var data = await Connection.Open(peer, "screen", "", ct, TestServerOptions);
			transferState.Text = "";
			var ssl = data.Stream;
			using var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
			helloTimeout.CancelAfter(TimeSpan.FromSeconds(12));
			var hello = await Wire.Receive<Hello>(ssl, 16 * 1024, helloTimeout.Token);
			if (hello.Error is not null) throw new IOException(hello.Error);
			// The session string must be exactly 64 characters because it is passed to the input
			// and clipboard connections.
			if (hello.Version < 4 || hello.Session.Length != 64) throw new InvalidDataException("Обновите ArtDesc на удалённом ПК.");
			picture.ClipboardShortcut = hello.LoginOnly ? null : paste => AutoClipboard(paste);
			if (hello.LoginOnly) transferState.Text = "Экран входа Windows";
			quality.Enabled = hello.QualityControl;
			session = hello.Session;
			AppLog.Write("viewer.connected", $"delta={hello.DeltaFrames}");
			using var control = await Connection.Open(peer, "input", session, ct, TestServerOptions);
			// The choice is saved because BuildMonitors resets the selection to -1.
			var requestedMonitor = selectedMonitor;
			BuildMonitors(hello.Screens.Length);
			SelectMonitor(requestedMonitor < hello.Screens.Length ? requestedMonitor : -1);
			adaptiveFrames.Reset();
			connected = true; picture.Focus();
			var inputTask = Task.Run(() => ControlLoop(control.Stream, attempt));
			try { await ScreenLoop(ssl, hello.FrameScaling, data.ViaRelay, hello.UnchangedFrames, hello.DeltaFrames, ct); }
			finally
			{
				// Cancelling before awaiting wakes ControlLoop from its wait, so the await
				// finishes promptly.
				attempt.Cancel();
				await inputTask;
			}
			// The screen loop also ends when the input channel fails: no success.
			if (!stop.IsCancellationRequested) throw new IOException("Канал управления отключён.");
		}
		finally
		{
			// Runs on every exit path, so Queue stops collecting input and no stale picture or
			// session survives into the next attempt.
			connected = false;
			desktopPaused = false;
			session = "";
			displayedMonitor = -1;
			transferStop?.Cancel();
			lock (events) events.Clear();
			picture.Image?.Dispose();
			picture.Image = null;
			AppLog.Write("viewer.disconnected", "");
		}
	}

	private async Task ScreenLoop(Stream ssl, bool frameScaling, bool viaRelay, bool unchangedFrames, bool deltaFrames, CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			// The request is rebuilt on every pass, so a monitor or quality change applies to the
			// next frame.
			var request = adaptiveFrames.BuildRequest(selectedMonitor, selectedQuality, viaRelay, frameScaling, unchangedFrames) with
			{
				SupportsDeltaFrames = deltaFrames
			};
			var requestStart = Environment.TickCount64;
			// Taken before the awaits because the user can switch monitors while a frame is in
			// flight, and the frame belongs to the monitor it was requested for.
			var requestedMonitor = selectedMonitor;
			var automatic = selectedQuality == PictureQuality.Auto;
			using (var frameTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
			{
				// A timeout here throws a cancellation that the filter below does not catch,
				// because ct is still live. Run then counts it as a failure and reconnects.
				frameTimeout.CancelAfter(TimeSpan.FromSeconds(15));
				try
				{
					await Wire.Send(ssl, request, frameTimeout.Token); var bytes = await Wire.Read(ssl, Wire.MaxFrameBytes, frameTimeout.Token);
					long headerAt = Environment.TickCount64;
					if (unchangedFrames && FrameReuse.IsUnchanged(bytes))
					{
						// An unchanged marker is only valid against a picture of the same monitor.
						// Anything else throws InvalidDataException, which Run treats as fatal.
						if (picture.Image is null || desktopPaused || displayedMonitor != requestedMonitor)
							throw new InvalidDataException("Нет исходного кадра для повторного отображения.");
						state.Text = $"Кадр без изменений\nВвод {Volatile.Read(ref inputRoundTripMs)} мс · TLS";
						// Paces the next request to about 100 ms when visible and 250 ms when
						// hidden, minus time already spent. For example, 30 ms spent leaves a 70
						// ms wait.
						await Task.Delay((int)Math.Max(1, (Visible ? 100 : 250) - (Environment.TickCount64 - requestStart)), ct);
						continue;
					}
					// An empty payload means the remote desktop is unavailable. On the first one,
					// input, any clipboard transfer and the picture are dropped; later ones just
					// poll every 250 ms.
					if (bytes.Length == 0)
					{
						if (!desktopPaused)
						{
							desktopPaused = true;
							lock (events) events.Clear();
							Queue(new("release", 0, 0, 0, false));
							transferStop?.Cancel();
							picture.Image?.Dispose(); picture.Image = null;
						}
						state.Text = "Ожидание · TLS"; transferState.Text = "Подтвердите UAC на удалённом ПК";
						await Task.Delay(250, ct); continue;
					}
					if (desktopPaused)
					{
						desktopPaused = false;
						lock (events) events.Clear();
						Queue(new("release", 0, 0, 0, false));
						transferState.Text = "Рабочий стол доступен";
						picture.Focus();
					}
					// A delta frame is decoded onto a copy of the current picture, because the
					// PictureBox keeps using its image while decoding runs on another thread.
					Bitmap? baseline = FrameDelta.IsDelta(bytes) && picture.Image is not null ? new Bitmap(picture.Image) : null;
					try
					{
						// Keep decoding off the WinForms message loop, otherwise a
						// full-screen frame blocks input and toolbar repainting.
						var image = await Task.Run(() => FrameDelta.Decode(bytes, baseline, deltaFrames));
						if (ct.IsCancellationRequested || IsDisposed) { image.Dispose(); break; }
						if (displayedMonitor != requestedMonitor)
						{
							// Stale mouse events may target a monitor that is no longer
							// displayed. Do not replay them after the user switches.
							lock (events) events.Clear();
							Queue(new("release", 0, 0, 0, false));
						}
						displayedMonitor = requestedMonitor;
						// The new image is assigned before the old one is disposed, so the control
						// never paints a disposed bitmap.
						var old = picture.Image;
						picture.Image = image;
						old?.Dispose();
						var frameTime = Environment.TickCount64 - requestStart;
						var inputTime = Volatile.Read(ref inputRoundTripMs);
						state.Text = $"Кадр {frameTime} мс\nВвод {(inputTime > 0 ? inputTime.ToString() : "—")} мс · TLS";
						tips.SetToolTip(state,
							$"{(viaRelay ? "Через сервер" : "Напрямую")} · {image.Width}×{image.Height} · {bytes.Length/1024} КБ\n" +
							"Кадр: получение и декодирование. Ввод: подтверждение команды.\n" +
							(automatic ? "Разрешение подстраивается под скорость соединения." : "Разрешение соответствует выбранному качеству."));
						// A delta frame's transfer time does not describe the quality
						// needed for its reconstructed full coordinate space.
						if (automatic && !FrameDelta.IsDelta(bytes)) adaptiveFrames.Observe(frameTime, inputTime);
						if (Environment.TickCount64 - lastPerformanceLog >= 5000)
						{
							lastPerformanceLog = Environment.TickCount64;
							AppLog.Write("viewer.performance", $"route={(viaRelay ? "relay" : "direct")}; frame_ms={frameTime}; input_ms={inputTime}; bytes={bytes.Length}; width={image.Width}; height={image.Height}; adaptive={automatic}; receive_ms={headerAt - requestStart}; decode_ms={Environment.TickCount64 - headerAt}; delta={FrameDelta.IsDelta(bytes)}");
						}
						// Aims for about one frame every 33 ms, at least 1 ms, and slows to 250 ms
						// when the window is hidden or minimized.
						await Task.Delay(!Visible || WindowState == FormWindowState.Minimized ? 250 : (int)Math.Max(1, 33 - (Environment.TickCount64 - requestStart)), ct);
					}
					finally { baseline?.Dispose(); }
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
			}
		}
	}

	private async Task ControlLoop(Stream stream, CancellationTokenSource attempt)
	{
		var ct = attempt.Token;
		try
		{
			while (!ct.IsCancellationRequested)
			{
				// A timeout returns false but the loop continues, so a batch, possibly empty, is
				// sent about every 500 ms even without input.
				await inputReady.WaitAsync(500, ct);
				InputEvent[] batch;
				lock (events)
				{
					// The batch is copied under the lock and sent outside it, so Queue on the UI
					// thread never waits on the network.
					batch = events.ToArray();
					events.Clear();
				}
				using var commandTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
				commandTimeout.CancelAfter(TimeSpan.FromSeconds(8));
				var clicks = batch.Count(ev => ev.Kind is "button" or "resetMouse");
				if (clicks > 0) AppLog.Write("mouse.send", $"transitions={clicks}");
				var sentAt = Environment.TickCount64;
				// displayedMonitor is written on the UI thread, so it is read with Volatile here.
				await Wire.Send(stream, new Request(Volatile.Read(ref displayedMonitor), batch, PictureQuality.Medium, false), commandTimeout.Token);
				var reply = await Wire.Receive<Reply>(stream, 4096, commandTimeout.Token);
				Volatile.Write(ref inputRoundTripMs, Environment.TickCount64 - sentAt);
				if (clicks > 0) AppLog.Write("mouse.ack", $"success={reply.Error is null}");
				if (reply.Error is not null)
					ReportInputError(reply.Error);
				// The short pause lets more events build up into the next batch.
				await Task.Delay(4, ct);
			}
		}
		catch (Exception error)
		{
			// An error is reported only when it was not caused by cancellation. Cancelling the
			// attempt also ends ScreenLoop, and ConnectAndDisplay then throws so Run reconnects.
			if (!ct.IsCancellationRequested)
			{
				ReportInputError("Канал управления отключён: " + error.Message);
			}
			attempt.Cancel();
		}
	}

	private void ReportInputError(string error)
	{
		AppLog.Write("input.error", error);
		// Called from the thread pool, so the label update is marshalled to the UI thread.
		// BeginInvoke throws InvalidOperationException once the handle is gone, and that is
		// ignored.
		try { BeginInvoke(() => { if (!IsDisposed) transferState.Text = error; }); } catch (InvalidOperationException) { }
	}

	private async Task AutoClipboard(bool paste)
	{
		// Only one transfer runs at a time. Requests are ignored while disconnected or while the
		// remote desktop is paused.
		if (!connected || desktopPaused || transferStop is not null) return;
		using var transfer = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
		// Publishing the source lets the cancel button, a desktop pause and a disconnect all
		// cancel this transfer.
		transferStop = transfer;
		busy.Active = true; cancelTransfer.Visible = true;
		transferState.Text = paste ? "Доставка и вставка…" : "Копирование с удалённого ПК…";
		AppLog.Write("clipboard.start", paste ? "paste" : "copy");
		try
		{
			await ClipboardBridge.Transfer(
				peer,
				session,
				paste,
				transfer.Token,
				new Progress<string>(text => { if (!IsDisposed) transferState.Text = text; }));
			AppLog.Write("clipboard.complete", "");
		}
		catch (Exception error)
		{
			AppLog.Error("clipboard.failed", error);
			if (!IsDisposed) transferState.Text = transfer.IsCancellationRequested ? "Передача отменена" : error.Message;
		}
		finally
		{
			// Cleared before the controls are hidden so that the next shortcut can start a
			// transfer.
			transferStop = null;
			if (!IsDisposed) { busy.Active = false; cancelTransfer.Visible = false; }
		}
	}
}
