/*
 * Exercises ConfiguracaoAgente and LogArquivoService against the real per-user application-data
 * folder, so the tests read and write the same config.json the program uses. xUnit builds a new
 * instance for each test and calls Dispose after it. The instance takes a snapshot of the config
 * file when it is created, and Dispose restores or deletes the file, then removes log files named
 * for the fixed test year. Configuration tests round-trip values through Salvar and
 * CarregarOuPadrao. Log tests write entries at fixed timestamps with Gravar and then read them
 * back with Ler or prune them with LimparAntigos.
 */
using rentaTra.Agente.Services;

namespace rentaTra.Agente.Tests;

/// <summary>
/// Usa o %AppData%\rentaTra do usuário: o config.json é devolvido como estava e os logs de 1987
/// criados aqui são apagados.
/// </summary>
public class ConfiguracaoELogTests : IDisposable
{
    private static readonly string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rentaTra");
    private static readonly string ArquivoConfig = Path.Combine(Pasta, "config.json");
    private static readonly DateTime Dia = new(1987, 3, 10);
    /// <summary>
    /// Read when the instance is built, before the test body can overwrite the file. Null means no
    /// file existed, and Dispose then deletes whatever the test created.
    /// </summary>
    private readonly string? _configOriginal = File.Exists(ArquivoConfig) ? File.ReadAllText(ArquivoConfig) : null;

    public void Dispose()
    {
        if (_configOriginal != null) File.WriteAllText(ArquivoConfig, _configOriginal);
        else if (File.Exists(ArquivoConfig)) File.Delete(ArquivoConfig);
        // Only files whose names start with the test year are removed, so log files for real days
        // are left alone.
        var logs = Path.Combine(Pasta, "logs");
        if (Directory.Exists(logs))
            foreach (var f in Directory.GetFiles(logs, "log-1987-*.txt")) File.Delete(f);
    }

    [Fact]
    public void Configuracao_SalvaERecarrega_SenhaNaoFicaEmClaro()
    {
        var cfg = ConfiguracaoAgente.CarregarOuPadrao();
        cfg.JanelaLargura = 1234;
        cfg.JanelaMaximizada = true;
        cfg.IntervaloDesejadoMinutos = 240;
        cfg.PastaDestinoXmls = Path.Combine(Path.GetTempPath(), "rentaTraXmls");
        cfg.ManterConectado = true;
        cfg.GuardarCredenciais("ana@empresa.com", "Segredo#Muito#Unico");
        cfg.Salvar();

        // The raw file must not contain the password text, yet the reload below must still return
        // it through RecuperarSenha.
        Assert.DoesNotContain("Segredo#Muito#Unico", File.ReadAllText(ArquivoConfig));
        var lida = ConfiguracaoAgente.CarregarOuPadrao();
        Assert.Equal(1234, lida.JanelaLargura);
        Assert.True(lida.JanelaMaximizada);
        Assert.Equal(240, lida.IntervaloDesejadoMinutos);
        // The folder set explicitly above comes back through PastaDestinoEfetiva, not only through
        // PastaDestinoXmls.
        Assert.Equal(cfg.PastaDestinoXmls, lida.PastaDestinoEfetiva);
        Assert.True(lida.ManterConectado);
        Assert.Equal("ana@empresa.com", lida.EmailSalvo);
        Assert.Equal("Segredo#Muito#Unico", lida.RecuperarSenha());
    }

    [Fact]
    public void Configuracao_ArquivoCorrompido_DaPadroesComPastaPadrao()
    {
        Directory.CreateDirectory(Pasta);
        // Unparseable JSON. CarregarOuPadrao is expected to fall back to defaults instead of
        // throwing.
        File.WriteAllText(ArquivoConfig, "{ corrompido");

        var cfg = ConfiguracaoAgente.CarregarOuPadrao();

        Assert.Equal(70, cfg.IntervaloDesejadoMinutos);
        Assert.False(cfg.ManterConectado);
        Assert.Null(cfg.RecuperarSenha());
        // With no folder configured, PastaDestinoEfetiva must still yield a non-blank path.
        Assert.Null(cfg.PastaDestinoXmls);
        Assert.False(string.IsNullOrWhiteSpace(cfg.PastaDestinoEfetiva));
    }

    [Fact]
    public void LimparCredenciais_GravaSozinho_ProximoInicioNaoEntra()
    {
        var cfg = ConfiguracaoAgente.CarregarOuPadrao();
        cfg.ManterConectado = true;
        cfg.GuardarCredenciais("ana@empresa.com", "senha1");
        cfg.Salvar();

        // Called on a freshly loaded instance with no Salvar afterwards, so the reload below shows
        // that LimparCredenciais persists by itself.
        ConfiguracaoAgente.CarregarOuPadrao().LimparCredenciais();

        var lida = ConfiguracaoAgente.CarregarOuPadrao();
        Assert.False(lida.ManterConectado);
        Assert.True(string.IsNullOrEmpty(lida.EmailSalvo));
        Assert.Null(lida.RecuperarSenha());
    }

    [Fact]
    public void Log_Ler_JuntaDiasDoIntervaloEFiltraPelaHora()
    {
        LogArquivoService.Gravar(Dia.AddHours(8), "primeiro");
        // The embedded newline checks that a multi-line message comes back as one entry with both
        // parts, not as two records.
        LogArquivoService.Gravar(Dia.AddDays(1).AddHours(10), "erro\nem duas linhas");
        LogArquivoService.Gravar(Dia.AddDays(3).AddHours(9), "fora do intervalo");

        // The range ends one second before the third day starts, so it covers days one and two.
        // Ler must merge both daily files and drop the entry three days out.
        var linhas = LogArquivoService.Ler(Dia, Dia.AddDays(2).AddSeconds(-1));

        Assert.Equal(new[] { Dia.AddHours(8), Dia.AddDays(1).AddHours(10) }, linhas.Select(l => l.Quando));
        Assert.Equal("primeiro", linhas[0].Texto);
        Assert.Contains("em duas linhas", linhas[1].Texto);
        // Same day as the second entry, but the range ends at 09:00, before that entry's 10:00
        // timestamp. Ler therefore filters by time within a day, not only by file.
        Assert.Empty(LogArquivoService.Ler(Dia.AddDays(1), Dia.AddDays(1).AddHours(9)));
    }

    [Fact]
    public void Log_LimparAntigos_ApagaArquivosMaisVelhosQueOPrazo()
    {
        LogArquivoService.Gravar(Dia.AddHours(8), "antigo");

        // 400 days is far shorter than the age of the fixed test day, so that day's file counts as
        // old and must go.
        LogArquivoService.LimparAntigos(400);

        Assert.Empty(LogArquivoService.Ler(Dia, Dia.AddDays(1)));
        Assert.False(File.Exists(Path.Combine(Pasta, "logs", "log-1987-03-10.txt")));
    }
}
