/*
 * Builds a pending warehouse-to-warehouse transfer note. Choosing an origin warehouse loads its
 * inventory into a searchable list. Products are dragged from that list onto the note, where each
 * product gets one row whose box count grows on repeated drops. _itemsNota is the shared state:
 * drop, delete and origin change all modify it and then call RecalcularTotalGeneral to refresh the
 * total label. Saving checks the pickers, the note and each row's boxes against the origin's
 * current stock, then writes a Traspaso header followed by one TraspasoDetalle per row and closes
 * the modal.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;
using System.Collections.ObjectModel;

namespace Sistemainventario.Views;

public partial class NuevoTraspasoPage : ContentPage
{
    private readonly Database _database;
    /// <summary>
    /// Both pickers share this list, so origin and destination are chosen from the same warehouses
    /// and compared later by Id.
    /// </summary>
    private List<Almacen> _almacenes = new();

    // Nota temporal que crecerá visualmente al arrastrar
    private ObservableCollection<ItemNotaUI> _itemsNota = new();

    // Productos disponibles en el almacén ACTUAL
    private List<ProductoInventarioUI> _productosDisponibles = new();

    // Modelo UI para agrupar el producto con los datos de capacidad/empaque
    public class ProductoInventarioUI
    {
        public Producto ProductoBase { get; set; }

        // 🔥 Agregamos estos para que se puedan modificar sin dar error
        public double StockPaquetes { get; set; }
        public double StockPiezas { get; set; }

        public string Nombre => ProductoBase?.Nombre;
        public string Codigo => ProductoBase?.Codigo;
        /// <summary>
        /// With 3 boxes and 12 pieces this reads "Stock: 3 Cj / 12 Pz"; Nombre and Codigo give null
        /// when ProductoBase is null.
        /// </summary>
        public string StockDisplay => $"Stock: {StockPaquetes} Cj / {StockPiezas} Pz";
    }

    public NuevoTraspasoPage(Database database)
    {
        InitializeComponent();
        _database = database;
        // The observable collection is bound once here, so later adds and removes on _itemsNota
        // show up in ListaNota without resetting ItemsSource.
        ListaNota.ItemsSource = _itemsNota;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // This runs on every appearance, so the warehouse list and the folio are reloaded each
        // time the page is shown.
        await CargarAlmacenes();
        await GenerarFolioSistema();
    }

    private async Task GenerarFolioSistema()
    {
        var traspasos = await _database.GetTraspasosAsync() ?? new List<Traspaso>();
        // The sequence is the count of saved transfers plus one, padded by D4 after the yyMMdd
        // stamp: with 41 saved it yields 0042. Past 9999 the number simply grows wider. A null
        // result counts as zero transfers.
        int siguiente = traspasos.Count + 1;
        TxtFolioSistema.Text = $"TRS-{DateTime.Now:yyMMdd}-{siguiente:D4}";
    }

    private async Task CargarAlmacenes()
    {
        var lista = await _database.GetAlmacenesAsync();
        _almacenes = lista ?? new List<Almacen>();

        PickerOrigen.ItemsSource = _almacenes;
        PickerOrigen.ItemDisplayBinding = new Binding("Nombre");

        PickerDestino.ItemsSource = _almacenes;
        PickerDestino.ItemDisplayBinding = new Binding("Nombre");
    }

    // 🔥 AQUÍ SE CARGAN LOS PRODUCTOS DE LA BODEGA SELECCIONADA CON SU STOCK EXACTO
    private async void OnOrigenChanged(object sender, EventArgs e)
    {
        if (PickerOrigen.SelectedItem is Almacen origen)
        {
            // Rows already on the note belong to the previous origin, so the note is emptied and
            // the total reset before the new stock loads.
            _itemsNota.Clear(); RecalcularTotalGeneral();

            var inventarioAlmacen = await _database.GetInventarioPorAlmacenAsync(origen.Id) ?? new List<InventarioItem>();
            var todosLosProductos = await _database.GetProductosAsync() ?? new List<Producto>();

            // A new list each time, so the bound list really changes and shows this warehouse.
            _productosDisponibles = new();
            // Each inventory row is joined to its product by Id; a row whose product is not in the
            // product list is skipped and never shown.
            foreach (var inv in inventarioAlmacen)
            {
                var prod = todosLosProductos.FirstOrDefault(p => p.Id == inv.ProductoId);
                if (prod != null)
                {
                    _productosDisponibles.Add(new ProductoInventarioUI
                    {
                        ProductoBase = prod,
                        StockPaquetes = inv.StockPaquetes,
                        StockPiezas = inv.StockPiezas
                    });
                }
            }
            ListaInventarioOrigen.ItemsSource = _productosDisponibles;
            // This is cleared after the new list is assigned, so no search text from the previous
            // origin stays in the box.
            TxtBuscarProducto.Text = string.Empty;
        }
    }

    // --- 🔥 LÓGICA DE DRAG AND DROP ---
    private void OnDragStarting(object sender, DragStartingEventArgs e)
    {
        var vista = sender as Microsoft.Maui.Controls.View;
        if (vista?.BindingContext is ProductoInventarioUI prod)
        {
            // Importante: Guardamos solo el Producto Base para que no detecte la clase UI duplicada
            e.Data.Properties.Add("ProductoArrastrado", prod.ProductoBase);
        }
    }

    private void OnProductDropped(object sender, DropEventArgs e)
    {
        if (e.Data.Properties.TryGetValue("ProductoArrastrado", out var obj))
        {
            var prod = obj as Producto;
            if (prod != null)
            {
                // Dropping a product already on the note adds one box to its row instead of
                // creating a duplicate row.
                var existente = _itemsNota.FirstOrDefault(i => i.ProductoBase.Id == prod.Id);
                if (existente != null)
                {
                    existente.Cantidad++;
                }
                else
                {
                    // A new row starts at one box and no loose units; the callback lets quantity
                    // edits inside the row refresh the note total.
                    var nuevoItem = new ItemNotaUI
                    {
                        ProductoBase = prod,
                        Cantidad = 1,
                        Unidades = 0,
                        OnCantidadCambiada = () => RecalcularTotalGeneral()
                    };
                    _itemsNota.Add(nuevoItem);
                }
                RecalcularTotalGeneral();
            }
        }
    }

    private void OnEliminarDeNotaClicked(object sender, EventArgs e)
    {
        var btn = sender as Button;
        if (btn != null)
        {
            // The row to remove comes from the button's CommandParameter; if the sender is not a
            // Button or the parameter is missing, nothing happens.
            var item = btn.CommandParameter as ItemNotaUI;
            if (item != null)
            {
                _itemsNota.Remove(item);
                RecalcularTotalGeneral();
            }
        }
    }

    private void RecalcularTotalGeneral()
    {
        decimal total = _itemsNota.Sum(i => i.Subtotal);
        // The total is formatted as currency with two decimals in the current culture; an empty
        // note shows zero.
        LblTotalNota.Text = total.ToString("C2");
    }

    // 🔥 VALIDACIÓN ESTRICTA DE SOLO CAJAS ANTES DE GUARDAR
    private async void OnGuardarTraspasoClicked(object sender, EventArgs e)
    {
        var origen = PickerOrigen.SelectedItem as Almacen;
        var destino = PickerDestino.SelectedItem as Almacen;

        // Each check alerts and returns before anything is written, in this order: both warehouses
        // chosen, different warehouses, at least one row.
        if (origen == null || destino == null)
        { await DisplayAlert("Faltan datos", "Debes seleccionar una bodega de origen y una de destino.", "OK"); return; }

        if (origen.Id == destino.Id)
        { await DisplayAlert("Error", "No puedes traspasar mercancía a la misma bodega.", "OK"); return; }

        if (_itemsNota.Count == 0)
        { await DisplayAlert("Nota vacía", "Arrastra al menos un producto para traspasar.", "OK"); return; }

        // 🔥 REALIZAR VALIDACIÓN DE CANTIDADES CONTRA EL STOCK REAL
        foreach (var item in _itemsNota)
        {
            // Stock is read again from the database for each row, not taken from the list loaded
            // on origin change; a missing inventory row counts as 0 boxes. With 5 boxes on the
            // note and 3 in stock, the alert shows and the whole save stops.
            var inv = await _database.GetInventarioItemAsync(origen.Id, item.ProductoBase.Id);
            double stockDisponible = inv != null ? inv.StockPaquetes : 0;

            if (item.Cantidad > stockDisponible)
            {
                await DisplayAlert("Stock Insuficiente",
                    $"No puedes traspasar {item.Cantidad} cajas de '{item.ProductoBase.Nombre}'.\n\nSolo tienes {stockDisponible} cajas disponibles en la bodega de {origen.Nombre}.",
                    "Entendido");
                return;
            }
        }

        try
        {
            var nuevoTraspaso = new Traspaso
            {
                FolioInterno = TxtFolioSistema.Text,
                AlmacenOrigenId = origen.Id,
                NombreAlmacenOrigen = origen.Nombre,
                AlmacenDestinoId = destino.Id,
                NombreAlmacenDestino = destino.Nombre,
                Fecha = DateFechaDocumento.Date.Value,
                Observaciones = TxtObservaciones.Text,
                Total = _itemsNota.Sum(i => i.Subtotal),
                Estado = "Pendiente"
            };

            // The header is saved first because each detail below reads nuevoTraspaso.Id after
            // this call to link to it.
            await _database.SaveTraspasoAsync(nuevoTraspaso);

            foreach (var item in _itemsNota)
            {
                var detalle = new TraspasoDetalle
                {
                    TraspasoId = nuevoTraspaso.Id,
                    ProductoId = item.ProductoBase.Id,
                    CodigoProducto = item.ProductoBase.Codigo,
                    NombreProducto = item.ProductoBase.Nombre,
                    CostoCaja = item.ProductoBase.PrecioCompra,
                    PiezasPorCaja = item.ProductoBase.Contenido > 0 ? item.ProductoBase.Contenido : 1,
                    Cantidad = item.Cantidad,
                    UnidadesSueltas = item.Unidades,
                    Subtotal = item.Subtotal
                };
                await _database.SaveTraspasoDetalleAsync(detalle);
            }

            await DisplayAlert("Éxito", $"Traspaso generado. Queda 'Pendiente' hasta que {destino.Nombre} lo apruebe.", "OK");
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            // An exception from any save lands here. The page stays open, and saves that already
            // completed are not undone by this method.
            await DisplayAlert("Error", "Hubo un problema al guardar: " + ex.Message, "OK");
        }
    }

    private async void OnCancelarClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    // --- FILTRO INTERACTIVO PARA BUSCAR PRODUCTOS EN EL ALMACÉN SELECCIONADO ---
    private void OnBuscarProductoChanged(object sender, TextChangedEventArgs e)
    {
        // Both the filter and the fields are lowercased, so "ab" matches a code "AB-12". A blank
        // filter restores the full stock list of the origin.
        string filtro = e.NewTextValue?.ToLower() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(filtro))
        {
            ListaInventarioOrigen.ItemsSource = _productosDisponibles;
            return;
        }

        // The filter builds a new list, so _productosDisponibles keeps the full origin stock for
        // the next search.
        var listaFiltrada = _productosDisponibles.Where(p =>
            (p.Nombre != null && p.Nombre.ToLower().Contains(filtro)) ||
            (p.Codigo != null && p.Codigo.ToLower().Contains(filtro))
        ).ToList();

        ListaInventarioOrigen.ItemsSource = listaFiltrada;
    }
}
