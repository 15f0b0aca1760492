/*
 * Builds a purchase entry note for one warehouse. On appearing, the page loads the products that
 * already have inventory rows in that warehouse, proposes a folio and loads the suppliers. The
 * user drags catalog products onto the note, and each line's subtotal feeds the total label.
 * Typing a supplier shows suggestions, and tapping one narrows the catalog to that supplier's
 * products. Saving checks the supplier and that the note has lines, then writes the header and its
 * lines in one transaction and closes the modal page.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;
using System.Collections.ObjectModel;

namespace Sistemainventario.Views;

public partial class NuevaEntradaPage : ContentPage
{
    private readonly Database _database;
    private readonly Almacen _almacen;
    /// <summary>
    /// Holds only products stocked in this warehouse; every search and supplier filter works on
    /// this list without querying the database again.
    /// </summary>
    private List<Producto> _catalogoCompleto = new();
    /// <summary>
    /// Bound once in the constructor and never replaced, so adds and removes appear in ListaNota
    /// directly.
    /// </summary>
    private ObservableCollection<ItemNotaUI> _itemsNota = new();
    private List<Proveedor> _proveedoresCatalogo = new();
    /// <summary>
    /// Set only by tapping a suggestion; while non-null its name takes precedence over the typed
    /// text when saving.
    /// </summary>
    private Proveedor? _proveedorSeleccionado;
    /// <summary>
    /// Raised while code writes into the supplier box, so the TextChanged handler does not clear
    /// the selection just made.
    /// </summary>
    private bool _seleccionandoManualmente = false;

    public NuevaEntradaPage(Database database, Almacen almacen)
    {
        InitializeComponent();
        _database = database;
        _almacen = almacen;

        LblNombreAlmacen.Text = $"Ingresando a: {almacen.Nombre}";
        ListaNota.ItemsSource = _itemsNota;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance and resets ListaCatalogo to the full catalog, whatever text the
        // search box still holds.
        await CargarCatalogo();
        await GenerarFolioSistema();

        var provs = await _database.GetProveedoresAsync();
        _proveedoresCatalogo = provs ?? new List<Proveedor>();
    }

    private async Task GenerarFolioSistema()
    {
        var entAlmacen = await _database.GetEntradasPorAlmacenAsync(_almacen.Id) ?? new List<Entrada>();

        // Counts all of the warehouse's entries, not just today's: with 12 stored the folio ends
        // in 0013, after the yyMMdd date.
        int secuencia = entAlmacen.Count + 1;
        TxtFolioSistema.Text = $"ENT-{DateTime.Now:yyMMdd}-{secuencia:D4}";
    }

    private async Task CargarCatalogo()
    {
        var inventarioExistente = await _database.GetInventarioPorAlmacenAsync(_almacen.Id) ?? new List<InventarioItem>();
        // A set gives constant-time membership checks when filtering the full product list below.
        var idsPermitidos = inventarioExistente.Select(i => i.ProductoId).ToHashSet();

        var todos = await _database.GetProductosAsync() ?? new List<Producto>();
        _catalogoCompleto = todos.Where(p => idsPermitidos.Contains(p.Id)).ToList();

        ListaCatalogo.ItemsSource = _catalogoCompleto;
    }

    private void OnBuscarProductoChanged(object sender, TextChangedEventArgs e)
    {
        // Name and code are lowercased like the filter; a null field counts as no match instead of
        // throwing.
        var filtro = e.NewTextValue?.ToLower() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(filtro))
        {
            ListaCatalogo.ItemsSource = _catalogoCompleto;
        }
        else
        {
            ListaCatalogo.ItemsSource = _catalogoCompleto
                .Where(p => (p.Nombre?.ToLower().Contains(filtro) == true) ||
                            (p.Codigo?.ToLower().Contains(filtro) == true))
                .ToList();
        }
    }

    private void OnDragStarting(object sender, DragStartingEventArgs e)
    {
        var producto = (Producto)((VisualElement)sender).BindingContext;
        // This key must match the one OnProductDropped reads.
        e.Data.Properties.Add("ProductoArrastrado", producto);
    }

    private void OnProductDropped(object sender, DropEventArgs e)
    {
        if (e.Data.Properties.TryGetValue("ProductoArrastrado", out var obj))
        {
            if (obj is Producto prod)
            {
                // Matching by Id makes a repeat drop of the same product add one to its quantity
                // instead of adding a second line.
                var existente = _itemsNota.FirstOrDefault(i => i.ProductoBase.Id == prod.Id);

                if (existente != null)
                {
                    existente.Cantidad += 1;
                }
                else
                {
                    var itemUI = new ItemNotaUI
                    {
                        ProductoBase = prod,
                        Cantidad = 1,
                        Unidades = 0,
                        OnCantidadCambiada = () => RecalcularTotalGeneral()
                    };
                    _itemsNota.Add(itemUI);
                }

                RecalcularTotalGeneral();
            }
        }
    }

    private void OnEliminarDeNotaClicked(object sender, EventArgs e)
    {
        if (sender is Button b && b.CommandParameter is ItemNotaUI itemUi)
        {
            // Removal is by reference to the row's item passed as CommandParameter.
            _itemsNota.Remove(itemUi);
            RecalcularTotalGeneral();
        }
    }

    private void RecalcularTotalGeneral()
    {
        var sumaTotal = _itemsNota.Sum(i => i.Subtotal);
        // C2 formats as currency with two decimals in the current culture.
        LblTotalNota.Text = sumaTotal.ToString("C2");
    }

    private async void OnGuardarEntradaClicked(object? sender, EventArgs e)
    {
        // A tapped supplier wins; otherwise the free text typed in the box is saved.
        var nombreProveedor = _proveedorSeleccionado?.Nombre ?? EntProveedorEntrada.Text;

        if (string.IsNullOrWhiteSpace(nombreProveedor))
        {
            await DisplayAlert("Faltan datos", "Por favor ingresa o selecciona el nombre del Proveedor.", "OK");
            return;
        }

        if (_itemsNota.Count == 0)
        {
            await DisplayAlert("Nota vacía", "Arrastra al menos un producto a la nota antes de guardar.", "OK");
            return;
        }

        try
        {
            var totalNota = _itemsNota.Sum(i => i.Subtotal);

            // Every new entry starts unpaid: a total of 250 gives MontoPagado 0, SaldoPendiente
            // 250 and Estado Pendiente.
            decimal pagado = 0m;

            var nuevaEntrada = new Entrada
            {
                AlmacenId = _almacen.Id,
                FolioInterno = TxtFolioSistema.Text,
                Fecha = DateTime.Now,
                Proveedor = nombreProveedor,
                FolioFactura = TxtFolioFactura.Text,
                FechaDocumento = DateFechaDocumento.Date.Value,
                Observaciones = TxtObservaciones.Text,
                TipoEntrada = "Compra",
                Total = totalNota,
                IsCancelada = false,

                //Preparar con valores iniciales
                Estado = "Pendiente",
                MontoPagado = pagado,
                SaldoPendiente = totalNota - pagado
            };

            await _database.IniciarTransaccionAsync();
            // The lines read nuevaEntrada.Id after this save, so the header must be saved before
            // them.
            await _database.SaveEntradaAsync(nuevaEntrada);

            // Lines are saved one by one after the header; if one fails, the catch undoes the
            // header and any earlier lines and shows the error.
            foreach (var item in _itemsNota)
            {
                var detalle = new EntradaDetalle
                {
                    EntradaId = nuevaEntrada.Id,
                    ProductoId = item.ProductoBase.Id,
                    CodigoProducto = item.ProductoBase.Codigo,
                    NombreProducto = item.ProductoBase.Nombre,
                    CostoCaja = item.ProductoBase.PrecioCompra,
                    PiezasPorCaja = item.ProductoBase.Contenido > 0 ? item.ProductoBase.Contenido : 1,
                    Cantidad = item.Cantidad,
                    UnidadesSueltas = item.Unidades,
                    Subtotal = item.Subtotal
                };

                await _database.SaveEntradaDetalleAsync(detalle);
            }
            // Commits only after every line is written; the success alert and closing come after
            // the commit.
            _database.ConfirmarTransaccion();

            await DisplayAlert("Éxito", $"Nota de entrada registrada correctamente por {nuevaEntrada.Total:C2}", "OK");
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            _database.DeshacerTransaccion();
            await DisplayAlert("Error", $"Hubo un problema al guardar: {ex.Message}", "OK");
        }
    }

    private async void OnCancelarClicked(object sender, EventArgs e)
    {
        // Closes the modal without saving; the note's lines are simply discarded.
        await Navigation.PopModalAsync();
    }

    private void OnBuscarProveedorEntradaChanged(object sender, TextChangedEventArgs e)
    {
        if (_seleccionandoManualmente) return;
        // Typing drops the chosen supplier, so the name in the box is the one saved.
        _proveedorSeleccionado = null;

        var filtro = EntProveedorEntrada.Text?.ToLower() ?? string.Empty;

        // Clearing the supplier box shows the full catalog again.
        if (string.IsNullOrWhiteSpace(filtro))
        {
            ListaSugerenciasProveedoresEntrada.IsVisible = false;
            // Passing an empty name makes the filter restore the full catalog.
            FiltrarCatalogoPorProveedor(string.Empty);
            return;
        }

        // Substring match on the lowercased supplier name; suppliers with a null name never
        // appear.
        var coincidencias = _proveedoresCatalogo
            .Where(p => p.Nombre?.ToLower().Contains(filtro) == true)
            .ToList();

        if (coincidencias.Any())
        {
            ListaSugerenciasProveedoresEntrada.ItemsSource = coincidencias;
            ListaSugerenciasProveedoresEntrada.IsVisible = true;
        }
        else
        {
            ListaSugerenciasProveedoresEntrada.IsVisible = false;
        }
    }

    private void OnProveedorEntradaSeleccionado(object sender, TappedEventArgs e)
    {
        // Reads the supplier from the first gesture recognizer on the tapped Border, which must be
        // the tap recognizer carrying the supplier.
        if (sender is Border border && border.GestureRecognizers[0] is TapGestureRecognizer tap)
        {
            if (tap.CommandParameter is Proveedor proveedor)
            {
                // Setting the flag around the text assignment makes the TextChanged it raises
                // return early, keeping _proveedorSeleccionado.
                _seleccionandoManualmente = true;
                EntProveedorEntrada.Text = proveedor.Nombre;
                _proveedorSeleccionado = proveedor;
                ListaSugerenciasProveedoresEntrada.IsVisible = false;
                _seleccionandoManualmente = false;

                FiltrarCatalogoPorProveedor(proveedor.Nombre);
            }
        }
    }

    private void FiltrarCatalogoPorProveedor(string nombreProveedor)
    {
        if (string.IsNullOrWhiteSpace(nombreProveedor))
        {
            ListaCatalogo.ItemsSource = _catalogoCompleto;
            return;
        }

        ListaCatalogo.ItemsSource = _catalogoCompleto
            .Where(p => p.Proveedor != null && p.Proveedor.Equals(nombreProveedor, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}
