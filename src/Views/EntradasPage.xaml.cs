/*
 * Lists a warehouse's purchase receipts or returns of purchases for a chosen date range, and runs
 * the actions on them: approve, cancel, return, pay, view details, and export to Excel.
 * `FiltrarMovimientos` is the hub. It reads the warehouse picker, the two date pickers and the
 * movement-type picker, loads the matching rows from `Database`, and caches them in
 * `_entradasActuales` or `_devolucionesActuales`. The export handlers read those cached lists
 * rather than querying again, so they export what the last filter produced. Each action that
 * changes data or opens a modal page ends by calling `FiltrarMovimientos` again, so the grid
 * reflects the new state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using ClosedXML.Excel;
using Windows.Storage.Pickers;
using Windows.Storage;
using WinRT.Interop;
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

public partial class EntradasPage : ContentView
{
    /// <summary>
    /// Data access shared by every handler and passed on to each modal page this view opens. When
    /// null, loading and filtering return without doing anything.
    /// </summary>
    private readonly Database _database;
    /// <summary>
    /// Backing list for `PickerAlmacenes`. It is replaced, never left null, even when the database
    /// returns no warehouses.
    /// </summary>
    private List<Almacen> _almacenes = new();
    /// <summary>
    /// Purchases from the last filter run in purchase mode, newest first. Both Excel exports read
    /// this list, so it keeps its contents when the view switches to returns.
    /// </summary>
    private List<Entrada> _entradasActuales = new();
    /// <summary>
    /// Filled only when the movement-type picker is not on index 0. The returns export reads it.
    /// </summary>
    private List<DevolucionEntrada> _devolucionesActuales = new(); // ✅ Lista de devoluciones

    public EntradasPage(Database database)
    {
        InitializeComponent();
        _database = database;

        // The range starts on the first day of the current month.
        DpFechaInicio.Date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        DpFechaFin.Date = DateTime.Now;
        PickerTipoMovimiento.SelectedIndex = 0; // Por defecto: Compras
        // Runs without being awaited, so the constructor finishes before the warehouses arrive.
        // Errors are reported inside the method rather than thrown here.
        CargarAlmacenes();
    }

    /// <summary>
    /// Loads the warehouses into the picker and preselects the first one, so filtering and new
    /// receipts have a warehouse to work with.
    /// </summary>
    private async void CargarAlmacenes()
    {
        try
        {
            if (_database != null)
            {
                var lista = await _database.GetAlmacenesAsync();
                // A null result becomes an empty list. The picker then shows nothing and
                // `SelectedIndex` stays unset.
                _almacenes = lista ?? new List<Almacen>();
                PickerAlmacenes.ItemsSource = _almacenes;

                if (_almacenes.Count > 0)
                {
                    PickerAlmacenes.SelectedIndex = 0;
                }
            }
        }
        catch (Exception ex)
        {
            if (Application.Current?.MainPage != null)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "No se pudieron cargar los almacenes: " + ex.Message, "OK");
            }
        }
    }

    /// <summary>
    /// Shared handler for the filter controls. Each change reruns the whole query.
    /// </summary>
    private async void OnFiltrosChanged(object sender, EventArgs e)
    {
        await FiltrarMovimientos();
    }

    /// <summary>
    /// Shows either purchases or returns for the selected warehouse and date range, and toggles
    /// which grid is visible. Index 0 of the type picker means purchases; any other index means
    /// returns.
    /// </summary>
    private async Task FiltrarMovimientos()
    {
        if (_database == null) return;
        // Without a selected warehouse nothing is queried and both grids keep their previous
        // contents.
        if (PickerAlmacenes.SelectedItem is not Almacen almacenSeleccionado) return;

        try
        {
            // Time of day is dropped, so the range starts at midnight of the start date.
            DateTime fechaInicio = Convert.ToDateTime(DpFechaInicio.Date).Date;
            // Extends the end to the last tick of the end date, so records from any hour of that
            // day pass the `<=` test. For example, an end date of day D becomes D 23:59:59.9999999
            // instead of D 00:00.
            DateTime fechaFin = Convert.ToDateTime(DpFechaFin.Date).Date.AddDays(1).AddTicks(-1);

            // ✅ LÓGICA: Si es "Compras" (índice 0) mostramos la tabla de Compras, si no, mostramos Devoluciones
            bool esCompras = PickerTipoMovimiento.SelectedIndex == 0;

            if (esCompras)
            {
                ListaEntradasGrid.IsVisible = true;
                ListaDevolucionesGrid.IsVisible = false;

                // Purchases are fetched per warehouse, and the date range is then applied in
                // memory.
                var todasEntradas = await _database.GetEntradasPorAlmacenAsync(almacenSeleccionado.Id) ?? new();
                _entradasActuales = todasEntradas
                    .Where(e => e.Fecha >= fechaInicio && e.Fecha <= fechaFin)
                    .OrderByDescending(e => e.Fecha)
                    .ToList();

                ListaEntradasGrid.ItemsSource = _entradasActuales;
            }
            else // Devoluciones
            {
                ListaEntradasGrid.IsVisible = false;
                ListaDevolucionesGrid.IsVisible = true;

                // Returns are fetched for all warehouses, so the warehouse filter is applied in
                // memory alongside the dates.
                var todasDevoluciones = await _database.GetDevolucionesEntradaAsync() ?? new();
                _devolucionesActuales = todasDevoluciones
                    .Where(d => d.AlmacenId == almacenSeleccionado.Id && d.Fecha >= fechaInicio && d.Fecha <= fechaFin)
                    .OrderByDescending(d => d.Fecha)
                    .ToList();

                ListaDevolucionesGrid.ItemsSource = _devolucionesActuales;
            }
        }
        catch (Exception exception)
        {
            if (Application.Current?.MainPage != null)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Error al filtrar: " + exception.Message, "OK");
            }
        }
    }

    /// <summary>
    /// Opens the new-receipt page for the selected warehouse. It stops with a notice when no
    /// warehouse is chosen.
    /// </summary>
    private async void OnNuevaEntradaClicked(object sender, EventArgs e)
    {
        var almacen = PickerAlmacenes.SelectedItem as Almacen;
        if (almacen == null)
        {
            if (Application.Current?.MainPage != null)
            {
                await Application.Current.MainPage.DisplayAlert("Aviso", "Primero selecciona un almacén donde se registrará la entrada.", "OK");
            }
            return;
        }

        if (Application.Current?.MainPage != null)
        {
            var nuevaEntradaPage = new NuevaEntradaPage(_database, almacen);
            // The handler runs when the modal closes. It switches the view back to purchases and
            // reloads, so the new receipt appears in the list.
            nuevaEntradaPage.Disappearing += async (s, args) =>
            {
                // Setting the index here puts `FiltrarMovimientos` on the purchases branch.
                PickerTipoMovimiento.SelectedIndex = 0; // Mostrar entradas por defecto
                await FiltrarMovimientos();
            };

            await Application.Current.MainPage.Navigation.PushModalAsync(nuevaEntradaPage);
        }
    }

    private async void OnVerDetallesClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.CommandParameter is Entrada entrada)
        {
            if (Application.Current?.MainPage != null)
            {
                var detallePage = new DetalleEntradaPage(_database, entrada);
                await Application.Current.MainPage.Navigation.PushModalAsync(detallePage);
            }
        }
    }

    /// <summary>
    /// Approves a pending receipt and adds its quantities to the warehouse stock. Stock changes
    /// only here, which is why cancelling a pending receipt needs no stock adjustment.
    /// </summary>
    private async void OnAprobarEntradaClicked(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.CommandParameter is not Entrada entradaSeleccionada) return;

        // This guard prevents a second approval from adding the same quantities again. Cancelled
        // receipts are never counted into stock.
        if (entradaSeleccionada.Estado == "Aprobada" || entradaSeleccionada.Estado == "Cancelada") return;

        bool confirmar = await Application.Current.MainPage.DisplayAlert("Confirmar",
            $"¿Aprobar el Folio #{entradaSeleccionada.Id}?\nEsto sumará los productos físicamente al almacén.", "Sí, Aprobar", "No");

        if (confirmar)
        {
            // Each detail line updates its product's inventory row in this warehouse. A null
            // result is treated as no lines, and the receipt is still marked approved.
            var detallesEntrada = await _database.GetEntradaDetallesAsync(entradaSeleccionada.Id) ?? new();
            foreach (var det in detallesEntrada)
            {
                var itemBodega = await _database.GetInventarioItemAsync(entradaSeleccionada.AlmacenId, det.ProductoId);
                // With an existing row both counters grow. For example, 5 packages and 3 pieces,
                // plus a line with `Cantidad` 2 and `UnidadesSueltas` 4, becomes 7 packages and 7
                // pieces.
                if (itemBodega != null)
                {
                    // The receipt's boxes (Cantidad) and loose pieces are both added.
                    itemBodega.StockPaquetes += det.Cantidad;
                    itemBodega.StockPiezas += det.UnidadesSueltas;
                    await _database.SaveInventarioItemAsync(itemBodega);
                }
                else
                {
                    // The product has no stock row in this warehouse yet, so the line's quantities
                    // become its starting stock.
                    var nuevoItem = new InventarioItem
                    {
                        AlmacenId = entradaSeleccionada.AlmacenId,
                        ProductoId = det.ProductoId,
                        StockPaquetes = det.Cantidad,
                        StockPiezas = det.UnidadesSueltas
                    };
                    await _database.SaveInventarioItemAsync(nuevoItem);
                }
            }

            // The state is saved only after every line has been added to stock.
            entradaSeleccionada.Estado = "Aprobada";
            await _database.SaveEntradaAsync(entradaSeleccionada);

            await FiltrarMovimientos();
            await Application.Current.MainPage.DisplayAlert("Éxito", "Mercancía sumada al inventario correctamente.", "OK");
        }
    }

    /// <summary>
    /// Cancels a receipt that is still pending. Only the receipt's state changes, because its goods
    /// were never added to stock.
    /// </summary>
    private async void OnCancelarEntradaClicked(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.CommandParameter is not Entrada entradaSeleccionada) return;

        // Approved and already cancelled receipts return silently with no message.
        if (entradaSeleccionada.Estado != "Pendiente") return;

        bool confirmar = await Application.Current.MainPage.DisplayAlert("Confirmar Cancelación",
            $"¿Cancelar el Folio #{entradaSeleccionada.Id}?\nAl estar pendiente, esto no afectará tu inventario.", "Sí, Cancelar", "Volver");

        if (confirmar)
        {
            // Both the text state and the boolean flag are set, and both are persisted by the same
            // save.
            entradaSeleccionada.Estado = "Cancelada";
            entradaSeleccionada.IsCancelada = true;
            await _database.SaveEntradaAsync(entradaSeleccionada);

            await FiltrarMovimientos();
            await Application.Current.MainPage.DisplayAlert("Cancelada", "La entrada fue cancelada correctamente.", "OK");
        }
    }

    // ✅ Lanzar ventana de devolución
    private async void OnDevolverEntradaClicked(object sender, EventArgs e)
    {
        // Opens the return page for an approved receipt, passing the receipt's internal folio so
        // the return can refer to it.
        if (sender is not Button btn) return;
        if (btn.CommandParameter is not Entrada entradaSeleccionada) return;

        // Returns are limited to approved receipts, because only those have had their goods added
        // to stock.
        if (entradaSeleccionada.Estado != "Aprobada")
        {
            await Application.Current.MainPage.DisplayAlert("Aviso", "Solo puedes realizar devoluciones de entradas que ya han sido 'Aprobadas' y sumadas al inventario.", "OK");
            return;
        }

        var almacen = PickerAlmacenes.SelectedItem as Almacen;
        if (almacen == null)
        {
            await Application.Current.MainPage.DisplayAlert("Aviso", "Selecciona un almacén primero.", "OK");
            return;
        }

        // The warehouse passed on is the one currently selected in the picker.
        var nuevaDevolucionPage = new NuevaDevolucionPage(_database, almacen, entradaSeleccionada.FolioInterno);
        // Reloads on close so a new return shows up. The movement type is not changed here, so it
        // appears only when the view is in returns mode.
        nuevaDevolucionPage.Disappearing += async (s, args) => await FiltrarMovimientos();

        await Application.Current.MainPage.Navigation.PushModalAsync(nuevaDevolucionPage);
    }

    /// <summary>
    /// Shows the detail page of the purchase a return was made against. Nothing opens when that
    /// purchase cannot be found.
    /// </summary>
    private async void OnVerDetallesDevolucionClicked(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.CommandParameter is not DevolucionEntrada devolucionSeleccionada) return;

        if (Application.Current?.MainPage != null)
        {
            // Buscamos la compra original para poder mostrar su panel de detalles
            var todasEntradas = await _database.GetEntradasAsync();
            // Every purchase is loaded and matched by `EntradaOriginalId` in memory.
            var compraOriginal = todasEntradas.FirstOrDefault(ent => ent.Id == devolucionSeleccionada.EntradaOriginalId);

            if (compraOriginal != null)
            {
                var detallePage = new DetalleEntradaPage(_database, compraOriginal);
                await Application.Current.MainPage.Navigation.PushModalAsync(detallePage);
            }
        }
    }

    /// <summary>
    /// Exports the currently displayed list to an .xlsx file. The workbook is built in the app's
    /// cache directory and then copied to a location the user picks in a Windows save dialog.
    /// </summary>
    private async void OnExportarExcelClicked(object sender, EventArgs e)
    {
        bool esCompras = PickerTipoMovimiento.SelectedIndex == 0;
        // An empty list for the active mode ends the export with a notice before any file is
        // created.
        if (esCompras && (_entradasActuales == null || !_entradasActuales.Any()))
        {
            await Application.Current?.MainPage.DisplayAlert("Aviso", "No hay compras para exportar.", "OK");
            return;
        }
        if (!esCompras && (_devolucionesActuales == null || !_devolucionesActuales.Any()))
        {
            await Application.Current?.MainPage.DisplayAlert("Aviso", "No hay devoluciones para exportar.", "OK");
            return;
        }

        try
        {
            string tipoReporte = esCompras ? "Entradas" : "Devoluciones";
            // The name carries the report type and the current day as ddMMyyyy. Exports of the
            // same type on the same day therefore share a name and overwrite the cached file.
            string nombreArchivo = $"Reporte_{tipoReporte}_{DateTime.Now:ddMMyyyy}.xlsx";
            string rutaTemp = Path.Combine(FileSystem.CacheDirectory, nombreArchivo);

            using (var workbook = new XLWorkbook())
            {
                IXLWorksheet hoja;

                // ✅ DISEÑO DE TABLA DINÁMICO SEGÚN EL TIPO DE REPORTE EXCEL
                if (esCompras)
                {
                    hoja = workbook.Worksheets.Add("Compras");
                    hoja.Cell(1, 1).Value = "Folio Nota";
                    hoja.Cell(1, 2).Value = "Proveedor";
                    hoja.Cell(1, 3).Value = "id producto";
                    hoja.Cell(1, 4).Value = "Sku producto";
                    hoja.Cell(1, 5).Value = "producto";
                    hoja.Cell(1, 6).Value = "Cajas/Bulto";
                    hoja.Cell(1, 7).Value = "Costo Cj/bl";
                    hoja.Cell(1, 8).Value = "Piezas/Kg";
                    hoja.Cell(1, 9).Value = "Costo Pz";
                    hoja.Cell(1, 10).Value = "Subtotal";
                    hoja.Cell(1, 11).Value = "Estado";


                    var rangoEntradas = hoja.Range("A1:K1");
                    rangoEntradas.Style.Font.Bold = true;
                    rangoEntradas.Style.Fill.BackgroundColor = XLColor.FromHtml("#107C41"); // Verde éxito
                    rangoEntradas.Style.Font.FontColor = XLColor.White;

                    // Row 1 holds the headers, so data starts at row 2.
                    int fila = 2;
                    foreach (var ent in _entradasActuales)
                    {
                        // Details are queried per receipt, giving one row per product line with
                        // the receipt's fields repeated. A receipt with no lines adds no rows.
                        var detalles = await _database.GetEntradaDetallesAsync(ent.Id) ?? new();

                        foreach (var det in detalles)
                        {
                            // `D4` pads the id to four digits; for example, id 7 becomes "0007".
                            hoja.Cell(fila, 1).Value = ent.Id.ToString("D4");
                            hoja.Cell(fila, 2).Value = ent.Proveedor;
                            hoja.Cell(fila, 3).Value = det.ProductoId;
                            hoja.Cell(fila, 4).Value = det.CodigoProducto ?? "N/A";
                            hoja.Cell(fila, 5).Value = det.NombreProducto;
                            hoja.Cell(fila, 6).Value = det.Cantidad;
                            hoja.Cell(fila, 7).Value = det.CostoCaja;
                            hoja.Cell(fila, 8).Value = 0;
                            hoja.Cell(fila, 9).Value = 0;
                            hoja.Cell(fila, 10).Value = det.Subtotal;
                            hoja.Cell(fila, 11).Value = ent.Estado;

                            // Excel currency format with thousands separators and two decimals;
                            // for example, 1234.5 displays as "$ 1,234.50".
                            hoja.Cell(fila, 7).Style.NumberFormat.Format = "$ #,##0.00";
                            hoja.Cell(fila, 9).Style.NumberFormat.Format = "$ #,##0.00";
                            hoja.Cell(fila, 10).Style.NumberFormat.Format = "$ #,##0.00";

                            fila++;
                        }
                    }
                    hoja.Columns().AdjustToContents();
                }
                else // Estructura para Devoluciones
                {
                    hoja = workbook.Worksheets.Add("Devoluciones");
                    hoja.Cell(1, 1).Value = "Folio Devolución";
                    hoja.Cell(1, 2).Value = "Fecha";
                    hoja.Cell(1, 3).Value = "Nota Original";
                    hoja.Cell(1, 4).Value = "Proveedor";
                    hoja.Cell(1, 5).Value = "SKU";
                    hoja.Cell(1, 6).Value = "Producto";
                    hoja.Cell(1, 7).Value = "Cajas Devueltas";
                    hoja.Cell(1, 8).Value = "Piezas Devueltas";
                    hoja.Cell(1, 9).Value = "Abono";
                    hoja.Cell(1, 10).Value = "Motivo";

                    var rangoDevoluciones = hoja.Range("A1:J1");
                    rangoDevoluciones.Style.Font.Bold = true;
                    rangoDevoluciones.Style.Fill.BackgroundColor = XLColor.FromHtml("#D13438"); // Rojo de alerta/devolución
                    rangoDevoluciones.Style.Font.FontColor = XLColor.White;

                    // Same layout as the purchases sheet: one row per returned product line,
                    // starting below the headers.
                    int fila = 2;
                    foreach (var dev in _devolucionesActuales)
                    {
                        // Return lines come from a separate query keyed by the return id.
                        var detalles = await _database.GetDevolucionEntradaDetallesAsync(dev.Id) ?? new();
                        foreach (var det in detalles)
                        {
                            hoja.Cell(fila, 1).Value = dev.FolioDevolucion;
                            // The date is written as text, so Excel will not treat it as a date
                            // value.
                            hoja.Cell(fila, 2).Value = dev.Fecha.ToString("dd/MM/yyyy HH:mm");
                            hoja.Cell(fila, 3).Value = dev.FolioEntradaOriginal;
                            hoja.Cell(fila, 4).Value = dev.Proveedor;
                            hoja.Cell(fila, 5).Value = det.CodigoProducto ?? "N/A";
                            hoja.Cell(fila, 6).Value = det.NombreProducto;
                            hoja.Cell(fila, 7).Value = det.CantidadDevueltaCajas;
                            hoja.Cell(fila, 8).Value = det.CantidadDevueltaPiezas;
                            hoja.Cell(fila, 9).Value = det.SubtotalDevuelto;
                            hoja.Cell(fila, 10).Value = dev.Motivo;

                            hoja.Cell(fila, 9).Style.NumberFormat.Format = "$ #,##0.00";
                            fila++;
                        }
                    }
                    hoja.Columns().AdjustToContents();
                }

                // The workbook must be fully saved and disposed before the temp file is reopened
                // for copying.
                workbook.SaveAs(rutaTemp);
            }

            // The save dialog is used only when the MAUI window is backed by a WinUI window.
            // Otherwise the report stays in the cache directory and no message is shown.
            var mauiWindow = Application.Current?.MainPage?.Window;
            if (mauiWindow?.Handler?.PlatformView is Microsoft.UI.Xaml.Window nativeWindow)
            {
                var hWnd = WindowNative.GetWindowHandle(nativeWindow);
                var savePicker = new FileSavePicker();
                // WinUI desktop pickers need an owner window handle; without this the picker fails
                // when it is shown.
                InitializeWithWindow.Initialize(savePicker, hWnd);
                savePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                savePicker.FileTypeChoices.Add("Archivo Excel", new List<string> { ".xlsx" });
                savePicker.SuggestedFileName = nombreArchivo;

                // A null result means the user dismissed the dialog, and the export ends without a
                // message.
                StorageFile file = await savePicker.PickSaveFileAsync();
                if (file != null)
                {
                    using (var origenStream = File.OpenRead(rutaTemp))
                    using (var destinoStream = await file.OpenStreamForWriteAsync())
                    {
                        // Truncating first matters when overwriting an existing file. Without it,
                        // a shorter report would leave trailing bytes from the old file and
                        // corrupt the workbook.
                        destinoStream.SetLength(0);
                        await origenStream.CopyToAsync(destinoStream);
                    }

                    await Application.Current.MainPage.DisplayAlert("Éxito", "El reporte se guardó correctamente.", "OK");
                }
            }
        }
        catch (Exception ex)
        {
            if (Application.Current?.MainPage != null)
                await Application.Current.MainPage.DisplayAlert("Error", "Ocurrió un problema al exportar: " + ex.Message, "OK");
        }
    }

/// <summary>
/// Builds a payables workbook with one row per purchase in `_entradasActuales`, showing totals, the
/// amount paid and the balance. It then saves the workbook through the same cache-then-picker steps
/// as the movement export.
/// </summary>
private async void OnReporteCuentasClicked(object sender, EventArgs e)
{
    try
    {
        // The list is used whatever the movement-type picker shows, so the report covers the
        // purchases from the last purchase-mode filter.
        if (_entradasActuales == null || !_entradasActuales.Any())
        {
            if (Application.Current?.MainPage != null)
                await Application.Current.MainPage.DisplayAlert("Aviso", "No hay compras registradas en el periodo seleccionado para exportar.", "OK");
            return;
        }

        string nombreArchivo = $"Reporte_Cuentas_Por_Pagar_{DateTime.Now:ddMMyyyy}.xlsx";
        string rutaTemp = Path.Combine(FileSystem.CacheDirectory, nombreArchivo);

        using (var workbook = new XLWorkbook())
        {
            var hoja = workbook.Worksheets.Add("Cuentas por Pagar");
            hoja.Cell(1, 1).Value = "Folio Nota";
            hoja.Cell(1, 2).Value = "Fecha";
            hoja.Cell(1, 3).Value = "Proveedor";
            hoja.Cell(1, 4).Value = "Total Compra";
            hoja.Cell(1, 5).Value = "Total Pagado";
            hoja.Cell(1, 6).Value = "Saldo Pendiente";
            hoja.Cell(1, 7).Value = "Estado Pago";
            hoja.Cell(1, 8).Value = "Estado Nota";

            var rango = hoja.Range("A1:H1");
            rango.Style.Font.Bold = true;
            rango.Style.Fill.BackgroundColor = XLColor.FromHtml("#E67E22"); // Naranja de cuentas/finanzas
            rango.Style.Font.FontColor = XLColor.White;

            int fila = 2;
            foreach (var ent in _entradasActuales)
            {
                // Folio shown as `#` plus the id padded to four digits; for example, id 42 becomes
                // "#0042".
                hoja.Cell(fila, 1).Value = $"#{ent.Id:D4}";
                hoja.Cell(fila, 2).Value = ent.Fecha.ToString("dd/MM/yyyy HH:mm");
                hoja.Cell(fila, 3).Value = ent.Proveedor;
                hoja.Cell(fila, 4).Value = ent.Total;
                // Amount paid is derived, not stored. For example, a total of 1000 with a pending
                // balance of 250 shows 750.
                hoja.Cell(fila, 5).Value = ent.Total - ent.SaldoPendiente;
                hoja.Cell(fila, 6).Value = ent.SaldoPendiente;
                // A null payment state is written as "Pendiente".
                hoja.Cell(fila, 7).Value = ent.EstadoPago ?? "Pendiente";
                hoja.Cell(fila, 8).Value = ent.Estado;

                hoja.Cell(fila, 4).Style.NumberFormat.Format = "$ #,##0.00";
                hoja.Cell(fila, 5).Style.NumberFormat.Format = "$ #,##0.00";
                hoja.Cell(fila, 6).Style.NumberFormat.Format = "$ #,##0.00";

                fila++;
            }

            hoja.Columns().AdjustToContents();
            workbook.SaveAs(rutaTemp);
        }

        var mauiWindow = Application.Current?.MainPage?.Window;
        if (mauiWindow?.Handler?.PlatformView is Microsoft.UI.Xaml.Window nativeWindow)
        {
            var hWnd = WindowNative.GetWindowHandle(nativeWindow);
            var savePicker = new FileSavePicker();
            InitializeWithWindow.Initialize(savePicker, hWnd);
            savePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            savePicker.FileTypeChoices.Add("Archivo Excel", new List<string> { ".xlsx" });
            savePicker.SuggestedFileName = nombreArchivo;

            StorageFile file = await savePicker.PickSaveFileAsync();
            if (file != null)
            {
                using (var origenStream = File.OpenRead(rutaTemp))
                using (var destinoStream = await file.OpenStreamForWriteAsync())
                {
                    destinoStream.SetLength(0);
                    await origenStream.CopyToAsync(destinoStream);
                }

                await Application.Current.MainPage.DisplayAlert("Éxito", "El reporte de Cuentas por Pagar se guardó correctamente.", "OK");
            }
        }
    }
    catch (Exception ex)
    {
        if (Application.Current?.MainPage != null)
            await Application.Current.MainPage.DisplayAlert("Error", "Ocurrió un problema al exportar: " + ex.Message, "OK");
    }
}

    /// <summary>
    /// Opens the payments page for a purchase unless it is already fully paid, and reloads on close
    /// so balances and payment states are current.
    /// </summary>
    private async void OnAbonarEntradaClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.CommandParameter is Entrada entrada)
        {
            // The "Pagada" check compares the exact string, so any other value, including null,
            // lets the payments page open.
            if (entrada.EstadoPago == "Pagada")
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Aviso", "Esta nota de compra ya está pagada en su totalidad.", "OK");
                return;
            }

            if (Application.Current?.MainPage != null)
            {
                var abonosPage = new AbonosEntradaPage(_database, entrada);
                // The list reloads whether or not a payment was recorded.
                abonosPage.Disappearing += async (s, args) =>
                {
                    await FiltrarMovimientos();
                };

                await Application.Current.MainPage.Navigation.PushModalAsync(abonosPage);
            }
        }
    }
}
