/*
 * A stored payment toward a purchase, linked to its Entrada by EntradaId and listed by
 * GetAbonosEntradaAsync.
 */
using SQLite;

namespace Sistemainventario.Models;

public class AbonoEntrada
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int EntradaId { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public string? MetodoPago { get; set; }
}
