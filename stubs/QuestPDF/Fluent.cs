// Stand-in for QuestPDF written for this project: the fluent document API its callers use.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = new();

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(new Pages(document._pages));
        return document;
    }

    private sealed class Pages(List<PageDescriptor> pages) : IDocumentContainer
    {
        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            pages.Add(page);
        }
    }

    public void GeneratePdf(string filePath)
    {
        using var stream = File.Create(filePath);
        using var pdf = SKDocument.CreatePdf(stream);
        Render((w, h) => pdf.BeginPage(w, h), pdf.EndPage);
        pdf.Close();
    }

    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings)
    {
        var images = new List<byte[]>();
        var scale = settings.RasterDpi / 72f;
        SKSurface? surface = null;
        Render((w, h) =>
        {
            surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            return surface.Canvas;
        }, () =>
        {
            using var image = surface!.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(png.ToArray());
            surface.Dispose();
        });
        return images;
    }

    /// <summary>Lays every page out first (so the total page count is known), then draws page by page.</summary>
    private void Render(Func<float, float, SKCanvas> begin, Action end)
    {
        var x = new Ctx();
        var sheets = new List<(PageDescriptor Page, Node? Content, float Head, float Foot)>();
        foreach (var p in _pages)
        {
            x.Style = p.Style;
            var width = p.Sheet.Width - 2 * p.PageMargin;
            var head = p.Head.Measure(x, width, Ctx.Inf).Height;
            var foot = p.Foot.Measure(x, width, Ctx.Inf).Height;
            var space = p.Sheet.Height - 2 * p.PageMargin - head - foot;
            Node? rest = p.Body;
            do
            {
                var (a, b) = rest.Split(x, width, space);
                if (a is null)
                {
                    // If not even the start of the remaining content fits on a fresh page, the
                    // stub forces a split and, failing that, puts the whole remainder on one
                    // sheet; QuestPDF instead stops with a layout exception.
                    x.Force = true;
                    (a, b) = rest.Split(x, width, space);
                    x.Force = false;
                    (a, b) = a is null ? (rest, null) : (a, b);
                }
                sheets.Add((p, a, head, foot));
                rest = b;
            } while (rest is not null);
        }
        x.Total = sheets.Count;
        foreach (var (p, content, head, foot) in sheets)
        {
            x.Page++;
            x.Style = p.Style;
            float w = p.Sheet.Width, h = p.Sheet.Height, m = p.PageMargin;
            x.Canvas = begin(w, h);
            p.Back.Draw(x, new SKRect(0, 0, w, h));
            p.Head.Draw(x, new SKRect(m, m, w - m, m + head));
            content?.Draw(x, new SKRect(m, m + head, w - m, h - m - foot));
            p.Foot.Draw(x, new SKRect(m, h - m - foot, w - m, h - m));
            end();
        }
    }
}

public sealed class PageDescriptor
{
    internal PageSize Sheet = PageSizes.A4;
    internal float PageMargin;
    internal TextStyle Style = TextStyle.Empty;
    internal readonly Box Back = new(), Head = new(), Body = new(), Foot = new();

    internal PageDescriptor() { }

    public void Size(PageSize size) => Sheet = size;
    public void Margin(float value) => PageMargin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
    public IContainer Background() => Back;
    public IContainer Header() => Head;
    public IContainer Content() => Body;
    public IContainer Footer() => Foot;
}

public sealed class ColumnDescriptor
{
    internal readonly Column Node = new();

    internal ColumnDescriptor() { }

    public IContainer Item()
    {
        var box = new Box();
        Node.Items.Add(box);
        return box;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Node = new();

    internal RowDescriptor() { }

    private IContainer Add(int kind, float value)
    {
        var box = new Box();
        Node.Items.Add((kind, value, box));
        return box;
    }

    public IContainer RelativeItem() => Add(0, 1);
    public IContainer ConstantItem(float width) => Add(1, width);
    public IContainer AutoItem() => Add(2, 0);
}

public class TableCellDescriptor
{
    internal readonly List<Node> Cells;

    internal TableCellDescriptor(List<Node> cells) => Cells = cells;

    public IContainer Cell()
    {
        var box = new Box();
        Cells.Add(box);
        return box;
    }
}

public sealed class TableDescriptor : TableCellDescriptor
{
    internal readonly Table Node;

    internal TableDescriptor(Table node) : base(node.Cells) => Node = node;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Node));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Node.Head));
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table _table;

    internal TableColumnsDefinitionDescriptor(Table table) => _table = table;

    public void ConstantColumn(float width) => _table.Cols.Add((false, width));
    public void RelativeColumn(float size) => _table.Cols.Add((true, size));
}

/// <summary>Changes the one text span in place; the returned descriptor is the same object.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextNode _node;
    private readonly Span _span;

    internal TextSpanDescriptor(TextNode node, Span span) => (_node, _span) = (node, span);

    private TextSpanDescriptor Set(Action<TextStyle> change)
    {
        _span.Style = _span.Style.With(change);
        return this;
    }

    public TextSpanDescriptor FontSize(float value) => Set(s => s.Size = value);
    public TextSpanDescriptor FontColor(string color) => Set(s => s.Color = color);
    public TextSpanDescriptor Bold() => Set(s => s.Weight = 700);
    public TextSpanDescriptor ExtraBold() => Set(s => s.Weight = 800);
    public TextSpanDescriptor Italic() => Set(s => s.Italic = true);
    public TextSpanDescriptor LetterSpacing(float em) => Set(s => s.Spacing = em);

    public TextSpanDescriptor AlignRight()
    {
        _node.Align = 2;
        return this;
    }

    public TextSpanDescriptor AlignCenter()
    {
        _node.Align = 1;
        return this;
    }
}

public sealed class TextDescriptor
{
    internal readonly TextNode Node = new();

    internal TextDescriptor() { }

    public void AlignRight() => Node.Align = 2;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Node.Default = style(Node.Default);
    public void Span(string text) => Node.Spans.Add(new Span { Text = text });
    public void CurrentPageNumber() => Node.Spans.Add(new Span { Kind = 1 });
    public void TotalPages() => Node.Spans.Add(new Span { Kind = 2 });
}

public sealed class ImageDescriptor
{
    private readonly ImageNode _node;

    internal ImageDescriptor(ImageNode node) => _node = node;

    public void FitArea() => _node.FitArea = true;
}

public sealed class LineDescriptor
{
    private readonly LineNode _node;

    internal LineDescriptor(LineNode node) => _node = node;

    public void LineColor(string color) => _node.Color = color;
}

public static class ContainerExtensions
{
    /// <summary>
    /// Each call replaces the container's child, so a second call on the same container silently
    /// drops the first content, whereas QuestPDF throws when a single-child container is given a
    /// second child.
    /// </summary>
    private static T Put<T>(IContainer container, T node) where T : Node
    {
        ((Box)container).Child = node;
        return node;
    }

    private static IContainer Pad(IContainer c, float l, float t, float r, float b) => Put(c, new Box { L = l, T = t, R = r, B = b });
    public static IContainer Padding(this IContainer c, float value) => Pad(c, value, value, value, value);
    public static IContainer PaddingVertical(this IContainer c, float value) => Pad(c, 0, value, 0, value);
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Pad(c, value, 0, value, 0);
    public static IContainer PaddingLeft(this IContainer c, float value) => Pad(c, value, 0, 0, 0);
    public static IContainer PaddingRight(this IContainer c, float value) => Pad(c, 0, 0, value, 0);
    public static IContainer PaddingTop(this IContainer c, float value) => Pad(c, 0, value, 0, 0);
    public static IContainer PaddingBottom(this IContainer c, float value) => Pad(c, 0, 0, 0, value);

    public static IContainer Border(this IContainer c, float width) => Put(c, new Box { BL = width, BT = width, BR = width, BB = width });
    public static IContainer BorderTop(this IContainer c, float width) => Put(c, new Box { BT = width });
    public static IContainer BorderBottom(this IContainer c, float width) => Put(c, new Box { BB = width });

    public static IContainer BorderColor(this IContainer c, string color)
    {
        ((Box)c).Bc = color;
        return c;
    }

    public static IContainer Background(this IContainer c, string color) => Put(c, new Box { Bg = color });
    public static IContainer Width(this IContainer c, float value) => Put(c, new Sized { W = value });
    public static IContainer Height(this IContainer c, float value) => Put(c, new Sized { H = value });
    public static IContainer AlignTop(this IContainer c) => Put(c, new Align { Vt = 0 });
    public static IContainer AlignBottom(this IContainer c) => Put(c, new Align { Vt = 2 });
    public static IContainer AlignCenter(this IContainer c) => Put(c, new Align { Hz = 1 });
    public static IContainer AlignRight(this IContainer c) => Put(c, new Align { Hz = 2 });
    public static IContainer ShowEntire(this IContainer c) => Put(c, new Entire());

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Put(c, d.Node);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Put(c, d.Node);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor(new Table());
        handler(d);
        Put(c, d.Node);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var span = new Span { Text = text ?? "" };
        var node = Put(c, new TextNode());
        node.Spans.Add(span);
        return new TextSpanDescriptor(node, span);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> content)
    {
        var d = new TextDescriptor();
        content(d);
        Put(c, d.Node);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data) => new(Put(c, new ImageNode(data)));
    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(Put(c, new LineNode(thickness)));
}
