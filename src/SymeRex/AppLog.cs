namespace SymeRex;

/// <summary>Необязательный журнал log.txt рядом с приложением; по умолчанию выключен.</summary>
internal static class AppLog
{
    static readonly object gate = new();
    static bool enabled;
    internal static string FilePath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "log.txt");
    internal static bool Enabled { get { lock (gate) return enabled; } }
    /// <summary>Запись не удалась: журнал выключен, текст — для пользователя.</summary>
    internal static event Action<string>? Failed;

    internal static void UseTestPath(string path) { lock (gate) FilePath = path; }

    internal static void SetEnabled(bool value)
    {
        lock (gate)
        {
            if (value == enabled) return;
            if (value) { Append("INFO", "logging.enabled", ""); enabled = true; }
            else { enabled = false; try { Append("INFO", "logging.disabled", ""); } catch (IOException) { } }
        }
    }

    internal static void Write(string name, string details = "") => Log("INFO", name, details);

    internal static void Error(string name, Exception error, string details = "") =>
        Log("ERROR", name, (details.Length > 0 ? details + "; " : "") + error.GetType().Name + ": " + error.Message);

    static void Log(string level, string name, string details)
    {
        string? failure = null;
        lock (gate)
        {
            if (!enabled) return;
            try { Append(level, name, details); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                enabled = false;
                failure = "Журнал отключён: " + ex.Message;
            }
        }
        if (failure is not null) Failed?.Invoke(failure);
    }

    static void Append(string level, string name, string details) =>
        File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {name} {details.Replace('\n', ' ').Replace('\r', ' ')}{Environment.NewLine}");
}
