// Stand-in for QuestPDF (fluent PDF layout library): the members the PDF services call.
// Layout lives in Layout.cs, page breaking and PDF writing (PdfSharpCore) in Render.cs.
using System;
using System.Collections.Generic;
using System.IO;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional }

    public enum Unit { Point, Millimetre }

    public interface IContainer { }

    public interface ITableCellContainer : IContainer { }

    public interface IDocumentContainer { }

    /// <summary>Immutable: each call returns a copy. Unset values come from the enclosing style.</summary>
    public sealed class TextStyle
    {
        internal string? Familia;
        internal float? Tamanho;
        internal string? Cor;
        internal bool? Negrito, Italico;

        public static TextStyle Default => new();

        TextStyle Com(Action<TextStyle> a)
        {
            var c = (TextStyle)MemberwiseClone();
            a(c);
            return c;
        }

        public TextStyle FontFamily(string familia) => Com(s => s.Familia = familia);
        public TextStyle FontSize(float tamanho) => Com(s => s.Tamanho = tamanho);
        public TextStyle FontColor(string cor) => Com(s => s.Cor = cor);
        public TextStyle Bold() => Com(s => s.Negrito = true);
        public TextStyle Italic() => Com(s => s.Italico = true);

        internal TextStyle Sobre(TextStyle b) => new()
        {
            Familia = Familia ?? b.Familia,
            Tamanho = Tamanho ?? b.Tamanho,
            Cor = Cor ?? b.Cor,
            Negrito = Negrito ?? b.Negrito,
            Italico = Italico ?? b.Italico,
        };
    }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize
    {
        public float Width { get; }
        public float Height { get; }
        public PageSize(float width, float height) { Width = width; Height = height; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }

    public static class Colors
    {
        public static class Red
        {
            public const string Lighten4 = "#FFCDD2", Medium = "#F44336", Darken2 = "#D32F2F";
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        readonly Action<IDocumentContainer> montar;
        Document(Action<IDocumentContainer> montar) { this.montar = montar; }

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        public void GeneratePdf(Stream destino)
        {
            var dc = new DocumentoEl();
            montar(dc);
            Renderizador.Gerar(dc, destino);
        }

        public byte[] GeneratePdf()
        {
            using var ms = new MemoryStream();
            GeneratePdf(ms);
            return ms.ToArray();
        }
    }

    public static class PageExtensions
    {
        public static void Page(this IDocumentContainer documento, Action<PageDescriptor> handler)
        {
            var p = new PageDescriptor();
            handler(p);
            ((DocumentoEl)documento).Paginas.Add(p);
        }
    }

    public sealed class PageDescriptor
    {
        internal float Largura = 595.4f, Altura = 842f, Margem;
        internal TextStyle Estilo = TextStyle.Default;
        internal readonly Slot Conteudo = new(), Rodape = new();

        public void Size(Helpers.PageSize tamanho) { Largura = tamanho.Width; Altura = tamanho.Height; }
        public void Margin(float valor, Unit unidade = Unit.Point) => Margem = Medidas.Pontos(valor, unidade);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> estilo) => Estilo = estilo(Estilo);
        public IContainer Content() => Conteudo;
        public IContainer Footer() => Rodape;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColunaEl El = new();
        public void Spacing(float valor) => El.Espaco = valor;
        public IContainer Item()
        {
            var s = new Slot();
            El.Itens.Add(s);
            return s;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly LinhaEl El = new();
        public IContainer RelativeItem(float size = 1) => Novo(false, size);
        public IContainer ConstantItem(float size) => Novo(true, size);

        IContainer Novo(bool constante, float tamanho)
        {
            var s = new Slot();
            El.Itens.Add((constante, tamanho, s));
            return s;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly List<float> Colunas = new();
        public void RelativeColumn(float size = 1) => Colunas.Add(size);
    }

    public class TableCellDescriptor
    {
        internal readonly List<Celula> Celulas = new();
        public ITableCellContainer Cell()
        {
            var c = new Celula();
            Celulas.Add(c);
            return c;
        }
    }

    public sealed class TableDescriptor : TableCellDescriptor
    {
        internal readonly TabelaEl El = new();
        internal readonly TableCellDescriptor CabecalhoDesc = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var d = new TableColumnsDefinitionDescriptor();
            handler(d);
            El.Colunas.AddRange(d.Colunas);
        }

        public void Header(Action<TableCellDescriptor> handler) => handler(CabecalhoDesc);
    }

    public class TextSpanDescriptor
    {
        internal readonly Trecho Trecho;
        internal TextSpanDescriptor(Trecho trecho) { Trecho = trecho; }
    }

    /// <summary>Returned by Text(string): one span, styled by the generic style calls.</summary>
    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        internal TextBlockDescriptor(TextoEl texto) : base(texto.Trechos[0]) { }
    }

    public sealed class TextDescriptor
    {
        internal readonly TextoEl El = new();

        public void DefaultTextStyle(Func<TextStyle, TextStyle> estilo) => El.Estilo = estilo(El.Estilo);
        public TextSpanDescriptor Span(string? texto) => Novo(new Trecho { Texto = texto ?? "" });
        public TextSpanDescriptor CurrentPageNumber() => Novo(new Trecho { Tipo = Trecho.Pagina });
        public TextSpanDescriptor TotalPages() => Novo(new Trecho { Tipo = Trecho.TotalPaginas });

        TextSpanDescriptor Novo(Trecho t)
        {
            El.Trechos.Add(t);
            return new TextSpanDescriptor(t);
        }
    }

    public static class TextSpanDescriptorExtensions
    {
        public static T FontSize<T>(this T d, float valor) where T : TextSpanDescriptor => Estilo(d, s => s.FontSize(valor));
        public static T FontFamily<T>(this T d, string valor) where T : TextSpanDescriptor => Estilo(d, s => s.FontFamily(valor));
        public static T FontColor<T>(this T d, string valor) where T : TextSpanDescriptor => Estilo(d, s => s.FontColor(valor));
        public static T Bold<T>(this T d) where T : TextSpanDescriptor => Estilo(d, s => s.Bold());
        public static T Italic<T>(this T d) where T : TextSpanDescriptor => Estilo(d, s => s.Italic());

        static T Estilo<T>(T d, Func<TextStyle, TextStyle> f) where T : TextSpanDescriptor
        {
            d.Trecho.Estilo = f(d.Trecho.Estilo);
            return d;
        }
    }

    public sealed class ImageDescriptor
    {
        readonly ImagemEl el;
        internal ImageDescriptor(ImagemEl el) { this.el = el; }
        public ImageDescriptor FitArea() { el.Area = true; return this; }
    }

    public sealed class SvgImageDescriptor
    {
        readonly SvgEl el;
        internal SvgImageDescriptor(SvgEl el) { this.el = el; }
        public SvgImageDescriptor FitWidth() { el.Area = false; return this; }
        public SvgImageDescriptor FitArea() { el.Area = true; return this; }
    }

    public static class ElementExtensions
    {
        // Each call puts a new element in the container and hands back the element's own slot.
        static T Por<T>(IContainer c, T e) where T : Elemento
        {
            ((Slot)c).Filho = e;
            // The assignment above silently replaces any child the slot already had, whereas
            // QuestPDF throws when a second child is given to a single-child container.
            return e;
        }

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            Por(c, d.El);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            Por(c, d.El);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            d.El.Cabecalho.AddRange(d.CabecalhoDesc.Celulas);
            d.El.Corpo.AddRange(d.Celulas);
            Por(c, d.El);
        }

        public static TextBlockDescriptor Text(this IContainer c, string? texto)
        {
            var el = Por(c, new TextoEl());
            el.Trechos.Add(new Trecho { Texto = texto ?? "" });
            return new TextBlockDescriptor(el);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor();
            handler(d);
            Por(c, d.El);
        }

        public static ImageDescriptor Image(this IContainer c, byte[] png) => new(Por(c, new ImagemEl(png)));

        public static SvgImageDescriptor Svg(this IContainer c, string svg) => new(Por(c, new SvgEl(svg)));

        public static IContainer Padding(this IContainer c, float v) => Por(c, new PaddingEl { E = v, D = v, C = v, B = v });
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Por(c, new PaddingEl { E = v, D = v });
        public static IContainer PaddingVertical(this IContainer c, float v) => Por(c, new PaddingEl { C = v, B = v });
        public static IContainer PaddingTop(this IContainer c, float v) => Por(c, new PaddingEl { C = v });

        // Border calls in a row build one border element; BorderColor sets the colour of the border before it.
        static BordaEl Borda(IContainer c) => c as BordaEl ?? Por(c, new BordaEl());
        public static IContainer Border(this IContainer c, float v) { var b = Borda(c); b.E = b.D = b.C = b.B = v; return b; }
        public static IContainer BorderTop(this IContainer c, float v) { var b = Borda(c); b.C = v; return b; }
        public static IContainer BorderBottom(this IContainer c, float v) { var b = Borda(c); b.B = v; return b; }
        public static IContainer BorderLeft(this IContainer c, float v) { var b = Borda(c); b.E = v; return b; }
        public static IContainer BorderRight(this IContainer c, float v) { var b = Borda(c); b.D = v; return b; }
        public static IContainer BorderColor(this IContainer c, string cor) { var b = Borda(c); b.Cor = cor; return b; }

        public static IContainer Background(this IContainer c, string cor) => Por(c, new FundoEl { Cor = cor });

        public static IContainer AlignCenter(this IContainer c) => Por(c, new AlinharEl { H = 1 });
        public static IContainer AlignRight(this IContainer c) => Por(c, new AlinharEl { H = 2 });
        public static IContainer AlignMiddle(this IContainer c) => Por(c, new AlinharEl { V = 1 });

        public static IContainer Width(this IContainer c, float v) => Por(c, new TamanhoEl { Largura = v });
        public static IContainer Height(this IContainer c, float v) => Por(c, new TamanhoEl { Altura = v });
        public static IContainer MinHeight(this IContainer c, float v) => Por(c, new TamanhoEl { AlturaMin = v });
    }
}
