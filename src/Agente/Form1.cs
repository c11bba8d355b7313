/*
 * Runs a tray-resident Windows Forms agent that also hosts a local HTTP API on localhost port
 * 15444, which the constructor starts on a background task. The API endpoints look up certificates
 * in the Windows store and write the chosen certificate's common name into certAtivoNome. A
 * 2-second UI timer reads that field to refresh the tray tooltip and the status card, so the web
 * threads and the UI thread share it without locking. A named mutex allows one running agent per
 * session. Closing the window only hides it; the tray menu's exit item stops the timer, gives the
 * Pro tab up to 3 seconds to release the machine, frees the mutex and ends the process. Window
 * size and maximized state are stored through ConfiguracaoAgente and reapplied at startup.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using rentaTra.Services;
using rentaTra.Agente.Services;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace rentaTra.Agente
{
    public class Form1 : Form
    {
        /// <summary>
        /// Static, created owned by the UI thread in the constructor and held for the whole
        /// process. Mutex ownership is thread-bound, so it must be released from that same thread.
        /// </summary>
        private static Mutex? mutex = null;
        private NotifyIcon? trayIcon;
        /// <summary>
        /// Written by API request threads and read by the UI timer; null means the site has not
        /// selected a certificate yet.
        /// </summary>
        private string? certAtivoNome = null;
        private System.Windows.Forms.Timer? atualizadorStatus;
        private Label? lblNomeCertRef;
        private FormProControl? controlePro;

        public Form1()
        {
            // With initiallyOwned true, the caller gets ownership only if this call created the
            // named mutex; an existing instance makes isNewInstance false.
            mutex = new Mutex(true, "jalraRel_Single_Instance", out bool isNewInstance);
            if (!isNewInstance)
            {
                MessageBox.Show("O Agente rentaTra já está rodando em segundo plano!", "rentaTra Agente", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Ends the process at once, before Application.Run; the return only keeps the
                // constructor from going on.
                Environment.Exit(0);
                return;
            }

            // Order matters: the interface reads the saved window config before the tray icon and
            // timer start referring to the controls it builds.
            CriarAtalhoAreaDeTrabalho();
            ConfigurarInterface();

            trayIcon = new NotifyIcon
            {
                Icon = CarregarIcone(),
                Text = "rentaTra Agente",
                Visible = true
            };

            // A left click restores a hidden or minimized window; a right click builds a new
            // context menu each time.
            trayIcon.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    this.Show();
                    this.WindowState = FormWindowState.Normal;
                    this.Activate();
                }
                else if (e.Button == MouseButtons.Right)
                    MostrarMenuContexto();
            };

            // Timer só de texto (sem escanear certificados)
            atualizadorStatus = new System.Windows.Forms.Timer { Interval = 2000 };
            // Tick fires on the UI thread, so the handler can write to controls directly.
            atualizadorStatus.Tick += (s, e) => AtualizarTextosUI();
            atualizadorStatus.Start();

            this.FormClosing += (s, e) =>
            {
                // Only a user close is turned into hide-to-tray; Application.Exit and system
                // shutdown close normally, and FormClosed then saves the window state.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true; // Impede de fechar de verdade, vai para a bandeja
                    SalvarEstadoJanela();
                    this.Hide();
                }
            };

            // app.Run blocks until the host stops, so the API runs on a pool thread to keep the
            // constructor and message loop free.
            _ = Task.Run(() =>
            {
                IniciarApi();
            });
        }

        /// <summary>
        /// Reloads the config, changes only the window fields, and saves. Size is taken only in
        /// Normal state, so a maximized or minimized window does not overwrite the remembered
        /// restore size. Any failure is ignored.
        /// </summary>
        private void SalvarEstadoJanela()
        {
            try
            {
                var cfg = ConfiguracaoAgente.CarregarOuPadrao();
                cfg.JanelaMaximizada = this.WindowState == FormWindowState.Maximized;
                if (this.WindowState == FormWindowState.Normal)
                {
                    cfg.JanelaLargura = this.Width;
                    cfg.JanelaAltura = this.Height;
                }
                cfg.Salvar();
            }
            catch { }
        }

        private void ConfigurarInterface()
        {
            this.DoubleBuffered = true;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Text = "rentaTra - Agente Local";
            this.MinimumSize = new Size(960, 700);
            var config = ConfiguracaoAgente.CarregarOuPadrao();
            // A saved width of 800 becomes Max(960, 800) = 960; with no saved width the default
            // 1040 is used. Height works the same way with 700 and 820.
            this.Width = Math.Max(this.MinimumSize.Width, config.JanelaLargura ?? 1040);
            this.Height = Math.Max(this.MinimumSize.Height, config.JanelaAltura ?? 820);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.BackColor = UiTheme.Fundo;
            this.ForeColor = UiTheme.Texto;
            this.ShowIcon = true;
            this.Icon = CarregarIcone();

            // Maximizing waits for Load, so Width and Height above stay as the size the window
            // returns to when restored.
            this.Load += (s, e) =>
            {
                if (config.JanelaMaximizada) this.WindowState = FormWindowState.Maximized;
            };
            this.FormClosed += (s, e) => SalvarEstadoJanela();

            // Owner drawing with a fixed 220×45 item size lets DrawItem paint each tab flat in
            // theme colours.
            TabControl abas = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 11f), DrawMode = TabDrawMode.OwnerDrawFixed, SizeMode = TabSizeMode.Fixed, ItemSize = new Size(220, 45), Margin = new Padding(0) };
            abas.DrawItem += (s, e) =>
            {
                var g = e.Graphics;
                var bounds = e.Bounds;
                bool selecionada = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                using (var bgBrush = new SolidBrush(UiTheme.Fundo)) g.FillRectangle(bgBrush, bounds);
                if (selecionada)
                {
                    using var pen = new Pen(UiTheme.Verde, 3f);
                    // The selected tab gets a 3px underline on its bottom pixel row, inset 16px
                    // from each side.
                    g.DrawLine(pen, bounds.Left + 16, bounds.Bottom - 1, bounds.Right - 16, bounds.Bottom - 1);
                }
                var textoCor = selecionada ? UiTheme.Texto : UiTheme.TextoFraco;
                TextRenderer.DrawText(g, abas.TabPages[e.Index].Text, abas.Font, bounds, textoCor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };

            TabPage tabAvulso = new TabPage("Avulso (Grátis)") { BackColor = UiTheme.Fundo };
            ConstruirAbaStatus(tabAvulso);

            TabPage tabLote = new TabPage("Modo Pro (Lote)") { BackColor = UiTheme.Fundo };
            controlePro = new FormProControl();
            tabLote.Controls.Add(controlePro);

            abas.TabPages.Add(tabAvulso);
            abas.TabPages.Add(tabLote);
            this.Controls.Add(abas);
        }

        private void ConstruirAbaStatus(TabPage aba)
        {
            aba.Controls.Clear();
            // The two 50% outer rows and columns around an auto-sized middle cell keep the card
            // centred at any window size; the card goes in cell (1,1).
            TableLayoutPanel tl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 3,
                BackColor = Color.Transparent
            };
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            int cardW = 520;
            int cardH = 420;
            // The card uses absolute positions derived from cardW; for example, the logo's x is
            // (520 − 96) / 2 = 212.
            var card = UiTheme.Card(0, 0, cardW, cardH);
            card.MinimumSize = new Size(cardW, cardH);
            card.Margin = new Padding(0);

            var picLogo = new PictureBox
            {
                Image = CarregarLogoImagem(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Width = 96,
                Height = 96,
                Location = new Point((cardW - 96) / 2, 35),
                BackColor = Color.Transparent
            };
            picLogo.Paint += (s, e) =>
            {
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            };
            card.Controls.Add(picLogo);

            Label lblReady = new Label { Text = "Agente conectado e ativo", Font = new Font("Segoe UI Semibold", 12f), ForeColor = UiTheme.Verde, AutoSize = false, Width = cardW, Height = 30, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 150) };
            card.Controls.Add(lblReady);

            Label lblTit = new Label { Text = "CERTIFICADO SELECIONADO", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = UiTheme.TextoFraco, AutoSize = false, Width = cardW, Height = 20, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 195) };
            card.Controls.Add(lblTit);

            // Kept in a field so AtualizarTextosUI can update it; width cardW − 40 at x 20 leaves
            // equal 20px margins.
            lblNomeCertRef = new Label { Text = "Aguardando seleção no site...", Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = UiTheme.TextoFraco, AutoSize = false, Width = cardW - 40, Height = 50, TextAlign = ContentAlignment.TopCenter, Location = new Point(20, 220) };
            card.Controls.Add(lblNomeCertRef);

            Button btnVoltarSite = UiTheme.Botao("Acessar rentatra.example", UiTheme.Azul, Color.White, 300, 46);
            btnVoltarSite.Location = new Point((cardW - 300) / 2, 275);
            btnVoltarSite.Cursor = Cursors.Hand;
            // UseShellExecute must be true for a URL to open in the default browser on .NET Core
            // and later.
            btnVoltarSite.Click += (s, e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://rentatra.example", UseShellExecute = true });
            card.Controls.Add(btnVoltarSite);

            Label lblHint = new Label
            {
                Text = "Este modo é usado pelo site para baixar 1 XML por chave de acesso, sem login.\nPara baixar em lote por CNPJ, use a aba \"Modo Pro\".",
                ForeColor = UiTheme.TextoFraco,
                Font = UiTheme.FontePequena,
                AutoSize = false,
                Width = cardW - 60,
                Height = 60,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(30, 335)
            };
            card.Controls.Add(lblHint);

            tl.Controls.Add(card, 1, 1);
            aba.Controls.Add(tl);
        }

        /// <summary>
        /// Reflects certAtivoNome without scanning. The tooltip keeps at most the first 20
        /// characters and always appends "...": a 30-character name shows 20 characters plus "...",
        /// and a 5-character name shows all 5 plus "...". This keeps the text well inside the
        /// NotifyIcon length limit.
        /// </summary>
        private void AtualizarTextosUI()
        {
            // Sem escaneamento; só reflete o estado em memória.
            trayIcon!.Text = certAtivoNome != null ? "rentaTra: " + certAtivoNome[..Math.Min(20, certAtivoNome.Length)] + "..." : "rentaTra Agente Ativo";
            if (lblNomeCertRef != null)
            {
                // Null restores the placeholder and the dimmed colour.
                lblNomeCertRef.Text = certAtivoNome ?? "Aguardando seleção no site...";
                lblNomeCertRef.ForeColor = certAtivoNome != null ? UiTheme.Texto : UiTheme.TextoFraco;
            }
        }

        private void MostrarMenuContexto()
        {
            ContextMenuStrip cms = new ContextMenuStrip();
            cms.Items.Add("Abrir Interface", null, (s, e) => { this.Show(); this.WindowState = FormWindowState.Normal; this.Activate(); });
            cms.Items.Add("Ir para o Site", null, (s, e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://rentatra.example", UseShellExecute = true }));
            cms.Items.Add(new ToolStripSeparator());
            // Async void handler: the form keeps processing messages while the release is awaited.
            cms.Items.Add("Encerrar Agente", null, async (s, e) =>
            {
                atualizadorStatus?.Stop();
                trayIcon!.Visible = false;

                // Tenta liberar a máquina antes de fechar (melhor esforço).
                if (controlePro != null)
                {
                    try
                    {
                        // WhenAny returns as soon as the release finishes or 3 seconds pass,
                        // whichever is first. It does not rethrow a fault from the release task.
                        await Task.WhenAny(controlePro.LiberarMaquinaAoSairAsync(), Task.Delay(3000));
                    }
                    catch { }
                }

                // The await resumes on the UI thread through the WinForms synchronization context,
                // which is the thread that owns the mutex.
                mutex?.ReleaseMutex();
                Application.Exit();
                // Application.Exit alone would leave the API host's pool thread blocked in
                // app.Run; Environment.Exit ends the whole process.
                Environment.Exit(0);
            });
            cms.Show(Cursor.Position);
        }

        /// <summary>
        /// Creates a desktop shortcut to the running executable once, using the WScript.Shell COM
        /// object from a hidden PowerShell process. Errors are swallowed so startup goes on.
        /// </summary>
        private void CriarAtalhoAreaDeTrabalho()
        {
            try
            {
                string shortcutPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "rentaTra Agente.lnk");

                // An existing shortcut is kept as it is, even if it points to another path.
                if (File.Exists(shortcutPath))
                    return;

                string exePath = Application.ExecutablePath;
                string workDir = Path.GetDirectoryName(exePath) ?? "";
                // Each path is placed inside a PowerShell single-quoted string, where a quote is
                // escaped by doubling it; a folder named O'Neil becomes 'O''Neil'.
                string script = string.Format(@"
$ws = New-Object -ComObject WScript.Shell
$s  = $ws.CreateShortcut('{0}')
$s.TargetPath       = '{1}'
$s.WorkingDirectory = '{2}'
$s.Description      = 'Agente de Comunicacao SEFAZ - rentaTra'
$s.IconLocation     = '{1}, 0'
$s.Save()
", shortcutPath.Replace("'", "''"), exePath.Replace("'", "''"), workDir.Replace("'", "''"));

                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -NonInteractive -Command \"{script.Replace("\"", "\\\"")}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // Waits at most 5 seconds; the shortcut may still be created after that, and the
                // constructor does not block longer.
                Process.Start(psi)?.WaitForExit(5000);
            }
            catch { }
        }

        private Icon CarregarIcone()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Picks the first embedded resource whose name ends with logo.ico, ignoring case;
                // if none is found or loading throws, the shield system icon is used.
                string? resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("logo.ico", StringComparison.OrdinalIgnoreCase));
                if (resourceName != null)
                {
                    using Stream? stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null) return new Icon(stream);
                }
                return SystemIcons.Shield;
            }
            catch { return SystemIcons.Shield; }
        }

        private Image CarregarLogoImagem()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string? resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase));
                if (resourceName != null)
                {
                    using Stream? stream = assembly.GetManifestResourceStream(resourceName);
                    // An image read from a stream needs the stream while it lives, so a copy is returned.
                    if (stream != null) { using Image imagem = Image.FromStream(stream); return new Bitmap(imagem); }
                }
                // With no logo.png resource, a green 80px circle is drawn in a transparent 100×100
                // bitmap; a failure returns a blank 100×100 bitmap.
                Bitmap bmp = new Bitmap(100, 100);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    g.FillEllipse(new SolidBrush(UiTheme.Verde), 10, 10, 80, 80);
                }
                return bmp;
            }
            catch { return new Bitmap(100, 100); }
        }

        private void InitializeComponent() { }

        private void IniciarApi()
        {
            try
            {
                var builder = WebApplication.CreateBuilder();
                // Binds only to the loopback name, so the API is not reachable from other
                // machines; the error message below refers to this port.
                builder.WebHost.UseUrls("http://localhost:15444");
                builder.Services.AddMemoryCache();
                builder.Services.AddSingleton<CertificadoStore>();
                builder.Services.AddScoped<NFeService>();

                var app = builder.Build();

                const string origemSite = "https://rentatra.example";

                // Requests that carry an Origin header must match the site origin exactly,
                // ignoring case and a trailing slash; others get a bare 403. A matching origin is
                // echoed back with Vary: Origin so caches keep per-origin responses apart.
                app.Use(async (context, next) =>
                {
                    string? origem = context.Request.Headers.Origin;
                    if (!string.IsNullOrEmpty(origem))
                    {
                        if (!string.Equals(origem.TrimEnd('/'), origemSite, StringComparison.OrdinalIgnoreCase))
                        {
                            context.Response.StatusCode = 403;
                            return;
                        }

                        context.Response.Headers.Append("Access-Control-Allow-Origin", origem);
                        context.Response.Headers.Append("Vary", "Origin");
                        context.Response.Headers.Append("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                        context.Response.Headers.Append("Access-Control-Allow-Headers", "Content-Type, Access-Control-Allow-Private-Network");
                        // Answers the browser's private network preflight, which is required
                        // before a public page can call a localhost address.
                        context.Response.Headers.Append("Access-Control-Allow-Private-Network", "true");
                    }

                    // Preflight requests end here with 200 and the headers above, without reaching
                    // any endpoint.
                    if (context.Request.Method == "OPTIONS")
                    {
                        context.Response.StatusCode = 200;
                        return;
                    }
                    await next.Invoke();
                });

                // Lista sob demanda: escaneia e retorna.
                app.MapGet("/api/certificados", () => Results.Ok(CertificadoStore.ListarDisponiveis()));

                // thumbprint is not in the route, so it binds from the query string. An unknown
                // thumbprint leaves the current selection unchanged and still returns 200.
                app.MapPost("/api/selecionar", (string thumbprint) =>
                {
                    var cert = CertificadoStore.BuscarNaWindowsStore(thumbprint);
                    if (cert != null)
                    {
                        // Takes the first comma-separated part of the subject that starts with CN=
                        // and removes the CN= text. "CN=Alpha, O=Beta" yields "Alpha"; when CN is
                        // not first, the leading space is kept. With no CN the result is null and
                        // the UI shows the placeholder again.
                        certAtivoNome = cert.Subject.Split(',').FirstOrDefault(p => p.Trim().StartsWith("CN=", StringComparison.OrdinalIgnoreCase))?.Replace("CN=", "");
                    }
                    return Results.Ok();
                });

                // The JSON body binds to RequisicaoDownload; NFeService is scoped, so each request
                // gets its own instance.
                app.MapPost("/api/baixar", async (RequisicaoDownload req, NFeService nfeService) =>
                {
                    var cert = CertificadoStore.BuscarNaWindowsStore(req.Thumbprint);
                    // Downloads require a certificate with a private key; otherwise the request
                    // returns 400 before the shared name changes.
                    if (cert == null || !cert.HasPrivateKey)
                        return Results.BadRequest("Certificado inválido.");

                    certAtivoNome = cert.Subject.Split(',').FirstOrDefault(p => p.Trim().StartsWith("CN=", StringComparison.OrdinalIgnoreCase))?.Replace("CN=", "");
                    var resultado = await nfeService.BaixarXmls(cert, req.Cnpj, req.Chaves, req.GerarPdf, null);
                    return Results.Ok(resultado);
                });

                // Blocks this pool thread until the host stops, which normally happens when the
                // process exits.
                app.Run();
            }
            catch (Exception ex)
            {
                // A startup failure, such as the port already being in use, shows a message from
                // this background thread and then ends the process with exit code 1.
                MessageBox.Show("Erro ao iniciar a API local:\n\n" + ex.Message + "\n\nVerifique se o agente já está rodando ou se a porta 15444 está ocupada.", "rentaTra - Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }
    }

    /// <summary>
    /// Request body for /api/baixar. Defaults make missing JSON properties arrive as empty strings
    /// and an empty list instead of null.
    /// </summary>
    public class RequisicaoDownload
    {
        public string Thumbprint { get; set; } = "";
        public string Cnpj { get; set; } = "";
        public List<string> Chaves { get; set; } = new();
        public bool GerarPdf { get; set; }
    }
}
