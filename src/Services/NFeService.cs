/*
 * Checks a certificate and downloads NF-e XMLs by access key, optionally with a DANFE PDF.
 * BaixarXmls splits the keys into batches of two, pauses 65 seconds between batches and 2 seconds
 * after each key, and handles the keys one at a time. For each key it first sends a Ciência da
 * Operação event (ManifestarCiencia, signed by AssinarEvento, reply not read), then queries the
 * key with ConsultarChaveNaSefaz, whose reply ExtrairXml decodes from base64 gzip docZip content.
 * Each key ends as one XmlResult in input order, and progress is reported as a message plus
 * percentage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace rentaTra.Services
{
    /// <summary>
    /// Result for one requested key: Xml is null on failure, and PdfBytes is also null when no PDF
    /// was asked for or its generation failed.
    /// </summary>
    public class XmlResult
    {
        public string Chave     { get; set; } = "";
        public bool   Sucesso   { get; set; }
        public string? Xml      { get; set; }
        public byte[]? PdfBytes { get; set; }
        public string NomeArquivo { get; set; } = "";
        public string? Erro     { get; set; }
    }

    public class NFeService
    {
        /// <summary>
        /// Key queries go to the distribution endpoint and manifestation events to the event
        /// endpoint, both with the certificate as the TLS client certificate.
        /// </summary>
        private const string SEFAZ_DIST_URL  = "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";
        private const string SEFAZ_EVENTO_URL = "https://www1.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx";
        /// <summary>
        /// Batch size for Chunk: 5 keys give batches of 2, 2 and 1.
        /// </summary>
        private const int LOTE_MAX  = 2;   // SEFAZ limita 2 chaves por lote
        private const int DELAY_MS  = 65000; // 65s entre lotes

        /// <summary>
        /// Completes synchronously: it checks for the private key first, then for expiry, and only
        /// then reads the name.
        /// </summary>
        public Task<(string? Nome, string? Validade, string? Erro)> ValidarCertificado(X509Certificate2 cert)
        {
            // NotAfter is in local time, so it is compared with local DateTime.Now.
            if (!cert.HasPrivateKey) return Task.FromResult<(string?, string?, string?)>((null, null, "Certificado sem chave privada."));
            if (DateTime.Now > cert.NotAfter) return Task.FromResult<(string?, string?, string?)>((null, null, $"Certificado expirado em {cert.NotAfter:dd/MM/yyyy}."));
            // The subject is split on commas, the first part starting with CN= is taken, and "CN="
            // is removed, so "CN=Name A, O=B" gives "Name A"; with no CN part the full subject is
            // returned.
            return Task.FromResult<(string?, string?, string?)>((cert.Subject.Split(',').Select(p => p.Trim())
                   .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))?.Replace("CN=", "")
                   ?? cert.Subject, $"Até {cert.NotAfter:dd/MM/yyyy}", null));
        }

        /// <summary>
        /// All work is sequential: 5 keys make 3 batches, giving 2 pauses of 65 s plus 5 pauses of
        /// 2 s on top of the request times; an empty key list returns an empty list at once.
        /// </summary>
        public async Task<List<XmlResult>> BaixarXmls(
            X509Certificate2 cert,
            string cnpj,
            List<string> chaves,
            bool gerarPdf,
            IProgress<(string Msg, int Pct)>? progress = null)
        {
            var resultados = new List<XmlResult>();
            // Chunk yields arrays in input order; with no keys there are no batches, so the
            // percentage division by total is never reached.
            var lotes = chaves.Chunk(LOTE_MAX).ToList();
            int total = chaves.Count, processadas = 0;

            for (int i = 0; i < lotes.Count; i++)
            {
                // There is no pause before the first batch; before each later one, the countdown
                // reports once a second for 65 seconds with an unchanged percentage.
                if (i > 0)
                {
                    for (int s = 65; s > 0; s--)
                    {
                        // Because i is zero-based, it equals the number of batches already
                        // finished.
                        progress?.Report(($"⏱ Lote {i}/{lotes.Count} concluído. Próximo em {s}s para evitar bloqueio...",
                            (int)(processadas * 100d / total)));
                        await Task.Delay(1000);
                    }
                }

                var lote = lotes[i];
                progress?.Report(($"📦 Processando lote {i + 1}/{lotes.Count} ({lote.Length} chaves)...",
                    (int)(processadas * 100d / total)));

                foreach (var chave in lote)
                {
                    XmlResult xmlRes;
                    // Any exception from the Ciência event is discarded, so the query always runs;
                    // only the query and the code after it decide this key's result.
                    try
                    {
                        // Ciência da Operação primeiro
                        try { await ManifestarCiencia(cert, cnpj, chave); } catch { }

                        var sefaz = await ConsultarChaveNaSefaz(cert, cnpj, chave);
                        // A null or empty Status is replaced by a generic not-found message;
                        // otherwise the service's "cStat - xMotivo" or the internal error is
                        // shown.
                        if (sefaz.Xml == null)
                        {
                            xmlRes = new XmlResult { Chave = chave, Sucesso = false, NomeArquivo = chave,
                                Erro = string.IsNullOrEmpty(sefaz.Status) ? "XML não localizado na SEFAZ" : sefaz.Status };
                        }
                        else
                        {
                            byte[]? pdf = null;
                            // A failed PDF is swallowed, and the key still counts as success with
                            // PdfBytes null.
                            if (gerarPdf) { try { pdf = DanfeService.GerarPdf(sefaz.Xml); } catch { } }
                            xmlRes = new XmlResult { Chave = chave, Sucesso = true, Xml = sefaz.Xml,
                                PdfBytes = pdf, NomeArquivo = chave };
                        }
                    }
                    catch (Exception ex)
                    {
                        // NomeArquivo stays empty in this branch, unlike the other two.
                        xmlRes = new XmlResult { Chave = chave, Sucesso = false, Erro = ex.Message };
                    }
                    resultados.Add(xmlRes);
                    processadas++;
                    // Keys need at least ten characters: the slice throws otherwise, and because
                    // it is outside the per-key try, that ends BaixarXmls; with 3 keys, after the
                    // second one the percentage is (int)(200/3) = 66.
                    progress?.Report(($"✓ {processadas}/{total} — {(xmlRes.Sucesso ? "OK" : "ERRO")}: {chave[..10]}…",
                        (int)(processadas * 100d / total)));
                    // The 2-second pause also follows the last key.
                    await Task.Delay(2000);
                }
            }
            return resultados;
        }

        // ── Manifestação: Ciência da Operação (evento 210210) ─────────
        private async Task ManifestarCiencia(X509Certificate2 cert, string cnpj, string chave)
        {
            // The key and CNPJ are used exactly as passed, with no digit filtering or length
            // check, and idLote is fixed at 1.
            var dt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            var id = "ID210210" + chave + "01";
            var evento = $"<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">" +
                         $"<idLote>1</idLote>" +
                         $"<evento versao=\"1.00\">" +
                         $"<infEvento Id=\"{id}\">" +
                         $"<cOrgao>91</cOrgao>" +
                         $"<tpAmb>1</tpAmb>" +
                         $"<CNPJ>{cnpj}</CNPJ>" +
                         $"<chNFe>{chave}</chNFe>" +
                         $"<dhEvento>{dt}</dhEvento>" +
                         $"<tpEvento>210210</tpEvento>" +
                         $"<nSeqEvento>1</nSeqEvento>" +
                         $"<verEvento>1.00</verEvento>" +
                         $"<detEvento versao=\"1.00\">" +
                         $"<descEvento>Ciencia da Operacao</descEvento>" +
                         $"</detEvento>" +
                         $"</infEvento></evento></envEvento>";
            // The whole envEvento is loaded and signed; the namespace is inherited from envEvento,
            // and AssinarEvento places the Signature inside evento.
            evento = AssinarEvento(evento, cert, id);

            var soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
                "<soap12:Body>" +
                "<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4\">" +
                evento + "</nfeDadosMsg></soap12:Body></soap12:Envelope>";

            using var handler = new HttpClientHandler();
            handler.ClientCertificates.Add(cert);
            using var client = new HttpClient(handler);
            // The reply is neither read nor checked; only exceptions escape, under HttpClient's
            // default 100-second timeout, and BaixarXmls discards them.
            await client.PostAsync(SEFAZ_EVENTO_URL,
                new StringContent(soap, Encoding.UTF8, "application/soap+xml"));
        }

        private async Task<(string? Xml, string? Status)> ConsultarChaveNaSefaz(X509Certificate2 cert, string cnpj, string chave)
        {
            // cUFAutor takes the first two characters of the key; the CNPJ is inserted as given.
            var distXml = $"<distDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.01\">" +
                          $"<tpAmb>1</tpAmb><cUFAutor>{chave[..2]}</cUFAutor><CNPJ>{cnpj}</CNPJ>" +
                          $"<consChNFe><chNFe>{chave}</chNFe></consChNFe></distDFeInt>";
            // Here nfeDadosMsg is nested in nfeDistDFeInteresse, which carries the WSDL namespace,
            // and it has none of its own.
            var soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\r\n" +
                "                 xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"\r\n" +
                "                 xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">\r\n" +
                "  <soap12:Body>\r\n" +
                "    <nfeDistDFeInteresse xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe\">\r\n" +
                "      <nfeDadosMsg>" + distXml + "</nfeDadosMsg>\r\n" +
                "    </nfeDistDFeInteresse>\r\n" +
                "  </soap12:Body>\r\n" +
                "</soap12:Envelope>";

            using var handler = new HttpClientHandler();
            handler.ClientCertificates.Add(cert);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
            var resp = await client.PostAsync(SEFAZ_DIST_URL,
                new StringContent(soap, Encoding.UTF8, "application/soap+xml"));
            // The HTTP status is not checked: any body goes to ExtrairXml, where the docZip and
            // cStat lookup decides the outcome.
            return ExtrairXml(await resp.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Unlike the root placement in the event service, the Signature goes into the first
        /// element named evento; if there is none, the indexer gives null and AppendChild throws
        /// NullReferenceException.
        /// </summary>
        private static string AssinarEvento(string xml, X509Certificate2 cert, string idElemento)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signedXml = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            var reference = new Reference { Uri = "#" + idElemento };
            reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();
            doc.GetElementsByTagName("evento")[0].AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.OuterXml;
        }

        private static (string? Xml, string? Status) ExtrairXml(string soap)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(soap);
                // The first cStat and xMotivo in document order are taken, and they are used only
                // when no docZip is present.
                var cStat  = doc.GetElementsByTagName("cStat")[0]?.InnerText;
                var xMotivo = doc.GetElementsByTagName("xMotivo")[0]?.InnerText;
                var nodes  = doc.GetElementsByTagName("docZip");
                if (nodes.Count == 0)
                {
                    // A cStat without xMotivo yields text ending in " - "; no cStat at all yields
                    // the invalid-structure message.
                    var msg = cStat != null ? cStat + " - " + xMotivo : "Estrutura XML inválida retornada.";
                    return (null, msg);
                }
                // Only the first docZip is decoded: base64 gives gzip bytes, which are
                // decompressed fully into memory and read as UTF-8; an empty Status marks success.
                using var ms  = new MemoryStream(Convert.FromBase64String(nodes[0].InnerText));
                using var gz  = new GZipStream(ms, CompressionMode.Decompress);
                using var saida = new MemoryStream();
                gz.CopyTo(saida);
                return (Encoding.UTF8.GetString(saida.ToArray()), "");
            }
            catch (Exception ex) { return (null, "Erro interno: " + ex.Message); }
        }
    }
}
