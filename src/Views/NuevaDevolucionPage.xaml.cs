/*
 * Records a return of bought goods to a supplier against an entry note. OnBuscarNotaClicked finds
 * the entry by folio in the current warehouse and fills the list with one DevolucionItemUI per
 * entry line, each row calling ActualizarTotal back when its quantities change.
 * OnGuardarDevolucionClicked checks every non-zero row against what was bought minus earlier
 * returns and against current stock. It then saves the return header, its lines, the lowered stock
 * and the entry's reduced pending balance, and closes the modal page. Boxes are turned into pieces
 * with PiezasPorCaja, using 1 when that is not positive.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;
using System.Collections.ObjectModel;

namespace Sistemainventario.Views;

/// <summary>
/// Editable row for one entry line; it exposes the line's fields for display and recomputes its
/// return subtotal whenever either quantity changes.
/// </summary>
public class DevolucionItemUI : System.ComponentModel.INotifyPropertyChanged
{
    private double _cantidadDevolverCajas;
    private double _cantidadDevolverPiezas;

    public EntradaDetalle DetalleOriginal { get; set; } = null!;
    public string NombreProducto => DetalleOriginal.NombreProducto;
    public decimal CostoCaja => DetalleOriginal.CostoCaja;
    /// <summary>
    /// Example: a line bought as 4 boxes and 6 loose pieces shows "4 cjs / 6 pzas".
    /// </summary>
    public string CompradoDisplay => $"{DetalleOriginal.Cantidad} cjs / {DetalleOriginal.UnidadesSueltas} pzas";
    
    public double CantidadDevolverCajas
    {
        get => _cantidadDevolverCajas;
        set
        {
            // A negative amount is kept at zero, so a line can only send goods back.
            _cantidadDevolverCajas = Math.Max(0, value);
            NotificarCambios();
        }
    }

    public double CantidadDevolverPiezas
    {
        get => _cantidadDevolverPiezas;
        set
        {
            // Same zero floor as the box quantity.
            _cantidadDevolverPiezas = Math.Max(0, value);
            NotificarCambios();
        }
    }

    public decimal SubtotalDevolucion
    {
        get
        {
            // A row with no line attached is worth zero.
            if (DetalleOriginal == null) return 0;
            decimal costoCaja = DetalleOriginal.CostoCaja;
            double pzasPorCaja = DetalleOriginal.PiezasPorCaja > 0 ? DetalleOriginal.PiezasPorCaja : 1;
            // The piece cost is the box cost split evenly. Example: a box cost of 120 with 12
            // pieces per box gives 10 per piece, so returning 2 boxes and 3 pieces gives 240 + 30
            // = 270.
            decimal costoPieza = costoCaja / (decimal)pzasPorCaja;

            return (costoCaja * (decimal)CantidadDevolverCajas) + (costoPieza * (decimal)CantidadDevolverPiezas);
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void NotificarCambios()
    {
        // All three are raised on any change, since the subtotal depends on both quantities; the
        // callback then updates the page total.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CantidadDevolverCajas)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CantidadDevolverPiezas)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SubtotalDevolucion)));
        OnCantidadesCambiadas?.Invoke();
    }
    
    /// <summary>
    /// The page sets this to ActualizarTotal; in its object initializer the callback is assigned
    /// after the zero quantities, so those first assignments do not call back.
    /// </summary>
    public Action? OnCantidadesCambiadas { get; set; }
}

public partial class NuevaDevolucionPage : ContentPage
{
    private readonly Database _database;
    private readonly Almacen _almacen;
    private Entrada _entradaOriginal;
    
    /// <summary>
    /// The same collection instance stays bound as ItemsSource; searches clear and refill it
    /// instead of replacing it.
    /// </summary>
    private ObservableCollection<DevolucionItemUI> _itemsDevolucion = new ObservableCollection<DevolucionItemUI>();

    public NuevaDevolucionPage(Database database, Almacen almacen, string folioAuto = "")
    {
        InitializeComponent();
        _database = database;
        _almacen = almacen;
        
        ListaProductosDevolucion.ItemsSource = _itemsDevolucion;

        if (!string.IsNullOrEmpty(folioAuto))
        {
            TxtFolioEntrada.Text = folioAuto;
            // The handler is async void, so the constructor returns at its first await and the
            // rows appear once the database answers.
            OnBuscarNotaClicked(null, null); // Búsqueda automática al abrir
        }
    }

    private async void OnBuscarNotaClicked(object sender, EventArgs e)
    {
        string folio = TxtFolioEntrada.Text?.Trim();
        if (string.IsNullOrWhiteSpace(folio))
        {
            await DisplayAlert("Aviso", "Ingresa el folio de la entrada a buscar.", "OK");
            return;
        }

        var entradas = await _database.GetEntradasAsync() ?? new List<Entrada>();
        // The folio match ignores case and is limited to this warehouse; if several entries share
        // the folio, the first one returned wins.
        _entradaOriginal = entradas.FirstOrDefault(ent => ent.FolioInterno.Equals(folio, StringComparison.OrdinalIgnoreCase) && ent.AlmacenId == _almacen.Id);

        if (_entradaOriginal == null)
        {
            await DisplayAlert("No encontrada", "No existe una nota con ese folio en este almacén.", "OK");
            return;
        }

        LblDatosProveedor.Text = "Proveedor: " + _entradaOriginal.Proveedor;
        LblDatosProveedor.IsVisible = true;

        var detalles = await _database.GetEntradaDetallesAsync(_entradaOriginal.Id) ?? new List<EntradaDetalle>();
        // Clearing first lets a new search replace the rows of a previous one.
        _itemsDevolucion.Clear();
        
        foreach (var det in detalles)
        {
            _itemsDevolucion.Add(new DevolucionItemUI 
            { 
                DetalleOriginal = det,
                CantidadDevolverCajas = 0, 
                CantidadDevolverPiezas = 0,
                OnCantidadesCambiadas = ActualizarTotal
            });
        }
        
        // Needed because the rows' callbacks were not yet wired when their zero quantities were
        // set.
        ActualizarTotal();
    }

    private void ActualizarTotal()
    {
        decimal total = _itemsDevolucion.Sum(i => i.SubtotalDevolucion);
        // "C2" formats the total as currency of the current culture with two decimals.
        LblTotalDevolucion.Text = total.ToString("C2");
    }

    private async void OnGuardarDevolucionClicked(object sender, EventArgs e)
    {
        if (_entradaOriginal == null || _itemsDevolucion.Count == 0)
        {
            await DisplayAlert("Aviso", "Primero busca una nota de entrada válida.", "OK");
            return;
        }

        // The total is taken from the rows again, not from the label text.
        decimal totalDevolucion = _itemsDevolucion.Sum(i => i.SubtotalDevolucion);
        if (totalDevolucion <= 0)
        {
            await DisplayAlert("Aviso", "Debes indicar al menos un producto a devolver.", "OK");
            return;
        }

        // Earlier returns of this note count against what was bought, so the same goods cannot be
        // sent back twice. Their lines are read once for every row below.
        var yaDevueltos = new List<DevolucionEntradaDetalle>();
        foreach (var dev in (await _database.GetDevolucionesEntradaAsync()).Where(d => d.EntradaOriginalId == _entradaOriginal.Id))
            yaDevueltos.AddRange(await _database.GetDevolucionEntradaDetallesAsync(dev.Id));

        // Every row is checked before anything is written, so one failing row cancels the whole
        // return with no data saved.
        foreach (var item in _itemsDevolucion)
        {
            // The row keeps quantities at zero or above. Only lines with a non-zero amount are
            // checked and saved.
            if (item.CantidadDevolverCajas != 0 || item.CantidadDevolverPiezas != 0)
            {
                double pzasPorCaja = item.DetalleOriginal.PiezasPorCaja > 0 ? item.DetalleOriginal.PiezasPorCaja : 1;
                double totalPzasDevolver = (item.CantidadDevolverCajas * pzasPorCaja) + item.CantidadDevolverPiezas;
                double maxPzasOriginales = (item.DetalleOriginal.Cantidad * pzasPorCaja) + item.DetalleOriginal.UnidadesSueltas;
                // Earlier returned boxes are turned into pieces with this line's current pieces
                // per box. Example: at 12 per box, 3 boxes and 4 pieces bought make 40; 1 box
                // returned earlier makes 12; 28 remain, so asking for 2 boxes and 5 pieces (29) is
                // rejected.
                double pzasYaDevueltas = yaDevueltos.Where(d => d.ProductoId == item.DetalleOriginal.ProductoId).Sum(d => (d.CantidadDevueltaCajas * pzasPorCaja) + d.CantidadDevueltaPiezas);

                if (totalPzasDevolver > maxPzasOriginales - pzasYaDevueltas)
                {
                    await DisplayAlert("Error", $"No puedes devolver más de lo que compraste de '{item.NombreProducto}'.", "OK");
                    return; 
                }

                var stockActual = await _database.GetInventarioItemAsync(_almacen.Id, item.DetalleOriginal.ProductoId);
                // A product with no inventory row counts as zero stock, which rejects any return
                // of it.
                double stockTotalPzasActual = (stockActual?.StockPaquetes ?? 0) * pzasPorCaja + (stockActual?.StockPiezas ?? 0);

                if (totalPzasDevolver > stockTotalPzasActual)
                {
                    await DisplayAlert("Stock Insuficiente", $"No puedes devolver {totalPzasDevolver} piezas de '{item.NombreProducto}' porque ya se vendieron o no hay suficientes en el almacén.", "OK");
                    return;
                }
            }
        }

        try
        {
            var devolucion = new DevolucionEntrada
            {
                AlmacenId = _almacen.Id,
                EntradaOriginalId = _entradaOriginal.Id,
                FolioDevolucion = $"DEV-{DateTime.Now:yyMMddHHmm}",
                FolioEntradaOriginal = _entradaOriginal.FolioInterno,
                Proveedor = _entradaOriginal.Proveedor,
                Fecha = DateTime.Now,
                TotalDevolucion = totalDevolucion,
                Motivo = TxtMotivo.Text ?? "No especificado"
            };
            
            await _database.SaveDevolucionEntradaAsync(devolucion);

            foreach (var item in _itemsDevolucion)
            {
                if (item.CantidadDevolverCajas != 0 || item.CantidadDevolverPiezas != 0)
                {
                    var detalleDev = new DevolucionEntradaDetalle
                    {
                        DevolucionEntradaId = devolucion.Id,
                        ProductoId = item.DetalleOriginal.ProductoId,
                        CodigoProducto = item.DetalleOriginal.CodigoProducto,
                        NombreProducto = item.NombreProducto,
                        CantidadDevueltaCajas = item.CantidadDevolverCajas,
                        CantidadDevueltaPiezas = item.CantidadDevolverPiezas,
                        SubtotalDevuelto = item.SubtotalDevolucion
                    };
                    await _database.SaveDevolucionEntradaDetalleAsync(detalleDev);

                    double pzasPorCaja = item.DetalleOriginal.PiezasPorCaja > 0 ? item.DetalleOriginal.PiezasPorCaja : 1;
                    
                    var inventarioActual = await _database.GetInventarioItemAsync(_almacen.Id, item.DetalleOriginal.ProductoId);
                    
                    // Stock is worked in pieces and split back into boxes and loose pieces.
                    // Example: at 12 per box, 3 boxes and 5 pieces make 41; returning 1 box and 2
                    // pieces (14) leaves 27, stored as 2 boxes and 3 pieces.
                    double stockTotalPzas = (inventarioActual.StockPaquetes * pzasPorCaja) + inventarioActual.StockPiezas;
                    double pzasRetirar = (item.CantidadDevolverCajas * pzasPorCaja) + item.CantidadDevolverPiezas;
                    
                    double nuevoStockTotal = stockTotalPzas - pzasRetirar;

                    inventarioActual.StockPaquetes = Math.Floor(nuevoStockTotal / pzasPorCaja);
                    inventarioActual.StockPiezas = nuevoStockTotal % pzasPorCaja;

                    await _database.SaveInventarioItemAsync(inventarioActual);
                }
            }
            
            // Example: a pending balance of 500 and a return of 270 leave 230; a return of 600
            // would give -100, which is set to 0 and marks the entry paid.
            _entradaOriginal.SaldoPendiente -= totalDevolucion;
            
            if (_entradaOriginal.SaldoPendiente <= 0)
            {
                _entradaOriginal.SaldoPendiente = 0;
                _entradaOriginal.EstadoPago = "Pagada";
            }
            
            await _database.SaveEntradaAsync(_entradaOriginal);

            await DisplayAlert("Éxito", $"Devolución registrada correctamente. Se abonaron {totalDevolucion:C2} a tu cuenta por pagar.", "OK");
            // The page closes only after every write succeeded; any exception keeps it open and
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
        await Navigation.PopModalAsync(); 
    }
}
