/*
 * Runs the Pro mode screen as a user control with two panels: a login card, and a main panel that
 * lists the monitored companies above a date-filtered activity log. Signing in authenticates
 * against the API, registers this machine, stores or clears the saved credentials, loads the
 * license and the company list, and then starts a one-minute timer. Each tick renews the machine
 * registration when it is due and processes every company that has an NF-e, NFS-e or CT-e type
 * both enabled and allowed right now. At most six companies run at a time, and the same CNPJ never
 * runs twice at once. For each type, the server must authorize the run; documents are then
 * downloaded from the last NSU and saved locally with their PDFs, optionally uploaded to Google
 * Drive, and summarized to the site. The run is then finalized and recorded, so the server can set
 * the next allowed time.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using rentaTra.Agente.Services;
using rentaTra.Services;

namespace rentaTra.Agente;

/// <summary>
/// The session state lives in the fields below: the ids set at login, the cached company list, the
/// monitor timer and the concurrency guards. Button handlers and the timer-driven monitor both read
/// and change these fields, so any new entry point has to respect the guards declared further down.
/// </summary>
public class FormProControl : UserControl
{
    /// <summary>
    /// This is the base address handed to the API client. The two page addresses that follow are
    /// never called by the code; AbrirUrl only opens them in the default browser from the login
    /// card.
    /// </summary>
    private const string ApiBaseUrl = "https://api.portalnotas.example";
    private const string UrlEsqueciSenha = "https://portalnotas.example/recuperar-senha";
    private const string UrlCriarConta = "https://portalnotas.example/cadastro";
    /// <summary>
    /// The tick period of the monitor, 60000 ms, which is one minute. A tick only looks for
    /// companies that are eligible now; the real spacing between queries of one company comes from
    /// the server's PodeConsultar flags and next-allowed times.
    /// </summary>
    private const int INTERVALO_VERIFICACAO_TIMER_MS = 60000;
    // Renova a vaga da máquina de tempos em tempos enquanto o Pro estiver rodando — assim o servidor
    // nunca libera essa estação por "inatividade" enquanto o monitoramento continua ligado aqui.
    private const int MINUTOS_RENOVAR_VAGA_MAQUINA = 45;
    /// <summary>
    /// The order of this array matches the order of the combo box items, so SelectedIndex maps
    /// straight to minutes. The chosen minutes are saved to config and sent with
    /// RegistrarConsultaAsync after every run. Index 0 (70 minutes) is selected whenever the saved
    /// value matches no entry.
    /// </summary>
    private static readonly (string Texto, int Minutos)[] OpcoesIntervalo =
    {
    ("1h10 (mínimo)", 70),
    ("2 horas", 120),
    ("4 horas", 240),
    ("6 horas", 360),
    ("12 horas", 720),
    ("1 vez por dia", 1440),
    };

    /// <summary>
    /// Every server call goes through this one client: login, machine registration, CNPJ
    /// maintenance, processing authorization, liveness signals and consultation records.
    /// </summary>
    private readonly ApiClient _api = new(ApiBaseUrl);
    private readonly rentaTra.Services.NFeServiceLote _nfeService = new();
    private readonly rentaTra.Services.NFSeService _nfseService = new();
    private readonly NFeManifestacaoService _manifestacaoService = new();
    /// <summary>
    /// The machine identifier is read or created once per control instance and sent on every
    /// machine registration, both at login and on each renewal.
    /// </summary>
    private readonly string _maquinaIdentificador = MaquinaIdProvider.ObterOuCriar();
    /// <summary>
    /// Config is loaded when the control is constructed. It holds the remember flag, the saved
    /// e-mail and password, the destination folder and the chosen interval; each setting change
    /// calls Salvar right away.
    /// </summary>
    private readonly ConfiguracaoAgente _config = ConfiguracaoAgente.CarregarOuPadrao();
    private readonly GoogleDriveService _driveService = new();

    /// <summary>
    /// This stays null until a login succeeds and is reset to null by SairDaConta. The monitor
    /// round and machine renewal check it, while the handlers reached from the main panel
    /// dereference it with the null-forgiving operator.
    /// </summary>
    private int? _clienteId;
    /// <summary>
    /// The id the server returned at machine registration. ProcessarTipoAsync needs it to ask for
    /// authorization and to send liveness signals; LiberarMaquinaAoSairAsync uses it to release the
    /// slot.
    /// </summary>
    private int? _maquinaId;
    /// <summary>
    /// UTC time of the last successful registration. RenovarVagaMaquinaAsync skips the call until
    /// 45 minutes have passed since this value.
    /// </summary>
    private DateTime? _ultimoRegistroMaquina;
    /// <summary>
    /// The company list is replaced whole by AtualizarListaEmpresasAsync, never edited in place.
    /// The table, the edit dialog and the monitor round all read their per-company flags and NSUs
    /// from this cached copy.
    /// </summary>
    private List<ApiClient.CnpjInfo> _cnpjs = new();
    /// <summary>
    /// While a round runs, this flag makes a second call to VerificarTodasElegiveisAsync return at
    /// once. It matters because the timer keeps ticking while an earlier tick is still awaiting.
    /// </summary>
    private bool _rodadaEmAndamento;
    private System.Windows.Forms.Timer? _timerMonitor;
    /// <summary>
    /// Local time at which the last monitor round finished. It is null until the first round, and
    /// AtualizarTextoMonitor omits the "last check" part while it is null.
    /// </summary>
    private DateTime? _ultimaVerificacaoAutomatica;

    /// <summary>
    /// These controls are assigned by the Construir methods that the constructor calls. The
    /// null-forgiving initializers rely on that order: none of them may be touched before
    /// ConstruirTelaLogin and ConstruirTelaPrincipal have run.
    /// </summary>
    private Panel _painelLogin = null!;
    private TableLayoutPanel _painelPrincipal = null!;
    private TextBox _txtEmail = null!;
    private TextBox _txtSenha = null!;
    private CheckBox _chkManterConectado = null!;
    private Label _lblErroLogin = null!;
    private Button _btnEntrar = null!;
    private Label _lblCliente = null!;
    private Label _lblPlano = null!;
    private Label _chipPlano = null!;
    private TextBox _txtPasta = null!;
    private ComboBox _cmbIntervalo = null!;
    private ListView _lstEmpresas = null!;
    private Label _lblStatusMonitor = null!;
    private TextBox _txtLog = null!;
    private DateTimePicker _dtFiltroDe = null!;
    private DateTimePicker _dtFiltroAte = null!;
    private Button _btnFiltroBuscar = null!;
    private Button _btnFiltroHoje = null!;
    private Button _btnFiltro7d = null!;
    private Button _btnFiltro30d = null!;
    private Button _btnFiltroTudo = null!;
    private Button _btnInserirEmpresa = null!;
    private Button _btnRemoverEmpresa = null!;
    private Button _btnVerificarAgora = null!;
    private Button _btnVerificarUltimos90 = null!;
    private Button _btnGoogleDrive = null!;
    private Label _lblTabelaVazia = null!;

    // Empresas são processadas em paralelo, mas limitado, pra não martelar a SEFAZ de uma vez.
    private readonly SemaphoreSlim _semaforoEmpresas = new(6);
    // CNPJs em processamento agora. Como "Verificar agora" e a rotina automática podem disparar ao mesmo
    // tempo, sem esse controle os dois podiam pegar o mesmo CNPJ na mesma hora. O segundo a chegar vê
    // que aquele CNPJ já está em curso e simplesmente pula.
    private readonly HashSet<string> _cnpjsEmProcessamento = new();
    /// <summary>
    /// Guards _cnpjsEmProcessamento. ProcessarComSemaforoAsync is entered from many tasks at once,
    /// and HashSet is not thread-safe, so every Add and Remove happens inside this lock.
    /// </summary>
    private readonly object _lockCnpjsEmProcessamento = new();
    /// <summary>
    /// Delays are in milliseconds: the tip waits 400 ms before it first appears, 100 ms before it
    /// reappears on another cell, and hides itself after 8 s.
    /// </summary>
    private readonly ToolTip _dicaTabela = new() { InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 8000 };
    /// <summary>
    /// (-1, -1) means no cell currently owns the tip. The MouseMove handler compares against this
    /// pair so the tip is not re-shown on every pixel moved inside the same cell.
    /// </summary>
    private (int Linha, int Coluna) _celulaComDica = (-1, -1);

    // Filtro do log por datas. Intervalo inclusivo: "de" começa no início do dia e "até" termina no
    // fim desse dia (23:59:59).
    private DateTime _filtroLogDe = DateTime.Today;
    /// <summary>
    /// Both filter dates hold dates only. AplicarFiltroLog widens the end date to the last second
    /// of its day when it reads the log file, and AdicionarLog compares today against this pair.
    /// </summary>
    private DateTime _filtroLogAte = DateTime.Today;
    private readonly rentaTra.Services.CTeServiceLote _cteService = new();

    /// <summary>
    /// The order of the calls matters. Both screens must exist before MostrarLogin toggles their
    /// visibility, and the main screen's constructor already runs a first log filter, which needs
    /// the log box and the date pickers.
    /// </summary>
    public FormProControl()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        ForeColor = UiTheme.Texto;
        DoubleBuffered = true;

        ConstruirTelaLogin();
        ConstruirTelaPrincipal();
        MostrarLogin();

        // Auto-login is attempted only when the remember flag is set and an e-mail was saved. It
        // is hooked to HandleCreated so that it starts once the control has a window, after
        // construction has finished.
        if (_config.ManterConectado && !string.IsNullOrEmpty(_config.EmailSalvo))
        {
            _txtEmail.Text = _config.EmailSalvo;
            // When RecuperarSenha yields null, the password box stays empty, and
            // TentarLoginAutomaticoAsync then returns without contacting the server.
            _txtSenha.Text = _config.RecuperarSenha() ?? "";
            _chkManterConectado.Checked = true;
            HandleCreated += async (_, _) => await TentarLoginAutomaticoAsync();
        }
    }

    /// <summary>
    /// Passing automatico: true changes a single thing in FazerLoginAsync: a rejected login also
    /// clears the stored credentials, so a bad saved password is not retried on the next start.
    /// </summary>
    private async Task TentarLoginAutomaticoAsync()
    {
        if (string.IsNullOrEmpty(_txtSenha.Text)) return;
        await FazerLoginAsync(automatico: true);
    }

    // ---------------------------------------------------------------------
    // TELA DE LOGIN
    // ---------------------------------------------------------------------

    private void ConstruirTelaLogin()
    {
        _painelLogin = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };

        // The card is 460×600. With Anchor set to None, the Resize handler added further down
        // re-centers it by hand inside the login panel.
        var card = UiTheme.Card(0, 0, 460, 600);
        card.Anchor = AnchorStyles.None;

        var lblMarcaBranco = new Label { Text = "iLove", Font = new Font("Segoe UI Semibold", 22f), ForeColor = Color.White, AutoSize = true, Location = new Point(0, 45) };
        var lblMarcaVerde = new Label { Text = "XML", Font = new Font("Segoe UI Semibold", 22f), ForeColor = UiTheme.Verde, AutoSize = true, Location = new Point(0, 45) };
        // Places the two AutoSize brand labels side by side and centers them as a pair in the 460
        // px card. For example, widths of 70 and 60 give a start of (460−130)/2 = 165, so the
        // second label sits at 235. It runs again on every SizeChanged, because the real widths
        // are only known after the text has been measured.
        void CentralizarMarca()
        {
            int larguraTotal = lblMarcaBranco.Width + lblMarcaVerde.Width;
            int inicio = (460 - larguraTotal) / 2;
            lblMarcaBranco.Left = inicio;
            lblMarcaVerde.Left = inicio + lblMarcaBranco.Width;
        }
        lblMarcaBranco.SizeChanged += (_, _) => CentralizarMarca();
        lblMarcaVerde.SizeChanged += (_, _) => CentralizarMarca();

        var lblSubtitulo = new Label
        {
            Text = "Modo Pro — monitoramento automático de XMLs",
            Font = UiTheme.FontePequena,
            ForeColor = UiTheme.TextoFraco,
            AutoSize = false,
            Width = 460,
            Height = 20,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(0, 90)
        };

        var lblEmail = UiTheme.Rotulo("E-mail", UiTheme.TextoFraco, UiTheme.FontePequena, 50, 140);
        _txtEmail = UiTheme.Input(360);
        _txtEmail.Location = new Point(50, 165);

        var lblSenha = UiTheme.Rotulo("Senha", UiTheme.TextoFraco, UiTheme.FontePequena, 50, 215);
        _txtSenha = UiTheme.Input(360, isSenha: true);
        _txtSenha.Location = new Point(50, 240);
        // Enter in the password box submits the login. SuppressKeyPress keeps the key from
        // reaching the text box itself.
        _txtSenha.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await FazerLoginAsync(); }
        };

        var painelCheckbox = new Panel { Location = new Point(50, 290), Width = 360, Height = 44, BackColor = UiTheme.PainelClaro };
        UiTheme.Arredondar(painelCheckbox, 8);
        // The checkbox starts checked. When no credentials are saved the user is therefore
        // remembered unless they untick it, and FazerLoginAsync stores the e-mail and password
        // whenever it is checked.
        _chkManterConectado = new CheckBox
        {
            Text = "  Manter conectado",
            ForeColor = UiTheme.Texto,
            Font = UiTheme.FonteBotao,
            Location = new Point(14, 12),
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Checked = true,
            BackColor = UiTheme.PainelClaro,
            Cursor = Cursors.Hand
        };
        _chkManterConectado.FlatAppearance.BorderColor = UiTheme.Verde;
        _chkManterConectado.FlatAppearance.CheckedBackColor = UiTheme.Verde;
        _chkManterConectado.FlatAppearance.MouseOverBackColor = UiTheme.PainelClaro;
        painelCheckbox.Controls.Add(_chkManterConectado);

        var lblAviso = new Label
        {
            Text = "Não pede senha na próxima vez",
            ForeColor = UiTheme.TextoFraco,
            Font = UiTheme.FontePequena,
            Location = new Point(50, 345),
            Width = 190,
            Height = 16
        };

        var lblEsqueci = new LinkLabel
        {
            Text = "Esqueci minha senha",
            Font = UiTheme.FontePequena,
            Location = new Point(250, 343),
            Width = 160,
            TextAlign = ContentAlignment.MiddleRight,
            LinkColor = UiTheme.Azul,
            ActiveLinkColor = UiTheme.Clarear(UiTheme.Azul, 0.15f),
            LinkBehavior = LinkBehavior.HoverUnderline,
            Cursor = Cursors.Hand
        };
        lblEsqueci.LinkClicked += (_, _) => AbrirUrl(UrlEsqueciSenha);

        _btnEntrar = UiTheme.Botao("Entrar", UiTheme.Verde, UiTheme.Fundo, 360, 46);
        _btnEntrar.Location = new Point(50, 385);
        _btnEntrar.Cursor = Cursors.Hand;
        _btnEntrar.Click += async (_, _) => await FazerLoginAsync();

        _lblErroLogin = new Label
        {
            ForeColor = UiTheme.Vermelho,
            Font = UiTheme.FontePequena,
            Location = new Point(50, 440),
            Width = 360,
            Height = 50,
            AutoEllipsis = false,
            TextAlign = ContentAlignment.TopLeft
        };

        var linhaDivisoria = new Panel { Location = new Point(50, 500), Width = 360, Height = 1, BackColor = UiTheme.Borda };

        var lblSemConta = new Label
        {
            Text = "Ainda não tem uma conta rentaTra?",
            ForeColor = UiTheme.TextoFraco,
            Font = UiTheme.FontePequena,
            Location = new Point(50, 520),
            Width = 360,
            Height = 18,
            TextAlign = ContentAlignment.MiddleCenter
        };

        var btnCriarConta = UiTheme.BotaoGhost("Criar conta", UiTheme.Verde, 360, 42);
        btnCriarConta.Location = new Point(50, 545);
        btnCriarConta.Cursor = Cursors.Hand;
        btnCriarConta.Click += (_, _) => AbrirUrl(UrlCriarConta);

        card.Controls.AddRange(new Control[] { lblMarcaBranco, lblMarcaVerde, lblSubtitulo, lblEmail, _txtEmail, lblSenha, _txtSenha, painelCheckbox, lblAviso, lblEsqueci, _btnEntrar, _lblErroLogin, linhaDivisoria, lblSemConta, btnCriarConta });
        // Called once after the labels are added to the card, so the pair is centered even if no
        // SizeChanged fires later.
        CentralizarMarca();
        _painelLogin.Controls.Add(card);
        // Keeps the card centered whenever the panel is resized. Math.Max clamps the position at
        // 0, so on a panel smaller than 460×600 the card is pinned to the top-left corner instead
        // of moving off-screen.
        _painelLogin.Resize += (_, _) =>
        {
            card.Left = Math.Max(0, (_painelLogin.Width - card.Width) / 2);
            card.Top = Math.Max(0, (_painelLogin.Height - card.Height) / 2);
        };

        Controls.Add(_painelLogin);
    }

    /// <summary>
    /// Steps in order: authenticate, register this machine, persist or clear the credentials, load
    /// the license and companies, then show the main panel and start the timer. A failure at either
    /// server step leaves the login screen up with the server's message shown in red.
    /// </summary>
    private async Task FazerLoginAsync(bool automatico = false)
    {
        _lblErroLogin.Text = "";
        // The button is disabled for the whole attempt so a second click or Enter press cannot
        // start a parallel login. The finally block restores it on every exit path, including the
        // early returns.
        _btnEntrar.Enabled = false;
        _btnEntrar.Text = "Entrando...";

        try
        {
            // The e-mail is trimmed and the password is sent exactly as typed; the same trimmed
            // e-mail is the one stored when "keep connected" is checked.
            var resultado = await _api.LoginAsync(_txtEmail.Text.Trim(), _txtSenha.Text);
            if (!resultado.Sucesso)
            {
                _lblErroLogin.Text = resultado.Mensagem;
                // Only an automatic login wipes the saved credentials on rejection. A manual
                // attempt keeps them, so a mistyped password does not erase a valid stored one.
                if (automatico) _config.LimparCredenciais();
                return;
            }

            _clienteId = resultado.ClienteId;

            // The client id is already set when this registration runs. If it fails, the method
            // returns before the ids are complete, the timer has not started, and the login screen
            // stays visible.
            var registro = await _api.RegistrarMaquinaAsync(_clienteId!.Value, _maquinaIdentificador, Environment.MachineName, "3.0-Pro");
            if (!registro.Sucesso)
            {
                _lblErroLogin.Text = registro.Mensagem;
                return;
            }
            _maquinaId = registro.MaquinaId;
            // The UTC timestamp is what RenovarVagaMaquinaAsync measures its 45-minute renewal
            // window from.
            _ultimoRegistroMaquina = DateTime.UtcNow;

            // The checkbox decides both whether the credentials are stored and the ManterConectado
            // flag, and the constructor checks that flag on the next start. Salvar then writes
            // everything in one go.
            if (_chkManterConectado.Checked)
                _config.GuardarCredenciais(_txtEmail.Text.Trim(), _txtSenha.Text);
            else
                _config.LimparCredenciais();
            _config.ManterConectado = _chkManterConectado.Checked;
            _config.Salvar();

            // The client data and company list are loaded before the panel switch, so the main
            // screen appears already filled. The timer starts last, so its first tick comes one
            // minute after a complete login.
            await CarregarDadosClienteAsync(resultado.Nome ?? "");
            MostrarPrincipal();
            IniciarTimerMonitor();
        }
        finally
        {
            _btnEntrar.Enabled = true;
            _btnEntrar.Text = "Entrar";
        }
    }

    // ---------------------------------------------------------------------
    // TELA PRINCIPAL (PAINEL + EMPRESAS MONITORADAS)
    // ---------------------------------------------------------------------

    private void ConstruirTelaPrincipal()
    {
        // Nine rows in one column; the RowStyles below are added in row order 0–8, and the
        // Controls.Add calls use the same indexes. Adding or removing a row means shifting both
        // lists together.
        _painelPrincipal = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Fundo,
            Visible = false,
            ColumnCount = 1,
            RowCount = 9,
            Padding = new Padding(30, 24, 30, 24)
        };
        _painelPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));  // cabeçalho
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 156)); // card configuração
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));  // barra de ações
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));  // título tabela
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 55));   // tabela de empresas
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); // card status/monitor
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); // título do log
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); // barra de filtro por data
        // Only rows 4 and 8 are percentage rows. The table and the log share whatever height the
        // fixed rows leave, in a 55/45 split.
        _painelPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 45));  // log

        _painelPrincipal.Controls.Add(ConstruirCabecalho(), 0, 0);
        _painelPrincipal.Controls.Add(ConstruirCardConfig(), 0, 1);
        _painelPrincipal.Controls.Add(ConstruirBarraAcoes(), 0, 2);

        var lblTituloTabela = UiTheme.Rotulo("Empresas monitoradas", UiTheme.TextoFraco, UiTheme.FonteSecao, 2, 4);
        lblTituloTabela.Dock = DockStyle.Fill;
        lblTituloTabela.TextAlign = ContentAlignment.BottomLeft;
        _painelPrincipal.Controls.Add(lblTituloTabela, 0, 3);

        _painelPrincipal.Controls.Add(ConstruirTabela(), 0, 4);
        _painelPrincipal.Controls.Add(ConstruirCardMonitor(), 0, 5);

        var lblTituloLog = UiTheme.Rotulo("Detalhes", UiTheme.TextoFraco, UiTheme.FonteSecao, 2, 4);
        lblTituloLog.Dock = DockStyle.Fill;
        lblTituloLog.TextAlign = ContentAlignment.BottomLeft;
        _painelPrincipal.Controls.Add(lblTituloLog, 0, 6);

        _painelPrincipal.Controls.Add(ConstruirFiltroLog(), 0, 7);

        _txtLog = new TextBox
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Escurecer(UiTheme.Fundo, 0.01f),
            ForeColor = UiTheme.TextoFraco,
            BorderStyle = BorderStyle.FixedSingle,
            Font = UiTheme.FonteLog,
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Margin = new Padding(0, 2, 0, 0)
        };
        _painelPrincipal.Controls.Add(_txtLog, 0, 8);

        Controls.Add(_painelPrincipal);
        LogArquivoService.LimparAntigos(400);
        // Needs the date pickers and _txtLog to exist already, so it must stay after both are
        // built.
        AplicarFiltroLog(DateTime.Today, DateTime.Today, atualizarBotoes: true);
    }

    private Control ConstruirFiltroLog()
    {
        var barra = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Fundo,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0, 2, 0, 4)
        };

        _dtFiltroDe = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Width = 100,
            Value = DateTime.Today,
            Margin = new Padding(0, 2, 6, 0),
            CalendarFont = UiTheme.FontePequena,
            Font = UiTheme.FontePequena,
            Cursor = Cursors.Hand
        };
        _dtFiltroAte = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Width = 100,
            Value = DateTime.Today,
            Margin = new Padding(0, 2, 10, 0),
            CalendarFont = UiTheme.FontePequena,
            Font = UiTheme.FontePequena,
            Cursor = Cursors.Hand
        };

        var lblDe = UiTheme.Rotulo("De", UiTheme.TextoFraco, UiTheme.FontePequena, 0, 0);
        lblDe.Margin = new Padding(0, 6, 4, 0);
        var lblAte = UiTheme.Rotulo("até", UiTheme.TextoFraco, UiTheme.FontePequena, 0, 0);
        lblAte.Margin = new Padding(0, 6, 4, 0);

        _btnFiltroBuscar = UiTheme.BotaoGhost("Filtrar", UiTheme.Azul, 80, 28);
        _btnFiltroBuscar.Margin = new Padding(0, 0, 14, 0);
        _btnFiltroBuscar.Cursor = Cursors.Hand;
        // "Filtrar" applies the dates from the pickers with atualizarBotoes false, so the
        // quick-button colors are left exactly as they were.
        _btnFiltroBuscar.Click += (_, _) => AplicarFiltroLog(_dtFiltroDe.Value.Date, _dtFiltroAte.Value.Date, atualizarBotoes: false);

        _btnFiltroHoje = CriarBotaoFiltroRapido("Hoje", () => AplicarFiltroLog(DateTime.Today, DateTime.Today, atualizarBotoes: true));
        // Ranges are inclusive: "7 dias" starts at today minus 6, so it covers today plus the six
        // days before it. Likewise −29 gives 30 days, and "Tudo" reaches two years back.
        _btnFiltro7d = CriarBotaoFiltroRapido("7 dias", () => AplicarFiltroLog(DateTime.Today.AddDays(-6), DateTime.Today, atualizarBotoes: true));
        _btnFiltro30d = CriarBotaoFiltroRapido("30 dias", () => AplicarFiltroLog(DateTime.Today.AddDays(-29), DateTime.Today, atualizarBotoes: true));
        _btnFiltroTudo = CriarBotaoFiltroRapido("Tudo", () => AplicarFiltroLog(DateTime.Today.AddYears(-2), DateTime.Today, atualizarBotoes: true));

        barra.Controls.Add(lblDe);
        barra.Controls.Add(_dtFiltroDe);
        barra.Controls.Add(lblAte);
        barra.Controls.Add(_dtFiltroAte);
        barra.Controls.Add(_btnFiltroBuscar);
        barra.Controls.Add(_btnFiltroHoje);
        barra.Controls.Add(_btnFiltro7d);
        barra.Controls.Add(_btnFiltro30d);
        barra.Controls.Add(_btnFiltroTudo);
        return barra;
    }

    /// <summary>
    /// Creates one ghost-styled quick filter button. The action is kept in a closure, so each
    /// button recomputes DateTime.Today when it is clicked rather than when it was built.
    /// </summary>
    private Button CriarBotaoFiltroRapido(string texto, Action aoClicar)
    {
        var btn = UiTheme.BotaoGhost(texto, UiTheme.TextoFraco, 68, 28);
        btn.Margin = new Padding(0, 0, 6, 0);
        btn.Cursor = Cursors.Hand;
        btn.Click += (_, _) => aoClicar();
        return btn;
    }

    /// <summary>Mostra no log apenas as linhas de <paramref name="de"/> até <paramref name="ate"/> (inclusivo,
    /// ignorando horário do dia) e destaca o botão rápido ativo, só quando a chamada veio de um
    /// desses botões (atualizarBotoes) e não do "Filtrar" manual.</summary>
    private void AplicarFiltroLog(DateTime de, DateTime ate, bool atualizarBotoes)
    {
        _filtroLogDe = de;
        _filtroLogAte = ate;
        // Writing the values back into the pickers keeps them in sync when a quick button applied
        // the range.
        _dtFiltroDe.Value = de;
        _dtFiltroAte.Value = ate;

        if (atualizarBotoes)
        {
            foreach (var b in new[] { _btnFiltroHoje, _btnFiltro7d, _btnFiltro30d, _btnFiltroTudo })
                b.ForeColor = UiTheme.TextoFraco;

            // A quick button is highlighted only when both dates exactly equal its preset,
            // computed against the current day. Any other range, for example one typed by hand,
            // leaves all four buttons in the muted color.
            Button? ativo = de == DateTime.Today && ate == DateTime.Today ? _btnFiltroHoje
                : de == DateTime.Today.AddDays(-6) && ate == DateTime.Today ? _btnFiltro7d
                : de == DateTime.Today.AddDays(-29) && ate == DateTime.Today ? _btnFiltro30d
                : de == DateTime.Today.AddYears(-2) && ate == DateTime.Today ? _btnFiltroTudo
                : null;
            if (ativo != null) ativo.ForeColor = UiTheme.Verde;
        }

        // The end date is widened to the last second of that day. For example, until = 10/03
        // becomes 10/03 00:00 + 1 day − 1 s = 10/03 23:59:59, so entries logged late that day are
        // still included.
        var linhas = LogArquivoService.Ler(de, ate.AddDays(1).AddSeconds(-1));
        // The whole text box is replaced. An empty result shows a placeholder line, and each kept
        // line is prefixed with its day, month and time.
        _txtLog.Text = (linhas.Count == 0
            ? "(sem atividade registrada nesse intervalo)"
            : string.Join("\r\n", linhas.Select(l => $"[{l.Quando:dd/MM HH:mm:ss}] {l.Texto}"))) + "\r\n";
        // Moving the caret to the end and scrolling makes the newest entries visible.
        _txtLog.SelectionStart = _txtLog.Text.Length;
        _txtLog.ScrollToCaret();
    }

    private Control ConstruirCabecalho()
    {
        var faixa = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };

        _lblCliente = new Label { ForeColor = UiTheme.Texto, Font = UiTheme.FonteTitulo, Location = new Point(2, 4), AutoSize = true };
        _lblPlano = new Label { ForeColor = UiTheme.TextoFraco, Font = UiTheme.FontePequena, Location = new Point(2, 40), AutoSize = true };

        _chipPlano = UiTheme.Chip("—", UiTheme.Verde, UiTheme.PainelClaro, 0, 6);
        _chipPlano.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        var btnSair = UiTheme.BotaoGhost("Sair", UiTheme.Vermelho, 70, 26);
        btnSair.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSair.Cursor = Cursors.Hand;
        btnSair.Click += async (_, _) => await SairDaConta();

        faixa.Controls.Add(_lblCliente);
        faixa.Controls.Add(_lblPlano);
        faixa.Controls.Add(_chipPlano);
        faixa.Controls.Add(btnSair);

        // The header is laid out by hand from the right edge. "Sair" sits 2 px from the edge, and
        // the plan chip sits 10 px to its left, so the chip moves whenever its text changes width
        // and the header resizes.
        faixa.Resize += (_, _) =>
        {
            btnSair.Left = faixa.Width - btnSair.Width - 2;
            btnSair.Top = 4;
            _chipPlano.Left = btnSair.Left - _chipPlano.Width - 10;
            _chipPlano.Top = 7;
        };

        return faixa;
    }

    private Control ConstruirCardConfig()
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Painel, Margin = new Padding(0, 0, 0, 6) };
        card.Paint += (_, e) => DesenharBordaCard(card, e);

        var lblPasta = UiTheme.Rotulo("Pasta onde salvar os XMLs (opcional)", UiTheme.TextoFraco, UiTheme.FontePequena, 16, 12);
        // The box is read-only; the folder changes only through the "Alterar" and "Padrão"
        // buttons, which both save config and then refresh this text from PastaDestinoEfetiva.
        _txtPasta = new TextBox { Height = 28, ReadOnly = true, BackColor = UiTheme.PainelClaro, ForeColor = UiTheme.Texto, BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontePequena, Text = _config.PastaDestinoEfetiva };

        var btnEscolherPasta = UiTheme.BotaoGhost("Alterar", UiTheme.Texto, 80, 28);
        btnEscolherPasta.Cursor = Cursors.Hand;
        btnEscolherPasta.Click += (_, _) => EscolherPastaDestino();

        var btnPadraoPasta = UiTheme.BotaoGhost("Padrão", UiTheme.TextoFraco, 72, 28);
        btnPadraoPasta.Cursor = Cursors.Hand;
        btnPadraoPasta.Click += (_, _) => UsarPastaPadrao();

        var lblFreq = UiTheme.Rotulo("Verificar notas a cada:", UiTheme.TextoFraco, UiTheme.FontePequena, 16, 78);

        _cmbIntervalo = new ComboBox
        {
            Width = 150,
            Height = 26,
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = UiTheme.PainelClaro,
            ForeColor = UiTheme.Texto,
            Font = UiTheme.FontePequena,
            Cursor = Cursors.Hand
        };
        foreach (var op in OpcoesIntervalo) _cmbIntervalo.Items.Add(op.Texto);
        // The saved interval is looked up by its minutes. An unknown value selects index 0 on
        // screen but is not written back to config until the user picks an option.
        int idx = Array.FindIndex(OpcoesIntervalo, o => o.Minutos == _config.IntervaloDesejadoMinutos);
        _cmbIntervalo.SelectedIndex = idx >= 0 ? idx : 0;
        // The handler is attached after the initial SelectedIndex is set, so building the card
        // neither saves config nor updates the status text. Later changes save immediately and
        // refresh the monitor label.
        _cmbIntervalo.SelectedIndexChanged += (_, _) =>
        {
            _config.IntervaloDesejadoMinutos = OpcoesIntervalo[_cmbIntervalo.SelectedIndex].Minutos;
            _config.Salvar();
            AtualizarTextoMonitor();
        };

        var lblNota = new Label { Text = "Os XMLs originais são baixados para este computador. Nenhum conteúdo é enviado à rentaTra.", ForeColor = UiTheme.TextoFraco, Font = UiTheme.FontePequena, AutoSize = false, Height = 30 };

        _btnGoogleDrive = UiTheme.BotaoGhost("☁️ Conectar ao Google Drive para armazenar XMLs", UiTheme.Texto, 360, 32);
        _btnGoogleDrive.Cursor = Cursors.Hand;
        // The Drive button's initial look reflects a connection made in an earlier session;
        // ConectarGoogleDriveManualAsync switches the look later on.
        if (_driveService.EstaConectado())
        {
            _btnGoogleDrive.Text = "☁️ Google Drive Conectado e Ativo";
            _btnGoogleDrive.ForeColor = UiTheme.Verde;
            _btnGoogleDrive.FlatAppearance.BorderColor = UiTheme.Verde;
        }
        _btnGoogleDrive.Click += async (_, _) => await ConectarGoogleDriveManualAsync();

        card.Controls.AddRange(new Control[] { lblPasta, _txtPasta, btnEscolherPasta, btnPadraoPasta, lblFreq, _cmbIntervalo, lblNota, _btnGoogleDrive });

        // Positions are recalculated on every layout pass, working from the right edge. For
        // example, a card 800 px wide gives larguraCard 784, "Padrão" at x 712, "Alterar" at 624,
        // and a folder box 624−16−16 = 592 px wide.
        card.Layout += (_, _) =>
        {
            const int margem = 16;
            int larguraCard = card.Width - margem;

            btnPadraoPasta.Location = new Point(larguraCard - btnPadraoPasta.Width, 34);
            btnEscolherPasta.Location = new Point(btnPadraoPasta.Left - btnEscolherPasta.Width - 8, 34);
            _txtPasta.Location = new Point(margem, 34);
            _txtPasta.Width = Math.Max(10, btnEscolherPasta.Left - margem - 16);

            lblFreq.Location = new Point(margem, 78);
            _cmbIntervalo.Location = new Point(lblFreq.Right + 12, 75);
            lblNota.Location = new Point(_cmbIntervalo.Right + 16, 78);
            lblNota.Width = Math.Max(10, larguraCard - lblNota.Left);

            _btnGoogleDrive.Location = new Point(margem, 114);
        };

        return card;
    }

    /// <summary>
    /// The same button connects and disconnects. When Drive is already connected it only offers to
    /// disconnect, and a "No" answer changes nothing. Otherwise it runs the connect flow: on
    /// success the button turns green, and on any exception a dialog shows the message and the
    /// button text is reset.
    /// </summary>
    private async Task ConectarGoogleDriveManualAsync()
    {
        if (_driveService.EstaConectado())
        {
            if (MessageBox.Show("O Google Drive já está conectado.\n\nDeseja desconectar para vincular uma nova conta?", "rentaTra Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _driveService.Desconectar();
                _btnGoogleDrive.Text = "☁️ Conectar ao Google Drive para armazenar XMLs";
                _btnGoogleDrive.ForeColor = UiTheme.Texto;
                _btnGoogleDrive.FlatAppearance.BorderColor = UiTheme.Borda;
                AdicionarLog("☁️ Conta do Google Drive desconectada.");
            }
            return;
        }

        try
        {
            _btnGoogleDrive.Enabled = false;
            _btnGoogleDrive.Text = "Conectando...";
            await _driveService.ConectarAsync();
            AdicionarLog("☁️ Conta do Google Drive vinculada com sucesso!");
            _btnGoogleDrive.Text = "☁️ Google Drive Conectado e Ativo";
            _btnGoogleDrive.ForeColor = UiTheme.Verde;
            _btnGoogleDrive.FlatAppearance.BorderColor = UiTheme.Verde;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Erro no Google Drive", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _btnGoogleDrive.Text = "☁️ Conectar ao Google Drive para armazenar XMLs";
        }
        finally { _btnGoogleDrive.Enabled = true; }
    }

    private Control ConstruirBarraAcoes()
    {
        var painel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Fundo,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0, 6, 0, 6)
        };

        _btnInserirEmpresa = UiTheme.Botao("Inserir empresa", UiTheme.Verde, UiTheme.Fundo, 150, 36);
        _btnInserirEmpresa.Margin = new Padding(0, 0, 10, 0);
        _btnInserirEmpresa.Cursor = Cursors.Hand;
        _btnInserirEmpresa.Click += async (_, _) => await AbrirInserirEmpresaAsync();

        _btnRemoverEmpresa = UiTheme.BotaoGhost("Remover", UiTheme.Texto, 110, 36);
        _btnRemoverEmpresa.Margin = new Padding(0, 0, 10, 0);
        _btnRemoverEmpresa.Cursor = Cursors.Hand;
        _btnRemoverEmpresa.Click += async (_, _) => await RemoverEmpresaSelecionadaAsync();

        _btnVerificarAgora = UiTheme.Botao("Verificar agora", UiTheme.Azul, Color.White, 150, 36);
        _btnVerificarAgora.Margin = new Padding(0, 0, 10, 0);
        _btnVerificarAgora.Cursor = Cursors.Hand;
        // ExecutarComFeedback shows "Verificando..." during the round. If a round is already
        // running, VerificarTodasElegiveisAsync returns at once and the button text is restored
        // straight away.
        _btnVerificarAgora.Click += async (_, _) => await ExecutarComFeedback(_btnVerificarAgora, "Verificando...", () => VerificarTodasElegiveisAsync(forcarTodas: false));

        // Diferente do botão normal, que segue o NSU da última vez, isso aqui sempre começa do zero
        // (NSU = 0) para a empresa selecionada.
        _btnVerificarUltimos90 = UiTheme.BotaoGhost("Últimos 90 dias", UiTheme.Texto, 150, 36);
        _btnVerificarUltimos90.Cursor = Cursors.Hand;
        // The 90-day query also goes through ExecutarComFeedback, so its button is disabled until
        // the selected company's full run ends.
        _btnVerificarUltimos90.Click += async (_, _) => await ExecutarComFeedback(_btnVerificarUltimos90, "Consultando...", VerificarUltimos90DiasSelecionadaAsync);

        painel.Controls.Add(_btnInserirEmpresa);
        painel.Controls.Add(_btnRemoverEmpresa);
        painel.Controls.Add(_btnVerificarAgora);
        painel.Controls.Add(_btnVerificarUltimos90);
        return painel;
    }

    private Control ConstruirTabela()
    {
        _lstEmpresas = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            BackColor = UiTheme.Painel,
            ForeColor = UiTheme.Texto,
            BorderStyle = BorderStyle.None,
            MultiSelect = false,
            Font = UiTheme.FontePequena,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            OwnerDraw = true,
            Cursor = Cursors.Hand
        };
        // A 1×44 image list sets the row height of the details view to 44 px. The image itself is
        // never drawn, because painting is fully owner-drawn.
        var imagemLinha = new ImageList { ImageSize = new Size(1, 44) };
        _lstEmpresas.SmallImageList = imagemLinha;
        _lstEmpresas.Columns.Add("CNPJ", 140);
        _lstEmpresas.Columns.Add("Razão Social", 220);
        _lstEmpresas.Columns.Add("Certificado", 100);
        _lstEmpresas.Columns.Add("Ciência", 90);
        _lstEmpresas.Columns.Add("NF-e", 110);
        _lstEmpresas.Columns.Add("NFS-e", 110);
        _lstEmpresas.Columns.Add("CT-e", 110);
        _lstEmpresas.Columns.Add("Ação", 80);

        _lstEmpresas.DrawColumnHeader += DesenharCabecalhoTabela;
        // Setting DrawDefault to false on items, together with the DrawSubItem handler, means
        // every cell, the first column included, is painted by DesenharCelulaTabela.
        _lstEmpresas.DrawItem += (_, e) => e.DrawDefault = false;
        _lstEmpresas.DrawSubItem += DesenharCelulaTabela;

        // A single click opens the editor only on the "Ação" column. The column is found by its
        // header text, which DesenharCelulaTabela also matches, so renaming that header changes
        // both.
        _lstEmpresas.MouseClick += async (_, e) =>
        {
            var hit = _lstEmpresas.HitTest(e.Location);
            if (hit.Item == null || hit.SubItem == null) return;
            int colunaIndex = hit.Item.SubItems.IndexOf(hit.SubItem);
            if (_lstEmpresas.Columns[colunaIndex].Text != "Ação") return;
            await AbrirEditarEmpresaAsync(hit.Item);
        };

        // A double-click anywhere on a row edits the selected company, using the same path as the
        // "Editar" cell but without the column check.
        _lstEmpresas.DoubleClick += async (_, _) => await AbrirEditarEmpresaAsync();

        // Dica flutuante pra ver o conteúdo inteiro de células cujo texto foi cortado pela largura da
        // coluna — só aparece quando o texto realmente não cabe.
        _lstEmpresas.MouseMove += (_, e) =>
        {
            var hit = _lstEmpresas.HitTest(e.Location);
            if (hit.Item == null || hit.SubItem == null)
            {
                if (_celulaComDica != (-1, -1))
                {
                    _dicaTabela.Hide(_lstEmpresas);
                    _celulaComDica = (-1, -1);
                }
                return;
            }

            int linha = hit.Item.Index;
            int coluna = hit.Item.SubItems.IndexOf(hit.SubItem);
            // When the pointer stays in the same cell, the handler returns here, so the tip is
            // neither hidden nor re-measured on every mouse move.
            if (linha == _celulaComDica.Linha && coluna == _celulaComDica.Coluna) return;

            _celulaComDica = (linha, coluna);
            string texto = hit.SubItem.Text;
            // A cell counts as cut when its measured text is wider than the cell minus 16 px,
            // which leaves room for the left and right padding used when drawing.
            bool cortou = TextRenderer.MeasureText(texto, UiTheme.FontePequena).Width > hit.SubItem.Bounds.Width - 16;

            _dicaTabela.Hide(_lstEmpresas);
            if (cortou && !string.IsNullOrEmpty(texto))
                _dicaTabela.Show(texto, _lstEmpresas, e.X + 12, e.Y + 20, 6000);
        };

        // Leaving the list hides the tip and resets the tracked cell, so re-entering the same cell
        // shows the tip again.
        _lstEmpresas.MouseLeave += (_, _) =>
        {
            _dicaTabela.Hide(_lstEmpresas);
            _celulaComDica = (-1, -1);
        };

        // Column 5 (NFS-e) absorbs the leftover width. For example, with a 1100 px client area,
        // the other columns total 140+220+100+90+110+110+80 = 850, so NFS-e becomes 250 px wide.
        // Nothing changes when 20 px or less is left over, and the column never shrinks below 100
        // px.
        _lstEmpresas.Resize += (_, _) =>
        {
            int larguraFixa = 0;
            for (int i = 0; i < _lstEmpresas.Columns.Count; i++)
                if (i != 5) larguraFixa += _lstEmpresas.Columns[i].Width;
            int sobra = _lstEmpresas.ClientSize.Width - larguraFixa;
            if (sobra > 20) _lstEmpresas.Columns[5].Width = Math.Max(100, sobra);
        };

        _lblTabelaVazia = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Nenhuma empresa cadastrada ainda.\nClique em \"Inserir empresa\" acima para começar a monitorar.",
            ForeColor = UiTheme.TextoFraco,
            Font = UiTheme.FonteCorpo,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = UiTheme.Painel,
            Visible = false
        };

        // The empty-state label is stacked on top of the list in the same panel.
        // RenderizarListaEmpresas only toggles its visibility, so the list stays in place
        // underneath.
        var palco = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Painel };
        palco.Controls.Add(_lstEmpresas);
        palco.Controls.Add(_lblTabelaVazia);
        _lblTabelaVazia.BringToFront();
        return palco;
    }

    /// <summary>
    /// The status card holds a blinking dot and the monitor text. The label is resized by hand to
    /// fill the card, apart from the 50 px taken by the dot area.
    /// </summary>
    private Control ConstruirCardMonitor()
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Painel, Margin = new Padding(0, 4, 0, 4) };
        card.Paint += (_, e) => DesenharBordaCard(card, e);

        var pulso = new Panel { Location = new Point(16, 18), Width = 12, Height = 12, BackColor = UiTheme.Verde };
        UiTheme.Arredondar(pulso, 6);
        // The dot alternates every 900 ms between the theme green and a darker shade; this timer
        // is separate from the monitor timer and runs from construction onward.
        var timerPulso = new System.Windows.Forms.Timer { Interval = 900 };
        bool aceso = true;
        timerPulso.Tick += (_, _) =>
        {
            aceso = !aceso;
            pulso.BackColor = aceso ? UiTheme.Verde : UiTheme.Escurecer(UiTheme.Verde, 0.18f);
        };
        timerPulso.Start();

        _lblStatusMonitor = new Label { ForeColor = UiTheme.Texto, Font = UiTheme.FontePequena, Location = new Point(38, 0), TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom };

        card.Controls.Add(pulso);
        card.Controls.Add(_lblStatusMonitor);

        card.Resize += (_, _) =>
        {
            _lblStatusMonitor.Width = card.Width - 50;
            _lblStatusMonitor.Height = card.Height;
        };

        // Fills the label right away with the saved interval, before any round has run.
        AtualizarTextoMonitor();
        return card;
    }

    /// <summary>
    /// Draws a rounded 12 px border inside the card's bounds. The width and height are reduced by 1
    /// so the right and bottom edges fall inside the painted area.
    /// </summary>
    private static void DesenharBordaCard(Control card, PaintEventArgs e)
    {
        using var caminho = UiTheme.CaminhoArredondado(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12);
        using var pen = new Pen(UiTheme.Borda);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.DrawPath(pen, caminho);
    }

    private void DesenharCabecalhoTabela(object? sender, DrawListViewColumnHeaderEventArgs e)
    {
        using var bg = new SolidBrush(UiTheme.PainelClaro);
        e.Graphics.FillRectangle(bg, e.Bounds);
        TextRenderer.DrawText(e.Graphics, e.Header!.Text, UiTheme.FontePequena, e.Bounds, UiTheme.TextoFraco, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.LeftAndRightPadding);
    }

    /// <summary>
    /// Rows alternate between the panel color and a slightly darker shade, and a selected row uses
    /// the light panel color. The "Ação" column gets a drawn button instead of text; every other
    /// cell is drawn as single-line text with an ellipsis.
    /// </summary>
    private void DesenharCelulaTabela(object? sender, DrawListViewSubItemEventArgs e)
    {
        using (var bgRow = new SolidBrush(e.Item!.Selected ? UiTheme.PainelClaro : (e.ItemIndex % 2 == 0 ? UiTheme.Painel : UiTheme.Escurecer(UiTheme.Painel, 0.012f))))
            e.Graphics.FillRectangle(bgRow, e.Bounds);

        if (e.Header!.Text == "Ação")
        {
            const int altBotao = 28;
            int yBotao = e.Bounds.Y + (e.Bounds.Height - altBotao) / 2;
            var botao = new Rectangle(e.Bounds.X + 6, yBotao, e.Bounds.Width - 12, altBotao);
            using var bgBotao = new SolidBrush(UiTheme.PainelClaro);
            using var borda = new Pen(UiTheme.Borda);
            using var caminho = UiTheme.CaminhoArredondado(botao, 4);
            e.Graphics.FillPath(bgBotao, caminho);
            e.Graphics.DrawPath(borda, caminho);
            TextRenderer.DrawText(e.Graphics, "Editar", UiTheme.FontePequena, botao, UiTheme.Azul, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        string conteudo = e.SubItem!.Text;
        var cor = e.SubItem.ForeColor;
        // A sub-item whose color was never set, or is plain black, is drawn in the theme text
        // color, so only the status columns colored in RenderizarListaEmpresas stand out.
        if (cor.IsEmpty || cor == Color.Black) cor = UiTheme.Texto;
        TextRenderer.DrawText(e.Graphics, conteudo, UiTheme.FontePequena, e.Bounds, cor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.LeftAndRightPadding);
    }

    // ---------------------------------------------------------------------
    // AÇÕES
    // ---------------------------------------------------------------------

    private void EscolherPastaDestino()
    {
        // The dialog opens at the folder in use now. Only an OK result changes config, refreshes
        // the text box and logs the new path.
        using var dialogo = new FolderBrowserDialog
        {
            Description = "Escolha a pasta onde os XMLs baixados serão salvos",
            SelectedPath = _config.PastaDestinoEfetiva,
            ShowNewFolderButton = true
        };
        if (dialogo.ShowDialog() == DialogResult.OK)
        {
            _config.PastaDestinoXmls = dialogo.SelectedPath;
            _config.Salvar();
            _txtPasta.Text = _config.PastaDestinoEfetiva;
            AdicionarLog($"📁 Pasta de destino: {_config.PastaDestinoEfetiva}");
        }
    }

    private void UsarPastaPadrao()
    {
        // Null clears the custom folder, and PastaDestinoEfetiva then resolves to the default path
        // that is shown and logged.
        _config.PastaDestinoXmls = null;
        _config.Salvar();
        _txtPasta.Text = _config.PastaDestinoEfetiva;
        AdicionarLog($"📁 Usando a pasta padrão: {_config.PastaDestinoEfetiva}");
    }

    private void MostrarLogin()
    {
        _painelLogin.Visible = true;
        _painelPrincipal.Visible = false;
    }

    private void MostrarPrincipal()
    {
        _painelLogin.Visible = false;
        _painelPrincipal.Visible = true;
    }

    /// <summary>
    /// The timer stops first so no new round can start during sign-out. The machine release gets at
    /// most 3 seconds through WhenAny, and its failures are swallowed. After that the ids are
    /// cleared; a run already in progress keeps the copies it read at its start.
    /// </summary>
    private async Task SairDaConta()
    {
        PararTimerMonitor();

        try { await Task.WhenAny(LiberarMaquinaAoSairAsync(), Task.Delay(3000)); }
        catch { }

        _clienteId = null;
        _maquinaId = null;
        _ultimoRegistroMaquina = null;

        // Sign-out always forgets the stored credentials and unticks "keep connected", so the next
        // start shows the login with no automatic attempt.
        _config.LimparCredenciais();
        _config.Salvar();

        _txtSenha.Text = "";
        _chkManterConectado.Checked = false;
        MostrarLogin();
    }

    /// <summary>
    /// With UseShellExecute set, the address is handed to the shell, which opens it in the default
    /// browser. Any failure is swallowed, so a click does nothing in that case.
    /// </summary>
    private static void AbrirUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { /* melhor esforço */ }
    }

    /// <summary>
    /// FirstOrDefault on the tuple array yields a default tuple whose Texto is null when the saved
    /// minutes match no option, and "1h10" is shown then. The null check on the label covers calls
    /// made before the monitor card exists.
    /// </summary>
    private void AtualizarTextoMonitor()
    {
        var opcao = OpcoesIntervalo.FirstOrDefault(o => o.Minutos == _config.IntervaloDesejadoMinutos);
        string intervaloTexto = string.IsNullOrEmpty(opcao.Texto) ? "1h10" : opcao.Texto;
        string ultima = _ultimaVerificacaoAutomatica.HasValue
            ? $" · Última verificação: {_ultimaVerificacaoAutomatica.Value:HH:mm:ss}"
            : "";
        if (_lblStatusMonitor != null)
            _lblStatusMonitor.Text = $"Monitor ativo — confere a cada 1 minuto se alguma empresa está liberada. Cada empresa é reconsultada no máximo a cada {intervaloTexto} (proteção contra bloqueio da SEFAZ).{ultima}";
    }

    /// <summary>
    /// When called off the UI thread, the method reruns itself on the UI thread through Invoke and
    /// waits there. Every line is written to the day's log file first; the text box only gets it
    /// when the current filter includes today.
    /// </summary>
    private void AdicionarLog(string linha)
    {
        if (_txtLog.InvokeRequired)
        {
            _txtLog.Invoke(() => AdicionarLog(linha));
            return;
        }
        var agora = DateTime.Now;
        // Sempre grava no arquivo do dia (para o filtro de histórico), mesmo que o
        // usuário esteja vendo outro intervalo — assim não perde nada quando volta para "Hoje".
        LogArquivoService.Gravar(agora, linha);

        // Só anexa na tela se o intervalo selecionado cobre o dia de hoje. Se ele estiver olhando outro
        // intervalo passado, fica só no arquivo.
        if (_filtroLogDe <= DateTime.Today && DateTime.Today <= _filtroLogAte)
        {
            _txtLog.AppendText($"[{agora:HH:mm:ss}] {linha}\r\n");
            _txtLog.SelectionStart = _txtLog.Text.Length;
            _txtLog.ScrollToCaret();
        }
    }

    /// <summary>
    /// A null license leaves the plan chip unchanged and returns before the company list loads, so
    /// the table stays empty until a later refresh. An inactive license still loads the companies
    /// but disables "Inserir empresa".
    /// </summary>
    private async Task CarregarDadosClienteAsync(string nome)
    {
        _lblCliente.Text = "Olá, " + nome;
        var licenca = await _api.VerificarLicencaAsync(_clienteId!.Value);
        if (licenca == null)
        {
            _lblPlano.Text = "Não foi possível carregar o status da licença.";
            return;
        }

        _chipPlano.Text = $"  {licenca.Plano} · {licenca.Status}  ";
        _chipPlano.ForeColor = licenca.LicencaAtiva ? UiTheme.Verde : UiTheme.Vermelho;
        _lblPlano.Text = $"CNPJs: {licenca.CnpjsAtivos}/{licenca.LimiteCnpjs}   ·   Máquinas: {licenca.MaquinasAtivas}/{licenca.LimiteMaquinas}";
        _btnInserirEmpresa.Enabled = licenca.LicencaAtiva;
        if (!licenca.LicencaAtiva)
            AdicionarLog("⛔ Licença inativa: " + licenca.Mensagem);

        await AtualizarListaEmpresasAsync();
    }

    /// <summary>
    /// The button's earlier Enabled state is restored, not forced to true, so a button that was
    /// disabled before the action stays disabled afterwards, even if the action throws.
    /// </summary>
    private static async Task ExecutarComFeedback(Button botao, string textoCarregando, Func<Task> acao)
    {
        string textoOriginal = botao.Text;
        bool habilitadoOriginal = botao.Enabled;
        botao.Enabled = false;
        botao.Text = textoCarregando;
        try { await acao(); }
        finally { botao.Text = textoOriginal; botao.Enabled = habilitadoOriginal; }
    }

    /// <summary>
    /// Replaces the cached list with the server's answer and redraws. The per-type flags used by
    /// the monitor (PodeConsultar, next time, last NSU) come only from this refresh.
    /// </summary>
    private async Task AtualizarListaEmpresasAsync()
    {
        _cnpjs = await _api.ListarCnpjsAsync(_clienteId!.Value);
        RenderizarListaEmpresas();
    }

    /// <summary>
    /// The table is rebuilt from scratch on every call, and the call is marshalled to the UI thread
    /// when needed. The certificate store is read once per rebuild, and the selection is restored
    /// by matching the CNPJ kept in each item's Tag.
    /// </summary>
    private void RenderizarListaEmpresas()
    {
        if (_lstEmpresas.InvokeRequired)
        {
            _lstEmpresas.Invoke(RenderizarListaEmpresas);
            return;
        }

        _lblTabelaVazia.Visible = _cnpjs.Count == 0;

        // Lê os certificados disponíveis uma vez só para a lista inteira, em vez de uma vez por linha.
        var certs = rentaTra.Services.CertificadoStore.ListarDisponiveis();

        string? cnpjSelecionadoAntes = _lstEmpresas.SelectedItems.Count > 0 ? (string)_lstEmpresas.SelectedItems[0].Tag! : null;
        _lstEmpresas.Items.Clear();
        foreach (var empresa in _cnpjs)
        {
            bool certOk = EncontrarCertificadoParaCnpj(certs, empresa.Cnpj) != null;
            var item = new ListViewItem(FormatarCnpj(empresa.Cnpj)) { Tag = empresa.Cnpj };
            item.SubItems.Add(empresa.RazaoSocial ?? "-");
            // Add returns the new sub-item, so its ForeColor is set in the same statement. This is
            // the color DesenharCelulaTabela later uses for the status text.
            item.SubItems.Add(certOk ? "OK" : "não encontrado").ForeColor = certOk ? UiTheme.Verde : UiTheme.Vermelho;
            item.SubItems.Add(empresa.ManifestarCienciaAutomatica ? "Automática" : "Manual").ForeColor = empresa.ManifestarCienciaAutomatica ? UiTheme.Verde : UiTheme.Amarelo;
            item.SubItems.Add(TextoStatusTipo(empresa.MonitorarNFe, empresa.PodeConsultarNFeAgora, empresa.ProximaConsultaPermitidaNFe)).ForeColor = CorStatusTipo(empresa.MonitorarNFe, empresa.PodeConsultarNFeAgora);
            item.SubItems.Add(TextoStatusTipo(empresa.MonitorarNFSe, empresa.PodeConsultarNFSeAgora, empresa.ProximaConsultaPermitidaNFSe)).ForeColor = CorStatusTipo(empresa.MonitorarNFSe, empresa.PodeConsultarNFSeAgora);
            item.SubItems.Add(TextoStatusTipo(empresa.MonitorarCTe, empresa.PodeConsultarCTeAgora, empresa.ProximaConsultaPermitidaCTe)).ForeColor = CorStatusTipo(empresa.MonitorarCTe, empresa.PodeConsultarCTeAgora);
            // The "Ação" cell is left empty on purpose, because its "Editar" button is painted in
            // DesenharCelulaTabela.
            item.SubItems.Add("");
            _lstEmpresas.Items.Add(item);
            if (empresa.Cnpj == cnpjSelecionadoAntes) item.Selected = true;
        }
    }

    /// <summary>
    /// Keeps only the digits and masks them when there are exactly 14. For example,
    /// "12345678000190" becomes "12.345.678/0001-90"; any other length returns the input unchanged.
    /// </summary>
    private static string FormatarCnpj(string cnpj)
    {
        var digitos = new string(cnpj.Where(char.IsDigit).ToArray());
        return digitos.Length == 14
            ? $"{digitos[..2]}.{digitos[2..5]}.{digitos[5..8]}/{digitos[8..12]}-{digitos[12..]}"
            : cnpj;
    }

    private static Color CorStatusTipo(bool monitorando, bool podeAgora)
    {
        if (!monitorando) return UiTheme.TextoFraco;
        return podeAgora ? UiTheme.Verde : UiTheme.Amarelo;
    }

    /// <summary>
    /// Checks run in order: type off, then no scheduled time ("first check"), then allowed now, and
    /// otherwise the minutes left, rounded up with a floor of 1. For example, 90 s left gives
    /// ceil(1.5) = 2, so "aguarda 2 min"; 10 s, or a time already past, shows 1.
    /// </summary>
    private static string TextoStatusTipo(bool monitorando, bool podeAgora, DateTime? proximaConsulta)
    {
        if (!monitorando) return "desligado";
        if (!proximaConsulta.HasValue) return "pronto (1ª verificação)";
        if (podeAgora) return "pronto";
        var faltante = proximaConsulta.Value - DateTime.UtcNow;
        int minutos = Math.Max(1, (int)Math.Ceiling(faltante.TotalMinutes));
        return $"aguarda {minutos} min";
    }

    /// <summary>
    /// A new company is registered, the list is reloaded, and the company is processed once at once
    /// through the same guarded path as the monitor. Nothing runs when the server refuses the CNPJ,
    /// or when the returned list has no entry whose CNPJ string matches the dialog's.
    /// </summary>
    private async Task AbrirInserirEmpresaAsync()
    {
        using var dialogo = new DialogoInserirEmpresa(null, null, true, true, true, false);
        if (dialogo.ShowDialog(FindForm()) != DialogResult.OK) return;

        var resultado = await _api.AdicionarCnpjAsync(_clienteId!.Value, dialogo.CnpjResultado, dialogo.RazaoSocialResultado, dialogo.MonitorarNFeResultado, dialogo.MonitorarNFSeResultado, dialogo.ManifestarAutomaticaResultado, dialogo.MonitorarCTeResultado);
        if (!resultado.Sucesso)
        {
            MessageBox.Show(resultado.Mensagem, "rentaTra Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        AdicionarLog($"✅ Empresa {dialogo.CnpjResultado} cadastrada.");
        await AtualizarListaEmpresasAsync();

        var empresa = _cnpjs.FirstOrDefault(c => c.Cnpj == dialogo.CnpjResultado);
        if (empresa == null) return;

        AdicionarLog($"🔍 Iniciando primeira verificação...");
        await ProcessarComSemaforoAsync(empresa);
        RenderizarListaEmpresas();
    }

    /// <summary>
    /// The item comes from the "Editar" click, or failing that from the current selection. It is
    /// looked up in the cached list by the CNPJ in its Tag. The CNPJ itself cannot change here,
    /// since AtualizarCnpjAsync is keyed by the original value.
    /// </summary>
    private async Task AbrirEditarEmpresaAsync(ListViewItem? item = null)
    {
        item ??= _lstEmpresas.SelectedItems.Count > 0 ? _lstEmpresas.SelectedItems[0] : null;
        if (item == null) return;
        string cnpj = (string)item.Tag!;
        var empresa = _cnpjs.FirstOrDefault(c => c.Cnpj == cnpj);
        if (empresa == null) return;

        using var dialogo = new DialogoInserirEmpresa(empresa.Cnpj, empresa.RazaoSocial, empresa.MonitorarNFe, empresa.MonitorarNFSe, empresa.ManifestarCienciaAutomatica, empresa.MonitorarCTe);
        if (dialogo.ShowDialog(FindForm()) != DialogResult.OK) return;

        var resultado = await _api.AtualizarCnpjAsync(_clienteId!.Value, cnpj, dialogo.RazaoSocialResultado, dialogo.MonitorarNFeResultado, dialogo.MonitorarNFSeResultado, dialogo.ManifestarAutomaticaResultado, dialogo.MonitorarCTeResultado);
        if (!resultado.Sucesso)
        {
            AdicionarLog($"⛔ Não foi possível salvar as edições de {cnpj}: {resultado.Mensagem}");
            return;
        }

        AdicionarLog($"✅ Configurações da empresa {FormatarCnpj(cnpj)} atualizadas com sucesso.");
        await AtualizarListaEmpresasAsync();
    }

    /// <summary>
    /// Removal asks for confirmation, logs either the success or the server's message, and reloads
    /// the list in both cases.
    /// </summary>
    private async Task RemoverEmpresaSelecionadaAsync()
    {
        if (_lstEmpresas.SelectedItems.Count == 0)
        {
            MessageBox.Show("Selecione uma empresa na lista.", "rentaTra Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string cnpj = (string)_lstEmpresas.SelectedItems[0].Tag!;
        if (MessageBox.Show($"Remover {FormatarCnpj(cnpj)} do monitoramento?", "rentaTra Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        var resultado = await _api.RemoverCnpjAsync(_clienteId!.Value, cnpj);
        AdicionarLog(resultado.Sucesso ? $"🗑️ {cnpj} removido." : $"⛔ Falha ao remover {cnpj}: {resultado.Mensagem}");
        await AtualizarListaEmpresasAsync();
    }

    // ---------------------------------------------------------------------
    // MONITORAMENTO AUTOMÁTICO (timer + rotina de consulta)
    // ---------------------------------------------------------------------

    private void IniciarTimerMonitor()
    {
        // Any earlier timer is stopped and disposed first, so signing in again does not leave two
        // timers ticking.
        _timerMonitor?.Stop();
        _timerMonitor?.Dispose();
        _timerMonitor = new System.Windows.Forms.Timer { Interval = INTERVALO_VERIFICACAO_TIMER_MS };
        // A tick first renews the machine slot when it is due, then starts a round. The Windows
        // Forms timer keeps ticking while this async handler awaits, and overlapping rounds are
        // rejected by _rodadaEmAndamento.
        _timerMonitor.Tick += async (_, _) =>
        {
            await RenovarVagaMaquinaAsync();
            await VerificarTodasElegiveisAsync(forcarTodas: false);
        };
        _timerMonitor.Start();
    }

    private void PararTimerMonitor()
    {
        _timerMonitor?.Stop();
        _timerMonitor?.Dispose();
        _timerMonitor = null;
    }

    /// <summary>
    /// Skips renewal while signed out or within 45 minutes of the last success. A failed renewal
    /// leaves the timestamp untouched, so the next one-minute tick tries again.
    /// </summary>
    private async Task RenovarVagaMaquinaAsync()
    {
        if (_clienteId == null) return;
        if (_ultimoRegistroMaquina.HasValue && DateTime.UtcNow - _ultimoRegistroMaquina.Value < TimeSpan.FromMinutes(MINUTOS_RENOVAR_VAGA_MAQUINA))
            return;

        var registro = await _api.RegistrarMaquinaAsync(_clienteId.Value, _maquinaIdentificador, Environment.MachineName, "3.0-Pro");
        if (registro.Sucesso)
        {
            _maquinaId = registro.MaquinaId;
            _ultimoRegistroMaquina = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Releases this machine's slot on the server when both ids are set. Any exception from the
    /// call is swallowed, so callers such as SairDaConta never see a failure.
    /// </summary>
    public async Task LiberarMaquinaAoSairAsync()
    {
        if (_clienteId == null || _maquinaId == null) return;
        try { await _api.DesautorizarMaquinaAsync(_clienteId.Value, _maquinaId.Value); }
        catch { }
    }

    /// <summary>
    /// The selected company must have at least one type allowed now. After that, forcarDesdeZero
    /// makes VerificarEmpresaAsync run every monitored type from NSU 0, including types still in
    /// their waiting period.
    /// </summary>
    private async Task VerificarUltimos90DiasSelecionadaAsync()
    {
        if (_lstEmpresas.SelectedItems.Count == 0)
        {
            MessageBox.Show("Selecione uma empresa na lista.", "rentaTra Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string cnpj = (string)_lstEmpresas.SelectedItems[0].Tag!;
        var empresa = _cnpjs.FirstOrDefault(c => c.Cnpj == cnpj);
        if (empresa == null) return;

        if (!empresa.PodeConsultarNFeAgora && !empresa.PodeConsultarNFSeAgora && !empresa.PodeConsultarCTeAgora)
        {
            MessageBox.Show("Esta empresa ainda está no período mínimo de espera entre consultas à SEFAZ (proteção contra bloqueio). Veja a coluna de status na lista.", "rentaTra Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        AdicionarLog($"🔁 {cnpj}: reconsultando os últimos 90 dias do zero (NSU = 0)...");
        await ProcessarComSemaforoAsync(empresa, forcarDesdeZero: true);
        RenderizarListaEmpresas();
    }

    /// <summary>
    /// The list is refreshed before filtering, so eligibility uses the server's current flags. One
    /// task is started per company that has an eligible type; the table and status text are updated
    /// only after all of them finish.
    /// </summary>
    private async Task VerificarTodasElegiveisAsync(bool forcarTodas)
    {
        if (_clienteId == null || _rodadaEmAndamento) return;
        _rodadaEmAndamento = true;
        try
        {
            await AtualizarListaEmpresasAsync();
            var tarefas = new List<Task>();
            foreach (var empresa in _cnpjs)
            {
                bool nfeOk = empresa.MonitorarNFe && (forcarTodas || empresa.PodeConsultarNFeAgora);
                bool nfseOk = empresa.MonitorarNFSe && (forcarTodas || empresa.PodeConsultarNFSeAgora);
                bool cteOk = empresa.MonitorarCTe && (forcarTodas || empresa.PodeConsultarCTeAgora);
                if (!nfeOk && !nfseOk && !cteOk) continue;

                // The tasks start right away. The semaphore inside ProcessarComSemaforoAsync is
                // what limits them to six companies querying at the same time.
                tarefas.Add(ProcessarComSemaforoAsync(empresa));
            }
            await Task.WhenAll(tarefas);

            _ultimaVerificacaoAutomatica = DateTime.Now;
            AtualizarTextoMonitor();
            RenderizarListaEmpresas();
        }
        finally { _rodadaEmAndamento = false; }
    }

    /// <summary>
    /// The CNPJ is claimed in the set under the lock before the semaphore is awaited, so a
    /// duplicate is rejected even while the first call is still queued. The claim is released in
    /// the outer finally, whether the run succeeds or throws.
    /// </summary>
    private async Task ProcessarComSemaforoAsync(ApiClient.CnpjInfo empresa, bool forcarDesdeZero = false)
    {
        lock (_lockCnpjsEmProcessamento)
        {
            if (!_cnpjsEmProcessamento.Add(empresa.Cnpj))
            {
                AdicionarLog($"⏳ {empresa.Cnpj}: já está sendo processado agora (por outra rotina) — pulando pra evitar consulta duplicada na SEFAZ.");
                return;
            }
        }
        try
        {
            await _semaforoEmpresas.WaitAsync();
            try { await VerificarEmpresaAsync(empresa, forcarDesdeZero); }
            finally { _semaforoEmpresas.Release(); }
        }
        finally
        {
            lock (_lockCnpjsEmProcessamento) { _cnpjsEmProcessamento.Remove(empresa.Cnpj); }
        }
    }

    /// <summary>
    /// Procura entre os certificados deste computador um cujo CNPJ tenha a mesma raiz (os 8 primeiros
    /// dígitos) do CNPJ da empresa — assim uma filial usa o certificado da matriz.
    /// </summary>
    private static rentaTra.Services.CertificadoStore.CertInfo? EncontrarCertificadoParaCnpj(List<rentaTra.Services.CertificadoStore.CertInfo> certs, string cnpj)
    {
        // Only the 8-digit root is compared, so a branch matches its head office's certificate.
        // For example, 12345678000190 and 12345678000271 share the root 12345678. The first
        // certificate with a matching root wins; fewer than 8 digits returns null.
        var cnpjDigitos = new string(cnpj.Where(char.IsDigit).ToArray());
        if (cnpjDigitos.Length < 8) return null;
        var raizAlvo = cnpjDigitos[..8];
        return certs.FirstOrDefault(c => !string.IsNullOrEmpty(c.Cnpj) && c.Cnpj.Length >= 8 && c.Cnpj[..8] == raizAlvo);
    }

    /// <summary>
    /// The certificate store is read again for each company, and the private key is loaded by
    /// thumbprint. The types then run one after another, in the order NF-e, NFS-e, CT-e, and each
    /// is skipped unless it is monitored and either forced or allowed now.
    /// </summary>
    private async Task VerificarEmpresaAsync(ApiClient.CnpjInfo empresa, bool forcarDesdeZero)
    {
        var certInfo = EncontrarCertificadoParaCnpj(rentaTra.Services.CertificadoStore.ListarDisponiveis(), empresa.Cnpj);
        if (certInfo == null)
        {
            AdicionarLog($"⛔ {empresa.Cnpj}: nenhum certificado correspondente encontrado neste computador.");
            return;
        }

        // The certificate listing holds only metadata. The full certificate with its private key
        // comes from the Windows store by thumbprint, and a null result stops every type for this
        // company.
        X509Certificate2? certCompleto = rentaTra.Services.CertificadoStore.BuscarNaWindowsStore(certInfo.Thumbprint);
        if (certCompleto == null)
        {
            AdicionarLog($"⛔ {empresa.Cnpj}: não foi possível acessar a chave privada do certificado {certInfo.Nome}.");
            return;
        }

        // Os XMLs são salvos na pasta de destino configurada neste computador.
        var armazenamento = new ArmazenamentoLocalService(_config.PastaDestinoEfetiva);

        if (empresa.MonitorarNFe && (forcarDesdeZero || empresa.PodeConsultarNFeAgora))
            await ProcessarTipoAsync(empresa, "NFE", certCompleto, armazenamento, forcarDesdeZero);
        if (empresa.MonitorarNFSe && (forcarDesdeZero || empresa.PodeConsultarNFSeAgora))
            await ProcessarTipoAsync(empresa, "NFSE", certCompleto, armazenamento, forcarDesdeZero);
        if (empresa.MonitorarCTe && (forcarDesdeZero || empresa.PodeConsultarCTeAgora))
            await ProcessarTipoAsync(empresa, "CTE", certCompleto, armazenamento, forcarDesdeZero);
    }

    /// <summary>
    /// The client and machine ids are captured at the start. The server must authorize the type
    /// before any query runs; after that, the finally block always finalizes the processing and
    /// records the consultation, with the NSU reached and the chosen interval.
    /// </summary>
    private async Task ProcessarTipoAsync(ApiClient.CnpjInfo empresa, string tipo, X509Certificate2 cert, ArmazenamentoLocalService armazenamento, bool forcarDesdeZero)
    {
        string cnpj = empresa.Cnpj;
        // The ids are read once: a sign-out during the run clears the fields, and this run still
        // finalizes with them. After a sign-out, a type not yet started does not start.
        if (_clienteId is not int clienteId || _maquinaId is not int maquinaId) return;
        var progresso = new Progress<(string mensagem, int percentual)>();

        AdicionarLog($"🔐 {cnpj} ({tipo}): solicitando autorização de processamento...");
        // When authorization is refused, the method returns before the heartbeat starts. Neither
        // FinalizarProcessamentoAsync nor RegistrarConsultaAsync is called for this type then.
        var iniciar = await _api.IniciarProcessamentoAsync(clienteId, cnpj, maquinaId, tipo);
        if (!iniciar.Sucesso)
        {
            AdicionarLog($"⛔ {cnpj} ({tipo}): {iniciar.Mensagem}");
            return;
        }
        int processamentoId = iniciar.ProcessamentoId!.Value;

        // Sends a liveness signal every 2 minutes for as long as the type is processing.
        // Cancelling the token ends the delay early, and the loop then exits without sending
        // another signal.
        using var ctsHeartbeat = new CancellationTokenSource();
        var heartbeatTask = Task.Run(async () =>
        {
            while (!ctsHeartbeat.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromMinutes(2), ctsHeartbeat.Token); } catch (TaskCanceledException) { break; }
                if (!ctsHeartbeat.IsCancellationRequested)
                    await _api.SinalVidaAsync(processamentoId, maquinaId);
            }
        }, ctsHeartbeat.Token);

        // These results are filled in inside the try block and read by the finally block. Their
        // defaults describe a failed run with nothing saved and no NSU advance.
        bool sucesso = false;
        string? erro = null;
        int salvos = 0;
        int erros = 0;
        long? novoNsu = null;

        try
        {
            if (tipo == "NFE")
            {
                const string uf = "35";
                // A forced run starts from NSU 0, and a normal run from the last NSU the server
                // stored, or 0 when none is stored.
                long ultimoNsu = forcarDesdeZero ? 0 : (empresa.UltimoNsuNFe ?? 0);

                var resultado = await _nfeService.ConsultarPorNsuAsync(cert, cnpj, uf, ultimoNsu, 50, progresso);
                AdicionarLog($"  📋 {cnpj} SEFAZ: cStat={resultado.UltimoCStat} - {resultado.UltimoXMotivo}");

                var resumosParaManifestar = new List<string>();

                // Resumos das notas completas, enviados à grade do site ao fim do lote.
                var resumosNotas = new List<ApiClient.ResumoNotaEnvio>();

                foreach (var doc in resultado.Documentos)
                {
                    // A failed or empty document is logged and counted. The count later turns
                    // sucesso false, but the loop goes on with the remaining documents.
                    if (!doc.Sucesso || doc.Xml == null)
                    {
                        AdicionarLog($"  ⚠️ NSU {doc.Nsu}: {doc.Erro}");
                        erros++;
                        continue;
                    }

                    // For a full note, the XML is saved under NOTAS in the subfolder of its issue
                    // date, its DANFE is written next to it, its summary is queued for the site,
                    // and it is uploaded when Drive is connected. A PDF or Drive failure is only
                    // logged and does not count as an error.
                    if (doc.EhNotaCompleta)
                    {
                        var resumoNota = NotaResumoExtractor.DeNFe(doc.Xml);
                        // Salva com a data de emissão da nota para montar a subpasta da competência.
                        string destino = armazenamento.Salvar(cnpj, "NFE", doc.NomeArquivo, doc.Xml, "NOTAS", dataReferencia: resumoNota?.DataEmissao);
                        AdicionarLog($"  💾 NF-e completa salva: {destino}");
                        salvos++;

                        // Gera o DANFE (PDF da nota) ao lado do XML, com o mesmo nome de arquivo.
                        try
                        {
                            var pdfBytes = DanfeService.GerarPdf(doc.Xml);
                            if (pdfBytes.Length > 0)
                            {
                                string destinoPdf = armazenamento.SalvarBinario(cnpj, "NFE", doc.NomeArquivo, pdfBytes, "pdf", "NOTAS", dataReferencia: resumoNota?.DataEmissao);
                                AdicionarLog($"  📄 DANFE gerado: {destinoPdf}");
                            }
                            else
                            {
                                AdicionarLog($"  ⚠️ Não foi possível gerar o DANFE de {doc.NomeArquivo} (XML incompleto ou inválido).");
                            }
                        }
                        catch (Exception exPdf)
                        {
                            AdicionarLog($"  ⚠️ Falha ao gerar DANFE de {doc.NomeArquivo}: {exPdf.Message}");
                        }

                        if (resumoNota != null)
                            resumosNotas.Add(new ApiClient.ResumoNotaEnvio("NFE", doc.Chave, doc.Nsu, resumoNota.DataEmissao, resumoNota.NomeEmitente, resumoNota.CnpjEmitente, resumoNota.NomeDestinatario, resumoNota.CnpjDestinatario, resumoNota.NumeroNota, resumoNota.ValorTotal, resumoNota.ValorBcIbsCbs, resumoNota.ValorIbs, resumoNota.ValorCbs, resumoNota.ValorIs));

                        if (_driveService.EstaConectado())
                        {
                            try
                            {
                                await _driveService.UploadXmlOrganizadoAsync(destino, doc.NomeArquivo, cnpj, "NFE", "NOTAS", dataReferencia: resumoNota?.DataEmissao); AdicionarLog("  ☁️ Upload concluído no Google Drive.");
                            }
                            catch (Exception exDrive)
                            {
                                AdicionarLog("  ⚠️ Erro no Google Drive: " + exDrive.Message);
                            }
                        }

                        continue;
                    }

                    // A summary has no full XML yet. Its access key is collected for manifestation
                    // below, and it is neither saved nor counted.
                    if (doc.EhResumo)
                    {
                        if (!string.IsNullOrEmpty(doc.Chave)) resumosParaManifestar.Add(doc.Chave);
                        AdicionarLog($"  📄 Resumo recebido (ainda não disponível) — chave {doc.Chave ?? "?"}.");
                        continue;
                    }

                    // Qualquer outro tipo (eventos como cancelamento ou carta de correção) é salvo num
                    // arquivo de evento separado, na pasta EVENTOS.
                    var dadosEvento = EventoExtractor.Ler(doc.Xml);
                    // An event file name built by EventoExtractor is used when the event can be
                    // parsed; otherwise the document's own name is kept. Events are not added to
                    // salvos.
                    string nomeEvento = dadosEvento?.MontarNomeArquivo(doc.NomeArquivo) ?? doc.NomeArquivo;
                    string destinoEvento = armazenamento.Salvar(cnpj, "NFE", nomeEvento, doc.Xml, "EVENTOS", dataReferencia: dadosEvento?.DataEvento);
                    AdicionarLog($"  📎 Evento salvo ({dadosEvento?.DescricaoEvento ?? $"NSU {doc.Nsu}"}): {destinoEvento}");
                    // Carta de Correção ganha também o PDF visual; os outros eventos ficam só com o XML.
                    if (dadosEvento?.EhCartaCorrecao == true)
                    {
                        try
                        {
                            var pdfCCe = rentaTra.Services.CartaCorrecaoService.GerarPdf(doc.Xml);
                            if (pdfCCe.Length > 0)
                            {
                                string destinoPdfCCe = armazenamento.SalvarBinario(cnpj, "NFE", nomeEvento, pdfCCe, "pdf", "EVENTOS", dataReferencia: dadosEvento.DataEvento);
                                AdicionarLog($"  📄 Carta de Correção gerada: {destinoPdfCCe}");
                            }
                            else
                            {
                                AdicionarLog($"  ⚠️ Não foi possível gerar o PDF da Carta de Correção de {nomeEvento}.");
                            }
                        }
                        catch (Exception exCCe)
                        {
                            AdicionarLog($"  ⚠️ Falha ao gerar a Carta de Correção de {nomeEvento}: {exCCe.Message}");
                        }
                    }
                    if (_driveService.EstaConectado())
                    {
                        try
                        {
                            await _driveService.UploadXmlOrganizadoAsync(destinoEvento, nomeEvento, cnpj, "NFE", "EVENTOS"); AdicionarLog("  ☁️ Upload de evento concluído no Google Drive.");
                        }
                        catch (Exception exDrive)
                        {
                            AdicionarLog("  ⚠️ Erro no Google Drive: " + exDrive.Message);
                        }
                    }
                }

                // Manifestation runs one key at a time, with a 1.5 s pause after each request.
                // Confirmation is sent only after a successful ciência, and the full XML is
                // downloaded on a later run.
                if (resumosParaManifestar.Count > 0)
                {
                    if (empresa.ManifestarCienciaAutomatica)
                    {
                        AdicionarLog($"  📢 Manifestando Ciência da Operação para {resumosParaManifestar.Count} nota(s)...");
                        // A SEFAZ não libera o XML completo de uma nota sem manifestação; registra a
                        // ciência e, se ela deu certo, também a confirmação da operação.
                        foreach (var chave in resumosParaManifestar)
                        {
                            var manif = await _manifestacaoService.RegistrarCienciaAsync(cert, chave, cnpj);
                            AdicionarLog(manif.Sucesso
                                ? $"    ✅ Ciência registrada — {chave} ({manif.CStat} {manif.XMotivo})"
                                : $"    ⚠️ Falha ao manifestar {chave}: {manif.Erro}");
                            await Task.Delay(1500);

                            if (manif.Sucesso)
                            {
                                var conf = await _manifestacaoService.RegistrarConfirmacaoAsync(cert, chave, cnpj);
                                AdicionarLog(conf.Sucesso
                                    ? $"    ✅ Confirmação registrada — {chave} ({conf.CStat} {conf.XMotivo})"
                                    : $"    ⚠️ Falha ao confirmar {chave}: {conf.Erro}");
                                await Task.Delay(1500);
                            }
                        }
                        AdicionarLog($"  ℹ️ O XML completo dessas notas será baixado na PRÓXIMA verificação.");
                    }
                    else
                    {
                        AdicionarLog($"  ℹ️ {resumosParaManifestar.Count} nota(s) só como resumo. Esta empresa está com Ciência Manual — manifeste fora do agente para liberar o XML completo.");
                    }
                }

                // Envia o resumo de cada nota completa para a grade do site. Eventos não entram.
                if (resumosNotas.Count > 0)
                {
                    // A failure to send summaries is logged but leaves sucesso unchanged. The XML
                    // files are already on disk by this point.
                    var enviado = await _api.EnviarResumoNotasAsync(clienteId, cnpj, resumosNotas);
                    if (!enviado.Sucesso)
                        AdicionarLog($"  ⚠️ Não foi possível enviar o resumo de {resumosNotas.Count} nota(s) pra grade do site: {enviado.Erro}. O XML já foi salvo normalmente — só a grade que fica sem essas linhas até a próxima tentativa.");
                    else
                        AdicionarLog($"  ☁️ {enviado.Adicionadas} nota(s) enviada(s) pra grade do site.");
                }

                // sucesso is true only when no document failed. The NSU is sent only if it
                // advanced: with a last NSU of 120, reaching 170 sends 170, while reaching 120
                // sends null.
                sucesso = erros == 0;
                novoNsu = resultado.UltimoNsuAlcancado > ultimoNsu ? resultado.UltimoNsuAlcancado : null;
            }
            else if (tipo == "CTE")
            {
                const string uf = "35";
                long ultimoNsu = forcarDesdeZero ? 0 : (empresa.UltimoNsuCTe ?? 0);
                // CT-e follows the NF-e flow: the same NSU start rule and the same arguments, but
                // its own service.
                var resultado = await _cteService.ConsultarPorNsuAsync(cert, cnpj, uf, ultimoNsu, 50, progresso);
                AdicionarLog($"  📋 {cnpj} SEFAZ (CT-e): cStat={resultado.UltimoCStat} - {resultado.UltimoXMotivo}");

                var resumosNotas = new List<ApiClient.ResumoNotaEnvio>();
                foreach (var doc in resultado.Documentos)
                {
                    if (!doc.Sucesso || doc.Xml == null)
                    {
                        AdicionarLog($"  ⚠️ CT-e NSU {doc.Nsu}: {doc.Erro}");
                        erros++;
                        continue;
                    }

                    if (doc.EhDocumentoCompleto)
                    {
                        var resumoNota = NotaResumoExtractor.DeCTe(doc.Xml);
                        // The direction returned by ClassificarDirecao becomes the subfolder
                        // inside NOTAS. It is used for the XML, the DACTE and the Drive path, so
                        // the three stay side by side.
                        string subpasta = rentaTra.Services.CTeServiceLote.ClassificarDirecao(doc.Xml, cnpj);
                        // CT-e fica separado pela direção (subpasta) dentro de NOTAS/, na competência da emissão.
                        string destino = armazenamento.Salvar(cnpj, "CTE", doc.NomeArquivo, doc.Xml, "NOTAS", subpasta, resumoNota?.DataEmissao);
                        AdicionarLog($"  💾 CT-e salvo ({subpasta.ToLower()}): {destino}");
                        salvos++;

                        // Gera o PDF (DACTE) ao lado do XML, na mesma subpasta e com o mesmo nome.
                        try
                        {
                            // When the DACTE comes back empty, the out parameter gives the reason
                            // that is logged, or "motivo desconhecido" when it is null.
                            var pdfBytes = DacteService.GerarPdf(doc.Xml, out string? dactePendencia);
                            if (pdfBytes.Length > 0)
                            {
                                string destinoPdf = armazenamento.SalvarBinario(cnpj, "CTE", doc.NomeArquivo, pdfBytes, "pdf", "NOTAS", subpasta, resumoNota?.DataEmissao);
                                AdicionarLog($"  📄 DACTE gerado: {destinoPdf}");
                            }
                            else
                            {
                                AdicionarLog($"  ⚠️ Não foi possível gerar o DACTE de {doc.NomeArquivo}: {dactePendencia ?? "motivo desconhecido"}");
                            }
                        }
                        catch (Exception exPdf)
                        {
                            AdicionarLog($"  ⚠️ Falha ao gerar DACTE de {doc.NomeArquivo}: {exPdf.Message}");
                        }

                        if (resumoNota != null)
                            resumosNotas.Add(new ApiClient.ResumoNotaEnvio("CTE", doc.Chave, doc.Nsu, resumoNota.DataEmissao, resumoNota.NomeEmitente, resumoNota.CnpjEmitente, resumoNota.NomeDestinatario, resumoNota.CnpjDestinatario, resumoNota.NumeroNota, resumoNota.ValorTotal, null, null, null, null));

                        if (_driveService.EstaConectado())
                        {
                            try
                            {
                                await _driveService.UploadXmlOrganizadoAsync(destino, doc.NomeArquivo, cnpj, "CTE", "NOTAS", subpasta, resumoNota?.DataEmissao); AdicionarLog("  ☁️ Upload concluído no Google Drive.");
                            }
                            catch (Exception exDrive)
                            {
                                AdicionarLog("  ⚠️ Erro no Google Drive: " + exDrive.Message);
                            }
                        }

                        continue;
                    }

                    // CT-e events go to EVENTOS, in the same direction subfolder as the notes.
                    // They are not counted in salvos, and a Carta de Correção also gets a PDF.
                    if (doc.EhEvento)
                    {
                        // Eventos do próprio CT-e (cancelamento, carta de correção...) vão para EVENTOS/.
                        var dadosEvento = EventoExtractor.Ler(doc.Xml);
                        string nomeEvento = dadosEvento?.MontarNomeArquivo(doc.NomeArquivo) ?? doc.NomeArquivo;
                        string subpastaEvento = rentaTra.Services.CTeServiceLote.ClassificarDirecao(doc.Xml, cnpj);
                        string destinoEvento = armazenamento.Salvar(cnpj, "CTE", nomeEvento, doc.Xml, "EVENTOS", subpastaEvento, dadosEvento?.DataEvento);
                        AdicionarLog($"  📎 Evento de CT-e salvo ({dadosEvento?.DescricaoEvento ?? "tipo não identificado"}): {destinoEvento}");
                        if (dadosEvento?.EhCartaCorrecao == true)
                        {
                            try
                            {
                                var pdfCCe = rentaTra.Services.CartaCorrecaoService.GerarPdf(doc.Xml);
                                if (pdfCCe.Length > 0)
                                {
                                    string destinoPdfCCe = armazenamento.SalvarBinario(cnpj, "CTE", nomeEvento, pdfCCe, "pdf", "EVENTOS", subpastaEvento, dadosEvento.DataEvento);
                                    AdicionarLog($"  📄 Carta de Correção gerada: {destinoPdfCCe}");
                                }
                            }
                            catch (Exception exCCe)
                            {
                                AdicionarLog($"  ⚠️ Falha ao gerar a Carta de Correção de {nomeEvento}: {exCCe.Message}");
                            }
                        }
                        if (_driveService.EstaConectado())
                        {
                            try
                            {
                                await _driveService.UploadXmlOrganizadoAsync(destinoEvento, nomeEvento, cnpj, "CTE", "EVENTOS", subpastaEvento); AdicionarLog("  ☁️ Upload de evento concluído no Google Drive.");
                            }
                            catch (Exception exDrive)
                            {
                                AdicionarLog("  ⚠️ Erro no Google Drive: " + exDrive.Message);
                            }
                        }
                        continue;
                    }

                    // Anything that is neither a full CT-e nor an event is only logged. There is
                    // no manifestation step for CT-e.
                    AdicionarLog($"  📄 Resumo de CT-e recebido (NSU {doc.Nsu}) — chave {doc.Chave ?? "?"}.");
                }

                if (resumosNotas.Count > 0)
                {
                    var enviado = await _api.EnviarResumoNotasAsync(clienteId, cnpj, resumosNotas);
                    if (!enviado.Sucesso)
                        AdicionarLog($"  ⚠️ Não foi possível enviar o resumo de {resumosNotas.Count} CT-e(s) pra grade do site: {enviado.Erro}. O XML já foi salvo normalmente — só a grade que fica sem essas linhas até a próxima tentativa.");
                    else
                        AdicionarLog($"  ☁️ {enviado.Adicionadas} CT-e(s) enviado(s) pra grade do site.");
                }

                sucesso = erros == 0;
                // The same rule as for NF-e: the NSU is reported only when it went past the
                // starting value, so a forced run from 0 reports any positive NSU it reached.
                novoNsu = resultado.UltimoNsuAlcancado > ultimoNsu ? resultado.UltimoNsuAlcancado : null;
            }
            else
            {
                // NFS-e takes no state code, and its status check is an HTTP code instead of a
                // cStat.
                long ultimoNsu = forcarDesdeZero ? 0 : (empresa.UltimoNsuNFSe ?? 0);
                var resultado = await _nfseService.ConsultarPorNsuAsync(cert, cnpj, ultimoNsu, 50, progresso);

                // Quando ainda não há documentos NFS-e o serviço nacional devolve 404 — não é erro real,
                // é só "nada aqui ainda"; por isso não vai para o log.
                if (resultado.UltimoHttpStatus != 404)
                    AdicionarLog($"  📋 {cnpj} ADN: HTTP {resultado.UltimoHttpStatus} - {resultado.UltimaMensagem}");

                var resumosNotas = new List<ApiClient.ResumoNotaEnvio>();
                foreach (var doc in resultado.Documentos)
                {
                    if (!doc.Sucesso || doc.Xml == null)
                    {
                        AdicionarLog($"  ⚠️ NFS-e NSU {doc.Nsu}: {doc.Erro}");
                        erros++;
                        continue;
                    }

                    // Eventos e cancelamentos de NFS-e vão para EVENTOS/; as notas, para NOTAS/.
                    bool ehEvento = (doc.TipoDocumento ?? "").Contains("evento", StringComparison.OrdinalIgnoreCase)
                        || (doc.TipoDocumento ?? "").Contains("cancela", StringComparison.OrdinalIgnoreCase);
                    // The document type text decides between EVENTOS and NOTAS. It matches
                    // "evento" or "cancela" anywhere in the text, ignoring case.
                    string tipoPasta = ehEvento ? "EVENTOS" : "NOTAS";
                    // The direction subfolder is set for both notes and events, and the same
                    // folder path is reused for the PDF and the Drive upload.
                    string direcaoNfse = rentaTra.Services.NFSeService.ClassificarDirecao(doc.Xml, cnpj);
                    // Events get no summary, which means they also get no issue date for the
                    // subfolder, no DANFSe and no row on the site grid.
                    var resumoNfse = ehEvento ? null : NotaResumoExtractor.DeNFSe(doc.Xml); // evento/cancelamento não entra na grade de notas
                    string destino = armazenamento.Salvar(cnpj, "NFSE", doc.NomeArquivo, doc.Xml, tipoPasta, direcaoNfse, dataReferencia: resumoNfse?.DataEmissao);
                    AdicionarLog($"  💾 NFS-e salva ({direcaoNfse.ToLower()}/{tipoPasta.ToLower()}): {destino}");
                    // Unlike NF-e and CT-e, NFS-e counts saved events in salvos as well.
                    salvos++;

                    // Gera o PDF (DANFSe) ao lado do XML, na mesma subpasta. Eventos não ganham PDF.
                    if (!ehEvento)
                    {
                        try
                        {
                            var pdfBytes = DanfseService.GerarPdf(doc.Xml);
                            if (pdfBytes.Length > 0)
                            {
                                string destinoPdf = armazenamento.SalvarBinario(cnpj, "NFSE", doc.NomeArquivo, pdfBytes, "pdf", tipoPasta, direcaoNfse, dataReferencia: resumoNfse?.DataEmissao);
                                AdicionarLog($"  📄 DANFSe gerado: {destinoPdf}");
                            }
                            else
                            {
                                AdicionarLog($"  ⚠️ Não foi possível gerar o DANFSe de {doc.NomeArquivo} (XML incompleto ou inválido).");
                            }
                        }
                        catch (Exception exPdf)
                        {
                            AdicionarLog($"  ⚠️ Falha ao gerar DANFSe de {doc.NomeArquivo}: {exPdf.Message}");
                        }
                    }

                    if (resumoNfse != null)
                        resumosNotas.Add(new ApiClient.ResumoNotaEnvio("NFSE", doc.ChaveAcesso, doc.Nsu, resumoNfse.DataEmissao, resumoNfse.NomeEmitente, resumoNfse.CnpjEmitente, resumoNfse.NomeDestinatario, resumoNfse.CnpjDestinatario, resumoNfse.NumeroNota, resumoNfse.ValorTotal, resumoNfse.ValorBcIbsCbs, resumoNfse.ValorIbs, resumoNfse.ValorCbs, resumoNfse.ValorIs));

                    if (_driveService.EstaConectado())
                    {
                        try
                        {
                            await _driveService.UploadXmlOrganizadoAsync(destino, doc.NomeArquivo, cnpj, "NFSE", tipoPasta, direcaoNfse, resumoNfse?.DataEmissao); AdicionarLog("  ☁️ Upload concluído no Google Drive.");
                        }
                        catch (Exception exDrive)
                        {
                            AdicionarLog("  ⚠️ Erro no Google Drive: " + exDrive.Message);
                        }
                    }
                }

                // Envia os resumos para a grade do site, como em NF-e e CT-e.
                if (resumosNotas.Count > 0)
                {
                    var enviado = await _api.EnviarResumoNotasAsync(clienteId, cnpj, resumosNotas);
                    if (!enviado.Sucesso)
                        AdicionarLog($"  ⚠️ Não foi possível enviar o resumo de {resumosNotas.Count} nota(s) pra grade do site: {enviado.Erro}. O XML já foi salvo normalmente — só a grade que fica sem essas linhas até a próxima tentativa.");
                    else
                        AdicionarLog($"  ☁️ {enviado.Adicionadas} nota(s) enviada(s) pra grade do site.");
                }

                sucesso = erros == 0;
                novoNsu = resultado.UltimoNsuAlcancado > ultimoNsu ? resultado.UltimoNsuAlcancado : null;
            }

            // The counts come from this run only. For NF-e and CT-e, events and summaries are not
            // in salvos, so a batch with only events logs "nenhum documento novo".
            if (salvos == 0 && erros == 0)
                AdicionarLog($"ℹ️ {cnpj} ({tipo}): nenhum documento novo encontrado.");
            else
                AdicionarLog($"📦 {cnpj} ({tipo}): {salvos} salvo(s), {erros} com erro.");
        }
        catch (Exception ex)
        {
            // An unexpected exception leaves sucesso false and novoNsu null. The stored NSU
            // therefore does not advance, and the next run starts from the same point.
            erro = ex.Message;
            AdicionarLog($"❌ {cnpj} ({tipo}): erro inesperado - {ex.Message}");
        }
        finally
        {
            // The heartbeat is stopped and awaited before finalizing, so no liveness signal
            // arrives after the finish. Any exception from the heartbeat task is swallowed.
            ctsHeartbeat.Cancel();
            try { await heartbeatTask; } catch { }

            await _api.FinalizarProcessamentoAsync(processamentoId, maquinaId, sucesso, erro, salvos, erros);

            // RegistrarConsultaAsync sends the new NSU and the chosen interval. When the server
            // returns the next allowed time, it is converted to local time and logged; null is
            // logged as simply released.
            var liberado = await _api.RegistrarConsultaAsync(clienteId, cnpj, tipo, novoNsu, _config.IntervaloDesejadoMinutos);
            AdicionarLog(liberado.HasValue
                ? $"🔒 {cnpj} ({tipo}): próxima consulta liberada às {liberado.Value.ToLocalTime():HH:mm} ({liberado.Value.ToLocalTime():dd/MM})."
                : $"🔒 {cnpj} ({tipo}): processamento liberado.");
        }
    }
}
