// Stand-in for QuestPDF written for this project: a measure-then-draw layout engine drawing through SkiaSharp.
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
}

/// <summary>State of one rendering: fonts, page numbers, the page's default text style and the canvas.</summary>
internal sealed class Ctx
{
    public const float Inf = float.PositiveInfinity, Eps = 0.01f;
    public SKCanvas? Canvas;
    public TextStyle Style = TextStyle.Empty;
    public int Page, Total;
    /// <summary>Set when nothing fitted on a fresh page: the next piece is taken whole so paging always advances.</summary>
    public bool Force;
    private readonly Dictionary<(string?, int, bool, int), SKTypeface> _faces = new();
    private readonly Dictionary<(SKTypeface, float), SKFont> _fonts = new();

    // cp 0 is the family's own face; otherwise a face that has that character.
    private SKTypeface Face(string? family, int weight, bool italic, int cp)
    {
        if (_faces.TryGetValue((family, weight, italic, cp), out var tf)) return tf;
        var st = new SKFontStyle((SKFontStyleWeight)weight, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        tf = cp == 0
            ? SKFontManager.Default.MatchFamily(family, st) ?? SKTypeface.FromFamilyName(null, st) ?? SKTypeface.Default
            : SKFontManager.Default.MatchCharacter(family, st, null, cp) ?? Face(family, weight, italic, 0);
        return _faces[(family, weight, italic, cp)] = tf;
    }

    public SKFont Font(TextStyle t) => Font(Face(t.Family, t.Weight!.Value, t.Italic!.Value, 0), t.Size!.Value);

    private SKFont Font(SKTypeface tf, float size) =>
        _fonts.TryGetValue((tf, size), out var f) ? f : _fonts[(tf, size)] = new SKFont(tf, size);

    // Splits text into runs of one face each, so characters the main face lacks (e.g. ₹) come from a face that has them.
    private IEnumerable<(string Text, SKFont Font)> Runs(string s, TextStyle t)
    {
        var main = Face(t.Family, t.Weight!.Value, t.Italic!.Value, 0);
        var sb = new StringBuilder();
        SKTypeface? cur = null;
        foreach (var r in s.EnumerateRunes())
        {
            var tf = main.ContainsGlyph(r.Value) ? main : Face(t.Family, t.Weight.Value, t.Italic.Value, r.Value);
            if (tf != cur && sb.Length > 0) { yield return (sb.ToString(), Font(cur!, t.Size!.Value)); sb.Clear(); }
            cur = tf;
            sb.Append(r.ToString());
        }
        if (sb.Length > 0) yield return (sb.ToString(), Font(cur!, t.Size!.Value));
    }

    private static float Advance(float[] widths, float gap) => widths.Sum() + gap * widths.Length;

    public float Width(string s, TextStyle t) =>
        Runs(s, t).Sum(r => Advance(r.Font.GetGlyphWidths(r.Text), t.Spacing!.Value * t.Size!.Value));

    public void Text(string s, TextStyle t, float x, float baseline)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(t.Color), IsAntialias = true };
        var gap = t.Spacing!.Value * t.Size!.Value;
        foreach (var (text, font) in Runs(s, t))
        {
            var ws = font.GetGlyphWidths(text);
            if (gap == 0) Canvas!.DrawText(text, x, baseline, SKTextAlign.Left, font, paint);
            else
            {
                var pts = new SKPoint[ws.Length];
                for (var i = 0; i < ws.Length; i++) pts[i] = new SKPoint(i == 0 ? x : pts[i - 1].X + ws[i - 1] + gap, baseline);
                using var blob = SKTextBlob.CreatePositioned(text, font, pts);
                Canvas!.DrawText(blob, 0, 0, paint);
            }
            x += Advance(ws, gap);
        }
    }

    // Thin rules are smoothed so they never vanish between pixels; fills are not, so neighbours leave no seam.
    public void Fill(SKRect r, string color, bool smooth = true)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(color), IsAntialias = smooth };
        Canvas!.DrawRect(r, paint);
    }
}

internal abstract class Node
{
    public abstract SKSize Measure(Ctx x, float w, float h);
    public abstract void Draw(Ctx x, SKRect r);

    /// <summary>Splits into the part that fits in height h and the rest (either may be null).</summary>
    public virtual (Node?, Node?) Split(Ctx x, float w, float h) => Whole(x, w, h);

    protected (Node?, Node?) Whole(Ctx x, float w, float h) =>
        x.Force || Measure(x, w, h).Height <= h + Ctx.Eps ? (this, null) : (null, this);
}

/// <summary>A slot holding one child, with optional padding, background and border (drawn inside its edges).</summary>
internal class Box : Node, IContainer
{
    public Node? Child;
    public float L, T, R, B, BL, BT, BR, BB;
    public string? Bg;
    public string Bc = "#000000";

    public override SKSize Measure(Ctx x, float w, float h)
    {
        var s = Child?.Measure(x, w - L - R, h - T - B) ?? SKSize.Empty;
        return new SKSize(s.Width + L + R, s.Height + T + B);
    }

    public override void Draw(Ctx x, SKRect r)
    {
        if (Bg is not null) x.Fill(r, Bg, false);
        Child?.Draw(x, new SKRect(r.Left + L, r.Top + T, r.Right - R, r.Bottom - B));
        if (BL > 0) x.Fill(new SKRect(r.Left, r.Top, r.Left + BL, r.Bottom), Bc);
        if (BT > 0) x.Fill(new SKRect(r.Left, r.Top, r.Right, r.Top + BT), Bc);
        if (BR > 0) x.Fill(new SKRect(r.Right - BR, r.Top, r.Right, r.Bottom), Bc);
        if (BB > 0) x.Fill(new SKRect(r.Left, r.Bottom - BB, r.Right, r.Bottom), Bc);
    }

    public override (Node?, Node?) Split(Ctx x, float w, float h)
    {
        if (Child is null) return Whole(x, w, h);
        var (a, b) = Child.Split(x, w - L - R, h - T - B);
        return (a is null ? null : With(a), b is null ? null : With(b));
    }

    private Box With(Node child)
    {
        var copy = (Box)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Entire : Box
{
    public override (Node?, Node?) Split(Ctx x, float w, float h) => Whole(x, w, h);
}

internal sealed class Sized : Box
{
    public float? W, H;

    public override SKSize Measure(Ctx x, float w, float h)
    {
        var s = base.Measure(x, W ?? w, H ?? h);
        return new SKSize(W ?? s.Width, H ?? s.Height);
    }

    public override void Draw(Ctx x, SKRect r) =>
        base.Draw(x, new SKRect(r.Left, r.Top, W is { } w ? r.Left + w : r.Right, H is { } h ? r.Top + h : r.Bottom));

    public override (Node?, Node?) Split(Ctx x, float w, float h) => Whole(x, w, h);
}

/// <summary>Places its child at the child's own size: Hz 0/1/2 = left/centre/right, Vt 0/2 = top/bottom.</summary>
internal sealed class Align : Box
{
    public int? Hz, Vt;

    public override void Draw(Ctx x, SKRect r)
    {
        var s = base.Measure(x, r.Width, r.Height);
        var left = r.Left + (Hz ?? 0) * (r.Width - s.Width) / 2;
        var top = r.Top + (Vt ?? 0) * (r.Height - s.Height) / 2;
        base.Draw(x, new SKRect(left, top, Hz is null ? r.Right : left + s.Width, Vt is null ? r.Bottom : top + s.Height));
    }

    public override (Node?, Node?) Split(Ctx x, float w, float h) => Whole(x, w, h);
}

internal sealed class Column : Node
{
    public List<Node> Items = new();

    public override SKSize Measure(Ctx x, float w, float h)
    {
        var sizes = Items.Select(i => i.Measure(x, w, Ctx.Inf)).ToList();
        return new SKSize(sizes.Select(s => s.Width).DefaultIfEmpty().Max(), sizes.Sum(s => s.Height));
    }

    public override void Draw(Ctx x, SKRect r)
    {
        var y = r.Top;
        foreach (var item in Items)
        {
            var h = item.Measure(x, r.Width, Ctx.Inf).Height;
            item.Draw(x, new SKRect(r.Left, y, r.Right, y + h));
            y += h;
        }
    }

    public override (Node?, Node?) Split(Ctx x, float w, float h)
    {
        var first = new Column();
        var y = 0f;
        for (var i = 0; i < Items.Count; i++)
        {
            var ih = Items[i].Measure(x, w, Ctx.Inf).Height;
            var (a, b) = y + ih <= h + Ctx.Eps ? ((Node?)Items[i], (Node?)null) : Items[i].Split(x, w, h - y);
            if (a is not null) { first.Items.Add(a); x.Force = false; }
            if (b is null) { y += ih; continue; }
            var rest = new Column { Items = Items.Skip(i + 1).Prepend(b).ToList() };
            return (first.Items.Count > 0 ? first : null, rest);
        }
        return (this, null);
    }
}

internal sealed class Row : Node
{
    /// <summary>Kind 0 relative, 1 constant width V, 2 as wide as its content.</summary>
    public readonly List<(int Kind, float V, Box Item)> Items = new();

    private float[] Widths(Ctx x, float w, float h)
    {
        var ws = Items.Select(i => i.Kind == 1 ? i.V : i.Kind == 2 ? i.Item.Measure(x, w, h).Width : 0).ToArray();
        var left = Math.Max(0, w - ws.Sum());
        var rel = Items.Where(i => i.Kind == 0).Sum(i => i.V);
        for (var k = 0; k < ws.Length; k++) if (Items[k].Kind == 0) ws[k] = left * Items[k].V / rel;
        return ws;
    }

    public override SKSize Measure(Ctx x, float w, float h)
    {
        var ws = Widths(x, w, h);
        var height = Items.Select((i, k) => i.Item.Measure(x, ws[k], h).Height).DefaultIfEmpty().Max();
        return new SKSize(Items.Any(i => i.Kind == 0) ? w : ws.Sum(), height);
    }

    public override void Draw(Ctx x, SKRect r)
    {
        var ws = Widths(x, r.Width, r.Height);
        var left = r.Left;
        for (var k = 0; k < ws.Length; k++)
        {
            Items[k].Item.Draw(x, new SKRect(left, r.Top, left + ws[k], r.Bottom));
            left += ws[k];
        }
    }
}

/// <summary>Cells fill the columns left to right, row by row; the header rows repeat on every page.</summary>
internal sealed class Table : Node
{
    public List<(bool Relative, float V)> Cols = new();
    public List<Node> Head = new(), Cells = new();

    private float[] Widths(float w)
    {
        var fixedW = Cols.Where(c => !c.Relative).Sum(c => c.V);
        var rel = Cols.Where(c => c.Relative).Sum(c => c.V);
        return Cols.Select(c => c.Relative ? Math.Max(0, w - fixedW) * c.V / rel : c.V).ToArray();
    }

    private List<Node[]> Rows(List<Node> cells) => cells.Chunk(Cols.Count).ToList();

    private static float Height(Ctx x, Node[] row, float[] ws) =>
        row.Select((c, i) => c.Measure(x, ws[i], Ctx.Inf).Height).DefaultIfEmpty().Max();

    public override SKSize Measure(Ctx x, float w, float h)
    {
        var ws = Widths(w);
        return new SKSize(w, Rows(Head).Concat(Rows(Cells)).Sum(r => Height(x, r, ws)));
    }

    public override void Draw(Ctx x, SKRect r)
    {
        var ws = Widths(r.Width);
        var y = r.Top;
        foreach (var row in Rows(Head).Concat(Rows(Cells)))
        {
            var h = Height(x, row, ws);
            var left = r.Left;
            for (var i = 0; i < row.Length; i++)
            {
                row[i].Draw(x, new SKRect(left, y, left + ws[i], y + h));
                left += ws[i];
            }
            y += h;
        }
    }

    public override (Node?, Node?) Split(Ctx x, float w, float h)
    {
        var ws = Widths(w);
        var rows = Rows(Cells);
        var y = Rows(Head).Sum(r => Height(x, r, ws));
        var n = 0;
        for (; n < rows.Count; n++)
        {
            y += Height(x, rows[n], ws);
            if (y > h + Ctx.Eps && !(x.Force && n == 0)) break;
            x.Force = false;
        }
        if (n == rows.Count) return (this, null);
        if (n == 0) return (null, this);
        return (With(rows.Take(n)), With(rows.Skip(n)));
    }

    private Table With(IEnumerable<Node[]> rows) => new() { Cols = Cols, Head = Head, Cells = rows.SelectMany(r => r).ToList() };
}

internal sealed class Span
{
    public string Text = "";
    /// <summary>0 plain text, 1 current page number, 2 total pages.</summary>
    public int Kind;
    public TextStyle Style = TextStyle.Empty;
}

/// <summary>Wrapped text: words go on a line while they fit; explicit line breaks are kept.</summary>
internal sealed class TextNode : Node
{
    public readonly List<Span> Spans = new();
    public TextStyle Default = TextStyle.Empty;
    /// <summary>0 left, 1 centre, 2 right.</summary>
    public int Align;

    private sealed class Line
    {
        public readonly List<(string S, TextStyle T, float W)> Parts = new();
        public float W, Asc, Desc;
    }

    private List<Line> Lay(Ctx x, float max)
    {
        var lines = new List<Line>();
        TextStyle Full(Span? s) => (s?.Style ?? TextStyle.Empty).Over(Default).Over(x.Style).Over(TextStyle.Base);
        var first = Full(Spans.FirstOrDefault());
        Line NewLine()
        {
            var l = new Line();
            lines.Add(l);
            Grow(l, first);
            return l;
        }
        void Grow(Line l, TextStyle t)
        {
            var m = x.Font(t).Metrics;
            l.Asc = Math.Max(l.Asc, -m.Ascent);
            l.Desc = Math.Max(l.Desc, m.Descent);
        }
        // A word wider than the whole line is cut into pieces that fit.
        IEnumerable<string> Break(string word, TextStyle t)
        {
            var piece = "";
            if (x.Width(word, t) <= max + Ctx.Eps) { yield return word; yield break; }
            foreach (var r in word.EnumerateRunes())
            {
                if (piece.Length > 0 && x.Width(piece + r, t) > max + Ctx.Eps) { yield return piece; piece = ""; }
                piece += r;
            }
            yield return piece;
        }
        var line = NewLine();
        foreach (var span in Spans)
        {
            var t = Full(span);
            var text = span.Kind switch { 1 => $"{(x.Page > 0 ? x.Page : 99)}", 2 => $"{(x.Total > 0 ? x.Total : 99)}", _ => span.Text };
            foreach (var word in Regex.Matches(text, @"\n|[^\S\n]+|\S+").SelectMany(m => Break(m.Value, t)))
            {
                if (word == "\n") { line = NewLine(); continue; }
                var blank = char.IsWhiteSpace(word[0]);
                var w = x.Width(word, t);
                if (!blank && line.W + w > max + Ctx.Eps && line.Parts.Any(p => !char.IsWhiteSpace(p.S[0]))) line = NewLine();
                if (blank && line.Parts.Count == 0 && lines.Count > 1) continue;
                line.Parts.Add((word, t, w));
                line.W += w;
                Grow(line, t);
            }
        }
        foreach (var l in lines)
            while (l.Parts.Count > 0 && char.IsWhiteSpace(l.Parts[^1].S[0]))
            {
                l.W -= l.Parts[^1].W;
                l.Parts.RemoveAt(l.Parts.Count - 1);
            }
        return lines;
    }

    /// <summary>
    /// TextNode has no Split of its own, so in this stub a paragraph taller than the space left
    /// moves whole to the next page, or is forced onto a fresh page, while QuestPDF breaks text
    /// between lines across pages.
    /// </summary>
    public override SKSize Measure(Ctx x, float w, float h)
    {
        var lines = Lay(x, w);
        return new SKSize(lines.Max(l => l.W), lines.Sum(l => l.Asc + l.Desc));
    }

    public override void Draw(Ctx x, SKRect r)
    {
        var y = r.Top;
        foreach (var l in Lay(x, r.Width))
        {
            var left = r.Left + Align * (r.Width - l.W) / 2;
            // Neighbouring words of one style are drawn as one string.
            for (var i = 0; i < l.Parts.Count;)
            {
                var (t, start, sb) = (l.Parts[i].T, left, new StringBuilder());
                for (; i < l.Parts.Count && l.Parts[i].T == t; i++) { sb.Append(l.Parts[i].S); left += l.Parts[i].W; }
                x.Text(sb.ToString(), t, start, y + l.Asc);
            }
            y += l.Asc + l.Desc;
        }
    }
}

internal sealed class ImageNode(byte[] data) : Node
{
    private readonly SKImage? _image = SKImage.FromEncodedData(data);
    public bool FitArea;

    private SKSize Fit(float w, float h)
    {
        if (_image is null) return SKSize.Empty;
        var scale = FitArea ? Math.Min(w / _image.Width, h / _image.Height) : w / _image.Width;
        return new SKSize(_image.Width * scale, _image.Height * scale);
    }

    public override SKSize Measure(Ctx x, float w, float h) => Fit(w, h);

    public override void Draw(Ctx x, SKRect r)
    {
        var s = Fit(r.Width, r.Height);
        if (_image is not null)
            x.Canvas!.DrawImage(_image, SKRect.Create(r.Left, r.Top, s.Width, s.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
    }
}

internal sealed class LineNode(float thickness) : Node
{
    public string Color = "#000000";

    public override SKSize Measure(Ctx x, float w, float h) => new(w, thickness);
    public override void Draw(Ctx x, SKRect r) => x.Fill(new SKRect(r.Left, r.Top, r.Right, r.Top + thickness), Color);
}
