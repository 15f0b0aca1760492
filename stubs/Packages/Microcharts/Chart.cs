// Sustituye a Microcharts (no servido por ningún registro): guarda las entradas y ajustes que pone el Dashboard;
// no dibuja (eso es de un renderizador, que este inicio sin pantalla no tiene). `show` imprime sus entradas.
using SkiaSharp;

namespace Microcharts;

public enum Orientation
{
    Horizontal,
    Vertical
}

public class ChartEntry
{
    public ChartEntry(float value) => Value = value;

    public float Value { get; }
    public string? Label { get; set; }
    public string? ValueLabel { get; set; }
    public SKColor Color { get; set; } = SKColors.Black;
    public SKColor ValueLabelColor { get; set; } = SKColors.Black;
}

public abstract class Chart
{
    public IEnumerable<ChartEntry> Entries { get; set; } = Array.Empty<ChartEntry>();
    public float LabelTextSize { get; set; } = 16;
    public float ValueLabelTextSize { get; set; } = 16;
    public Orientation ValueLabelOrientation { get; set; } = Orientation.Horizontal;
    public SKColor BackgroundColor { get; set; } = SKColors.White;
    public float Margin { get; set; } = 20;
}
