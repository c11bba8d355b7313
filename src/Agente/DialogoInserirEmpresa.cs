using System.Linq;

namespace rentaTra.Agente;

/// <summary>
/// Diálogo de inserir ou editar uma empresa monitorada. Com CNPJ informado é edição e o CNPJ
/// fica fixo. OK só fecha com CNPJ de 14 dígitos; senão mostra o erro e continua aberto.
/// </summary>
public class DialogoInserirEmpresa : Form
{
    private readonly TextBox _txtCnpj;
    private readonly TextBox _txtRazaoSocial;
    private readonly CheckBox _chkNFe;
    private readonly CheckBox _chkNFSe;
    private readonly CheckBox _chkCiencia;
    private readonly CheckBox _chkCTe;
    private readonly Label _lblErro;

    public string CnpjResultado { get; private set; } = "";
    public string RazaoSocialResultado { get; private set; } = "";
    public bool MonitorarNFeResultado { get; private set; }
    public bool MonitorarNFSeResultado { get; private set; }
    public bool ManifestarAutomaticaResultado { get; private set; }
    public bool MonitorarCTeResultado { get; private set; }

    public DialogoInserirEmpresa(string? cnpj, string? razaoSocial, bool monitorarNFe, bool monitorarNFSe, bool manifestarAutomatica, bool monitorarCTe)
    {
        // Any non-empty cnpj means edit mode. The title, the OK text and the initially focused box
        // all follow from it.
        bool edicao = !string.IsNullOrEmpty(cnpj);
        Text = edicao ? "Editar empresa" : "Inserir empresa";
        ClientSize = new Size(440, 430);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = UiTheme.Painel;
        ForeColor = UiTheme.Texto;

        var lblTitulo = UiTheme.Rotulo(Text, UiTheme.Texto, UiTheme.FonteTitulo, 28, 20);

        var lblCnpj = UiTheme.Rotulo("CNPJ", UiTheme.TextoFraco, UiTheme.FontePequena, 30, 72);
        _txtCnpj = UiTheme.Input(380);
        _txtCnpj.Name = "txtCnpj";
        _txtCnpj.Location = new Point(30, 94);
        // 20 characters fit the 18-character formatted CNPJ, for example "12.345.678/0001-90".
        _txtCnpj.MaxLength = 20;
        if (edicao)
        {
            // The box is read-only, so Confirmar extracts the same 14 digits from the formatted
            // text and the CNPJ cannot change.
            _txtCnpj.Text = FormatarCnpj(cnpj!);
            _txtCnpj.ReadOnly = true;
            _txtCnpj.TabStop = false;
            _txtCnpj.ForeColor = UiTheme.TextoFraco;
        }

        var lblRazao = UiTheme.Rotulo("Razão social (opcional)", UiTheme.TextoFraco, UiTheme.FontePequena, 30, 136);
        _txtRazaoSocial = UiTheme.Input(380);
        _txtRazaoSocial.Location = new Point(30, 158);
        _txtRazaoSocial.Text = razaoSocial ?? "";

        _chkNFe = CriarOpcao("Monitorar NF-e", monitorarNFe, 206);
        _chkNFSe = CriarOpcao("Monitorar NFS-e", monitorarNFSe, 236);
        _chkCiencia = CriarOpcao("Ciência automática das NF-e recebidas", manifestarAutomatica, 266);
        _chkCTe = CriarOpcao("Monitorar CT-e", monitorarCTe, 296);

        _lblErro = new Label
        {
            Name = "lblErro",
            ForeColor = UiTheme.Vermelho,
            Font = UiTheme.FontePequena,
            Location = new Point(30, 330),
            Size = new Size(380, 20)
        };

        var btnOk = UiTheme.Botao(edicao ? "Salvar" : "Inserir", UiTheme.Verde, UiTheme.Fundo, 120, 36);
        btnOk.Name = "btnOk";
        btnOk.Location = new Point(290, 366);
        btnOk.Cursor = Cursors.Hand;
        btnOk.Click += (_, _) => Confirmar();

        var btnCancelar = UiTheme.BotaoGhost("Cancelar", UiTheme.Texto, 110, 36);
        btnCancelar.Location = new Point(168, 366);
        btnCancelar.Cursor = Cursors.Hand;
        // Cancel closes through its DialogResult. OK has none, so only Confirmar decides whether
        // the dialog closes.
        btnCancelar.DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[] { lblTitulo, lblCnpj, _txtCnpj, lblRazao, _txtRazaoSocial, _chkNFe, _chkNFSe, _chkCiencia, _chkCTe, _lblErro, btnOk, btnCancelar });
        AcceptButton = btnOk;
        CancelButton = btnCancelar;
        ActiveControl = edicao ? _txtRazaoSocial : _txtCnpj;
    }

    /// <summary>
    /// Every option shares the same left edge and style. The caller passes the vertical position,
    /// spaced 30 px apart.
    /// </summary>
    private CheckBox CriarOpcao(string texto, bool marcado, int y)
    {
        var chk = new CheckBox
        {
            Text = texto,
            Checked = marcado,
            ForeColor = UiTheme.Texto,
            BackColor = UiTheme.Painel,
            Font = UiTheme.FonteBotao,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(30, y),
            AutoSize = true,
            Cursor = Cursors.Hand
        };
        chk.FlatAppearance.BorderColor = UiTheme.Verde;
        chk.FlatAppearance.CheckedBackColor = UiTheme.Verde;
        return chk;
    }

    // Aceita o CNPJ com ou sem pontuação; só os dígitos contam.
    private void Confirmar()
    {
        // Only digits are kept, so "12.345.678/0001-90" gives "12345678000190".
        string digitos = new(_txtCnpj.Text.Where(char.IsDigit).ToArray());
        if (digitos.Length != 14)
        {
            // The dialog stays open, and the result properties keep their previous values.
            _lblErro.Text = $"CNPJ inválido: informe os 14 dígitos (foram {digitos.Length}).";
            _txtCnpj.Focus();
            return;
        }

        CnpjResultado = digitos;
        RazaoSocialResultado = _txtRazaoSocial.Text.Trim();
        MonitorarNFeResultado = _chkNFe.Checked;
        MonitorarNFSeResultado = _chkNFSe.Checked;
        ManifestarAutomaticaResultado = _chkCiencia.Checked;
        MonitorarCTeResultado = _chkCTe.Checked;
        // The results are filled before DialogResult is set, because setting it closes the modal
        // dialog and the caller reads them after ShowDialog returns.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Only a 14-character value is masked: "12345678000190" → "12.345.678/0001-90". Anything else
    /// is shown as given.
    /// </summary>
    private static string FormatarCnpj(string cnpj) =>
        cnpj.Length == 14 ? $"{cnpj[..2]}.{cnpj[2..5]}.{cnpj[5..8]}/{cnpj[8..12]}-{cnpj[12..]}" : cnpj;
}
