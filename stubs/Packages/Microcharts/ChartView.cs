// Sustituye a Microcharts.Maui.ChartView (no servido por ningún registro): vista MAUI con su gráfica enlazable.
namespace Microcharts.Maui;

public class ChartView : ContentView
{
    public static readonly BindableProperty ChartProperty =
        BindableProperty.Create(nameof(Chart), typeof(Chart), typeof(ChartView));

    public Chart? Chart
    {
        get => (Chart?)GetValue(ChartProperty);
        set => SetValue(ChartProperty, value);
    }
}
