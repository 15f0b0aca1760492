// Sustituye a QuestPDF.Infrastructure y QuestPDF.Settings (QuestPDF no lo sirve ningún registro).
namespace QuestPDF.Infrastructure
{
    public interface IContainer
    {
    }

    public interface ITableCellContainer : IContainer
    {
    }

    public interface IDocumentContainer
    {
    }

    public enum Unit
    {
        Point,
        Centimetre
    }

    public enum LicenseType
    {
        Community
    }

    // Estilo de texto por defecto de la página
    public class TextStyle
    {
        internal float? Tamano { get; private set; }

        public TextStyle FontSize(float value)
        {
            Tamano = value;
            return this;
        }
    }
}

namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}
