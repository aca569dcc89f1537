// Stand-in: Mono 6.8's X11 clipboard offers other X clients no targets for a file list, cannot read
// one (ContainsFileDropList true, GetFileDropList null), and once this process has owned the
// clipboard it takes another client's text for its own serialized format (SerializationException)
// or answers its own stale text.
// Under Mono the Clipboard calls the program makes go through the X11 CLIPBOARD selection instead
// (stubs/win32.c): file lists as text/uri-list, text as UTF8_STRING, and so does GetDataObject, which
// Mono's TextBox paste (Ctrl+V, context menu) reads. While this process's Mono owns the clipboard (its
// own SetText), Mono's own answers stand. Harmony prefixes, installed at load.
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;

namespace SymeRex;

internal static class ClipboardStub
{
    [DllImport("libwin32.so")] static extern int SetClipboardTarget(string target, byte[] data, int length);
    [DllImport("libwin32.so")] static extern UIntPtr GetClipboardOwner();
    [DllImport("libwin32.so")] static extern IntPtr GetClipboardTarget(string target, out int length);

    static readonly Type? MonoX11 = typeof(Clipboard).Assembly.GetType("System.Windows.Forms.XplatUIX11");

    [ModuleInitializer]
    internal static void Install()
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        var harmony = new Harmony("SymeRex.stubs.Clipboard");
        foreach (var name in new[] { nameof(SetFileDropList), nameof(ContainsFileDropList), nameof(GetFileDropList), nameof(ContainsText), nameof(GetText) })
            harmony.Patch(AccessTools.Method(typeof(Clipboard), name, name == nameof(SetFileDropList) ? [typeof(StringCollection)] : Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(ClipboardStub), name));
        harmony.Patch(AccessTools.Method(typeof(Clipboard), nameof(GetDataObject), [typeof(bool)]), prefix: new HarmonyMethod(typeof(ClipboardStub), nameof(GetDataObject)));
    }

    // Mono's own window owns CLIPBOARD; Mono sets the owner without flushing, so flush its connection first.
    static bool MonoOwns()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        if (MonoX11?.GetField("FosterParent", Private)?.GetValue(null) is not IntPtr window || window == IntPtr.Zero) return false;
        MonoX11.GetMethod("XFlush", Private)?.Invoke(null, [MonoX11.GetField("DisplayHandle", Private)?.GetValue(null)]);
        return (ulong)window == GetClipboardOwner().ToUInt64();
    }

    static string? Target(string target)
    {
        var data = GetClipboardTarget(target, out var length);
        if (data == IntPtr.Zero) return null;
        var bytes = new byte[length];
        Marshal.Copy(data, bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
    }

    static bool Offers(string target) => Target("TARGETS")?.Split('\n').Contains(target) == true;

    static bool SetFileDropList(StringCollection filePaths)
    {
        var uris = Encoding.UTF8.GetBytes(string.Concat(filePaths.Cast<string>().Select(path =>
            "file://" + string.Join("/", Path.GetFullPath(path).Split('/').Select(Uri.EscapeDataString)) + "\r\n")));
        if (SetClipboardTarget("text/uri-list", uris, uris.Length) == 0) throw new ExternalException("Requested Clipboard operation did not succeed.");
        return false;
    }

    static bool ContainsFileDropList(ref bool __result)
    {
        if (MonoOwns()) return true;
        __result = Offers("text/uri-list");
        return false;
    }

    static bool GetFileDropList(ref StringCollection __result)
    {
        if (MonoOwns()) return true;
        __result = new StringCollection();
        foreach (var uri in (Target("text/uri-list") ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            if (uri.StartsWith("file://", StringComparison.Ordinal) && uri.IndexOf('/', 7) is var path and >= 0)
                __result.Add(Uri.UnescapeDataString(uri.Substring(path)));
        return false;
    }

    static bool ContainsText(ref bool __result)
    {
        if (MonoOwns()) return true;
        __result = Offers("UTF8_STRING");
        return false;
    }

    static bool GetText(ref string __result)
    {
        if (MonoOwns()) return true;
        __result = Target("UTF8_STRING") ?? "";
        return false;
    }

    static bool GetDataObject(ref IDataObject __result)
    {
        if (MonoOwns()) return true;
        __result = Target("UTF8_STRING") is { } text ? new DataObject(DataFormats.UnicodeText, text) : new DataObject();
        return false;
    }
}
