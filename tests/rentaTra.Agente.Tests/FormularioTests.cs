/*
 * Runs the program's main window for real and drives it both through its local HTTP API and
 * through its controls. AgenteFixture starts Form1 once, on a dedicated STA thread with its own
 * message loop. It waits until the window is shown and the API answers. The "Agente" collection
 * shares that one window with every test class that joins it, and parallel execution is disabled
 * for the whole assembly. Tests touch controls only through NaTela, which runs code on the
 * window's thread. They read private fields by reflection with Campo and poll for asynchronous
 * effects with Esperar.
 */
using System.Reflection;
using System.Text;
using rentaTra.Agente.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rentaTra.Agente.Tests;

/// <summary>
/// O Form1 do programa, criado uma vez por processo (o mutex nomeado encerra uma segunda instância),
/// com seu laço de mensagens numa thread STA própria e a API local em localhost:15444.
/// </summary>
public sealed class AgenteFixture : IDisposable
{
    private readonly Thread _thread;
    public Form1 Janela { get; }

    public AgenteFixture()
    {
        // Credenciais guardadas por outra execução fariam o Modo Pro entrar sozinho.
        ConfiguracaoAgente.CarregarOuPadrao().LimparCredenciais();
        // Assigned on the UI thread. Janela reads it only after the Shown handler has signalled
        // the event below.
        Form1? janela = null;
        var pronta = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            janela = new Form1();
            janela.Shown += (_, _) => pronta.Set();
            Application.Run(janela);
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment, and the apartment state has to be set
        // before Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Returns after Shown or after 30 seconds, whichever comes first.
        pronta.Wait(TimeSpan.FromSeconds(30));
        Janela = janela!;
        // A shown window does not mean the API is listening, so the fixture polls the certificates
        // endpoint until it returns a success code. Exceptions count as not ready, and Esperar
        // fails the fixture after its timeout.
        FormularioTests.Esperar(() => { try { return FormularioTests.Http.GetAsync(FormularioTests.Api + "/api/certificados").Result.IsSuccessStatusCode; } catch { return false; } });
    }

    // Encerra o laço de mensagens antes de o processo de teste descarregar o domínio.
    public void Dispose()
    {
        // ExitThread must run on the loop's own thread, hence Invoke. Join then waits up to ten
        // seconds for the loop to end.
        Janela.Invoke(new Action(Application.ExitThread));
        _thread.Join(TimeSpan.FromSeconds(10));
    }
}

[CollectionDefinition("Agente")]
public class AgenteColecao : ICollectionFixture<AgenteFixture> { }

[Collection("Agente")]
public class FormularioTests
{
    public const string Api = "http://localhost:15444";
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly Form1 _janela;

    public FormularioTests(AgenteFixture fixture) => _janela = fixture.Janela;

    /// <summary>
    /// Polls every 200 ms until the condition holds or time runs out, then checks once more so the
    /// assertion reflects the final state. With the default 20 seconds that is about 100 polls at
    /// most.
    /// </summary>
    internal static void Esperar(Func<bool> condicao, int segundos = 20)
    {
        var fim = DateTime.Now.AddSeconds(segundos);
        while (!condicao() && DateTime.Now < fim) Thread.Sleep(200);
        Assert.True(condicao(), "A condição não foi atingida a tempo.");
    }

    /// <summary>
    /// Looks the field up on the object's exact runtime type, so private fields declared on a base
    /// class are not found this way.
    /// </summary>
    private static T Campo<T>(object dono, string nome) =>
        (T)dono.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dono)!;

    /// <summary>
    /// Control properties are read and set through this so that they run on the window's thread.
    /// </summary>
    private T NaTela<T>(Func<T> acao) => (T)_janela.Invoke(acao);

    private string Thumbprint => Suporte.Certificado.Thumbprint;

    [Fact]
    public async Task Inicio_MostraAsDuasAbas_EListaOCertificadoDeTesteEmCamelCase()
    {
        // Expects exactly one TabControl placed directly on the form. Single throws otherwise.
        var abas = NaTela(() => _janela.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(t => t.Text).ToList());
        Assert.Equal(new[] { "Avulso (Grátis)", "Modo Pro (Lote)" }, abas);

        string json = await Http.GetStringAsync(Api + "/api/certificados");
        // Property names and separators are matched exactly as written, so the JSON must use
        // camelCase with no space after the colon.
        Assert.Contains($"\"thumbprint\":\"{Thumbprint}\"", json);
        Assert.Contains($"\"cnpj\":\"{Suporte.CnpjTeste}\"", json);
        Assert.Contains("\"temChavePrivada\":true", json);
    }

    [Fact]
    public async Task Selecionar_MostraONomeDoCertificadoNoCartaoAvulso()
    {
        // Empty body, because the thumbprint travels in the query string.
        var r = await Http.PostAsync($"{Api}/api/selecionar?thumbprint={Thumbprint}", new StringContent(""));
        Assert.Equal(200, (int)r.StatusCode);
        var rotulo = Campo<Label>(_janela, "lblNomeCertRef");
        // The label changes after the API call has returned, so the test polls for the expected
        // name-and-CNPJ text.
        Esperar(() => NaTela(() => rotulo.Text) == "EMPRESA TESTE:" + Suporte.CnpjTeste);
    }

    [Fact]
    public async Task Baixar_DevolveXmlEDanfeDaChave_InformaChaveDesconhecida_ERecusaCertificadoDesconhecido()
    {
        // The document key and the unknown key come from the same generator. Only the first gets a
        // document for the company, so one call covers both a found key and a missing key.
        string cnpj = Suporte.Cnpj(21), chave = Suporte.Chave(Suporte.Cnpj(96)), desconhecida = Suporte.Chave(Suporte.Cnpj(96));
        Suporte.LimparEmpresa("nfe", cnpj);
        Suporte.PorDocumento("nfe", cnpj, "1", $"<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{chave}\" versao=\"4.00\">" +
            "<ide><nNF>9</nNF><serie>1</serie><dhEmi>2026-01-05T10:00:00-03:00</dhEmi><tpNF>1</tpNF><tpAmb>1</tpAmb></ide><emit><CNPJ>11222333009696</CNPJ><xNome>EMITENTE</xNome></emit>" +
            $"<total><ICMSTot><vNF>10.00</vNF></ICMSTot></total></infNFe></NFe><protNFe versao=\"4.00\"><infProt><chNFe>{chave}</chNFe><cStat>100</cStat><nProt>135260000000001</nProt></infProt></protNFe></nfeProc>");

        string Corpo(string thumb) => $"{{\"thumbprint\":\"{thumb}\",\"cnpj\":\"{cnpj}\",\"chaves\":[\"{chave}\",\"{desconhecida}\"],\"gerarPdf\":true}}";
        // A thumbprint that matches no certificate is rejected with 400 and a message.
        var ruim = await Http.PostAsync(Api + "/api/baixar", new StringContent(Corpo("00FF"), Encoding.UTF8, "application/json"));
        Assert.Equal(400, (int)ruim.StatusCode);
        Assert.Contains("Certificado inv", await ruim.Content.ReadAsStringAsync());

        var r = await Http.PostAsync(Api + "/api/baixar", new StringContent(Corpo(Thumbprint), Encoding.UTF8, "application/json"));
        string json = await r.Content.ReadAsStringAsync();
        Assert.Equal(200, (int)r.StatusCode);
        Assert.True(json.Contains("\"sucesso\":true"), json);
        Assert.Contains($"NFe{chave}", json);
        Assert.Contains("\"pdfBytes\":\"JVBER", json); // "%PDF" em base64
        // The missing key comes back as its own entry carrying code 137, while the request as a
        // whole still succeeds.
        Assert.Contains("137 - Nenhum documento localizado", json);
    }

    [Fact]
    public async Task Origem_SoOSiteRecebeCors_OutraRecebe403_EOptionsResponde200()
    {
        // Builds the request by hand so that the Origin header can be present or absent.
        async Task<HttpResponseMessage> Pedir(HttpMethod metodo, string? origem)
        {
            var pedido = new HttpRequestMessage(metodo, Api + "/api/certificados");
            if (origem != null) pedido.Headers.Add("Origin", origem);
            return await Http.SendAsync(pedido);
        }

        var site = await Pedir(HttpMethod.Get, "https://rentatra.example");
        Assert.Equal(200, (int)site.StatusCode);
        Assert.Equal("https://rentatra.example", site.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // A foreign origin is refused outright, not just served without CORS headers.
        Assert.Equal(403, (int)(await Pedir(HttpMethod.Get, "https://outro.example")).StatusCode);
        Assert.Equal(200, (int)(await Pedir(HttpMethod.Options, "https://rentatra.example")).StatusCode);
    }

    [Fact]
    public async Task ModoPro_RecusaSenhaErrada_EntraComEmpresasECertificado_GuardaCredenciais_ESai()
    {
        // The login and list controls are private fields of FormProControl, reached by reflection.
        var pro = Campo<FormProControl>(_janela, "controlePro");
        var email = Campo<TextBox>(pro, "_txtEmail");
        var senha = Campo<TextBox>(pro, "_txtSenha");
        var entrar = Campo<Button>(pro, "_btnEntrar");
        var erro = Campo<Label>(pro, "_lblErroLogin");
        var principal = Campo<TableLayoutPanel>(pro, "_painelPrincipal");
        var empresas = Campo<ListView>(pro, "_lstEmpresas");

        // PerformClick só age num botão visível: a aba do Modo Pro vem à frente primeiro.
        NaTela(() => _janela.Controls.OfType<TabControl>().Single().SelectedIndex = 1);
        // Waits until the tab switch has taken effect and the button can take the click.
        Esperar(() => NaTela(() => entrar.Visible && entrar.CanSelect));
        // Returns 0 only because NaTela needs a Func with a result.
        NaTela(() => { email.Text = "teste@rentatra.example"; senha.Text = "errada"; entrar.PerformClick(); return 0; });
        Esperar(() => NaTela(() => erro.Text) == "E-mail ou senha inválidos.");
        Assert.False(NaTela(() => principal.Visible));

        NaTela(() => { senha.Text = "Teste@123"; entrar.PerformClick(); return 0; });
        // Logging in and loading the company list both finish asynchronously, so the test waits
        // for both.
        Esperar(() => NaTela(() => principal.Visible && empresas.Items.Count > 0));
        // Each row's Tag holds the company CNPJ. The test picks the test company's row and expects
        // one of its cells to read OK.
        var linha = NaTela(() => empresas.Items.Cast<ListViewItem>().First(i => (string)i.Tag! == Suporte.CnpjTeste).SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToList());
        Assert.Contains("OK", linha);

        var salva = ConfiguracaoAgente.CarregarOuPadrao();
        Assert.True(salva.ManterConectado);
        Assert.Equal("Teste@123", salva.RecuperarSenha());

        // Captured before signing out, because the run at the end needs a company object taken
        // from the loaded list.
        var empresa = NaTela(() => Campo<List<ApiClient.CnpjInfo>>(pro, "_cnpjs").First(e => e.Cnpj == Suporte.CnpjTeste));
        // SairDaConta is private, so it is invoked by reflection on the UI thread.
        var sair = typeof(FormProControl).GetMethod("SairDaConta", BindingFlags.NonPublic | BindingFlags.Instance)!;
        NaTela(() => sair.Invoke(pro, null));
        Esperar(() => NaTela(() => !principal.Visible));
        Assert.Null(ConfiguracaoAgente.CarregarOuPadrao().RecuperarSenha());

        // Uma rodada que segue depois do Sair termina sem erro.
        var processar = typeof(FormProControl).GetMethod("ProcessarComSemaforoAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The Task is started on the UI thread and awaited here, so any exception from a run after
        // sign-out fails the test.
        await NaTela(() => (Task)processar.Invoke(pro, new object[] { empresa, true })!);
    }
}
