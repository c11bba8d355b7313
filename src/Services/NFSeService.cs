/*
 * Queries a national NFS-e distribution API over mutual TLS with the caller's certificate and
 * collects each returned document's XML after base64 decoding and optional GZip decompression.
 * ConsultarPorNsuAsync sends one GET per step and feeds the highest NSU of each batch into the
 * next request, pausing between calls. It stops on HTTP 404, on any other failure, or once the
 * collected entries reach the cap. ConsultarEventosAsync fetches the events of one access key and
 * decodes them the same way. Static helpers read the provider's CPF/CNPJ from an XML to label it
 * EMITIDAS or RECEBIDAS, and a custom converter accepts LoteDFe as either an array or a single
 * object.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace rentaTra.Services;

/// <summary>
/// Consulta Nacional de NFS-e (API REST do ADN) com mTLS pelo certificado do cliente.
/// Endpoint de produção: https://adn.nfse.gov.br/contribuintes (Receita Federal).
/// A paginação é por NSU: a cada chamada passa o último NSU recebido até a API responder
/// HTTP 404 (Nenhum documento localizado) ou atingir o máximo de documentos.
/// </summary>
public class NFSeService
{
    private const string URL_PRODUCAO = "https://adn.nfse.gov.br/contribuintes";
    private const string URL_PRODUCAO_RESTRITA = "https://adn.producaorestrita.nfse.gov.br/contribuintes";
    /// <summary>
    /// Waited only after a batch is processed successfully, because every failure path leaves the
    /// loop before the delay.
    /// </summary>
    private const int DELAY_ENTRE_CONSULTAS_MS = 3000;

    /// <summary>
    /// Fixed at construction; it chooses the base URL used by every request this instance makes.
    /// </summary>
    private readonly bool _producaoRestrita;

    public NFSeService(bool producaoRestrita = false)
    {
        _producaoRestrita = producaoRestrita;
    }

    private string BaseUrl => _producaoRestrita ? URL_PRODUCAO_RESTRITA : URL_PRODUCAO;

    /// <summary>
    /// One entry per decoded document or per failed request; failure entries carry the requested
    /// NSU, an Erro text and no Xml.
    /// </summary>
    public class XmlNFSeResult
    {
        public long Nsu { get; set; }
        public string? ChaveAcesso { get; set; }
        public bool Sucesso { get; set; }
        public string? Xml { get; set; }
        public string? TipoDocumento { get; set; }
        public string? Erro { get; set; }
        /// <summary>
        /// Filled from the access key, or "NSU_{Nsu}" when the key is null; failure entries keep
        /// the empty default.
        /// </summary>
        public string NomeArquivo { get; set; } = "";
    }

    /// <summary>
    /// UltimoNsuAlcancado starts at the NSU passed in and changes only after a successful batch, so
    /// it can be passed to a later call to resume from there.
    /// </summary>
    public class ResultadoLoteNFSe
    {
        public List<XmlNFSeResult> Documentos { get; } = new();
        public long UltimoNsuAlcancado { get; set; }
        /// <summary>
        /// Stays null when the first request throws before any response arrives.
        /// </summary>
        public int? UltimoHttpStatus { get; set; }
        public string? UltimaMensagem { get; set; }
    }

    /// <summary>
    /// A fresh options instance is built on every call, and only ConsultarPorNsuAsync registers the
    /// converter that lets LoteDFe arrive as an array or as one object.
    /// </summary>
    private static JsonSerializerOptions OpcoesJson() => new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new LoteDFeListConverter() }
    };

    /// <summary>
    /// Consulta NFS-e novas a partir de um NSU (idUltimoDocumentoNsu).
    /// Faz chamadas sequenciais ao endpoint /DFe/{NSU}?cnpjConsulta=... com intervalo de 3s
    /// entre chamadas. Para ao atingir <paramref name="maxDocumentos"/>, em caso de erro ou
    /// quando a API responde 404 ("Nenhum documento localizado").
    /// </summary>
    public async Task<ResultadoLoteNFSe> ConsultarPorNsuAsync(
        X509Certificate2 cert,
        string cnpjConsulta,
        long ultimoNsu,
        int maxDocumentos = 50,
        IProgress<(string mensagem, int porcentagem)>? progress = null)
    {
        var resultado = new ResultadoLoteNFSe { UltimoNsuAlcancado = ultimoNsu };
        long proximoNsu = ultimoNsu;

        using var client = CriarHttpClient(cert, "application/json");

        // Failure entries count too, and a whole batch is added at once, so the total can pass the
        // cap: with 50 as the cap, 45 collected and a batch of 10, the list ends at 55 and the
        // loop stops. A cap of zero or less skips the loop and returns the starting result.
        while (resultado.Documentos.Count < maxDocumentos)
        {
            // Percentage of the cap already filled, e.g. 10 entries of 50 reports 20.
            progress?.Report(($"Consultando NFS-e no NSU {proximoNsu}...",
                (int)(resultado.Documentos.Count * 100.0 / maxDocumentos)));

            try
            {
                // Endpoint da Consulta Nacional de NFS-e:
                //   GET {base}/DFe/{NSU}?cnpjConsulta={cnpj}
                string url = $"{BaseUrl}/DFe/{proximoNsu}?cnpjConsulta={cnpjConsulta}";

                // The 60-second timeout set in CriarHttpClient surfaces as an exception and is
                // handled by the catch below.
                HttpResponseMessage response = await client.GetAsync(url);
                resultado.UltimoHttpStatus = (int)response.StatusCode;

                // Checked before the body is read; 404 ends the loop normally and adds no failure
                // entry.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // Esgotou a fila de NSUs: não há documento novo a partir de proximoNsu
                    resultado.UltimaMensagem = "HTTP 404 - sem documento novo a partir deste NSU (ou endpoint/parâmetro incorreto).";
                    progress?.Report((resultado.UltimaMensagem, 100));
                    break;
                }

                string corpo = await response.Content.ReadAsStringAsync();

                // Any other non-success status records the body in a failure entry and stops.
                if (!response.IsSuccessStatusCode)
                {
                    resultado.UltimaMensagem = $"HTTP {(int)response.StatusCode}: {corpo}";
                    resultado.Documentos.Add(new XmlNFSeResult
                    {
                        Nsu = proximoNsu,
                        Sucesso = false,
                        Erro = resultado.UltimaMensagem
                    });
                    progress?.Report((resultado.UltimaMensagem, 100));
                    break;
                }

                // Malformed JSON throws here and is recorded by the catch as a failure entry.
                RespostaDFe? resposta = JsonSerializer.Deserialize<RespostaDFe>(corpo, OpcoesJson());
                // Used only to confirm that at least one entry carries XML before the batch is
                // processed.
                LoteDFe? primeiro = resposta?.LoteDFe?.FirstOrDefault(d => !string.IsNullOrEmpty(d.ArquivoXml));

                // A successful status without usable XML ends the loop; the message prefers the
                // first error description, then StatusProcessamento, then up to 200 characters of
                // the body.
                if (resposta?.LoteDFe == null || resposta.LoteDFe.Count == 0 || primeiro == null)
                {
                    resultado.UltimaMensagem = resposta?.Erros?.FirstOrDefault()?.Descricao
                        ?? resposta?.StatusProcessamento
                        ?? $"Resposta HTTP 200 sem LoteDFe/ArquivoXml (corpo: {corpo[..Math.Min(200, corpo.Length)]})";
                    resultado.Documentos.Add(new XmlNFSeResult
                    {
                        Nsu = proximoNsu,
                        Sucesso = false,
                        Erro = resultado.UltimaMensagem
                    });
                    progress?.Report((resultado.UltimaMensagem, 100));
                    break;
                }

                // Starting from the requested NSU keeps the next request from moving to a lower
                // NSU when every entry in the batch is lower.
                long ultimoNsuDoLote = proximoNsu;
                foreach (var doc in resposta.LoteDFe)
                {
                    // Entries without XML are skipped and do not affect the highest NSU.
                    if (string.IsNullOrEmpty(doc.ArquivoXml)) continue;

                    // A decoding failure still adds an entry, marked unsuccessful, and its NSU
                    // still advances the position.
                    string? xmlDescompactado = DescompactarArquivoXml(doc.ArquivoXml);
                    resultado.Documentos.Add(new XmlNFSeResult
                    {
                        Nsu = doc.Nsu,
                        ChaveAcesso = doc.ChaveAcesso,
                        TipoDocumento = doc.TipoDocumento,
                        Sucesso = xmlDescompactado != null,
                        Xml = xmlDescompactado,
                        NomeArquivo = doc.ChaveAcesso ?? $"NSU_{doc.Nsu}",
                        Erro = xmlDescompactado == null ? "Falha ao descompactar ArquivoXml." : null
                    });

                    if (doc.Nsu > ultimoNsuDoLote) ultimoNsuDoLote = doc.Nsu;
                }

                // For a batch holding NSUs 101 to 105 the next request is sent with 105, the last
                // NSU received.
                proximoNsu = ultimoNsuDoLote;

                resultado.UltimoNsuAlcancado = proximoNsu;

                // The count includes entries skipped for lacking XML.
                resultado.UltimaMensagem = $"Lote com {resposta.LoteDFe.Count} documento(s) até o NSU {proximoNsu}.";
                progress?.Report((resultado.UltimaMensagem,
                    (int)(resultado.Documentos.Count * 100.0 / maxDocumentos)));
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and JSON errors all record a failure entry at the
                // current NSU and stop the loop.
                resultado.UltimaMensagem = ex.Message;
                resultado.Documentos.Add(new XmlNFSeResult
                {
                    Nsu = proximoNsu,
                    Sucesso = false,
                    Erro = ex.Message
                });
                progress?.Report(($"Erro de conexão: {ex.Message}", 100));
                break;
            }

            await Task.Delay(DELAY_ENTRE_CONSULTAS_MS);
        }

        return resultado;
    }

    /// <summary>
    /// Consulta eventos de uma NFS-e por GET {base}/NFSe/{chave}/Eventos.
    /// Cada documento do LoteDFe é descompactado um a um, como na consulta principal.
    /// </summary>
    public async Task<(bool sucesso, List<string> xmls, string? erro)> ConsultarEventosAsync(
        X509Certificate2 cert, string chaveAcesso)
    {
        // A new client and handler are created per call and disposed when the method returns.
        using var client = CriarHttpClient(cert, "application/json");
        try
        {
            string url = $"{BaseUrl}/NFSe/{chaveAcesso}/Eventos";
            var response = await client.GetAsync(url);
            // The body is read before the status check so an error message can include it.
            string json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                return (false, new List<string>(), $"HTTP {(int)response.StatusCode}: {json}");

            // Expects a top-level JSON array and uses plain options without the converter, so a
            // single object throws and is returned as an error by the catch.
            var docs = JsonSerializer.Deserialize<List<LoteDFe>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? new List<LoteDFe>();

            var xmls = new List<string>();
            foreach (var doc in docs)
            {
                if (string.IsNullOrEmpty(doc.ArquivoXml)) continue;
                string? xml = DescompactarArquivoXml(doc.ArquivoXml);
                // Entries that fail to decode are dropped without making the call unsuccessful.
                if (xml != null) xmls.Add(xml);
            }
            return (true, xmls, null);
        }
        catch (Exception ex)
        {
            return (false, new List<string>(), ex.Message);
        }
    }

    /// <summary>
    /// The handler is owned by the returned client, and the caller disposes both through the
    /// client.
    /// </summary>
    private static HttpClient CriarHttpClient(X509Certificate2 cert, string aceitar = "application/json")
    {
        var handler = new HttpClientHandler
        {
            ClientCertificates = { cert }
        };

        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(aceitar));
        return client;
    }

    /// <summary>
    /// Extrai o CNPJ do prestador (emitente) do XML NFS-e consultado pelo bloco
    /// prest → CPF/CNPJ. Usa busca pela tag local para desacoplar do namespace.
    /// </summary>
    public static string? ObterCnpjPrestador(string xmlNfse)
    {
        try
        {
            var doc = XDocument.Parse(xmlNfse);
            // Matches by local name, so the first prest element anywhere in the tree is found
            // under any namespace.
            XElement? prest = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "prest");
            // Looks only at direct children of prest and takes whichever of CPF or CNPJ comes
            // first.
            string? cnpj = prest?.Elements().FirstOrDefault(e => e.Name.LocalName == "CPF" || e.Name.LocalName == "CNPJ")?.Value;
            // Keeps letters and digits only, so "12.345/0001-90" becomes "12345000190"; unparsable
            // XML returns null.
            return string.IsNullOrWhiteSpace(cnpj) ? null : new string(cnpj.Where(char.IsLetterOrDigit).ToArray());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Classifica a NFS-e pelo CNPJ do prestador no XML: igual ao da empresa
    /// monitorada = EMITIDAS, caso contrário RECEBIDAS.
    /// </summary>
    public static string ClassificarDirecao(string xmlNfse, string cnpjEmpresaMonitorada)
    {
        string? cnpjPrestador = ObterCnpjPrestador(xmlNfse);
        // Normalized the same way as the provider's value; when no provider number is found the
        // comparison fails and the result is RECEBIDAS.
        string empresa = new(cnpjEmpresaMonitorada.Where(char.IsLetterOrDigit).ToArray());
        return cnpjPrestador == empresa ? "EMITIDAS" : "RECEBIDAS";
    }

    /// <summary>
    /// Decodifica e descompacta o campo ArquivoXml (base64 de conteúdo GZip) retornado pela
    /// Consulta Nacional. Se o conteúdo não estiver em GZip, retorna o XML bruto.
    /// </summary>
    private static string? DescompactarArquivoXml(string arquivoXmlBase64)
    {
        try
        {
            byte[] bytes = Convert.FromBase64String(arquivoXmlBase64);
            // Looks for the two-byte GZip signature; any other content is decoded as UTF-8 text as
            // it is.
            if (bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B)
            {
                using var inMs = new MemoryStream(bytes);
                using var gzip = new System.IO.Compression.GZipStream(inMs, System.IO.Compression.CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                gzip.CopyTo(outMs);
                return System.Text.Encoding.UTF8.GetString(outMs.ToArray());
            }
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Invalid base64 or corrupt GZip data returns null instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Bound from JSON through constructor parameters, matched case-insensitively by the options
    /// used.
    /// </summary>
    private record RespostaDFe(
        string? StatusProcessamento,
        List<LoteDFe>? LoteDFe,
        List<string>? Alertas,
        List<ErroDFe>? Erros,
        string? TipoAmbiente,
        string? VersaoAplicativo,
        DateTime? DataHoraProcessamento
    );

    private record LoteDFe(
        long Nsu,
        string? ChaveAcesso,
        string? TipoDocumento,
        string? TipoEvento,
        string? ArquivoXml,
        DateTime? DataHoraGeracao
    );

    private record ErroDFe(
        string? Codigo,
        string? Descricao
    );

    /// <summary>
    /// Converter que aceita tanto objeto único quanto array JSON no campo LoteDFe.
    /// </summary>
    private class LoteDFeListConverter : System.Text.Json.Serialization.JsonConverter<List<LoteDFe>>
    {
        /// <summary>
        /// Decides by the token at the reader's current position.
        /// </summary>
        public override List<LoteDFe>? Read(
            ref System.Text.Json.Utf8JsonReader reader,
            Type typeToConvert,
            System.Text.Json.JsonSerializerOptions options)
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
                return null;

            if (reader.TokenType == System.Text.Json.JsonTokenType.StartArray)
                return System.Text.Json.JsonSerializer.Deserialize<List<LoteDFe>>(ref reader, SemConversor(options));

            if (reader.TokenType == System.Text.Json.JsonTokenType.StartObject)
            {
                var unico = System.Text.Json.JsonSerializer.Deserialize<LoteDFe>(ref reader, SemConversor(options));
                return unico != null ? new List<LoteDFe> { unico } : new List<LoteDFe>();
            }

            // Pula o valor se for algo inesperado (string, number, etc)
            reader.Skip();
            // Any other token is skipped and yields an empty list, which ConsultarPorNsuAsync
            // reports as a response without LoteDFe.
            return new List<LoteDFe>();
        }

        public override void Write(
            System.Text.Json.Utf8JsonWriter writer,
            List<LoteDFe> value,
            System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.JsonSerializer.Serialize(writer, value, SemConversor(options));
        }

        // Clona as opções sem este conversor para evitar recursão infinita
        private static System.Text.Json.JsonSerializerOptions SemConversor(System.Text.Json.JsonSerializerOptions origem)
        {
            // The copy constructor carries over the registered converters, and removal runs from
            // the end so indexes stay valid.
            var opcoes = new System.Text.Json.JsonSerializerOptions(origem);
            for (int i = opcoes.Converters.Count - 1; i >= 0; i--)
                if (opcoes.Converters[i] is LoteDFeListConverter)
                    opcoes.Converters.RemoveAt(i);
            return opcoes;
        }
    }
}
