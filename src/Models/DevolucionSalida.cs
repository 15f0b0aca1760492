/*
 * A stored customer return against a sale, tied by SalidaOriginalId. The sale detail page finds
 * returns by that field and prints TotalDevolucion with a minus sign.
 */
using SQLite;

namespace Sistemainventario.Models;

public class DevolucionSalida
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int AlmacenId { get; set; }
    public int SalidaOriginalId { get; set; }
    public string? FolioDevolucion { get; set; }
    public string? FolioSalidaOriginal { get; set; }
    public string? ClienteNombre { get; set; }
    public DateTime Fecha { get; set; }
    public decimal TotalDevolucion { get; set; }
    public string? Motivo { get; set; }
}
