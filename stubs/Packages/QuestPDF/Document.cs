// Sustituye a QuestPDF.Fluent.Document y al descriptor de página (QuestPDF no lo sirve ningún registro):
// reúne las páginas y escribe un PDF real con PdfSharpCore.
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using IContainer = QuestPDF.Infrastructure.IContainer;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    internal readonly List<PageDescriptor> Paginas = new();

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var documento = new Document();
        handler(documento);
        return documento;
    }

    public void GeneratePdf(string filePath)
    {
        FuentesDejaVu.Registrar();
        var pdf = new PdfDocument();
        // Sin comprimir: los textos se pueden leer en los bytes del archivo
        pdf.Options.CompressContentStreams = false;
        foreach (var pagina in Paginas)
        {
            var lienzo = new Lienzo(pdf, pagina);
            lienzo.NuevaPagina();
            pagina.Contenido.Fluir(lienzo, lienzo.Margen, lienzo.AnchoUtil);
            lienzo.Cerrar();
        }
        pdf.Save(filePath);
    }
}

public sealed class PageDescriptor
{
    internal PageSize Tamano = PageSizes.Letter;
    internal float Margen;
    internal string? Color;
    internal TextStyle Estilo = new();
    internal readonly Hueco Cabecera = new();
    internal readonly Hueco Contenido = new();

    public void Size(PageSize pageSize) => Tamano = pageSize;

    public void Margin(float value, Unit unit = Unit.Point) => Margen = unit == Unit.Centimetre ? value * 72f / 2.54f : value;

    public void PageColor(string color) => Color = color;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Estilo = handler(new TextStyle());

    public IContainer Header() => Cabecera;

    public IContainer Content() => Contenido;
}

public static class PageExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var pagina = new PageDescriptor();
        handler(pagina);
        ((Document)document).Paginas.Add(pagina);
    }
}
