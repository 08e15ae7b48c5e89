// Stand-in for QuestPDF written for this project: the shared types its callers name.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>
/// Only Community exists in this stub, while QuestPDF's LicenseType also has Professional and
/// Enterprise.
/// </summary>
public enum LicenseType { Community }

public enum ImageFormat { Png }

public sealed class ImageGenerationSettings
{
    public int RasterDpi { get; set; } = 72;
    public ImageFormat ImageFormat { get; set; }
}

public interface IContainer;

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>Immutable: each call returns a changed copy; unset values fall back to the enclosing style.</summary>
public sealed class TextStyle
{
    internal static readonly TextStyle Empty = new(), Base = new() { Size = 12, Color = "#000000", Weight = 400, Italic = false, Spacing = 0 };
    internal float? Size, Spacing;
    internal string? Color, Family;
    internal int? Weight;
    internal bool? Italic;

    internal TextStyle() { }

    internal TextStyle With(Action<TextStyle> change)
    {
        var copy = (TextStyle)MemberwiseClone();
        change(copy);
        return copy;
    }

    internal TextStyle Over(TextStyle p) => new()
    {
        Size = Size ?? p.Size, Spacing = Spacing ?? p.Spacing, Color = Color ?? p.Color,
        Family = Family ?? p.Family, Weight = Weight ?? p.Weight, Italic = Italic ?? p.Italic,
    };

    public TextStyle FontSize(float value) => With(s => s.Size = value);
    public TextStyle FontFamily(string value) => With(s => s.Family = value);
    public TextStyle FontColor(string value) => With(s => s.Color = value);
}
