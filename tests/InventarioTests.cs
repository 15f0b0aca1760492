/*
 * Exercises warehouses, the product catalog and per-warehouse inventory through the test host,
 * starting from a logged-in app and checking the screens, the Database and the exported workbooks.
 * Preparar seeds one warehouse, two products and a supplier; AbrirInventario adds inventory
 * records and opens the Inventario section on that warehouse. Steps within a test run in order,
 * and rows are located by code or Id wherever the list order is not fixed. Answer(false) declines
 * only the next confirmation, and later prompts go through, as the delete steps show.
 */
using ClosedXML.Excel;
using MauiHost;
using Sistemainventario.Data;
using Sistemainventario.Models;
using Sistemainventario.Views;
using Xunit;
using static Tests.Start;

namespace Tests;

// Almacenes, productos e inventario, desde el arranque del programa.
public class InventarioTests
{
    // Un almacén y dos productos guardados por la Database del programa.
    static (Host h, Database db, Almacen almacen, Producto aceite, Producto bolsa) Preparar()
    {
        var h = Start.LoggedIn();
        var db = Db(h);
        var almacen = new Almacen { Nombre = "Central" };
        var aceite = new Producto { Codigo = "A-01", Nombre = "Aceite", Categoria = "Abarrotes", Contenido = 12, PrecioCompra = 120, Proveedor = "Distribuidora Sur" };
        var bolsa = new Producto { Codigo = "B-01", Nombre = "Bolsa", Categoria = "Plásticos", Contenido = 10, PrecioCompra = 50, Proveedor = "Otro" };
        // Products are saved before their Ids are used. No inventory records are created here, so
        // each test decides which products the warehouse holds.
        Guardar(async () =>
        {
            await db.SaveAlmacenAsync(almacen);
            await db.SaveProductoAsync(aceite);
            await db.SaveProductoAsync(bolsa);
            await db.SaveProveedorAsync(new Proveedor { Nombre = "Distribuidora Sur" });
        });
        return (h, db, almacen, aceite, bolsa);
    }

    // Inventario: registros del almacén con las cajas dadas, y la sección abierta en ese almacén.
    static void AbrirInventario(Host h, Database db, Almacen almacen, params (Producto p, double cajas)[] filas)
    {
        // Records are saved before the section opens and Central is picked, so the grid shows
        // them. Each row's cajas becomes StockPaquetes, and loose pieces stay at their default of
        // zero.
        Guardar(async () =>
        {
            foreach (var (p, cajas) in filas)
                await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = almacen.Id, ProductoId = p.Id, StockPaquetes = cajas });
        });
        h.Tap("MenuInventario");
        h.Pick("PickerAlmacenes", "Central");
    }

    [Fact]
    public void Almacenes_NuevoEditarYEliminar()
    {
        using var h = Start.LoggedIn();
        h.Tap("MenuAlmacenes");
        h.Click("+ Nuevo Almacén");
        // Saving with an empty name raises the alert and keeps the popup open.
        h.Click("Guardar");
        Assert.Contains("[alert] Atención: El nombre de la bodega es obligatorio.", h.Log);
        Assert.IsType<AlmacenPopupPage>(h.CurrentPage);

        h.Type("EntNombre", "Central");
        h.Type("EntDireccion", "Calle 1");
        h.Type("EntTelefono", "555");
        h.Click("Guardar");
        var a = Assert.Single(Filas<Almacen>(h, "ListaBodegasGrid"));
        Assert.Equal(("Central", "Calle 1", "555"), (a.Nombre, a.Direccion, a.Telefono));

        // Editar reopens the popup with the stored values, and saving changes that warehouse
        // instead of adding one, so the grid still has a single row.
        h.RowClick("ListaBodegasGrid", 0, "Editar");
        Assert.Equal("Central", h.Find<Entry>("EntNombre").Text);
        h.Type("EntNombre", "Norte");
        h.Click("Guardar");
        Assert.Equal("Norte", Assert.Single(Filas<Almacen>(h, "ListaBodegasGrid")).Nombre);

        // The first delete is declined and the row stays; the second goes through and removes the
        // warehouse from both the grid and the Database.
        h.Answer(false);
        h.RowClick("ListaBodegasGrid", 0, "Eliminar");
        Assert.Single(Filas<Almacen>(h, "ListaBodegasGrid"));
        h.RowClick("ListaBodegasGrid", 0, "Eliminar");
        Assert.Empty(Filas<Almacen>(h, "ListaBodegasGrid"));
        Assert.Empty(Esperar(Db(h).GetAlmacenesAsync()));
    }

    [Fact]
    public void Producto_SinCodigoONombre_NoSeGuarda()
    {
        using var h = Start.LoggedIn();
        h.Tap("MenuProductos");
        h.Click("+ Nuevo Producto");
        h.Type("EntNombre", "Aceite");
        // Only a name is typed, so the required-code rule blocks the save and the popup stays
        // open; Cancelar then closes it with no product stored.
        h.Click("Guardar");
        Assert.Contains("[alert] Atención: El código y el nombre son obligatorios.", h.Log);
        Assert.IsType<ProductoPopupPage>(h.CurrentPage);
        h.Click("Cancelar");
        Assert.Empty(Filas<Producto>(h, "ListaProductosGrid"));
    }

    [Fact]
    public void Productos_NuevoConSugerencia_Filtros_DetalleEditarYEliminar()
    {
        var (h, db, _, _, _) = Preparar();
        using var _h = h;
        h.Tap("MenuProductos");
        h.Click("+ Nuevo Producto");
        h.Type("EntCodigo", "C-01");
        h.Type("EntNombre", "Café");
        h.Type("EntCategoria", "Abarrotes");
        h.Type("EntContenido", "6");
        h.Type("EntPrecioCompra", "90");
        // Typing part of a supplier name shows the suggestions; tapping a row copies the full name
        // and hides the list again.
        h.Type("EntProveedor", "distri");
        Assert.True(h.Find<CollectionView>("ListaSugerenciasProveedores").IsVisible);
        h.RowTap("ListaSugerenciasProveedores", 0);
        Assert.Equal("Distribuidora Sur", h.Find<Entry>("EntProveedor").Text);
        Assert.False(h.Find<CollectionView>("ListaSugerenciasProveedores").IsVisible);
        h.Click("Guardar");
        // The two seeded products plus the new one make three.
        Assert.Equal(3, Filas<Producto>(h, "ListaProductosGrid").Count);

        // "abarr" matches Abarrotes regardless of case and keeps Aceite and Café; Order makes the
        // check independent of grid order.
        h.Type("TxtFiltroCategoria", "abarr");
        Assert.Equal(new[] { "A-01", "C-01" }, Filas<Producto>(h, "ListaProductosGrid").Select(p => p.Codigo).Order());
        // The filters combine: supplier "sur" and text "caf" together leave only Café, and Limpiar
        // brings all three back.
        h.Type("TxtFiltroProveedor", "sur");
        h.Type("TxtFiltroTexto", "caf");
        Assert.Equal("C-01", Assert.Single(Filas<Producto>(h, "ListaProductosGrid")).Codigo);
        h.Click("Limpiar");
        Assert.Equal(3, Filas<Producto>(h, "ListaProductosGrid").Count);

        // C-01 is found by code because the grid order is not relied on.
        var fila = Filas<Producto>(h, "ListaProductosGrid").FindIndex(p => p.Codigo == "C-01");
        h.RowClick("ListaProductosGrid", fila, "Ver");
        Assert.IsType<ProductoDetallePage>(h.CurrentPage);
        Assert.Equal("Café", h.Find<Label>("LblNombre").Text);
        Assert.Equal("Proveedor: Distribuidora Sur", h.Find<Label>("LblProveedor").Text);
        // Contenido 6 is shown with the Pzas/Kg suffix.
        Assert.Equal("Contenido: 6 Pzas/Kg", h.Find<Label>("LblContenido").Text);

        // Editar opens the form filled from the product, and after saving, the detail page shows
        // the new name.
        h.Click("Editar");
        Assert.Equal("C-01", h.Find<Entry>("EntCodigo").Text);
        h.Type("EntNombre", "Café Molido");
        h.Click("Guardar");
        Assert.Equal("Café Molido", h.Find<Label>("LblNombre").Text);

        // The declined delete stays on the detail page. The accepted one returns to the dashboard
        // and removes the product, leaving the two seeded ones.
        h.Answer(false);
        h.Click("Eliminar");
        Assert.IsType<ProductoDetallePage>(h.CurrentPage);
        h.Click("Eliminar");
        Assert.IsType<MainDashboardPage>(h.CurrentPage);
        Assert.DoesNotContain(Filas<Producto>(h, "ListaProductosGrid"), p => p.Codigo == "C-01");
        Assert.Equal(2, Esperar(db.GetProductosAsync()).Count);
    }

    [Fact]
    public void Productos_ImportarYExportarExcel()
    {
        var (h, db, _, aceite, _) = Preparar();
        using var _h = h;
        // The workbook is written into the host's data folder, and only A1 of the header row is
        // filled.
        var archivo = Path.Combine(h.DataDir, "catalogo.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("Hoja1");
            ws.Cell(1, 1).Value = "Código";
            // Each row has ten columns. The assertions tie the first to the code, the third to the
            // name, the fifth to the content, the sixth to the supplier, the seventh to the
            // purchase price and the tenth to the minimum stock.
            object[][] filas =
            {
                new object[] { "a-01", "Abarrotes", "Aceite 1L", "Caja", 24, "Distribuidora Sur", 130, 200, 10, 5 },
                new object[] { "D-01", "Dulces", "Chicle", "Bolsa", 100, "Dulcera Norte", 80, 150, 2, 3 },
            };
            for (int r = 0; r < filas.Length; r++)
                for (int c = 0; c < filas[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(filas[r][c]);
            wb.SaveAs(archivo);
        }

        h.Tap("MenuProductos");
        // The host is given the file that the picker returns before Importar Excel is clicked.
        h.File(archivo);
        h.Click("Importar Excel");
        // Lower-case a-01 is reported as a conflict with the stored A-01, so codes match
        // regardless of case; the whole log is the failure message.
        Assert.True(h.Log.Any(l => l.StartsWith("[alert] Conflictos Encontrados:") && l.Contains("• Código: a-01 (Aceite 1L)")), string.Join("\n", h.Log));
        Assert.Contains(h.Log, l => l.Contains("Nuevos agregados: 1") && l.Contains("Ya existentes (respetando sus datos): 1"));
        Assert.Contains("[alert] Éxito: Se importaron 2 productos correctamente.", h.Log);

        // Three products remain. The conflicting row updates the stored Aceite under the same Id
        // with the imported name, content 24, price 130 and minimum stock 5, and D-01 is added.
        // Its supplier, Dulcera Norte, is stored too, and Distribuidora Sur is not duplicated.
        var productos = Esperar(db.GetProductosAsync());
        Assert.Equal(3, productos.Count);
        var reemplazado = productos.Single(p => p.Id == aceite.Id);
        Assert.Equal(("Aceite 1L", 24.0, 130m, 5.0), (reemplazado.Nombre, reemplazado.Contenido, reemplazado.PrecioCompra, reemplazado.StockMinimo));
        Assert.Equal(new[] { "Distribuidora Sur", "Dulcera Norte" }, Esperar(db.GetProveedoresAsync()).Select(p => p.Nombre).Order());
        Assert.Equal(3, Filas<Producto>(h, "ListaProductosGrid").Count);

        // Exporta lo que muestra la lista filtrada.
        h.Type("TxtFiltroCategoria", "dulces");
        // The export takes the filtered grid, so only D-01 is written. The header starts in column
        // B, code, name and supplier sit in columns B, D and G, and row 3 is empty.
        h.Click("Exportar Excel");
        Assert.Contains("[alert] Éxito: El archivo se guardó correctamente.", h.Log);
        // Guardado gives the saved file's path, which must be under the documents folder.
        var ruta = Guardado(h);
        Assert.StartsWith(h.DocumentsDir, ruta);
        using var leido = new XLWorkbook(ruta);
        var hoja = leido.Worksheet("Productos");
        Assert.Equal("Código", hoja.Cell(1, 2).GetString());
        Assert.Equal(("D-01", "Chicle", "Dulcera Norte"), (hoja.Cell(2, 2).GetString(), hoja.Cell(2, 4).GetString(), hoja.Cell(2, 7).GetString()));
        Assert.True(hoja.Cell(3, 2).IsEmpty());
    }

    [Fact]
    public void Inventario_AgregarPorArrastre_Ajustar_Eliminar()
    {
        var (h, db, almacen, aceite, bolsa) = Preparar();
        using var _h = h;
        // No records are seeded, so the warehouse starts empty.
        AbrirInventario(h, db, almacen);
        Assert.Empty(Filas<InventarioItem>(h, "ListaInventarioGrid"));

        h.Click("+ Agregar Productos");
        Assert.IsType<AgregarInventarioPage>(h.CurrentPage);
        Assert.Equal("Destino: Central", h.Find<Label>("LblNombreAlmacen").Text);
        // Confirming with an empty destination list is refused.
        h.Click("Confirmar Ingreso");
        Assert.Contains("[alert] Aviso: No hay productos en la lista para ingresar.", h.Log);

        // The supplier search narrows the catalog to Bolsa, and clearing it brings back both rows.
        h.Type("TxtBuscarProveedor", "otro");
        Assert.Equal("Bolsa", Assert.Single(Filas<ProductoSeleccionable>(h, "ListaCatalogo")).ProductoBase.Nombre);
        h.Type("TxtBuscarProveedor", "");
        // Row 0 is checked and row 1 is dragged; both land in the destination, and every check is
        // cleared afterwards.
        h.RowCheck("ListaCatalogo", 0);
        h.Drag("ListaCatalogo", 1, "ListaDestino");
        Assert.Equal(new[] { "Aceite", "Bolsa" }, Filas<Producto>(h, "ListaDestino").Select(p => p.Nombre));
        Assert.All(Filas<ProductoSeleccionable>(h, "ListaCatalogo"), p => Assert.False(p.IsSelected));
        // Quitar removes Bolsa from the destination only, and dragging row 1 again puts it back.
        h.RowClick("ListaDestino", 1, "Quitar");
        Assert.Equal("Aceite", Assert.Single(Filas<Producto>(h, "ListaDestino")).Nombre);
        h.Drag("ListaCatalogo", 1, "ListaDestino");
        // Confirming creates one record per product with zero boxes and pieces, then returns to
        // the dashboard.
        h.Click("Confirmar Ingreso");
        Assert.Contains("[alert] Éxito: Se ingresaron 2 productos nuevos al almacén 'Central'.", h.Log);
        Assert.IsType<MainDashboardPage>(h.CurrentPage);
        var filas = Filas<InventarioItem>(h, "ListaInventarioGrid");
        Assert.Equal(new[] { "A-01", "B-01" }, filas.Select(i => i.Codigo).Order());
        Assert.All(filas, i => Assert.Equal((0.0, 0.0), (i.StockPaquetes, i.StockPiezas)));

        // Filtros de la lista del almacén.
        h.Type("TxtFiltroProveedor", "sur");
        Assert.Equal("Aceite", Assert.Single(Filas<InventarioItem>(h, "ListaInventarioGrid")).Nombre);
        h.Click("Limpiar");
        Assert.Equal(2, Filas<InventarioItem>(h, "ListaInventarioGrid").Count);

        // Ajuste: un valor no numérico se rechaza; luego 3 cajas y 4 piezas.
        int iAceite = Filas<InventarioItem>(h, "ListaInventarioGrid").FindIndex(i => i.ProductoId == aceite.Id);
        // A non-numeric box count is refused and the stored stock stays at 0. Numeric values save
        // 3 boxes and 4 pieces and close the popup.
        h.RowClick("ListaInventarioGrid", iAceite, "Ajustar");
        Assert.True(h.Find<Grid>("PopupAjustarStock").IsVisible);
        h.Type("TxtPopupCajas", "tres");
        h.Click("Guardar");
        Assert.Contains("[alert] Error: Por favor ingresa cantidades numéricas.", h.Log);
        Assert.Equal(0, Esperar(db.GetInventarioItemAsync(almacen.Id, aceite.Id))!.StockPaquetes);
        h.Type("TxtPopupCajas", "3");
        h.Type("TxtPopupUnidades", "4");
        h.Click("Guardar");
        Assert.False(h.Find<Grid>("PopupAjustarStock").IsVisible);
        var item = Esperar(db.GetInventarioItemAsync(almacen.Id, aceite.Id))!;
        Assert.Equal((3.0, 4.0), (item.StockPaquetes, item.StockPiezas));

        // Eliminar: rechazado con existencias; sin existencias, tras confirmar.
        iAceite = Filas<InventarioItem>(h, "ListaInventarioGrid").FindIndex(i => i.ProductoId == aceite.Id);
        // Aceite now holds stock, so deleting its record is denied and both rows stay. Bolsa has
        // none, so its record leaves the grid and the Database.
        h.RowClick("ListaInventarioGrid", iAceite, "Eliminar");
        Assert.Contains(h.Log, l => l.StartsWith("[alert] Operación denegada:"));
        Assert.Equal(2, Filas<InventarioItem>(h, "ListaInventarioGrid").Count);
        int iBolsa = Filas<InventarioItem>(h, "ListaInventarioGrid").FindIndex(i => i.ProductoId == bolsa.Id);
        h.RowClick("ListaInventarioGrid", iBolsa, "Eliminar");
        Assert.Equal("A-01", Assert.Single(Filas<InventarioItem>(h, "ListaInventarioGrid")).Codigo);
        Assert.Null(Esperar(db.GetInventarioItemAsync(almacen.Id, bolsa.Id)));
    }

    [Fact]
    public void Kardex_SaldoTrasMovimientos_YExportar()
    {
        var (h, db, almacen, aceite, _) = Preparar();
        using var _h = h;
        // All movements fall on today from 9:00, a minute or an hour apart, which fixes their
        // order.
        var hoy = DateTime.Today.AddHours(9);
        Guardar(async () =>
        {
            // Compra aprobada de 5 cajas y 3 piezas, una pendiente (no cuenta) y una venta de 1 caja y 20 piezas.
            foreach (var (estado, cajas, fecha) in new[] { ("Aprobada", 5.0, hoy), ("Pendiente", 9.0, hoy.AddMinutes(1)) })
            {
                // A purchase line carries boxes in Cantidad and loose pieces in UnidadesSueltas.
                var e = new Entrada { AlmacenId = almacen.Id, Fecha = fecha, Estado = estado };
                await db.SaveEntradaAsync(e);
                await db.SaveEntradaDetalleAsync(new EntradaDetalle { EntradaId = e.Id, ProductoId = aceite.Id, Cantidad = cajas, UnidadesSueltas = 3 });
            }
            // The sale of 1 box and 20 pieces is stored with folio VTA-0001 and state Activa.
            var s = new Salida { AlmacenId = almacen.Id, Fecha = hoy.AddHours(1), FolioNota = "VTA-0001", Estado = "Activa" };
            await db.SaveSalidaAsync(s);
            await db.SaveSalidaDetalleAsync(new SalidaDetalle { SalidaId = s.Id, ProductoId = aceite.Id, CantidadCajas = 1, CantidadPiezas = 20 });
        });
        // The record holds 2 boxes and 0 pieces, yet the balance below is 2 and 7, so the balance
        // comes from the movements and not from the record.
        AbrirInventario(h, db, almacen, (aceite, 2));

        h.RowClick("ListaInventarioGrid", 0, "Kardex");
        Assert.IsType<KardexPage>(h.CurrentPage);
        Assert.Equal("Aceite (SKU: A-01)", h.Find<Label>("LblProductoInfo").Text);
        Assert.Equal("Almacén: Central", h.Find<Label>("LblAlmacenInfo").Text);
        // Rows come newest first, each with the running balance after that movement.
        var movs = Filas<MovimientoKardex>(h, "ListaMovimientos");
        // 5*12+3 = 63 piezas; menos 12+20 = 31 piezas = 2 cajas y 7 piezas.
        Assert.Equal(new[] { ("Venta / Salida", 2.0, 7.0), ("Compra / Entrada", 5.0, 3.0) },
            movs.Select(m => (m.Tipo!, m.SaldoCajas, m.SaldoPiezas)));

        // The sheet keeps that order. Row 2 is the sale with 1 box and 20 pieces out and a balance
        // of 2 and 7, row 3 is the purchase with 5 boxes in, and row 4 is empty because the
        // pending purchase is left out.
        h.Click("Exportar Excel");
        Assert.Contains("[alert] Éxito: El Kardex se exportó correctamente.", h.Log);
        using var wb = new XLWorkbook(Guardado(h));
        var ws = wb.Worksheet("Movimientos");
        Assert.Equal(("VTA-0001", "Venta / Salida", 1.0, 20.0, 2.0, 7.0),
            (ws.Cell(2, 2).GetString(), ws.Cell(2, 3).GetString(), ws.Cell(2, 6).GetDouble(), ws.Cell(2, 7).GetDouble(), ws.Cell(2, 8).GetDouble(), ws.Cell(2, 9).GetDouble()));
        Assert.Equal(5.0, ws.Cell(3, 4).GetDouble());
        Assert.True(ws.Cell(4, 1).IsEmpty());

        // Cerrar returns to the dashboard.
        h.Click("Cerrar");
        Assert.IsType<MainDashboardPage>(h.CurrentPage);
    }

    [Fact]
    public void Inventario_ExportarConFormulas()
    {
        var (h, db, almacen, aceite, bolsa) = Preparar();
        using var _h = h;
        // Aceite gets 3 boxes and Bolsa gets 2.
        AbrirInventario(h, db, almacen, (aceite, 3), (bolsa, 2));
        h.Click("Exportar Excel");
        Assert.Contains(h.Log, l => l.StartsWith("[alert] Exportación Exitosa:"));
        // After saving, the file is also opened, which the host logs as an [open] line.
        Assert.Contains(h.Log, l => l.StartsWith("[open] "));

        using var wb = new XLWorkbook(Guardado(h));
        var ws = wb.Worksheet("Inventario");
        Assert.Equal("Inventario de Bodega: Central", ws.Cell(1, 1).GetString());
        // Data starts at row 5 and the two rows may come in either order, so Aceite's row is
        // located from column A.
        int fAceite = ws.Cell(5, 1).GetString() == "A-01" ? 5 : 6;
        Assert.Equal($"G{fAceite}/12", ws.Cell(fAceite, 8).FormulaA1);
        Assert.Equal($"(E{fAceite}*G{fAceite})+(F{fAceite}*H{fAceite})", ws.Cell(fAceite, 9).FormulaA1);
        Assert.Equal(360.0, ws.Cell(fAceite, 9).GetDouble());
        // Total row 7 sums I5:I6: 360 + 2 × 50 for Bolsa = 460.
        Assert.Equal("SUM(I5:I6)", ws.Cell(7, 9).FormulaA1);
        Assert.Equal(460.0, ws.Cell(7, 9).GetDouble());
    }
}
