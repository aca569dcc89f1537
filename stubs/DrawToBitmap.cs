// Stand-in: Mono's Control.DrawToBitmap paints only the control itself, not its child
// controls, so --render-ui would save empty windows. Under Mono, for --render-ui only,
// each drawn control also draws its visible children (Harmony postfix). Mono has not yet
// set Environment.GetCommandLineArgs() when the module initializer runs: /proc tells.
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace SymeRex;

internal static class DrawToBitmapStub
{
    [ModuleInitializer]
    internal static void Install()
    {
        if (Type.GetType("Mono.Runtime") is null || !File.Exists("/proc/self/cmdline") ||
            !File.ReadAllText("/proc/self/cmdline").Split('\0').Contains("--render-ui")) return;
        new Harmony("SymeRex.stubs.DrawToBitmap").Patch(AccessTools.Method(typeof(Control), nameof(Control.DrawToBitmap)),
            postfix: new HarmonyMethod(typeof(DrawToBitmapStub), nameof(DrawChildren)));
    }

    static void DrawChildren(Control __instance, Bitmap bitmap, Rectangle targetBounds)
    {
        for (var i = __instance.Controls.Count - 1; i >= 0; i--)
        {
            var child = __instance.Controls[i];
            if (child.Visible)
                child.DrawToBitmap(bitmap, new Rectangle(targetBounds.X + child.Left, targetBounds.Y + child.Top, child.Width, child.Height));
        }
    }
}
