using System.Diagnostics;
using System.ServiceProcess;

namespace SymeRex;

/// <summary>
/// Служба Windows (SYSTEM): держит агента экрана входа в активном сеансе консоли, перезапускает его,
/// когда он завершился или сменился сеанс, и завершает его вместе со службой.
/// </summary>
internal sealed class BootService : ServiceBase
{
    internal const string Name = "CyreRexBoot";
    private readonly ManualResetEvent stopping = new(false);
    private Thread? watcher;

    private BootService() => ServiceName = Name;

    internal static int Dispatch()
    {
        if (Environment.GetCommandLineArgs().Length != 2 || Elevation.UserSid != "S-1-5-18")
        {
            Console.Error.WriteLine($"--boot-service запускает только диспетчер служб Windows от имени SYSTEM (служба {Name}).");
            return 1;
        }
        using var service = new BootService();
        Run(service);
        return 0;
    }

    protected override void OnStart(string[] args)
    {
        watcher = new Thread(Watch) { IsBackground = true };
        watcher.Start();
    }

    protected override void OnStop()
    {
        stopping.Set();
        watcher?.Join(TimeSpan.FromSeconds(10));
    }

    private void Watch()
    {
        Process? agent = null;
        uint session = 0;
        string? failure = null;
        try
        {
            do
            {
                var console = BootNative.WTSGetActiveConsoleSessionId();
                if (agent is not null && (agent.HasExited || console != session)) { Close(agent); agent = null; }
                if (agent is not null || console is 0 or uint.MaxValue) continue;
                try { agent = BootNative.StartAgent(session = console); failure = null; }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or ArgumentException)
                {
                    if (failure != ex.Message) EventLog.WriteEntry("Агент экрана входа не запущен: " + ex.Message, EventLogEntryType.Warning);
                    failure = ex.Message;
                }
            } while (!stopping.WaitOne(1000));
        }
        finally { if (agent is not null) Close(agent); }
    }

    private static void Close(Process agent)
    {
        try { if (!agent.HasExited) agent.Kill(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        agent.Dispose();
    }
}
