/*
 * Builds a printable PDF of an electronic correction letter (event type 110110) from event XML.
 * GerarPdf reads the XML into a CartaCorrecao through Ler, then hands it to Desenhar, which lays
 * out a single A4 page with QuestPDF. Layout helpers, colours, V and DataHora come from the static
 * import of DacteService. Blank input, an event of another type, or any exception all produce an
 * empty byte array, so callers detect failure by its length.
 */
using System.Globalization;
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static rentaTra.Services.DacteService;

namespace rentaTra.Services;

/// <summary>
/// PDF da Carta de Correção Eletrônica (evento 110110) de NF-e ou CT-e, a partir do
/// procEventoNFe / procEventoCTe ou do evento sozinho.
/// </summary>
public static class CartaCorrecaoService
{
    /// <summary>Nunca lança: XML inválido ou evento que não é CC-e devolve array vazio.</summary>
    public static byte[] GerarPdf(string xmlEvento)
    {
        // Callers must test for a zero-length result, because every failure path returns one:
        // blank text, a null model from Ler, or an exception from parsing or drawing.
        try
        {
            if (string.IsNullOrWhiteSpace(xmlEvento)) return [];
            var m = Ler(xmlEvento);
            return m is null ? [] : Desenhar(m);
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the console; the stack trace is dropped.
            Console.WriteLine($"Erro ao gerar Carta de Correção: {ex.Message}");
            return [];
        }
    }

    private static CartaCorrecao? Ler(string xml)
    {
        // XDocument.Parse throws on malformed XML, and the catch in GerarPdf turns that into an
        // empty result.
        var doc = XDocument.Parse(xml);
        // O primeiro infEvento é o do pedido; o do retorno (retEvento) traz o protocolo.
        var inf = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infEvento");
        // Ler accepts only event code 110110. A document without infEvento, or any other event
        // code, yields null and therefore no PDF.
        if (inf is null || V(inf, "tpEvento") != "110110") return null;

        var m = new CartaCorrecao();
        // The document type is inferred from which key element exists. Without chCTe the letter is
        // drawn as an NF-e event, which changes both the subtitle and the key label.
        m.EhCte = V(inf, "chCTe") is not null;
        m.Chave = V(inf, "chNFe", "chCTe");
        m.Autor = DocumentoFormatado(V(inf, "CNPJ", "CPF"));
        m.DataEvento = DataHora(V(inf, "dhEvento"));
        m.Sequencia = V(inf, "nSeqEvento");
        m.Homologacao = V(inf, "tpAmb") == "2";
        m.Correcao = V(inf, "xCorrecao");
        m.CondicaoUso = V(inf, "xCondUso");
        // Each infCorrecao becomes one table row. The array order (group, field, value, item) must
        // match the column headers in Desenhar, because the cells are filled left to right.
        foreach (var g in inf.Descendants().Where(e => e.Name.LocalName == "infCorrecao"))
        {
            m.Grupos.Add(new[] { V(g, "grupoAlterado"), V(g, "campoAlterado"), V(g, "valorAlterado"), V(g, "nroItemAlterado") });
        }

        // Skip(1) takes the second infEvento, which is the returned one that carries the protocol.
        // When only the bare event is given, there is none and ret is null.
        var ret = doc.Descendants().Where(e => e.Name.LocalName == "infEvento").Skip(1).FirstOrDefault();
        m.Protocolo = V(ret, "nProt");
        m.DataRegistro = DataHora(V(ret, "dhRegEvento"));
        return m;
    }

    private static byte[] Desenhar(CartaCorrecao m)
    {
        // The QuestPDF licence is a process-wide setting, and it is assigned again before each
        // document is built.
        QuestPDF.Settings.License = LicenseType.Professional;

        var documento = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(10, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(7));

                page.Content().Column(col =>
                {
                    col.Spacing(3);
                    // The warning banner appears only when tpAmb was 2.
                    if (m.Homologacao)
                    {
                        col.Item().Background("#FFF3CD").Border(1).BorderColor("#E6B800")
                           .Padding(4).AlignCenter()
                           .Text("AMBIENTE DE HOMOLOGAÇÃO — SEM VALOR FISCAL").Bold().FontSize(9);
                    }

                    col.Item().Border(1).BorderColor(CorBorda).Padding(6).Column(c =>
                    {
                        c.Item().AlignCenter().Text("CARTA DE CORREÇÃO ELETRÔNICA").Bold().FontSize(14);
                        c.Item().AlignCenter().Text(m.EhCte ? "Evento de CT-e (110110)" : "Evento de NF-e (110110)")
                            .FontSize(6.5f).FontColor(CorTextoClaro);
                    });

                    col.Item().Border(1).BorderColor(CorBorda).Column(c =>
                    {
                        TituloBloco(c, "IDENTIFICAÇÃO DO EVENTO");
                        c.Item().Row(r =>
                        {
                            CampoBox(r, m.EhCte ? "CHAVE DE ACESSO DO CT-E" : "CHAVE DE ACESSO DA NF-E", ChaveFormatada(m.Chave), 3, borda: true);
                            CampoBox(r, "CNPJ/CPF DO AUTOR", m.Autor, 1, borda: false);
                        });
                        c.Item().BorderTop(1).BorderColor(CorBorda).Row(r =>
                        {
                            CampoBox(r, "DATA DO EVENTO", m.DataEvento, 1, borda: true);
                            CampoBox(r, "SEQUÊNCIA", m.Sequencia, 1, borda: true);
                            CampoBox(r, "PROTOCOLO", m.Protocolo, 1, borda: true);
                            CampoBox(r, "DATA DO REGISTRO", m.DataRegistro, 1, borda: false);
                        });
                    });

                    col.Item().Border(1).BorderColor(CorBorda).Column(c =>
                    {
                        TituloBloco(c, "CORREÇÃO");
                        // The free text and the group table are each drawn only when present. An
                        // event with neither leaves the block with just its title.
                        if (!string.IsNullOrWhiteSpace(m.Correcao))
                            c.Item().Padding(4).Text(m.Correcao!).FontSize(8);
                        if (m.Grupos.Count > 0)
                        {
                            c.Item().Table(t =>
                            {
                                // The relative weights 2:2:5:1 give the changed value half of the
                                // table width.
                                t.ColumnsDefinition(cd =>
                                {
                                    cd.RelativeColumn(2);
                                    cd.RelativeColumn(2);
                                    cd.RelativeColumn(5);
                                    cd.RelativeColumn(1);
                                });
                                t.Header(h =>
                                {
                                    foreach (var titulo in new[] { "GRUPO ALTERADO", "CAMPO ALTERADO", "VALOR ALTERADO", "ITEM" })
                                        h.Cell().Background(CorCinzaClaro).BorderBottom(1).BorderColor(CorBorda).PaddingVertical(2).PaddingHorizontal(3)
                                            .Text(titulo).Bold().FontSize(5.5f);
                                });
                                // Null entries, such as a missing item number, print as a dash.
                                foreach (var g in m.Grupos)
                                    foreach (var v in g)
                                        t.Cell().BorderBottom(1).BorderColor("#DDDDDD").PaddingVertical(2).PaddingHorizontal(3)
                                            .Text(v ?? "-").FontSize(7);
                            });
                        }
                    });

                    // The conditions block is omitted entirely when xCondUso is blank.
                    if (!string.IsNullOrWhiteSpace(m.CondicaoUso))
                    {
                        col.Item().Border(1).BorderColor(CorBorda).Column(c =>
                        {
                            TituloBloco(c, "CONDIÇÕES DE USO");
                            c.Item().Padding(4).Text(m.CondicaoUso!).FontSize(6.5f).FontColor(CorTextoClaro);
                        });
                    }
                });
            });
        });

        using var ms = new MemoryStream();
        documento.GeneratePdf(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Holds display-ready text: the dates have already passed through DataHora and the author
    /// through DocumentoFormatado.
    /// </summary>
    private sealed class CartaCorrecao
    {
        public string? Chave, Autor, DataEvento, Sequencia, Protocolo, DataRegistro, Correcao, CondicaoUso;
        public bool EhCte, Homologacao;
        public List<string?[]> Grupos = new();
    }
}
