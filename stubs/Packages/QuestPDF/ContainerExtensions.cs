// Sustituye a los métodos de extensión de QuestPDF.Fluent sobre IContainer (QuestPDF no lo sirve ningún
// registro): cada llamada pone un nodo en el hueco y devuelve el hueco interior.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using IContainer = QuestPDF.Infrastructure.IContainer;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    /// <summary>
    /// A second child put into the same slot here replaces the first one. QuestPDF throws instead
    /// when a single-child container is given another child.
    /// </summary>
    static T Poner<T>(IContainer container, T nodo) where T : Nodo
    {
        ((Hueco)container).Hijo = nodo;
        return nodo;
    }

    public static IContainer PaddingTop(this IContainer container, float value) => Poner(container, new Relleno { Arriba = value }).Dentro;

    public static IContainer PaddingBottom(this IContainer container, float value) => Poner(container, new Relleno { Abajo = value }).Dentro;

    public static IContainer PaddingLeft(this IContainer container, float value) => Poner(container, new Relleno { Izquierda = value }).Dentro;

    public static IContainer PaddingVertical(this IContainer container, float value) => Poner(container, new Relleno { Arriba = value, Abajo = value }).Dentro;

    public static IContainer AlignCenter(this IContainer container) => Poner(container, new Alinear { Modo = 1 }).Dentro;

    public static IContainer AlignRight(this IContainer container) => Poner(container, new Alinear { Modo = 2 }).Dentro;

    public static IContainer BorderBottom(this IContainer container, float value) => Poner(container, new Borde { Abajo = value }).Dentro;

    // Cambia el color del borde que abre este hueco
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Hueco)container).Dueno is Borde borde)
            borde.Color = color;
        return container;
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
    {
        ((Celda)cell).Columnas = (int)columns;
        return cell;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) => handler(new ColumnDescriptor(Poner(container, new Columna())));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(new RowDescriptor(Poner(container, new Fila())));

    public static void Table(this IContainer container, Action<TableDescriptor> handler) => handler(new TableDescriptor(Poner(container, new Tabla())));

    public static LineDescriptor LineHorizontal(this IContainer container, float size) => new(Poner(container, new Linea { Grosor = size }));

    public static TextBlockDescriptor Text(this IContainer container, string? text) => new(Poner(container, new Texto { Cadena = text ?? "" }));
}
