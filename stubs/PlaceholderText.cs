// Stand-in: TextBox.PlaceholderText (.NET Core 3.0+), which net48 lacks. A grey hint label
// inside the box, shown while the box is empty and not focused.
namespace SymeRex;

internal static class PlaceholderStubs
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                var hint = new Label { Text = value, ForeColor = Color.Gray, BackColor = Color.Transparent, AutoSize = false, Dock = DockStyle.Fill, Cursor = Cursors.IBeam };
                void Sync() => hint.Visible = box.TextLength == 0 && !box.Focused;
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => Sync();
                box.GotFocus += (_, _) => Sync();
                box.LostFocus += (_, _) => Sync();
                box.Controls.Add(hint);
                Sync();
            }
        }
    }
}
