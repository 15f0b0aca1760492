/*
 * One returned product line of a supplier return, linked by DevolucionEntradaId. It splits
 * quantities into boxes and loose pieces and holds the returned amount.
 */
using SQLite;

namespace Sistemainventario.Models;

public class DevolucionEntradaDetalle
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int DevolucionEntradaId { get; set; }
    public int ProductoId { get; set; }
    public string? CodigoProducto { get; set; }
    public string? NombreProducto { get; set; }
    public double CantidadDevueltaCajas { get; set; }
    public double CantidadDevueltaPiezas { get; set; }
    public decimal SubtotalDevuelto { get; set; }
}
