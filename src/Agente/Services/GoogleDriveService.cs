using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace rentaTra.Agente.Services;

/// <summary>Envia os XMLs salvos para o Google Drive, em pastas que espelham as locais.</summary>
public class GoogleDriveService
{
    // Registro OAuth do agente (aplicativo instalado) no Google.
    private const string ClientId = "rentatra-agente.apps.googleusercontent.com";
    private const string ClientSecret = "rentatra-agente-segredo";
    private const string Usuario = "agente";
    /// <summary>
    /// The drive.file scope reaches only files and folders this app created, so folder lookups
    /// never find folders made by other means.
    /// </summary>
    private const string Escopo = "https://www.googleapis.com/auth/drive.file";
    private const string UrlArquivos = "https://www.googleapis.com/drive/v3/files";
    private const string UrlUpload = "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart";
    private const string TipoPastaDrive = "application/vnd.google-apps.folder";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    // The token lives here, so a restart stays connected until Desconectar.
    private readonly string _pastaToken = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rentaTra", "GoogleDrive");

    // Folder ids by path ("rentaTra/cnpj/..."). Companies upload in parallel: the lock keeps one
    // lookup at a time, so a shared folder is created once.
    private readonly Dictionary<string, string> _pastas = new();
    private readonly SemaphoreSlim _travaPastas = new(1, 1);
    private UserCredential? _credencial;

    private static ClientSecrets Segredos => new() { ClientId = ClientId, ClientSecret = ClientSecret };

    /// <summary>
    /// Connected only means the token file exists; whether the token still works is not checked.
    /// </summary>
    public bool EstaConectado() =>
        File.Exists(Path.Combine(_pastaToken, FileDataStore.GenerateStoredKey(Usuario, typeof(TokenResponse))));

    /// <summary>Abre o login do Google no navegador e guarda o token.</summary>
    public async Task ConectarAsync()
    {
        // A sign-in left open in the browser gives up after 5 minutes, so the button comes back.
        using var limite = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // true makes FileDataStore treat _pastaToken as a full path.
        _credencial = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            Segredos, new[] { Escopo }, Usuario, limite.Token, new FileDataStore(_pastaToken, true), new ReceptorCodigo());
    }

    public void Desconectar()
    {
        // Clearing the folder-id cache keeps ids from the old account out of later uploads.
        new FileDataStore(_pastaToken, true).ClearAsync().Wait();
        _credencial = null;
        _pastas.Clear();
    }

    public async Task UploadXmlOrganizadoAsync(string caminhoLocal, string nomeArquivo, string cnpj, string tipo,
        string tipoPasta, string? subpasta = null, DateTime? dataReferencia = null)
    {
        var token = await ObterTokenAsync();

        // The folder path is rentaTra/{cnpj}/{tipo}/{tipoPasta}, then the optional subpasta, then
        // the optional yyyy-MM.
        var partes = new List<string> { "rentaTra", cnpj, tipo, tipoPasta };
        if (!string.IsNullOrWhiteSpace(subpasta)) partes.Add(subpasta!);
        if (dataReferencia.HasValue) partes.Add(dataReferencia.Value.ToString("yyyy-MM"));
        var pastaId = await ObterPastaAsync(token, partes);

        // Same name as the local file: the extension is added when the name lacks it.
        var extensao = Path.GetExtension(caminhoLocal);
        // "nota" + ".xml" gives "nota.xml", while "nota.XML" is kept as is. With no local
        // extension, EndsWith("") is true and the name is used unchanged.
        var nome = nomeArquivo.EndsWith(extensao, StringComparison.OrdinalIgnoreCase) ? nomeArquivo : nomeArquivo + extensao;

        var metadados = JsonSerializer.Serialize(new { name = nome, parents = new[] { pastaId } });
        var arquivo = new ByteArrayContent(File.ReadAllBytes(caminhoLocal));
        arquivo.Headers.ContentType = new MediaTypeHeaderValue(
            extensao.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/xml");
        // In multipart/related the JSON metadata part comes first and the file content second.
        var conteudo = new MultipartContent("related")
        {
            new StringContent(metadados, Encoding.UTF8, "application/json"),
            arquivo
        };
        // Drive allows duplicate names, so uploading the same file again adds another file beside
        // the first.
        await EnviarAsync(HttpMethod.Post, UrlUpload, token, conteudo);
    }

    // Stored token (refreshed when stale). Without a sign-in there is nothing to send with.
    private async Task<string> ObterTokenAsync()
    {
        // After a restart the credential is rebuilt from the stored token. The flow shares the
        // same store, so a refreshed token is written back.
        if (_credencial == null)
        {
            var store = new FileDataStore(_pastaToken, true);
            var token = await store.GetAsync<TokenResponse>(Usuario)
                ?? throw new InvalidOperationException("Google Drive não conectado.");
            var fluxo = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = Segredos,
                Scopes = new[] { Escopo },
                DataStore = store
            });
            _credencial = new UserCredential(fluxo, Usuario, token);
        }
        // A token that has expired is refreshed here before it is returned.
        return await _credencial.GetAccessTokenForRequestAsync();
    }

    private async Task<string> ObterPastaAsync(string token, List<string> partes)
    {
        await _travaPastas.WaitAsync();
        try
        {
            string pai = "root", caminho = "";
            foreach (var nome in partes)
            {
                caminho += "/" + nome;
                // The cache key is the full path, not the bare name, so equal names under
                // different parents stay distinct.
                if (!_pastas.TryGetValue(caminho, out var id))
                {
                    // Searching before creating, with the lock held, keeps one folder per path. If
                    // Drive holds several folders with the same name, the first one returned is
                    // used.
                    id = await BuscarPastaAsync(token, nome, pai) ?? await CriarPastaAsync(token, nome, pai);
                    _pastas[caminho] = id;
                }
                pai = id;
            }
            return pai;
        }
        finally { _travaPastas.Release(); }
    }

    private static async Task<string?> BuscarPastaAsync(string token, string nome, string pai)
    {
        // Escapar backslash-escapes backslashes and single quotes so a name cannot end the quoted
        // string in the query.
        var q = $"name = '{Escapar(nome)}' and '{Escapar(pai)}' in parents and mimeType = '{TipoPastaDrive}' and trashed = false";
        var url = UrlArquivos + "?q=" + Uri.EscapeDataString(q) + "&fields=" + Uri.EscapeDataString("files(id,name)");
        var resposta = await EnviarAsync(HttpMethod.Get, url, token, null);
        var arquivos = resposta.GetProperty("files");
        return arquivos.GetArrayLength() > 0 ? arquivos[0].GetProperty("id").GetString() : null;
    }

    private static async Task<string> CriarPastaAsync(string token, string nome, string pai)
    {
        var corpo = JsonSerializer.Serialize(new { name = nome, mimeType = TipoPastaDrive, parents = new[] { pai } });
        var resposta = await EnviarAsync(HttpMethod.Post, UrlArquivos, token,
            new StringContent(corpo, Encoding.UTF8, "application/json"));
        return resposta.GetProperty("id").GetString()!;
    }

    private static string Escapar(string valor) => valor.Replace("\\", "\\\\").Replace("'", "\\'");

    private static async Task<JsonElement> EnviarAsync(HttpMethod metodo, string url, string token, HttpContent? conteudo)
    {
        using var requisicao = new HttpRequestMessage(metodo, url) { Content = conteudo };
        requisicao.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resposta = await Http.SendAsync(requisicao);
        var texto = await resposta.Content.ReadAsStringAsync();
        if (!resposta.IsSuccessStatusCode)
            throw new InvalidOperationException($"O Google Drive recusou a requisição (status {(int)resposta.StatusCode}).");
        using var doc = JsonDocument.Parse(texto);
        // Clone lets the element outlive the JsonDocument disposed at the end of this method.
        return doc.RootElement.Clone();
    }

    // Receives the code on the loopback address. Mono on Linux cannot open an address with
    // Process.Start(url), so there the browser is opened through xdg-open.
    private sealed class ReceptorCodigo : LocalServerCodeReceiver
    {
        protected override bool OpenBrowser(string url)
        {
            try { return base.OpenBrowser(url); }
            catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The URL is quoted so its & characters stay inside one argument.
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
                return true;
            }
        }
    }
}
