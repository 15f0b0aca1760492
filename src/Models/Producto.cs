/*
 * A stored product catalog entry with purchase and sale prices and a minimum stock level.
 */
using SQLite;

namespace Sistemainventario.Models;

public class Producto
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Categoria { get; set; }
    public string? Empaque { get; set; }
    // Piezas por caja
    public double Contenido { get; set; }
    public string? Proveedor { get; set; }
    public decimal PrecioCompra { get; set; }
    public decimal PrecioVentaCaja { get; set; }
    public decimal PrecioVentaUnidad { get; set; }
    /// <summary>
    /// Compared in boxes against InventarioItem.StockPaquetes in each warehouse; a row is low only
    /// when it is strictly below this value.
    /// </summary>
    public double StockMinimo { get; set; }
    public DateTime FechaRegistro { get; set; }
}
