/*
 * A stored payment toward a sale, linked by SalidaId; the payments page sets Notas to "Abono" on
 * each payment it records.
 */
using SQLite;

namespace Sistemainventario.Models;

public class AbonoSalida
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int SalidaId { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public string? MetodoPago { get; set; }
    public string? Notas { get; set; }
}
