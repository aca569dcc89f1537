/*
 * Passes keyboard input from this focusable picture box to KeyInput as key-down and key-up events.
 * Ctrl+C and Ctrl+V without Alt or Shift go to the clipboard callback instead, but only when one
 * is set.
 */
using System.Windows.Forms;

namespace SymeRex;

sealed class ScreenView : PictureBox
{
  internal event Action<InputEvent>? KeyInput;
  internal Action<bool>? ClipboardShortcut;
  /// <summary>
  /// Holds the keys whose press went to the clipboard callback. While the key is held, repeats fail
  /// Add and do not fire again, and its key-up is swallowed.
  /// </summary>
  readonly HashSet<Keys> consumed = [];

  public ScreenView()
  {
    SetStyle(ControlStyles.Selectable, true);
    TabStop = true;
    KeyDown += (_, e) =>
    {
      var shortcut = ClipboardShortcut != null && e.Control && !e.Alt && !e.Shift &&
        e.KeyCode is Keys.C or Keys.V;
      if (shortcut)
      {
        if (consumed.Add(e.KeyCode)) ClipboardShortcut!(e.KeyCode == Keys.V);
        e.Handled = true;
      }
      else
      {
        KeyInput?.Invoke(new InputEvent("key", 0, 0, (int)e.KeyCode, true));
        e.Handled = true;
      }
    };
    KeyUp += (_, e) =>
    {
      if (consumed.Remove(e.KeyCode)) e.Handled = true;
      else { KeyInput?.Invoke(new InputEvent("key", 0, 0, (int)e.KeyCode, false)); e.Handled = true; }
    };
    KeyPress += (_, e) => e.Handled = true;
    // A key released after focus leaves never reaches KeyUp here. Without this, the next press of
    // that key would never fire the shortcut.
    LostFocus += (_, _) => consumed.Clear();
  }

  /// <summary>
  /// Returning true for every key keeps arrows and Tab out of focus navigation, so they reach
  /// KeyDown.
  /// </summary>
  protected override bool IsInputKey(Keys keyData) => true;
}
