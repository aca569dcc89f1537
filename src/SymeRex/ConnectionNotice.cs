/*
 * Shows a borderless, topmost notice in the bottom-right corner of the screen under the cursor,
 * telling the user that a support specialist has connected. It closes after LifetimeMilliseconds
 * or when the close button is clicked, and the countdown starts only once the form has been shown.
 */
namespace SymeRex;
internal sealed class ConnectionNotice : Form
{
    internal const int LifetimeMilliseconds = 10_000;
    internal const string MessageText = "К вашему компьютеру подключился специалист технической поддержки.\n\nНа время проведения работ просим воздержаться от использования клавиатуры и мыши.";
    private readonly Timer timer = new() { Interval = LifetimeMilliseconds };
    /// <summary>
    /// Showing without activation keeps the notice from taking focus away from the window the user
    /// is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x0800_0000 | 0x80; return p; } }
    public ConnectionNotice()
    {
        Text = "ArtDesc — техническая поддержка"; ClientSize = new(480, 230); FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual; ShowInTaskbar = false; TopMost = true; BackColor = Color.White;
        Font = new("Segoe UI", 10);
        // Places the form 18 pixels in from the right and bottom edges of the working area, so it
        // stays clear of the taskbar.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea; Location = new(area.Right - Width - 18, area.Bottom - Height - 18);
        var accent = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = UiTheme.Accent };
        var title = new Label { Text = "Подключение технической поддержки", Bounds = new(24, 20, 390, 30), Font = new("Segoe UI", 13, FontStyle.Bold), ForeColor = UiTheme.Ink };
        var body = new Label { Text = MessageText, Bounds = new(24, 64, 432, 125), ForeColor = UiTheme.Ink };
        // The footer gives the ten seconds as fixed text, so it must change along with
        // LifetimeMilliseconds.
        var foot = new Label { Text = "ArtDesc · уведомление закроется через 10 секунд", Bounds = new(24, 199, 432, 22), Font = new("Segoe UI", 9), ForeColor = Color.DimGray };
        var close = new GlyphButton("cancel", "Закрыть уведомление") { Bounds = new(432, 12, 36, 36), TabStop = false };
        close.Click += (_, _) => Close();
        Controls.AddRange([accent, title, body, foot, close]);
        timer.Tick += (_, _) => Close();
    }
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Starting the timer here rather than in the constructor makes the ten seconds count from
        // when the notice appears.
        timer.Start();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
