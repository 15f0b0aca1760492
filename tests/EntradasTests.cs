/*
 * Drives the purchase-note screens end to end through the test host, seeding data with the
 * program's own Database and checking both what the screens show and what ends up stored. Preparar
 * builds the shared starting point, Comprar fills and saves a note through the UI, and Cajas and
 * Notas read the stored results back. Each test chains its steps in order, so later assertions
 * depend on the state earlier clicks leave, such as a note approved before a return is tried.
 * Amounts follow from Aceite's 120 per box of 12, which is 10 per piece.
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

public class EntradasTests
{
    // Preparación por la Database del propio programa: un almacén, dos productos con registro de
    // inventario (Aceite: 2 cajas de 12, a 120 la caja) y uno sin registro, y su proveedor;
    // luego abre la sección Entradas.
    static (Host h, Database db, int almacenId, int aceiteId) Preparar()
    {
        // The Database comes from the running host, so the rows seeded here are the ones the
        // screens later read.
        var h = Start.LoggedIn();
        var db = Db(h);
        var almacen = new Almacen { Nombre = "Central" };
        var aceite = new Producto { Codigo = "A-01", Nombre = "Aceite", Contenido = 12, PrecioCompra = 120, Proveedor = "Distribuidora Sur" };
        var bolsa = new Producto { Codigo = "B-01", Nombre = "Bolsa", Contenido = 10, PrecioCompra = 50, Proveedor = "Otro" };
        var cafe = new Producto { Codigo = "C-01", Nombre = "Café", Contenido = 6, PrecioCompra = 90, Proveedor = "Distribuidora Sur" };
        // Bolsa gets an inventory record with no stock and Café gets none, which lets the catalog
        // check tell the two apart. The records use product and warehouse Ids, so those saves come
        // first.
        Guardar(async () =>
        {
            await db.SaveAlmacenAsync(almacen);
            foreach (var p in new[] { aceite, bolsa, cafe }) await db.SaveProductoAsync(p);
            await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = almacen.Id, ProductoId = aceite.Id, StockPaquetes = 2 });
            await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = almacen.Id, ProductoId = bolsa.Id });
            // Only Distribuidora Sur is stored as a supplier, so typing "distri" puts it at
            // suggestion row 0.
            await db.SaveProveedorAsync(new Proveedor { Nombre = "Distribuidora Sur" });
        });
        // The section is opened only after seeding, so its grid is built over the seeded data.
        h.Tap("MenuEntradas");
        return (h, db, almacen.Id, aceite.Id);
    }

    /// <summary>
    /// Reads the boxes on hand for one product in one warehouse; the null-forgiving operator means
    /// a missing record fails the test with an exception instead of returning a value.
    /// </summary>
    static double Cajas(Database db, int almacenId, int productoId) => Esperar(db.GetInventarioItemAsync(almacenId, productoId))!.StockPaquetes;

    /// <summary>
    /// Sorting by Id makes index 0 the first note saved and index 1 the second, whatever order the
    /// query returns.
    /// </summary>
    static List<Entrada> Notas(Database db, int almacenId) => Esperar(db.GetEntradasPorAlmacenAsync(almacenId)).OrderBy(e => e.Id).ToList();

    // Nueva nota: proveedor de las sugerencias, Aceite arrastrado dos veces, luego cajas y piezas.
    static void Comprar(Host h, string cajas, string piezas)
    {
        h.Click("+ Nueva Entrada");
        h.Type("EntProveedorEntrada", "distri");
        h.RowTap("ListaSugerenciasProveedoresEntrada", 0);
        // Dragging the same catalog row twice must raise one line's quantity to 2 rather than add
        // a second line; the assertion checks this before the typed boxes overwrite it.
        h.Drag("ListaCatalogo", 0, "ListaNota");
        h.Drag("ListaCatalogo", 0, "ListaNota");
        Assert.Equal(2, h.Find<CollectionView>("ListaNota").ItemsSource.Cast<ItemNotaUI>().Single().Cantidad);
        // Typed boxes and pieces replace the dragged quantity: "3" and "6" give 3 × 120 + 6 × 10 =
        // 420.
        h.RowType("ListaNota", 0, "TxtCajas", cajas);
        h.RowType("ListaNota", 0, "TxtPiezas", piezas);
        h.Type("TxtFolioFactura", "F-77");
        h.Click("Guardar Entrada");
    }

    [Fact]
    public void Nota_por_arrastre_se_aprueba_y_otra_pendiente_se_cancela()
    {
        var (h, db, almacenId, aceiteId) = Preparar();
        using var _ = h;

        h.Click("+ Nueva Entrada");
        Assert.IsType<NuevaEntradaPage>(h.CurrentPage);
        // The first note of the day gets the system folio ENT-yyMMdd-0001 from the current date;
        // the second note below gets -0002.
        Assert.Equal($"ENT-{DateTime.Now:yyMMdd}-0001", h.Find<Entry>("TxtFolioSistema").Text);
        // Catálogo: sólo lo que tiene registro en el almacén; el proveedor elegido lo filtra
        Assert.Equal(new[] { "Aceite", "Bolsa" }, h.Find<CollectionView>("ListaCatalogo").ItemsSource.Cast<Producto>().Select(p => p.Nombre));
        // Picking the suggestion fills in the full supplier name and narrows the catalog to that
        // supplier, which leaves only Aceite because Café has no inventory record.
        h.Type("EntProveedorEntrada", "distri");
        h.RowTap("ListaSugerenciasProveedoresEntrada", 0);
        Assert.Equal("Distribuidora Sur", h.Find<Entry>("EntProveedorEntrada").Text);
        Assert.Equal("Aceite", h.Find<CollectionView>("ListaCatalogo").ItemsSource.Cast<Producto>().Single().Nombre);
        // Cancelar leaves without saving, so the next Comprar still gets folio 0001.
        h.Click("Cancelar");

        Comprar(h, "3", "6");
        Assert.Contains(h.Log, l => l.StartsWith("[alert] Éxito: Nota de entrada registrada"));
        Assert.IsType<MainDashboardPage>(h.CurrentPage);
        var nota = Notas(db, almacenId).Single();
        // Saving stores the note as Pendiente with the whole 420 still owed, along with the
        // supplier's full name and the invoice folio; its one detail line keeps the 3 boxes.
        Assert.Equal(($"ENT-{DateTime.Now:yyMMdd}-0001", "Distribuidora Sur", "F-77", 420m, 420m, "Pendiente"),
            (nota.FolioInterno, nota.Proveedor, nota.FolioFactura, nota.Total, nota.SaldoPendiente, nota.Estado));
        Assert.Equal(3, Esperar(db.GetEntradaDetallesAsync(nota.Id)).Single().Cantidad);
        // The dashboard grid now lists this one note, so row 0 below refers to it.
        Assert.Single(h.Find<CollectionView>("ListaEntradasGrid").ItemsSource.Cast<Entrada>());

        // Aprobar suma las cajas y las piezas; no declina, luego sí
        h.Answer(false);
        // The first confirmation is answered no, so approval is skipped and stock stays at the
        // seeded 2 boxes; the second click goes through without a new answer.
        h.RowClick("ListaEntradasGrid", 0, "Aprobar");
        Assert.Equal(2, Cajas(db, almacenId, aceiteId));
        h.RowClick("ListaEntradasGrid", 0, "Aprobar");
        Assert.Equal("[alert] Éxito: Mercancía sumada al inventario correctamente.", h.Log.Last());
        var item = Esperar(db.GetInventarioItemAsync(almacenId, aceiteId))!;
        // 2 seeded boxes + 3 bought = 5 boxes, and the 6 loose pieces go to the pieces count
        // rather than being folded into boxes.
        Assert.Equal((5.0, 6.0), (item.StockPaquetes, item.StockPiezas));
        Assert.Equal("Aprobada", Notas(db, almacenId)[0].Estado);

        // Segunda nota (1 caja + 6 piezas = 180), pendiente y cancelada: el stock no cambia
        Comprar(h, "1", "6");
        // The newer note is index 1 by Id order: 1 × 120 + 6 × 10 = 180.
        var segunda = Notas(db, almacenId)[1];
        Assert.Equal(($"ENT-{DateTime.Now:yyMMdd}-0002", 180m), (segunda.FolioInterno, segunda.Total));
        // Grid row 0 is now the newer, pending note, so the grid lists newest first; cancelling it
        // leaves stock at 5 boxes.
        h.RowClick("ListaEntradasGrid", 0, "Cancelar");
        Assert.Equal("[alert] Cancelada: La entrada fue cancelada correctamente.", h.Log.Last());
        segunda = Notas(db, almacenId)[1];
        Assert.Equal(("Cancelada", true), (segunda.Estado, segunda.IsCancelada));
        Assert.Equal(5, Cajas(db, almacenId, aceiteId));
    }

    [Fact]
    public void Nueva_nota_rechaza_sin_proveedor_y_sin_lineas()
    {
        var (h, db, almacenId, _) = Preparar();
        using var __ = h;
        // Sin compras no hay reportes
        h.Click("Exportar Excel");
        Assert.Equal("[alert] Aviso: No hay compras para exportar.", h.Log.Last());
        h.Click("Cuentas por Pagar");
        Assert.StartsWith("[alert] Aviso: No hay compras registradas", h.Log.Last());

        h.Click("+ Nueva Entrada");
        // With nothing filled in, the missing supplier is reported before the empty-lines check.
        h.Click("Guardar Entrada");
        Assert.StartsWith("[alert] Faltan datos", h.Log.Last());
        // El proveedor elegido de las sugerencias y luego reescrito: vale el nombre escrito
        h.Type("EntProveedorEntrada", "distri");
        h.RowTap("ListaSugerenciasProveedoresEntrada", 0);
        h.Type("EntProveedorEntrada", "Distribuidora Norte");
        h.Click("Guardar Entrada");
        // Once a supplier name is present, the check moves on to the lines, and nothing is stored
        // while either one is missing.
        Assert.StartsWith("[alert] Nota vacía", h.Log.Last());
        Assert.Empty(Notas(db, almacenId));

        // Una cantidad negativa queda en cero
        h.Drag("ListaCatalogo", 0, "ListaNota");
        // A negative box count is clamped to zero in the line itself, before any save.
        h.RowType("ListaNota", 0, "TxtCajas", "-2");
        Assert.Equal(0, Filas<ItemNotaUI>(h, "ListaNota").Single().Cantidad);
        // One box at 120 gives the expected total of 120.
        h.RowType("ListaNota", 0, "TxtCajas", "1");
        h.Click("Guardar Entrada");
        var nota = Notas(db, almacenId).Single();
        Assert.Equal(("Distribuidora Norte", 120m), (nota.Proveedor, nota.Total));
    }

    [Fact]
    public void Devolucion_detalle_pdf_y_reportes()
    {
        var (h, db, almacenId, aceiteId) = Preparar();
        using var _ = h;
        // 3 boxes and no loose pieces: a 360 note that is still pending.
        Comprar(h, "3", "0");

        // Sólo notas aprobadas admiten devolución
        h.RowClick("ListaEntradasGrid", 0, "Devolver");
        Assert.StartsWith("[alert] Aviso: Solo puedes realizar devoluciones", h.Log.Last());
        // Approval adds the 3 boxes to the 2 seeded ones, giving the 5 boxes that the limits below
        // are measured against.
        h.RowClick("ListaEntradasGrid", 0, "Aprobar");
        Assert.Equal(5, Cajas(db, almacenId, aceiteId));

        h.RowClick("ListaEntradasGrid", 0, "Devolver");
        Assert.IsType<NuevaDevolucionPage>(h.CurrentPage);
        Assert.Equal("Proveedor: Distribuidora Sur", h.Find<Label>("LblDatosProveedor").Text);
        // Más de lo comprado (3 cajas)
        h.RowType("ListaProductosDevolucion", 0, "TxtCajas", "4");
        // 4 boxes exceed the 3 on the note, so the purchase limit rejects them.
        h.Click("Guardar Devolución");
        Assert.StartsWith("[alert] Error: No puedes devolver más de lo que compraste", h.Log.Last());
        // Más de lo que queda en el almacén (vendido mientras tanto: queda 1 caja)
        var item = Esperar(db.GetInventarioItemAsync(almacenId, aceiteId))!;
        // Stock is lowered straight in the Database to 1 box, so a return of 2 boxes passes the
        // purchase limit but fails the warehouse limit. Nothing is stored, and stock goes back to
        // 5 boxes afterwards.
        item.StockPaquetes = 1;
        Esperar(db.SaveInventarioItemAsync(item));
        h.RowType("ListaProductosDevolucion", 0, "TxtCajas", "2");
        h.Click("Guardar Devolución");
        Assert.StartsWith("[alert] Stock Insuficiente", h.Log.Last());
        Assert.Empty(Esperar(db.GetDevolucionesEntradaAsync()));
        item.StockPaquetes = 5;
        Esperar(db.SaveInventarioItemAsync(item));

        // Dentro de límites: 1 caja + 6 piezas = 180
        h.RowType("ListaProductosDevolucion", 0, "TxtCajas", "1");
        h.RowType("ListaProductosDevolucion", 0, "TxtPiezas", "6");
        h.Type("TxtMotivo", "Dañado");
        h.Click("Guardar Devolución");
        Assert.Contains(h.Log, l => l.StartsWith("[alert] Éxito: Devolución registrada"));
        item = Esperar(db.GetInventarioItemAsync(almacenId, aceiteId))!;
        Assert.Equal((3.0, 6.0), (item.StockPaquetes, item.StockPiezas));   // 60 - 18 piezas
        // The returned 180 comes off the 360 owed, leaving 180.
        Assert.Equal(180m, Notas(db, almacenId).Single().SaldoPendiente);

        // Otra devolución de la misma nota sólo alcanza lo que queda (18 piezas); lo negativo queda en cero
        h.RowClick("ListaEntradasGrid", 0, "Devolver");
        h.RowType("ListaProductosDevolucion", 0, "TxtCajas", "-1");
        Assert.Equal(0, Filas<DevolucionItemUI>(h, "ListaProductosDevolucion").Single().CantidadDevolverCajas);
        h.RowType("ListaProductosDevolucion", 0, "TxtCajas", "1");
        // The limit now counts earlier returns: 36 pieces bought − 18 returned = 18, so 1 box + 7
        // pieces = 19 is refused.
        h.RowType("ListaProductosDevolucion", 0, "TxtPiezas", "7");
        h.Click("Guardar Devolución");
        Assert.StartsWith("[alert] Error: No puedes devolver más de lo que compraste", h.Log.Last());
        // Cancelar leaves the return page without saving, so only the first return exists.
        h.Click("Cancelar");

        // Vista de devoluciones y el detalle de la nota con su devolución
        h.Pick("PickerTipoMovimiento", "Devoluciones");
        // Switching the picker to Devoluciones fills this grid, which must hold exactly the one
        // saved return.
        var dev = h.Find<CollectionView>("ListaDevolucionesGrid").ItemsSource.Cast<DevolucionEntrada>().Single();
        Assert.Equal((180m, "Dañado"), (dev.TotalDevolucion, dev.Motivo));
        // The export follows the picker, so it writes a Devoluciones sheet; row 2 holds the
        // returned line with folio, code, name, 1 box, 6 pieces and 180.
        h.Click("Exportar Excel");
        using (var libro = new XLWorkbook(Guardado(h)))
        {
            var hoja = libro.Worksheet("Devoluciones");
            Assert.Equal((dev.FolioDevolucion, "A-01", "Aceite"), (hoja.Cell(2, 1).GetString(), hoja.Cell(2, 5).GetString(), hoja.Cell(2, 6).GetString()));
            Assert.Equal((1.0, 6.0, 180.0), (hoja.Cell(2, 7).GetDouble(), hoja.Cell(2, 8).GetDouble(), hoja.Cell(2, 9).GetDouble()));
        }
        // Ver Nota opens the purchase note behind the return, and its returns section shows
        // because one return exists.
        h.RowClick("ListaDevolucionesGrid", 0, "Ver Nota");
        Assert.IsType<DetalleEntradaPage>(h.CurrentPage);
        Assert.True(h.Find<VerticalStackLayout>("SeccionDevoluciones").IsVisible);
        Assert.Single(h.Find<CollectionView>("ListaDevolucionesDetalle").ItemsSource.Cast<object>());
        // The PDF must land under the host's documents folder. Reading its bytes as Latin-1 maps
        // each byte to one character, so plain-text runs such as the folio can be searched for.
        h.Click("Guardar PDF");
        var pdf = Guardado(h);
        Assert.StartsWith(h.DocumentsDir, pdf);
        var texto = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF", texto);
        Assert.Contains("#0001", texto);
        Assert.Contains("A-01", texto);
        Assert.Contains("Aceite", texto);
        Assert.Contains(dev.FolioDevolucion!, texto);
        h.Click("Volver");

        // Compras y cuentas por pagar
        h.Pick("PickerTipoMovimiento", "Compras");
        // With Compras picked, row 2 is the note's Aceite line: folio 0001, the supplier, 3 boxes
        // at 120 = 360, and state Aprobada.
        h.Click("Exportar Excel");
        using (var libro = new XLWorkbook(Guardado(h)))
        {
            var hoja = libro.Worksheet("Compras");
            Assert.Equal(("0001", "Distribuidora Sur", "Aceite", "Aprobada"), (hoja.Cell(2, 1).GetString(), hoja.Cell(2, 2).GetString(), hoja.Cell(2, 5).GetString(), hoja.Cell(2, 11).GetString()));
            Assert.Equal((3.0, 120.0, 360.0), (hoja.Cell(2, 6).GetDouble(), hoja.Cell(2, 7).GetDouble(), hoja.Cell(2, 10).GetDouble()));
        }
        // The payables row shows #0001 with 360, 180 and 180, which matches the 360 total and the
        // 180 still owed after the return.
        h.Click("Cuentas por Pagar");
        using (var libro = new XLWorkbook(Guardado(h)))
        {
            var hoja = libro.Worksheet("Cuentas por Pagar");
            Assert.Equal(("#0001", "Distribuidora Sur"), (hoja.Cell(2, 1).GetString(), hoja.Cell(2, 3).GetString()));
            Assert.Equal((360.0, 180.0, 180.0), (hoja.Cell(2, 4).GetDouble(), hoja.Cell(2, 5).GetDouble(), hoja.Cell(2, 6).GetDouble()));
        }
    }

    [Fact]
    public void Abonos_parcial_y_pagada_y_montos_invalidos()
    {
        var (h, db, almacenId, _) = Preparar();
        using var __ = h;
        Comprar(h, "3", "0");   // 360

        h.RowClick("ListaEntradasGrid", 0, "Abonar");
        Assert.IsType<AbonosEntradaPage>(h.CurrentPage);
        // "abc" is not a number, "0" is not positive and "361" is above the 360 owed; each one is
        // refused and no payment is stored.
        foreach (var malo in new[] { "abc", "0", "361" })
        {
            h.Type("TxtMonto", malo);
            h.Click("Registrar Abono");
            Assert.StartsWith("[alert] Monto inválido", h.Log.Last());
        }
        var nota = Notas(db, almacenId).Single();
        Assert.Empty(Esperar(db.GetAbonosEntradaAsync(nota.Id)));

        // Paying 100 of 360 leaves 260 with state Parcial, and the page returns to the dashboard.
        h.Type("TxtMonto", "100");
        h.Pick("PickerMetodoPago", "Transferencia");
        h.Click("Registrar Abono");
        nota = Notas(db, almacenId).Single();
        Assert.Equal(("Parcial", 100m, 260m), (nota.EstadoPago, nota.MontoPagado, nota.SaldoPendiente));
        Assert.IsType<MainDashboardPage>(h.CurrentPage);

        h.RowClick("ListaEntradasGrid", 0, "Abonar");
        // The earlier payment is listed with its Transferencia method. Paying exactly the 260 left
        // makes the note Pagada with 360 paid.
        Assert.Equal("Transferencia", h.Find<CollectionView>("ListaAbonos").ItemsSource.Cast<AbonoEntrada>().Single().MetodoPago);
        h.Type("TxtMonto", "260");
        h.Click("Registrar Abono");
        nota = Notas(db, almacenId).Single();
        Assert.Equal(("Pagada", 360m, 0m), (nota.EstadoPago, nota.MontoPagado, nota.SaldoPendiente));
        Assert.Equal(2, Esperar(db.GetAbonosEntradaAsync(nota.Id)).Count);

        // A fully paid note does not open the payments page again.
        h.RowClick("ListaEntradasGrid", 0, "Abonar");
        Assert.Equal("[alert] Aviso: Esta nota de compra ya está pagada en su totalidad.", h.Log.Last());
    }
}
