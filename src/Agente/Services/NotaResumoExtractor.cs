using System.Globalization;
using System.Xml.Linq;

namespace rentaTra.Agente.Services;

/// <summary>
/// Tira do XML completo (NF-e, CT-e, NFS-e nacional) os dados que vão para a grade do site.
/// Elementos são lidos pelo nome local, pois os namespaces variam. XML inválido dá null.
/// </summary>
public static class NotaResumoExtractor
{
    public record NotaResumo(
        DateTime? DataEmissao,
        string NomeEmitente,
        string CnpjEmitente,
        string NomeDestinatario,
        string CnpjDestinatario,
        string NumeroNota,
        decimal? ValorTotal,
        decimal? ValorBcIbsCbs = null,
        decimal? ValorIbs = null,
        decimal? ValorCbs = null,
        decimal? ValorIs = null);

    public static NotaResumo? DeNFe(string xml)
    {
        var inf = Raiz(xml, "infNFe");
        if (inf == null) return null;
        var ide = Filho(inf, "ide");
        var total = Filho(inf, "total");
        var ibsCbs = Filho(total, "IBSCBSTot");
        return new NotaResumo(
            Data(Texto(ide, "dhEmi") ?? Texto(ide, "dEmi")),
            Texto(Filho(inf, "emit"), "xNome") ?? "", Documento(Filho(inf, "emit")),
            Texto(Filho(inf, "dest"), "xNome") ?? "", Documento(Filho(inf, "dest")),
            Texto(ide, "nNF") ?? "",
            Valor(Texto(Filho(total, "ICMSTot"), "vNF")),
            Valor(Texto(ibsCbs, "vBCIBSCBS")),
            Valor(Texto(Filho(ibsCbs, "gIBS"), "vIBS")),
            Valor(Texto(Filho(ibsCbs, "gCBS"), "vCBS")),
            Valor(Texto(Filho(total, "ISTot"), "vIS")));
    }

    /// <summary>Destinatário do CT-e; sem &lt;dest&gt;, o remetente.</summary>
    public static NotaResumo? DeCTe(string xml)
    {
        var inf = Raiz(xml, "infCte");
        if (inf == null) return null;
        var ide = Filho(inf, "ide");
        var dest = Filho(inf, "dest") ?? Filho(inf, "rem");
        return new NotaResumo(
            Data(Texto(ide, "dhEmi")),
            Texto(Filho(inf, "emit"), "xNome") ?? "", Documento(Filho(inf, "emit")),
            Texto(dest, "xNome") ?? "", Documento(dest),
            Texto(ide, "nCT") ?? "",
            Valor(Texto(Filho(inf, "vPrest"), "vTPrest")));
    }

    /// <summary>Emitente = emit da NFS-e (ou prest da DPS); destinatário = tomador. Valor = vLiq
    /// (ou vServ); IBS/CBS dos totais do grupo IBSCBS da NFS-e.</summary>
    public static NotaResumo? DeNFSe(string xml)
    {
        var inf = Raiz(xml, "infNFSe");
        if (inf == null) return null;
        var infDps = Filho(Filho(inf, "DPS"), "infDPS");
        var emit = Filho(inf, "emit") ?? Filho(infDps, "prest");
        var toma = Filho(infDps, "toma");
        var ibsCbs = Filho(inf, "IBSCBS");
        var totCibs = Filho(ibsCbs, "totCIBS");
        return new NotaResumo(
            Data(Texto(infDps, "dhEmi") ?? Texto(inf, "dhProc")),
            Texto(emit, "xNome") ?? "", Documento(emit),
            Texto(toma, "xNome") ?? "", Documento(toma),
            Texto(inf, "nNFSe") ?? "",
            Valor(Texto(Filho(inf, "valores"), "vLiq")) ?? Valor(Texto(Filho(Filho(infDps, "valores"), "vServPrest"), "vServ")),
            Valor(Texto(Filho(ibsCbs, "valores"), "vBC")),
            Valor(Texto(Filho(totCibs, "gIBS"), "vIBSTot")),
            Valor(Texto(Filho(totCibs, "gCBS"), "vCBS")));
    }

    private static XElement? Raiz(string xml, string nome)
    {
        try { return XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == nome); }
        catch { return null; }
    }

    private static XElement? Filho(XElement? pai, string nome) =>
        pai?.Elements().FirstOrDefault(e => e.Name.LocalName == nome);

    private static string? Texto(XElement? pai, string nome) => Filho(pai, nome)?.Value.Trim();

    private static string Documento(XElement? pessoa) =>
        Texto(pessoa, "CNPJ") ?? Texto(pessoa, "CPF") ?? Texto(pessoa, "NIF") ?? Texto(pessoa, "idEstrangeiro") ?? "";

    private static decimal? Valor(string? texto) =>
        decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Data e hora como escritas no XML (sem converter o fuso).</summary>
    private static DateTime? Data(string? texto) =>
        DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.DateTime : null;
}
