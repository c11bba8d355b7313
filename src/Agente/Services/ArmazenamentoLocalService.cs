namespace rentaTra.Agente.Services;

/// <summary>
/// Salva os documentos em pastaBase/cnpj/tipo/tipoPasta[/subpasta][/aaaa-MM]/nome.ext, o mesmo
/// desenho de pastas do Google Drive. XML e PDF de um documento ficam lado a lado.
/// </summary>
public class ArmazenamentoLocalService
{
    private readonly string _pastaBase;

    public ArmazenamentoLocalService(string pastaBase) => _pastaBase = pastaBase;

    /// <summary>Grava o XML (UTF-8) e devolve o caminho do arquivo .xml.</summary>
    public string Salvar(string cnpj, string tipo, string nomeArquivo, string xml, string tipoPasta, string? subpasta = null, DateTime? dataReferencia = null)
    {
        var caminho = MontarCaminho(cnpj, tipo, nomeArquivo, "xml", tipoPasta, subpasta, dataReferencia);
        File.WriteAllText(caminho, xml, new System.Text.UTF8Encoding(false));
        return caminho;
    }

    public string SalvarBinario(string cnpj, string tipo, string nomeArquivo, byte[] bytes, string extensao, string tipoPasta, string? subpasta = null, DateTime? dataReferencia = null)
    {
        var caminho = MontarCaminho(cnpj, tipo, nomeArquivo, extensao, tipoPasta, subpasta, dataReferencia);
        File.WriteAllBytes(caminho, bytes);
        return caminho;
    }

    private string MontarCaminho(string cnpj, string tipo, string nomeArquivo, string extensao, string tipoPasta, string? subpasta, DateTime? dataReferencia)
    {
        var partes = new List<string> { _pastaBase, Limpar(cnpj), Limpar(tipo), Limpar(tipoPasta) };
        if (!string.IsNullOrWhiteSpace(subpasta)) partes.Add(Limpar(subpasta!));
        if (dataReferencia.HasValue) partes.Add(dataReferencia.Value.ToString("yyyy-MM"));
        var pasta = Path.Combine(partes.ToArray());
        Directory.CreateDirectory(pasta);

        // O nome pode chegar com ".xml"; tira para o PDF não virar "chave.xml.pdf".
        var nome = Limpar(nomeArquivo);
        foreach (var ext in new[] { ".xml", ".pdf" })
            if (nome.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) nome = nome.Substring(0, nome.Length - ext.Length);
        return Path.Combine(pasta, nome + "." + extensao.TrimStart('.'));
    }

    private static string Limpar(string nome) =>
        string.Concat(nome.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
