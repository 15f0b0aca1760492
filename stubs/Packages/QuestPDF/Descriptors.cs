// Sustituye a los descriptores fluidos de QuestPDF (no servido por ningún registro): columna, fila, tabla,
// texto y línea.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using IContainer = QuestPDF.Infrastructure.IContainer;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    readonly Columna _columna;

    internal ColumnDescriptor(Columna columna) => _columna = columna;

    public IContainer Item()
    {
        var hueco = new Hueco();
        _columna.Items.Add(hueco);
        return hueco;
    }
}

public sealed class RowDescriptor
{
    readonly Fila _fila;

    internal RowDescriptor(Fila fila) => _fila = fila;

    public IContainer RelativeItem(float size = 1)
    {
        var hueco = new Hueco();
        _fila.Items.Add((size, hueco));
        return hueco;
    }
}

public sealed class TableDescriptor
{
    readonly Tabla _tabla;

    internal TableDescriptor(Tabla tabla) => _tabla = tabla;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(_tabla));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_tabla.Cabecera));

    public ITableCellContainer Cell()
    {
        var celda = new Celda();
        _tabla.Cuerpo.Add(celda);
        return celda;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly Tabla _tabla;

    internal TableColumnsDefinitionDescriptor(Tabla tabla) => _tabla = tabla;

    public void RelativeColumn(float size = 1) => _tabla.Columnas.Add(size);
}

public sealed class TableCellDescriptor
{
    readonly List<Celda> _celdas;

    internal TableCellDescriptor(List<Celda> celdas) => _celdas = celdas;

    public ITableCellContainer Cell()
    {
        var celda = new Celda();
        _celdas.Add(celda);
        return celda;
    }
}

public sealed class TextBlockDescriptor
{
    readonly Texto _texto;

    internal TextBlockDescriptor(Texto texto) => _texto = texto;

    public TextBlockDescriptor FontSize(float value) { _texto.Tamano = value; return this; }

    /// <summary>
    /// The color string is read later by Lienzo.ColorDe, which keeps only the low six hex digits.
    /// An alpha part, as in "#80FF0000", comes out as fully opaque red here instead of
    /// semi-transparent as in QuestPDF.
    /// </summary>
    public TextBlockDescriptor FontColor(string color) { _texto.Color = color; return this; }

    public TextBlockDescriptor Bold() { _texto.Negrita = true; return this; }

    // DejaVu no tiene seminegrita: se dibuja en negrita
    public TextBlockDescriptor SemiBold() { _texto.Negrita = true; return this; }

    public TextBlockDescriptor Italic() { _texto.Cursiva = true; return this; }

    public TextBlockDescriptor AlignCenter() { _texto.Centrado = true; return this; }
}

public sealed class LineDescriptor
{
    readonly Linea _linea;

    internal LineDescriptor(Linea linea) => _linea = linea;

    public LineDescriptor LineColor(string color) { _linea.Color = color; return this; }
}
