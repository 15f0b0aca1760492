/*
 * A stored return of goods to a supplier. EntradaOriginalId ties it to the returned purchase, it
 * keeps copies of that purchase's folio and supplier name, and its lines live in
 * DevolucionEntradaDetalle.
 */
using SQLite;

namespace Sistemainventario.Models;

public class DevolucionEntrada
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int AlmacenId { get; set; }
    public int EntradaOriginalId { get; set; }
    public string? FolioDevolucion { get; set; }
    public string? FolioEntradaOriginal { get; set; }
    public string? Proveedor { get; set; }
    public DateTime Fecha { get; set; }
    public decimal TotalDevolucion { get; set; }
    public string? Motivo { get; set; }
}
