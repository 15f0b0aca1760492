/*
 * One product line of a transfer, with box cost, pieces per box, boxes, loose units and a stored
 * subtotal.
 */
using SQLite;

namespace Sistemainventario.Models;

public class TraspasoDetalle
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int TraspasoId { get; set; }
    public int ProductoId { get; set; }
    public string? CodigoProducto { get; set; }
    public string? NombreProducto { get; set; }
    public decimal CostoCaja { get; set; }
    public double PiezasPorCaja { get; set; }
    public double Cantidad { get; set; }
    public double UnidadesSueltas { get; set; }
    public decimal Subtotal { get; set; }
}
