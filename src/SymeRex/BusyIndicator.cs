/*
 * Draws a spinning progress ring that appears only while Active is true. Setting Active shows or
 * hides the control, starts or stops a 70 ms timer, and repaints. Each tick advances the arc's
 * start angle and repaints again.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SymeRex;

internal sealed class BusyIndicator : Control
{
    private readonly Timer timer = new() { Interval = 70 };
    private int angle;
    private bool active;

    [DefaultValue(false)]
    public bool Active
    {
        get => active;
        set
        {
            active = value;
            Visible = value;
            // The timer runs only while the indicator is visible, so a hidden indicator does no
            // redraw work.
            timer.Enabled = value;
            Invalidate();
        }
    }

    public BusyIndicator()
    {
        Size = new Size(28, 40); Margin = Padding.Empty;
        AccessibleName = "Передача буфера"; AccessibleRole = AccessibleRole.ProgressBar;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        // The angle steps through twelve positions, 0 to 330, so one full turn takes 12 ticks,
        // about 840 ms.
        timer.Tick += (_, _) => { angle = (angle + 30) % 360; Invalidate(); };
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var track = new Pen(Color.FromArgb(223, 231, 226), 2.5f);
        using var runner = new Pen(UiTheme.Accent, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        e.Graphics.DrawEllipse(track, 5, 11, 16, 16);
        // The accent arc covers 250 of the 360 degrees and starts at the current angle, over a
        // full pale track circle of the same 16-pixel bounds.
        e.Graphics.DrawArc(runner, 5, 11, 16, 16, angle, 250);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
