/*
 * Drives sales notes through the test host: creating them from the screens, returning goods,
 * taking payments, cancelling, and exporting to PDF and Excel, with stock and balances checked in
 * the Database after each step. Preparar seeds a warehouse, one stocked and one unstocked product
 * and a customer, then opens Salidas; Vender makes the same 300 sale each time. Refresco stock is
 * counted at 12 pieces per box, so 5 boxes and 3 pieces are 63. Steps within a test depend on the
 * state earlier ones leave.
 */
using System.Text;
using ClosedXML.Excel;
using MauiHost;
using Sistemainventario.Data;
using Sistemainventario.Models;
using Sistemainventario.Views;
using Xunit;
using static Tests.Start;

namespace Tests;

public class SalidasTests
{
    // Preparación por la propia Database del programa: un almacén, un producto con stock
    // (5 cajas + 3 piezas de 12), uno sin stock y un cliente; luego abre la sección Salidas.
    static (Host h, Database db, int almacenId, int productoId) Preparar()
    {
        var h = Start.LoggedIn();
        var db = Db(h);
        var almacen = new Almacen { Nombre = "Central" };
        var refresco = new Producto { Codigo = "R-01", Nombre = "Refresco", Contenido = 12, PrecioVentaCaja = 120, PrecioVentaUnidad = 12 };
        var galleta = new Producto { Codigo = "G-01", Nombre = "Galleta", Contenido = 10, PrecioVentaCaja = 50, PrecioVentaUnidad = 6 };
        Guardar(async () =>
        {
            await db.SaveAlmacenAsync(almacen);
            await db.SaveProductoAsync(refresco);
            await db.SaveProductoAsync(galleta);
            // Galleta's record has no stock, which keeps it out of the sale catalog.
            await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = almacen.Id, ProductoId = refresco.Id, StockPaquetes = 5, StockPiezas = 3 });
            await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = almacen.Id, ProductoId = galleta.Id });
            await db.SaveClienteAsync(new Cliente { Nombre = "Juan Pérez", Direccion = "Calle 1", Telefono = "555" });
        });
        h.Tap("MenuSalidas");
        return (h, db, almacen.Id, refresco.Id);
    }

    /// <summary>
    /// Reads boxes and pieces for one product; a missing record fails the test through the
    /// null-forgiving operator.
    /// </summary>
    static (double cajas, double piezas) Stock(Database db, int almacenId, int productoId)
    {
        var i = Esperar(db.GetInventarioItemAsync(almacenId, productoId))!;
        return (i.StockPaquetes, i.StockPiezas);
    }

    /// <summary>
    /// Single fails unless the warehouse holds exactly one sale, which holds because each test
    /// makes at most one.
    /// </summary>
    static Salida Nota(Database db, int almacenId) => Esperar(db.GetSalidasPorAlmacenAsync(almacenId)).Single();

    // Nueva venta: cliente elegido de las sugerencias, producto arrastrado, 2 cajas + 5 piezas, pago inicial 100.
    static void Vender(Host h)
    {
        h.Click("+ Nueva Salida");
        Assert.IsType<NuevaSalidaPage>(h.CurrentPage);
        h.Type("TxtClienteNombre", "juan");
        h.RowTap("ListaSugerenciasClientes", 0);
        // Choosing the suggested customer also fills in the stored address.
        Assert.Equal("Calle 1", h.Find<Entry>("TxtClienteDireccion").Text);
        h.Drag("ListaCatalogo", 0, "ListaNota");
        h.RowType("ListaNota", 0, "TxtCajas", "2");
        h.RowType("ListaNota", 0, "TxtPiezas", "5");
        h.Type("TxtPagoInicial", "100");
        h.Pick("PickerMetodoPago", "Efectivo");
        // 2 × 120 + 5 × 12 = 300 total; the 100 initial payment leaves 200 owed.
        h.Click("Guardar Salida");
    }

    [Fact]
    public void Venta_devolucion_abonos_detalle_y_reportes()
    {
        var (h, db, almacenId, productoId) = Preparar();
        using var _ = h;

        Vender(h);
        Assert.Contains("[alert] Éxito: Nota de Salida generada y guardada correctamente.", h.Log);
        var nota = Nota(db, almacenId);
        Assert.Equal(("VTA-0001", "Juan Pérez", 300m, 100m, 200m, "Parcial"),
            (nota.FolioNota, nota.ClienteNombre, nota.Total, nota.TotalPagado, nota.SaldoPendiente, nota.EstadoPago));
        Assert.Equal((2.0, 10.0), Stock(db, almacenId, productoId));   // 63 - 29 = 34 piezas

        // Devolución: pide 9 piezas, sólo 5 se vendieron
        h.RowClick("ListaSalidasGrid", 0, "Devolver");
        Assert.IsType<NuevaDevolucionSalidaPage>(h.CurrentPage);
        // The 9 pieces are capped at the 5 sold as soon as they are typed, before any save.
        h.RowType("ListaProductosDevolucion", 0, "TxtDevolverPiezas", "9");
        var fila = (ItemDevolucionSalidaUI)h.Find<CollectionView>("ListaProductosDevolucion").ItemsSource.Cast<object>().Single();
        Assert.Equal(5, fila.CantidadDevolverPiezas);
        h.Type("TxtMotivo", "Dañado");
        h.Click("Guardar Devolución");
        Assert.Contains(h.Log, l => l.StartsWith("[alert] Éxito: Devolución registrada"));
        Assert.Equal((3.0, 3.0), Stock(db, almacenId, productoId));    // 34 + 5 piezas
        // 5 returned pieces at 12 each take 60 off the 200 owed, leaving 140.
        Assert.Equal(140m, Nota(db, almacenId).SaldoPendiente);

        // Abonos: montos inválidos, luego parcial y liquidación
        h.RowClick("ListaSalidasGrid", 0, "Abonar");
        Assert.IsType<AbonosPage>(h.CurrentPage);
        var abonos = h.Find<CollectionView>("ListaAbonos").ItemsSource.Cast<AbonoSalida>().ToList();
        // The initial payment appears as the first payment, with its own note.
        Assert.Equal("Pago Inicial (Enganche)", abonos.Single().Notas);
        // Each bad amount, including 141 just above the 140 owed, is refused, and only the initial
        // payment stays stored.
        foreach (var malo in new[] { "abc", "0", "141" })
        {
            h.Type("TxtMonto", malo);
            h.Click("Registrar Abono");
            Assert.StartsWith("[alert] Monto inválido", h.Log.Last());
        }
        Assert.Single(Esperar(db.GetAbonosSalidaAsync(nota.Id)));
        h.Type("TxtMonto", "40");
        h.Click("Registrar Abono");
        // Paying 40 of 140 leaves 100 and the note stays Parcial. The last 100 makes it Pagada,
        // with 100 + 40 + 100 = 240 paid.
        Assert.Equal(("Parcial", 100m), (Nota(db, almacenId).EstadoPago, Nota(db, almacenId).SaldoPendiente));
        h.RowClick("ListaSalidasGrid", 0, "Abonar");
        h.Type("TxtMonto", "100");
        h.Click("Registrar Abono");
        nota = Nota(db, almacenId);
        Assert.Equal(("Pagada", 0m, 240m), (nota.EstadoPago, nota.SaldoPendiente, nota.TotalPagado));
        h.RowClick("ListaSalidasGrid", 0, "Abonar");
        Assert.Equal("[alert] Aviso: Esta nota ya está pagada en su totalidad.", h.Log.Last());

        // Detalle con su devolución y PDF por el selector de guardado
        h.RowClick("ListaSalidasGrid", 0, "Ver");
        Assert.IsType<DetalleSalidaPage>(h.CurrentPage);
        Assert.True(h.Find<VerticalStackLayout>("SeccionDevoluciones").IsVisible);
        var devs = h.Find<CollectionView>("ListaDevolucionesDetalle").ItemsSource.Cast<DevolucionSalidaUI>().ToList();
        // The detail lists the return with its reason, its amount of 60 and 5 pieces.
        Assert.Equal(("Dañado", 60m, 5.0), (devs.Single().Motivo, devs.Single().TotalDevolucion, devs.Single().Detalles.Single().CantidadDevueltaPiezas));
        h.Click("Guardar PDF");
        // The PDF is read as Latin-1 so that the sale folio, the return folio and the product name
        // can be found in its bytes.
        var pdf = Guardado(h);
        Assert.StartsWith(h.DocumentsDir, pdf);
        var texto = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF", texto);
        Assert.Contains("VTA-0001", texto);
        Assert.Contains(devs.Single().FolioDevolucion, texto);
        Assert.Contains("Refresco", texto);
        h.Click("Volver");

        // Los dos libros de Excel
        h.Click("Exportar Productos");
        // Row 2 of the products workbook carries the folio, the code, 2 boxes, 5 pieces and the
        // 300 amount.
        using (var libro = new XLWorkbook(Guardado(h)))
        {
            var hoja = libro.Worksheet("Productos Vendidos");
            Assert.Equal("VTA-0001", hoja.Cell(2, 1).GetString());
            Assert.Equal("R-01", hoja.Cell(2, 4).GetString());
            Assert.Equal((2.0, 5.0, 300.0), (hoja.Cell(2, 6).GetDouble(), hoja.Cell(2, 8).GetDouble(), hoja.Cell(2, 10).GetDouble()));
        }
        h.Click("Exportar Cuentas");
        // The receivables row shows a 300 total, 240 paid, nothing owed and state Pagada.
        using (var libro = new XLWorkbook(Guardado(h)))
        {
            var hoja = libro.Worksheet("Cuentas por Cobrar");
            Assert.Equal(("VTA-0001", "Juan Pérez", "Pagada"), (hoja.Cell(2, 1).GetString(), hoja.Cell(2, 3).GetString(), hoja.Cell(2, 7).GetString()));
            Assert.Equal((300.0, 240.0, 0.0), (hoja.Cell(2, 4).GetDouble(), hoja.Cell(2, 5).GetDouble(), hoja.Cell(2, 6).GetDouble()));
        }

        // Vista de devoluciones: su botón abre el detalle de la venta original
        h.Pick("PickerTipoMovimiento", "Devoluciones");
        // Detalles on the return opens the original sale, identified by its folio.
        h.RowClick("ListaDevolucionesSalidaGrid", 0, "Detalles");
        Assert.Equal("Folio: VTA-0001", h.Find<Label>("LblFolio").Text);
    }

    [Fact]
    public void Cancelar_venta_regresa_stock_y_no_se_repite()
    {
        var (h, db, almacenId, productoId) = Preparar();
        using var _ = h;
        Vender(h);
        Assert.Equal((2.0, 10.0), Stock(db, almacenId, productoId));

        h.Answer(false);
        // The first cancel is declined and the sale stays Aprobada. The second cancels it and puts
        // the 29 pieces back, restoring 5 boxes and 3 pieces.
        h.RowClick("ListaSalidasGrid", 0, "Cancelar");
        Assert.Equal("Aprobada", Nota(db, almacenId).Estado);
        h.RowClick("ListaSalidasGrid", 0, "Cancelar");
        Assert.Equal("Cancelada", Nota(db, almacenId).Estado);
        Assert.Equal((5.0, 3.0), Stock(db, almacenId, productoId));

        // A cancelled sale refuses another cancel, a return and a payment, and stock stays as
        // restored.
        h.RowClick("ListaSalidasGrid", 0, "Cancelar");
        Assert.Equal("[alert] Aviso: Esta salida ya se encuentra cancelada.", h.Log.Last());
        h.RowClick("ListaSalidasGrid", 0, "Devolver");
        Assert.Equal("[alert] Aviso: No puedes devolver una nota que ya está cancelada.", h.Log.Last());
        h.RowClick("ListaSalidasGrid", 0, "Abonar");
        Assert.Equal("[alert] Aviso: No puedes abonar a una nota que está cancelada.", h.Log.Last());
        Assert.Equal((5.0, 3.0), Stock(db, almacenId, productoId));
    }

    [Fact]
    public void Nueva_venta_rechaza_sin_cliente_sin_lineas_y_sin_stock()
    {
        var (h, db, almacenId, productoId) = Preparar();
        using var __ = h;
        h.Click("+ Nueva Salida");
        // Sólo el producto con stock aparece en el catálogo
        Assert.Equal("Refresco", h.Find<CollectionView>("ListaCatalogo").ItemsSource.Cast<NuevaSalidaPage.ProductoInventarioUI>().Single().Nombre);

        // With no customer the save fails on missing data; once a customer is typed, the
        // empty-lines check comes next.
        h.Click("Guardar Salida");
        Assert.StartsWith("[alert] Faltan datos", h.Log.Last());
        // El cliente elegido de las sugerencias y luego reescrito: vale el nombre escrito
        h.Type("TxtClienteNombre", "juan");
        h.RowTap("ListaSugerenciasClientes", 0);
        h.Type("TxtClienteNombre", "Mostrador");
        h.Click("Guardar Salida");
        Assert.StartsWith("[alert] Nota vacía", h.Log.Last());
        h.Drag("ListaCatalogo", 0, "ListaNota");
        h.RowType("ListaNota", 0, "TxtCajas", "5");
        h.RowType("ListaNota", 0, "TxtPiezas", "4");   // 64 piezas pedidas, hay 63
        h.Click("Guardar Salida");
        // The sale is refused as a whole when stock falls short, so nothing is stored.
        Assert.Equal("[alert] Stock Insuficiente: No tienes suficiente 'Refresco'.", h.Log.Last());
        Assert.Empty(Esperar(db.GetSalidasPorAlmacenAsync(almacenId)));

        // Una cantidad negativa cuenta como ninguna: se venden sólo las 4 piezas
        h.RowType("ListaNota", 0, "TxtCajas", "-5");
        // -5 boxes count as zero, so only 4 pieces sell: 4 × 12 = 48, and 63 − 4 = 59 pieces = 4
        // boxes and 11.
        h.Click("Guardar Salida");
        var nota = Nota(db, almacenId);
        Assert.Equal(("Mostrador", 48m), (nota.ClienteNombre, nota.Total));
        Assert.Equal((4.0, 11.0), Stock(db, almacenId, productoId));
    }
}
