// Sustituye a Microcharts.BarChart (no servido por ningún registro): barras, etiquetas y valores con SkiaSharp.
using SkiaSharp;

namespace Microcharts;

public class BarChart : Chart
{
    protected override void DrawContent(SKCanvas canvas, int width, int height)
    {
        var entradas = Entries.ToList();
        if (entradas.Count == 0)
            return;

        using var fuenteEtiqueta = new SKFont(Tipografia, LabelTextSize);
        using var fuenteValor = new SKFont(Tipografia, ValueLabelTextSize);
        using var pincel = new SKPaint { IsAntialias = true };

        // Reserva abajo para las etiquetas y arriba para los valores
        float alturaValor = ValueLabelOrientation == Orientation.Vertical
            ? entradas.Max(e => fuenteValor.MeasureText(e.ValueLabel ?? "")) : ValueLabelTextSize;
        float arriba = Margin + alturaValor + Margin / 2;
        float abajo = height - Margin - (LabelTextSize + Margin / 2);
        float maximo = Math.Max(entradas.Max(e => e.Value), 0);
        float minimo = Math.Min(entradas.Min(e => e.Value), 0);
        float rango = maximo - minimo == 0 ? 1 : maximo - minimo;
        float ancho = (width - 2 * Margin) / entradas.Count;
        float cero = abajo - (0 - minimo) / rango * (abajo - arriba);

        for (int i = 0; i < entradas.Count; i++)
        {
            var e = entradas[i];
            float x = Margin + i * ancho;
            float centro = x + ancho / 2;
            float y = abajo - (e.Value - minimo) / rango * (abajo - arriba);

            pincel.Color = e.Color;
            canvas.DrawRect(SKRect.Create(x + ancho * 0.15f, Math.Min(y, cero), ancho * 0.7f, Math.Abs(cero - y)), pincel);

            if (!string.IsNullOrEmpty(e.Label))
            {
                pincel.Color = e.Color;
                canvas.DrawText(e.Label, centro, height - Margin, SKTextAlign.Center, fuenteEtiqueta, pincel);
            }

            if (!string.IsNullOrEmpty(e.ValueLabel))
            {
                pincel.Color = e.ValueLabelColor;
                float base_ = Math.Min(y, cero) - Margin / 4;
                if (ValueLabelOrientation == Orientation.Vertical)
                {
                    canvas.Save();
                    canvas.RotateDegrees(-90, centro, base_);
                    canvas.DrawText(e.ValueLabel, centro, base_ + ValueLabelTextSize / 2, SKTextAlign.Left, fuenteValor, pincel);
                    canvas.Restore();
                }
                else
                {
                    canvas.DrawText(e.ValueLabel, centro, base_, SKTextAlign.Center, fuenteValor, pincel);
                }
            }
        }
    }
}
