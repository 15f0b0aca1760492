/*
 * One Kardex line with boxes and pieces in, out and as a running balance. It carries no table
 * attributes and is not among the tables Database creates.
 */
namespace Sistemainventario.Models;

// Renglón del Kardex
public class MovimientoKardex
{
    public DateTime Fecha { get; set; }
    public string? Folio { get; set; }
    public string? Tipo { get; set; }
    public string? ColorTipo { get; set; }
    public double CajasIn { get; set; }
    public double PiezasIn { get; set; }
    public double CajasOut { get; set; }
    public double PiezasOut { get; set; }
    public double SaldoCajas { get; set; }
    public double SaldoPiezas { get; set; }
}
