// Stand-in for QuestPDF written for this project: page sizes (points) and the colours its callers use.
namespace QuestPDF.Helpers;

public sealed class PageSize
{
    internal readonly float Width, Height;
    internal PageSize(float width, float height) => (Width, Height) = (width, height);
}

public static class PageSizes
{
    public static readonly PageSize A4 = new(595.28f, 841.89f), A5 = new(419.53f, 595.28f),
        Letter = new(612, 792), Legal = new(612, 1008);
}

public static class Colors
{
    public const string White = "#FFFFFF", Black = "#000000";

    public static class Grey
    {
        public const string Lighten5 = "#FAFAFA", Lighten4 = "#F5F5F5", Lighten2 = "#E0E0E0", Lighten1 = "#BDBDBD",
            Medium = "#9E9E9E", Darken1 = "#757575", Darken2 = "#616161";
    }
}
