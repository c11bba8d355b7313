// Stand-in for QuestPDF: the layout elements. Measure gives the natural size for the space offered;
// Desenhar places the element in a box and records its drawing operations in the context.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharpCore.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal readonly record struct Tam(float L, float A);

    internal static class Medidas
    {
        public static float Pontos(float valor, Unit unidade) => unidade == Unit.Millimetre ? valor * 72f / 25.4f : valor;
    }

    internal abstract class Elemento
    {
        public abstract Tam Medir(Contexto c, float l, float a);
        public abstract void Desenhar(Contexto c, float x, float y, float l, float a);
    }

    internal sealed class DocumentoEl : IDocumentContainer
    {
        public readonly List<PageDescriptor> Paginas = new();
    }

    /// <summary>A container: holds at most one child and passes the box on.</summary>
    internal class Slot : Elemento, IContainer
    {
        public Elemento? Filho;
        public override Tam Medir(Contexto c, float l, float a) => Filho?.Medir(c, l, a) ?? new Tam(0, 0);
        public override void Desenhar(Contexto c, float x, float y, float l, float a) => Filho?.Desenhar(c, x, y, l, a);
    }

    internal sealed class Celula : Slot, ITableCellContainer { }

    internal sealed class PaddingEl : Slot
    {
        public float E, D, C, B;

        public override Tam Medir(Contexto c, float l, float a)
        {
            var t = base.Medir(c, Math.Max(0, l - E - D), Math.Max(0, a - C - B));
            return new Tam(t.L + E + D, t.A + C + B);
        }

        public override void Desenhar(Contexto c, float x, float y, float l, float a) =>
            base.Desenhar(c, x + E, y + C, Math.Max(0, l - E - D), Math.Max(0, a - C - B));
    }

    /// <summary>Lines centred on the box edges; they take no space.</summary>
    internal sealed class BordaEl : Slot
    {
        public float E, D, C, B;
        public string Cor = "#000000";

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            base.Desenhar(c, x, y, l, a);
            if (C > 0 || B > 0) c.Caixas.Add(new Caixa(x, y, l, a, C, B, Cor));
            if (C > 0) c.Linha(x - E / 2, y, x + l + D / 2, y, C, Cor);
            if (B > 0) c.Linha(x - E / 2, y + a, x + l + D / 2, y + a, B, Cor);
            if (E > 0) c.Linha(x, y, x, y + a, E, Cor);
            if (D > 0) c.Linha(x + l, y, x + l, y + a, D, Cor);
        }
    }

    internal sealed class FundoEl : Slot
    {
        public string Cor = "#FFFFFF";

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            c.Retangulo(x, y, l, a, Cor);
            base.Desenhar(c, x, y, l, a);
        }
    }

    /// <summary>H/V: -1 none, 1 centre, 2 end. The child keeps its natural size on an aligned axis.</summary>
    internal sealed class AlinharEl : Slot
    {
        public int H = -1, V = -1;

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            var t = base.Medir(c, l, a);
            float lf = H < 0 ? l : Math.Min(t.L, l), af = V < 0 ? a : Math.Min(t.A, a);
            if (H > 0) x += (l - lf) * H / 2;
            if (V > 0) y += (a - af) * V / 2;
            base.Desenhar(c, x, y, lf, af);
        }
    }

    internal sealed class TamanhoEl : Slot
    {
        public float? Largura, Altura, AlturaMin;

        public override Tam Medir(Contexto c, float l, float a)
        {
            var t = base.Medir(c, Largura ?? l, Altura ?? a);
            return new Tam(Largura ?? t.L, Altura ?? Math.Max(t.A, AlturaMin ?? 0));
        }

        public override void Desenhar(Contexto c, float x, float y, float l, float a) =>
            base.Desenhar(c, x, y, Largura ?? l, Altura ?? a);
    }

    /// <summary>Items stacked with spacing; a page may break before any item but the first.</summary>
    internal sealed class ColunaEl : Elemento
    {
        public readonly List<Slot> Itens = new();
        public float Espaco;

        public override Tam Medir(Contexto c, float l, float a)
        {
            float alt = 0, larg = 0;
            for (var i = 0; i < Itens.Count; i++)
            {
                var t = Itens[i].Medir(c, l, a);
                alt += t.A + (i > 0 ? Espaco : 0);
                larg = Math.Max(larg, t.L);
            }
            return new Tam(larg, alt);
        }

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            for (var i = 0; i < Itens.Count; i++)
            {
                if (i > 0)
                {
                    y += Espaco;
                    c.Quebra(y);
                }
                var h = Itens[i].Medir(c, l, a).A;
                Itens[i].Desenhar(c, x, y, l, h);
                y += h;
            }
        }
    }

    /// <summary>Constant items take their width first; relative items share the rest by weight.</summary>
    internal sealed class LinhaEl : Elemento
    {
        public readonly List<(bool Constante, float Tamanho, Slot Slot)> Itens = new();

        float[] Larguras(float l)
        {
            var livre = Math.Max(0, l - Itens.Where(i => i.Constante).Sum(i => i.Tamanho));
            var pesos = Itens.Where(i => !i.Constante).Sum(i => i.Tamanho);
            return Itens.Select(i => i.Constante ? i.Tamanho : pesos > 0 ? livre * i.Tamanho / pesos : 0).ToArray();
        }

        public override Tam Medir(Contexto c, float l, float a)
        {
            var w = Larguras(l);
            float alt = 0;
            for (var i = 0; i < Itens.Count; i++) alt = Math.Max(alt, Itens[i].Slot.Medir(c, w[i], a).A);
            return new Tam(Itens.Any(i => !i.Constante) ? l : w.Sum(), alt);
        }

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            var w = Larguras(l);
            // Breaks are blocked for the whole row, so the row stays on one page; in QuestPDF the
            // items of a row can continue onto the following pages.
            using (c.SemQuebra())
            {
                for (var i = 0; i < Itens.Count; i++)
                {
                    Itens[i].Slot.Desenhar(c, x, y, w[i], a);
                    x += w[i];
                }
            }
        }
    }

    /// <summary>Cells fill the columns left to right, columns share the width by weight; the header rows
    /// are repeated at the top of a page that starts inside the table.</summary>
    internal sealed class TabelaEl : Elemento
    {
        public readonly List<float> Colunas = new();
        public readonly List<Celula> Cabecalho = new(), Corpo = new();

        float[] Larguras(float l)
        {
            var pesos = Colunas.Sum();
            return Colunas.Select(c => pesos > 0 ? l * c / pesos : 0).ToArray();
        }

        List<List<(Celula Cel, float X, float L)>> Linhas(List<Celula> celulas, float[] w) =>
            celulas.Select((cel, i) => (cel, i)).GroupBy(x => x.i / w.Length)
                .Select(g => g.Select(x => (x.cel, w.Take(x.i % w.Length).Sum(), w[x.i % w.Length])).ToList()).ToList();

        static float Altura(Contexto c, List<(Celula Cel, float X, float L)> linha, float a) =>
            linha.Count == 0 ? 0 : linha.Max(x => x.Cel.Medir(c, x.L, a).A);

        public override Tam Medir(Contexto c, float l, float a)
        {
            if (Colunas.Count == 0) return new Tam(0, 0);
            var w = Larguras(l);
            var alt = Linhas(Cabecalho, w).Concat(Linhas(Corpo, w)).Sum(x => Altura(c, x, a));
            return new Tam(l, alt);
        }

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            if (Colunas.Count == 0) return;
            var w = Larguras(l);
            var inicio = c.Operacoes.Count;
            var topo = y;
            using (c.SemQuebra())
            {
                foreach (var linha in Linhas(Cabecalho, w)) y = DesenharLinha(c, linha, x, y, a);
            }
            var repetir = Cabecalho.Count > 0 ? new Repeticao(topo, y - topo, c.Operacoes.GetRange(inicio, c.Operacoes.Count - inicio)) : null;
            var primeira = true;
            foreach (var linha in Linhas(Corpo, w))
            {
                if (!primeira) c.Quebra(y, repetir);
                primeira = false;
                using (c.SemQuebra()) y = DesenharLinha(c, linha, x, y, a);
            }
        }

        static float DesenharLinha(Contexto c, List<(Celula Cel, float X, float L)> linha, float x, float y, float a)
        {
            var h = Altura(c, linha, a);
            foreach (var (cel, cx, cl) in linha) cel.Desenhar(c, x + cx, y, cl, h);
            return y + h;
        }
    }

    internal sealed class Trecho
    {
        public const int Pagina = 1, TotalPaginas = 2;
        public int Tipo;
        public string Texto = "";
        public TextStyle Estilo = TextStyle.Default;
    }

    /// <summary>Spans wrapped word by word inside the width; words longer than a line are cut.</summary>
    internal sealed class TextoEl : Elemento
    {
        public readonly List<Trecho> Trechos = new();
        public TextStyle Estilo = TextStyle.Default;

        sealed class Parte { public string Texto = ""; public XFont Fonte = null!; public string Cor = ""; public float X; }
        sealed class Linha { public readonly List<Parte> Partes = new(); public float L, LTexto, A; }

        static readonly Regex Tokens = new(@"\n|[^\S\n]+|\S+", RegexOptions.Compiled);

        List<Linha> Quebrar(Contexto c, float largura)
        {
            var linhas = new List<Linha> { new() };
            foreach (var t in Trechos)
            {
                var st = t.Estilo.Sobre(Estilo).Sobre(c.EstiloPagina).Sobre(Contexto.EstiloBase);
                var fonte = c.Fonte(st);
                var altura = (float)fonte.GetHeight();
                var cor = st.Cor!;
                var texto = t.Tipo switch
                {
                    Trecho.Pagina => c.Pagina.ToString(CultureInfo.InvariantCulture),
                    Trecho.TotalPaginas => c.TotalPaginas.ToString(CultureInfo.InvariantCulture),
                    _ => t.Texto.Replace("\r", ""),
                };
                var linha = linhas[linhas.Count - 1];
                linha.A = Math.Max(linha.A, altura);
                foreach (Match m in Tokens.Matches(texto))
                {
                    var tok = m.Value;
                    if (tok == "\n")
                    {
                        linhas.Add(linha = new Linha { A = altura });
                        continue;
                    }
                    var espaco = char.IsWhiteSpace(tok[0]);
                    if (espaco && linha.Partes.Count == 0) continue;
                    var lt = c.Largura(tok, fonte);
                    if (!espaco && linha.LTexto > 0 && linha.L + lt > largura + 0.01f)
                        linhas.Add(linha = new Linha { A = altura });
                    // A word wider than the whole line is cut into pieces that fit.
                    while (!espaco && tok.Length > 1 && linha.L + lt > largura + 0.01f)
                    {
                        var n = tok.Length - 1;
                        while (n > 1 && linha.L + c.Largura(tok.Substring(0, n), fonte) > largura) n--;
                        Acrescentar(linha, tok.Substring(0, n), fonte, cor, c.Largura(tok.Substring(0, n), fonte), false);
                        linhas.Add(linha = new Linha { A = altura });
                        tok = tok.Substring(n);
                        lt = c.Largura(tok, fonte);
                    }
                    Acrescentar(linha, tok, fonte, cor, lt, espaco);
                }
            }
            return linhas;
        }

        static void Acrescentar(Linha linha, string tok, XFont fonte, string cor, float lt, bool espaco)
        {
            var ult = linha.Partes.Count > 0 ? linha.Partes[linha.Partes.Count - 1] : null;
            if (ult is not null && ult.Fonte == fonte && ult.Cor == cor) ult.Texto += tok;
            else linha.Partes.Add(new Parte { Texto = tok, Fonte = fonte, Cor = cor, X = linha.L });
            linha.L += lt;
            if (!espaco) linha.LTexto = linha.L;
        }

        public override Tam Medir(Contexto c, float l, float a)
        {
            var linhas = Quebrar(c, l);
            return new Tam(linhas.Max(x => x.LTexto), linhas.Sum(x => x.A));
        }

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            if (c.PaginaEm is { } pagina) c.Pagina = pagina(y);
            // No break point is recorded between the lines of this element, while QuestPDF can
            // carry a paragraph over to the next page line by line.
            foreach (var linha in Quebrar(c, l))
            {
                foreach (var p in linha.Partes)
                {
                    var (px, py, texto, fonte, cor) = (x + p.X, y, p.Texto.TrimEnd(), p.Fonte, p.Cor);
                    if (texto.Length > 0)
                        c.Operacao(py, py + linha.A, g => g.DrawString(texto, fonte, new XSolidBrush(Contexto.Cor(cor)), px, py, XStringFormats.TopLeft));
                }
                y += linha.A;
            }
        }
    }

    /// <summary>A PNG image keeping its aspect ratio: fitted to the width (the default) or to the whole box.</summary>
    internal sealed class ImagemEl : Elemento
    {
        public bool Area;
        readonly byte[] png;

        public ImagemEl(byte[] png) { this.png = png; }

        public override Tam Medir(Contexto c, float l, float a)
        {
            var img = c.Imagem(png);
            float pl = Math.Max(1, img.PixelWidth), pa = Math.Max(1, img.PixelHeight);
            var escala = Area ? Math.Min(l / pl, a / pa) : l / pl;
            return new Tam(pl * escala, pa * escala);
        }

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            var t = Medir(c, l, a);
            var img = c.Imagem(png);
            c.Operacao(y, y + t.A, g => g.DrawImage(img, x, y, t.L, t.A));
        }
    }

    /// <summary>Only the filled rects of an SVG (such as a barcode) are drawn, stretched to the box.</summary>
    internal sealed class SvgEl : Elemento
    {
        public bool Area;
        readonly float vl, va;
        readonly List<(float X, float Y, float L, float A, string Cor)> rects = new();

        public SvgEl(string svg)
        {
            var raiz = XDocument.Parse(svg).Root!;
            float N(XElement e, string nome) =>
                float.TryParse((string?)e.Attribute(nome), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            foreach (var r in raiz.Descendants().Where(e => e.Name.LocalName == "rect"))
            {
                var cor = (string?)r.Attribute("fill") ?? "#000000";
                if (cor != "none") rects.Add((N(r, "x"), N(r, "y"), N(r, "width"), N(r, "height"), cor == "black" ? "#000000" : cor == "white" ? "#FFFFFF" : cor));
            }
            var vb = ((string?)raiz.Attribute("viewBox"))?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (vb?.Length == 4)
            {
                vl = float.Parse(vb[2], CultureInfo.InvariantCulture);
                va = float.Parse(vb[3], CultureInfo.InvariantCulture);
            }
            else
            {
                vl = Math.Max(1, N(raiz, "width"));
                va = Math.Max(1, N(raiz, "height"));
            }
        }

        public override Tam Medir(Contexto c, float l, float a)
        {
            if (!Area) return new Tam(l, Math.Min(a, l * va / vl));
            var escala = Math.Min(l / vl, a / va);
            return new Tam(vl * escala, va * escala);
        }

        public override void Desenhar(Contexto c, float x, float y, float l, float a)
        {
            float ex = l / vl, ey = a / va;
            foreach (var r in rects) c.Retangulo(x + r.X * ex, y + r.Y * ey, r.L * ex, r.A * ey, r.Cor);
        }
    }

    internal sealed record Repeticao(float Topo, float Altura, List<Operacao> Operacoes);

    internal sealed record Operacao(float Topo, float Base, Action<XGraphics> Desenhar);

    internal sealed record Quebra(float Y, Repeticao? Repetir);

    /// <summary>A bordered box, closed again at the page cuts it crosses.</summary>
    internal sealed record Caixa(float X, float Y, float L, float A, float Topo, float Base, string Cor);

    /// <summary>Measuring tools, page number state and the recorded operations and break points.</summary>
    internal sealed class Contexto
    {
        public static readonly TextStyle EstiloBase = TextStyle.Default.FontFamily("Arial").FontSize(12).FontColor("#000000");

        public TextStyle EstiloPagina = TextStyle.Default;
        public int Pagina = 1, TotalPaginas = 1;
        /// <summary>While the body is laid out the second time: the page a height of the strip falls on.</summary>
        public Func<float, int>? PaginaEm;
        public List<Operacao> Operacoes = new();
        public readonly List<Quebra> Quebras = new();
        public readonly List<Caixa> Caixas = new();
        int bloqueio;

        readonly XGraphics medidor = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        readonly Dictionary<(string, float, bool, bool), XFont> fontes = new();
        readonly Dictionary<byte[], XImage> imagens = new();
        readonly Dictionary<(string, XFont), float> larguras = new();

        public XFont Fonte(TextStyle s)
        {
            var chave = (s.Familia!, s.Tamanho!.Value, s.Negrito == true, s.Italico == true);
            if (!fontes.TryGetValue(chave, out var f))
            {
                var estilo = (chave.Item3 ? XFontStyle.Bold : 0) | (chave.Item4 ? XFontStyle.Italic : 0);
                fontes[chave] = f = new XFont(chave.Item1, chave.Item2, estilo, new XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode));
            }
            return f;
        }

        public float Largura(string texto, XFont fonte)
        {
            if (!larguras.TryGetValue((texto, fonte), out var l))
                larguras[(texto, fonte)] = l = (float)medidor.MeasureString(texto, fonte).Width;
            return l;
        }

        public XImage Imagem(byte[] png)
        {
            if (!imagens.TryGetValue(png, out var img))
                imagens[png] = img = XImage.FromStream(() => new MemoryStream(png));
            return img;
        }

        public static XColor Cor(string cor)
        {
            var h = cor.TrimStart('#');
            if (h.Length == 3) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if (h.Length == 6) h = "FF" + h;
            // A string that is not valid hex gives opaque black here, where QuestPDF rejects an
            // invalid colour with an exception; 3-digit and 6-digit forms get full alpha, so
            // "#F44336" becomes FFF44336.
            var v = uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n) ? n : 0xFF000000;
            return XColor.FromArgb((int)(v >> 24), (int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF));
        }

        public void Operacao(float topo, float baseY, Action<XGraphics> desenhar) => Operacoes.Add(new Operacao(topo, baseY, desenhar));

        public void Retangulo(float x, float y, float l, float a, string cor) =>
            Operacao(y, y + a, g => g.DrawRectangle(new XSolidBrush(Cor(cor)), x, y, l, a));

        public void Linha(float x1, float y1, float x2, float y2, float espessura, string cor) =>
            Operacao(Math.Min(y1, y2) - espessura / 2, Math.Max(y1, y2) + espessura / 2,
                g => g.DrawLine(new XPen(Cor(cor), espessura), x1, y1, x2, y2));

        public void Quebra(float y, Repeticao? repetir = null)
        {
            if (bloqueio == 0) Quebras.Add(new Quebra(y, repetir));
        }

        /// <summary>Inside rows and table rows the page may not break.</summary>
        public IDisposable SemQuebra()
        {
            bloqueio++;
            return new Fim(() => bloqueio--);
        }

        sealed class Fim(Action acao) : IDisposable
        {
            public void Dispose() => acao();
        }
    }
}
