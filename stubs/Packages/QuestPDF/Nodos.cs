// Sustituye al motor de maquetación de QuestPDF (no servido por ningún registro): nodos que se miden,
// fluyen de arriba abajo con saltos de página y se dibujan con PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;

namespace QuestPDF.Elements;

internal abstract class Nodo
{
    public abstract float Alto(Lienzo l, float ancho);

    public virtual float AnchoNatural(Lienzo l, float ancho) => ancho;

    public abstract void Dibujar(Lienzo l, float x, float y, float ancho, float alto);

    // Coloca el nodo entero en la página actual, o en la siguiente si no cabe
    public virtual void Fluir(Lienzo l, float x, float ancho)
    {
        float alto = Alto(l, ancho);
        // A node that does not fit moves whole to the next page, and one taller than an empty page
        // is drawn anyway, past the bottom margin. Text, columns and rows never split here.
        // QuestPDF instead continues such content on the following pages and raises a layout error
        // for content that can never fit.
        l.Asegurar(alto);
        Dibujar(l, x, l.Y, ancho, alto);
        l.Y += alto;
    }
}

// Hueco donde la API fluida pone un hijo
internal class Hueco : Nodo, QuestPDF.Infrastructure.IContainer
{
    public Nodo? Hijo;
    public Nodo? Dueno;

    public override float Alto(Lienzo l, float ancho) => Hijo?.Alto(l, ancho) ?? 0;
    public override float AnchoNatural(Lienzo l, float ancho) => Hijo?.AnchoNatural(l, ancho) ?? 0;
    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto) => Hijo?.Dibujar(l, x, y, ancho, alto);
    public override void Fluir(Lienzo l, float x, float ancho) => Hijo?.Fluir(l, x, ancho);
}

internal sealed class Celda : Hueco, QuestPDF.Infrastructure.ITableCellContainer
{
    public int Columnas = 1;
}

internal abstract class Envoltura : Nodo
{
    public readonly Hueco Dentro;

    protected Envoltura() => Dentro = new Hueco { Dueno = this };
}

internal sealed class Relleno : Envoltura
{
    public float Arriba, Abajo, Izquierda;

    float Interior(float ancho) => Math.Max(0, ancho - Izquierda);

    public override float Alto(Lienzo l, float ancho) => Arriba + Abajo + Dentro.Alto(l, Interior(ancho));
    public override float AnchoNatural(Lienzo l, float ancho) => Izquierda + Dentro.AnchoNatural(l, Interior(ancho));
    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto)
        => Dentro.Dibujar(l, x + Izquierda, y + Arriba, Interior(ancho), alto - Arriba - Abajo);

    public override void Fluir(Lienzo l, float x, float ancho)
    {
        l.Y += Arriba;
        Dentro.Fluir(l, x + Izquierda, Interior(ancho));
        l.Y += Abajo;
    }
}

// 0 izquierda, 1 centro, 2 derecha: el hijo toma su ancho natural
internal sealed class Alinear : Envoltura
{
    public int Modo;

    public override float Alto(Lienzo l, float ancho) => Dentro.Alto(l, ancho);
    public override float AnchoNatural(Lienzo l, float ancho) => Dentro.AnchoNatural(l, ancho);

    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto)
    {
        float natural = Math.Min(ancho, Dentro.AnchoNatural(l, ancho));
        float dx = Modo == 1 ? (ancho - natural) / 2 : Modo == 2 ? ancho - natural : 0;
        Dentro.Dibujar(l, x + dx, y, natural, alto);
    }
}

// Borde inferior sobre el filo de la caja, sin ocupar espacio
internal sealed class Borde : Envoltura
{
    public float Abajo;
    public string Color = "#000000";

    public override float Alto(Lienzo l, float ancho) => Dentro.Alto(l, ancho);
    public override float AnchoNatural(Lienzo l, float ancho) => Dentro.AnchoNatural(l, ancho);

    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto)
    {
        Dentro.Dibujar(l, x, y, ancho, alto);
        if (Abajo > 0)
            l.G.DrawLine(new XPen(Lienzo.ColorDe(Color), Abajo), x, y + alto, x + ancho, y + alto);
    }
}

internal sealed class Linea : Nodo
{
    public float Grosor;
    public string Color = "#000000";

    public override float Alto(Lienzo l, float ancho) => Grosor;

    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto)
        => l.G.DrawLine(new XPen(Lienzo.ColorDe(Color), Grosor), x, y + Grosor / 2, x + ancho, y + Grosor / 2);
}

internal sealed class Texto : Nodo
{
    public string Cadena = "";
    public float? Tamano;
    public bool Negrita, Cursiva;
    public string Color = "#000000";
    public bool Centrado;

    XFont Fuente(Lienzo l) => l.Fuente(Tamano ?? l.TamanoBase, Negrita, Cursiva);

    float Medir(Lienzo l, string s) => (float)l.G.MeasureString(s, Fuente(l)).Width;

    // Corta en palabras para que cada línea quepa en el ancho
    List<string> Lineas(Lienzo l, float ancho)
    {
        var lineas = new List<string>();
        foreach (var parrafo in Cadena.Split('\n'))
        {
            string actual = "";
            foreach (var palabra in parrafo.Split(' '))
            {
                string prueba = actual.Length == 0 ? palabra : actual + " " + palabra;
                if (actual.Length > 0 && Medir(l, prueba) > ancho)
                {
                    lineas.Add(actual);
                    actual = palabra;
                }
                else
                    actual = prueba;
            }
            lineas.Add(actual);
        }
        return lineas;
    }

    public override float Alto(Lienzo l, float ancho) => Lineas(l, ancho).Count * (float)Fuente(l).GetHeight();

    public override float AnchoNatural(Lienzo l, float ancho)
        => Math.Min(ancho, Cadena.Split('\n').Max(p => Medir(l, p)) + 0.5f);

    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto)
    {
        var fuente = Fuente(l);
        float altoLinea = (float)fuente.GetHeight();
        var pincel = new XSolidBrush(Lienzo.ColorDe(Color));
        foreach (var linea in Lineas(l, ancho))
        {
            if (linea.Length > 0)
            {
                float medida = Medir(l, linea);
                float dx = Centrado ? (ancho - medida) / 2 : 0;
                l.G.DrawString(linea, fuente, pincel, new XRect(x + dx, y, medida, altoLinea), XStringFormats.TopLeft);
            }
            y += altoLinea;
        }
    }
}

internal sealed class Columna : Nodo
{
    public readonly List<Hueco> Items = new();

    public override float Alto(Lienzo l, float ancho) => Items.Sum(i => i.Alto(l, ancho));
    public override float AnchoNatural(Lienzo l, float ancho) => Items.Count == 0 ? 0 : Items.Max(i => i.AnchoNatural(l, ancho));

    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto)
    {
        foreach (var item in Items)
        {
            float h = item.Alto(l, ancho);
            item.Dibujar(l, x, y, ancho, h);
            y += h;
        }
    }

    public override void Fluir(Lienzo l, float x, float ancho)
    {
        foreach (var item in Items)
            item.Fluir(l, x, ancho);
    }
}

// Fila: reparte el ancho entre sus elementos según su tamaño relativo
internal sealed class Fila : Nodo
{
    public readonly List<(float Relativo, Hueco Hueco)> Items = new();

    IEnumerable<(Hueco Hueco, float X, float Ancho)> Partes(float ancho)
    {
        float total = Items.Sum(i => i.Relativo), x = 0;
        foreach (var (relativo, hueco) in Items)
        {
            float w = total == 0 ? 0 : ancho * relativo / total;
            yield return (hueco, x, w);
            x += w;
        }
    }

    public override float Alto(Lienzo l, float ancho) => Partes(ancho).Select(p => p.Hueco.Alto(l, p.Ancho)).DefaultIfEmpty(0).Max();

    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto)
    {
        foreach (var p in Partes(ancho))
            p.Hueco.Dibujar(l, x + p.X, y, p.Ancho, alto);
    }
}

internal sealed class Tabla : Nodo
{
    public readonly List<float> Columnas = new();
    public readonly List<Celda> Cabecera = new();
    public readonly List<Celda> Cuerpo = new();

    // Agrupa las celdas en filas según las columnas que ocupa cada una
    List<List<(Celda Celda, float X, float Ancho)>> Filas(List<Celda> celdas, float ancho)
    {
        float total = Columnas.Sum();
        var anchos = Columnas.Select(c => ancho * c / total).ToArray();
        var filas = new List<List<(Celda, float, float)>>();
        var fila = new List<(Celda, float, float)>();
        int col = 0;
        foreach (var celda in celdas)
        {
            int ocupa = Math.Clamp(celda.Columnas, 1, anchos.Length);
            if (col + ocupa > anchos.Length)
            {
                filas.Add(fila);
                fila = new();
                col = 0;
            }
            fila.Add((celda, anchos.Take(col).Sum(), anchos.Skip(col).Take(ocupa).Sum()));
            col += ocupa;
        }
        if (fila.Count > 0)
            filas.Add(fila);
        return filas;
    }

    static float AltoFila(Lienzo l, List<(Celda Celda, float X, float Ancho)> fila) => fila.Max(c => c.Celda.Alto(l, c.Ancho));

    static void DibujarFila(Lienzo l, List<(Celda Celda, float X, float Ancho)> fila, float x, float y, float alto)
    {
        foreach (var c in fila)
            c.Celda.Dibujar(l, x + c.X, y, c.Ancho, alto);
    }

    public override float Alto(Lienzo l, float ancho)
        => Filas(Cabecera, ancho).Concat(Filas(Cuerpo, ancho)).Sum(f => AltoFila(l, f));

    public override void Dibujar(Lienzo l, float x, float y, float ancho, float alto)
    {
        foreach (var fila in Filas(Cabecera, ancho).Concat(Filas(Cuerpo, ancho)))
        {
            float h = AltoFila(l, fila);
            DibujarFila(l, fila, x, y, h);
            y += h;
        }
    }

    // Filas enteras por página; la cabecera se repite tras cada salto
    public override void Fluir(Lienzo l, float x, float ancho)
    {
        var cabecera = Filas(Cabecera, ancho);
        var cuerpo = Filas(Cuerpo, ancho);
        void PonerCabecera()
        {
            foreach (var fila in cabecera)
            {
                float h = AltoFila(l, fila);
                DibujarFila(l, fila, x, l.Y, h);
                l.Y += h;
            }
        }

        l.Asegurar(cabecera.Sum(f => AltoFila(l, f)) + (cuerpo.Count > 0 ? AltoFila(l, cuerpo[0]) : 0));
        PonerCabecera();
        foreach (var fila in cuerpo)
        {
            float h = AltoFila(l, fila);
            // Each body row stays whole. A row taller than a fresh page still overflows it, while
            // QuestPDF can carry a row's cell content on to the next page.
            if (l.Y + h > l.Fondo)
            {
                l.NuevaPagina();
                PonerCabecera();
            }
            DibujarFila(l, fila, x, l.Y, h);
            l.Y += h;
        }
    }
}

// Estado del dibujo de una página del documento: página actual, cursor y fuentes
internal sealed class Lienzo
{
    readonly PdfDocument _documento;
    readonly PageDescriptor _pagina;
    readonly Dictionary<(float, bool, bool), XFont> _fuentes = new();

    public XGraphics G = null!;
    public float Y, Tope, Fondo;
    public float TamanoBase => _pagina.Estilo.Tamano ?? 12;
    public float Margen => _pagina.Margen;
    public float AnchoUtil => _pagina.Tamano.Width - 2 * _pagina.Margen;

    public Lienzo(PdfDocument documento, PageDescriptor pagina)
    {
        _documento = documento;
        _pagina = pagina;
    }

    public void NuevaPagina()
    {
        G?.Dispose();
        var pagina = _documento.AddPage();
        pagina.Width = XUnit.FromPoint(_pagina.Tamano.Width);
        pagina.Height = XUnit.FromPoint(_pagina.Tamano.Height);
        G = XGraphics.FromPdfPage(pagina);
        if (_pagina.Color != null)
            G.DrawRectangle(new XSolidBrush(ColorDe(_pagina.Color)), 0, 0, _pagina.Tamano.Width, _pagina.Tamano.Height);

        Y = Margen;
        Fondo = _pagina.Tamano.Height - Margen;
        float alto = _pagina.Cabecera.Alto(this, AnchoUtil);
        _pagina.Cabecera.Dibujar(this, Margen, Y, AnchoUtil, alto);
        Y += alto;
        Tope = Y;
    }

    public void Cerrar() => G?.Dispose();

    // Salta de página si lo que viene no cabe (y la página no está vacía)
    public void Asegurar(float alto)
    {
        if (Y + alto > Fondo && Y > Tope)
            NuevaPagina();
    }

    // WinAnsi: cada texto queda como cadena literal en el PDF
    public XFont Fuente(float tamano, bool negrita, bool cursiva)
    {
        if (!_fuentes.TryGetValue((tamano, negrita, cursiva), out var fuente))
        {
            var estilo = (negrita ? XFontStyle.Bold : XFontStyle.Regular) | (cursiva ? XFontStyle.Italic : XFontStyle.Regular);
            fuente = new XFont(FuentesDejaVu.Familia, tamano, estilo, new XPdfFontOptions(PdfFontEncoding.WinAnsi));
            _fuentes[(tamano, negrita, cursiva)] = fuente;
        }
        return fuente;
    }

    public static XColor ColorDe(string hex)
    {
        hex = hex.TrimStart('#');
        int valor = Convert.ToInt32(hex, 16);
        return XColor.FromArgb((valor >> 16) & 0xFF, (valor >> 8) & 0xFF, valor & 0xFF);
    }
}

// Las fuentes DejaVu del sistema, para que PdfSharpCore no dependa de su búsqueda propia
internal sealed class FuentesDejaVu : IFontResolver
{
    public const string Familia = "DejaVu Sans";
    const string Carpeta = "/usr/share/fonts/truetype/dejavu/";

    public string DefaultFontName => Familia;

    public static void Registrar()
    {
        if (GlobalFontSettings.FontResolver is not FuentesDejaVu)
            GlobalFontSettings.FontResolver = new FuentesDejaVu();
    }

    /// <summary>
    /// Faces are read only from this fixed folder, so every text is set in DejaVu Sans, and
    /// generation fails on a machine without these files.
    /// </summary>
    public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Carpeta, faceName + ".ttf"));

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(isBold && isItalic ? "DejaVuSans-BoldOblique" : isBold ? "DejaVuSans-Bold" : isItalic ? "DejaVuSans-Oblique" : "DejaVuSans");
}
