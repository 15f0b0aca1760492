/*
 * Builds a stock ledger for one product in one warehouse and can export it to Excel. CargarKardex
 * gathers purchases, sales, their cancellations, customer returns, supplier returns and approved
 * or completed transfers into MovimientoKardex rows. It sorts them oldest first to compute a
 * running balance in pieces, shown as whole boxes plus loose pieces. It then keeps them newest
 * first in _movimientosActuales for the list and the export. The export writes a workbook to the
 * cache folder, then copies it to a path chosen in a Windows save dialog.
 */
using ClosedXML.Excel;
using Microsoft.Maui.Controls;
using Sistemainventario.Data;
using Sistemainventario.Models;
using Sistemainventario.Views;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Sistemainventario.Views;

public partial class KardexPage : ContentPage
{
    /// <summary>
    /// Set once in the constructor; the product and warehouse scope every query and filter in
    /// CargarKardex.
    /// </summary>
    private readonly Database _database;
    private readonly int _almacenId;
    private readonly string _nombreAlmacen;
    private readonly InventarioItem _itemInventario;

    /// <summary>
    /// Starts empty so the export's "no movements" check works before any load. It is replaced only
    /// after a load succeeds, and a failed load keeps the previous rows.
    /// </summary>
    private List<MovimientoKardex> _movimientosActuales = new();

    public KardexPage(Database database, InventarioItem item, int almacenId, string nombreAlmacen)
    {
        InitializeComponent();
        _database = database;
        _itemInventario = item;
        _almacenId = almacenId;
        _nombreAlmacen = nombreAlmacen;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        LblProductoInfo.Text = $"{_itemInventario.Nombre} (SKU: {_itemInventario.Codigo})";
        LblAlmacenInfo.Text = $"Almacén: {_nombreAlmacen}";

        // Reloads on every appearance, so returning to the page rebuilds the whole ledger from the
        // database.
        await CargarKardex();
    }

    private async Task CargarKardex()
    {
        try
        {
            var entradasDb = await _database.GetHistorialEntradasAsync(_almacenId, _itemInventario.ProductoId);
            var salidasDb = await _database.GetHistorialSalidasAsync(_almacenId, _itemInventario.ProductoId);
            // A null result from any of these three calls is treated as an empty list. These fetch
            // every record, and the code below filters them in memory by warehouse or state.
            var todasDevsEntrada = await _database.GetDevolucionesEntradaAsync() ?? new List<DevolucionEntrada>();
            var todasDevsSalida = await _database.GetDevolucionesSalidaAsync() ?? new List<DevolucionSalida>();
            var todosTraspasos = await _database.GetTraspasosAsync() ?? new List<Traspaso>();

            var listaMovimientos = new List<MovimientoKardex>();

            foreach (var (entrada, det) in entradasDb)
            {
                listaMovimientos.Add(new MovimientoKardex
                {
                    Fecha = entrada.Fecha,
                    Folio = $"Folio: {entrada.Id:D4}",
                    Tipo = "Compra / Entrada",
                    ColorTipo = "#107C41",
                    CajasIn = det.Cantidad,
                    PiezasIn = det.UnidadesSueltas,
                    CajasOut = 0,
                    PiezasOut = 0
                });

                // A cancelled purchase keeps its original row and adds a reversing outflow. It is
                // stamped one second later so the date sort places it right after the purchase.
                if (entrada.Estado == "Cancelada")
                {
                    listaMovimientos.Add(new MovimientoKardex
                    {
                        Fecha = entrada.Fecha.AddSeconds(1),
                        Folio = $"Folio: {entrada.Id:D4}",
                        Tipo = "Entrada Cancelada",
                        ColorTipo = "Gray",
                        CajasIn = 0,
                        PiezasIn = 0,
                        CajasOut = det.Cantidad,
                        PiezasOut = det.UnidadesSueltas
                    });
                }
            }

            foreach (var (salida, det) in salidasDb)
            {
                listaMovimientos.Add(new MovimientoKardex
                {
                    Fecha = salida.Fecha,
                    Folio = salida.FolioNota,
                    Tipo = "Venta / Salida",
                    ColorTipo = "#EF4444",
                    CajasIn = 0,
                    PiezasIn = 0,
                    CajasOut = det.CantidadCajas,
                    PiezasOut = det.CantidadPiezas
                });

                // Mirrors the purchase case: a cancelled sale adds back its boxes and pieces one
                // second after the sale.
                if (salida.Estado == "Cancelada")
                {
                    listaMovimientos.Add(new MovimientoKardex
                    {
                        Fecha = salida.Fecha.AddSeconds(1),
                        Folio = salida.FolioNota,
                        Tipo = "Venta Cancelada",
                        ColorTipo = "Gray",
                        CajasIn = det.CantidadCajas,
                        PiezasIn = det.CantidadPiezas,
                        CajasOut = 0,
                        PiezasOut = 0
                    });
                }
            }

            foreach (var dev in todasDevsSalida.Where(d => d.AlmacenId == _almacenId))
            {
                // One detail query runs per return in this warehouse. Only the first detail line
                // for the product is counted, so a second line for the same product in one
                // document is not added.
                var det = (await _database.GetDevolucionSalidaDetallesAsync(dev.Id)).FirstOrDefault(d => d.ProductoId == _itemInventario.ProductoId);
                if (det != null)
                {
                    listaMovimientos.Add(new MovimientoKardex
                    {
                        Fecha = dev.Fecha,
                        Folio = dev.FolioDevolucion,
                        Tipo = "Devolución Cliente",
                        ColorTipo = "#0078D4",
                        CajasIn = det.CantidadDevueltaCajas,
                        PiezasIn = det.CantidadDevueltaPiezas,
                        CajasOut = 0,
                        PiezasOut = 0
                    });
                }
            }

            foreach (var dev in todasDevsEntrada.Where(d => d.AlmacenId == _almacenId))
            {
                var det = (await _database.GetDevolucionEntradaDetallesAsync(dev.Id)).FirstOrDefault(d => d.ProductoId == _itemInventario.ProductoId);
                if (det != null)
                {
                    listaMovimientos.Add(new MovimientoKardex
                    {
                        Fecha = dev.Fecha,
                        Folio = dev.FolioDevolucion,
                        Tipo = "Devolución Proveedor",
                        ColorTipo = "#D97706",
                        CajasIn = 0,
                        PiezasIn = 0,
                        CajasOut = det.CantidadDevueltaCajas,
                        PiezasOut = det.CantidadDevueltaPiezas
                    });
                }
            }

            // Only transfers in these two states count. A transfer whose origin and destination
            // both equal this warehouse produces both an outflow and an inflow row.
            foreach (var traspaso in todosTraspasos.Where(t => t.Estado == "Completado" || t.Estado == "Aprobado"))
            {
                var det = (await _database.GetTraspasoDetallesAsync(traspaso.Id)).FirstOrDefault(d => d.ProductoId == _itemInventario.ProductoId);
                if (det != null)
                {
                    if (traspaso.AlmacenOrigenId == _almacenId)
                    {
                        listaMovimientos.Add(new MovimientoKardex
                        {
                            Fecha = traspaso.Fecha,
                            Folio = traspaso.FolioInterno,
                            Tipo = $"Traspaso Salida ➔ {traspaso.NombreAlmacenDestino}",
                            ColorTipo = "#EF4444",
                            CajasIn = 0,
                            PiezasIn = 0,
                            CajasOut = det.Cantidad,
                            PiezasOut = det.UnidadesSueltas
                        });
                    }
                    if (traspaso.AlmacenDestinoId == _almacenId)
                    {
                        listaMovimientos.Add(new MovimientoKardex
                        {
                            Fecha = traspaso.Fecha,
                            Folio = traspaso.FolioInterno,
                            Tipo = $"Traspaso Entrada ➔ {traspaso.NombreAlmacenOrigen}",
                            ColorTipo = "#107C41",
                            CajasIn = det.Cantidad,
                            PiezasIn = det.UnidadesSueltas,
                            CajasOut = 0,
                            PiezasOut = 0
                        });
                    }
                }
            }

            // The balance needs chronological order. OrderBy is stable, so rows with equal dates
            // keep the order they were added in: purchases, sales, returns, then transfers.
            listaMovimientos = listaMovimientos.OrderBy(m => m.Fecha).ToList();
            double piezasPorCaja = await ObtenerPiezasPorCaja();
            double saldoPiezasTotales = 0;

            foreach (var mov in listaMovimientos)
            {
                // Everything is converted to pieces before summing. With 12 pieces per box, 2
                // boxes and 5 pieces in is 29 pieces, and a later 1 box and 10 pieces out is 22,
                // leaving 7.
                double piezasEntrada = (mov.CajasIn * piezasPorCaja) + mov.PiezasIn;
                double piezasSalida = (mov.CajasOut * piezasPorCaja) + mov.PiezasOut;

                saldoPiezasTotales += piezasEntrada;
                saldoPiezasTotales -= piezasSalida;

                // For 7 pieces with 12 per box, this gives 0 boxes and 7 pieces. If the balance
                // goes negative, Floor rounds down while % keeps the sign: -5 gives -1 boxes and
                // -5 pieces.
                mov.SaldoCajas = Math.Floor(saldoPiezasTotales / piezasPorCaja);
                mov.SaldoPiezas = saldoPiezasTotales % piezasPorCaja;
            }

            // Stored newest first for display, and the export uses this same order.
            _movimientosActuales = listaMovimientos.OrderByDescending(m => m.Fecha).ToList();
            ListaMovimientos.ItemsSource = _movimientosActuales;
        }
        catch (Exception ex)
        {
            // Any failure in a query or the calculation shows a message and leaves the list
            // unchanged.
            await DisplayAlert("Error", "No se pudo cargar el Kardex: " + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Returns the product's Contenido when it is positive, otherwise 1. This keeps the balance
    /// division and modulo off zero; with 1, each box counts as one piece.
    /// </summary>
    private async Task<double> ObtenerPiezasPorCaja()
    {
        var producto = await _database.GetProductoAsync(_itemInventario.ProductoId);
        if (producto != null && producto.Contenido > 0) return producto.Contenido;
        return 1;
    }

    private async void OnCerrarClicked(object sender, EventArgs e)
    {
        // The page is closed by popping the modal stack, so it is expected to be shown modally.
        await Navigation.PopModalAsync();
    }

    private async void OnExportarExcelClicked(object sender, EventArgs e)
    {
        // Alerts go through the application's main page rather than this page, and nothing is
        // written when there are no rows.
        if (_movimientosActuales == null || !_movimientosActuales.Any())
        {
            if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Aviso", "No hay movimientos para exportar.", "OK");
            return;
        }

        try
        {
            // The name uses the product code and today's date as ddMMyyyy; a second export on the
            // same day reuses the same cache path and overwrites it.
            string fileName = $"Kardex_{_itemInventario.Codigo}_{DateTime.Now:ddMMyyyy}.xlsx";
            string tempPath = System.IO.Path.Combine(FileSystem.CacheDirectory, fileName);

            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Movimientos");
                worksheet.Cell(1, 1).Value = "Fecha";
                worksheet.Cell(1, 2).Value = "Folio";
                worksheet.Cell(1, 3).Value = "Movimiento";
                worksheet.Cell(1, 4).Value = "Entrada (Cj)";
                worksheet.Cell(1, 5).Value = "Entrada (Pz)";
                worksheet.Cell(1, 6).Value = "Salida (Cj)";
                worksheet.Cell(1, 7).Value = "Salida (Pz)";
                worksheet.Cell(1, 8).Value = "Saldo Cajas";
                worksheet.Cell(1, 9).Value = "Saldo Piezas";

                var headerRange = worksheet.Range("A1:I1");
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1E293B");
                headerRange.Style.Font.FontColor = XLColor.White;

                int r = 2;
                foreach (var mov in _movimientosActuales)
                {
                    // The date is written as formatted text, not as a date value.
                    worksheet.Cell(r, 1).Value = mov.Fecha.ToString("dd/MM/yyyy HH:mm");
                    worksheet.Cell(r, 2).Value = mov.Folio;
                    worksheet.Cell(r, 3).Value = mov.Tipo;
                    // Zero or negative quantities are written as empty cells, so only the side of
                    // the movement that applies shows a number.
                    worksheet.Cell(r, 4).Value = mov.CajasIn > 0 ? mov.CajasIn : "";
                    worksheet.Cell(r, 5).Value = mov.PiezasIn > 0 ? mov.PiezasIn : "";
                    worksheet.Cell(r, 6).Value = mov.CajasOut > 0 ? mov.CajasOut : "";
                    worksheet.Cell(r, 7).Value = mov.PiezasOut > 0 ? mov.PiezasOut : "";
                    worksheet.Cell(r, 8).Value = mov.SaldoCajas;
                    worksheet.Cell(r, 9).Value = mov.SaldoPiezas;
                    r++;
                }
                worksheet.Columns().AdjustToContents();
                workbook.SaveAs(tempPath);
            }

            // The save dialog is used only when the platform window is a WinUI Window. Otherwise
            // the workbook stays in the cache and no message is shown.
            var window = Microsoft.Maui.Controls.Application.Current?.MainPage?.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            if (window != null)
            {
                var windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(window);
                var savePicker = new Windows.Storage.Pickers.FileSavePicker();
                // A desktop FileSavePicker must be tied to a window handle before it is shown.
                WinRT.Interop.InitializeWithWindow.Initialize(savePicker, windowHandle);
                savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
                savePicker.FileTypeChoices.Add("Archivo Excel", new List<string>() { ".xlsx" });
                savePicker.SuggestedFileName = fileName;

                Windows.Storage.StorageFile file = await savePicker.PickSaveFileAsync();
                // A cancelled dialog returns null, and then nothing is copied and no message
                // appears.
                if (file != null)
                {
                    using (var stream = System.IO.File.OpenRead(tempPath))
                    using (var writeStream = await file.OpenStreamForWriteAsync())
                    {
                        // Truncates the chosen file first, so bytes from a longer file that was
                        // there before do not remain after the copy.
                        writeStream.SetLength(0);
                        await stream.CopyToAsync(writeStream);
                    }
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Éxito", "El Kardex se exportó correctamente.", "OK");
                }
            }
        }
        catch (Exception ex)
        {
            if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error", "Ocurrió un problema: " + ex.Message, "OK");
        }
    }
}
