using System.Globalization;
using System.Xml.Linq;

namespace rentaTra.Agente.Services;

/// <summary>
/// Lê eventos de NF-e e CT-e (procEventoNFe, procEventoCTe, resEvento). XML inválido ou sem
/// tpEvento dá null.
/// </summary>
public static class EventoExtractor
{
    public record DadosEvento(string TipoEvento, string SeqEvento, DateTime? DataEvento, string DescricaoEvento)
    {
        public bool EhCartaCorrecao => TipoEvento == "110110";

        /// <summary>Vários eventos da mesma chave ganham nomes distintos: chave_tpEvento_nSeqEvento.</summary>
        public string MontarNomeArquivo(string nomeBase) => $"{nomeBase}_{TipoEvento}_{SeqEvento}";
    }

    public static DadosEvento? Ler(string xml)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch { return null; }

        // O primeiro tpEvento é o do próprio evento (infEvento ou resEvento), antes do retorno.
        var tp = Primeiro(doc, "tpEvento");
        var inf = tp?.Parent;
        if (tp == null || inf == null || tp.Value.Trim().Length == 0) return null;

        string? Campo(string nome) => inf.Elements().FirstOrDefault(e => e.Name.LocalName == nome)?.Value.Trim();
        var data = Campo("dhEvento") ?? Campo("dhRecbto") ?? Primeiro(doc, "dhRegEvento")?.Value;
        var descricao = Primeiro(doc, "descEvento")?.Value ?? Primeiro(doc, "xEvento")?.Value;

        return new DadosEvento(
            tp.Value.Trim(),
            string.IsNullOrEmpty(Campo("nSeqEvento")) ? "1" : Campo("nSeqEvento")!,
            DateTimeOffset.TryParse(data, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.DateTime : null,
            string.IsNullOrWhiteSpace(descricao) ? $"Evento {tp.Value.Trim()}" : descricao!.Trim());
    }

    private static XElement? Primeiro(XDocument doc, string nome) =>
        doc.Descendants().FirstOrDefault(e => e.Name.LocalName == nome);
}
