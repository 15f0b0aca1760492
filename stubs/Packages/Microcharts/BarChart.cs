// Sustituye a Microcharts.BarChart (no servido por ningún registro): la gráfica de barras del Dashboard, sin dibujo.
namespace Microcharts;

public class BarChart : Chart
{
}
