using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace rentaTra.Agente.Services;

/// <summary>
/// Preferências do Agente num JSON em %AppData%\rentaTra. A senha de "Manter conectado" fica
/// protegida com DPAPI do usuário (ProtectedData), nunca em texto.
/// </summary>
public class ConfiguracaoAgente
{
    private static readonly string PastaConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rentaTra");
    private static readonly string CaminhoArquivo = Path.Combine(PastaConfig, "config.json");
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("rentaTra.Agente");
    private static readonly object _lockArquivo = new();

    public bool JanelaMaximizada { get; set; }
    public int? JanelaLargura { get; set; }
    public int? JanelaAltura { get; set; }
    public bool ManterConectado { get; set; }
    public string? EmailSalvo { get; set; }
    /// <summary>Base64 da senha protegida por ProtectedData.</summary>
    public string? SenhaProtegida { get; set; }
    /// <summary>Null = pasta padrão.</summary>
    public string? PastaDestinoXmls { get; set; }
    public int IntervaloDesejadoMinutos { get; set; } = 70;

    /// <summary>A pasta escolhida ou, sem escolha, Documentos\rentaTra\XMLs.</summary>
    [JsonIgnore]
    public string PastaDestinoEfetiva => string.IsNullOrWhiteSpace(PastaDestinoXmls)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "rentaTra", "XMLs")
        : PastaDestinoXmls!;

    /// <summary>Arquivo ausente ou corrompido dá a configuração padrão.</summary>
    public static ConfiguracaoAgente CarregarOuPadrao()
    {
        try
        {
            lock (_lockArquivo)
            {
                if (File.Exists(CaminhoArquivo))
                    return JsonSerializer.Deserialize<ConfiguracaoAgente>(File.ReadAllText(CaminhoArquivo)) ?? new();
            }
        }
        catch { }
        return new();
    }

    public void Salvar()
    {
        lock (_lockArquivo)
        {
            Directory.CreateDirectory(PastaConfig);
            File.WriteAllText(CaminhoArquivo, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>Só guarda em memória; quem chama decide quando salvar.</summary>
    public void GuardarCredenciais(string email, string senha)
    {
        EmailSalvo = email;
        var protegida = ProtectedData.Protect(Encoding.UTF8.GetBytes(senha), Entropia, DataProtectionScope.CurrentUser);
        SenhaProtegida = Convert.ToBase64String(protegida);
    }

    /// <summary>Null quando não há senha guardada ou ela não pode ser lida (outro usuário/máquina).</summary>
    public string? RecuperarSenha()
    {
        if (string.IsNullOrEmpty(SenhaProtegida)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(SenhaProtegida), Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    /// <summary>Apaga e-mail e senha e desliga "Manter conectado", já gravando no disco, para o
    /// próximo início não tentar entrar de novo.</summary>
    public void LimparCredenciais()
    {
        EmailSalvo = null;
        SenhaProtegida = null;
        ManterConectado = false;
        try { Salvar(); } catch { }
    }
}
