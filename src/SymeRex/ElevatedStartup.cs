/*
 * Creates, checks or removes a per-user Task Scheduler task that starts the current executable
 * with "--autostart" at logon, at the highest available run level. Definition builds the task XML,
 * and Matches checks an existing task's XML for the same fields. ReadTask fetches a task's XML
 * through the "Schedule.Service" COM object. Configure registers or deletes the task, saves the
 * startup mode and undoes the task change if a later step fails. Every COM object obtained is
 * released in a finally block.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml.Linq;

namespace SymeRex;

internal static class ElevatedStartup
{
    internal static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    /// <summary>
    /// Parsing through SecurityIdentifier throws on a malformed SID, so each valid user gets a
    /// distinct, normalized task name.
    /// </summary>
    internal static string TaskName(string sid) => "ArtDesc-Autostart-" + new SecurityIdentifier(sid).Value;
    internal static string Definition(string executable, string sid)
    {
        // The params array lets one call take a value, child elements or both, all in the task
        // namespace.
        static XElement E(string name, params object?[] value) => new(Ns + name, value);
        // Both results are discarded, so these calls count only for their side effects or
        // exceptions, which occur before the UNC check.
        _ = StartupRegistration.Command(executable); _ = TaskName(sid);
        // new Uri needs an absolute path, and a network-share path is refused.
        if (new Uri(executable).IsUnc)
            throw new IOException("Сначала скопируйте ArtDesc в постоянную локальную папку.");
        // The task waits 5 seconds after the user's logon, ignores a new start while one instance
        // runs and has no time limit (PT0S).
        return new XElement(Ns + "Task", new XAttribute("version", "1.2"),
            E("RegistrationInfo", E("Description", "ArtDesc: автозапуск и входящий доступ с правами администратора по выбору пользователя.")),
            E("Triggers", E("LogonTrigger", E("Enabled", true), E("UserId", sid), E("Delay", "PT5S"))),
            E("Principals", new XElement(Ns + "Principal", new XAttribute("id", "User"), E("UserId", sid), E("LogonType", "InteractiveToken"), E("RunLevel", "HighestAvailable"))),
            E("Settings", E("MultipleInstancesPolicy", "IgnoreNew"), E("DisallowStartIfOnBatteries", false), E("StopIfGoingOnBatteries", false), E("StartWhenAvailable", true), E("AllowStartOnDemand", true), E("Enabled", true), E("ExecutionTimeLimit", "PT0S")),
            new XElement(Ns + "Actions", new XAttribute("Context", "User"), E("Exec", E("Command", executable), E("Arguments", "--autostart"), E("WorkingDirectory", Path.GetDirectoryName(executable)))))
            .ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Returns the task XML, or null when GetTask fails with exactly this HResult; other errors
    /// propagate. The caller keeps ownership of folder, and only task is released here.
    /// </summary>
    internal static string? ReadTask(dynamic folder, string name)
    {
        dynamic? task = null;
        try { task = folder.GetTask(name); return (string)task.Xml; }
        catch (Exception e) when (e.HResult == unchecked((int)0x80070002)) { return null; }
        finally { if (task is not null) Marshal.FinalReleaseComObject(task); }
    }

    /// <summary>
    /// Any missing element gives null and so false. SingleOrDefault throws when more than one Exec
    /// exists. Enabled is compared with "true" because Definition writes the bool as that text.
    /// </summary>
    internal static bool Matches(string xml, string executable, string sid)
    {
        XDocument doc = XDocument.Parse(xml);
        XElement? exec = doc.Root?.Element(Ns + "Actions")?.Elements(Ns + "Exec").SingleOrDefault();
        XElement? principal = doc.Root?.Element(Ns + "Principals")?.Element(Ns + "Principal");
        return string.Equals(exec?.Element(Ns + "Command")?.Value, executable, StringComparison.OrdinalIgnoreCase)
            && exec?.Element(Ns + "Arguments")?.Value == "--autostart"
            && principal?.Element(Ns + "UserId")?.Value == sid
            && principal?.Element(Ns + "RunLevel")?.Value == "HighestAvailable"
            && principal?.Element(Ns + "LogonType")?.Value == "InteractiveToken"
            && doc.Root?.Element(Ns + "Settings")?.Element(Ns + "Enabled")?.Value == "true"
            && doc.Root?.Element(Ns + "Triggers")?.Element(Ns + "LogonTrigger")?.Element(Ns + "UserId")?.Value == sid;
    }

    /// <summary>
    /// Any failure, including COM errors or a parse exception from Matches, yields false instead of
    /// throwing.
    /// </summary>
    public static bool MatchesCurrentExecutable()
    {
        dynamic? service = null; dynamic? folder = null;
        try
        {
            service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!);
            service.Connect();
            folder = service.GetFolder("\\");
            string? xml = ReadTask(folder, TaskName(Elevation.UserSid));
            return xml is not null && Matches(xml, Environment.ProcessPath!, Elevation.UserSid);
        }
        catch { return false; }
        finally { if (folder is not null) Marshal.FinalReleaseComObject(folder); if (service is not null) Marshal.FinalReleaseComObject(service); }
    }

    /// <summary>
    /// Returns a process exit code: 0 on success, 1 after showing the error. args[0] is not
    /// inspected. args[1] selects enable or disable, and args[2] must equal the current user's SID
    /// while running as administrator.
    /// </summary>
    public static int Configure(string[] args)
    {
        dynamic? service = null; dynamic? folder = null;
        // step names the phase shown in the error box, so it is updated before each risky call.
        string step = "проверка параметров";
        try
        {
            if (args.Length != 3 || args[1] is not ("enable" or "disable")
                || !Elevation.IsAdministrator || args[2] != Elevation.UserSid)
                throw new IOException(
                    "Подтвердите UAC под той же учётной записью администратора Windows. Настройка для другого пользователя не выполняется.");

            bool enable = args[1] == "enable";
            string taskName = TaskName(Elevation.UserSid);
            // The definition is built before connecting, so path and SID failures occur before the
            // scheduler is touched.
            string definition = Definition(Environment.ProcessPath!, Elevation.UserSid);
            service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!);
            service.Connect();
            folder = service.GetFolder("\\");
            step = "поиск существующей задачи";
            // previous holds the prior XML, if any, for rollback.
            string? previous = ReadTask(folder, taskName);
            Settings before = Storage.Load();
            bool changed = false;
            try
            {
                step = enable ? "создание задачи" : "удаление задачи";
                // Enabling registers the task even when one already exists. Disabling deletes it
                // only when it was found.
                if (enable) { Marshal.FinalReleaseComObject(folder.RegisterTask(taskName, definition, 6, Elevation.UserSid, null, 3)); changed = true; }
                else if (previous is not null)
                {
                    folder.DeleteTask(taskName, 0); changed = true;
                }
                step = "сохранение настроек автозапуска";
                StartupRegistration.SaveMode(before, enable, enable);
            }
            catch
            {
                // Rollback happens only if the task was changed: the saved XML is re-registered,
                // or the newly created task is deleted, before the exception is rethrown.
                if (changed)
                {
                    if (previous is not null) Marshal.FinalReleaseComObject(folder.RegisterTask(taskName, previous, 6, Elevation.UserSid, null, 3));
                    else folder.DeleteTask(taskName, 0);
                }
                throw;
            }
            return 0;
        }
        catch (Exception ex)
        {
            // The HResult is shown as eight hex digits, for example 0x80070005.
            MessageBox.Show($"Не удалось настроить автозапуск.\nЭтап: {step}.\n\n{ex.Message}\nКод: 0x{ex.HResult:X8}", "ArtDesc — настройка автозапуска");
            return 1;
        }
        finally { if (folder is not null) Marshal.FinalReleaseComObject(folder); if (service is not null) Marshal.FinalReleaseComObject(service); }
    }
}
