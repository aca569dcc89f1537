namespace SymeRex;

/// <summary>Remote input: held keys on focus loss, the key code of a shifted key, and where a pointer lands.</summary>
internal static class InputTests
{
    static void Check(bool ok, string what) { if (!ok) throw new Exception(what); }

    internal static void Run()
    {
        var writes = new List<uint[]>();
        var input = new InputController { MouseTestSink = writes.Add };

        // Focus loss lifts every held key once (Ctrl plain, Left arrow extended), and only those.
        input.Apply(new InputEvent("key", 0, 0, 0x11, true), -1);
        input.Apply(new InputEvent("key", 0, 0, 0x25, true), -1);
        input.Apply(new InputEvent("key", 0, 0, 0x41, true), -1);
        input.Apply(new InputEvent("key", 0, 0, 0x41, false), -1);
        writes.Clear();
        input.Apply(new InputEvent("release", 0, 0, 0, false), -1);
        input.Apply(new InputEvent("release", 0, 0, 0, false), -1);
        Check(writes.Single().OrderBy(flags => flags).SequenceEqual([2U, 3U]), "Focus loss releases exactly the held keys");

        // The viewer sends the bare virtual-key code for a shifted key (Mono's KeyValue carries the modifiers).
        using (var view = new ScreenView())
        {
            var sent = new List<InputEvent>();
            view.KeyInput += sent.Add;
            foreach (var key in new[] { Keys.ShiftKey | Keys.Shift, Keys.A | Keys.Shift })
                typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(view, [new KeyEventArgs(key)]);
            Check(sent.Select(e => e.Code).SequenceEqual([0x10, 0x41]), "Shift+A must reach the host as VK_SHIFT and VK_A");
        }

        // Real injection: the image's edges land on the monitor's first and last pixels.
        var real = new InputController();
        var screen = Desktop.Bounds(0);
        real.Apply(new InputEvent("pointer", 1, 1, 0, false), 0);
        Check(Cursor.Position == new Point(screen.Right - 1, screen.Bottom - 1), $"Far corner landed at {Cursor.Position}, not inside {screen}");
        real.Apply(new InputEvent("move", 0, 0.5, 0, false), 0);
        Check(Cursor.Position == new Point(screen.X, screen.Y + (int)Math.Round((screen.Height - 1) * 0.5)), $"Left edge landed at {Cursor.Position}");
    }
}
