// Stand-in: the Windows Task Scheduler ("Schedule.Service"), which ElevatedStartup reaches through
// COM: Type.GetTypeFromProgID, dynamic calls, Marshal.FinalReleaseComObject. Mono cannot activate
// COM, so under Mono Harmony prefixes (installed at load) answer this stand-in's type for that
// ProgID and let Marshal.ReleaseComObject (FinalReleaseComObject's loop) accept its objects.
// Registered tasks are kept as XML files in its own folder, TaskScheduler under the user's data
// folder (Connect creates it; the program uses only the root task folder), so they outlast the process.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using HarmonyLib;

namespace SymeRex;

internal static class TaskSchedulerStub
{
    [ModuleInitializer]
    internal static void Install()
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        var harmony = new Harmony("SymeRex.stubs.TaskScheduler");
        harmony.Patch(AccessTools.Method(typeof(Type), nameof(Type.GetTypeFromProgID), [typeof(string)]), prefix: new HarmonyMethod(typeof(TaskSchedulerStub), nameof(GetTypeFromProgID)));
        harmony.Patch(AccessTools.Method(typeof(Marshal), nameof(Marshal.ReleaseComObject)), prefix: new HarmonyMethod(typeof(TaskSchedulerStub), nameof(ReleaseComObject)));
    }

    static bool GetTypeFromProgID(string progID, ref Type __result)
    {
        if (progID != "Schedule.Service") return true;
        __result = typeof(TaskService);
        return false;
    }

    // No references are counted: one release ends FinalReleaseComObject's loop (result 0).
    static bool ReleaseComObject(object o) => o is not (TaskService or TaskFolder or RegisteredTask);
}

internal sealed class TaskService
{
    string? root;

    public void Connect() => Directory.CreateDirectory(root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler"));

    public TaskFolder GetFolder(string path) => new(Path.Combine(root!, path.Trim('\\')));
}

internal sealed class TaskFolder(string directory)
{
    const int ValidateOnly = 1;

    string File(string name) => Path.Combine(directory, name + ".xml");

    // A missing task: FileNotFoundException, HResult 0x80070002 as Windows answers.
    public RegisteredTask GetTask(string name) => new(System.IO.File.ReadAllText(File(name)));

    public RegisteredTask? RegisterTask(string name, string xml, int flags, string userId, string? password, int logonType)
    {
        if (XDocument.Parse(xml).Root?.Name != ElevatedStartup.Ns + "Task")
            throw new COMException("The task XML is malformed.", unchecked((int)0x80041318));
        if ((flags & ValidateOnly) != 0) return null;
        System.IO.File.WriteAllText(File(name), xml);
        return new(xml);
    }

    public void DeleteTask(string name, int flags) => System.IO.File.Delete(File(name));
}

internal sealed record RegisteredTask(string Xml);
