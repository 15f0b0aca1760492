// Sustituye a Microcharts (no servido por ningún registro): entradas, gráfica base y orientación.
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

    public void Draw(SKCanvas canvas, int width, int height)
    {
        canvas.Clear(BackgroundColor);
        DrawContent(canvas, width, height);
    }

    protected abstract void DrawContent(SKCanvas canvas, int width, int height);

    // DejaVu si está en la máquina; si no, la tipografía por defecto
    internal static SKTypeface Tipografia { get; } =
        SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf") ?? SKTypeface.Default;
}
