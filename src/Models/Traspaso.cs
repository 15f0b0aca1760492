/*
 * A stored transfer between two warehouses, holding both Ids and copies of their names. Its lines
 * live in TraspasoDetalle, linked by TraspasoId.
 */
using SQLite;

namespace Sistemainventario.Models;

public class Traspaso
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string? FolioInterno { get; set; }
    public int AlmacenOrigenId { get; set; }
    public string? NombreAlmacenOrigen { get; set; }
    public int AlmacenDestinoId { get; set; }
    public string? NombreAlmacenDestino { get; set; }
    public DateTime Fecha { get; set; }
    public string? Observaciones { get; set; }
    public decimal Total { get; set; }
    // Pendiente, Aprobado o Cancelado
    public string Estado { get; set; } = string.Empty;
}
