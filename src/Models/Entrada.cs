/*
 * A stored purchase header. Cancellation has two markers, IsCancelada and Estado "Cancelada", and
 * the balance queries skip a purchase when either is set. SaldoPendiente is the value payments
 * reduce and the value GetTotalPorPagarAsync sums.
 */
using SQLite;

namespace Sistemainventario.Models;

public class Entrada
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int AlmacenId { get; set; }
    public string FolioInterno { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string? Proveedor { get; set; }
    public string? FolioFactura { get; set; }
    public DateTime FechaDocumento { get; set; }
    public string? Observaciones { get; set; }
    public string? TipoEntrada { get; set; }
    public decimal Total { get; set; }
    public bool IsCancelada { get; set; }
    // Pendiente, Aprobada o Cancelada
    public string Estado { get; set; } = string.Empty;
    public decimal MontoPagado { get; set; }
    public decimal SaldoPendiente { get; set; }
    public string? EstadoPago { get; set; }
}
