/*
 * A stored sale header. As with purchases, either IsCancelada or Estado "Cancelada" removes it
 * from balance totals. TotalPagado and SaldoPendiente move together when a payment is recorded.
 */
using SQLite;

namespace Sistemainventario.Models;

public class Salida
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int AlmacenId { get; set; }
    public string FolioNota { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string? ClienteNombre { get; set; }
    public string? ClienteDireccion { get; set; }
    public string? ClienteTelefono { get; set; }
    public decimal Total { get; set; }
    public string Estado { get; set; } = string.Empty;
    public bool IsCancelada { get; set; }
    public decimal TotalPagado { get; set; }
    public decimal SaldoPendiente { get; set; }
    // Pendiente, Parcial o Pagada
    public string? EstadoPago { get; set; }
}
