/*
 * These tests drive ApiClient against the running API replacement, and each one logs in first to
 * get the client id that scopes every later call. The first test places a company straight into
 * the replacement's JSON file. It then updates, lists and removes it through the API, and checks
 * that a second removal or update returns the server's "Empresa não encontrada." message. The
 * second test expects the account's license to be inactive. It checks that starting a processing
 * run and adding a company are both refused with messages that begin with the license message.
 */
using System.Text.Json.Nodes;
using rentaTra.Agente.Services;

namespace rentaTra.Agente.Tests;

// Contra o substituto da rentaTra.Api em execução (stubs/iniciar.sh), pelo mesmo endereço do FormProControl.
public class ApiClientTests
{
    private const string Email = "teste@rentatra.example";
    private const string Senha = "Teste@123";
    private const string MaquinaTeste = "teste-apiclient";
    private const string CnpjEditado = "99888777000100";
    /// <summary>
    /// This CNPJ must not exist in the replacement's data beforehand, because the license test
    /// asserts it is still absent after the refused add.
    /// </summary>
    private const string CnpjRecusado = "99888777000282";

    private readonly ApiClient _api = new("https://api.portalnotas.example");

    private async Task<int> EntrarAsync()
    {
        var login = await _api.LoginAsync(Email, Senha);
        Assert.True(login.Sucesso, login.Mensagem);
        // A successful login that carries no client id fails here with an exception from the
        // null-forgiving Value, not with an assertion message.
        return login.ClienteId!.Value;
    }

    [Fact]
    public async Task Empresa_AtualizarListarRemover()
    {
        int clienteId = await EntrarAsync();
        // The update only works on a company that already exists, as the failed update after
        // removal shows. So the record is placed in the file before AtualizarCnpjAsync.
        GravarEmpresaNoArquivo(clienteId, CnpjEditado);

        var atualizar = await _api.AtualizarCnpjAsync(clienteId, CnpjEditado, "EMPRESA EDITADA LTDA", monitorarNFe: true, monitorarNFSe: false, manifestarAutomatica: true, monitorarCTe: true);
        Assert.True(atualizar.Sucesso, atualizar.Mensagem);

        // Assert.Single with a predicate also fails when the CNPJ appears twice.
        // GravarEmpresaNoArquivo prevents that by dropping older entries for it.
        var empresa = Assert.Single(await _api.ListarCnpjsAsync(clienteId), e => e.Cnpj == CnpjEditado);
        Assert.Equal("EMPRESA EDITADA LTDA", empresa.RazaoSocial);
        Assert.True(empresa.MonitorarNFe);
        Assert.False(empresa.MonitorarNFSe);
        Assert.True(empresa.MonitorarCTe);
        Assert.True(empresa.ManifestarCienciaAutomatica);
        Assert.True(empresa.PodeConsultarNFeAgora);

        var remover = await _api.RemoverCnpjAsync(clienteId, CnpjEditado);
        Assert.True(remover.Sucesso, remover.Mensagem);
        Assert.DoesNotContain(await _api.ListarCnpjsAsync(clienteId), e => e.Cnpj == CnpjEditado);

        // A empresa que não existe mais: remover e atualizar falham com a mensagem do servidor.
        var removerDeNovo = await _api.RemoverCnpjAsync(clienteId, CnpjEditado);
        Assert.False(removerDeNovo.Sucesso);
        Assert.Equal("Empresa não encontrada.", removerDeNovo.Mensagem);
        var atualizarAusente = await _api.AtualizarCnpjAsync(clienteId, CnpjEditado, "X", true, true, false);
        Assert.False(atualizarAusente.Sucesso);
        Assert.Equal("Empresa não encontrada.", atualizarAusente.Mensagem);
    }

    [Fact]
    public async Task Licenca_InativaRecusaProcessamentoEInclusaoDeEmpresa()
    {
        int clienteId = await EntrarAsync();

        var licenca = await _api.VerificarLicencaAsync(clienteId);
        Assert.NotNull(licenca);
        Assert.False(licenca!.LicencaAtiva);
        Assert.False(licenca.PodeBaixarNFe);
        Assert.False(licenca.PodeBaixarNFSe);
        Assert.False(string.IsNullOrEmpty(licenca.Mensagem));

        var maquina = await _api.RegistrarMaquinaAsync(clienteId, MaquinaTeste, "PC-TESTE", "3.0-Pro");
        Assert.True(maquina.Sucesso, maquina.Mensagem);
        // The machine is de-authorized in finally, so it happens even when an assertion inside the
        // try throws.
        try
        {
            var processar = await _api.IniciarProcessamentoAsync(clienteId, "11222333000181", maquina.MaquinaId!.Value, "NFE");
            Assert.False(processar.Sucesso);
            Assert.Null(processar.ProcessamentoId);
            Assert.StartsWith(licenca.Mensagem, processar.Mensagem);
        }
        finally
        {
            await _api.DesautorizarMaquinaAsync(clienteId, maquina.MaquinaId!.Value);
        }

        var adicionar = await _api.AdicionarCnpjAsync(clienteId, CnpjRecusado, "EMPRESA RECUSADA LTDA", true, true, false, true);
        Assert.False(adicionar.Sucesso);
        Assert.StartsWith(licenca.Mensagem, adicionar.Mensagem);
        Assert.DoesNotContain(await _api.ListarCnpjsAsync(clienteId), e => e.Cnpj == CnpjRecusado);
    }

    // Incluir pela API é recusado pela licença: o registro próprio do teste entra direto no arquivo do substituto.
    private static void GravarEmpresaNoArquivo(int clienteId, string cnpj)
    {
        // The path must match where the API replacement keeps its data. If the file is missing,
        // ReadAllText throws and the test fails before any API call.
        string caminho = Path.Combine(Path.GetTempPath(), "rentatra-servidores", "rentatra-api.json");
        var dados = JsonNode.Parse(File.ReadAllText(caminho))!;
        var empresas = dados["empresas"]!.AsArray();
        // The matches are copied with ToList so removal does not happen while the same array is
        // being enumerated. Removing them also keeps reruns from piling up duplicates.
        foreach (var antiga in empresas.Where(e => (string?)e!["cnpj"] == cnpj).ToList())
            empresas.Remove(antiga);
        empresas.Add(new JsonObject { ["clienteId"] = clienteId, ["cnpj"] = cnpj, ["razaoSocial"] = "EMPRESA DO TESTE LTDA" });
        File.WriteAllText(caminho, dados.ToJsonString());
    }
}
