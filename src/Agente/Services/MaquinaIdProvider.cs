namespace rentaTra.Agente.Services;

/// <summary>Identificador desta estação, criado uma vez e guardado em %AppData%\rentaTra.</summary>
public static class MaquinaIdProvider
{
    public static string ObterOuCriar()
    {
        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rentaTra");
        var arquivo = Path.Combine(pasta, "maquina.id");
        try
        {
            if (File.Exists(arquivo))
            {
                var existente = File.ReadAllText(arquivo).Trim();
                if (existente.Length > 0) return existente;
            }
        }
        catch { }

        var novo = Guid.NewGuid().ToString("N");
        // Sem gravar, o id vale só nesta execução.
        try
        {
            Directory.CreateDirectory(pasta);
            File.WriteAllText(arquivo, novo);
        }
        catch { }
        return novo;
    }
}
