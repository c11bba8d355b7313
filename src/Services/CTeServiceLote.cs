/*
 * Pages through the national CT-e distribution web service by NSU and turns each returned document
 * into a result entry. ConsultarPorNsuAsync builds a SOAP 1.2 request per page, posts it with the
 * caller's certificate and passes the reply to ExtrairResultado, which unwraps the inner
 * retDistDFeInt XML, reads the status and NSU bounds and gunzips each base64 docZip. Each
 * document's key comes from ExtrairChave. ClassificarDirecao is a separate static helper that also
 * falls back on ExtrairChave.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace rentaTra.Services;

/// <summary>
/// Consulta o SEFAZ (ambiente nacional de CT-e) por NSU e classifica cada documento
/// em Emitidos/Recebidos comparando o CNPJ do <emit> com o CNPJ da empresa monitorada.
/// </summary>
public class CTeServiceLote
{
    private const string SEFAZ_DIST_CTE_URL = "https://www1.cte.fazenda.gov.br/CTeDistribuicaoDFe/CTeDistribuicaoDFe.asmx";
    /// <summary>
    /// Wait applied only between successive pages, never before the first request or after the
    /// last.
    /// </summary>
    private const int DELAY_ENTRE_CONSULTAS_MS = 5000;

    /// <summary>
    /// One entry per document or per failure; failure entries carry only Nsu and Erro, so Schema is
    /// null and both Eh* properties are false.
    /// </summary>
    public class XmlCTeLoteResult
    {
        public long Nsu { get; set; }
        public string Chave { get; set; }
        public string Schema { get; set; }
        public bool Sucesso { get; set; }
        public string Xml { get; set; }
        public string NomeArquivo { get; set; } = "";
        public string Erro { get; set; }
        public bool EhDocumentoCompleto => Schema?.StartsWith("procCTe", StringComparison.OrdinalIgnoreCase) == true;
        public bool EhEvento => Schema?.Contains("Evento", StringComparison.OrdinalIgnoreCase) == true;
    }

    public class ResultadoLoteCTe
    {
        public List<XmlCTeLoteResult> Documentos { get; } = new();
        /// <summary>
        /// Starts at the NSU passed in and only moves when the service reports a higher ultNSU, so
        /// after an error it still holds the last NSU that was fully processed.
        /// </summary>
        public long UltimoNsuAlcancado { get; set; }
        public string UltimoCStat { get; set; }
        public string UltimoXMotivo { get; set; }
    }

    /// <summary>
    /// Loops page by page from ultimoNsu until maxDocumentos entries are collected or a stop rule
    /// fires. A whole page is added at once, so the final count can exceed maxDocumentos. Every
    /// failure adds one entry with Sucesso false and ends the loop instead of throwing.
    /// </summary>
    public async Task<ResultadoLoteCTe> ConsultarPorNsuAsync(
        X509Certificate2 cert,
        string cnpj,
        string uf,
        long ultimoNsu,
        int maxDocumentos = 50,
        IProgress<(string mensagem, int percentual)> progress = null)
    {
        var resultado = new ResultadoLoteCTe { UltimoNsuAlcancado = ultimoNsu };
        long nsuAtual = ultimoNsu;

        // The certificate is offered as the TLS client certificate; handler and client are
        // disposed when the method returns.
        using var handler = new HttpClientHandler();
        handler.ClientCertificates.Add(cert);
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };

        while (resultado.Documentos.Count < maxDocumentos)
        {
            // Percent is entries so far over the limit, e.g. 10 of 50 gives 20.
            progress?.Report(($"Consultando CT-e a partir do NSU {nsuAtual}...", (int)(resultado.Documentos.Count * 100d / maxDocumentos)));

            // ultNSU is zero-padded to 15 digits, e.g. 42 becomes 000000000000042.
            string distInteresse = $"<distDFeInt xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"1.00\"><tpAmb>1</tpAmb><cUFAutor>{uf}</cUFAutor><CNPJ>{cnpj}</CNPJ><distNSU><ultNSU>{nsuAtual:D15}</ultNSU></distNSU></distDFeInt>";

            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\n" +
                "                 xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"\n" +
                "                 xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">\n" +
                "  <soap12:Body>\n" +
                "    <cteDistDFeInteresse xmlns=\"http://www.portalfiscal.inf.br/cte/wsdl/CTeDistribuicaoDFe\">\n" +
                "      <cteDadosMsg>" + distInteresse + "</cteDadosMsg>\n" +
                "    </cteDistDFeInteresse>\n" +
                "  </soap12:Body>\n" +
                "</soap12:Envelope>";

            ResultadoConsulta resposta;
            try
            {
                var content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml");
                var response = await client.PostAsync(SEFAZ_DIST_CTE_URL, content);
                string xmlResposta = await response.Content.ReadAsStringAsync();

                // The body is read before the status check so the HTTP error entry can include the
                // server's text.
                if (!response.IsSuccessStatusCode)
                {
                    resultado.Documentos.Add(new XmlCTeLoteResult
                    {
                        Nsu = nsuAtual,
                        Sucesso = false,
                        Erro = $"HTTP {(int)response.StatusCode}: {xmlResposta}"
                    });
                    progress?.Report(($"Erro HTTP {(int)response.StatusCode} ao consultar a SEFAZ (CT-e).", 100));
                    break;
                }

                resposta = ExtrairResultado(xmlResposta);
            }
            catch (Exception ex)
            {
                resultado.Documentos.Add(new XmlCTeLoteResult { Nsu = nsuAtual, Sucesso = false, Erro = ex.Message });
                progress?.Report(("Erro de conexão (CT-e): " + ex.Message, 100));
                break;
            }

            // Sucesso here means only that the reply could be parsed, not that the service
            // accepted the request.
            if (!resposta.Sucesso)
            {
                resultado.Documentos.Add(new XmlCTeLoteResult { Nsu = nsuAtual, Sucesso = false, Erro = resposta.ErroParse ?? "Resposta inesperada da SEFAZ." });
                progress?.Report(("Não foi possível interpretar a resposta da SEFAZ (CT-e): " + resposta.ErroParse, 100));
                break;
            }

            resultado.UltimoCStat = resposta.CStat;
            resultado.UltimoXMotivo = resposta.XMotivo;

            progress?.Report(($"SEFAZ (CT-e) respondeu: {resposta.CStat} - {resposta.XMotivo}", 50));

            // Any status other than 137 or 138 is recorded as an error entry and stops paging.
            if (resposta.CStat != "137" && resposta.CStat != "138")
            {
                resultado.Documentos.Add(new XmlCTeLoteResult { Nsu = nsuAtual, Sucesso = false, Erro = $"{resposta.CStat} - {resposta.XMotivo}" });
                break;
            }

            // Entries whose docZip could not be decompressed are still added, with null Xml, so
            // their NSU is not lost.
            foreach (var (docNsu, schema, xmlCTe) in resposta.Docs)
            {
                string chave = ExtrairChave(xmlCTe);
                resultado.Documentos.Add(new XmlCTeLoteResult
                {
                    Nsu = docNsu,
                    Schema = schema,
                    Chave = chave,
                    Sucesso = xmlCTe != null,
                    Xml = xmlCTe,
                    NomeArquivo = chave ?? $"NSU_{docNsu}",
                    Erro = xmlCTe == null ? "Falha ao descompactar docZip." : null
                });
            }

            // With no documents, an ultNSU past the one asked for is still kept, so the next run
            // starts from it.
            if (resposta.Docs.Count == 0) { resultado.UltimoNsuAlcancado = Math.Max(nsuAtual, resposta.UltNsu ?? nsuAtual); break; }

            // Paging stops when ultNSU is missing or does not advance, which keeps the loop from
            // requesting the same page forever.
            if (!resposta.UltNsu.HasValue) break;
            if (resposta.UltNsu.Value <= nsuAtual) break;
            nsuAtual = resposta.UltNsu.Value;
            resultado.UltimoNsuAlcancado = nsuAtual;

            // Once ultNSU reaches maxNSU there is nothing further to fetch.
            if (resposta.MaxNsu.HasValue && nsuAtual >= resposta.MaxNsu.Value) break;

            await Task.Delay(DELAY_ENTRE_CONSULTAS_MS);
        }

        return resultado;
    }

    /// <summary>
    /// Classifica um CT-e em Emitidos ou Recebidos comparando o CNPJ do próprio
    /// <emit> do XML com o CNPJ da empresa monitorada. Se não der para determinar
    /// (XML ausente/incompleto), classifica na aba pública "Recebidos" por segurança.
    /// </summary>
    public static string ClassificarDirecao(string xmlCte, string cnpjEmpresaMonitorada)
    {
        // The monitored CNPJ may be formatted; only its digits are compared, and anything other
        // than 14 digits falls through to the default.
        string cnpjAlvo = SomenteDigitos(cnpjEmpresaMonitorada);
        if (cnpjAlvo.Length != 14 || string.IsNullOrWhiteSpace(xmlCte)) return "RECEBIDOS";

        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xmlCte);
            // The first emit with a 14-digit CNPJ decides; emit elements without one, such as
            // those carrying a CPF, are skipped.
            foreach (XmlNode node in doc.GetElementsByTagName("emit"))
            {
                string cnpjEmit = SomenteDigitos(node["CNPJ"]?.InnerText);
                if (cnpjEmit.Length != 14) continue;
                return cnpjEmit == cnpjAlvo ? "EMITIDOS" : "RECEBIDOS";
            }

            // CT-e resumo (resNFe-equivalente) não traz <emit>; usa o CNPJ da chave
            // de acesso (posições 6-19), que é o CNPJ do emitente.
            string chave = ExtrairChave(xmlCte);
            if (chave?.Length == 44)
            {
                // Substring(6, 14) takes the characters at indexes 6 through 19 of the 44-digit
                // key.
                string cnpjChave = chave.Substring(6, 14);
                return cnpjChave == cnpjAlvo ? "EMITIDOS" : "RECEBIDOS";
            }
        }
        catch { }

        return "RECEBIDOS";
    }

    /// <summary>
    /// Returns the 44-digit access key or null; null or malformed XML yields null rather than an
    /// exception.
    /// </summary>
    private static string ExtrairChave(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // resCTe (documento resumido) traz <chCTe> explícito.
            string chNode = doc.GetElementsByTagName("chCTe")[0]?.InnerText;
            // A chCTe of any length other than 44 is ignored and the infCte attributes are tried
            // next.
            if (!string.IsNullOrWhiteSpace(chNode) && chNode.Length == 44) return chNode;

            // CT-e completo (procCTe/cteProc) carrega a chave no atributo Id de infCte.
            foreach (var tag in new[] { "infCte", "infCTe" })
            {
                // Both spellings of the element name are tried. Non-digits in Id are dropped, so a
                // letter prefix followed by the 44-digit key yields the key.
                string id = doc.GetElementsByTagName(tag)[0]?.Attributes?["Id"]?.Value;
                if (string.IsNullOrWhiteSpace(id)) continue;
                string digits = new string(id.Where(char.IsDigit).ToArray());
                if (digits.Length == 44) return digits;
            }
        }
        catch { }
        return null;
    }

    private static string SomenteDigitos(string texto)
        => string.IsNullOrEmpty(texto) ? "" : new string(texto.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Removes a leading BOM, zero-width space and whitespace, then anything before the first
    /// '&lt;', e.g. "abc&lt;x/&gt;" becomes "&lt;x/&gt;", so XmlDocument.LoadXml can parse the
    /// rest.
    /// </summary>
    private static string LimparXml(string xml)
    {
        if (string.IsNullOrEmpty(xml)) return "";
        xml = xml.TrimStart('\uFEFF', '\u200B', ' ', '\t', '\r', '\n');
        int inicio = xml.IndexOf('<');
        return inicio > 0 ? xml.Substring(inicio) : xml;
    }

    /// <summary>
    /// Docs is a non-empty-or-empty list in every return path, never null, so the caller can read
    /// Docs.Count without a check.
    /// </summary>
    private record ResultadoConsulta(
        bool Sucesso,
        string CStat,
        string XMotivo,
        long? UltNsu,
        long? MaxNsu,
        List<(long NSU, string Schema, string XmlCTe)> Docs,
        string ErroParse);

    /// <summary>
    /// Never throws; any failure is turned into a result with Sucesso false and a message in
    /// ErroParse.
    /// </summary>
    private static ResultadoConsulta ExtrairResultado(string soapEnvelope)
    {
        try
        {
            soapEnvelope = LimparXml(soapEnvelope);
            var doc = new XmlDocument();
            doc.LoadXml(soapEnvelope);

            var resultNode = doc.GetElementsByTagName("cteDistDFeInteresseResult")[0];
            if (resultNode == null)
                return new ResultadoConsulta(false, null, null, null, null, new(), "Campo cteDistDFeInteresseResult não encontrado na resposta SOAP.");

            // The inner response may arrive as escaped text, where InnerText holds the XML, or as
            // child elements, where InnerText holds only text content; in the second case InnerXml
            // is used.
            string retDistDFeIntXml = resultNode.InnerText;
            if (string.IsNullOrWhiteSpace(retDistDFeIntXml) || !retDistDFeIntXml.TrimStart().StartsWith("<"))
            {
                string innerXml = resultNode.InnerXml;
                if (!string.IsNullOrWhiteSpace(innerXml) && innerXml.TrimStart().StartsWith("<"))
                    retDistDFeIntXml = innerXml;
            }

            retDistDFeIntXml = LimparXml(retDistDFeIntXml);

            if (string.IsNullOrWhiteSpace(retDistDFeIntXml))
                return new ResultadoConsulta(false, null, null, null, null, new(), "Resposta da SEFAZ (CT-e) veio vazia.");

            var ret = new XmlDocument();
            ret.LoadXml(retDistDFeIntXml);

            // Only the first occurrence of each tag is read, so a tag of the same name inside a
            // document does not override the header value.
            string cStat = ret.GetElementsByTagName("cStat")[0]?.InnerText;
            string xMotivo = ret.GetElementsByTagName("xMotivo")[0]?.InnerText;

            long? ultNsu = null;
            // A missing or non-numeric ultNSU or maxNSU stays null, which the caller treats as a
            // reason to stop paging.
            if (long.TryParse(ret.GetElementsByTagName("ultNSU")[0]?.InnerText, out long u)) ultNsu = u;

            long? maxNsu = null;
            if (long.TryParse(ret.GetElementsByTagName("maxNSU")[0]?.InnerText, out long m)) maxNsu = m;

            var docs = new List<(long NSU, string Schema, string XmlCTe)>();
            var docZipNodes = ret.GetElementsByTagName("docZip");
            foreach (XmlNode node in docZipNodes)
            {
                string nsuAttr = node.Attributes?["NSU"]?.Value;
                string schema = node.Attributes?["schema"]?.Value ?? "desconhecido";
                // A docZip whose NSU attribute is missing or non-numeric is dropped entirely.
                if (!long.TryParse(nsuAttr, out long docNsu)) continue;

                string xmlBruto = null;
                try
                {
                    // Each docZip is base64 text wrapping gzip-compressed UTF-8 XML; a bad base64
                    // string or gzip stream leaves xmlBruto null instead of failing the whole
                    // page.
                    byte[] gZip = Convert.FromBase64String(node.InnerText);
                    using var ms = new MemoryStream(gZip);
                    using var gZipStream = new GZipStream(ms, CompressionMode.Decompress);
                    using var output = new MemoryStream();
                    gZipStream.CopyTo(output);
                    xmlBruto = Encoding.UTF8.GetString(output.ToArray());
                }
                catch { }

                docs.Add((docNsu, schema, xmlBruto));
            }

            return new ResultadoConsulta(true, cStat, xMotivo, ultNsu, maxNsu, docs, null);
        }
        catch (Exception ex)
        {
            return new ResultadoConsulta(false, null, null, null, null, new(), "Erro ao interpretar resposta da SEFAZ (CT-e): " + ex.Message);
        }
    }
}
