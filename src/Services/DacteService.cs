using System.Globalization;
using System.Xml.Linq;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace rentaTra.Services;

/// <summary>
/// DACTE - Documento Auxiliar do Conhecimento de Transporte Eletrônico
/// (modelo 57 normal e modelo 67 "Outros Serviços").
/// </summary>
public static class DacteService
{
    /// <summary>
    /// Shared colours: the light grey fills block and table headings, the mid grey is used for
    /// small labels and footer text, and the darker grey is used for section borders.
    /// </summary>
    internal const string CorCinzaClaro = "#F0F0F0";
    internal const string CorTextoClaro = "#666666";
    internal const string CorBorda = "#999999";

    /// <summary>
    /// Overload for callers that only need the bytes; the error text is thrown away, so an empty
    /// array is the only sign that something failed.
    /// </summary>
    public static byte[] GerarPdf(string xmlCte) => GerarPdf(xmlCte, out _);

    /// <summary>
    /// Returns the PDF bytes, or an empty array with erro set. Checks run in order: blank input,
    /// then XML that Ler cannot use (its reason is passed on), then a key that is missing or has no
    /// digits. Any exception raised while reading or rendering is caught and reported as the
    /// exception type name plus its message. A key of the wrong length still gets through here; it
    /// only loses its barcode later.
    /// </summary>
    public static byte[] GerarPdf(string xmlCte, out string? erro)
    {
        erro = null;
        try
        {
            if (string.IsNullOrWhiteSpace(xmlCte))
            {
                erro = "XML vazio.";
                return [];
            }

            // When Ler returns null it also sets motivo; the fallback text keeps erro non-null
            // should motivo be null anyway.
            var m = Ler(xmlCte, out var motivo);
            if (m is null)
            {
                erro = motivo ?? "Não foi possível interpretar o XML.";
                return [];
            }

            // Digitos returns an empty string for text with no digits, so this check rejects that
            // case as well as a null key.
            if (string.IsNullOrWhiteSpace(m.Chave))
            {
                erro = "Chave de acesso não encontrada (nem no Id do infCte, nem na tag chCTe).";
                return [];
            }

            return Desenhar(m);
        }
        catch (Exception ex)
        {
            erro = ex.GetType().Name + ": " + ex.Message;
            return [];
        }
    }

    // ------------------------------------------------------------------
    // Leitura do XML
    // ------------------------------------------------------------------

    private static Dacte? Ler(string xml, out string? motivo)
    {
        // Reads every field in one pass over the parsed document. A missing element just leaves
        // its field null, so only malformed XML or a missing ide group make this method return
        // null.
        motivo = null;
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch (Exception ex) { motivo = "XML mal formado: " + ex.Message; return null; }

        // O grupo <ide> identifica o CT-e. A busca é por descendente e compara
        // só o local-name, então envelopes em volta do CT-e funcionam igual.
        var ide = G(doc, "ide");
        // Without ide there is nothing to identify the document, so the message includes the
        // root's local name to show what kind of XML was received.
        if (ide is null)
        {
            var raiz = doc.Root?.Name.LocalName ?? "(sem raiz)";
            motivo = "Grupo <ide> não encontrado. Raiz do XML: <" + raiz + ">.";
            return null;
        }

        var m = new Dacte();

        // Digitos strips every non-digit character from the Id attribute. G compares names
        // ignoring case, so either spelling in the list matches both forms.
        var infCte = G(doc, "infCte", "infCTe")?.Attribute("Id")?.Value;
        m.Chave = Digitos(infCte);
        // Only an exact 44-digit result is kept; otherwise the first chCTe anywhere in the
        // document is used, and that value is accepted whatever its length.
        if (m.Chave?.Length != 44)
        {
            m.Chave = Digitos(V(doc, "chCTe"));
        }

        // V searches all descendants of ide, not only its direct children. Coded values go through
        // Dominio, so known codes become descriptions and unknown ones are shown as the trimmed
        // code: modal 01 becomes Rodoviário, while 07 stays 07.
        m.Modelo  = V(ide, "mod");
        m.Serie   = V(ide, "serie");
        m.Numero  = V(ide, "nCT");
        m.DataEmissao = DataHora(V(ide, "dhEmi"));
        m.Cfop = V(ide, "CFOP");
        m.NaturezaOperacao = V(ide, "natOp");
        m.TipoCte      = Dominio(V(ide, "tpCTe"), TiposCte);
        m.TipoServico  = Dominio(V(ide, "tpServ"), TiposServico);
        m.Modal        = Dominio(V(ide, "modal"), Modais);
        m.FormaEmissao = Dominio(V(ide, "tpEmis"), FormasEmissao);
        m.Ambiente     = Dominio(V(ide, "tpAmb"), Ambientes);
        m.MunicipioInicio = V(ide, "xMunIni");
        m.UfInicio        = V(ide, "UFIni");
        m.MunicipioFim    = V(ide, "xMunFim");
        m.UfFim           = V(ide, "UFFim");

        // toma3/toma4: quem tomou o serviço e em que categoria.
        var toma3 = G(doc, "toma3");
        var toma4 = G(doc, "toma4");
        // toma3 wins when both groups exist; with neither, Tomador is null and the type bar shows
        // a dash.
        var tomador = V(toma3, "toma") ?? V(toma4, "toma");
        m.Tomador = Dominio(tomador, Tomadores);

        m.Emitente     = LerPessoa(G(doc, "emit"), "enderEmit");
        m.Remetente    = LerPessoa(G(doc, "rem"), "enderReme");
        m.Destinatario = LerPessoa(G(doc, "dest"), "enderDest");
        m.Expedidor    = LerPessoa(G(doc, "exped"), "enderExped");
        m.Recebedor    = LerPessoa(G(doc, "receb"), "enderReceb");
        // When only toma3 exists, TomadorDados stays an empty Pessoa whose Vazio is true, so
        // Participantes leaves out the taker block.
        if (toma4 is not null) m.TomadorDados = LerPessoa(toma4, "enderToma");

        // Observações e características.
        var compl = G(doc, "compl");
        // If compl is missing, V gets a null parent and returns null, so these three fields stay
        // null without extra checks.
        m.Observacoes = V(compl, "xObs");
        m.CaracteristicaAdicional = V(compl, "xCaracAd");
        m.CaracteristicaServico   = V(compl, "xCaracSer");

        var infCarga = G(doc, "infCarga");
        m.ValorCarga        = Moeda(V(infCarga, "vCarga"));
        m.ProdutoPredominante = V(infCarga, "proPred");
        m.OutrasCaracteristicas = V(infCarga, "xOutCat");
        // infQ is collected from the whole document, not only from inside infCarga. Each quantity
        // keeps four decimals in pt-BR form: qCarga 1500.5 becomes 1.500,5000.
        foreach (var q in Todos(doc, "infQ"))
        {
            m.Quantidades.Add(new Quantidade
            {
                Unidade    = Dominio(V(q, "cUnid"), Unidades),
                TipoMedida = V(q, "tpMed"),
                Qtd        = Numero(V(q, "qCarga"), 4),
            });
        }

        // -- Valores da prestacao ----------------------------------------
        var vPrest = G(doc, "vPrest");
        // Moeda reads the value with a dot as decimal separator and prints it in pt-BR with two
        // decimals: 1234.5 becomes 1.234,50. Text that does not parse is kept as written.
        m.ValorTotalPrestacao = Moeda(V(vPrest, "vTPrest"));
        m.ValorReceber        = Moeda(V(vPrest, "vRec"));
        if (vPrest is not null)
        {
            // Unlike infQ, components are taken only from direct children of vPrest, in document
            // order; the values table later places them two per row.
            foreach (var comp in vPrest.Elements().Where(e => e.Name.LocalName == "Comp"))
            {
                m.Componentes.Add(new Componente
                {
                    Nome  = V(comp, "xNome"),
                    Valor = Moeda(V(comp, "vComp")),
                });
            }
        }

        // -- ICMS ---------------------------------------------------------
        // ICMS00 / ICMS20 / ICMS45... ou ICMSSN (Simples Nacional).
        var icms = G(doc, "ICMS")?.Elements().FirstOrDefault();
        // icms is the first child of the ICMS group, whichever variant it is. Each V below returns
        // the first descendant in document order that matches any of the listed names, so the
        // alternatives are not tried in the order written.
        m.Cst            = V(icms, "CST");
        m.BaseCalculo    = Moeda(V(icms, "vBC", "vBCSTRet", "vBCOutraUF"));
        // Rates keep two decimals in pt-BR form, so 12.00 becomes 12,00; Percentual adds the %
        // sign only when the tax row is drawn.
        m.AliquotaIcms   = Numero(V(icms, "pICMS", "pICMSSTRet", "pICMSOutraUF"), 2);
        m.ValorIcms      = Moeda(V(icms, "vICMS", "vICMSSTRet", "vICMSOutraUF"));
        m.ReducaoBc      = Numero(V(icms, "pRedBC", "pRedBCOutraUF"), 2);
        var imp = G(doc, "imp");
        // vTotTrib feeds the optional approximate-tax line, and infAdFisco the reserved-to-fisco
        // area in Observacoes; both may stay null.
        m.ValorTotalTributos = Moeda(V(imp, "vTotTrib"));
        m.InfAdFisco         = V(imp, "infAdFisco");

        // Documentos originários (notas referenciadas pelo CT-e).
        foreach (var nf in Todos(doc, "infNF"))
        {
            // Dominio returns null for a blank or absent mod, so the type falls back to NF; an
            // unknown mod is shown as its trimmed code.
            m.Documentos.Add(new DocumentoOriginario
            {
                Tipo   = Dominio(V(nf, "mod"), ModelosNf) ?? "NF",
                Serie  = V(nf, "serie"),
                Numero = V(nf, "nDoc"),
                Data   = Data(V(nf, "dEmi")),
                Valor  = Moeda(V(nf, "vNF")),
            });
        }
        foreach (var nfe in Todos(doc, "infNFe"))
        {
            // Série and número are cut from fixed positions of a 44-digit key: three digits from
            // offset 22 and nine from offset 25, each with leading zeros removed, so 001 and
            // 000001234 become 1 and 1234. A key of any other length leaves both null.
            var chave = Digitos(V(nfe, "chave"));
            m.Documentos.Add(new DocumentoOriginario
            {
                Tipo   = "NF-e",
                Chave  = chave,
                Serie  = chave?.Length == 44 ? chave.Substring(22, 3).TrimStart('0') : null,
                Numero = chave?.Length == 44 ? chave.Substring(25, 9).TrimStart('0') : null,
            });
        }

        // Rodoviário traz o RNTRC.
        m.Rntrc = V(G(doc, "rodo"), "RNTRC");

        // When infProt is absent, both protocol fields stay null and Cabecalho leaves out the
        // protocol lines.
        var infProt = G(doc, "infProt");
        m.Protocolo     = V(infProt, "nProt");
        m.DataProtocolo = DataHora(V(infProt, "dhRecbto"));

        // Trimmed so that surrounding whitespace is not encoded into the QR image; a value made
        // only of whitespace becomes empty and the QR column is not drawn.
        m.QrCode = V(G(doc, "infCTeSupl"), "qrCodCTe")?.Trim();

        return m;
    }

    /// <summary>Participantes (remet/rem, dest, exped, receb). O grupo
    /// toma4 é um participante completo também (com <c>enderToma</c>).</summary>
    private static Pessoa LerPessoa(XElement? raiz, string nomeEndereco)
    {
        // A missing group still yields a non-null Pessoa with every field null, so the model never
        // holds a null party and Vazio reports it as empty.
        var p = new Pessoa();
        if (raiz is null) return p;
        p.Nome      = V(raiz, "xNome");
        // Whichever of CNPJ or CPF appears first among the descendants is used, then masked by
        // DocumentoFormatado according to its digit count.
        p.Documento = DocumentoFormatado(V(raiz, "CNPJ", "CPF"));
        p.Ie        = V(raiz, "IE");
        p.Fone      = V(raiz, "fone");
        // The expected address tag is matched exactly by local name; if it is absent, the first
        // child whose name starts with ender, in any case, is used instead, so a party still gets
        // an address when the tag name differs.
        var ender = raiz.Elements().FirstOrDefault(e => e.Name.LocalName == nomeEndereco)
                    ?? raiz.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("ender", StringComparison.OrdinalIgnoreCase));
        if (ender is not null)
        {
            // Street, number and complement are joined with commas after blank parts are dropped,
            // so a missing number leaves no empty slot between commas; when all three are blank
            // the result is an empty string, which BlocoPessoa then skips.
            p.Endereco  = string.Join(", ", new[]
            {
                V(ender, "xLgr"), V(ender, "nro"), V(ender, "xCpl")
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
            p.Bairro    = V(ender, "xBairro");
            p.Municipio = V(ender, "xMun");
            p.Uf        = V(ender, "UF");
            p.Cep       = Cep(V(ender, "CEP"));
            p.Pais      = V(ender, "xPais");
        }
        return p;
    }

    // ------------------------------------------------------------------
    // Desenho
    // ------------------------------------------------------------------

    private static byte[] Desenhar(Dacte m)
    {
        QuestPDF.Settings.License = LicenseType.Professional;

        // Only one page template is declared; QuestPDF flows the content column onto as many A4
        // pages as it needs and repeats the footer on each one.
        var documento = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(10, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(7));

                page.Content().Column(col =>
                {
                    // Sections are stacked 3 points apart, and the order of the calls below is the
                    // order in which they appear on paper.
                    col.Spacing(3);

                    // Homologacao checks whether Ambiente starts with 2, which holds both for the
                    // mapped description and for an unmapped raw code.
                    if (m.Homologacao)
                    {
                        col.Item().Background("#FFF3CD").Border(1).BorderColor("#E6B800")
                           .Padding(4).AlignCenter()
                           .Text("AMBIENTE DE HOMOLOGAÇÃO — SEM VALOR FISCAL")
                           .Bold().FontSize(9);
                    }

                    Canhoto(col, m);
                    Cabecalho(col, m);
                    BarraTipos(col, m);
                    Percurso(col, m);
                    Participantes(col, m);
                    Carga(col, m);
                    ValoresEImpostos(col, m);
                    Documentos(col, m);
                    Observacoes(col, m);
                    Rodape(col, m);
                });

                // Prints the current page number and the total page count in small grey text at
                // the right of every page.
                page.Footer().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(6).FontColor(CorTextoClaro));
                    t.Span("Página ");
                    t.CurrentPageNumber();
                    t.Span(" de ");
                    t.TotalPages();
                });
            });
        });

        // The PDF is written into memory and copied out as an array, so nothing stays open after
        // the method returns.
        using var ms = new MemoryStream();
        documento.GeneratePdf(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Draws the receipt strip at the top: a signature area, an empty date area and the CT-e number
    /// and series, with relative widths 3:1:2 and a dash for any missing value.
    /// </summary>
    private static void Canhoto(ColumnDescriptor col, Dacte m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            c.Item().Row(r =>
            {
                r.RelativeItem(3).BorderRight(1).BorderColor(CorBorda).Padding(3).Column(x =>
                {
                    x.Item().Text("DECLARO QUE RECEBI OS VOLUMES DESTE CONHECIMENTO EM PERFEITO ESTADO").FontSize(5.5f).FontColor(CorTextoClaro);
                    x.Item().PaddingTop(8).Text("NOME / ASSINATURA / RG").FontSize(5.5f).FontColor(CorTextoClaro);
                });
                r.RelativeItem(1).BorderRight(1).BorderColor(CorBorda).Padding(3).Column(x =>
                {
                    x.Item().Text("DATA").FontSize(5.5f).FontColor(CorTextoClaro);
                    // The empty text under the padding gives the date box blank space below its
                    // label, matching the signature area next to it.
                    x.Item().PaddingTop(8).Text("").FontSize(6);
                });
                r.RelativeItem(2).Padding(3).Column(x =>
                {
                    x.Item().Text("CT-e Nº / SÉRIE").FontSize(5.5f).FontColor(CorTextoClaro);
                    x.Item().Text((m.Numero ?? "-") + " / " + (m.Serie ?? "-")).Bold().FontSize(8);
                });
            });
        });
    }

    /// <summary>
    /// Builds the header row from issuer data, the DACTE title block, the fiscal-control block with
    /// key and protocol, and an optional QR column. The first three blocks share the width 4:3:4.
    /// </summary>
    private static void Cabecalho(ColumnDescriptor col, Dacte m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Row(r =>
        {
            // Emitente
            r.RelativeItem(4).BorderRight(1).BorderColor(CorBorda).Padding(5).Column(c =>
            {
                c.Item().Text(m.Emitente.Nome ?? "-").Bold().FontSize(10);
                if (!string.IsNullOrWhiteSpace(m.Emitente.Endereco))
                    c.Item().Text(m.Emitente.Endereco).FontSize(6.5f);
                c.Item().Text(LinhaMunicipio(m.Emitente)).FontSize(6.5f);
                c.Item().PaddingTop(2).Text("CNPJ: " + (m.Emitente.Documento ?? "-")).FontSize(6.5f);
                c.Item().Text("IE: " + (m.Emitente.Ie ?? "-")).FontSize(6.5f);
                if (!string.IsNullOrWhiteSpace(m.Emitente.Fone))
                    c.Item().Text("Fone: " + m.Emitente.Fone).FontSize(6.5f);
            });

            // DACTE ao centro
            r.RelativeItem(3).BorderRight(1).BorderColor(CorBorda).Padding(5).Column(c =>
            {
                c.Item().AlignCenter().Text("DACTE").Bold().FontSize(15);
                // EhOs is true only for model 67, which switches the subtitle to the Outros
                // Serviços wording.
                c.Item().AlignCenter().Text(m.EhOs
                    ? "Documento Auxiliar do Conhecimento de Transporte Eletrônico para Outros Serviços"
                    : "Documento Auxiliar do Conhecimento de Transporte Eletrônico")
                    .FontSize(5.5f).FontColor(CorTextoClaro);
                c.Item().PaddingTop(4).Row(x =>
                {
                    Campo(x, "MODELO", m.Modelo ?? "-", 1);
                    Campo(x, "SÉRIE", m.Serie ?? "-", 1);
                    Campo(x, "NÚMERO", m.Numero ?? "-", 2);
                });
                c.Item().PaddingTop(2).Row(x =>
                {
                    Campo(x, "DATA E HORA DE EMISSÃO", m.DataEmissao ?? "-", 1);
                });
                c.Item().PaddingTop(2).Row(x =>
                {
                    Campo(x, "MODAL", m.Modal ?? "-", 1);
                    Campo(x, "FORMA DE EMISSÃO", m.FormaEmissao ?? "-", 1);
                });
            });

            // Controle do fisco
            r.RelativeItem(4).Padding(5).Column(c =>
            {
                c.Item().Text("CONTROLE DO FISCO").FontSize(5.5f).FontColor(CorTextoClaro);
                // The barcode is rendered from Code128C.Svg only for a key of exactly 44
                // characters; any other key is still printed as text below.
                if (!string.IsNullOrWhiteSpace(m.Chave) && m.Chave.Length == 44)
                {
                    c.Item().PaddingVertical(3).Height(28).Svg(Code128C.Svg(m.Chave)).FitWidth();
                }
                c.Item().Text("CHAVE DE ACESSO").FontSize(5.5f).FontColor(CorTextoClaro);
                // ChaveFormatada prints a 44-digit key as eleven groups of four digits, which is
                // easier to read and type back than one long run.
                c.Item().Text(ChaveFormatada(m.Chave)).FontSize(6.5f).FontFamily("Consolas");
                c.Item().PaddingTop(3).Text("Consulta de autenticidade no portal nacional do CT-e, no site da Sefaz Autorizadora, ou em www.cte.fazenda.gov.br")
                    .FontSize(5).FontColor(CorTextoClaro);
                if (!string.IsNullOrWhiteSpace(m.Protocolo))
                {
                    c.Item().PaddingTop(3).Text("PROTOCOLO DE AUTORIZAÇÃO DE USO").FontSize(5.5f).FontColor(CorTextoClaro);
                    c.Item().Text(m.Protocolo + " - " + m.DataProtocolo).FontSize(6.5f);
                }
            });

            // QR Code
            if (!string.IsNullOrWhiteSpace(m.QrCode))
            {
                // The QR column has a fixed 70-point width and is added last; when there is no
                // payload, the three relative blocks share the whole width.
                r.ConstantItem(70).BorderLeft(1).BorderColor(CorBorda).Padding(4).Column(c =>
                {
                    c.Item().AlignCenter().Width(58).Image(GerarQrCode(m.QrCode));
                    c.Item().AlignCenter().Text("Consulta pela leitura do QR Code")
                        .FontSize(4.5f).FontColor(CorTextoClaro);
                });
            }
        });
    }

    /// <summary>
    /// Encodes the payload at error-correction level M and returns PNG bytes drawn at 10 pixels per
    /// module. The header scales the image to 58 points wide, so the pixel count only affects
    /// sharpness.
    /// </summary>
    private static byte[] GerarQrCode(string conteudo)
    {
        using var gerador = new QRCodeGenerator();
        using var qr = gerador.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(qr);
        return png.GetGraphic(10);
    }

    /// <summary>
    /// One bordered row of five labelled boxes with widths 2:2:2:1:3; the last box has no right
    /// border because the outer border already closes the row.
    /// </summary>
    private static void BarraTipos(ColumnDescriptor col, Dacte m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Row(r =>
        {
            CampoBox(r, "TIPO DO CT-E", m.TipoCte, 2, borda: true);
            CampoBox(r, "TIPO DO SERVIÇO", m.TipoServico, 2, borda: true);
            CampoBox(r, "TOMADOR DO SERVIÇO", m.Tomador, 2, borda: true);
            CampoBox(r, "CFOP", m.Cfop, 1, borda: true);
            CampoBox(r, "NATUREZA DA OPERAÇÃO", m.NaturezaOperacao, 3, borda: false);
        });
    }

    private static void Percurso(ColumnDescriptor col, Dacte m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Row(r =>
        {
            // Local joins municipality and state, drops a trailing separator when the state is
            // missing, and gives a dash when there is no municipality.
            CampoBox(r, "INÍCIO DA PRESTAÇÃO", Local(m.MunicipioInicio, m.UfInicio), 1, borda: true);
            CampoBox(r, "TÉRMINO DA PRESTAÇÃO", Local(m.MunicipioFim, m.UfFim), 1, borda: false);
        });
    }

    /// <summary>
    /// Sender and recipient are always drawn, with dashes when empty. The shipper and receiver row
    /// appears when either of them has a name or document, and the taker block only when toma4
    /// supplied data.
    /// </summary>
    private static void Participantes(ColumnDescriptor col, Dacte m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Row(r =>
        {
            r.RelativeItem().BorderRight(1).BorderColor(CorBorda).Element(e => BlocoPessoa(e, "REMETENTE", m.Remetente));
            r.RelativeItem().Element(e => BlocoPessoa(e, "DESTINATÁRIO", m.Destinatario));
        });
        if (!m.Expedidor.Vazio || !m.Recebedor.Vazio)
        {
            col.Item().Border(1).BorderColor(CorBorda).Row(r =>
            {
                r.RelativeItem().BorderRight(1).BorderColor(CorBorda).Element(e => BlocoPessoa(e, "EXPEDIDOR", m.Expedidor));
                r.RelativeItem().Element(e => BlocoPessoa(e, "RECEBEDOR", m.Recebedor));
            });
        }
        if (!m.TomadorDados.Vazio)
        {
            col.Item().Border(1).BorderColor(CorBorda).Element(e => BlocoPessoa(e, "TOMADOR DO SERVIÇO", m.TomadorDados));
        }
    }

    /// <summary>
    /// Grey title bar followed by name, optional street line, district and city line, and the
    /// document and IE line; each missing value shows as a dash.
    /// </summary>
    private static void BlocoPessoa(IContainer container, string titulo, Pessoa p)
    {
        container.Column(c =>
        {
            c.Item().Background(CorCinzaClaro).BorderBottom(1).BorderColor(CorBorda).PaddingVertical(2).PaddingHorizontal(4)
                .Text(titulo).Bold().FontSize(6);
            c.Item().Padding(4).Column(x =>
            {
                x.Item().Text(p.Nome ?? "-").Bold().FontSize(7.5f);
                if (!string.IsNullOrWhiteSpace(p.Endereco)) x.Item().Text(p.Endereco).FontSize(6.5f);
                x.Item().Text(LinhaMunicipio(p)).FontSize(6.5f);
                x.Item().PaddingTop(1).Text("CNPJ/CPF: " + (p.Documento ?? "-") + "   IE: " + (p.Ie ?? "-")).FontSize(6.5f);
            });
        });
    }

    /// <summary>
    /// Cargo section: one row with predominant product, other characteristics and cargo value, then
    /// a quantities table only when infQ entries were read.
    /// </summary>
    private static void Carga(ColumnDescriptor col, Dacte m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "INFORMAÇÕES DA CARGA");
            c.Item().Row(r =>
            {
                CampoBox(r, "PRODUTO PREDOMINANTE", m.ProdutoPredominante, 3, borda: true);
                CampoBox(r, "OUTRAS CARACTERÍSTICAS", m.OutrasCaracteristicas, 2, borda: true);
                CampoBox(r, "VALOR TOTAL DA CARGA", m.ValorCarga, 2, borda: false);
            });
            if (m.Quantidades.Count > 0)
            {
                c.Item().BorderTop(1).BorderColor(CorBorda).Table(t =>
                {
                    t.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(3);
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(2);
                    });
                    // CabecalhoTabela puts the titles in the table header, which QuestPDF repeats
                    // when the table runs onto another page.
                    CabecalhoTabela(t, "TIPO DA MEDIDA", "UNIDADE", "QUANTIDADE");
                    foreach (var q in m.Quantidades)
                    {
                        t.Cell().Element(CelulaTabela).Text(q.TipoMedida ?? "-").FontSize(6.5f);
                        t.Cell().Element(CelulaTabela).Text(q.Unidade ?? "-").FontSize(6.5f);
                        t.Cell().Element(CelulaTabela).AlignRight().Text(q.Qtd ?? "-").FontSize(6.5f);
                    }
                });
            }
        });
    }

    private static void ValoresEImpostos(ColumnDescriptor col, Dacte m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "COMPONENTES DO VALOR DA PRESTAÇÃO DE SERVIÇO");
            // The components table is drawn only when vPrest had Comp children; the totals row
            // below is drawn in every case.
            if (m.Componentes.Count > 0)
            {
                c.Item().Table(t =>
                {
                    t.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(3);
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(3);
                        cd.RelativeColumn(2);
                    });
                    CabecalhoTabela(t, "NOME", "VALOR", "NOME", "VALOR");
                    // Components are laid out two per row. With three components, the rows hold
                    // items 0 and 1, then item 2 with empty cells on the right, which is why b may
                    // be null.
                    for (var i = 0; i < m.Componentes.Count; i += 2)
                    {
                        var a = m.Componentes[i];
                        var b = i + 1 < m.Componentes.Count ? m.Componentes[i + 1] : null;
                        t.Cell().Element(CelulaTabela).Text(a.Nome ?? "-").FontSize(6.5f);
                        t.Cell().Element(CelulaTabela).AlignRight().Text(a.Valor ?? "-").FontSize(6.5f);
                        t.Cell().Element(CelulaTabela).Text(b?.Nome ?? "").FontSize(6.5f);
                        t.Cell().Element(CelulaTabela).AlignRight().Text(b?.Valor ?? "").FontSize(6.5f);
                    }
                });
            }
            c.Item().BorderTop(1).BorderColor(CorBorda).Row(r =>
            {
                // destaque makes both totals bold and larger than the other boxes so they stand
                // out.
                CampoBox(r, "VALOR TOTAL DA PRESTAÇÃO DO SERVIÇO", m.ValorTotalPrestacao, 1, borda: true, destaque: true);
                CampoBox(r, "VALOR A RECEBER", m.ValorReceber, 1, borda: false, destaque: true);
            });
        });

        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "INFORMAÇÕES RELATIVAS AO IMPOSTO");
            c.Item().Row(r =>
            {
                // DescricaoCst adds a description for the codes it knows, shows a dash for a null
                // or empty code, and passes any other code through unchanged.
                CampoBox(r, "SITUAÇÃO TRIBUTÁRIA", DescricaoCst(m.Cst), 3, borda: true);
                CampoBox(r, "BASE DE CÁLCULO", m.BaseCalculo, 2, borda: true);
                CampoBox(r, "ALÍQUOTA ICMS", Percentual(m.AliquotaIcms), 1, borda: true);
                CampoBox(r, "VALOR ICMS", m.ValorIcms, 2, borda: true);
                CampoBox(r, "% RED. BC", Percentual(m.ReducaoBc), 1, borda: false);
            });
            // The approximate-tax line appears only when vTotTrib was present in the XML.
            if (!string.IsNullOrWhiteSpace(m.ValorTotalTributos))
            {
                c.Item().Padding(3).BorderTop(1).BorderColor(CorBorda)
                    .Text("Valor aproximado dos tributos: " + m.ValorTotalTributos + " (Lei 12.741/12)")
                    .FontSize(6);
            }
        });
    }

    private static void Documentos(ColumnDescriptor col, Dacte m)
    {
        // No originating documents means no section at all, not an empty table.
        if (m.Documentos.Count == 0) return;
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "DOCUMENTOS ORIGINÁRIOS");
            c.Item().Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(2);
                    cd.RelativeColumn(2);
                    cd.RelativeColumn(2);
                    cd.RelativeColumn(2);
                    cd.RelativeColumn(9);
                });
                CabecalhoTabela(t, "TIPO", "SÉRIE", "NÚMERO", "DATA", "CHAVE DE ACESSO / VALOR");
                foreach (var d in m.Documentos)
                {
                    t.Cell().Element(CelulaTabela).Text(d.Tipo ?? "-").FontSize(6);
                    t.Cell().Element(CelulaTabela).Text(d.Serie ?? "-").FontSize(6);
                    t.Cell().Element(CelulaTabela).Text(d.Numero ?? "-").FontSize(6);
                    t.Cell().Element(CelulaTabela).Text(d.Data ?? "-").FontSize(6);
                    // The last column prefers the key: NF-e rows show their key, infNF rows show
                    // their value, and a row with neither shows a dash.
                    t.Cell().Element(CelulaTabela).Text(!string.IsNullOrWhiteSpace(d.Chave) ? d.Chave : d.Valor ?? "-")
                        .FontSize(5.5f).FontFamily("Consolas");
                }
            });
        });
    }

    private static void Observacoes(ColumnDescriptor col, Dacte m)
    {
        // The free-text parts are collected in a fixed order, additional characteristic, then
        // service characteristic, then observations, and joined with dashes.
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(m.CaracteristicaAdicional))
            partes.Add(m.CaracteristicaAdicional!);
        if (!string.IsNullOrWhiteSpace(m.CaracteristicaServico))
            partes.Add(m.CaracteristicaServico!);
        if (!string.IsNullOrWhiteSpace(m.Observacoes))
            partes.Add(m.Observacoes!);
        // The whole section is skipped when there is no free text, no fisco note and no RNTRC.
        if (partes.Count == 0 && string.IsNullOrWhiteSpace(m.InfAdFisco) && string.IsNullOrWhiteSpace(m.Rntrc)) return;

        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "OBSERVAÇÕES");
            if (!string.IsNullOrWhiteSpace(m.Rntrc))
                c.Item().Padding(3).Text("RNTRC: " + m.Rntrc).FontSize(6.5f).Bold();
            if (partes.Count > 0)
                c.Item().Padding(3).Text(string.Join(" — ", partes)).FontSize(6.5f);
            if (!string.IsNullOrWhiteSpace(m.InfAdFisco))
            {
                c.Item().Padding(3).BorderTop(1).BorderColor(CorBorda).Column(x =>
                {
                    x.Item().Text("RESERVADO AO FISCO").FontSize(5.5f).FontColor(CorTextoClaro);
                    x.Item().Text(m.InfAdFisco!).FontSize(6);
                });
            }
        });
    }

    private static void Rodape(ColumnDescriptor col, Dacte m)
    {
        // Fixed disclaimer printed at the end of the content, after every other section.
        col.Item().PaddingTop(3).Text(
            "Documento gerado pelo rentaTra a partir do XML autorizado pela SEFAZ. "
            + "O arquivo XML é o documento com validade jurídica; este DACTE é a "
            + "representação auxiliar para leitura e acompanhamento do transporte.")
            .FontSize(5.5f).FontColor(CorTextoClaro);
    }

    /// <summary>
    /// Shared grey heading bar used at the top of the cargo, values, tax, documents and
    /// observations sections.
    /// </summary>
    internal static void TituloBloco(ColumnDescriptor c, string titulo) =>
        c.Item().Background(CorCinzaClaro).BorderBottom(1).BorderColor(CorBorda).PaddingVertical(2).PaddingHorizontal(4)
            .Text(titulo).Bold().FontSize(6);

    /// <summary>
    /// Label above value inside a weighted slot of a row. Unlike CampoBox it adds no border or
    /// padding and no dash for blank values, so callers pass the dash themselves.
    /// </summary>
    internal static void Campo(RowDescriptor r, string rotulo, string valor, uint peso)
    {
        r.RelativeItem(peso).Column(c =>
        {
            c.Item().Text(rotulo).FontSize(5.5f).FontColor(CorTextoClaro);
            c.Item().Text(valor).FontSize(7.5f);
        });
    }

    /// <summary>
    /// Weighted row slot with a small label and its value; a null or blank value prints as a dash.
    /// borda draws the divider to the next box, and destaque switches the value from 7-point to
    /// bold 9-point.
    /// </summary>
    internal static void CampoBox(RowDescriptor r, string rotulo, string? valor, uint peso, bool borda, bool destaque = false)
    {
        var item = r.RelativeItem(peso);
        if (borda) item = item.BorderRight(1).BorderColor(CorBorda);
        item.Padding(3).Column(c =>
        {
            c.Item().Text(rotulo).FontSize(5.5f).FontColor(CorTextoClaro);
            var txt = c.Item().Text(string.IsNullOrWhiteSpace(valor) ? "-" : valor).FontSize(destaque ? 9 : 7);
            if (destaque) txt.Bold();
        });
    }

    private static void CabecalhoTabela(TableDescriptor t, params string[] titulos)
    {
        t.Header(h =>
        {
            foreach (var titulo in titulos)
            {
                h.Cell().Background(CorCinzaClaro).BorderBottom(1).BorderColor(CorBorda).PaddingVertical(2).PaddingHorizontal(3)
                    .Text(titulo).Bold().FontSize(5.5f);
            }
        });
    }

    /// <summary>
    /// Cell style for table bodies: a light bottom rule and small padding, applied through Element
    /// so each cell gets the same look.
    /// </summary>
    private static IContainer CelulaTabela(IContainer c) =>
        c.BorderBottom(1).BorderColor("#DDDDDD").PaddingVertical(2).PaddingHorizontal(3);

    // ------------------------------------------------------------------
    // Auxiliares
    // ------------------------------------------------------------------

    private static string DescricaoCst(string? cst) => cst switch
    {
        "00"  => "00 - Tributação normal do ICMS",
        "20"  => "20 - Tributação com BC reduzida",
        "40"  => "40 - ICMS isenção",
        "41"  => "41 - ICMS não tributada",
        "45"  => "45 - ICMS isento, não tributado ou diferido",
        "51"  => "51 - ICMS diferido",
        "60"  => "60 - ICMS cobrado por substituição tributária",
        "90"  => "90 - ICMS outros",
        ""    => "-",
        null  => "-",
        _     => cst,
    };

    /// <summary>
    /// Looks up the trimmed code in the table. A null or blank code gives null; an unknown code
    /// gives the trimmed code itself, so values never disappear just because a table lacks them.
    /// </summary>
    internal static string? Dominio(string? codigo, Dictionary<string, string> tabela)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return null;
        return tabela.TryGetValue(codigo.Trim(), out var descricao) ? descricao : codigo.Trim();
    }

    // Primeiro descendente com algum dos local-names, em qualquer namespace.
    internal static XElement? G(XDocument doc, params string[] nomes) =>
        doc.Descendants().FirstOrDefault(e => nomes.Contains(e.Name.LocalName, StringComparer.OrdinalIgnoreCase));

    // Todos os descendentes com o local-name dado, em qualquer namespace.
    internal static IEnumerable<XElement> Todos(XDocument doc, string nome) =>
        doc.Descendants().Where(e => string.Equals(e.Name.LocalName, nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the text of the first descendant of pai, at any depth, whose local name matches any
    /// of the names ignoring case. The match is the first in document order, not the first name in
    /// the list; a null parent gives null.
    /// </summary>
    internal static string? V(XElement? pai, params string[] nomes)
    {
        if (pai is null) return null;
        // Primeiro descendente com algum dos local-names, em qualquer namespace.
        var el = pai.Descendants().FirstOrDefault(e => nomes.Contains(e.Name.LocalName, StringComparer.OrdinalIgnoreCase));
        return el?.Value;
    }

    /// <summary>
    /// Varre todo o documento (descendentes netos inclusos) pelo local-name em qualquer namespace.
    /// </summary>
    internal static string? V(XDocument doc, params string[] nomes)
    {
        // Same match as the element overload but across the whole document, so it finds the first
        // occurrence wherever it sits.
        var el = doc.Descendants().FirstOrDefault(e => nomes.Contains(e.Name.LocalName, StringComparer.OrdinalIgnoreCase));
        return el?.Value;
    }

    /// <summary>
    /// Keeps only digit characters: "12.345-6" becomes "123456". Null or whitespace gives null,
    /// while text with no digits gives an empty string.
    /// </summary>
    internal static string? Digitos(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        return new string(texto.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Example: municipality with a null state gives the municipality text followed by " - ", and
    /// TrimEnd removes the trailing spaces and dash, leaving just the municipality.
    /// </summary>
    private static string Local(string? municipio, string? uf)
    {
        if (string.IsNullOrWhiteSpace(municipio)) return "-";
        return (municipio + " - " + uf).TrimEnd(' ', '-');
    }

    /// <summary>
    /// Joins district, city with state, and CEP using two spaces, skipping missing parts; if none
    /// is present the line is a dash.
    /// </summary>
    private static string LinhaMunicipio(Pessoa p)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(p.Bairro)) partes.Add(p.Bairro!);
        if (!string.IsNullOrWhiteSpace(p.Municipio)) partes.Add((p.Municipio + " - " + p.Uf).TrimEnd(' ', '-'));
        if (!string.IsNullOrWhiteSpace(p.Cep)) partes.Add("CEP " + p.Cep);
        return partes.Count > 0 ? string.Join("  ", partes) : "-";
    }

    /// <summary>
    /// Masks by digit count after stripping other characters: 12345678901 becomes 123.456.789-01
    /// and 12345678000199 becomes 12.345.678/0001-99. Any other length is returned as the bare
    /// digits.
    /// </summary>
    internal static string? DocumentoFormatado(string? doc)
    {
        var n = Digitos(doc);
        if (string.IsNullOrWhiteSpace(n)) return null;
        return n.Length switch
        {
            11 => $"{n.Substring(0, 3)}.{n.Substring(3, 3)}.{n.Substring(6, 3)}-{n.Substring(9, 2)}",
            14 => $"{n.Substring(0, 2)}.{n.Substring(2, 3)}.{n.Substring(5, 3)}/{n.Substring(8, 4)}-{n.Substring(12, 2)}",
            _ => n,
        };
    }

    /// <summary>
    /// Eight digits become 12345-678; any other count is returned as the bare digits, and null
    /// input stays null.
    /// </summary>
    internal static string? Cep(string? cep)
    {
        var n = Digitos(cep);
        return n?.Length == 8 ? n.Substring(0, 5) + "-" + n.Substring(5, 3) : n;
    }

    /// <summary>
    /// A value whose digits do not make exactly 44 is returned as given, including any non-digit
    /// characters; eleven groups of four cover all 44 digits.
    /// </summary>
    internal static string ChaveFormatada(string? chave)
    {
        if (string.IsNullOrWhiteSpace(chave)) return "-";
        var n = Digitos(chave);
        if (n?.Length != 44) return chave;
        return string.Join(" ", Enumerable.Range(0, 11).Select(i => n.Substring(i * 4, 4)));
    }

    /// <summary>
    /// Parsing uses the invariant culture, so the XML's dot is the decimal separator, while output
    /// uses pt-BR grouping and comma: 1234.5 becomes 1.234,50.
    /// </summary>
    internal static string? Moeda(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        return decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))
            : valor;
    }

    /// <summary>
    /// Same parsing as Moeda with a chosen number of decimals: with four, 2.5 becomes 2,5000.
    /// </summary>
    internal static string? Numero(string? valor, int casas)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        return decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("N" + casas, CultureInfo.GetCultureInfo("pt-BR"))
            : valor;
    }

    /// <summary>
    /// Appends % to the already formatted text, so 12,00 becomes 12,00%; null or blank stays null
    /// and the box shows a dash.
    /// </summary>
    private static string? Percentual(string? valor)
        => string.IsNullOrWhiteSpace(valor) ? null : valor + "%";

    /// <summary>
    /// Parses with the invariant culture and prints day, month, year and time as written in the
    /// value, without the offset; unparsable text is returned unchanged.
    /// </summary>
    internal static string? DataHora(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        return DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy HH:mm:ss")
            : texto;
    }

    /// <summary>
    /// Date-only version for originating notes, printing day, month and year; text that does not
    /// parse is returned unchanged.
    /// </summary>
    private static string? Data(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        return DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy")
            : texto;
    }

    /// <summary>
    /// Lookup tables for Dominio. Keys must match the trimmed code exactly, so a code written as 1
    /// does not hit a table keyed 01, and any code that is missing passes through as written.
    /// </summary>
    private static readonly Dictionary<string, string> TiposCte = new()
    {
        ["0"] = "0 - Normal",
        ["1"] = "1 - Complemento de Valores",
        ["2"] = "2 - Anulação",
        ["3"] = "3 - Substituição",
    };

    private static readonly Dictionary<string, string> TiposServico = new()
    {
        ["0"] = "0 - Normal",
        ["1"] = "1 - Subcontratação",
        ["2"] = "2 - Redespacho",
        ["3"] = "3 - Redespacho Intermediário",
        ["4"] = "4 - Serviço Vinculado a Multimodal",
    };

    private static readonly Dictionary<string, string> Modais = new()
    {
        ["01"] = "Rodoviário",
        ["02"] = "Aéreo",
        ["03"] = "Aquaviário",
        ["04"] = "Ferroviário",
        ["05"] = "Dutoviário",
        ["06"] = "Multimodal",
    };

    private static readonly Dictionary<string, string> Tomadores = new()
    {
        ["0"] = "Remetente",
        ["1"] = "Expedidor",
        ["2"] = "Recebedor",
        ["3"] = "Destinatário",
        ["4"] = "Outros",
    };

    private static readonly Dictionary<string, string> FormasEmissao = new()
    {
        ["1"] = "Normal",
        ["4"] = "EPEC pela SVC",
        ["5"] = "Contingência FSDA",
        ["7"] = "Autorização pela SVC-RS",
        ["8"] = "Autorização pela SVC-SP",
    };

    /// <summary>
    /// Homologacao relies on the homologation entry starting with 2.
    /// </summary>
    private static readonly Dictionary<string, string> Ambientes = new()
    {
        ["1"] = "1 - Produção",
        ["2"] = "2 - Homologação",
    };

    /// <summary>
    /// Cargo unit codes from infQ/cUnid, shown in the quantities table.
    /// </summary>
    private static readonly Dictionary<string, string> Unidades = new()
    {
        ["00"] = "M3",
        ["01"] = "KG",
        ["02"] = "TON",
        ["03"] = "UNIDADE",
        ["04"] = "LITROS",
        ["05"] = "MMBTU",
    };

    /// <summary>
    /// Only the two model codes listed here get a description; other mod values keep their code,
    /// and an absent mod becomes NF.
    /// </summary>
    private static readonly Dictionary<string, string> ModelosNf = new()
    {
        ["01"] = "NF 01/1A",
        ["04"] = "NF Produtor",
    };

    // ------------------------------------------------------------------
    // Modelos de dados
    // ------------------------------------------------------------------

    private sealed class Pessoa
    {
        /// <summary>
        /// Plain mutable holder; every field stays null unless LerPessoa found the matching
        /// element.
        /// </summary>
        public string? Nome, Documento, Ie, Endereco, Bairro, Municipio, Uf, Cep, Pais, Fone;
        /// <summary>
        /// A party counts as empty when it has neither a name nor a document, even if address
        /// fields are filled; Participantes uses this to decide whether to draw optional blocks.
        /// </summary>
        public bool Vazio => string.IsNullOrWhiteSpace(Nome) && string.IsNullOrWhiteSpace(Documento);
    }

    private sealed class Componente
    {
        public string? Nome, Valor;
    }

    private sealed class Quantidade
    {
        public string? Unidade, TipoMedida, Qtd;
    }

    private sealed class DocumentoOriginario
    {
        public string? Tipo, Numero, Serie, Data, Chave, Valor;
    }

    /// <summary>
    /// Flat view of one CT-e with every value already formatted as a display string, filled by Ler
    /// and only read by the drawing methods.
    /// </summary>
    private sealed class Dacte
    {
        public string? Chave, Modelo, Serie, Numero, DataEmissao, Cfop, NaturezaOperacao;
        public string? TipoCte, TipoServico, Modal, FormaEmissao, Ambiente, Tomador;
        public string? MunicipioInicio, UfInicio, MunicipioFim, UfFim;
        public string? ProdutoPredominante, OutrasCaracteristicas, ValorCarga;
        public string? ValorTotalPrestacao, ValorReceber;
        public string? Cst, BaseCalculo, AliquotaIcms, ValorIcms, ReducaoBc, ValorTotalTributos;
        public string? InfAdFisco, Observacoes, Rntrc, CaracteristicaAdicional, CaracteristicaServico;
        public string? Protocolo, DataProtocolo, QrCode;

        /// <summary>
        /// Compares the raw mod text exactly, so only 67 with no surrounding whitespace selects the
        /// Outros Serviços subtitle.
        /// </summary>
        public bool EhOs => Modelo == "67";
        public bool Homologacao => Ambiente?.StartsWith("2") ?? false;

        /// <summary>
        /// Parties and lists start out non-null, so drawing code can read Vazio and Count without
        /// null checks even when Ler found nothing.
        /// </summary>
        public Pessoa Emitente = new();
        public Pessoa Remetente = new();
        public Pessoa Destinatario = new();
        public Pessoa Expedidor = new();
        public Pessoa Recebedor = new();
        public Pessoa TomadorDados = new();
        public List<Quantidade> Quantidades = new();
        public List<Componente> Componentes = new();
        public List<DocumentoOriginario> Documentos = new();
    }
}
