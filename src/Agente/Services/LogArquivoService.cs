using System.Globalization;

namespace rentaTra.Agente.Services;

/// <summary>
/// Log do Agente em arquivos diários (%AppData%\rentaTra\logs\log-aaaa-MM-dd.txt), uma linha por
/// registro começando pela hora. Pode ser chamado de qualquer thread.
/// </summary>
public static class LogArquivoService
{
    public record ItemLog(DateTime Quando, string Texto);

    private const string FormatoDia = "yyyy-MM-dd";
    private const string FormatoHora = "HH:mm:ss";
    private static readonly object _lock = new();

    private static string Pasta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rentaTra", "logs");

    public static void Gravar(DateTime quando, string texto)
    {
        // Each line holds only the time, for example "14:03:07 texto"; the date comes from the
        // file name.
        var linha = quando.ToString(FormatoHora, CultureInfo.InvariantCulture) + " " + texto + Environment.NewLine;
        lock (_lock)
        {
            Directory.CreateDirectory(Pasta);
            // The file is picked by the date of quando, not by the current date.
            File.AppendAllText(Path.Combine(Pasta, $"log-{quando.ToString(FormatoDia, CultureInfo.InvariantCulture)}.txt"), linha);
        }
    }

    /// <summary>Registros de <paramref name="de"/> até <paramref name="ate"/>, inclusive, em ordem.</summary>
    public static List<ItemLog> Ler(DateTime de, DateTime ate)
    {
        var itens = new List<ItemLog>();
        lock (_lock)
        {
            foreach (var (dia, arquivo) in Arquivos().Where(a => a.Dia >= de.Date && a.Dia <= ate.Date).OrderBy(a => a.Dia))
            {
                ItemLog? atual = null;
                foreach (var linha in File.ReadAllLines(arquivo))
                {
                    // A record line starts with an 8-character "HH:mm:ss" followed by a space at
                    // index 8; the text begins at index 9.
                    if (linha.Length >= 9 && linha[8] == ' '
                        && DateTime.TryParseExact(linha.Substring(0, 8), FormatoHora, CultureInfo.InvariantCulture, DateTimeStyles.None, out var hora))
                    {
                        if (atual != null) itens.Add(atual);
                        atual = new ItemLog(dia + hora.TimeOfDay, linha.Substring(9));
                    }
                    // Texto de várias linhas (ex.: pilha de exceção) continua o registro anterior.
                    else if (atual != null)
                        atual = atual with { Texto = atual.Texto + "\r\n" + linha };
                }
                if (atual != null) itens.Add(atual);
            }
        }
        // Files are chosen by whole days and entries then by exact time, so a start of 10:00 drops
        // the 09:59 lines of that day.
        return itens.Where(i => i.Quando >= de && i.Quando <= ate).ToList();
    }

    /// <summary>Apaga os arquivos de dias anteriores a hoje menos <paramref name="dias"/>.</summary>
    public static void LimparAntigos(int dias)
    {
        // With dias = 0 every file before today is removed, and today's file is kept.
        var limite = DateTime.Today.AddDays(-dias);
        lock (_lock)
        {
            foreach (var (dia, arquivo) in Arquivos().Where(a => a.Dia < limite))
            {
                try { File.Delete(arquivo); } catch { }
            }
        }
    }

    private static IEnumerable<(DateTime Dia, string Arquivo)> Arquivos()
    {
        if (!Directory.Exists(Pasta)) yield break;
        foreach (var arquivo in Directory.GetFiles(Pasta, "log-*.txt"))
        {
            // Substring(4) drops "log-". Names that do not parse as a date are skipped.
            var nome = Path.GetFileNameWithoutExtension(arquivo).Substring(4);
            if (DateTime.TryParseExact(nome, FormatoDia, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dia))
                yield return (dia, arquivo);
        }
    }
}
