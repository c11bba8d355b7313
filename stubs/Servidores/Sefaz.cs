// Substituto dos web services da SEFAZ: NFeDistribuicaoDFe, CTeDistribuicaoDFe e NFeRecepcaoEvento4 (SOAP 1.2).
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Answers three SOAP 1.2 endpoints, each tied to its SEFAZ host name. The NF-e and CT-e
/// distribution endpoints read the documents under the data folder for the requested CNPJ. They
/// return either up to 50 docZip entries past the given NSU or one document found by access key.
/// Event reception verifies every signed event in the lot, writes each accepted one to eventos/ as
/// a procEventoNFe, and answers 135, 573 or 596 per event. Responses go through Soap, and one lock
/// keeps each event's duplicate check and file write together.
/// </summary>
public static class Sefaz
{
    private const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
    private const string NsCTe = "http://www.portalfiscal.inf.br/cte";
    private const string NsSoap = "http://www.w3.org/2003/05/soap-envelope";
    private const int MaxDocsPorLote = 50;
    private static readonly object Trava = new();

    public static void Mapear(WebApplication app, string pastaDados)
    {
        app.MapPost("/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx", async (HttpRequest r) =>
            Soap(new XElement(XName.Get("nfeDistDFeInteresseResponse", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe"),
                new XElement(XName.Get("nfeDistDFeInteresseResult", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe"),
                    Distribuir(await Documentos.LerCorpo(r), pastaDados, "nfe", NsNFe)))))
            .RequireHost("www1.nfe.fazenda.gov.br");

        app.MapPost("/CTeDistribuicaoDFe/CTeDistribuicaoDFe.asmx", async (HttpRequest r) =>
            Soap(new XElement(XName.Get("cteDistDFeInteresseResponse", "http://www.portalfiscal.inf.br/cte/wsdl/CTeDistribuicaoDFe"),
                new XElement(XName.Get("cteDistDFeInteresseResult", "http://www.portalfiscal.inf.br/cte/wsdl/CTeDistribuicaoDFe"),
                    Distribuir(await Documentos.LerCorpo(r), pastaDados, "cte", NsCTe)))))
            .RequireHost("www1.cte.fazenda.gov.br");

        app.MapPost("/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx", async (HttpRequest r) =>
            Soap(new XElement(XName.Get("nfeResultMsg", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4"),
                ReceberEventos(await Documentos.LerCorpo(r), pastaDados))))
            .RequireHost("www.nfe.fazenda.gov.br", "www1.nfe.fazenda.gov.br");
    }

    private static IResult Soap(XElement corpo)
    {
        var envelope = new XElement(XName.Get("Envelope", NsSoap),
            new XAttribute(XNamespace.Xmlns + "soap", NsSoap),
            new XElement(XName.Get("Body", NsSoap), corpo));
        return Results.Content("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting),
            "application/soap+xml; charset=utf-8");
    }

    // ── Distribuição DF-e: distNSU (até 50 documentos com NSU > ultNSU) e consChNFe ──
    private static XElement Distribuir(string corpo, string pastaDados, string tipo, XNamespace ns)
    {
        var pedido = XDocument.Parse(corpo).Descendants().FirstOrDefault(e => e.Name.LocalName == "distDFeInt");
        string versao = pedido?.Attribute("versao")?.Value ?? "1.00";
        var ret = new XElement(ns + "retDistDFeInt", new XAttribute("versao", versao),
            new XElement(ns + "tpAmb", pedido?.Element(ns + "tpAmb")?.Value ?? "1"),
            new XElement(ns + "verAplic", "SERVIDORES_1.0"));
        void Status(string cStat, string xMotivo) => ret.Add(new XElement(ns + "cStat", cStat),
            new XElement(ns + "xMotivo", xMotivo), new XElement(ns + "dhResp", Documentos.Agora()));

        string? cnpj = pedido?.Element(ns + "CNPJ")?.Value;
        var distNsu = pedido?.Element(ns + "distNSU");
        var consCh = pedido?.Element(ns + "consChNFe");
        if (pedido == null || pedido.Name.Namespace != ns || (distNsu == null && consCh == null))
        {
            Status("215", "Rejeicao: Falha no schema XML");
            return ret;
        }
        if (!Documentos.CnpjValido(cnpj))
        {
            Status("489", "Rejeicao: CNPJ informado invalido (DV ou zeros)");
            return ret;
        }

        var todos = Documentos.Listar(pastaDados, tipo, cnpj!);
        long maxNsu = todos.Count;
        List<Documentos.Documento> lote;
        if (distNsu != null)
        {
            long.TryParse(distNsu.Element(ns + "ultNSU")?.Value, out long ult);
            // Só os documentos recebidos (data do arquivo) nos últimos 90 dias; os mais antigos guardam o NSU.
            lote = todos.Where(d => d.Nsu > ult && File.GetLastWriteTime(d.Caminho) > DateTime.Now.AddDays(-90))
                .Take(MaxDocsPorLote).ToList();
        }
        else
        {
            // Pela chave: o documento da nota (procNFe antes do resumo), nunca um evento.
            string chave = consCh!.Element(ns + "chNFe")?.Value ?? "";
            lote = todos.Where(d => !d.Raiz.Name.LocalName.Contains("Evento") && Chave(d.Raiz) == chave)
                .OrderBy(d => d.Raiz.Name.LocalName.StartsWith("res") ? 1 : 0).Take(1).ToList();
        }

        if (lote.Count == 0) Status("137", "Nenhum documento localizado");
        else Status("138", "Documento localizado");
        ret.Add(new XElement(ns + "ultNSU", (lote.Count > 0 ? lote[^1].Nsu : maxNsu).ToString("D15")),
            new XElement(ns + "maxNSU", maxNsu.ToString("D15")));
        if (lote.Count > 0)
            ret.Add(new XElement(ns + "loteDistDFeInt", lote.Select(d => new XElement(ns + "docZip",
                new XAttribute("NSU", d.Nsu.ToString("D15")), new XAttribute("schema", Schema(d.Raiz)),
                Documentos.Compactar(d.Caminho)))));
        return ret;
    }

    // nfeProc → procNFe_v4.00.xsd, resNFe → resNFe_v1.01.xsd, cteProc → procCTe_v4.00.xsd...
    private static string Schema(XElement raiz)
    {
        string nome = raiz.Name.LocalName switch
        {
            "nfeProc" => "procNFe",
            "cteProc" => "procCTe",
            "cteOSProc" => "procCTeOS",
            var n => n
        };
        return $"{nome}_v{raiz.Attribute("versao")?.Value ?? "1.00"}.xsd";
    }

    private static string? Chave(XElement raiz)
    {
        string? ch = Documentos.Valor(raiz, "chNFe") ?? Documentos.Valor(raiz, "chCTe");
        if (ch?.Length == 44) return ch;
        var inf = raiz.Descendants().FirstOrDefault(e => e.Name.LocalName is "infNFe" or "infCte");
        return Documentos.Digitos(inf?.Attribute("Id")?.Value);
    }

    // ── Recepção de eventos: assinatura de cada evento, registro em eventos/, 135 ou 573 ──
    private static XElement ReceberEventos(string corpo, string pastaDados)
    {
        XNamespace ns = NsNFe;
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(corpo);
        var env = doc.GetElementsByTagName("envEvento", NsNFe).Cast<XmlElement>().FirstOrDefault();
        var eventos = doc.GetElementsByTagName("evento", NsNFe).Cast<XmlElement>().ToList();

        var ret = new XElement(ns + "retEnvEvento", new XAttribute("versao", "1.00"),
            new XElement(ns + "idLote", env?["idLote", NsNFe]?.InnerText ?? "0"),
            new XElement(ns + "tpAmb", "1"),
            new XElement(ns + "verAplic", "SERVIDORES_1.0"),
            new XElement(ns + "cOrgao", "91"));

        if (env == null || eventos.Count == 0 || eventos.Count > 20)
        {
            ret.Add(new XElement(ns + "cStat", "215"), new XElement(ns + "xMotivo", "Rejeicao: Falha no schema XML"));
            return ret;
        }
        if (!eventos.All(AssinaturaValida))
        {
            ret.Add(new XElement(ns + "cStat", "297"), new XElement(ns + "xMotivo", "Rejeicao: Assinatura difere do calculado"));
            return ret;
        }

        ret.Add(new XElement(ns + "cStat", "128"), new XElement(ns + "xMotivo", "Lote de evento processado"));
        string pasta = Path.Combine(pastaDados, "eventos");
        Directory.CreateDirectory(pasta);
        foreach (var evento in eventos)
        {
            var inf = XElement.Parse(evento["infEvento", NsNFe]!.OuterXml);
            string chave = Documentos.Digitos(inf.Element(ns + "chNFe")?.Value);
            string tpEvento = Documentos.Digitos(inf.Element(ns + "tpEvento")?.Value);
            string nSeq = Documentos.Digitos(inf.Element(ns + "nSeqEvento")?.Value);
            string arquivo = Path.Combine(pasta, $"{chave}_{tpEvento}_{nSeq}.xml");

            var infRet = new XElement(ns + "infEvento",
                new XElement(ns + "tpAmb", "1"),
                new XElement(ns + "verAplic", "SERVIDORES_1.0"),
                new XElement(ns + "cOrgao", "91"));
            var retEvento = new XElement(ns + "retEvento", new XAttribute("versao", "1.00"), infRet);
            lock (Trava)
            {
                bool repetido = File.Exists(arquivo);
                // A manifestação vale até 180 dias depois do mês de emissão (AAMM da chave).
                bool foraDoPrazo = chave.Length == 44 && DateTime.TryParseExact("20" + chave.Substring(2, 4), "yyyyMM", null,
                    System.Globalization.DateTimeStyles.None, out var emissao) && emissao < DateTime.Today.AddDays(-180);
                infRet.Add(new XElement(ns + "cStat", foraDoPrazo ? "596" : repetido ? "573" : "135"),
                    new XElement(ns + "xMotivo", foraDoPrazo ? "Rejeicao: Evento apresentado apos o prazo permitido para o evento"
                        : repetido ? "Rejeicao: Duplicidade de evento" : "Evento registrado e vinculado a NF-e"),
                    new XElement(ns + "chNFe", chave),
                    new XElement(ns + "tpEvento", tpEvento),
                    new XElement(ns + "xEvento", inf.Descendants(ns + "descEvento").FirstOrDefault()?.Value),
                    new XElement(ns + "nSeqEvento", nSeq),
                    new XElement(ns + "dhRegEvento", Documentos.Agora()));
                if (!repetido && !foraDoPrazo)
                {
                    infRet.Add(new XElement(ns + "nProt", "891" + DateTime.Now.ToString("yyMMddHHmmssfff")[..12]));
                    File.WriteAllText(arquivo, "<procEventoNFe xmlns=\"" + NsNFe + "\" versao=\"1.00\">" +
                        evento.OuterXml + retEvento.ToString(SaveOptions.DisableFormatting) + "</procEventoNFe>");
                }
            }
            ret.Add(retEvento);
        }
        return ret;
    }

    // A assinatura do evento deve cobrir o seu infEvento e conferir com o certificado do KeyInfo.
    // O evento é conferido sozinho, como foi assinado, sem os namespaces do envelope SOAP.
    private static bool AssinaturaValida(XmlElement eventoNoLote)
    {
        try
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(eventoNoLote.OuterXml);
            var evento = doc.DocumentElement!;
            var assinatura = evento["Signature", SignedXml.XmlDsigNamespaceUrl];
            string? id = evento["infEvento", NsNFe]?.GetAttribute("Id");
            if (assinatura == null || string.IsNullOrEmpty(id)) return false;
            var sx = new SignedXml(doc);
            sx.LoadXml(assinatura);
            if (sx.SignedInfo!.References.Count != 1 || ((Reference)sx.SignedInfo.References[0]!).Uri != "#" + id) return false;
            var cert = sx.KeyInfo.OfType<KeyInfoX509Data>()
                .SelectMany(d => d.Certificates!.Cast<X509Certificate2>()).FirstOrDefault();
            // Passing true makes CheckSignature test only the signature against the KeyInfo
            // certificate. It skips the chain and validity checks. The real service also rejects
            // certificates that are outside the ICP-Brasil chain or expired.
            return cert != null && sx.CheckSignature(cert, true);
        }
        catch
        {
            return false;
        }
    }
}
