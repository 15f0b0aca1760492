/*
 * Shows a store's outgoing sales notes or its received returns for a date range, and lets the user
 * create, view, return, pay toward, cancel and export those notes. Filter changes reload through
 * FiltrarSalidas, which reads the selected store, the two date pickers and the movement-type
 * picker, then fills one of two grids. The loaded note list is kept in _salidasActuales, and both
 * Excel exports read that list instead of querying again. The new-note, return and payment modal
 * pages call FiltrarSalidas again when they disappear, so the grid reflects their changes.
 * Cancelling a note returns its goods to the store's stock and marks it cancelled inside one
 * database transaction.
 */
using Microsoft.Maui.Controls;
using Sistemainventario.Data;
using Sistemainventario.Models;
using ClosedXML.Excel;
using Microsoft.Maui.Storage;

namespace Sistemainventario.Views
{
    public partial class SalidasPage : ContentView
    {
        /// <summary>
        /// Data access object that every child page opened from here also receives; all reads,
        /// saves and transaction calls go through it.
        /// </summary>
        private readonly Database _database;
        /// <summary>
        /// Stores loaded once at construction and used as the store picker's item source.
        /// </summary>
        private List<Almacen> _almacenes = new();
        /// <summary>
        /// Notes from the last note load for the selected store and range, newest first. Both
        /// exports read this list. Loading returns leaves it unchanged, so an export made while the
        /// returns grid is showing still uses the last loaded notes.
        /// </summary>
        private List<Salida> _salidasActuales = new();
        /// <summary>
        /// Returns from the last return load, already filtered to the selected store and date
        /// range. This list is the returns grid's item source.
        /// </summary>
        private List<DevolucionSalida> _devolucionesSalidaActuales = new();

        public SalidasPage(Database database)
        {
            InitializeComponent();
            _database = database;

            // Filtra por defecto el mes actual
            DpFechaInicio.Date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // The end defaults to the current moment, but FiltrarSalidas widens it to the last
            // tick of that day anyway.
            DpFechaFin.Date = DateTime.Now;

            // Seleccionamos por defecto el filtro de Salidas
            PickerTipoMovimiento.SelectedIndex = 0;

            // Started without awaiting, so construction finishes before the store list arrives.
            // The date and type defaults above are already set when it does.
            CargarAlmacenes();
        }

        private async void CargarAlmacenes()
        {
            try
            {
                if (_database != null)
                {
                    var lista = await _database.GetAlmacenesAsync();
                    // A null result becomes an empty list, so the Count check below is safe and
                    // the picker shows no stores.
                    _almacenes = lista ?? new List<Almacen>();
                    PickerAlmacenes.ItemsSource = _almacenes;

                    // Selecting the first store gives FiltrarSalidas a store to filter by. With no
                    // stores nothing is selected, and FiltrarSalidas returns without loading.
                    if (_almacenes.Count > 0) PickerAlmacenes.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // The error is shown only when a main page exists to show it on; otherwise it is
                // dropped.
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Error", "No se pudieron cargar los almacenes: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Shared handler for the filter controls. It is async void so it fits an event signature,
        /// while FiltrarSalidas itself stays awaitable for the other callers.
        /// </summary>
        private async void OnFiltrosChanged(object sender, EventArgs e)
        {
            await FiltrarSalidas();
        }

        private async Task FiltrarSalidas()
        {
            // Without a database or a selected store there is nothing to filter, and both grids
            // keep their previous contents.
            if (_database == null || PickerAlmacenes.SelectedItem is not Almacen almacenSeleccionado) return;
            try
            {
                DateTime fechaInicio = Convert.ToDateTime(DpFechaInicio.Date).Date;
                // The end bound is the last tick of the chosen day, so notes later that day are
                // included. An end date of day D becomes D 23:59:59.9999999, while the start stays
                // at its own day's midnight.
                DateTime fechaFin = Convert.ToDateTime(DpFechaFin.Date).Date.AddDays(1).AddTicks(-1);

                // Index 0 of the movement-type picker means notes; any other index shows returns.
                if (PickerTipoMovimiento.SelectedIndex == 0)
                {
                    // --- MOSTRAR LISTA DE NOTAS DE SALIDA ---
                    ListaSalidasGrid.IsVisible = true;
                    // Only one of the two grids is visible at a time, and each branch sets both
                    // visibilities.
                    ListaDevolucionesSalidaGrid.IsVisible = false;

                    // The database returns every note of the store, and the date range is applied
                    // here in memory.
                    var salidasDb = await _database.GetSalidasPorAlmacenAsync(almacenSeleccionado.Id) ?? new List<Salida>();
                    _salidasActuales = salidasDb
                        .Where(s => s.Fecha >= fechaInicio && s.Fecha <= fechaFin)
                        .OrderByDescending(s => s.Fecha)
                        .ToList();

                    ListaSalidasGrid.ItemsSource = _salidasActuales;
                }
                else
                {
                    // --- PESTAÑA 1: MOSTRAR DEVOLUCIONES RECIBIDAS ---
                    ListaSalidasGrid.IsVisible = false;
                    ListaDevolucionesSalidaGrid.IsVisible = true;

                    // Returns are fetched for all stores, so both the store and the date range are
                    // applied in the query below.
                    var devDb = await _database.GetDevolucionesSalidaAsync() ?? new List<DevolucionSalida>();

                    // Filtramos por almacén seleccionado y calendario local
                    _devolucionesSalidaActuales = devDb
                        .Where(d => d.AlmacenId == almacenSeleccionado.Id &&
                                    d.Fecha >= fechaInicio &&
                                    d.Fecha <= fechaFin)
                        .OrderByDescending(d => d.Fecha)
                        .ToList();

                    ListaDevolucionesSalidaGrid.ItemsSource = _devolucionesSalidaActuales;
                }
            }
            catch (Exception ex)
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Error", "No se pudieron filtrar las salidas: " + ex.Message, "OK");
            }
        }

        // Botón flotante "+ Salida" en XAML
        private async void OnNuevaSalidaClicked(object sender, EventArgs e)
        {
            // A new note needs a source store, which is passed to the page's constructor.
            if (PickerAlmacenes.SelectedItem is not Almacen almacenSeleccionado)
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Aviso", "Primero selecciona un almacén de donde saldrá la mercancía.", "OK");
                return;
            }

            if (Application.Current?.MainPage != null)
            {
                var nuevaSalidaPage = new NuevaSalidaPage(_database, almacenSeleccionado);
                // On close, the type picker is reset to notes and the list reloads, so the new
                // note appears whether the modal saved anything or not.
                nuevaSalidaPage.Disappearing += async (s, args) =>
                {
                    PickerTipoMovimiento.SelectedIndex = 0;
                    await FiltrarSalidas();
                };
                await Application.Current.MainPage.Navigation.PushModalAsync(nuevaSalidaPage);
            }
        }

        // 🚀 MÉTODO PARA EL BOTÓN "VER" (Envía a DetalleSalidaPage)
        private async void OnVerDetallesClicked(object sender, EventArgs e)
        {
            // The row's Salida arrives as the button's CommandParameter; any other parameter makes
            // the click do nothing.
            if (sender is Button btn && btn.CommandParameter is Salida registro)
            {
                if (Application.Current?.MainPage != null)
                {
                    await Application.Current.MainPage.Navigation.PushModalAsync(new DetalleSalidaPage(_database, registro));
                }
            }
        }

        // =========================================================================
        // 🚀 MÉTODO PARA EL BOTÓN VERDE/ROJO "DEVOLVER SALIDA" (Abre devolución)
        // =========================================================================
        private async void OnDevolverSalidaClicked(object sender, EventArgs e)
        {
            // Only a Salida parameter opens a return; any other parameter makes the click do
            // nothing.
            if (sender is Button btn && btn.CommandParameter is Salida salidaSeleccionada)
            {
                // 🛡️ Validación dura: No devolver notas canceladas
                if (salidaSeleccionada.Estado == "Cancelada")
                {
                    // A cancelled note's goods are already back in stock, so a return on it is
                    // refused.
                    await App.Current.MainPage.DisplayAlert("Aviso", "No puedes devolver una nota que ya está cancelada.", "OK");
                    return;
                }

                // Validación de almacén elegido
                if (PickerAlmacenes.SelectedItem is not Almacen almacenSeleccionado)
                {
                    await App.Current.MainPage.DisplayAlert("Aviso", "Selecciona un almacén primero.", "OK");
                    return;
                }

                // The return page receives the store and the note's folio, not the Salida object
                // itself.
                var pageDevolucion = new NuevaDevolucionSalidaPage(_database, almacenSeleccionado, salidaSeleccionada.FolioNota);
                // Reloading on close keeps whichever grid is currently selected, unlike the
                // new-note handler, which switches back to notes.
                pageDevolucion.Disappearing += async (s, args) =>
                {
                    await FiltrarSalidas();
                };
                await App.Current.MainPage.Navigation.PushModalAsync(pageDevolucion);
            }
        }

        // =========================================================================
        // 🚀 MÉTODO PARA EL BOTÓN AMARILLO "DETALLES" (Pestaña 1)
        // =========================================================================
        private async void OnVerDetallesDevolucionSalidaClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is DevolucionSalida devolucionSeleccionada)
            {
                if (Application.Current?.MainPage != null)
                {
                    // Buscamos la salida madre original en la BD local para enviar el objeto exacto a DetalleSalidaPage
                    var salidaMadre = (await _database.GetSalidasAsync()).FirstOrDefault(s => s.Id == devolucionSeleccionada.SalidaOriginalId);

                    // If no parent note matches, the click does nothing.
                    if (salidaMadre != null)
                    {
                        await Application.Current.MainPage.Navigation.PushModalAsync(new DetalleSalidaPage(_database, salidaMadre));
                    }
                }
            }
        }

        // =========================================================================
        // 🚀 MÉTODO PARA EL BOTÓN ABONOS (Abre AbonosPage)
        // =========================================================================
        private async void OnAbonarClicked(object sender, EventArgs e)
        {
            // Both the Estado text and the IsCancelada flag are checked. The cancel handler below
            // sets both, so either one marks a note as cancelled.
            if (sender is Button btn && btn.CommandParameter is Salida registro)
            {
                // Validación dura: No se puede abonar si la nota está cancelada
                if (registro.Estado == "Cancelada" || registro.IsCancelada)
                {
                    await App.Current.MainPage.DisplayAlert("Aviso", "No puedes abonar a una nota que está cancelada.", "OK");
                    return;
                }

                // Validación dura: Si ya está pagada, no se permite abonar más
                if (registro.EstadoPago == "Pagada")
                {
                    if (Application.Current?.MainPage != null)
                        await Application.Current.MainPage.DisplayAlert("Aviso", "Esta nota ya está pagada en su totalidad.", "OK");
                    return;
                }

                if (Application.Current?.MainPage != null)
                {
                    // 🚀 Pasamos el objeto completo para que la página sepa el monto y el folio de la nota
                    var abonarPage = new AbonosPage(_database, registro);
                    // Reloading on close refreshes the paid total, pending balance and payment
                    // status shown in the grid.
                    abonarPage.Disappearing += async (s, args) =>
                    {
                        await FiltrarSalidas();
                    };
                    await Application.Current.MainPage.Navigation.PushModalAsync(abonarPage);
                }
            }
        }

        // MÉTODO PARA EL BOTÓN ROJO "CANCELAR" DE LA TABLA
        private async void OnCancelarSalidaClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is Salida salidaSeleccionada)
            {
                // Without a main page no confirmation can be asked, so nothing is cancelled.
                if (Application.Current?.MainPage == null) return;
                // Cancelling twice would add the goods to stock twice, so a note whose Estado is
                // already "Cancelada" is refused.
                if (salidaSeleccionada.Estado == "Cancelada")
                {
                    await Application.Current.MainPage.DisplayAlert("Aviso", "Esta salida ya se encuentra cancelada.", "OK");
                    return;
                }

                // The user must confirm explicitly; answering "No" returns with nothing changed.
                bool confirmar = await Application.Current.MainPage.DisplayAlert(
                    "Confirmar Cancelación",
                    $"¿Estás seguro de cancelar el folio {salidaSeleccionada.FolioNota}?\n\nAl cancelarla, la mercancía regresará físicamente al inventario.",
                    "Sí, Cancelar", "No");

                if (confirmar)
                {
                    // The stock and the status are kept together: a failure undoes both, so a
                    // retry does not restore the stock twice.
                    try
                    {
                        // The transaction starts before any read, so every stock update and the
                        // status save below commit or roll back as one unit.
                        await _database.IniciarTransaccionAsync();
                        // 1. Obtener los detalles de la salida para saber qué productos y cuánto se vendió
                        var detalles = await _database.GetSalidaDetallesAsync(salidaSeleccionada.Id) ?? new List<SalidaDetalle>();

                        // 2. Ejecutar la DEVOLUCIÓN DE STOCK (Sumar de regreso a las cajas y piezas)
                        foreach (var det in detalles)
                        {
                            // Stock is looked up by the note's store and the line's product. A
                            // line whose product has no inventory row in that store is skipped,
                            // and its quantity is not restored.
                            var itemInv = await _database.GetInventarioItemAsync(salidaSeleccionada.AlmacenId, det.ProductoId);
                            if (itemInv != null)
                            {
                                // Pieces per box come from the note's line, not from the inventory
                                // row. Zero or a negative value becomes 1, so the division and
                                // modulo below stay defined.
                                double piezasPorCaja = det.PiezasPorCaja > 0 ? det.PiezasPorCaja : 1;

                                // Calcular el stock total de regreso para evitar división entera por cero en C#
                                double stockTotalRestauradoEnPiezas = (itemInv.StockPaquetes * piezasPorCaja) + itemInv.StockPiezas;
                                // Both the current stock and the cancelled amount are converted to
                                // loose pieces so they can be added.
                                double cantidadCanceladaEnPiezas = (det.CantidadCajas * piezasPorCaja) + det.CantidadPiezas;

                                // Example with 12 pieces per box: a stock of 3 boxes and 5 pieces
                                // is 41 pieces, and a cancelled 2 boxes and 10 pieces is 34. The
                                // new total is 75 pieces.
                                double totalNuevoEnPiezas = stockTotalRestauradoEnPiezas + cantidadCanceladaEnPiezas;

                                // Redistribuir en cajas y piezas (sobrantes)
                                itemInv.StockPaquetes = System.Math.Floor(totalNuevoEnPiezas / piezasPorCaja);
                                // Continuing the example, 75 / 12 floors to 6 boxes and 75 % 12
                                // leaves 3 pieces. Loose pieces therefore always end up below one
                                // box.
                                itemInv.StockPiezas = totalNuevoEnPiezas % piezasPorCaja;

                                await _database.SaveInventarioItemAsync(itemInv);
                            }
                        }

                        // 3. Marcar la salida como cancelada en la base de datos local
                        salidaSeleccionada.Estado = "Cancelada";
                        salidaSeleccionada.IsCancelada = true;
                        // The status is saved after every stock line, still inside the
                        // transaction, and only then committed.
                        await _database.SaveSalidaAsync(salidaSeleccionada);
                        _database.ConfirmarTransaccion();

                        // The reload runs after the commit, so the grid shows the note as
                        // cancelled.
                        await FiltrarSalidas();
                        await Application.Current.MainPage.DisplayAlert("Éxito", "La salida ha sido cancelada y el inventario regresó a la bodega.", "OK");
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the steps above rolls back the stock and the status
                        // together.
                        _database.DeshacerTransaccion();
                        await Application.Current.MainPage.DisplayAlert("Error", "No se pudo cancelar la salida: " + ex.Message, "OK");
                    }
                }
            }
        }

        // --- MÉTODO PRIVADO PARA PRODUCTOS VENDIDOS EN EXCEL ---
        private async void OnExportarExcelClicked(object sender, EventArgs e)
        {
            // Both exports need loaded notes. An empty range, or a store whose notes were never
            // loaded, shows a notice instead.
            if (_salidasActuales == null || !_salidasActuales.Any())
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Aviso", "No hay datos para exportar en el rango seleccionado.", "OK");
                return;
            }

            try
            {
                // The name holds only day, month and year, so exports made on the same day share a
                // name and overwrite the same cache file.
                string fileName = $"Reporte_Productos_Vendidos_{DateTime.Now:ddMMyyyy}.xlsx";
                // The workbook is written to the cache directory first and then copied into the
                // file the user picks.
                string tempPath = Path.Combine(FileSystem.CacheDirectory, fileName);

                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Productos Vendidos");

                worksheet.Cell(1, 1).Value = "Folio Nota";
                worksheet.Cell(1, 2).Value = "Cliente";
                worksheet.Cell(1, 3).Value = "id producto";
                worksheet.Cell(1, 4).Value = "Sku producto";
                worksheet.Cell(1, 5).Value = "producto";
                worksheet.Cell(1, 6).Value = "Cajas/Bulto";
                worksheet.Cell(1, 7).Value = "Precio Cj/bl";
                worksheet.Cell(1, 8).Value = "Piezas/Kg";
                worksheet.Cell(1, 9).Value = "Precio Pz/";
                worksheet.Cell(1, 10).Value = "Subtotal";

                // Bold white-on-green styling covers exactly the ten header columns A through J.
                var headerRange = worksheet.Range("A1:J1");
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#107C41");
                headerRange.Style.Font.FontColor = XLColor.White;

                int currentRow = 2;
                // Each note's lines are read with one query per note. A note with no lines adds no
                // rows, so the sheet can have fewer rows than notes.
                foreach (var salida in _salidasActuales)
                {
                    var detallesProductos = await _database.GetSalidaDetallesAsync(salida.Id) ?? new List<SalidaDetalle>();
                    foreach (var det in detallesProductos)
                    {
                        worksheet.Cell(currentRow, 1).Value = salida.FolioNota;
                        worksheet.Cell(currentRow, 2).Value = salida.ClienteNombre;
                        worksheet.Cell(currentRow, 3).Value = det.ProductoId;
                        worksheet.Cell(currentRow, 4).Value = det.CodigoProducto;
                        worksheet.Cell(currentRow, 5).Value = det.NombreProducto;
                        worksheet.Cell(currentRow, 6).Value = det.CantidadCajas;
                        worksheet.Cell(currentRow, 7).Value = det.PrecioVentaCaja;
                        worksheet.Cell(currentRow, 8).Value = det.CantidadPiezas;
                        worksheet.Cell(currentRow, 9).Value = det.PrecioVentaUnidad;
                        worksheet.Cell(currentRow, 10).Value = det.Subtotal;

                        // Currency format applies to both price columns and the subtotal; the
                        // quantity columns keep the default format.
                        worksheet.Cell(currentRow, 7).Style.NumberFormat.Format = "$ #,##0.00";
                        worksheet.Cell(currentRow, 9).Style.NumberFormat.Format = "$ #,##0.00";
                        worksheet.Cell(currentRow, 10).Style.NumberFormat.Format = "$ #,##0.00";
                        currentRow++;
                    }
                }

                // Column widths are fitted only after every row is written, so they match the
                // longest value.
                worksheet.Columns().AdjustToContents();
                workbook.SaveAs(tempPath);

                // Saving goes through a WinUI save picker, which needs the app's native window.
                // When the platform view is not a WinUI window, the report stays only in the cache
                // and no message is shown.
                var window = Application.Current?.MainPage?.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                if (window != null)
                {
                    var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                    var savePicker = new Windows.Storage.Pickers.FileSavePicker();
                    // The picker must be bound to the window handle before PickSaveFileAsync is
                    // called.
                    WinRT.Interop.InitializeWithWindow.Initialize(savePicker, hWnd);
                    savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
                    savePicker.FileTypeChoices.Add("Archivo Excel", new List<string>() { ".xlsx" });
                    savePicker.SuggestedFileName = fileName;

                    var storageFile = await savePicker.PickSaveFileAsync();
                    // A null file means the user closed the picker; nothing is copied and no
                    // message is shown.
                    if (storageFile != null)
                    {
                        using var originalFileStream = File.OpenRead(tempPath);
                        using var destinationStream = await storageFile.OpenStreamForWriteAsync();
                        // Truncating first ensures that overwriting a larger existing file leaves
                        // none of its old trailing bytes.
                        destinationStream.SetLength(0);
                        await originalFileStream.CopyToAsync(destinationStream);

                        if (Application.Current?.MainPage != null)
                            await Application.Current.MainPage.DisplayAlert("Éxito", "El reporte de productos se guardó correctamente.", "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Error", $"Ocurrió un problema al exportar: {ex.Message}", "OK");
            }
        }

        // --- MÉTODO PRIVADO PARA CUENTAS POR COBRAR EN EXCEL ---
        private async void OnExportarCuentasClicked(object sender, EventArgs e)
        {
            // Same rule as the product export: no loaded notes means nothing to export.
            if (_salidasActuales == null || !_salidasActuales.Any())
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Aviso", "No hay datos para exportar en el rango seleccionado.", "OK");
                return;
            }

            try
            {
                // The same-day naming and cache-then-copy flow as the product export applies here.
                string fileName = $"Reporte_Cobranza_{DateTime.Now:ddMMyyyy}.xlsx";
                string tempPath = Path.Combine(FileSystem.CacheDirectory, fileName);

                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Cuentas por Cobrar");

                worksheet.Cell(1, 1).Value = "Folio";
                worksheet.Cell(1, 2).Value = "Fecha";
                worksheet.Cell(1, 3).Value = "Cliente";
                worksheet.Cell(1, 4).Value = "Total Nota";
                worksheet.Cell(1, 5).Value = "Total Pagado";
                worksheet.Cell(1, 6).Value = "Saldo Pendiente";
                worksheet.Cell(1, 7).Value = "Estado Pago";
                worksheet.Cell(1, 8).Value = "Estado";

                // Header styling covers the eight columns A through H.
                var headerRange = worksheet.Range("A1:H1");
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#D97706");
                headerRange.Style.Font.FontColor = XLColor.White;

                int currentRow = 2;
                // One row per loaded note, cancelled ones included, since no status filter is
                // applied.
                foreach (var salida in _salidasActuales)
                {
                    worksheet.Cell(currentRow, 1).Value = salida.FolioNota;
                    // The date is written as formatted text, so the cell holds a string rather
                    // than an Excel date value.
                    worksheet.Cell(currentRow, 2).Value = salida.Fecha.ToString("dd/MM/yyyy HH:mm");
                    worksheet.Cell(currentRow, 3).Value = salida.ClienteNombre;
                    worksheet.Cell(currentRow, 4).Value = salida.Total;
                    worksheet.Cell(currentRow, 5).Value = salida.TotalPagado;
                    worksheet.Cell(currentRow, 6).Value = salida.SaldoPendiente;
                    worksheet.Cell(currentRow, 7).Value = salida.EstadoPago;
                    worksheet.Cell(currentRow, 8).Value = salida.Estado;

                    // Currency format applies to the total, paid and pending columns; the two
                    // status columns stay plain text.
                    worksheet.Cell(currentRow, 4).Style.NumberFormat.Format = "$ #,##0.00";
                    worksheet.Cell(currentRow, 5).Style.NumberFormat.Format = "$ #,##0.00";
                    worksheet.Cell(currentRow, 6).Style.NumberFormat.Format = "$ #,##0.00";
                    currentRow++;
                }

                worksheet.Columns().AdjustToContents();
                workbook.SaveAs(tempPath);

                // Same WinUI save-picker flow as the product export: without a WinUI window the
                // report stays only in the cache.
                var window = Application.Current?.MainPage?.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                if (window != null)
                {
                    var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                    var savePicker = new Windows.Storage.Pickers.FileSavePicker();
                    WinRT.Interop.InitializeWithWindow.Initialize(savePicker, hWnd);
                    savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
                    savePicker.FileTypeChoices.Add("Archivo Excel", new List<string>() { ".xlsx" });
                    savePicker.SuggestedFileName = fileName;

                    var storageFile = await savePicker.PickSaveFileAsync();
                    if (storageFile != null)
                    {
                        using var originalFileStream = File.OpenRead(tempPath);
                        using var destinationStream = await storageFile.OpenStreamForWriteAsync();
                        // Truncation keeps a previously larger file from leaving old bytes after
                        // the new content.
                        destinationStream.SetLength(0);
                        await originalFileStream.CopyToAsync(destinationStream);

                        if (Application.Current?.MainPage != null)
                            await Application.Current.MainPage.DisplayAlert("Éxito", "El reporte de cobranza se guardó correctamente.", "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Error", $"Ocurrió un problema al exportar: {ex.Message}", "OK");
            }
        }
    }
}
