/*
 * Lists warehouse stock transfers, filters them in memory by folio, origin and destination text,
 * and lets the user create, view, approve, cancel and export them. _traspasosCompletos holds the
 * last list read from the database. Filtering builds new lists from it without querying again, and
 * every action that changes data reloads it through CargarTraspasos. Approving moves stock from
 * the origin inventory to the destination inside a database transaction, while cancelling only
 * changes the status. Export writes an Excel workbook to the cache directory and then copies it to
 * a place chosen in the Windows save dialog.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.IO;
using Microsoft.Maui.Storage;
using ClosedXML.Excel;
using System.Linq;
using Microsoft.Maui.Controls; // Necesario para que reconozca 'Application'

namespace Sistemainventario.Views;

public partial class TraspasosPage : ContentView
{
    private readonly Database _database;
    /// <summary>
    /// Full, unfiltered list from the last load; starts empty so the filter can run before the
    /// first load finishes.
    /// </summary>
    private List<Traspaso> _traspasosCompletos = new();
    
    public TraspasosPage(Database database)
    {
        InitializeComponent();
        _database = database;
        // A constructor cannot await, so the load starts without waiting and the list stays empty
        // until it completes.
        _ = CargarTraspasos();
    }

    private async Task CargarTraspasos()
    {
        var lista = await _database.GetTraspasosAsync();
        // A null result becomes an empty list, so the LINQ filter in OnFiltrosChanged never runs
        // on null.
        _traspasosCompletos = lista ?? new List<Traspaso>();
        // This always shows the full list, so after a reload any text still in the search boxes is
        // not applied until one of them changes again.
        ListaTraspasos.ItemsSource = _traspasosCompletos;
    }

    private void OnFiltrosChanged(object sender, TextChangedEventArgs e)
    {
        // Both the box text and the fields are lower-cased, so matching is case-insensitive; for
        // example "nor" matches "Almacén Norte". A blank box leaves its criterion out.
        string folio = TxtBuscarFolio.Text?.ToLower() ?? string.Empty;
        string origen = TxtBuscarOrigen.Text?.ToLower() ?? string.Empty;
        string destino = TxtBuscarDestino.Text?.ToLower() ?? string.Empty;

        ListaTraspasos.ItemsSource = _traspasosCompletos.Where(t =>
            (string.IsNullOrWhiteSpace(folio) || (t.FolioInterno != null && t.FolioInterno.ToLower().Contains(folio))) &&
            (string.IsNullOrWhiteSpace(origen) || (t.NombreAlmacenOrigen != null && t.NombreAlmacenOrigen.ToLower().Contains(origen))) &&
            (string.IsNullOrWhiteSpace(destino) || (t.NombreAlmacenDestino != null && t.NombreAlmacenDestino.ToLower().Contains(destino)))
        ).ToList();
    }

    private async void OnNuevoTraspasoClicked(object sender, EventArgs e)
    {
        if (Application.Current?.MainPage != null)
        {
            // Reemplazamos la navegación directa por un Modal
            var nuevoTraspasoPage = new NuevoTraspasoPage(_database);
            // Subscribing before the push means that closing the modal reloads the list, so a
            // transfer just created there shows up.
            nuevoTraspasoPage.Disappearing += async (s, args) => await CargarTraspasos();
            await Application.Current.MainPage.Navigation.PushModalAsync(nuevoTraspasoPage);
        }
    }

    private async void OnVerDetallesClicked(object sender, EventArgs e)
    {
        // The row's button carries its Traspaso in CommandParameter; any other sender or parameter
        // is ignored.
        if (sender is Button btn && btn.CommandParameter is Traspaso traspaso)
        {
            if (Application.Current?.MainPage != null)
            {
                // Reemplazamos la navegación directa por un Modal
                await Application.Current.MainPage.Navigation.PushModalAsync(new DetalleTraspasoPage(_database, traspaso));
            }
        }
    }

    private async void OnAprobarClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.CommandParameter is Traspaso traspaso)
        {
            if (Application.Current?.MainPage == null) return;

            // Only a transfer whose status is exactly "Pendiente" can be approved; any other
            // status is shown back to the user.
            if (traspaso.Estado != "Pendiente")
            {
                await Application.Current.MainPage.DisplayAlert("Aviso", $"Este traspaso ya se encuentra {traspaso.Estado}.", "OK");
                return;
            }

            bool confirmar = await Application.Current.MainPage.DisplayAlert("Aprobar Traspaso", 
                $"¿Confirmas que la bodega {traspaso.NombreAlmacenDestino} recibió físicamente la mercancía del folio {traspaso.FolioInterno}?", "Sí, Aprobar", "No");

            if (confirmar)
            {
                try
                {
                    await _database.IniciarTransaccionAsync();
                    var detalles = await _database.GetTraspasoDetallesAsync(traspaso.Id);
                    
                    foreach (var det in detalles)
                    {
                        // When the origin has no inventory row for the product, nothing is
                        // subtracted. Otherwise its stock is recounted in pieces and split back,
                        // so loose pieces break open a box instead of going negative.
                        var invOrigen = await _database.GetInventarioItemAsync(traspaso.AlmacenOrigenId, det.ProductoId);
                        if (invOrigen != null)
                        {
                            // Zero or negative pieces per box is treated as 1, which avoids
                            // dividing by zero.
                            double pzasPorCaja = det.PiezasPorCaja > 0 ? det.PiezasPorCaja : 1;
                            // Example: 12 pieces per box and origin stock of 5 boxes and 3 pieces;
                            // sending 2 boxes and 7 pieces leaves 60 + 3 - 24 - 7 = 32 pieces,
                            // which is 2 boxes and 8 pieces.
                            double nuevoTotal = (invOrigen.StockPaquetes * pzasPorCaja) + invOrigen.StockPiezas - (det.Cantidad * pzasPorCaja) - det.UnidadesSueltas;
                            invOrigen.StockPaquetes = Math.Floor(nuevoTotal / pzasPorCaja);
                            invOrigen.StockPiezas = nuevoTotal % pzasPorCaja;
                            await _database.SaveInventarioItemAsync(invOrigen);
                        }

                        // The destination gains the packages and the loose units, in an
                        // existing row or a new one.
                        var invDestino = await _database.GetInventarioItemAsync(traspaso.AlmacenDestinoId, det.ProductoId);
                        if (invDestino != null)
                        {
                            // Unlike the origin, the destination's loose pieces are added as they
                            // are and are not regrouped into boxes.
                            invDestino.StockPaquetes += det.Cantidad;
                            invDestino.StockPiezas += det.UnidadesSueltas;
                            await _database.SaveInventarioItemAsync(invDestino);
                        }
                        else
                        {
                            // A new row gets only the warehouse, the product and the two stock
                            // counts; its other fields keep their defaults.
                            invDestino = new InventarioItem 
                            { 
                                AlmacenId = traspaso.AlmacenDestinoId, 
                                ProductoId = det.ProductoId, 
                                StockPaquetes = det.Cantidad,
                                StockPiezas = det.UnidadesSueltas
                            };
                            await _database.SaveInventarioItemAsync(invDestino);
                        }
                    }

                    // The status changes only after every detail has been saved, and all of it is
                    // kept together: an exception inside the loop undoes the lines already moved
                    // and leaves the transfer as Pendiente.
                    traspaso.Estado = "Aprobado";
                    await _database.SaveTraspasoAsync(traspaso);
                    _database.ConfirmarTransaccion();

                    // The list is reloaded after the commit, so the row shows its new status.
                    await CargarTraspasos();
                    await Application.Current.MainPage.DisplayAlert("Éxito", "Mercancía ingresada correctamente al inventario de destino.", "OK");
                }
                catch (Exception ex)
                {
                    // The rollback runs before the alert, so the user sees the message only after
                    // the database has been restored.
                    _database.DeshacerTransaccion();
                    await Application.Current.MainPage.DisplayAlert("Error", "Ocurrió un problema al afectar el inventario: " + ex.Message, "OK");
                }
            }
        }
    }

    private async void OnCancelarClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.CommandParameter is Traspaso traspaso)
        {
            if (Application.Current?.MainPage == null) return;

            if (traspaso.Estado != "Pendiente")
            {
                await Application.Current.MainPage.DisplayAlert("Aviso", $"Este traspaso ya se encuentra {traspaso.Estado}.", "OK");
                return;
            }

            bool confirmar = await Application.Current.MainPage.DisplayAlert("Cancelar Traspaso", 
                $"¿Estás seguro de cancelar el traspaso {traspaso.FolioInterno}? La mercancía no se moverá.", "Sí, Cancelar", "No");

            if (confirmar)
            {
                // Cancelling touches no inventory and uses no transaction; the status is saved in
                // a single call.
                traspaso.Estado = "Cancelado";
                await _database.SaveTraspasoAsync(traspaso);
                await CargarTraspasos();
            }
        }
    }

    private async void OnExportarExcelClicked(object sender, EventArgs e)
    {
        try
        {
            if (Application.Current?.MainPage == null) return;
            // Export reads from the database again instead of using _traspasosCompletos, so the
            // search boxes do not limit the report.
            var traspasos = await _database.GetTraspasosAsync() ?? new List<Traspaso>();
            if (traspasos.Count == 0)
            {
                await Application.Current.MainPage.DisplayAlert("Aviso", "No hay traspasos registrados para exportar.", "OK");
                return;
            }

            // The name carries only the day, month and year, so exports on the same day reuse the
            // same cache path.
            string nombreArchivo = $"Reporte_Traspasos_{DateTime.Now:ddMMyyyy}.xlsx";
            string rutaTemp = Path.Combine(FileSystem.CacheDirectory, nombreArchivo);
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Traspasos");
                ws.Cell(1, 1).Value = "Folio Traspaso"; ws.Cell(1, 2).Value = "Fecha"; ws.Cell(1, 3).Value = "Bodega Origen";
                ws.Cell(1, 4).Value = "Bodega Destino"; ws.Cell(1, 5).Value = "Estado"; 
                ws.Cell(1, 6).Value = "SKU Producto"; ws.Cell(1, 7).Value = "Nombre Producto"; ws.Cell(1, 8).Value = "Cajas/Bultos";
                ws.Cell(1, 9).Value = "Unidades Sueltas"; ws.Cell(1, 10).Value = "Subtotal";
                // The range A1:J1 covers the ten header cells written above; adding a column needs
                // this range widened as well.
                var header = ws.Range("A1:J1");
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = XLColor.FromHtml("#107C41");
                header.Style.Font.FontColor = XLColor.White;

                // Row 1 is the header; fila counts rows across all transfers and grows by one for
                // each written line.
                int fila = 2;
                foreach (var traspaso in traspasos)
                {
                    var detalles = await _database.GetTraspasoDetallesAsync(traspaso.Id);
                    // A transfer with no detail lines still gets one row of dashes and zeros, so
                    // every transfer appears in the report.
                    if (detalles == null || detalles.Count == 0)
                    {
                        ws.Cell(fila, 1).Value = traspaso.FolioInterno;
                        ws.Cell(fila, 2).Value = traspaso.Fecha.ToString("dd/MM/yyyy");
                        ws.Cell(fila, 3).Value = traspaso.NombreAlmacenOrigen;
                        ws.Cell(fila, 4).Value = traspaso.NombreAlmacenDestino;
                        ws.Cell(fila, 5).Value = traspaso.Estado;
                        ws.Cell(fila, 6).Value = "-";
                        ws.Cell(fila, 7).Value = "Sin detalles";
                        ws.Cell(fila, 8).Value = 0;
                        ws.Cell(fila, 9).Value = 0;
                        ws.Cell(fila, 10).Value = 0;
                        fila++;
                    }
                    else
                    {
                        // Each detail line becomes its own row, with the transfer's folio, date,
                        // warehouses and status repeated on it.
                        foreach (var d in detalles)
                        {
                            ws.Cell(fila, 1).Value = traspaso.FolioInterno;
                            ws.Cell(fila, 2).Value = traspaso.Fecha.ToString("dd/MM/yyyy");
                            ws.Cell(fila, 3).Value = traspaso.NombreAlmacenOrigen;
                            ws.Cell(fila, 4).Value = traspaso.NombreAlmacenDestino;
                            ws.Cell(fila, 5).Value = traspaso.Estado;
                            ws.Cell(fila, 6).Value = d.CodigoProducto;
                            ws.Cell(fila, 7).Value = d.NombreProducto;
                            ws.Cell(fila, 8).Value = d.Cantidad;
                            ws.Cell(fila, 9).Value = d.UnidadesSueltas;
                            ws.Cell(fila, 10).Value = d.Subtotal;
                            // The currency format is applied cell by cell, only on detail rows;
                            // the zero rows written for transfers without details keep the default
                            // format.
                            ws.Cell(fila, 10).Style.NumberFormat.Format = "$ #,##0.00";
                            fila++;
                        }
                    }
                }
                // Column widths are fitted after all rows are written, so the widest value in each
                // column is taken into account.
                ws.Columns().AdjustToContents();
                wb.SaveAs(rutaTemp);
            }

            // The cast succeeds only on Windows; on any other platform it yields null, the
            // workbook stays in the cache folder, and no message is shown.
            var platformWindow = Application.Current?.MainPage?.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            if (platformWindow != null)
            {
                var windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(platformWindow);
                var picker = new Windows.Storage.Pickers.FileSavePicker();
                // A WinUI desktop picker must be tied to a window handle before it is shown.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);
                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
                picker.FileTypeChoices.Add("Archivo Excel", new List<string> { ".xlsx" });
                picker.SuggestedFileName = nombreArchivo;

                var archivoGuardado = await picker.PickSaveFileAsync();
                // The picker returns null when the user closes the dialog without choosing a file,
                // and nothing more is done.
                if (archivoGuardado != null)
                {
                    using var stream = File.OpenRead(rutaTemp);
                    using var targetStream = await archivoGuardado.OpenStreamForWriteAsync();
                    // Truncating first keeps an existing, longer file from keeping leftover bytes
                    // after the copy.
                    targetStream.SetLength(0);
                    await stream.CopyToAsync(targetStream);
                    await Application.Current.MainPage.DisplayAlert("Éxito", "El reporte de traspasos se guardó correctamente.", "OK");
                }
            }
        }
        catch (Exception ex)
        {
            // The check is repeated here because the exception can be thrown before or after the
            // page check in the try block.
            if (Application.Current?.MainPage != null)
                await Application.Current.MainPage.DisplayAlert("Error", $"Ocurrió un problema al exportar: {ex.Message}", "OK");
        }
    }
}
