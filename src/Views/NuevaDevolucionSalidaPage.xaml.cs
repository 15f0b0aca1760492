/*
 * Records a customer's return of sold goods against a sales note. BuscarNotaOriginalAsync finds
 * the sale in the current warehouse, totals the boxes and pieces each product already had returned
 * and builds one ItemDevolucionSalidaUI per sold line with those amounts. Each row clamps its
 * quantities to what remains and, on a change, asks the topmost modal page to recompute the total
 * through CalcularTotalGeneral. OnGuardarDevolucionClicked saves the header, reads it back for its
 * Id, saves one detail per non-zero row, adds the pieces back to stock, lowers the sale's pending
 * balance and closes the modal page.
 */
using System;
using System.Linq;
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

/// <summary>
/// Editable row for one sold line; boxes and pieces have separate limits, each being the sold
/// amount minus what was returned before.
/// </summary>
public class ItemDevolucionSalidaUI : System.ComponentModel.INotifyPropertyChanged
{
    private double _cantidadDevolverCajas;
    private double _cantidadDevolverPiezas;

    public int ProductoId { get; set; }
    public string CodigoProducto { get; set; }
    public string NombreProducto { get; set; }
    public decimal PrecioVentaCaja { get; set; }
    public decimal PrecioVentaUnidad { get; set; }
    public double PiezasPorCaja { get; set; }

    public double CantidadCajasOriginal { get; set; }
    public double CantidadPiezasOriginal { get; set; }
    
    public double CajasYaDevueltas { get; set; }
    public double PiezasYaDevueltas { get; set; }

    /// <summary>
    /// Limits apply per unit, not to total pieces, and never go below zero. Example: 5 boxes and 3
    /// pieces sold with 2 boxes returned earlier give limits of 3 boxes and 3 pieces; 2 boxes and 0
    /// pieces sold give a piece limit of 0, so no loose pieces can be returned from that line.
    /// </summary>
    public double MaxCajasDisponibles => Math.Max(0, CantidadCajasOriginal - CajasYaDevueltas);
    public double MaxPiezasDisponibles => Math.Max(0, CantidadPiezasOriginal - PiezasYaDevueltas);

    // Siempre mostramos lo que queda disponible para devolver (vendido - devuelto previamente)
    public string VendidoDisplay => $"{MaxCajasDisponibles} Cj / {MaxPiezasDisponibles} Pz disp. (Orig: {CantidadCajasOriginal}/{CantidadPiezasOriginal})";
    
    public double CantidadDevolverCajas
    {
        get => _cantidadDevolverCajas;
        set
        {
            // Example: with 3 boxes available, typing 7 keeps 3 and typing -1 keeps 0.
            double val = Math.Max(0, Math.Min(value, MaxCajasDisponibles));
            // A real change notifies, and so does a typed value that had to be clamped, so the
            // field shows the value kept; the same value typed again notifies nothing.
            if (_cantidadDevolverCajas != val || val != value)
            {
                _cantidadDevolverCajas = val;
                OnPropertyChanged(nameof(CantidadDevolverCajas));
                OnPropertyChanged(nameof(SubtotalDevolucion));
                
                // Actualizar el total global en la página
                if (Application.Current?.MainPage?.Navigation?.ModalStack.LastOrDefault() is NuevaDevolucionSalidaPage page)
                {
                    page.CalcularTotalGeneral();
                }
            }
        }
    }

    public double CantidadDevolverPiezas
    {
        get => _cantidadDevolverPiezas;
        set
        {
            // Same clamping as the box quantity, against the piece limit.
            double val = Math.Max(0, Math.Min(value, MaxPiezasDisponibles));
            if (_cantidadDevolverPiezas != val || val != value)
            {
                _cantidadDevolverPiezas = val;
                OnPropertyChanged(nameof(CantidadDevolverPiezas));
                OnPropertyChanged(nameof(SubtotalDevolucion));
                
                // Actualizar el total global en la página
                if (Application.Current?.MainPage?.Navigation?.ModalStack.LastOrDefault() is NuevaDevolucionSalidaPage page)
                {
                    page.CalcularTotalGeneral();
                }
            }
        }
    }

    /// <summary>
    /// Prices come straight from the sale line, per box and per unit, and are not derived from each
    /// other. Example: 1 box at 150 and 4 units at 15 give 210.
    /// </summary>
    public decimal SubtotalDevolucion => ((decimal)CantidadDevolverCajas * PrecioVentaCaja) + ((decimal)CantidadDevolverPiezas * PrecioVentaUnidad);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}


public partial class NuevaDevolucionSalidaPage : ContentPage
{
    private readonly Database _database;
    private readonly Almacen _almacen;
    /// <summary>
    /// Folio passed by the caller; when it is not empty, the search runs as soon as the page is
    /// created.
    /// </summary>
    private readonly string _folioSalidaPrevia;
    private Salida _salidaOriginal;
    private List<ItemDevolucionSalidaUI> _listaItemsUI = new();

    public NuevaDevolucionSalidaPage(Database database, Almacen almacen, string folioSalida)
    {
        InitializeComponent();
        _database = database;
        _almacen = almacen;
        _folioSalidaPrevia = folioSalida;

        if (!string.IsNullOrEmpty(_folioSalidaPrevia))
        {
            TxtFolioSalida.Text = _folioSalidaPrevia;
            // The search starts without being awaited, so the constructor returns at once and the
            // rows appear when loading finishes; errors are shown by the search's own catch.
            BuscarNotaOriginalAsync(_folioSalidaPrevia);
        }
    }

    private async void OnBuscarNotaClicked(object sender, EventArgs e)
    {
        string folioBusqueda = TxtFolioSalida.Text?.Trim();
        if (string.IsNullOrEmpty(folioBusqueda))
        {
            await DisplayAlert("Aviso", "Ingresa un folio de venta válido.", "OK");
            return;
        }

        await BuscarNotaOriginalAsync(folioBusqueda);
    }

    private async Task BuscarNotaOriginalAsync(string folio)
    {
        try
        {
            var ventasDelAlmacen = await _database.GetSalidasPorAlmacenAsync(_almacen.Id);
            // Only this warehouse's sales are searched; the match ignores case and the first hit
            // wins.
            _salidaOriginal = ventasDelAlmacen.FirstOrDefault(s => s.FolioNota.Equals(folio, StringComparison.OrdinalIgnoreCase));

            if (_salidaOriginal == null)
            {
                await DisplayAlert("Error", "No se encontró ninguna venta con ese folio en este almacén.", "OK");
                return;
            }

            // Shows the sale total and the balance still owed next to the customer name.
            LblDatosCliente.Text = $"Cliente: {_salidaOriginal.ClienteNombre} (Total Venta: {_salidaOriginal.Total:C2} | Debe: {_salidaOriginal.SaldoPendiente:C2})";
            LblDatosCliente.IsVisible = true;

            var productosVendidos = await _database.GetSalidaDetallesAsync(_salidaOriginal.Id);
            
            var todasLasDevoluciones = await _database.GetDevolucionesSalidaAsync();
            // All stored returns are read and filtered here to those made against this sale.
            var devolucionesDeEstaNota = todasLasDevoluciones.Where(d => d.SalidaOriginalId == _salidaOriginal.Id).ToList();

            // Totals per product id, kept as boxes and pieces separately. Example: earlier returns
            // of 1 box and of 1 box plus 3 pieces for one product give (2, 3).
            var devueltasPorProducto = new Dictionary<int, (double Cajas, double Piezas)>();
            foreach (var dev in devolucionesDeEstaNota)
            {
                var detallesDev = await _database.GetDevolucionSalidaDetallesAsync(dev.Id);
                foreach (var dd in detallesDev)
                {
                    if (!devueltasPorProducto.ContainsKey(dd.ProductoId))
                        devueltasPorProducto[dd.ProductoId] = (0, 0);
                        
                    var actual = devueltasPorProducto[dd.ProductoId];
                    devueltasPorProducto[dd.ProductoId] = (actual.Cajas + dd.CantidadDevueltaCajas, actual.Piezas + dd.CantidadDevueltaPiezas);
                }
            }

            // The rows are rebuilt on each search, so rows from a previous note are dropped.
            _listaItemsUI.Clear();
            foreach (var itemVendido in productosVendidos)
            {
                double cajasYaDev = 0;
                double piezasYaDev = 0;

                if (devueltasPorProducto.ContainsKey(itemVendido.ProductoId))
                {
                    cajasYaDev = devueltasPorProducto[itemVendido.ProductoId].Cajas;
                    piezasYaDev = devueltasPorProducto[itemVendido.ProductoId].Piezas;
                }

                _listaItemsUI.Add(new ItemDevolucionSalidaUI
                {
                    ProductoId = itemVendido.ProductoId,
                    CodigoProducto = itemVendido.CodigoProducto,
                    NombreProducto = itemVendido.NombreProducto,
                    PrecioVentaCaja = itemVendido.PrecioVentaCaja,
                    PrecioVentaUnidad = itemVendido.PrecioVentaUnidad,
                    PiezasPorCaja = itemVendido.PiezasPorCaja > 0 ? itemVendido.PiezasPorCaja : 1,
                    CantidadCajasOriginal = itemVendido.CantidadCajas,
                    CantidadPiezasOriginal = itemVendido.CantidadPiezas,
                    CajasYaDevueltas = cajasYaDev,
                    PiezasYaDevueltas = piezasYaDev
                });
            }

            ListaProductosDevolucion.ItemsSource = _listaItemsUI;
            // Resets the total label to the sum of the fresh rows, which start at zero.
            CalcularTotalGeneral();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "No se pudo cargar la nota: " + ex.Message, "OK");
        }
    }

    public void CalcularTotalGeneral()
    {
        decimal total = _listaItemsUI.Sum(i => i.SubtotalDevolucion);
        LblTotalDevolucion.Text = total.ToString("C2");
    }

    private async void OnGuardarDevolucionClicked(object sender, EventArgs e)
    {
        if (_salidaOriginal == null || _listaItemsUI.Count == 0)
        {
            await DisplayAlert("Aviso", "Primero busca una nota de salida válida.", "OK");
            return;
        }

        // The total is taken from the rows again, not from the label text.
        decimal totalDevolucion = _listaItemsUI.Sum(i => i.SubtotalDevolucion);
        if (totalDevolucion <= 0)
        {
            await DisplayAlert("Aviso", "Debes indicar al menos un producto a devolver.", "OK");
            return;
        }

        foreach (var item in _listaItemsUI)
        {
            if (item.CantidadDevolverCajas != 0 || item.CantidadDevolverPiezas != 0)
            {
                // Boxes and pieces are compared separately with the limits the rows were built
                // with.
                if (item.CantidadDevolverCajas > item.MaxCajasDisponibles || item.CantidadDevolverPiezas > item.MaxPiezasDisponibles)
                {
                    await DisplayAlert("Error", $"Estás intentando devolver más de lo disponible pendiente para '{item.NombreProducto}'.", "OK");
                    return;
                }
            }
        }

        try
        {
            var devolucion = new DevolucionSalida
            {
                AlmacenId = _almacen.Id,
                SalidaOriginalId = _salidaOriginal.Id,
                FolioDevolucion = $"DEV-VTA-{DateTime.Now:yyMMddHHmm}",
                FolioSalidaOriginal = _salidaOriginal.FolioNota,
                ClienteNombre = _salidaOriginal.ClienteNombre,
                Fecha = DateTime.Now,
                TotalDevolucion = totalDevolucion,
                Motivo = TxtMotivo.Text ?? "No especificado"
            };
            await _database.SaveDevolucionSalidaAsync(devolucion);

            var devs = await _database.GetDevolucionesSalidaAsync();
            // The new header's Id is found by reading all returns back and taking the highest Id
            // with the same folio; when none matches, the lines get 0.
            var nuevaDev = devs.OrderByDescending(d => d.Id).FirstOrDefault(d => d.FolioDevolucion == devolucion.FolioDevolucion);
            int devId = nuevaDev?.Id ?? 0;

            foreach (var item in _listaItemsUI)
            {
                if (item.CantidadDevolverCajas != 0 || item.CantidadDevolverPiezas != 0)
                {
                    var detDev = new DevolucionSalidaDetalle
                    {
                        DevolucionSalidaId = devId,
                        ProductoId = item.ProductoId,
                        CodigoProducto = item.CodigoProducto,
                        NombreProducto = item.NombreProducto,
                        CantidadDevueltaCajas = item.CantidadDevolverCajas,
                        CantidadDevueltaPiezas = item.CantidadDevolverPiezas,
                        SubtotalDevuelto = item.SubtotalDevolucion
                    };
                    await _database.SaveDevolucionSalidaDetalleAsync(detDev);

                    // Re-inyectar inventario físico
                    double pzasPorCaja = item.PiezasPorCaja > 0 ? item.PiezasPorCaja : 1;
                    var invItem = await _database.GetInventarioItemAsync(_almacen.Id, item.ProductoId);
                    // Without an inventory row the detail is still saved, but no stock is added
                    // back.
                    if (invItem != null)
                    {
                        double stockActualTotalPiezas = (invItem.StockPaquetes * pzasPorCaja) + invItem.StockPiezas;
                        double devueltoTotalPiezas = (item.CantidadDevolverCajas * pzasPorCaja) + item.CantidadDevolverPiezas;
                        
                        double nuevoStockTotalPiezas = stockActualTotalPiezas + devueltoTotalPiezas;
                        
                        // Example: at 12 per box, a stock of 1 box and 5 pieces is 17; returning 1
                        // box and 8 pieces (20) gives 37, stored as 3 boxes and 1 piece.
                        invItem.StockPaquetes = Math.Floor(nuevoStockTotalPiezas / pzasPorCaja);
                        invItem.StockPiezas = nuevoStockTotalPiezas % pzasPorCaja;
                        
                        await _database.SaveInventarioItemAsync(invItem);
                    }
                }
            }

            // ✅ ACTUALIZAR DEUDA DEL CLIENTE (Abona deuda y protege de saldos negativos)
            _salidaOriginal.SaldoPendiente = Math.Max(0, _salidaOriginal.SaldoPendiente - totalDevolucion);
            
            // Si el saldo queda en 0 exacto, marcar como pagada la nota
            if (_salidaOriginal.SaldoPendiente <= 0) 
            {
                _salidaOriginal.SaldoPendiente = 0;
                _salidaOriginal.EstadoPago = "Pagada";
            }
            
            // Saving the sale keeps its remaining balance in step with the returns recorded
            // against it.
            await _database.SaveSalidaAsync(_salidaOriginal);

            await DisplayAlert("Éxito", $"Devolución registrada correctamente. Se abonaron {totalDevolucion:C2} al saldo pendiente del cliente.", "OK");
            // The page closes only after every write finished; an exception keeps it open and
            // shows the message.
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Problema al guardar: " + ex.Message, "OK");
        }
    }

    private async void OnCancelarClicked(object sender, EventArgs e)
    {
        // Leaves the page without saving anything.
        await Navigation.PopModalAsync();
    }
}
