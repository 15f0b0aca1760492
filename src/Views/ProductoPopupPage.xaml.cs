/*
 * Form for creating or editing a product. When a product is passed in, the fields are filled from
 * it and Guardar writes back into that same instance. Without one, a new product is created on the
 * first valid save. As the supplier entry is typed into, suggestions are filtered from the catalog
 * loaded in OnAppearing, and tapping one fills the entry. _seleccionandoManualmente keeps that
 * programmatic text change from reopening the suggestion list.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;
using System.Linq;

namespace Sistemainventario.Views;

public partial class ProductoPopupPage : ContentPage
{
    private readonly Database _database;
    private Producto _productoEdicion;
    private List<Proveedor> _proveedoresCatalogo = new();
    private Proveedor _proveedorSeleccionado;
    private bool _seleccionandoManualmente;

    public ProductoPopupPage(Database database)
    {
        InitializeComponent();
        _database = database;
    }

    public ProductoPopupPage(Database database, Producto producto)
    {
        InitializeComponent();
        _database = database;
        _productoEdicion = producto;

        LlenarCampos();
    }

    private void LlenarCampos()
    {
        // The create constructor leaves the product null, so this guard leaves the fields empty in
        // that case.
        if (_productoEdicion == null) return;

        EntCodigo.Text = _productoEdicion.Codigo;
        EntCategoria.Text = _productoEdicion.Categoria;
        EntNombre.Text = _productoEdicion.Nombre;
        EntEmpaque.Text = _productoEdicion.Empaque;
        EntContenido.Text = _productoEdicion.Contenido.ToString();
        EntPrecioCompra.Text = _productoEdicion.PrecioCompra.ToString();
        EntPrecioVentaCaja.Text = _productoEdicion.PrecioVentaCaja.ToString();
        EntPrecioVentaUnidad.Text = _productoEdicion.PrecioVentaUnidad.ToString();
        EntProveedor.Text = _productoEdicion.Proveedor;
        EntStockMinimo.Text = _productoEdicion.StockMinimo.ToString();
    }

    private async void OnGuardarClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EntCodigo.Text) || string.IsNullOrWhiteSpace(EntNombre.Text))
        {
            await DisplayAlert("Atención", "El código y el nombre son obligatorios.", "OK");
            return;
        }

        if (_productoEdicion == null)
        {
            _productoEdicion = new Producto();
            // The registration date is set only when the product is created, so editing keeps the
            // original date.
            _productoEdicion.FechaRegistro = DateTime.Now;
        }

        _productoEdicion.Codigo = EntCodigo.Text;
        _productoEdicion.Categoria = EntCategoria.Text;
        _productoEdicion.Nombre = EntNombre.Text;
        _productoEdicion.Empaque = EntEmpaque.Text;
        // The supplier is stored as the entry's text, whether typed freely or filled from a
        // suggestion.
        _productoEdicion.Proveedor = EntProveedor.Text;

        // Each number is parsed in the current culture, the same culture LlenarCampos used to
        // write it. Text that does not parse, including an empty field, is saved as 0 rather than
        // rejected.
        double.TryParse(EntContenido.Text, out double cont);
        _productoEdicion.Contenido = cont;

        decimal.TryParse(EntPrecioCompra.Text, out decimal pc);
        _productoEdicion.PrecioCompra = pc;

        decimal.TryParse(EntPrecioVentaCaja.Text, out decimal pvc);
        _productoEdicion.PrecioVentaCaja = pvc;

        decimal.TryParse(EntPrecioVentaUnidad.Text, out decimal pvu);
        _productoEdicion.PrecioVentaUnidad = pvu;

        double.TryParse(EntStockMinimo.Text, out double stockMin);
        _productoEdicion.StockMinimo = stockMin;

        await _database.SaveProductoAsync(_productoEdicion);
        await Navigation.PopModalAsync();
    }

    private async void OnCancelarClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    // --- LÓGICA PARA CARGAR PROVEEDORES DISPONIBLES ---
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The catalog is reloaded on each appearance; until it arrives, typing finds no
        // suggestions.
        var lista = await _database.GetProveedoresAsync();
        _proveedoresCatalogo = lista ?? new List<Proveedor>();
    }

    private void OnBuscarProveedorChanged(object sender, TextChangedEventArgs e)
    {
        if (_seleccionandoManualmente) return; // Evita que se abra si acabas de tocar con el dedo un renglón

        string filtro = EntProveedor.Text?.ToLower() ?? string.Empty;
        // Clearing the entry hides the list and drops any earlier selection.
        if (string.IsNullOrWhiteSpace(filtro))
        {
            ListaSugerenciasProveedores.IsVisible = false;
            _proveedorSeleccionado = null;
            return;
        }

        // The match is a case-insensitive substring of the name, so typing "abc" matches any name
        // containing "ABC"; suppliers without a name are skipped.
        var filtrados = _proveedoresCatalogo
            .Where(p => p.Nombre != null && p.Nombre.ToLower().Contains(filtro))
            .ToList();

        if (filtrados.Any())
        {
            ListaSugerenciasProveedores.ItemsSource = filtrados;
            ListaSugerenciasProveedores.IsVisible = true;
        }
        else
        {
            ListaSugerenciasProveedores.IsVisible = false;
        }
    }

    // --- EVENTO ASIGNADO AL TOQUE DEL PROVEEDOR EN EL LISTADO ---
    private void OnProveedorSeleccionado(object sender, TappedEventArgs e)
    {
        var border = sender as Border;
        if (border != null)
        {
            // The supplier comes from the CommandParameter of the Border's first gesture
            // recognizer, so the tap recognizer must be at index 0; a Border with no recognizers
            // throws here.
            var tapGesture = border.GestureRecognizers[0] as TapGestureRecognizer;
            if (tapGesture != null)
            {
                var proveedor = tapGesture.CommandParameter as Proveedor;
                if (proveedor != null)
                {
                    // The flag is raised around the text assignment because setting Text fires
                    // OnBuscarProveedorChanged, which would otherwise refilter and show the list
                    // again.
                    _seleccionandoManualmente = true;
                    EntProveedor.Text = proveedor.Nombre; // Rellena la caja de texto
                    _proveedorSeleccionado = proveedor;   // Guarda la selección exacta
                    ListaSugerenciasProveedores.IsVisible = false; // Oculta la bajada
                    _seleccionandoManualmente = false;
                }
            }
        }
    }
}
