// Stand-in for QuestPDF: cuts the laid-out content into pages and writes the PDF with PdfSharpCore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;

namespace QuestPDF.Elements
{
    internal static class Renderizador
    {
        static readonly object trava = new();
        static bool fontesProntas;

        sealed record Fatia(float Inicio, float Fim, Repeticao? Repetir);
        sealed record Plano(Fluent.PageDescriptor P, Contexto C, float Rod, List<Fatia> Fatias);

        public static void Gerar(DocumentoEl doc, Stream destino)
        {
            lock (trava)
            {
                // PdfSharpCore comes with a resolver already set, so ours replaces it once.
                if (!fontesProntas) GlobalFontSettings.FontResolver = new Fontes();
                fontesProntas = true;
            }

            // First the whole content is laid out on one long strip per page set; then the strip is
            // cut at the break points, so the total page count is known before any page is drawn.
            var planos = doc.Paginas.Select(p => Planejar(p, 1, null)).ToList();
            // Page numbers in the body were laid out as page 1 of 1: with more pages the body is laid
            // out again, knowing the total and, from the first cut, the page each height falls on.
            var total = planos.Sum(x => x.Fatias.Count);
            if (total > 1)
            {
                var antes = 0;
                planos = planos.Select(x =>
                {
                    var (fatias, primeira) = (x.Fatias, antes);
                    antes += fatias.Count;
                    return Planejar(x.P, total, y => primeira + fatias.Count(f => f.Inicio <= y + 0.5f));
                }).ToList();
                total = planos.Sum(x => x.Fatias.Count);
            }

            using var pdf = new PdfDocument();
            var n = 0;
            foreach (var (p, c, rod, fatias) in planos)
            {
                var l = p.Largura - 2 * p.Margem;
                var topo = p.Margem;
                foreach (var f in fatias)
                {
                    var pagina = pdf.AddPage();
                    pagina.Width = XUnit.FromPoint(p.Largura);
                    pagina.Height = XUnit.FromPoint(p.Altura);
                    using var g = XGraphics.FromPdfPage(pagina);
                    c.Pagina = ++n;
                    c.TotalPaginas = total;
                    Fixo(c, g, p.Rodape, p.Margem, p.Altura - p.Margem - rod, l, rod);

                    var rh = f.Repetir?.Altura ?? 0;
                    var desloc = topo + rh - f.Inicio;
                    var fimPag = topo + rh + (f.Fim - f.Inicio) + 1;
                    // In recorded order, so borders that go on from the page before (run beside the
                    // repeated table header too) stay above the rows and backgrounds they frame.
                    var repetidas = new HashSet<Operacao>(f.Repetir?.Operacoes ?? new());
                    foreach (var o in c.Operacoes)
                    {
                        if (repetidas.Contains(o)) Desenhar(g, new[] { o }, p.Margem, topo - f.Repetir!.Topo, topo - 1, topo + rh + 0.5f);
                        else if (o.Topo < f.Inicio - 0.5f && o.Base > f.Inicio + 0.5f) Desenhar(g, new[] { o }, p.Margem, desloc, topo, fimPag);
                        else if (o.Base >= f.Inicio - 1 && o.Topo <= f.Fim + 1) Desenhar(g, new[] { o }, p.Margem, desloc, topo + rh - 1, fimPag);
                    }
                    foreach (var k in c.Caixas)
                    {
                        if (k.Topo > 0 && k.Y < f.Inicio - 0.5f && k.Y + k.A > f.Inicio + 0.5f)
                            g.DrawLine(new XPen(Contexto.Cor(k.Cor), k.Topo), p.Margem + k.X, topo + k.Topo / 2, p.Margem + k.X + k.L, topo + k.Topo / 2);
                        if (k.Base > 0 && k.Y < f.Fim - 0.5f && k.Y + k.A > f.Fim + 0.5f)
                            g.DrawLine(new XPen(Contexto.Cor(k.Cor), k.Base), p.Margem + k.X, fimPag - 1, p.Margem + k.X + k.L, fimPag - 1);
                    }
                }
            }
            pdf.Save(destino, false);
        }

        static Plano Planejar(Fluent.PageDescriptor p, int total, Func<float, int>? paginaEm)
        {
            var c = new Contexto { EstiloPagina = p.Estilo, TotalPaginas = total, PaginaEm = paginaEm };
            var l = p.Largura - 2 * p.Margem;
            var rod = p.Rodape.Medir(c, l, p.Altura).A;
            var area = p.Altura - 2 * p.Margem - rod;
            var alt = p.Conteudo.Medir(c, l, area).A;
            p.Conteudo.Desenhar(c, 0, 0, l, alt);
            c.PaginaEm = null;
            return new Plano(p, c, rod, Fatiar(c.Quebras, alt, area));
        }

        /// <summary>Each page ends at the last break point that fits; content without one is cut at the page end.</summary>
        static List<Fatia> Fatiar(List<Quebra> quebras, float alt, float area)
        {
            var fatias = new List<Fatia>();
            float inicio = 0;
            Repeticao? rep = null;
            while (true)
            {
                var cabe = Math.Max(10, area - (rep?.Altura ?? 0));
                if (alt - inicio <= cabe + 0.01f)
                {
                    fatias.Add(new Fatia(inicio, Math.Max(alt, inicio), rep));
                    return fatias;
                }
                var q = quebras.Where(x => x.Y > inicio + 0.5f && x.Y <= inicio + cabe + 0.01f).OrderBy(x => x.Y).LastOrDefault();
                var fim = q?.Y ?? inicio + cabe;
                fatias.Add(new Fatia(inicio, fim, rep));
                inicio = fim;
                rep = q?.Repetir;
            }
        }

        /// <summary>The footer is laid out again on every page, for the page numbers.</summary>
        static void Fixo(Contexto c, XGraphics g, Slot s, float x, float y, float l, float a)
        {
            if (a <= 0) return;
            var (ops, caixas) = (c.Operacoes, c.Caixas.Count);
            c.Operacoes = new List<Operacao>();
            using (c.SemQuebra()) s.Desenhar(c, x, y, l, a);
            foreach (var o in c.Operacoes) o.Desenhar(g);
            c.Operacoes = ops;
            c.Caixas.RemoveRange(caixas, c.Caixas.Count - caixas);
        }

        static void Desenhar(XGraphics g, IEnumerable<Operacao> ops, float dx, float dy, float clipTopo, float clipBase)
        {
            var estado = g.Save();
            g.IntersectClip(new XRect(0, clipTopo, g.PageSize.Width, Math.Max(0, clipBase - clipTopo)));
            g.TranslateTransform(dx, dy);
            foreach (var o in ops) o.Desenhar(g);
            g.Restore(estado);
        }

        /// <summary>Families missing here map to DejaVu: Consolas/Courier/mono to DejaVu Sans Mono, the rest to DejaVu Sans.</summary>
        sealed class Fontes : FontResolver
        {
            public override FontResolverInfo ResolveTypeface(string familia, bool negrito, bool italico)
            {
                var f = familia.ToLowerInvariant();
                var mono = f.Contains("mono") || f.Contains("consolas") || f.Contains("courier");
                return base.ResolveTypeface(mono ? "DejaVu Sans Mono" : "DejaVu Sans", negrito, italico);
            }
        }
    }
}
