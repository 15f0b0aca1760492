using Sistemainventario.Data;
using Sistemainventario.Models;
using Xunit;

namespace Tests;

// Las reglas de la capa de datos que ningún trabajo comprueba, por la Database real sobre un archivo temporal.
public class DataTests
{
    static Database Nueva() =>
        new(Path.Combine(Directory.CreateTempSubdirectory("datatests").FullName, "inventario.db3"));

    // Una nota cancelada no cuenta: ni por cobrar, ni como adeudo del contacto, ni en las ventas de la semana.
    [Fact]
    public async Task NotasCanceladasQuedanFueraDeTotalesAdeudosYVentas()
    {
        var db = Nueva();
        await db.SaveEntradaAsync(new Entrada { Proveedor = "Beta", Estado = "Cancelada", IsCancelada = true, Total = 50, SaldoPendiente = 50 });
        await db.SaveSalidaAsync(new Salida { ClienteNombre = "Ana", Fecha = DateTime.Today, Estado = "Aprobada", Total = 80, SaldoPendiente = 60 });
        await db.SaveSalidaAsync(new Salida { ClienteNombre = "Luis", Fecha = DateTime.Today, Estado = "Cancelada", IsCancelada = true, Total = 40, SaldoPendiente = 40 });

        Assert.Equal(60m, await db.GetTotalPorCobrarAsync());
        Assert.False(await db.ProveedorTieneCuentasPorPagarAsync("Beta"));
        Assert.False(await db.ClienteTieneAdeudosAsync("Luis"));
        Assert.Equal(80f, (await db.GetVentasUltimos7DiasAsync())[6].Item2);
    }
}
