/*
 * Downloads the fiscal documents addressed to a CNPJ from the national SEFAZ distribution web
 * service, one page at a time, starting after a given NSU. ConsultarPorNsuAsync builds a SOAP 1.2
 * request for each page and posts it through an HttpClient that presents the caller's certificate.
 * It passes each reply to ExtrairResultado, which unwraps the inner distribution response and
 * decompresses each docZip. Every document and every failure becomes one XmlNFeLoteResult in a
 * single ResultadoLoteNFe, whose UltimoNsuAlcancado tells the caller where to resume.
 */
using System.Text;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace rentaTra.Services;

public class NFeServiceLote
{
    // SEFAZ Nacional — Distribuição DF-e
    private const string SEFAZ_DIST_URL = "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";
    /// <summary>
    /// Pause between successive page requests within one call; it is not applied before the first
    /// request or after the loop ends.
    /// </summary>
    private const int DELAY_ENTRE_CONSULTAS_MS = 5000;

    /// <summary>
    /// Result of one batch call: per-document outcomes in arrival order, plus the last status code
    /// and reason text from a response that parsed.
    /// </summary>
    public class ResultadoLoteNFe
    {
        public List<XmlNFeLoteResult> Documentos { get; } = new();
        /// <summary>Último NSU alcançado na SEFAZ (tanto nos processados quanto nos pulados).</summary>
        public long UltimoNsuAlcancado { get; set; }
        /// <summary>
        /// Stays null when the first request fails before any response is parsed.
        /// </summary>
        public string? UltimoCStat { get; set; }
        public string? UltimoXMotivo { get; set; }
    }

    /// <summary>
    /// One entry per downloaded document or per failure; a failure entry carries the NSU being
    /// requested and has no schema or XML.
    /// </summary>
    public class XmlNFeLoteResult
    {
        public long Nsu { get; set; }
        public string? Chave { get; set; }
        public string? Schema { get; set; }
        public bool Sucesso { get; set; }
        public string? Xml { get; set; }
        /// <summary>
        /// For downloaded documents this is the access key, or NSU_ followed by the number when no
        /// key was found; failure entries keep the empty default.
        /// </summary>
        public string NomeArquivo { get; set; } = "";
        public string? Erro { get; set; }
        /// <summary>
        /// Both flags are false when Schema is null, as on failure entries.
        /// </summary>
        public bool EhNotaCompleta => Schema?.StartsWith("procNFe", StringComparison.OrdinalIgnoreCase) ?? false;
        /// <summary>
        /// "resNFe" é só um resumo da nota, sem o XML completo.
        /// </summary>
        public bool EhResumo => Schema?.StartsWith("resNFe", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Consulta NF-es de uma vez, paginando automaticamente pela distNSU.
    /// </summary>
    public async Task<ResultadoLoteNFe> ConsultarPorNsuAsync(
        X509Certificate2 cert,
        string cnpj,
        string uf,
        long ultimoNsu,
        int maxDocumentos = 50,
        IProgress<(string Mensagem, int Percentual)>? progress = null)
    {
        // The resume point starts at the caller's NSU, so a failure on the first request returns
        // it unchanged.
        var resultado = new ResultadoLoteNFe { UltimoNsuAlcancado = ultimoNsu };
        long nsuAtual = ultimoNsu;

        // Handler and client serve every page of this call and are disposed when it returns; the
        // certificate is attached for TLS client authentication.
        using var handler = new HttpClientHandler();
        handler.ClientCertificates.Add(cert);
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };

        // The limit counts entries, not requests, and error entries count too; a whole page is
        // added at once, so the final count can pass the limit. With maxDocumentos of zero or
        // less, no request is made.
        while (resultado.Documentos.Count < maxDocumentos)
        {
            // Percent is entries gathered over the limit: 20 of 50 reports 40.
            progress?.Report(($"Consultando NF-e a partir do NSU {nsuAtual}...", (int)((resultado.Documentos.Count * 100d) / maxDocumentos)));

            // D15 zero-pads the NSU to 15 digits, so 1234 is sent as 000000000001234.
            var distDFe = $"<distDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.01\"><tpAmb>1</tpAmb><cUFAutor>{uf}</cUFAutor><CNPJ>{cnpj}</CNPJ><distNSU><ultNSU>{nsuAtual:D15}</ultNSU></distNSU></distDFeInt>";
            // The inner request is embedded as literal XML inside nfeDadosMsg.
            var envelope = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                 xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                 xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope"">
  <soap12:Body>
    <nfeDistDFeInteresse xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe"">
      <nfeDadosMsg>{distDFe}</nfeDadosMsg>
    </nfeDistDFeInteresse>
  </soap12:Body>
</soap12:Envelope>";

            ResultadoConsulta consulta;
            try
            {
                var response = await client.PostAsync(SEFAZ_DIST_URL,
                    new StringContent(envelope, Encoding.UTF8, "application/soap+xml"));
                var responseBody = await response.Content.ReadAsStringAsync();
                // The body is read before the status check so that it can be kept as the error
                // text of a non-success reply.
                if (!response.IsSuccessStatusCode)
                {
                    resultado.Documentos.Add(new XmlNFeLoteResult
                    {
                        Nsu = nsuAtual,
                        Sucesso = false,
                        Erro = $"HTTP {(int)response.StatusCode}: {responseBody}"
                    });
                    progress?.Report(($"Erro HTTP {(int)response.StatusCode} ao consultar a SEFAZ.", 100));
                    break;
                }
                consulta = ExtrairResultado(responseBody);
            }
            catch (Exception ex)
            {
                // Network errors and the 60-second timeout both end here as a single error entry
                // that stops the batch.
                resultado.Documentos.Add(new XmlNFeLoteResult { Nsu = nsuAtual, Sucesso = false, Erro = ex.Message });
                progress?.Report(($"Erro de conexão: {ex.Message}", 100));
                break;
            }

            // ExtrairResultado reports parse problems through Sucesso rather than by throwing.
            if (!consulta.Sucesso)
            {
                resultado.Documentos.Add(new XmlNFeLoteResult
                {
                    Nsu = nsuAtual,
                    Sucesso = false,
                    Erro = consulta.ErroParse ?? "Resposta inesperada da SEFAZ."
                });
                progress?.Report(("Não foi possível interpretar a resposta da SEFAZ: " + consulta.ErroParse, 100));
                break;
            }

            resultado.UltimoCStat = consulta.CStat;
            resultado.UltimoXMotivo = consulta.XMotivo;
            progress?.Report(("SEFAZ respondeu: " + consulta.CStat + " - " + consulta.XMotivo, 50));

            // Only these two status codes let the loop go on; any other is stored as an error
            // entry, with UltimoCStat already holding it.
            if (consulta.CStat != "137" && consulta.CStat != "138")
            {
                resultado.Documentos.Add(new XmlNFeLoteResult
                {
                    Nsu = nsuAtual,
                    Sucesso = false,
                    Erro = consulta.CStat + " - " + consulta.XMotivo
                });
                break;
            }

            // Every docZip becomes an entry, even when decompression failed; such an entry has
            // Sucesso false and no key.
            foreach (var (nsu, schema, xml) in consulta.Docs)
            {
                var chave = ExtrairChave(xml);
                resultado.Documentos.Add(new XmlNFeLoteResult
                {
                    Nsu = nsu,
                    Schema = schema,
                    Chave = chave,
                    Sucesso = xml != null,
                    Xml = xml,
                    NomeArquivo = chave ?? $"NSU_{nsu}",
                    Erro = xml == null ? "Falha ao descompactar docZip." : null
                });
            }

            // Sem documentos, sem ultNSU novo ou maxNSU alcançado = fim da fila.
            // With no documents, an ultNSU past the one asked for is still kept, so the next run
            // starts from it.
            if (consulta.Docs.Count == 0)
            {
                // Math.Max keeps the resume point from moving backwards: asking from 100 and
                // receiving ultNSU 90 leaves 100.
                resultado.UltimoNsuAlcancado = Math.Max(nsuAtual, consulta.UltNsu ?? nsuAtual);
                break;
            }

            // A missing or non-advancing ultNSU ends the loop, so the same page is never requested
            // again; the resume point then keeps its previous value even though this page's
            // documents were stored.
            if (!consulta.UltNsu.HasValue) break;
            if (consulta.UltNsu.Value <= nsuAtual) break;
            nsuAtual = consulta.UltNsu.Value;
            // This is set only after a page has been fully stored and ultNSU has advanced, or above
            // when no documents came. After any error break it still holds the last good point, so
            // a new run can resume there.
            resultado.UltimoNsuAlcancado = nsuAtual;

            // Once ultNSU reaches maxNSU, nothing more is fetched, so neither the delay nor
            // another request follows.
            if (consulta.MaxNsu.HasValue && nsuAtual >= consulta.MaxNsu.Value)
                break;

            await Task.Delay(DELAY_ENTRE_CONSULTAS_MS);
        }

        return resultado;
    }

    // Extrai a chave de acesso de 44 dígitos do próprio XML (chNFe dentro de protNFe, ou atributo Id do infNFe).
    private static string? ExtrairChave(string? xml)
    {
        // Returns null for blank input, for unparsable XML, or when neither source gives exactly
        // 44 digits; parse exceptions are swallowed.
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // Only the first chNFe is checked; a value of any other length falls through to the Id
            // attribute.
            var ch = doc.GetElementsByTagName("chNFe")[0]?.InnerText;
            if (!string.IsNullOrWhiteSpace(ch) && ch.Length == 44) return ch;

            var id = doc.GetElementsByTagName("infNFe")[0]?.Attributes?["Id"]?.Value;
            if (!string.IsNullOrWhiteSpace(id))
            {
                // Non-digits such as a letter prefix are dropped, so an Id made of a prefix and 44
                // digits yields those digits.
                var digits = new string(id.Where(char.IsDigit).ToArray());
                if (digits.Length == 44) return digits;
            }
        }
        catch { }
        return null;
    }

    // Remove BOM UTF-8, espaços e qualquer lixo antes da primeira tag, que fariam o XmlDocument falhar.
    private static string LimparXml(string? xml)
    {
        // Null becomes an empty string, which later fails to load or is reported as an empty
        // response.
        if (string.IsNullOrEmpty(xml)) return "";
        xml = xml.TrimStart('\uFEFF', '\u200B', ' ', '\t', '\r', '\n');
        var primeiroMenorQue = xml.IndexOf('<');
        // Text before the first '<' is cut; if there is no '<' at all, the trimmed text is
        // returned as it is.
        if (primeiroMenorQue > 0) xml = xml.Substring(primeiroMenorQue);
        return xml;
    }

    /// <summary>
    /// Parsed outcome of one response page; on failure only ErroParse is set and Docs is empty.
    /// Docs keeps the order of the response.
    /// </summary>
    private record ResultadoConsulta(
        bool Sucesso,
        string? CStat,
        string? XMotivo,
        long? UltNsu,
        long? MaxNsu,
        List<(long Nsu, string? Schema, string? Xml)> Docs,
        string? ErroParse);

    // Extrai o retDistDFeInt de dentro do SOAP e descompacta os docZip (base64 + gzip -> UTF8).
    private static ResultadoConsulta ExtrairResultado(string soapEnvelope)
    {
        // Malformed XML at either stage and any other exception become a failed ResultadoConsulta,
        // so this method does not throw to its caller.
        try
        {
            soapEnvelope = LimparXml(soapEnvelope);

            var doc = new XmlDocument();
            doc.LoadXml(soapEnvelope);

            // The lookup is by qualified name, so it matches the element only when it has no
            // namespace prefix.
            XmlNode? resultNode = doc.GetElementsByTagName("nfeDistDFeInteresseResult")[0];

            if (resultNode == null)
            {
                return new ResultadoConsulta(false, null, null, null, null, new(), "Campo nfeDistDFeInteresseResult não encontrado na resposta SOAP.");
            }

            var respText = resultNode.InnerText; // já vem com os entities desescapados pelo XmlDocument
            // The inner response may arrive either as escaped text or as child elements; in the
            // second case InnerText yields only text content, so InnerXml is used instead.
            if (string.IsNullOrWhiteSpace(respText) || !respText.TrimStart().StartsWith("<"))
            {
                // se o InnerText não trouxe o XML, usa o InnerXml bruto
                var raw = resultNode.InnerXml;
                if (!string.IsNullOrWhiteSpace(raw) && raw.TrimStart().StartsWith("<"))
                    respText = raw;
            }

            respText = LimparXml(respText);
            if (string.IsNullOrWhiteSpace(respText))
            {
                return new ResultadoConsulta(false, null, null, null, null, new(), "Resposta da SEFAZ veio vazia.");
            }

            var respDoc = new XmlDocument();
            respDoc.LoadXml(respText);

            // Only the first occurrence of each tag is read; a missing or non-numeric ultNSU or
            // maxNSU stays null.
            var cStat = respDoc.GetElementsByTagName("cStat")[0]?.InnerText;
            var xMotivo = respDoc.GetElementsByTagName("xMotivo")[0]?.InnerText;
            long? ultNsu = null;
            if (long.TryParse(respDoc.GetElementsByTagName("ultNSU")[0]?.InnerText, out var n)) ultNsu = n;
            long? maxNsu = null;
            if (long.TryParse(respDoc.GetElementsByTagName("maxNSU")[0]?.InnerText, out var m)) maxNsu = m;

            var docs = new List<(long, string?, string?)>();
            foreach (XmlNode d in respDoc.GetElementsByTagName("docZip"))
            {
                var nsuSt = d.Attributes?["NSU"]?.Value;
                var schema = d.Attributes?["schema"]?.Value ?? "desconhecido";
                // A docZip without a numeric NSU attribute is skipped and produces no entry.
                if (!long.TryParse(nsuSt, out var nsu)) continue;

                string? xmlDesc;
                try
                {
                    // Steps are base64 to bytes, gzip decompression, then UTF-8 text; a failure at
                    // any step sets the XML to null for this document only.
                    using var ms = new MemoryStream(Convert.FromBase64String(d.InnerText));
                    using var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
                    using var outMs = new MemoryStream();
                    gz.CopyTo(outMs);
                    xmlDesc = System.Text.Encoding.UTF8.GetString(outMs.ToArray());
                }
                catch { xmlDesc = null; }

                docs.Add((nsu, schema, xmlDesc));
            }

            return new ResultadoConsulta(true, cStat, xMotivo, ultNsu, maxNsu, docs, null);
        }
        catch (Exception ex)
        {
            return new ResultadoConsulta(false, null, null, null, null, new(), "Erro ao interpretar resposta da SEFAZ: " + ex.Message);
        }
    }
}
