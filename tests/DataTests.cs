using Sistemainventario.Data;
using Sistemainventario.Models;
using Xunit;

namespace Tests;

// Las reglas de la capa de datos en las que descansan los trabajos, por la Database real sobre un archivo temporal.
public class DataTests
{
    static Database Nueva() =>
        new(Path.Combine(Directory.CreateTempSubdirectory("datatests").FullName, "inventario.db3"));

    [Fact]
    public async Task GuardarInsertaConIdYLuegoActualiza()
    {
        var db = Nueva();
        var almacen = new Almacen { Nombre = "Central" };
        await db.SaveAlmacenAsync(almacen);
        Assert.True(almacen.Id > 0);

        almacen.Nombre = "Norte";
        await db.SaveAlmacenAsync(almacen);
        var lista = await db.GetAlmacenesAsync();
        Assert.Equal("Norte", Assert.Single(lista).Nombre);

        var entrada = new Entrada { AlmacenId = almacen.Id, FolioInterno = "ENT-1", Estado = "Pendiente" };
        await db.SaveEntradaAsync(entrada);
        await db.SaveEntradaDetalleAsync(new EntradaDetalle { EntradaId = entrada.Id, ProductoId = 3, Cantidad = 2 });
        Assert.Equal(2, Assert.Single(await db.GetEntradaDetallesAsync(entrada.Id)).Cantidad);

        Assert.Null(await db.GetProductoAsync(99));
        Assert.Null(await db.GetInventarioItemAsync(almacen.Id, 99));

        await db.DeleteAlmacenAsync(almacen);
        Assert.Empty(await db.GetAlmacenesAsync());
    }

    [Fact]
    public async Task TotalesYAdeudosExcluyenNotasCanceladas()
    {
        var db = Nueva();
        await db.SaveEntradaAsync(new Entrada { Proveedor = "Acme", Estado = "Pendiente", Total = 100, SaldoPendiente = 100 });
        await db.SaveEntradaAsync(new Entrada { Proveedor = "Beta", Estado = "Cancelada", IsCancelada = true, Total = 50, SaldoPendiente = 50 });
        await db.SaveEntradaAsync(new Entrada { Proveedor = "Gama", Estado = "Aprobada", Total = 30, SaldoPendiente = 0 });
        await db.SaveEntradaAsync(new Entrada { Proveedor = "Gama", Estado = "Aprobada", Total = 20, SaldoPendiente = 20 });

        await db.SaveSalidaAsync(new Salida { ClienteNombre = "Ana", Estado = "Aprobada", Total = 80, SaldoPendiente = 60 });
        await db.SaveSalidaAsync(new Salida { ClienteNombre = "Luis", Estado = "Cancelada", IsCancelada = true, Total = 40, SaldoPendiente = 40 });
        await db.SaveSalidaAsync(new Salida { ClienteNombre = "Eva", Estado = "Aprobada", Total = 10, SaldoPendiente = 0 });

        Assert.Equal(120m, await db.GetTotalPorPagarAsync());
        Assert.Equal(60m, await db.GetTotalPorCobrarAsync());

        Assert.True(await db.ProveedorTieneCuentasPorPagarAsync("Acme"));
        Assert.True(await db.ProveedorTieneCuentasPorPagarAsync("Gama"));
        Assert.False(await db.ProveedorTieneCuentasPorPagarAsync("Beta"));
        Assert.False(await db.ProveedorTieneCuentasPorPagarAsync("Nadie"));

        Assert.True(await db.ClienteTieneAdeudosAsync("Ana"));
        Assert.False(await db.ClienteTieneAdeudosAsync("Luis"));
        Assert.False(await db.ClienteTieneAdeudosAsync("Eva"));
    }

    [Fact]
    public async Task StockBajoDaUnaFilaPorInventarioBajoSuMinimo()
    {
        var db = Nueva();
        var central = new Almacen { Nombre = "Central" };
        var norte = new Almacen { Nombre = "Norte" };
        await db.SaveAlmacenAsync(central);
        await db.SaveAlmacenAsync(norte);
        var refresco = new Producto { Codigo = "R-01", Nombre = "Refresco", StockMinimo = 5 };
        var galleta = new Producto { Codigo = "G-01", Nombre = "Galleta", StockMinimo = 0 };
        await db.SaveProductoAsync(refresco);
        await db.SaveProductoAsync(galleta);
        await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = central.Id, ProductoId = refresco.Id, StockPaquetes = 5 });
        await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = norte.Id, ProductoId = refresco.Id, StockPaquetes = 3 });
        await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = norte.Id, ProductoId = galleta.Id, StockPaquetes = 0 });

        var fila = Assert.Single(await db.GetProductosStockBajoAsync());
        Assert.Equal("Refresco", fila.Nombre);
        Assert.Equal("Norte", fila.Almacen);
        Assert.Equal(3, fila.StockPaquetes);
    }

    [Fact]
    public async Task VentasDeSieteDiasDelMasAntiguoAHoySinCanceladas()
    {
        var db = Nueva();
        var hoy = DateTime.Today;
        await db.SaveSalidaAsync(new Salida { Fecha = hoy.AddHours(10), Estado = "Aprobada", Total = 100 });
        await db.SaveSalidaAsync(new Salida { Fecha = hoy.AddHours(11), Estado = "Aprobada", Total = 25.5m });
        await db.SaveSalidaAsync(new Salida { Fecha = hoy.AddHours(12), Estado = "Cancelada", IsCancelada = true, Total = 500 });
        await db.SaveSalidaAsync(new Salida { Fecha = hoy.AddDays(-6).AddHours(9), Estado = "Aprobada", Total = 40 });
        await db.SaveSalidaAsync(new Salida { Fecha = hoy.AddDays(-7).AddHours(9), Estado = "Aprobada", Total = 999 });

        var dias = await db.GetVentasUltimos7DiasAsync();
        Assert.Equal(7, dias.Count);
        Assert.Equal((hoy.AddDays(-6).ToString("dd/MM"), 40f), dias[0]);
        Assert.Equal((hoy.ToString("dd/MM"), 125.5f), dias[6]);
        Assert.All(dias.Skip(1).Take(5), d => Assert.Equal(0f, d.Item2));
    }

    [Fact]
    public async Task HistorialDelKardexFiltraAlmacenProductoYPendientes()
    {
        var db = Nueva();
        const int almacen = 1, otroAlmacen = 2, producto = 7, otroProducto = 8;
        var pendiente = new Entrada { AlmacenId = almacen, Estado = "Pendiente" };
        var aprobada = new Entrada { AlmacenId = almacen, Estado = "Aprobada" };
        var cancelada = new Entrada { AlmacenId = almacen, Estado = "Cancelada", IsCancelada = true };
        var ajena = new Entrada { AlmacenId = otroAlmacen, Estado = "Aprobada" };
        foreach (var e in new[] { pendiente, aprobada, cancelada, ajena })
        {
            await db.SaveEntradaAsync(e);
            await db.SaveEntradaDetalleAsync(new EntradaDetalle { EntradaId = e.Id, ProductoId = producto, Cantidad = e.Id });
            await db.SaveEntradaDetalleAsync(new EntradaDetalle { EntradaId = e.Id, ProductoId = otroProducto, Cantidad = 50 });
        }

        var entradas = await db.GetHistorialEntradasAsync(almacen, producto);
        Assert.Equal(new[] { aprobada.Id, cancelada.Id }, entradas.Select(p => p.Item1.Id).OrderBy(i => i));
        Assert.All(entradas, p => Assert.Equal(p.Item1.Id, p.Item2.EntradaId));
        Assert.All(entradas, p => Assert.Equal(producto, p.Item2.ProductoId));

        var venta = new Salida { AlmacenId = almacen, FolioNota = "VTA-0001", Estado = "Aprobada" };
        var ventaCancelada = new Salida { AlmacenId = almacen, FolioNota = "VTA-0002", Estado = "Cancelada", IsCancelada = true };
        var ventaAjena = new Salida { AlmacenId = otroAlmacen, FolioNota = "VTA-0003", Estado = "Aprobada" };
        foreach (var s in new[] { venta, ventaCancelada, ventaAjena })
        {
            await db.SaveSalidaAsync(s);
            await db.SaveSalidaDetalleAsync(new SalidaDetalle { SalidaId = s.Id, ProductoId = producto, CantidadCajas = 1 });
        }
        await db.SaveSalidaDetalleAsync(new SalidaDetalle { SalidaId = venta.Id, ProductoId = otroProducto, CantidadCajas = 9 });

        var salidas = await db.GetHistorialSalidasAsync(almacen, producto);
        Assert.Equal(new[] { "VTA-0001", "VTA-0002" }, salidas.Select(p => p.Item1.FolioNota).OrderBy(f => f));
        Assert.All(salidas, p => Assert.Equal(producto, p.Item2.ProductoId));
    }
}
