// Substituto da API do Ambiente de Dados Nacional da NFS-e (adn.nfse.gov.br/contribuintes): DFe por NSU e eventos de uma NFS-e.
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static class Adn
{
    private const string Host = "adn.nfse.gov.br";
    private const int MaxDocsPorLote = 50;
    private static readonly JsonSerializerOptions Json = new();

    public record LoteDFe(long NSU, string? ChaveAcesso, string TipoDocumento, string? TipoEvento, string ArquivoXml, DateTime DataHoraGeracao);
    public record Erro(string? Codigo, string Descricao);

    /// <summary>
    /// This stub answers every request without asking for a client certificate, unlike the national
    /// NFS-e data environment, which only serves contributors that authenticate over TLS with an
    /// ICP-Brasil certificate.
    /// </summary>
    public static void Mapear(WebApplication app, string pastaDados)
    {
        // Documentos com NSU maior que o pedido, até 50; 404 quando não há nada novo.
        app.MapGet("/contribuintes/DFe/{nsu:long}", (long nsu, string? cnpjConsulta) =>
        {
            if (!Documentos.CnpjValido(cnpjConsulta))
                return Resposta(400, "REJEICAO", null, new Erro("E0001", "CNPJ da consulta inválido."));
            var lote = Documentos.Listar(pastaDados, "nfse", cnpjConsulta!)
                .Where(d => d.Nsu > nsu).Take(MaxDocsPorLote).Select(Item).ToList();
            return lote.Count == 0
                ? Resposta(404, "NENHUM_DOCUMENTO_LOCALIZADO", null, new Erro("E2220", "Nenhum documento localizado."))
                : Resposta(200, "DOCUMENTOS_LOCALIZADOS", lote, null);
        }).RequireHost(Host);

        // Eventos (de qualquer pasta de empresa) que se referem à chave da NFS-e, numa lista JSON.
        app.MapGet("/contribuintes/NFSe/{chave}/Eventos", (string chave) =>
        {
            string pasta = Path.Combine(pastaDados, "nfse");
            var cnpjs = Directory.Exists(pasta) ? Directory.GetDirectories(pasta).Select(Path.GetFileName) : [];
            var eventos = cnpjs.SelectMany(c => Documentos.Listar(pastaDados, "nfse", c!))
                .Where(d => d.Raiz.Name.LocalName == "evento" && Documentos.Valor(d.Raiz, "chNFSe") == chave)
                .Select(Item).DistinctBy(i => i.ArquivoXml).ToList();
            return Results.Json(eventos, Json);
        }).RequireHost(Host);
    }

    private static IResult Resposta(int status, string situacao, List<LoteDFe>? lote, Erro? erro) =>
        Results.Json(new
        {
            StatusProcessamento = situacao,
            LoteDFe = lote,
            Alertas = Array.Empty<string>(),
            Erros = erro == null ? [] : new[] { erro },
            TipoAmbiente = "PRODUCAO",
            VersaoAplicativo = "SERVIDORES_1.0",
            DataHoraProcessamento = DateTime.Now
        }, Json, statusCode: status);

    private static LoteDFe Item(Documentos.Documento d)
    {
        bool evento = d.Raiz.Name.LocalName == "evento";
        string? chave = evento
            ? Documentos.Valor(d.Raiz, "chNFSe")
            : Documentos.Digitos(d.Raiz.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFSe")?.Attribute("Id")?.Value);
        // O tipo do evento é o nome do grupo e + código (e101101 = cancelamento).
        string? tipoEvento = evento
            ? d.Raiz.Descendants().Select(e => e.Name.LocalName).FirstOrDefault(n => Regex.IsMatch(n, @"^e\d{6}$"))
            : null;
        return new LoteDFe(d.Nsu, chave, evento ? "EVENTO" : d.Raiz.Name.LocalName.ToUpperInvariant(), tipoEvento,
            Documentos.Compactar(d.Caminho), File.GetLastWriteTime(d.Caminho));
    }
}
