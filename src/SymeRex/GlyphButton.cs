/*
 * Paints a flat 40-pixel button as a small line icon chosen by the Glyph string, drawn in a
 * 24-unit box centred in the control. The background has three states: the accent colour when
 * Selected, a pale tint while the mouse pointer is over the client area, and BackColor otherwise.
 * The stroke is silver when disabled and white on the accent fill. Setting Selected repaints at
 * once. Badge text is drawn only by the monitor glyph.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SymeRex;

internal sealed class GlyphButton : Button
{
    private bool selected;

    public string Glyph { get; }

    [DefaultValue(false)]
    public bool Selected
    {
        get => selected;
        set
        {
            selected = value;
            Invalidate();
        }
    }

    [DefaultValue("")]
    public string Badge { get; set; } = "";

    /// <summary>
    /// The label becomes both the accessible name and the description because the button shows no
    /// visible text. UserPaint with double buffering leaves all drawing to OnPaint.
    /// </summary>
    public GlyphButton(string glyph, string label)
    {
        Glyph = glyph;
        AccessibleName = label;
        AccessibleDescription = label;
        Size = new Size(40, 40);
        Margin = new Padding(3);
        Cursor = Cursors.Hand;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.White;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Hover is judged at paint time by converting the cursor's screen position to client
        // coordinates.
        using var background = new SolidBrush(Selected
            ? UiTheme.Accent
            : ClientRectangle.Contains(PointToClient(MousePosition))
                ? Color.FromArgb(231, 240, 236)
                : BackColor);
        g.FillRectangle(background, ClientRectangle);
        using var pen = new Pen(!Enabled
            ? Color.Silver
            : Selected ? Color.White : ForeColor, 1.7f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // The transform is saved so glyph coordinates in the 0 to 24 box can be shifted to the
        // centre; at the 40x40 size the offset is 8,8. Restoring it afterwards keeps the focus
        // rectangle in control coordinates.
        var state = g.Save();
        g.TranslateTransform((Width - 24) / 2f, (Height - 24) / 2f);
        // A Glyph value that matches no case draws only the background and the focus cue.
        switch (Glyph)
        {
            case "monitor":
                g.DrawRectangle(pen, 2, 3, 20, 14);
                Line(12, 17, 12, 21); Line(8, 21, 16, 21);
                // The badge is centred inside the monitor's screen rectangle in the stroke colour,
                // so it turns white when selected and silver when disabled.
                if (Badge.Length > 0)
                    using (var font = new Font("Segoe UI", 8, FontStyle.Bold))
                    using (var brush = new SolidBrush(pen.Color))
                    using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(Badge, font, brush, new RectangleF(2, 2, 20, 15), format);
                break;
            case "both":
                g.DrawRectangle(pen, 1, 3, 14, 10); g.DrawRectangle(pen, 9, 10, 14, 10); Line(16, 20, 16, 23);
                break;
            case "connect": Line(4, 12, 20, 12); Line(14, 6, 20, 12); Line(14, 18, 20, 12); break;
            case "export": Line(4, 15, 4, 21); Line(4, 21, 20, 21); Line(20, 21, 20, 15); Line(12, 16, 12, 3); Line(7, 8, 12, 3); Line(17, 8, 12, 3); break;
            case "import": Line(4, 15, 4, 21); Line(4, 21, 20, 21); Line(20, 21, 20, 15); Line(12, 3, 12, 16); Line(7, 11, 12, 16); Line(17, 11, 12, 16); break;
            case "plus": Line(12, 4, 12, 20); Line(4, 12, 20, 12); break;
            case "edit": g.DrawPolygon(pen, [new Point(4, 16), new Point(16, 4), new Point(20, 8), new Point(8, 20), new Point(3, 21)]); Line(14, 6, 18, 10); break;
            case "trash": Line(4, 6, 20, 6); Line(9, 3, 15, 3); g.DrawRectangle(pen, 6, 6, 12, 15); Line(10, 10, 10, 17); Line(14, 10, 14, 17); break;
            case "copy": g.DrawRectangle(pen, 8, 8, 12, 13); Line(4, 16, 4, 3); Line(4, 3, 16, 3); break;
            case "refresh": g.DrawArc(pen, 4, 4, 16, 16, 40, 280); Line(20, 3, 20, 9); Line(14, 9, 20, 9); break;
            case "mouse": g.DrawEllipse(pen, 5, 2, 14, 20); Line(12, 2, 12, 9); Line(5, 10, 19, 10); break;
            case "exit": g.DrawArc(pen, 3, 3, 18, 18, -50, 280); Line(12, 1, 12, 12); break;
            case "expand": Line(3, 9, 3, 3); Line(3, 3, 9, 3); Line(15, 3, 21, 3); Line(21, 3, 21, 9); Line(21, 15, 21, 21); Line(21, 21, 15, 21); Line(9, 21, 3, 21); Line(3, 21, 3, 15); break;
            case "cancel": Line(6, 6, 18, 18); Line(6, 18, 18, 6); break;
        }
        g.Restore(state);
        // The focus rectangle is inset 3 pixels and drawn only when keyboard focus cues are shown.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -3, -3));
        // The local helper reuses the one pen, so every glyph segment gets the same colour, width
        // and rounded caps.
        void Line(float x1, float y1, float x2, float y2) => g.DrawLine(pen, x1, y1, x2, y2);
    }
}
