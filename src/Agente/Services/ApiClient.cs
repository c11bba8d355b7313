/*
 * Wraps a single JSON-over-HTTP client for the Agente's calls to the server: login, license
 * status, CNPJ registration and query scheduling, machine registration, tracking of remote
 * processing runs, and batch upload of note summaries. Each public method calls one endpoint and
 * turns the outcome into a result record. Exceptions are caught, so callers receive a failure
 * value (false, null or an empty list) rather than an exception. The client id from LoginAsync
 * keys almost every later call. The server-side ids from RegistrarMaquinaAsync and
 * IniciarProcessamentoAsync feed the heartbeat, finish and deauthorize calls.
 */
using System.Net.Http.Json;
using System.Threading;

namespace rentaTra.Agente.Services;

/// <summary>Comunicação HTTP com a rentaTra.Api para o Agente.</summary>
public class ApiClient
{
    /// <summary>
    /// Created once per instance and reused by every method. BaseAddress lets each call pass only a
    /// relative path such as "/api/auth/login".
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// baseUrl must be an absolute URI: new Uri throws on a relative or malformed string, and the
    /// constructor does not catch it. A request that runs past the 30-second timeout throws, and
    /// the calling method's catch turns that into a failure result.
    /// </summary>
    public ApiClient(string baseUrl)
    {
        var handler = new HttpClientHandler();

        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    // Lê o corpo da resposta e converte para um JsonElement. Respostas vazias
    // (ex.: servidor desligado, página placeholder) viram um resultado claro em
    // vez da exceção "Type contents is not parseable as JSON".
    private static async Task<System.Text.Json.JsonElement> LerRespostaAsync(HttpResponseMessage response)
    {
        var conteudo = await response.Content.ReadAsStringAsync();
        // A body containing only spaces or newlines counts as empty too.
        if (string.IsNullOrWhiteSpace(conteudo))
            throw new InvalidOperationException($"O servidor respondeu vazio (status {(int)response.StatusCode}).");

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(conteudo);
            // Clone is needed because the using disposes the JsonDocument when the method returns,
            // and an element of a disposed document can no longer be read.
            return doc.RootElement.Clone();
        }
        catch (System.Text.Json.JsonException)
        {
            // Only the status code is kept. The unparseable body is dropped from the message.
            throw new InvalidOperationException($"Resposta inesperada do servidor (status {(int)response.StatusCode}).");
        }
    }

    public record LoginResultado(
        bool Sucesso,
        string Mensagem,
        int? ClienteId,
        string? Nome);

    public async Task<LoginResultado> LoginAsync(string email, string senha)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("/api/auth/login", new { email, senha });
            var body = await LerRespostaAsync(response);

            // The message falls back to "" when the property is missing or is JSON null. If the
            // root is not an object, TryGetProperty throws, and the outer catch handles it.
            var mensagem = body.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";

            if (!response.IsSuccessStatusCode)
                return new LoginResultado(false, mensagem, null, null);

            // GetProperty throws if "clienteId" is absent from a 2xx body. The catch then reports
            // it as a connection failure, even though the server answered.
            return new LoginResultado(true,
                mensagem,
                body.GetProperty("clienteId").GetInt32(),
                body.TryGetProperty("nome", out var n) ? n.GetString() : null);
        }
        catch (Exception ex)
        {
            // Every exception lands here, including the empty or unparseable body errors from
            // LerRespostaAsync, and each gets the same prefix.
            return new LoginResultado(false, "Não foi possível conectar à rentaTra.Api: " + ex.Message, null, null);
        }
    }

    public record StatusLicenca(
        bool LicencaAtiva,
        string Status,
        string Plano,
        int LimiteCnpjs,
        int CnpjsAtivos,
        int LimiteMaquinas,
        int MaquinasAtivas,
        bool PodeBaixarNFe,
        bool PodeBaixarNFSe,
        bool PodeEnviarGoogleDrive,
        DateTime? Validade,
        string Mensagem);

    public async Task<StatusLicenca?> VerificarLicencaAsync(int clienteId)
    {
        try
        {
            // GetFromJsonAsync throws on a non-2xx status. Together with the bare catch, null
            // means any failure: network, HTTP error or a shape mismatch. A literal JSON null body
            // also yields null.
            return await _http.GetFromJsonAsync<StatusLicenca>($"/api/licenca/verificar?clienteId={clienteId}");
        }
        catch
        {
            return null;
        }
    }

    public record CnpjInfo(
        string Cnpj,
        string? RazaoSocial,
        long? UltimoNsuNFe,
        long? UltimoNsuNFSe,
        long? UltimoNsuCTe,
        DateTime? ProximaConsultaPermitidaNFe,
        DateTime? ProximaConsultaPermitidaNFSe,
        DateTime? ProximaConsultaPermitidaCTe,
        bool MonitorarNFe,
        bool MonitorarNFSe,
        bool MonitorarCTe,
        bool ManifestarCienciaAutomatica)
    {
        /// <summary>
        /// Example: a null time means no wait, so the result is true. DateTime comparison ignores
        /// Kind, so this check assumes the server sends times in UTC.
        /// </summary>
        public bool PodeConsultarNFeAgora => ProximaConsultaPermitidaNFe is null || DateTime.UtcNow >= ProximaConsultaPermitidaNFe;
        public bool PodeConsultarNFSeAgora => ProximaConsultaPermitidaNFSe is null || DateTime.UtcNow >= ProximaConsultaPermitidaNFSe;
        public bool PodeConsultarCTeAgora => ProximaConsultaPermitidaCTe is null || DateTime.UtcNow >= ProximaConsultaPermitidaCTe;
    }

    public async Task<List<CnpjInfo>> ListarCnpjsAsync(int clienteId)
    {
        try
        {
            // The ?? covers a JSON null body and the catch covers every error. An empty list
            // therefore cannot be told apart from a failed call.
            return await _http.GetFromJsonAsync<List<CnpjInfo>>($"/api/licenca/cnpjs?clienteId={clienteId}") ?? new();
        }
        catch
        {
            return new();
        }
    }

    public record OperacaoResultado(bool Sucesso, string Mensagem);

    public async Task<OperacaoResultado> AdicionarCnpjAsync(int clienteId, string cnpj, string razaoSocial, bool monitorarNFe, bool monitorarNFSe, bool manifestarAutomatica, bool monitorarCTe = false)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("/api/licenca/cnpj", new { clienteId, cnpj, razaoSocial, monitorarNFe, monitorarNFSe, monitorarCTe, manifestarAutomatica });
            // The body is parsed whatever the status. An empty body throws here and is reported
            // with the "Erro de conexão" prefix even when the server did respond.
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            var mensagem = body.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";
            // Success depends only on the HTTP status. The message is just whatever text the
            // server sent.
            return new OperacaoResultado(response.IsSuccessStatusCode, mensagem);
        }
        catch (Exception ex)
        {
            return new OperacaoResultado(false, "Erro de conexão: " + ex.Message);
        }
    }

    public async Task<OperacaoResultado> AtualizarCnpjAsync(int clienteId, string cnpj, string razaoSocial, bool monitorarNFe, bool monitorarNFSe, bool manifestarAutomatica, bool monitorarCTe = false)
    {
        try
        {
            // The same request shape and result handling as AdicionarCnpjAsync, but sent to the
            // update endpoint.
            var response = await _http.PostAsJsonAsync("/api/licenca/cnpj/atualizar", new { clienteId, cnpj, razaoSocial, monitorarNFe, monitorarNFSe, monitorarCTe, manifestarAutomatica });
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            var mensagem = body.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";
            return new OperacaoResultado(response.IsSuccessStatusCode, mensagem);
        }
        catch (Exception ex)
        {
            return new OperacaoResultado(false, "Erro de conexão: " + ex.Message);
        }
    }

    public async Task<OperacaoResultado> RemoverCnpjAsync(int clienteId, string cnpj)
    {
        try
        {
            // Sends only the client and CNPJ. The body is read the same way as in the add and
            // update calls.
            var response = await _http.PostAsJsonAsync("/api/licenca/cnpj/remover", new { clienteId, cnpj });
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            var mensagem = body.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";
            return new OperacaoResultado(response.IsSuccessStatusCode, mensagem);
        }
        catch (Exception ex)
        {
            return new OperacaoResultado(false, "Erro de conexão: " + ex.Message);
        }
    }

    // --- Máquinas e processamentos remotos (Agente↔Api) ---

    public record RegistrarMaquinaResultado(bool Sucesso, string Mensagem, int? MaquinaId);

    public async Task<RegistrarMaquinaResultado> RegistrarMaquinaAsync(int clienteId, string maquinaId, string nomeComputador, string versaoAgente)
    {
        try
        {
            // The string maquinaId is the Agente's own machine identifier. The server answers with
            // its own integer id, which later calls use.
            var response = await _http.PostAsJsonAsync("/api/licenca/maquina", new { clienteId, maquinaId, nomeComputador, versaoAgente });
            var body = await LerRespostaAsync(response);
            var mensagem = body.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";
            if (!response.IsSuccessStatusCode)
                return new RegistrarMaquinaResultado(false, mensagem, null);
            // On success the id can still be null when the server leaves out "maquinaId", so
            // callers must check it before use.
            return new RegistrarMaquinaResultado(true, mensagem,
                body.TryGetProperty("maquinaId", out var id) ? id.GetInt32() : null);
        }
        catch (Exception ex)
        {
            return new RegistrarMaquinaResultado(false, "Erro de conexão: " + ex.Message, null);
        }
    }

    public async Task<OperacaoResultado> DesautorizarMaquinaAsync(int clienteId, int maquinaId)
    {
        try
        {
            // Takes the integer id returned by RegistrarMaquinaAsync, not the Agente's string
            // identifier.
            var response = await _http.PostAsJsonAsync("/api/licenca/maquina/desautorizar", new { clienteId, maquinaId });
            var body = await LerRespostaAsync(response);
            var mensagem = body.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";
            return new OperacaoResultado(response.IsSuccessStatusCode, mensagem);
        }
        catch (Exception ex)
        {
            return new OperacaoResultado(false, "Erro de conexão: " + ex.Message);
        }
    }

    public record IniciarProcessamentoResultado(bool Sucesso, int? ProcessamentoId, string Mensagem);

    public async Task<IniciarProcessamentoResultado> IniciarProcessamentoAsync(int clienteId, string cnpj, int maquinaId, string tipo)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("/api/processamento/iniciar", new { clienteId, cnpj, maquinaId, tipo });
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            var mensagem = body.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "" : "";

            if (!response.IsSuccessStatusCode)
                return new IniciarProcessamentoResultado(false, null, mensagem);

            // A 2xx body without "processamentoId" throws here and becomes a failure result with a
            // connection-error message.
            return new IniciarProcessamentoResultado(true, body.GetProperty("processamentoId").GetInt32(), mensagem);
        }
        catch (Exception ex)
        {
            return new IniciarProcessamentoResultado(false, null, "Erro de conexão: " + ex.Message);
        }
    }

    public async Task SinalVidaAsync(int processamentoId, int maquinaId)
    {
        try
        {
            // The response status is not checked, so a rejected heartbeat goes unnoticed just like
            // a network error.
            await _http.PostAsJsonAsync("/api/processamento/sinal-vida", new { processamentoId, maquinaId });
        }
        catch
        {
            // best-effort; falha de sinal de vida não interrompe o Agente
        }
    }

    public async Task FinalizarProcessamentoAsync(int processamentoId, int maquinaId, bool sucesso, string? erro = null, int quantidadeBaixada = 0, int quantidadeErro = 0)
    {
        try
        {
            // As with the heartbeat, both HTTP errors and exceptions are ignored, so the caller
            // cannot tell whether the run was recorded.
            await _http.PostAsJsonAsync("/api/processamento/finalizar", new { processamentoId, maquinaId, sucesso, erro, quantidadeBaixada, quantidadeErro });
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Returns the server's next allowed query time. It returns null on a non-2xx status, a missing
    /// property, a date that GetDateTime cannot parse, or any exception.
    /// </summary>
    public async Task<DateTime?> RegistrarConsultaAsync(int clienteId, string cnpj, string tipo, long? novoNsu, int intervaloDesejadoMinutos)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("/api/licenca/cnpj/consulta", new { clienteId, cnpj, tipo, novoNsu, intervaloDesejadoMinutos });
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            return body.TryGetProperty("proximaConsultaPermitida", out var p) ? p.GetDateTime() : null;
        }
        catch
        {
            return null;
        }
    }

    // --- Envio de resumo das notas encontradas para a Api (acesso global) ---

    public record ResumoNotaEnvio(
        string Tipo,
        string ChaveAcesso,
        long Nsu,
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
        decimal? ValorIs = null
    );

    /// <summary>Envia resumos em lote para a Api. Retorna (sucesso, mensagem de erro, qtd aceita).</summary>
    public async Task<EnvioResumoResultado> EnviarResumoNotasAsync(int clienteId, string cnpj, List<ResumoNotaEnvio> notas)
    {
        // An empty batch returns success with 0 accepted and sends no request.
        if (notas.Count == 0)
            return new EnvioResumoResultado(true, null, 0);

        try
        {
            var response = await _http.PostAsJsonAsync("/api/notas/lote", new { clienteId, cnpjManifestador = cnpj, notas });
            if (!response.IsSuccessStatusCode)
            {
                var erro = await response.Content.ReadAsStringAsync();
                // Example: a 1,000-character error body is cut to its first 300 characters. A
                // 40-character body is kept whole, because Math.Min keeps the range inside the
                // string.
                return new EnvioResumoResultado(false, $"HTTP {(int)response.StatusCode}: {erro[..Math.Min(300, erro.Length)]}", 0);
            }
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            // If the server omits "adicionadas", every sent note is counted as accepted. For
            // example, sending 5 notes reports 5.
            var adicionadas = body.TryGetProperty("adicionadas", out var a) ? a.GetInt32() : notas.Count;
            return new EnvioResumoResultado(true, null, adicionadas);
        }
        catch (Exception ex)
        {
            // Exceptions carry only their message, with no prefix, unlike the other methods.
            return new EnvioResumoResultado(false, ex.Message, 0);
        }
    }

    /// <summary>
    /// Adicionadas is 0 on every failure path and on an empty batch.
    /// </summary>
    public record EnvioResumoResultado(bool Sucesso, string? Erro, int Adicionadas);
}
