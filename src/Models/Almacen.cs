/*
 * A stored warehouse; its Id is what inventory, purchases, sales and returns reference as
 * AlmacenId.
 */
using SQLite;

namespace Sistemainventario.Models;

public class Almacen
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }
}
