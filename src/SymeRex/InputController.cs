using System.Runtime.InteropServices;

namespace SymeRex;

/// <summary>Replays the viewer's mouse and keyboard on this desktop through SendInput.</summary>
internal sealed class InputController
{
    private const uint MoveAbsolute = 0xC001, Wheel = 0x800, KeyUp = 2, Extended = 1;
    private static readonly uint[] Press = [0, 2, 8, 0x20], Lift = [0, 4, 0x10, 0x40];
    private readonly bool[] held = new bool[4];
    private readonly HashSet<int> keys = [];

    [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int X, Y, Data; public uint Flags, Time; public IntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct KeyInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
    [StructLayout(LayoutKind.Explicit)] private struct Union { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }
    [StructLayout(LayoutKind.Sequential)] private struct Input { public uint Type; public Union U; }
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>Receives each batch's flags instead of SendInput (tests).</summary>
    internal Action<uint[]>? MouseTestSink { get; set; }

    internal void Apply(InputEvent input, int monitor)
    {
        switch (input.Kind)
        {
            case "move":
                Send(Position(input, monitor));
                break;
            case "pointer":
                // The viewer reports the buttons it still holds (1 left, 2 right, 4 middle): one held
                // here but not there lost its mouse-up.
                Release(button => (input.Code & (1 << (button - 1))) == 0);
                Send(Position(input, monitor));
                break;
            case "button" when input.Code is >= 1 and <= 3:
                if (input.Down) Release(button => button == input.Code);
                held[input.Code] = input.Down;
                Send(Position(input, monitor), Mouse(input.Down ? Press[input.Code] : Lift[input.Code]));
                break;
            case "wheel":
                Send(Position(input, monitor), Mouse(Wheel, input.Code));
                break;
            case "key" when input.Code is > 0 and < 256:
                if (input.Down) keys.Add(input.Code); else keys.Remove(input.Code);
                Send(Key(input.Code, !input.Down));
                break;
            case "release":
                Release(_ => true);
                if (keys.Count > 0) Send(keys.Select(key => Key(key, true)).ToArray());
                keys.Clear();
                break;
            case "releaseButtons":
                Release(_ => true);
                break;
            case "resetMouse":
                Array.Clear(held, 0, held.Length);
                Send(Mouse(Lift[1]), Mouse(Lift[2]), Mouse(Lift[3]));
                break;
        }
    }

    /// <summary>Ctrl+key for the clipboard bridge (Ctrl+C, Ctrl+V).</summary>
    internal void Shortcut(Keys key) =>
        Send(Key((int)Keys.ControlKey, false), Key((int)key, false), Key((int)key, true), Key((int)Keys.ControlKey, true));

    private void Release(Func<int, bool> which)
    {
        var buttons = Enumerable.Range(1, 3).Where(button => held[button] && which(button)).ToArray();
        foreach (var button in buttons) held[button] = false;
        if (buttons.Length > 0) Send(buttons.Select(button => Mouse(Lift[button])).ToArray());
    }

    /// <summary>The event's 0..1 position on the monitor, in SendInput's 0..65535 virtual-desk units.</summary>
    private static Input Position(InputEvent input, int monitor)
    {
        var bounds = Desktop.Bounds(monitor);
        var desk = SystemInformation.VirtualScreen;
        static int Scale(double at, int start, int length, int deskStart, int deskLength) =>
            (int)(((long)(start + (int)Math.Round(Math.Clamp(at, 0, 1) * (length - 1)) - deskStart) * 65536 + deskLength - 1) / deskLength);
        return Mouse(MoveAbsolute, 0, Scale(input.X, bounds.X, bounds.Width, desk.X, desk.Width),
            Scale(input.Y, bounds.Y, bounds.Height, desk.Y, desk.Height));
    }

    private static Input Mouse(uint flags, int data = 0, int x = 0, int y = 0) =>
        new() { Type = 0, U = new() { Mouse = new() { X = x, Y = y, Data = data, Flags = flags } } };

    private static Input Key(int vk, bool up) => new()
    {
        Type = 1,
        U = new() { Key = new() { Vk = (ushort)vk, Flags = (up ? KeyUp : 0) |
            (vk is >= 0x21 and <= 0x2E or >= 0x5B and <= 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5 ? Extended : 0) } }
    };

    private void Send(params Input[] batch)
    {
        if (MouseTestSink is { } sink)
        {
            sink(batch.Select(input => input.Type == 0 ? input.U.Mouse.Flags : input.U.Key.Flags).ToArray());
            return;
        }
        if (SendInput((uint)batch.Length, batch, Marshal.SizeOf<Input>()) != batch.Length)
            AppLog.Write("input.blocked", $"events={batch.Length}; error={Marshal.GetLastWin32Error()}");
    }
}
