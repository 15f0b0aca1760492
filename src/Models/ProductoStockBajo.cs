namespace Sistemainventario.Models;

// Renglón de stock bajo del Dashboard
public class ProductoStockBajo
{
    public string Nombre { get; set; } = string.Empty;
    // Nombre del almacén
    public string Almacen { get; set; } = string.Empty;
    public double StockPaquetes { get; set; }
}
