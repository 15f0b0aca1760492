/*
 * A stored supplier record. Purchases name suppliers by text, and
 * ProveedorTieneCuentasPorPagarAsync matches on that text.
 */
using SQLite;

namespace Sistemainventario.Models;

public class Proveedor
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Telefono { get; set; }
    public string? Correo { get; set; }
    public string? Direccion { get; set; }
    public DateTime FechaRegistro { get; set; }
}
