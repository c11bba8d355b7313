namespace rentaTra.Agente;

/// <summary>
/// No .NET 6+ o WinForms gera esta classe; no net48 ela é escrita à mão com o mesmo efeito.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
