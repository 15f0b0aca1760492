/*
 * A stored line of a sale, linked by SalidaId. The per-box price, per-unit price and pieces per
 * box are kept on the line next to the quantities sold.
 */
using SQLite;

namespace Sistemainventario.Models;

public class SalidaDetalle
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int SalidaId { get; set; }
    public int ProductoId { get; set; }
    public string? CodigoProducto { get; set; }
    public string? NombreProducto { get; set; }
    public decimal PrecioVentaCaja { get; set; }
    public decimal PrecioVentaUnidad { get; set; }
    public double PiezasPorCaja { get; set; }
    public double CantidadCajas { get; set; }
    public double CantidadPiezas { get; set; }
    public decimal Subtotal { get; set; }
}
