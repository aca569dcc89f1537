namespace SymeRex;

/// <summary>То, что .NET SDK создаёт для WinForms-приложения.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
