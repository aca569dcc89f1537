/*
 * Runs regression checks for the elevated restart and scheduled-task startup code, throwing on the
 * first failed check. It builds a task definition for the current user, parses it with LINQ to
 * XML, and checks argument lists, launch settings and which definitions Matches accepts. It then
 * connects to the Windows Task Scheduler over COM to read a missing task and validate the
 * definition, releasing the COM objects in a finally block.
 */
namespace SymeRex;

internal static class ElevatedStartupTests
{
    public static void Run()
    {
        void Check(bool ok)
        {
            if (!ok)
                throw new Exception("Elevated startup regression failed.");
        }
        var sid = Elevation.UserSid;
        // The ampersand and Cyrillic folder name test that the path survives XML escaping and
        // comes back unchanged from the Command element.
        var exe = @"C:\Test & Apps\Моя папка\ArtDesc.exe";
        var xml = ElevatedStartup.Definition(exe, sid);
        var task = System.Xml.Linq.XDocument.Parse(xml);
        var ns = ElevatedStartup.Ns;
        Check(!new Settings().ElevatedStartup);
        Check(Elevation.ResumeArguments(false, false, false, true, true).SequenceEqual(["--force-update", "--keep-access-off"]));
        Check(AppRestart.LaunchInfo(true).ArgumentList.SequenceEqual(["--force-update", "--start-host"]));
        Check(AppRestart.LaunchInfo(false).ArgumentList.SequenceEqual(["--force-update", "--keep-access-off"]));
        Check(AppRestart.LaunchInfo(true).UseShellExecute is false);
        Check(Elevation.ResumeArguments(false, false, false, false, false).Length == 0);
        Check(Elevation.ResumeArguments(true, false, true).SequenceEqual(["--start-host",
            "--skip-update-once"]));
        Check(Elevation.ResumeArguments(false, true, false).SequenceEqual(["--autostart"]));
        Check(ElevatedStartup.Matches(xml, exe, sid));
        Check(!ElevatedStartup.Matches(xml, @"C:\Other\ArtDesc.exe", sid));
        Check(!ElevatedStartup.Matches(xml, exe, "S-1-5-18"));
        Check(task.Descendants(ns + "Command").Single().Value == exe);
        Check(task.Descendants(ns + "ExecutionTimeLimit").Single().Value == "PT0S");
        Check(task.Descendants(ns + "DisallowStartIfOnBatteries").Single().Value == "false");
        // Lowering the run level in the parsed copy must make Matches reject it, so Matches has to
        // compare the run level and not only the path and SID.
        task.Descendants(ns + "RunLevel").Single().Value = "LeastPrivilege";
        Check(!ElevatedStartup.Matches(task.ToString(), exe, sid));
        var unc = false;
        // A network share path must make Definition throw IOException.
        try { ElevatedStartup.Definition(@"\\server\share\ArtDesc.exe", sid); }
        catch (IOException) { unc = true; }
        Check(unc);
        var child = Elevation.ElevatedStart("--configure-elevated-startup", "enable", sid);
        Check(child.UseShellExecute && child.Verb == "runas" && child.FileName == Environment.ProcessPath && child.ArgumentList.Count == 3);
        dynamic? service = null; dynamic? folder = null;
        // A random name that cannot exist, so ReadTask must report a missing task as null rather
        // than throwing.
        string name = "ArtDesc-Missing-" + Guid.NewGuid().ToString("N");
        try
        {
            service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!);
            service.Connect(); folder = service.GetFolder(@"\");
            Check(ElevatedStartup.ReadTask(folder, name) == null);
            // Registers the definition under a fixed name with the flag and logon values shown;
            // any returned COM object is released at once.
            var validationOnly = folder.RegisterTask("ArtDesc-ValidationOnly", xml, 1, sid, null, 3);
            if (validationOnly is not null)
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(validationOnly);
        }
        finally
        {
            if (folder is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder);
            if (service is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service);
        }
    }
}
