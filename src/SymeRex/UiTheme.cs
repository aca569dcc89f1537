/*
 * Styles a Windows Forms control tree with one fixed font and palette, and builds a dark header
 * panel. Apply sets the root's font and colours, then Style walks every descendant recursively,
 * flattening ordinary buttons and spacing check boxes. Primary recolours one button as the accent
 * button. Header loads an embedded logo and ties its disposal to the panel's.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SymeRex;

static class UiTheme
{
    internal static readonly Color Ink = Color.FromArgb(48, 48, 48);
    internal static readonly Color Accent = Color.FromArgb(37, 104, 86);
    internal static readonly Color Canvas = Color.FromArgb(243, 246, 244);

    public static void Apply(Control root)
    {
        root.Font = new Font("Segoe UI", 10F);
        root.BackColor = Canvas;
        root.ForeColor = Ink;
        // Style recurses through Controls, so nested children are styled too; controls added after
        // Apply returns are left unstyled.
        Style(root);
    }

    private static void Style(Control root)
    {
        foreach (Control control in root.Controls)
        {
            // GlyphButton instances skip the flat styling and keep their own look.
            if (control is Button button and not GlyphButton)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Color.FromArgb(216, 219, 214);
                button.BackColor = Color.White;
                button.ForeColor = Ink;
                button.Padding = new Padding(10, 4, 10, 4);
                button.Cursor = Cursors.Hand;
                button.MinimumSize = new Size(0, 36);
            }
            if (control is CheckBox)
            {
                control.Margin = new Padding(3, 8, 3, 8);
                control.Cursor = Cursors.Hand;
            }
            Style(control);
        }
    }

    /// <summary>
    /// Call this after Apply, because Style would otherwise reset BackColor and ForeColor to white
    /// and Ink.
    /// </summary>
    public static void Primary(Button button)
    {
        button.BackColor = Accent;
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderSize = 0;
    }

    public static Panel Header(string caption)
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 86,
            BackColor = Ink,
            Padding = new Padding(24, 16, 24, 16)
        };
        // The stream stays open while the bitmap lives, since a GDI+ bitmap built from a stream
        // needs it; the Disposed handler releases both.
        var stream = typeof(UiTheme).Assembly.GetManifestResourceStream("SymeRex.Assets.PrivoTec-white.png")!;
        var logo = new PictureBox
        {
            Image = new Bitmap(stream),
            Dock = DockStyle.Right,
            Width = 170,
            SizeMode = PictureBoxSizeMode.Zoom
        };
        header.Disposed += (_, _) => { logo.Image?.Dispose(); stream.Dispose(); };
        // The caption is right-aligned inside a 380-pixel strip docked left, while the logo docks
        // right.
        header.Controls.Add(new Label
        {
            Text = caption,
            Dock = DockStyle.Left,
            Width = 380,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 13F)
        });
        header.Controls.Add(logo);
        return header;
    }

}
