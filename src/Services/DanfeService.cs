/*
 * Turns an authorised NF-e XML into a DANFE PDF. GerarPdf calls Ler, which flattens the XML into a
 * Danfe model made only of display-ready strings, with nested Pessoa and Item objects. Desenhar
 * then prints those strings through section methods called in a fixed top-to-bottom order. Only
 * the products table can grow, so the content may run onto further pages, with the table header
 * repeated and a page counter in the footer. Parse or drawing failures, and models without an
 * access key, end as an empty byte array instead of an exception.
 */
using System.Globalization;
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static rentaTra.Services.DacteService;

namespace rentaTra.Services;

/// <summary>
/// DANFE - Documento Auxiliar da Nota Fiscal Eletrônica (modelo 55), a partir do XML
/// autorizado (nfeProc ou NFe). Elementos lidos só pelo local-name.
/// </summary>
public static class DanfeService
{
    /// <summary>
    /// Nunca lança: qualquer falha (XML mal formado, sem infNFe, sem chave) devolve array vazio.
    /// </summary>
    public static byte[] GerarPdf(string xmlNFe)
    {
        // Three cases return zero bytes: blank input, a null model, and a model without a key.
        // Callers must check the length.
        try
        {
            if (string.IsNullOrWhiteSpace(xmlNFe)) return [];
            var m = Ler(xmlNFe);
            // A blank key aborts the whole DANFE. A key that is present but not 44 characters long
            // still renders, only without the barcode.
            if (m is null || string.IsNullOrWhiteSpace(m.Chave)) return [];
            return Desenhar(m);
        }
        catch (Exception ex)
        {
            // Only the message is logged; the stack trace is lost.
            Console.WriteLine($"Erro ao gerar DANFE: {ex.Message}");
            return [];
        }
    }

    // ------------------------------------------------------------------
    // Leitura do XML
    // ------------------------------------------------------------------

    private static Danfe? Ler(string xml)
    {
        var doc = XDocument.Parse(xml);
        // infNFe and ide are both required. Without either, Ler returns null and no PDF is
        // produced.
        var inf = G(doc, "infNFe");
        var ide = G(doc, "ide");
        if (inf is null || ide is null) return null;

        var m = new Danfe();
        // O Id traz "NFe" antes dos 44 dígitos; sem 44 dígitos vale o chNFe do protocolo.
        m.Chave = Digitos(inf.Attribute("Id")?.Value);
        // The fallback reads chNFe anywhere in the document, which exists in the protocol of an
        // nfeProc. A bare NFe with a bad Id keeps whatever the Id produced.
        if (m.Chave?.Length != 44) m.Chave = Digitos(V(doc, "chNFe"));

        m.Serie = V(ide, "serie");
        m.Numero = V(ide, "nNF");
        m.TipoNf = V(ide, "tpNF");
        m.NaturezaOperacao = V(ide, "natOp");
        // Each date is passed two element names, one for the date-time form and one for the
        // date-only form. DataHora then decides the output format by the text's length.
        m.DataEmissao = DataHora(V(ide, "dhEmi", "dEmi"));
        m.DataSaida = DataHora(V(ide, "dhSaiEnt", "dSaiEnt"));
        // tpAmb 2 switches on the homologation banner at the top of the first page.
        m.Homologacao = V(ide, "tpAmb") == "2";

        var emit = G(doc, "emit");
        // LerPessoa never returns null, so the drawing code can read Emitente fields without
        // checks even when emit is missing.
        m.Emitente = LerPessoa(emit);
        m.IeSt = V(emit, "IEST");
        m.Destinatario = LerPessoa(G(doc, "dest"));

        // All header tax and value boxes come from this one ICMSTot group, not from summing the
        // items.
        var tot = G(doc, "ICMSTot");
        m.BcIcms = Moeda(V(tot, "vBC"));
        m.ValorIcms = Moeda(V(tot, "vICMS"));
        m.BcSt = Moeda(V(tot, "vBCST"));
        m.ValorSt = Moeda(V(tot, "vST"));
        m.ValorProdutos = Moeda(V(tot, "vProd"));
        m.Frete = Moeda(V(tot, "vFrete"));
        m.Seguro = Moeda(V(tot, "vSeg"));
        m.Desconto = Moeda(V(tot, "vDesc"));
        m.Outras = Moeda(V(tot, "vOutro"));
        m.ValorIpi = Moeda(V(tot, "vIPI"));
        m.ValorNota = Moeda(V(tot, "vNF"));
        m.ValorTributos = Moeda(V(tot, "vTotTrib"));

        var transp = G(doc, "transp");
        // The numeric modFrete code is mapped through ModalidadesFrete into the labelled text
        // shown in the transport block.
        m.ModalidadeFrete = Dominio(V(transp, "modFrete"), ModalidadesFrete);
        // Filho looks only at direct children of transp. The carrier is built inline because its
        // address is a single xEnder field rather than an ender group, so LerPessoa does not fit.
        var transporta = Filho(transp, "transporta");
        m.Transportador = new Pessoa
        {
            Nome = V(transporta, "xNome"),
            Documento = DocumentoFormatado(V(transporta, "CNPJ", "CPF")),
            Ie = V(transporta, "IE"),
            Endereco = V(transporta, "xEnder"),
            Municipio = V(transporta, "xMun"),
            Uf = V(transporta, "UF"),
        };
        var veic = Filho(transp, "veicTransp");
        m.Placa = V(veic, "placa");
        m.UfPlaca = V(veic, "UF");
        m.Rntc = V(veic, "RNTC");
        var vol = Filho(transp, "vol");
        m.QtdVolumes = V(vol, "qVol");
        m.Especie = V(vol, "esp");
        m.Marca = V(vol, "marca");
        m.NumeracaoVolumes = V(vol, "nVol");
        // Numero is given a precision per field: 3 for weights, 4 for quantity and unit price, 2
        // for rates.
        m.PesoLiquido = Numero(V(vol, "pesoL"), 3);
        m.PesoBruto = Numero(V(vol, "pesoB"), 3);

        // One Item is added per det element, in document order, which is the row order of the
        // products table.
        foreach (var det in Todos(doc, "det"))
        {
            var prod = Filho(det, "prod");
            // O primeiro filho de ICMS é o grupo enviado (ICMS00, ICMS20, ICMSSN102...).
            var icms = det.Descendants().FirstOrDefault(e => e.Name.LocalName == "ICMS")?.Elements().FirstOrDefault();
            var ipi = det.Descendants().FirstOrDefault(e => e.Name.LocalName == "IPI");
            m.Itens.Add(new Item
            {
                Codigo = V(prod, "cProd"),
                Descricao = V(prod, "xProd"),
                Ncm = V(prod, "NCM"),
                Cst = V(icms, "orig") + V(icms, "CST", "CSOSN"),
                Cfop = V(prod, "CFOP"),
                Unidade = V(prod, "uCom"),
                Quantidade = Numero(V(prod, "qCom"), 4),
                ValorUnitario = Numero(V(prod, "vUnCom"), 4),
                ValorTotal = Moeda(V(prod, "vProd")),
                BcIcms = Moeda(V(icms, "vBC")),
                ValorIcms = Moeda(V(icms, "vICMS")),
                ValorIpi = Moeda(V(ipi, "vIPI")),
                AliquotaIcms = Numero(V(icms, "pICMS"), 2),
                AliquotaIpi = Numero(V(ipi, "pIPI"), 2),
            });
        }

        var infAdic = G(doc, "infAdic");
        m.InfCpl = V(infAdic, "infCpl");
        m.InfAdFisco = V(infAdic, "infAdFisco");

        // infProt exists only in an nfeProc wrapper. For a bare NFe, the protocol and its date
        // stay empty, and the header box shows nothing.
        var infProt = G(doc, "infProt");
        m.Protocolo = V(infProt, "nProt");
        m.DataProtocolo = DataHora(V(infProt, "dhRecbto"));
        return m;
    }

    /// <summary>
    /// Shared by emitter and recipient. A null root gives an empty Pessoa, so callers never need a
    /// null check.
    /// </summary>
    private static Pessoa LerPessoa(XElement? raiz)
    {
        var p = new Pessoa();
        if (raiz is null) return p;
        p.Nome = V(raiz, "xNome");
        p.Documento = DocumentoFormatado(V(raiz, "CNPJ", "CPF"));
        p.Ie = V(raiz, "IE");
        // Matching any child whose name starts with "ender", ignoring case, lets the same code
        // read both the emitter's and the recipient's address groups.
        var ender = raiz.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("ender", StringComparison.OrdinalIgnoreCase));
        if (ender is not null)
        {
            // Blank parts are skipped before joining: street "Rua A", number "10" and no
            // complement give "Rua A, 10".
            p.Endereco = string.Join(", ", new[] { V(ender, "xLgr"), V(ender, "nro"), V(ender, "xCpl") }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            p.Bairro = V(ender, "xBairro");
            p.Municipio = V(ender, "xMun");
            p.Uf = V(ender, "UF");
            p.Cep = Cep(V(ender, "CEP"));
            p.Fone = V(ender, "fone");
        }
        return p;
    }

    // ------------------------------------------------------------------
    // Desenho
    // ------------------------------------------------------------------

    private static byte[] Desenhar(Danfe m)
    {
        // The licence is a process-wide QuestPDF setting and is assigned on every call.
        QuestPDF.Settings.License = LicenseType.Professional;

        var documento = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(8, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(7));

                page.Content().Column(col =>
                {
                    col.Spacing(3);
                    if (m.Homologacao)
                    {
                        col.Item().Background("#FFF3CD").Border(1).BorderColor("#E6B800")
                           .Padding(4).AlignCenter()
                           .Text("NF-E EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO — SEM VALOR FISCAL")
                           .Bold().FontSize(9);
                    }
                    // The section calls run in this order because each one appends to the same
                    // column, from top to bottom. Reordering them reorders the printed DANFE.
                    Canhoto(col, m);
                    Cabecalho(col, m);
                    Destinatario(col, m);
                    Imposto(col, m);
                    Transporte(col, m);
                    Produtos(col, m);
                    DadosAdicionais(col, m);
                });

                // The footer is repeated on every page. CurrentPageNumber and TotalPages are
                // resolved by QuestPDF at render time.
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

        using var ms = new MemoryStream();
        documento.GeneratePdf(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The receipt stub has a 5:1 split. The signature fields get empty values so they print as
    /// blank boxes to be filled by hand.
    /// </summary>
    private static void Canhoto(ColumnDescriptor col, Danfe m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Row(r =>
        {
            r.RelativeItem(5).BorderRight(1).BorderColor(CorBorda).Padding(3).Column(x =>
            {
                x.Item().Text("RECEBEMOS DE " + (m.Emitente.Nome ?? "-") + " OS PRODUTOS E/OU SERVIÇOS CONSTANTES DA NOTA FISCAL ELETRÔNICA INDICADA AO LADO")
                    .FontSize(5.5f).FontColor(CorTextoClaro);
                x.Item().PaddingTop(8).Row(y =>
                {
                    Campo(y, "DATA DE RECEBIMENTO", "", 1);
                    Campo(y, "IDENTIFICAÇÃO E ASSINATURA DO RECEBEDOR", "", 3);
                });
            });
            r.RelativeItem(1).Padding(3).AlignCenter().Column(x =>
            {
                x.Item().AlignCenter().Text("NF-e").Bold().FontSize(9);
                x.Item().AlignCenter().Text("Nº " + NumeroFormatado(m.Numero)).Bold().FontSize(7.5f);
                x.Item().AlignCenter().Text("SÉRIE " + (m.Serie ?? "-")).FontSize(7);
            });
        });
    }

    /// <summary>
    /// The first row has three columns weighted 4:2:4: emitter, DANFE title and fiscal control.
    /// Below it come the operation row and the registration row.
    /// </summary>
    private static void Cabecalho(ColumnDescriptor col, Danfe m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Row(r =>
        {
            r.RelativeItem(4).BorderRight(1).BorderColor(CorBorda).Padding(5).Column(c =>
            {
                c.Item().Text(m.Emitente.Nome ?? "-").Bold().FontSize(10);
                if (!string.IsNullOrWhiteSpace(m.Emitente.Endereco))
                    c.Item().Text(m.Emitente.Endereco).FontSize(6.5f);
                c.Item().Text(LinhaMunicipio(m.Emitente)).FontSize(6.5f);
                if (!string.IsNullOrWhiteSpace(m.Emitente.Fone))
                    c.Item().Text("Fone: " + m.Emitente.Fone).FontSize(6.5f);
            });

            r.RelativeItem(2).BorderRight(1).BorderColor(CorBorda).Padding(5).Column(c =>
            {
                c.Item().AlignCenter().Text("DANFE").Bold().FontSize(15);
                c.Item().AlignCenter().Text("Documento Auxiliar da Nota Fiscal Eletrônica").FontSize(5.5f).FontColor(CorTextoClaro);
                c.Item().PaddingTop(3).Row(x =>
                {
                    x.RelativeItem(3).Column(y =>
                    {
                        y.Item().Text("0 - ENTRADA").FontSize(6);
                        y.Item().Text("1 - SAÍDA").FontSize(6);
                    });
                    // TipoNf is printed as received in the box beside the "0 - ENTRADA" and "1 -
                    // SAÍDA" legend. It is not validated against those two values.
                    x.RelativeItem(1).Border(1).BorderColor(CorBorda).AlignCenter().AlignMiddle()
                        .Text(m.TipoNf ?? "-").Bold().FontSize(10);
                });
                c.Item().PaddingTop(3).AlignCenter().Text("Nº " + NumeroFormatado(m.Numero)).Bold().FontSize(8);
                c.Item().AlignCenter().Text("SÉRIE " + (m.Serie ?? "-")).Bold().FontSize(8);
                // O cabeçalho só sai na primeira folha.
                c.Item().AlignCenter().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(7));
                    t.Span("FOLHA ");
                    t.CurrentPageNumber();
                    t.Span("/");
                    t.TotalPages();
                });
            });

            r.RelativeItem(4).Padding(5).Column(c =>
            {
                c.Item().Text("CONTROLE DO FISCO").FontSize(5.5f).FontColor(CorTextoClaro);
                // The key is known to be non-blank here because GerarPdf checked it. The barcode
                // is drawn only for exactly 44 characters, an even count as Code128C.Svg demands.
                if (m.Chave!.Length == 44)
                    c.Item().PaddingVertical(3).Height(30).Svg(Code128C.Svg(m.Chave)).FitWidth();
                c.Item().Text("CHAVE DE ACESSO").FontSize(5.5f).FontColor(CorTextoClaro);
                c.Item().Text(ChaveFormatada(m.Chave)).FontSize(6).FontFamily("Consolas");
                c.Item().PaddingTop(3).Text("Consulta de autenticidade no portal nacional da NF-e www.nfe.fazenda.gov.br/portal ou no site da Sefaz Autorizadora")
                    .FontSize(5).FontColor(CorTextoClaro);
            });
        });

        col.Item().Border(1).BorderColor(CorBorda).Row(r =>
        {
            CampoBox(r, "NATUREZA DA OPERAÇÃO", m.NaturezaOperacao, 3, borda: true);
            // The protocol box joins number and date as "nProt - date". It is passed null when
            // there is no protocol, so CampoBox receives no stray " - ".
            CampoBox(r, "PROTOCOLO DE AUTORIZAÇÃO DE USO",
                string.IsNullOrWhiteSpace(m.Protocolo) ? null : m.Protocolo + " - " + m.DataProtocolo, 2, borda: false);
        });
        col.Item().Border(1).BorderColor(CorBorda).Row(r =>
        {
            CampoBox(r, "INSCRIÇÃO ESTADUAL", m.Emitente.Ie, 1, borda: true);
            CampoBox(r, "INSC. ESTADUAL DO SUBST. TRIBUTÁRIO", m.IeSt, 1, borda: true);
            CampoBox(r, "CNPJ", m.Emitente.Documento, 1, borda: false);
        });
    }

    private static void Destinatario(ColumnDescriptor col, Danfe m)
    {
        var d = m.Destinatario;
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "DESTINATÁRIO / REMETENTE");
            c.Item().Row(r =>
            {
                CampoBox(r, "NOME / RAZÃO SOCIAL", d.Nome, 5, borda: true);
                CampoBox(r, "CNPJ / CPF", d.Documento, 2, borda: true);
                CampoBox(r, "DATA DA EMISSÃO", m.DataEmissao, 2, borda: false);
            });
            c.Item().BorderTop(1).BorderColor(CorBorda).Row(r =>
            {
                CampoBox(r, "ENDEREÇO", d.Endereco, 4, borda: true);
                CampoBox(r, "BAIRRO / DISTRITO", d.Bairro, 2, borda: true);
                CampoBox(r, "CEP", d.Cep, 1, borda: true);
                CampoBox(r, "DATA DA SAÍDA / ENTRADA", m.DataSaida, 2, borda: false);
            });
            c.Item().BorderTop(1).BorderColor(CorBorda).Row(r =>
            {
                CampoBox(r, "MUNICÍPIO", d.Municipio, 4, borda: true);
                CampoBox(r, "FONE / FAX", d.Fone, 2, borda: true);
                CampoBox(r, "UF", d.Uf, 1, borda: true);
                CampoBox(r, "INSCRIÇÃO ESTADUAL", d.Ie, 2, borda: false);
            });
        });
    }

    private static void Imposto(ColumnDescriptor col, Danfe m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "CÁLCULO DO IMPOSTO");
            c.Item().Row(r =>
            {
                CampoBox(r, "BASE DE CÁLC. DO ICMS", m.BcIcms, 1, borda: true);
                CampoBox(r, "VALOR DO ICMS", m.ValorIcms, 1, borda: true);
                CampoBox(r, "BASE DE CÁLC. ICMS ST", m.BcSt, 1, borda: true);
                CampoBox(r, "VALOR DO ICMS ST", m.ValorSt, 1, borda: true);
                CampoBox(r, "VALOR APROX. TRIBUTOS", m.ValorTributos, 1, borda: true);
                CampoBox(r, "VALOR TOTAL DOS PRODUTOS", m.ValorProdutos, 1, borda: false);
            });
            c.Item().BorderTop(1).BorderColor(CorBorda).Row(r =>
            {
                CampoBox(r, "VALOR DO FRETE", m.Frete, 1, borda: true);
                CampoBox(r, "VALOR DO SEGURO", m.Seguro, 1, borda: true);
                CampoBox(r, "DESCONTO", m.Desconto, 1, borda: true);
                CampoBox(r, "OUTRAS DESPESAS", m.Outras, 1, borda: true);
                CampoBox(r, "VALOR TOTAL DO IPI", m.ValorIpi, 1, borda: true);
                // Only the total note value uses destaque, marking it as the highlighted box.
                CampoBox(r, "VALOR TOTAL DA NOTA", m.ValorNota, 1, borda: false, destaque: true);
            });
        });
    }

    private static void Transporte(ColumnDescriptor col, Danfe m)
    {
        var t = m.Transportador;
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "TRANSPORTADOR / VOLUMES TRANSPORTADOS");
            c.Item().Row(r =>
            {
                CampoBox(r, "NOME / RAZÃO SOCIAL", t.Nome, 4, borda: true);
                CampoBox(r, "FRETE POR CONTA", m.ModalidadeFrete, 3, borda: true);
                CampoBox(r, "CÓDIGO ANTT", m.Rntc, 1, borda: true);
                CampoBox(r, "PLACA DO VEÍCULO", m.Placa, 1, borda: true);
                CampoBox(r, "UF", m.UfPlaca, 1, borda: true);
                CampoBox(r, "CNPJ / CPF", t.Documento, 2, borda: false);
            });
            c.Item().BorderTop(1).BorderColor(CorBorda).Row(r =>
            {
                CampoBox(r, "ENDEREÇO", t.Endereco, 5, borda: true);
                CampoBox(r, "MUNICÍPIO", t.Municipio, 3, borda: true);
                CampoBox(r, "UF", t.Uf, 1, borda: true);
                CampoBox(r, "INSCRIÇÃO ESTADUAL", t.Ie, 3, borda: false);
            });
            c.Item().BorderTop(1).BorderColor(CorBorda).Row(r =>
            {
                CampoBox(r, "QUANTIDADE", m.QtdVolumes, 1, borda: true);
                CampoBox(r, "ESPÉCIE", m.Especie, 2, borda: true);
                CampoBox(r, "MARCA", m.Marca, 2, borda: true);
                CampoBox(r, "NUMERAÇÃO", m.NumeracaoVolumes, 2, borda: true);
                CampoBox(r, "PESO BRUTO", m.PesoBruto, 2, borda: true);
                CampoBox(r, "PESO LÍQUIDO", m.PesoLiquido, 2, borda: false);
            });
        });
    }

    /// <summary>
    /// Items fill this table row by row. It is the only part that grows with the document, so long
    /// notes spill onto further pages.
    /// </summary>
    private static void Produtos(ColumnDescriptor col, Danfe m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "DADOS DOS PRODUTOS / SERVIÇOS");
            c.Item().Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    // There are 14 weights for 14 headers and 14 Celula calls per item. Their sum
                    // is 55, so the description gets 12/55 of the width. Adding a column means
                    // changing all three lists in step.
                    foreach (var peso in new uint[] { 4, 12, 4, 2, 3, 2, 4, 4, 4, 4, 3, 3, 3, 3 })
                        cd.RelativeColumn(peso);
                });
                CabecalhoTabela(t, "CÓDIGO", "DESCRIÇÃO DO PRODUTO / SERVIÇO", "NCM/SH", "CST", "CFOP", "UN",
                    "QUANT.", "VALOR UNIT.", "VALOR TOTAL", "BC ICMS", "VALOR ICMS", "VALOR IPI", "ALÍQ. ICMS", "ALÍQ. IPI");
                // The 14 Celula calls per item must stay in header order, because the table places
                // cells left to right and wraps after the fourteenth.
                foreach (var i in m.Itens)
                {
                    Celula(t, i.Codigo);
                    Celula(t, i.Descricao);
                    Celula(t, i.Ncm);
                    Celula(t, i.Cst);
                    Celula(t, i.Cfop);
                    Celula(t, i.Unidade);
                    Celula(t, i.Quantidade, direita: true);
                    Celula(t, i.ValorUnitario, direita: true);
                    Celula(t, i.ValorTotal, direita: true);
                    Celula(t, i.BcIcms, direita: true);
                    Celula(t, i.ValorIcms, direita: true);
                    Celula(t, i.ValorIpi, direita: true);
                    Celula(t, i.AliquotaIcms, direita: true);
                    Celula(t, i.AliquotaIpi, direita: true);
                }
            });
        });
    }

    private static void DadosAdicionais(ColumnDescriptor col, Danfe m)
    {
        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
        {
            TituloBloco(c, "DADOS ADICIONAIS");
            // MinHeight(50) keeps the additional-data area at least 50 points tall even when both
            // texts are empty.
            c.Item().MinHeight(50).Row(r =>
            {
                r.RelativeItem(3).BorderRight(1).BorderColor(CorBorda).Padding(3).Column(x =>
                {
                    x.Item().Text("INFORMAÇÕES COMPLEMENTARES").FontSize(5.5f).FontColor(CorTextoClaro);
                    x.Item().Text(m.InfCpl ?? "").FontSize(6.5f);
                });
                r.RelativeItem(2).Padding(3).Column(x =>
                {
                    x.Item().Text("RESERVADO AO FISCO").FontSize(5.5f).FontColor(CorTextoClaro);
                    x.Item().Text(m.InfAdFisco ?? "").FontSize(6.5f);
                });
            });
        });
    }

    private static void CabecalhoTabela(TableDescriptor t, params string[] titulos)
    {
        // Cells added in Header are repeated at the top of each page the table spans.
        t.Header(h =>
        {
            foreach (var titulo in titulos)
            {
                h.Cell().Background(CorCinzaClaro).BorderBottom(1).BorderColor(CorBorda).PaddingVertical(2).PaddingHorizontal(2)
                    .Text(titulo).Bold().FontSize(5);
            }
        });
    }

    private static void Celula(TableDescriptor t, string? valor, bool direita = false)
    {
        // Every cell shares the CelulaTabela styling. Numeric columns are additionally
        // right-aligned, and null values print as empty text.
        var c = t.Cell().Element(CelulaTabela);
        if (direita) c = c.AlignRight();
        c.Text(valor ?? "").FontSize(5.5f);
    }

    /// <summary>
    /// Row separators use a lighter grey than CorBorda so the outer frame stays dominant.
    /// </summary>
    private static IContainer CelulaTabela(IContainer c) =>
        c.BorderBottom(1).BorderColor("#DDDDDD").PaddingVertical(2).PaddingHorizontal(2);

    // ------------------------------------------------------------------
    // Auxiliares
    // ------------------------------------------------------------------

    private static XElement? Filho(XElement? pai, string nome) =>
        pai?.Elements().FirstOrDefault(e => e.Name.LocalName == nome);

    /// <summary>
    /// Each part is included only when present, and the parts are separated by two spaces. Bairro
    /// "Centro", Municipio "Santos" and no UF give "Centro  Santos", because TrimEnd drops the
    /// dangling " - ". With nothing present, the result is "-".
    /// </summary>
    private static string LinhaMunicipio(Pessoa p)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(p.Bairro)) partes.Add(p.Bairro!);
        if (!string.IsNullOrWhiteSpace(p.Municipio)) partes.Add((p.Municipio + " - " + p.Uf).TrimEnd(' ', '-'));
        if (!string.IsNullOrWhiteSpace(p.Cep)) partes.Add("CEP " + p.Cep);
        return partes.Count > 0 ? string.Join("  ", partes) : "-";
    }

    /// <summary>nNF com 9 dígitos em grupos de três: 123 vira "000.000.123".</summary>
    private static string NumeroFormatado(string? numero)
    {
        // If Digitos yields nothing, or more than nine characters, the raw text (or "-") is shown
        // unpadded.
        var n = Digitos(numero);
        if (string.IsNullOrEmpty(n) || n!.Length > 9) return numero ?? "-";
        // "4567" is padded to "000004567" and then split into "000.004.567".
        n = n.PadLeft(9, '0');
        return n.Substring(0, 3) + "." + n.Substring(3, 3) + "." + n.Substring(6, 3);
    }

    // Hora como escrita no próprio fuso do XML, sem converter para a hora local.
    private static string? DataHora(string? texto)
    {
        // This private version is what Ler calls, taking precedence over the imported one.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // Text that does not parse is returned unchanged, so odd values still appear on the DANFE.
        if (!DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return texto;
        // A value of ten characters or fewer (date only) prints without a time. Otherwise the time
        // is printed with the offset that was parsed, with no shift to local time.
        return texto!.Length <= 10 ? d.ToString("dd/MM/yyyy") : d.ToString("dd/MM/yyyy HH:mm:ss");
    }

    /// <summary>
    /// Unlisted codes fall to whatever Dominio does with a missing key.
    /// </summary>
    private static readonly Dictionary<string, string> ModalidadesFrete = new()
    {
        ["0"] = "0 - Por conta do Remetente (CIF)",
        ["1"] = "1 - Por conta do Destinatário (FOB)",
        ["2"] = "2 - Por conta de Terceiros",
        ["3"] = "3 - Próprio por conta do Remetente",
        ["4"] = "4 - Próprio por conta do Destinatário",
        ["9"] = "9 - Sem Ocorrência de Transporte",
    };

    // ------------------------------------------------------------------
    // Modelos de dados
    // ------------------------------------------------------------------

    private sealed class Pessoa
    {
        /// <summary>
        /// Every field is already formatted for print. The drawing code never reformats these
        /// values.
        /// </summary>
        public string? Nome, Documento, Ie, Endereco, Bairro, Municipio, Uf, Cep, Fone;
    }

    private sealed class Item
    {
        /// <summary>
        /// Numeric fields arrive here as formatted strings from Moeda or Numero, so sorting or
        /// summing them would need to parse again.
        /// </summary>
        public string? Codigo, Descricao, Ncm, Cst, Cfop, Unidade, Quantidade, ValorUnitario, ValorTotal;
        public string? BcIcms, ValorIcms, ValorIpi, AliquotaIcms, AliquotaIpi;
    }

    /// <summary>
    /// The three Pessoa fields and the item list are created non-null, which lets Desenhar and its
    /// sections read nested fields without checks.
    /// </summary>
    private sealed class Danfe
    {
        public string? Chave, Serie, Numero, TipoNf, NaturezaOperacao, DataEmissao, DataSaida, IeSt;
        public string? BcIcms, ValorIcms, BcSt, ValorSt, ValorProdutos, Frete, Seguro, Desconto, Outras;
        public string? ValorIpi, ValorNota, ValorTributos;
        public string? ModalidadeFrete, Placa, UfPlaca, Rntc;
        public string? QtdVolumes, Especie, Marca, NumeracaoVolumes, PesoLiquido, PesoBruto;
        public string? InfCpl, InfAdFisco, Protocolo, DataProtocolo;
        public bool Homologacao;
        public Pessoa Emitente = new();
        public Pessoa Destinatario = new();
        public Pessoa Transportador = new();
        public List<Item> Itens = new();
    }
}
