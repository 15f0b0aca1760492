/*
 * A MAUI page lets the user pick products from the whole catalog and register them in one
 * warehouse's inventory. Each time the page appears, every product is loaded into a master list of
 * selectable wrappers. The search boxes show a filtered copy of that list, while the selection
 * flags stay on the master items. Dragging carries all checked products into the destination list,
 * which skips repeated Ids. Confirming saves a zero-stock inventory item for each destination
 * product the warehouse does not yet hold, then closes the modal page.
 */
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views
{
    public partial class AgregarInventarioPage : ContentPage
    {
        private readonly Database _database;
        private readonly Almacen _almacen;
        /// <summary>
        /// Holds every loaded product; filtering builds separate lists and never removes from this
        /// one, so it stays the source for selection and dragging.
        /// </summary>
        private ObservableCollection<ProductoSeleccionable> _catalogoMaestro = new();
        /// <summary>
        /// Bound once in the constructor, so Add and Remove show up in the list without reassigning
        /// ItemsSource.
        /// </summary>
        private ObservableCollection<Producto> _productosDestino = new();

        public AgregarInventarioPage(Database database, Almacen almacen)
        {
            InitializeComponent();
            _database = database;
            _almacen = almacen;
            LblNombreAlmacen.Text = "Destino: " + almacen.Nombre;
            ListaDestino.ItemsSource = _productosDestino;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance and rebuilds the catalog with all selections cleared.
            await CargarCatalogo();
        }

        private async Task CargarCatalogo()
        {
            var productosBD = await _database.GetProductosAsync() ?? new List<Producto>();
            _catalogoMaestro.Clear();

            foreach (var p in productosBD)
            {
                _catalogoMaestro.Add(new ProductoSeleccionable { ProductoBase = p, IsSelected = false });
            }
            // Points the list back at the full master list, even if text is still left in the
            // search boxes.
            ListaCatalogo.ItemsSource = _catalogoMaestro;
        }

        private void OnFiltrosCatalogoChanged(object sender, TextChangedEventArgs e)
        {
            string filtroTexto = TxtBuscarProducto.Text?.ToLower() ?? string.Empty;
            string filtroProveedor = TxtBuscarProveedor.Text?.ToLower() ?? string.Empty;

            // Both filters must pass and matching ignores case; e.g. "lap" matches Nombre "Laptop"
            // or Codigo "LAP-01", and an empty box accepts every product.
            var filtrados = _catalogoMaestro.Where(p =>
                (string.IsNullOrWhiteSpace(filtroTexto) || (p.ProductoBase.Nombre != null && p.ProductoBase.Nombre.ToLower().Contains(filtroTexto)) || (p.ProductoBase.Codigo != null && p.ProductoBase.Codigo.ToLower().Contains(filtroTexto))) &&
                (string.IsNullOrWhiteSpace(filtroProveedor) || (p.ProductoBase.Proveedor != null && p.ProductoBase.Proveedor.ToLower().Contains(filtroProveedor)))
            ).ToList();

            ListaCatalogo.ItemsSource = filtrados;
        }

        private void OnDragStarting(object sender, DragStartingEventArgs e)
        {
            var itemArrastrado = (ProductoSeleccionable)((VisualElement)sender).BindingContext;

            // A dragged row that was not checked gets checked, so it always travels with the rows
            // already checked.
            if (!itemArrastrado.IsSelected)
            {
                itemArrastrado.IsSelected = true;
            }

            // Reads the master list, not the filtered view, so checked products hidden by the
            // current filter are dragged too.
            var seleccionados = _catalogoMaestro.Where(p => p.IsSelected).Select(p => p.ProductoBase).ToList();
            e.Data.Properties.Add("ProductosArrastrados", seleccionados);
        }

        private void OnProductDropped(object sender, DropEventArgs e)
        {
            if (e.Data.Properties.TryGetValue("ProductosArrastrados", out var producto))
            {
                if (producto is List<Producto> productos)
                {
                    foreach (var prod in productos)
                    {
                        // Compares by Id rather than by reference, so dropping the same product
                        // twice leaves one row.
                        if (!_productosDestino.Any(p => p.Id == prod.Id))
                        {
                            _productosDestino.Add(prod);
                        }
                    }

                    // Checks are cleared only when the payload was a product list.
                    foreach (var item in _catalogoMaestro)
                    {
                        item.IsSelected = false;
                    }
                }
            }
        }

        private void OnEliminarDeListaClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is Producto prod)
            {
                _productosDestino.Remove(prod);
            }
        }

        private async void OnConfirmarIngresoClicked(object sender, EventArgs e)
        {
            if (_productosDestino.Count == 0)
            {
                await DisplayAlert("Aviso", "No hay productos en la lista para ingresar.", "OK");
                return;
            }

            try
            {
                // Fetched once before the loop; the destination list holds no repeated Ids, so one
                // confirmation cannot insert the same product twice.
                var inventarioActualDelAlmacen = await _database.GetInventarioPorAlmacenAsync(_almacen.Id) ?? new List<InventarioItem>();
                int agregados = 0;

                // Skipped products still count toward the list but not toward agregados.
                foreach (var prod in _productosDestino.ToList())
                {
                    bool yaExiste = inventarioActualDelAlmacen.Any(i => i.ProductoId == prod.Id);

                    if (!yaExiste)
                    {
                        // Copies the descriptive fields and starts both stock counts at zero;
                        // products already in the warehouse keep their current stock.
                        var nuevoItem = new InventarioItem
                        {
                            AlmacenId = _almacen.Id,
                            ProductoId = prod.Id,
                            Codigo = prod.Codigo,
                            Nombre = prod.Nombre,
                            Categoria = prod.Categoria,
                            Proveedor = prod.Proveedor,
                            Empaque = prod.Empaque,
                            Contenido = prod.Contenido,
                            StockPaquetes = 0,
                            StockPiezas = 0
                        };

                        await _database.SaveInventarioItemAsync(nuevoItem);
                        agregados++;
                    }
                }

                // E.g. 5 listed products, 2 already in the warehouse: the message reports 3.
                await DisplayAlert("Éxito", $"Se ingresaron {agregados} productos nuevos al almacén '{_almacen.Nombre}'.", "OK");
                await Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
                // The page stays open, and items saved before the failure remain saved.
                await DisplayAlert("Error", "Hubo un problema al guardar: " + ex.Message, "OK");
            }
        }

        private async void OnCerrarClicked(object sender, EventArgs e)
        {
            // Closes without saving the destination list.
            await Navigation.PopModalAsync();
        }
    }
}
