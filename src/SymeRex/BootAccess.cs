using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace SymeRex;

/// <summary>
/// Доступ до входа в Windows: служба SYSTEM запускает агента на экране входа; агент — Host только
/// для входа с кодом и сертификатом этого ПК, переданными службе (DPAPI компьютера).
/// </summary>
internal static class BootAccess
{
    internal static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyreRex", "Boot");
    static string DataPath => Path.Combine(Folder, "boot.dat");

    internal static bool Installed
    {
        get
        {
            try { using var service = new ServiceController(BootService.Name); _ = service.Status; return true; }
            catch (InvalidOperationException) { return false; }
            // Mono: диспетчера служб Windows нет.
            catch (NotImplementedException) { return false; }
        }
    }

    /// <summary>--boot-agent &lt;сеанс&gt;: запускает только служба, от имени SYSTEM, в сеансе консоли.</summary>
    internal static int RunAgent(string[] args)
    {
        try
        {
            if (args.Length != 2 || !uint.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var session) ||
                session is 0 or uint.MaxValue)
                throw new ArgumentException("Агент экрана входа: нужен номер сеанса консоли (--boot-agent <сеанс>).");
            if (Elevation.UserSid != "S-1-5-18")
                throw new UnauthorizedAccessException("Агента экрана входа запускает только служба CyreRex от имени SYSTEM.");
            using (var self = Process.GetCurrentProcess())
                if (self.SessionId != session) throw new ArgumentException($"Агент запущен не в сеансе {session}.");
            BootNative.Agent = true;
            Host? host = null;
            while (true)
            {
                // Пока экран входа закрыт, порт 45831 — у приложения пользователя; настройки — заново при каждом входе.
                if (BootNative.LoginDesktop())
                {
                    host ??= Agent();
                    if (!host.Running)
                        try { host.Start(null, 45831); }
                        catch (SocketException) { } // порт ещё занят приложением пользователя: повтор через секунду
                }
                else { host?.Dispose(); host = null; }
                Thread.Sleep(1000);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or IOException or
            CryptographicException or JsonException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>Host агента: только вход, код и сертификат из переданных службе настроек.</summary>
    internal static Host Agent()
    {
        var data = JsonSerializer.Deserialize<BootData>(Storage.Protect(File.ReadAllBytes(DataPath), false, machine: true))
            ?? throw new InvalidDataException("Настройки службы повреждены.");
        var certificate = X509CertificateLoader.LoadPkcs12(data.Certificate, null, X509KeyStorageFlags.MachineKeySet);
        return new Host(certificate, () => data.Secret, _ => { }, loginOnly: true) { RelayOptions = data.Servers };
    }

    /// <summary>--configure-boot enable|disable &lt;SID&gt;: в процессе с правами администратора.</summary>
    internal static int Configure(string[] args)
    {
        var step = "проверка параметров";
        var created = false;
        try
        {
            if (args.Length != 3 || args[1] is not ("enable" or "disable") ||
                !Elevation.IsAdministrator || args[2] != Elevation.UserSid)
                throw new IOException(
                    "Подтвердите UAC под той же учётной записью администратора Windows. Настройка для другого пользователя не выполняется.");
            if (args[1] == "disable")
            {
                step = "удаление службы";
                if (Installed)
                {
                    using var service = new ServiceController(BootService.Name);
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    Sc("delete", BootService.Name);
                }
                if (File.Exists(DataPath)) File.Delete(DataPath);
                return 0;
            }
            step = "создание службы";
            Sc("create", BootService.Name, "binPath=", $"\"{Environment.ProcessPath}\" --boot-service",
                "start=", "auto", "DisplayName=", "CyreRex — экран входа Windows");
            created = true;
            step = "передача настроек службе";
            Synchronize(Storage.Load(), Storage.Certificate());
            // Служба требует автозапуска: после входа доступ продолжает приложение пользователя.
            step = "автозапуск после входа";
            if (ElevatedStartup.Configure(["--configure-elevated-startup", "enable", Elevation.UserSid]) != 0)
                throw new IOException("Автозапуск с правами администратора не настроен.");
            step = "запуск службы";
            Sc("start", BootService.Name);
            return 0;
        }
        catch (Exception ex)
        {
            if (created)
                try { Sc("delete", BootService.Name); if (File.Exists(DataPath)) File.Delete(DataPath); }
                catch (Exception rollback) when (rollback is Win32Exception or IOException or UnauthorizedAccessException) { }
            MessageBox.Show($"Не удалось настроить доступ до входа в Windows.\nЭтап: {step}.\n\n{ex.Message}",
                "CyreRex — доступ до входа в Windows");
            return 1;
        }
    }

    internal static async Task<bool> ConfigureAsync(bool enable)
    {
        try
        {
            using var child = Process.Start(Elevation.ElevatedStart("--configure-boot", enable ? "enable" : "disable", Elevation.UserSid))
                ?? throw new IOException("Не удалось запустить настройку.");
            await child.WaitForExitAsync().ConfigureAwait(false);
            if (child.ExitCode != 0)
                throw new IOException("Не удалось настроить доступ до входа в Windows. Проверьте сообщение окна настройки.");
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return false; }
    }

    /// <summary>Код, серверы и сертификат этого ПК — службе: DPAPI компьютера, папка только для SYSTEM и администраторов.</summary>
    internal static void Synchronize(Settings settings, X509Certificate2 certificate)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(Folder, security);
        // Mono не меняет права папок (PlatformNotSupportedException); в Windows папка могла существовать раньше.
        try { Directory.SetAccessControl(Folder, security); }
        catch (PlatformNotSupportedException) { }
        var data = JsonSerializer.SerializeToUtf8Bytes(new BootData(settings.Secret, ServerSettings.Load(),
            certificate.Export(X509ContentType.Pfx)));
        Storage.WriteAtomic(DataPath, Storage.Protect(data, true, machine: true));
    }

    static void Sc(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var sc = Process.Start(start)!;
        sc.WaitForExit();
        if (sc.ExitCode != 0) throw new Win32Exception(sc.ExitCode);
    }
}

internal sealed record BootData(string Secret, ServerOptions Servers, byte[] Certificate);

internal static class BootNative
{
    [DllImport("kernel32.dll")] internal static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr duplicate);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int informationClass, ref uint value, int length);
    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? application, StringBuilder command, IntPtr processAttributes,
        IntPtr threadAttributes, bool inherit, int flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation info);
    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder name, int length, out int needed);

    /// <summary>Этот процесс — агент экрана входа (RunAgent).</summary>
    internal static bool Agent { get; set; }

    /// <summary>Агент снимает только экран входа; обычному приложению проверка не нужна.</summary>
    internal static void RequireLoginDesktop()
    {
        if (Agent && !LoginDesktop()) throw new DesktopUnavailableException(new IOException("Экран входа Windows закрыт."));
    }

    /// <summary>Рабочий стол ввода — экран входа (Winlogon).</summary>
    internal static bool LoginDesktop()
    {
        var desktop = DesktopAccess.OpenInputDesktop(0, false, 0x0001 /*DESKTOP_READOBJECTS*/);
        if (desktop == IntPtr.Zero) return false;
        try
        {
            var name = new StringBuilder(64);
            return GetUserObjectInformation(desktop, 2 /*UOI_NAME*/, name, name.Capacity * 2, out _) &&
                string.Equals(name.ToString(), "Winlogon", StringComparison.OrdinalIgnoreCase);
        }
        finally { DesktopAccess.CloseDesktop(desktop); }
    }

    /// <summary>Агент в сеансе консоли: маркер SYSTEM с номером сеанса, рабочий стол winsta0\Winlogon.</summary>
    internal static Process StartAgent(uint session)
    {
        IntPtr token = IntPtr.Zero, primary = IntPtr.Zero;
        try
        {
            using (var self = Process.GetCurrentProcess())
                if (!OpenProcessToken(self.Handle, 0x000A /*TOKEN_DUPLICATE | TOKEN_QUERY*/, out token) ||
                    !DuplicateTokenEx(token, 0x02000000 /*MAXIMUM_ALLOWED*/, IntPtr.Zero, 2 /*SecurityImpersonation*/, 1 /*TokenPrimary*/, out primary) ||
                    !SetTokenInformation(primary, 12 /*TokenSessionId*/, ref session, sizeof(uint)))
                    throw new Win32Exception();
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\Winlogon" };
            var command = new StringBuilder($"\"{Environment.ProcessPath}\" --boot-agent {session}");
            if (!CreateProcessAsUser(primary, null, command, IntPtr.Zero, IntPtr.Zero, false, 0x08000000 /*CREATE_NO_WINDOW*/,
                    IntPtr.Zero, AppContext.BaseDirectory, ref startup, out var info))
                throw new Win32Exception();
            CloseHandle(info.Thread);
            try { return Process.GetProcessById(info.ProcessId); }
            finally { CloseHandle(info.Process); }
        }
        finally
        {
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, Width, Height, CountChars, CountCharsY, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, Input, Output, Error;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public IntPtr Process, Thread; public int ProcessId, ThreadId; }
}
