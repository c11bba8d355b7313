namespace rentaTra.Agente.Tests;

// O diálogo roda modal, como no programa, na thread de tela do Form1 (no Mono as continuações
// assíncronas das janelas vão todas para uma só thread); as ações do usuário vão no Shown.
[Collection("Agente")]
public class DialogoInserirEmpresaTests
{
    private readonly Form1 _janela;

    public DialogoInserirEmpresaTests(AgenteFixture fixture) => _janela = fixture.Janela;

    private void NaTela(Action acao) => _janela.Invoke(acao);

    private static T Achar<T>(Form f, string nome) where T : Control => (T)f.Controls.Find(nome, true)[0];

    private static DialogResult Rodar(DialogoInserirEmpresa dialogo, Action acoes)
    {
        dialogo.Shown += (_, _) =>
        {
            // Se o OK não fechar, fecha como Cancel para o teste não travar.
            try { acoes(); }
            finally { if (dialogo.DialogResult != DialogResult.OK) dialogo.Close(); }
        };
        return dialogo.ShowDialog();
    }

    [Fact]
    public void CnpjCurtoMantemAbertoComMensagem_FormatadoConfirmaSoDigitos() => NaTela(() =>
    {
        using var dialogo = new DialogoInserirEmpresa(null, null, true, true, true, false);
        var cnpj = Achar<TextBox>(dialogo, "txtCnpj");
        var ok = Achar<Button>(dialogo, "btnOk");
        DialogResult aposCurto = DialogResult.Abort;
        string mensagem = "";

        var resultado = Rodar(dialogo, () =>
        {
            cnpj.Text = "1234567";
            ok.PerformClick();
            aposCurto = dialogo.DialogResult;
            mensagem = Achar<Label>(dialogo, "lblErro").Text;
            cnpj.Text = "12.345.678/0001-99";
            ok.PerformClick();
        });

        Assert.Equal(DialogResult.None, aposCurto);
        Assert.Contains("CNPJ", mensagem);
        Assert.Equal(DialogResult.OK, resultado);
        Assert.Equal("12345678000199", dialogo.CnpjResultado);
    });

    // Os dois conjuntos juntos pegam qualquer troca entre duas opções.
    [Theory]
    [InlineData(false, true, false, true)]
    [InlineData(true, true, false, false)]
    public void EdicaoMantemCnpjFixoEDevolveCadaOpcaoNoSeuLugar(bool nfe, bool nfse, bool ciencia, bool cte) => NaTela(() =>
    {
        using var dialogo = new DialogoInserirEmpresa("12345678000199", "Empresa X", nfe, nfse, ciencia, cte);
        Assert.True(Achar<TextBox>(dialogo, "txtCnpj").ReadOnly);

        var resultado = Rodar(dialogo, () => Achar<Button>(dialogo, "btnOk").PerformClick());

        Assert.Equal(DialogResult.OK, resultado);
        Assert.Equal("12345678000199", dialogo.CnpjResultado);
        Assert.Equal("Empresa X", dialogo.RazaoSocialResultado);
        Assert.Equal(new[] { nfe, nfse, ciencia, cte },
            new[] { dialogo.MonitorarNFeResultado, dialogo.MonitorarNFSeResultado, dialogo.ManifestarAutomaticaResultado, dialogo.MonitorarCTeResultado });
    });
}
