/*
 * Stock of one product in one warehouse, looked up by the AlmacenId and ProductoId pair. Its
 * StockPaquetes is what the low-stock report compares with Producto.StockMinimo.
 */
using SQLite;

namespace Sistemainventario.Models;

public class InventarioItem
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int AlmacenId { get; set; }
    public int ProductoId { get; set; }
    public string? Codigo { get; set; }
    public string? Nombre { get; set; }
    public string? Categoria { get; set; }
    public string? Proveedor { get; set; }
    public string? Empaque { get; set; }
    public double Contenido { get; set; }
    // Cajas y piezas sueltas
    public double StockPaquetes { get; set; }
    public double StockPiezas { get; set; }
}
