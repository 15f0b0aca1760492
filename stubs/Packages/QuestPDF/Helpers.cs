// Sustituye a QuestPDF.Helpers (QuestPDF no lo sirve ningún registro): tamaños de página y colores.
namespace QuestPDF.Helpers;

public class PageSize
{
    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }
}

public static class PageSizes
{
    // Carta: 8.5 x 11 pulgadas en puntos
    public static PageSize Letter => new(612, 792);
}

public static class Colors
{
    public const string White = "#FFFFFF";

    public static class Grey
    {
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten1 = "#BDBDBD";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
    }
}
