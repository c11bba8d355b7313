// Substituto do login do Google (accounts.google.com, oauth2.googleapis.com) e do Drive v3 (www.googleapis.com).
// O login é aprovado na hora; os tokens ficam em pastaDados/google/tokens.json; os itens do Drive ficam em
// pastaDados/drive/ numa árvore que espelha as pastas, cada item com um "<nome>.meta.json" ao lado.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using MediaTypeHeaderValue = Microsoft.Net.Http.Headers.MediaTypeHeaderValue;

public static class GoogleStandIn
{
    const string TipoPasta = "application/vnd.google-apps.folder";
    static readonly object Trava = new();
    static readonly ConcurrentDictionary<string, (string ClientId, string RedirectUri, string? Desafio, DateTime Expira)> Codigos = new();

    public static void Mapear(WebApplication app, string pastaDados)
    {
        var pastaDrive = Path.Combine(pastaDados, "drive");
        var arquivoTokens = Path.Combine(pastaDados, "google", "tokens.json");
        Directory.CreateDirectory(pastaDrive);
        Directory.CreateDirectory(Path.GetDirectoryName(arquivoTokens)!);

        // Login aprovado na hora: volta ao endereço de loopback do programa com um código de uso único.
        app.MapGet("/o/oauth2/v2/auth", (HttpRequest req) =>
        {
            string? P(string n) => req.Query[n].FirstOrDefault();
            var redirect = P("redirect_uri");
            // Only absolute http loopback redirect URIs are accepted here, while Google also
            // accepts other redirect URIs registered for the client.
            if (string.IsNullOrEmpty(P("client_id")) || P("response_type") != "code"
                || !Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || uri.Scheme != "http" || !uri.IsLoopback)
                return Results.BadRequest("invalid_request");
            var codigo = Aleatorio();
            Codigos[codigo] = (P("client_id")!, redirect!, P("code_challenge_method") == "S256" ? P("code_challenge") : null,
                DateTime.UtcNow.AddMinutes(5));
            var destino = QueryHelpers.AddQueryString(redirect!, "code", codigo);
            if (P("state") is { } estado) destino = QueryHelpers.AddQueryString(destino, "state", estado);
            return Results.Redirect(destino);
        }).RequireHost("accounts.google.com");

        app.MapPost("/token", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            string F(string n) => f[n].FirstOrDefault() ?? "";
            var erro = (string e) => Results.Json(new { error = e }, statusCode: 400);
            // Any non-empty client_id and client_secret pass here, while Google checks both
            // against the registered client.
            if (F("client_id") == "" || F("client_secret") == "") return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            lock (Trava)
            {
                var tokens = Ler(arquivoTokens);
                string? refresh = null;
                if (F("grant_type") == "authorization_code")
                {
                    if (!Codigos.TryRemove(F("code"), out var c) || c.Expira < DateTime.UtcNow
                        || c.ClientId != F("client_id") || c.RedirectUri != F("redirect_uri"))
                        return erro("invalid_grant");
                    // Only an S256 challenge is kept and checked; with method plain or none no
                    // verifier is compared, while Google also verifies plain challenges.
                    if (c.Desafio != null && c.Desafio != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(F("code_verifier")))))
                        return erro("invalid_grant");
                    refresh = Aleatorio();
                    tokens[refresh] = new JsonObject { ["tipo"] = "refresh", ["client_id"] = F("client_id") };
                }
                else if (F("grant_type") == "refresh_token")
                {
                    if (tokens[F("refresh_token")] is not JsonObject r || (string?)r["tipo"] != "refresh" || (string?)r["client_id"] != F("client_id"))
                        return erro("invalid_grant");
                }
                else return erro("unsupported_grant_type");

                var acesso = "ya29." + Aleatorio();
                tokens[acesso] = new JsonObject { ["tipo"] = "access", ["expira"] = DateTime.UtcNow.AddHours(1) };
                File.WriteAllText(arquivoTokens, tokens.ToJsonString());
                // The scope is fixed to drive.file whatever the request asked for, while Google
                // returns the scopes actually granted.
                var resposta = new JsonObject { ["access_token"] = acesso, ["expires_in"] = 3599, ["token_type"] = "Bearer",
                    ["scope"] = "https://www.googleapis.com/auth/drive.file" };
                if (refresh != null) resposta["refresh_token"] = refresh;
                return Results.Json(resposta);
            }
        }).RequireHost("oauth2.googleapis.com");

        // Drive v3: toda chamada precisa de um token de acesso válido emitido acima.
        bool Autorizado(HttpRequest req)
        {
            var h = req.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ")) return false;
            lock (Trava)
                return Ler(arquivoTokens)[h[7..]] is JsonObject t && (string?)t["tipo"] == "access" && (DateTime)t["expira"]! > DateTime.UtcNow;
        }
        var naoAutorizado = Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401);
        IResult Invalido(string m) => Results.Json(new { error = new { code = 400, message = m } }, statusCode: 400);

        app.MapGet("/drive/v3/files", (HttpRequest req) =>
        {
            if (!Autorizado(req)) return naoAutorizado;
            // Only the terms that Consulta parses are understood; other Drive query operators such
            // as contains, or and not give 400 here.
            var filtro = Consulta(req.Query["q"].FirstOrDefault() ?? "");
            if (filtro == null) return Invalido("Invalid Value");
            lock (Trava)
            {
                var itens = Itens(pastaDrive).Where(i =>
                    filtro.All(t => t.Campo switch
                    {
                        "parents" => PastaDe(pastaDrive, t.Valor) is { } p && Path.GetDirectoryName(i.Caminho) == p,
                        "trashed" => t.Valor == "false",
                        _ => (string?)i.Meta[t.Campo] == t.Valor
                    })).OrderBy(i => (string?)i.Meta["createdTime"], StringComparer.Ordinal);
                // The whole list comes back in one response with every stored field, ignoring
                // fields, pageSize and pageToken, which Drive honours.
                return Results.Json(new { kind = "drive#fileList", files = itens.Select(i => i.Meta).ToArray() });
            }
        }).RequireHost("www.googleapis.com");

        app.MapPost("/drive/v3/files", async (HttpRequest req) =>
        {
            if (!Autorizado(req)) return naoAutorizado;
            var meta = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject;
            // Drive also creates metadata-only files of other types; here only folders can be made
            // without content.
            if (meta == null || (string?)meta["mimeType"] != TipoPasta) return Invalido("Only folders are created without content");
            return Criar(pastaDrive, meta, null);
        }).RequireHost("www.googleapis.com");

        app.MapPost("/upload/drive/v3/files", async (HttpRequest req) =>
        {
            if (!Autorizado(req)) return naoAutorizado;
            // Only multipart uploads are handled; Drive's media and resumable upload types get 400
            // here.
            if (req.Query["uploadType"] != "multipart" || !MediaTypeHeaderValue.TryParse(req.ContentType, out var tipo)
                || tipo.MediaType != "multipart/related")
                return Invalido("Expected uploadType=multipart with multipart/related");
            var leitor = new MultipartReader(HeaderUtilities.RemoveQuotes(tipo.Boundary).Value!, req.Body);
            var parte = await leitor.ReadNextSectionAsync();
            var meta = parte == null ? null : JsonNode.Parse(await new StreamReader(parte.Body).ReadToEndAsync()) as JsonObject;
            var dados = await leitor.ReadNextSectionAsync();
            if (meta == null || dados == null) return Invalido("Metadata and media parts are required");
            using var ms = new MemoryStream();
            await dados.Body.CopyToAsync(ms);
            meta["mimeType"] ??= dados.ContentType ?? "application/octet-stream";
            return Criar(pastaDrive, meta, ms.ToArray());
        }).RequireHost("www.googleapis.com");
    }

    // Pasta ou arquivo dentro do pai ("root" se nenhum). Um nome já usado ali ganha "~id" no disco,
    // pois o Drive guarda os dois.
    static IResult Criar(string pastaDrive, JsonObject meta, byte[]? dados)
    {
        var nome = (string?)meta["name"];
        var pai = (string?)meta["parents"]?[0] ?? "root";
        if (string.IsNullOrEmpty(nome) || nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || nome.StartsWith('.'))
            return Results.Json(new { error = new { code = 400, message = "Invalid name" } }, statusCode: 400);
        lock (Trava)
        {
            if (PastaDe(pastaDrive, pai) is not { } dirPai)
                return Results.Json(new { error = new { code = 404, message = "File not found: " + pai } }, statusCode: 404);
            var id = Aleatorio();
            var caminho = Path.Combine(dirPai, nome);
            if (File.Exists(caminho) || Directory.Exists(caminho)) caminho += "~" + id;
            var item = new JsonObject { ["kind"] = "drive#file", ["id"] = id, ["name"] = nome, ["mimeType"] = (string?)meta["mimeType"],
                ["parents"] = new JsonArray(pai), ["createdTime"] = DateTime.UtcNow.ToString("o") };
            if (dados == null) Directory.CreateDirectory(caminho);
            else { File.WriteAllBytes(caminho, dados); item["size"] = dados.Length.ToString(); }
            File.WriteAllText(caminho + ".meta.json", item.ToJsonString());
            return Results.Json(item);
        }
    }

    static IEnumerable<(string Caminho, JsonObject Meta)> Itens(string pastaDrive) =>
        Directory.EnumerateFiles(pastaDrive, "*.meta.json", SearchOption.AllDirectories)
            .Select(m => (m[..^".meta.json".Length], (JsonObject)JsonNode.Parse(File.ReadAllText(m))!));

    static string? PastaDe(string pastaDrive, string id) =>
        id == "root" ? pastaDrive : Itens(pastaDrive).Where(i => (string?)i.Meta["id"] == id && Directory.Exists(i.Caminho))
            .Select(i => i.Caminho).FirstOrDefault();

    // Termos do q unidos por "and": name/mimeType = '…', '…' in parents, trashed = true|false. Null se não entender.
    static List<(string Campo, string Valor)>? Consulta(string q)
    {
        const string texto = @"'((?:[^'\\]|\\.)*)'";
        var termo = new Regex($@"^\s*(?:(name|mimeType)\s*=\s*{texto}|{texto}\s+in\s+parents|trashed\s*=\s*(true|false))\s*(?:and\b|$)");
        var termos = new List<(string, string)>();
        while (q.Trim().Length > 0)
        {
            var m = termo.Match(q);
            if (!m.Success) return null;
            string Sem(string s) => Regex.Replace(s, @"\\(.)", "$1");
            termos.Add(m.Groups[1].Success ? (m.Groups[1].Value, Sem(m.Groups[2].Value))
                : m.Groups[3].Success ? ("parents", Sem(m.Groups[3].Value)) : ("trashed", m.Groups[4].Value));
            q = q[m.Length..];
        }
        return termos;
    }

    static JsonObject Ler(string arquivo) =>
        File.Exists(arquivo) ? (JsonObject)JsonNode.Parse(File.ReadAllText(arquivo))! : new JsonObject();

    static string Aleatorio() => Base64Url(RandomNumberGenerator.GetBytes(24));

    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
