/*
 * Registers a recipient's manifestation event (Ciência or Confirmação da Operação) for an NF-e and
 * reduces the service's reply to a ResultadoManifestacao. Both public methods feed
 * RegistrarEventoAsync. It cleans the key and CNPJ, builds the evento XML, signs it with the
 * caller's certificate through AssinarXml, and wraps it in an envEvento batch inside a SOAP 1.2
 * envelope. It posts that with the same certificate as the TLS client certificate, and
 * InterpretarResposta then reads cStat and xMotivo from the reply. Errors are caught and returned
 * in Erro instead of being thrown.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace rentaTra.Services
{
    // ─────────────────────────────────────────────────────────────
    //  NFeManifestacaoService — Envia Ciência da Operação (210210)
    // ─────────────────────────────────────────────────────────────
    public class NFeManifestacaoService
    {
        /// <summary>
        /// Fixed endpoint: every event built here is posted to it, whatever the state digits in the
        /// key are.
        /// </summary>
        private const string URL_RECEPCAO_EVENTO_AN =
            "https://www.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx";

        /// <summary>
        /// Each code is used twice, in tpEvento and inside the Id attribute, while the description
        /// is sent verbatim in descEvento.
        /// </summary>
        private const string TP_EVENTO_CIENCIA    = "210210";
        private const string DESC_EVENTO_CIENCIA  = "Ciencia da Operacao";
        private const string TP_EVENTO_CONFIRMACAO   = "210200";
        private const string DESC_EVENTO_CONFIRMACAO = "Confirmacao da Operacao";

        /// <summary>
        /// CStat and XMotivo stay null when no reply was parsed; Erro holds a local validation,
        /// HTTP or exception message, or "cStat - xMotivo" for an unsuccessful status.
        /// </summary>
        public record ResultadoManifestacao(
            bool Sucesso,
            string? CStat,
            string? XMotivo,
            string? Erro);

        /// <summary>
        /// Registra Ciência da Operação (210210) na NF-e.
        /// </summary>
        public Task<ResultadoManifestacao> RegistrarCienciaAsync(
            X509Certificate2 cert,
            string chaveNFe,
            string cnpjDestinatario) =>
            RegistrarEventoAsync(cert, chaveNFe, cnpjDestinatario,
                TP_EVENTO_CIENCIA, DESC_EVENTO_CIENCIA);

        /// <summary>
        /// Registra Confirmação da Operação (210200) na NF-e.
        /// </summary>
        public Task<ResultadoManifestacao> RegistrarConfirmacaoAsync(
            X509Certificate2 cert,
            string chaveNFe,
            string cnpjDestinatario) =>
            RegistrarEventoAsync(cert, chaveNFe, cnpjDestinatario,
                TP_EVENTO_CONFIRMACAO, DESC_EVENTO_CONFIRMACAO);

        // ── Método genérico ───────────────────────────────────────
        private async Task<ResultadoManifestacao> RegistrarEventoAsync(
            X509Certificate2 cert,
            string chaveNFe,
            string cnpjDestinatario,
            string tpEvento,
            string descEvento)
        {
            // Any exception in the build, send and parse sequence becomes a failed result carrying
            // ex.Message, including a null key or CNPJ, a certificate without a usable key, or a
            // timeout.
            try
            {
                // Every non-digit is stripped, so a key typed with spaces or a punctuated CNPJ
                // becomes plain digits before use.
                chaveNFe = new string(chaveNFe.Where(char.IsDigit).ToArray());
                cnpjDestinatario = new string(cnpjDestinatario.Where(char.IsDigit).ToArray());

                // Only the key's length is checked, so a CNPJ of any length, even empty, is sent
                // as is.
                if (chaveNFe.Length != 44)
                    return new ResultadoManifestacao(false, null, null,
                        $"Chave de acesso inválida ({chaveNFe.Length} dígitos).");

                // The zzz specifier appends the local UTC offset, for example -03:00, after the
                // seconds.
                var dhEvento  = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                // The batch id is 14 digits of local time, to the second.
                var idLote    = DateTime.Now.ToString("yyyyMMddHHmmss");
                // "ID" + 6-digit event type + 44-digit key + "01" gives 54 characters; the same
                // string is the infEvento Id and the signature's reference target, so the two must
                // stay identical.
                var idEvento  = "ID" + tpEvento + chaveNFe + "01";

                // descEvento is inserted without XML escaping; the two fixed descriptions need
                // none.
                var detEvento = $"<detEvento versao=\"1.00\">" +
                                $"<descEvento>{descEvento}</descEvento>" +
                                $"</detEvento>";

                // The children are concatenated in a fixed order, and nSeqEvento is always 1.
                var infEvento =
                    $"<infEvento Id=\"{idEvento}\">" +
                    $"<cOrgao>91</cOrgao>" +
                    $"<tpAmb>1</tpAmb>" +
                    $"<CNPJ>{cnpjDestinatario}</CNPJ>" +
                    $"<chNFe>{chaveNFe}</chNFe>" +
                    $"<dhEvento>{dhEvento}</dhEvento>" +
                    $"<tpEvento>{tpEvento}</tpEvento>" +
                    $"<nSeqEvento>1</nSeqEvento>" +
                    $"<verEvento>1.00</verEvento>" +
                    detEvento +
                    "</infEvento>";

                // The namespace is declared on evento itself because it is signed as a standalone
                // document; envEvento declares the same default namespace, so nesting it there
                // leaves the signed content unchanged.
                var eventoXml = "<evento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">" +
                               $"{infEvento}" +
                               "</evento>";

                // Assina o evento individual
                var eventoAssinado = AssinarXml(eventoXml, idEvento, cert);

                // Encapsula no lote
                var envEvento =
                    $"<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">" +
                    $"<idLote>{idLote}</idLote>" +
                    $"{eventoAssinado}" +
                    "</envEvento>";

                // The signed batch is inserted as raw markup, not as escaped text; AssinarXml's
                // output has no XML declaration because its input had none, so it can be nested.
                var soapBody =
$@"<?xml version=""1.0"" encoding=""utf-8""?>
<soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                 xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                 xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope"">
  <soap12:Body>
    <nfeDadosMsg xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4"">{envEvento}</nfeDadosMsg>
  </soap12:Body>
</soap12:Envelope>";

                // The same certificate serves twice: its private key signs the event, and it is
                // presented as the TLS client certificate.
                using var handler = new HttpClientHandler();
                handler.ClientCertificates.Add(cert);

                // A new handler and client are created per call and disposed when the method ends;
                // a 60-second timeout raises an exception that the catch below turns into a
                // result.
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
                var response = await client.PostAsync(URL_RECEPCAO_EVENTO_AN,
                    new StringContent(soapBody, Encoding.UTF8, "application/soap+xml"));
                var responseBody = await response.Content.ReadAsStringAsync();

                // A non-2xx reply is not parsed: Erro carries the numeric status and the raw body.
                if (!response.IsSuccessStatusCode)
                    return new ResultadoManifestacao(false, null, null,
                        $"HTTP {(int)response.StatusCode}: {responseBody}");

                return InterpretarResposta(responseBody);
            }
            catch (Exception ex)
            {
                return new ResultadoManifestacao(false, null, null, ex.Message);
            }
        }

        // ── Assinatura XML ──────────────────────────────────────────
        private static string AssinarXml(string xml, string referenciaId, X509Certificate2 cert)
        {
            // PreserveWhitespace keeps the loaded text as built, so whitespace is not altered
            // between signing and serialization.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);

            // For a certificate without an RSA private key, GetRSAPrivateKey gives null and
            // ComputeSignature then throws; the caller's catch reports it.
            var signedXml = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            // "#" + Id makes SignedXml locate the infEvento element by its Id attribute.
            var reference = new Reference { Uri = "#" + referenciaId };
            // The enveloped transform keeps the Signature out of the digest, which is needed
            // because it is appended inside evento; inclusive C14N then normalizes the referenced
            // element.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            // SHA-1 digest and RSA-SHA1 signature are set explicitly, overriding the library
            // defaults.
            reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            signedXml.AddReference(reference);

            // The certificate is embedded as X509Data so the receiver can verify the signature
            // from the message alone.
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            var signature = signedXml.GetXml();
            // The Signature becomes the last child of the root evento, after infEvento.
            doc.DocumentElement!.AppendChild(doc.ImportNode(signature, true));
            return doc.OuterXml;
        }

        // ── Interpreta a resposta do SEFAZ ──────────────────────────
        private static ResultadoManifestacao InterpretarResposta(string soapEnvelope)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(soapEnvelope);

                // The tag is matched by qualified name, so unprefixed elements match whatever
                // their default namespace is.
                var retEvento = doc.GetElementsByTagName("retEvento");
                XmlDocument docResult = doc;

                // Without retEvento, the reply may carry the result as escaped text, so the inner
                // text of nfeResultMsg (or else nfeDadosMsg) is parsed as a second document; if
                // neither has text, the outer document is searched as is.
                if (retEvento.Count == 0)
                {
                    // Tenta extrair resultado de dentro do nfeResultMsg
                    var resultMsg = doc.GetElementsByTagName("nfeResultMsg")[0]?.InnerText
                                  ?? doc.GetElementsByTagName("nfeDadosMsg")[0]?.InnerText;
                    if (!string.IsNullOrWhiteSpace(resultMsg))
                    {
                        docResult = new XmlDocument();
                        // Inner text that is not XML makes LoadXml throw, and the catch below
                        // reports it.
                        docResult.LoadXml(resultMsg);
                    }
                }

                var cStatNodes  = docResult.GetElementsByTagName("cStat");
                var xMotivoNodes = docResult.GetElementsByTagName("xMotivo");

                string? cStat = null;
                string? xMotivo = null;

                // Stops at the first cStat equal to 135 or 573. The batch's 128 comes first, so the
                // event's own cStat after it decides; a reply with only the 128 keeps it. If none
                // matches, the last pair read is kept. xMotivo is paired with cStat by position.
                for (int i = 0; i < cStatNodes.Count; i++)
                {
                    cStat = cStatNodes[i]?.InnerText;
                    xMotivo = (i < xMotivoNodes.Count) ? xMotivoNodes[i]?.InnerText : null;
                    if (cStat == "135" || cStat == "573")
                        break; // 135=sucesso, 573=duplicidade (já registrado)
                }

                // 135, 573 and 128 count as success; anything else fails, and a reply with no
                // cStat at all gives null fields and an Erro of " - ".
                var sucesso = cStat == "135" || cStat == "573" || cStat == "128";
                return new ResultadoManifestacao(
                    sucesso, cStat, xMotivo,
                    sucesso ? null : $"{cStat} - {xMotivo}");
            }
            catch (Exception ex)
            {
                // A parse failure is prefixed so it can be told apart from transport errors.
                return new ResultadoManifestacao(false, null, null,
                    "Erro ao interpretar resposta: " + ex.Message);
            }
        }
    }
}
