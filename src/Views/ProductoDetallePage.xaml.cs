/*
 * Shows a read-only summary of one product, with edit, delete and a Kardex message. The
 * constructor fills the labels at once, so the product passed in must not be null. After the edit
 * popup closes, the product is reloaded from the database by Id and the labels are refilled.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

public partial class ProductoDetallePage : ContentPage
{
    private readonly Database _database;
    private Producto _producto;

    public ProductoDetallePage(Database database, Producto producto)
    {
        InitializeComponent();
        _database = database;
        _producto = producto;
        MostrarDatos();
    }

    private void MostrarDatos()
    {
        LblNombre.Text = _producto.Nombre;
        LblCodigo.Text = "Código: " + _producto.Codigo;
        LblCategoria.Text = "Categoría: " + _producto.Categoria;
        LblEmpaque.Text = "Empaque: " + _producto.Empaque;
        LblContenido.Text = $"Contenido: {_producto.Contenido} Pzas/Kg";
        LblProveedor.Text = "Proveedor: " + _producto.Proveedor;
        LblStockMinimo.Text = $"Stock Mínimo: {_producto.StockMinimo}";
        LblPrecioCompra.Text = $"Precio Compra: {_producto.PrecioCompra:C}";
        LblPrecioVentaCaja.Text = $"P. Venta Caja: {_producto.PrecioVentaCaja:C}";
        LblPrecioVentaUnidad.Text = $"P. Venta Unidad: {_producto.PrecioVentaUnidad:C}";
        LblFechaRegistro.Text = $"Fecha Registro: {_producto.FechaRegistro:dd/MM/yyyy}";
    }

    private async void OnVolverClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private void OnKardexClicked(object sender, EventArgs e)
    {
        // Only a message with the product name is shown; no movement history is loaded here.
        DisplayAlert("Kardex", $"Historial de movimientos para '{_producto.Nombre}'.", "OK");
    }

    private async void OnEditarClicked(object sender, EventArgs e)
    {
        var popup = new ProductoPopupPage(_database, _producto);
        // The handler is attached before the push so it runs whenever the popup closes, on cancel
        // as well as save. If no product with this Id comes back, the old values stay on screen.
        popup.Disappearing += async (s, args) => {
            var productosActualizados = await _database.GetProductosAsync();
            var actualizado = productosActualizados?.FirstOrDefault(p => p.Id == _producto.Id);
            if (actualizado != null)
            {
                _producto = actualizado;
                MostrarDatos();
            }
        };
        await Navigation.PushModalAsync(popup);
    }

    private async void OnEliminarClicked(object sender, EventArgs e)
    {
        bool confirmar = await DisplayAlert("Confirmar", $"¿Seguro que deseas eliminar '{_producto.Nombre}'?", "Sí, Eliminar", "Cancelar");
        if (confirmar)
        {
            // The page closes only after the delete finishes; choosing Cancelar leaves everything
            // unchanged.
            await _database.DeleteProductoAsync(_producto);
            await Navigation.PopModalAsync();
        }
    }
}
