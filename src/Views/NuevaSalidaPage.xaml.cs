/*
 * Runs a stock-out sales note for one warehouse. On each appearance it proposes a folio, loads the
 * products that have stock in that warehouse into a searchable left-hand list, and caches all
 * clients for name suggestions. The user drags products onto the note on the right, where each
 * ItemSalidaUI line keeps its own Subtotal from box and piece quantities, and the page total is
 * the sum of those subtotals. Saving checks every line against current stock in pieces first. It
 * then writes the Salida header, an optional initial payment, one detail per line and the reduced
 * inventory, in that order, and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel; // Necesario para MainThread.BeginInvokeOnMainThread
using Microsoft.Maui.Controls;
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views
{
    public partial class NuevaSalidaPage : ContentPage
    {
        /// <summary>
        /// Every read and write of folios, inventory, products, clients and sales goes through this
        /// instance.
        /// </summary>
        private readonly Database _database;
        /// <summary>
        /// Its Id scopes the folio, the catalog, the stock check and the stock discount, so a note
        /// never touches another warehouse's inventory.
        /// </summary>
        private readonly Almacen _almacen;

        // 1. Variables para el Autocompletado de Clientes
        private List<Cliente> _clientesCatalogo = new List<Cliente>();
        /// <summary>
        /// Set only when a suggestion is tapped, and cleared by any typing. When set, its Nombre is
        /// used instead of the text box at save time.
        /// </summary>
        private Cliente _clienteSeleccionado;
        /// <summary>
        /// While true, OnBuscarClienteChanged returns at once, so text written by code neither
        /// clears the selection nor reopens the suggestions.
        /// </summary>
        private bool _seleccionandoManualmente = false; // Para no relanzar la búsqueda al rellenar los campos

        // 2. Listas observables para la interfaz
        private ObservableCollection<ItemSalidaUI> _itemsNota = new ObservableCollection<ItemSalidaUI>();
        /// <summary>
        /// Holds the unfiltered catalog. CargarCatalogo replaces the whole collection instead of
        /// its contents, so the search handler always filters the latest load.
        /// </summary>
        private ObservableCollection<ProductoInventarioUI> _catalogoCompleto = new ObservableCollection<ProductoInventarioUI>();

        /// <summary>
        /// Binds both lists before any data arrives. The catalog binding is replaced later when
        /// CargarCatalogo swaps in a new collection.
        /// </summary>
        public NuevaSalidaPage(Database database, Almacen almacen)
        {
            InitializeComponent();
            _database = database;
            _almacen = almacen;

            LblNombreAlmacen.Text = $"Saliendo de: {_almacen.Nombre}";

            ListaNota.ItemsSource = _itemsNota;
            ListaCatalogo.ItemsSource = _catalogoCompleto;
        }

        /// <summary>
        /// Runs on every appearance, so the folio, the catalog and the client cache are reloaded
        /// each time. The three loads run one after another, not in parallel.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Generamos el folio automático
            await GenerarFolioAutomatico();

            await CargarCatalogo();

            // Cargamos los clientes en memoria para la búsqueda rápida
            _clientesCatalogo = await _database.GetClientesAsync() ?? new List<Cliente>();
        }

        /// <summary>
        /// The folio is the highest stored Salida Id for this warehouse plus one. For example, Ids
        /// 3, 7 and 12 give 13, shown as "VTA-0013", and no sales give "VTA-0001". D4 pads to at
        /// least four digits, so 12345 prints unpadded.
        /// </summary>
        private async Task GenerarFolioAutomatico()
        {
            try
            {
                // 1. Obtenemos las salidas de este almacén
                var salidasRegistradas = await _database.GetSalidasPorAlmacenAsync(_almacen.Id) ?? new List<Salida>();

                // 2. Determinamos el siguiente número consecutivo
                int siguienteNumero = 1;
                // The guard is needed because Max over an empty sequence throws
                // InvalidOperationException.
                if (salidasRegistradas.Any())
                {
                    siguienteNumero = salidasRegistradas.Max(s => s.Id) + 1;
                }

                // 3. Formateamos como VTA-0001, VTA-0002, etc.
                LblFolioNota.Text = $"VTA-{siguienteNumero:D4}";
            }
            catch (Exception)
            {
                // On any failure this placeholder stays in the label, and it is what gets saved as
                // FolioNota if the user saves anyway.
                LblFolioNota.Text = "VTA-XXXX";
            }
        }
        

        // ==========================================
        // CARGAR LA IZQUIERDA
        // ==========================================
        private async Task CargarCatalogo()
        {
            // Joins this warehouse's inventory rows to products by ProductoId. Rows with no stock
            // in either unit, or with no matching product, are left out of the list.
            try
            {
                var inventarioAlmacen = await _database.GetInventarioPorAlmacenAsync(_almacen.Id) ?? new List<InventarioItem>();
                var todosLosProductos = await _database.GetProductosAsync() ?? new List<Producto>();
                
                var listaTemporal = new ObservableCollection<ProductoInventarioUI>();

                foreach (var itemInv in inventarioAlmacen)
                {
                    // A row is listed if it has whole boxes or loose pieces, so 0 boxes and 5
                    // pieces still appears.
                    if (itemInv.StockPaquetes > 0 || itemInv.StockPiezas > 0)
                    {
                        var productoBase = todosLosProductos.FirstOrDefault(p => p.Id == itemInv.ProductoId);
                        if (productoBase != null)
                        {
                            listaTemporal.Add(new ProductoInventarioUI
                            {
                                ProductoBase = productoBase,
                                StockCajas = itemInv.StockPaquetes,
                                StockPiezas = itemInv.StockPiezas
                            });
                        }
                    }
                }

                // Mostramos la lista desde el hilo principal
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // A filter typed before this assignment is not applied again here; the full
                    // list shows until the search text changes.
                    _catalogoCompleto = listaTemporal;
                    ListaCatalogo.ItemsSource = _catalogoCompleto;
                });

                // Counts listaTemporal instead of _catalogoCompleto, because the main-thread
                // assignment may not have run yet.
                if (listaTemporal.Count == 0)
                {
                    await DisplayAlert("Inventario Vacío", "No hay stock en este almacén.", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Error al leer el inventario: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Matches case-insensitively by lowering both sides, on a substring of either name or
        /// code; for example, "ab" matches "Cable" and the code "AB-10". Blank or whitespace text
        /// restores the full list. A new collection is built on each change, and _catalogoCompleto
        /// is never modified.
        /// </summary>
        private void OnBuscarProductoChanged(object sender, TextChangedEventArgs e)
        {
            var busqueda = e.NewTextValue?.ToLower() ?? "";
            if (string.IsNullOrWhiteSpace(busqueda))
            {
                ListaCatalogo.ItemsSource = _catalogoCompleto;
            }
            else
            {
                // El filtrado ocurre en tiempo real usando la lista de la memoria
                var filtrada = new ObservableCollection<ProductoInventarioUI>(
                    _catalogoCompleto.Where(p => p.Nombre.ToLower().Contains(busqueda) || p.Codigo.ToLower().Contains(busqueda))
                );
                ListaCatalogo.ItemsSource = filtrada;
            }
        }

        // ==========================================
        // ARRASTRAR Y SOLTAR (DROP ZONE)
        // ==========================================
        private void OnDragStarting(object sender, DragStartingEventArgs e)
        {
            // Only an element whose BindingContext is a catalog row puts anything in the payload;
            // any other drag leaves it empty, and the drop then does nothing.
            if (sender is Element elemento && elemento.BindingContext is ProductoInventarioUI productoArrastrado)
            {
                // This key must match the one OnProductDropped reads.
                e.Data.Properties.Add("ProductoSalida", productoArrastrado);
            }
        }

        /// <summary>
        /// A product already on the note, compared by Id, is ignored, so dropping it again does not
        /// raise its quantity.
        /// </summary>
        private void OnProductDropped(object sender, DropEventArgs e)
        {
            if (e.Data.Properties.TryGetValue("ProductoSalida", out object objetoArrastrado) &&
                objetoArrastrado is ProductoInventarioUI itemAgregado)
            {
                bool yaExiste = _itemsNota.Any(i => i.ProductoBase.Id == itemAgregado.ProductoBase.Id);
                if (!yaExiste)
                {
                    // ProductoBase is set before CantidadCajas in the initializer, so the setter's
                    // RecalcularSubtotal already has prices. With a box price of 250, the new line
                    // starts with a Subtotal of 250; with the opposite order it would stay at 0.
                    _itemsNota.Add(new ItemSalidaUI
                    {
                        ProductoBase = itemAgregado.ProductoBase,
                        CantidadCajas = 1,
                        CantidadPiezas = 0
                    });
                    ActualizarTotalNota();
                }
            }
        }

        private void OnEliminarDeNotaClicked(object sender, EventArgs e)
        {
            // The delete button's CommandParameter carries the line itself, and it is removed by
            // reference.
            if (sender is Button btn && btn.CommandParameter is ItemSalidaUI item)
            {
                _itemsNota.Remove(item);
                ActualizarTotalNota();
            }
        }

        /// <summary>
        /// The page total refreshes only when a quantity field loses focus, while each line's
        /// Subtotal already updates inside its setters.
        /// </summary>
        private void OnCantidadChanged(object sender, FocusEventArgs e) => ActualizarTotalNota();

        /// <summary>
        /// "C2" formats with the current culture's currency symbol and two decimals.
        /// </summary>
        private void ActualizarTotalNota()
        {
            decimal totalGlobal = _itemsNota.Sum(i => i.Subtotal);
            LblTotalNota.Text = totalGlobal.ToString("C2");
        }

        /// <summary>
        /// Closes the modal without writing anything, so the note lines are discarded.
        /// </summary>
        private async void OnCancelarClicked(object sender, EventArgs e) => await Navigation.PopModalAsync();

        // ==========================================
        // SUGERENCIAS DE CLIENTES
        // ==========================================
        private void OnBuscarClienteChanged(object sender, TextChangedEventArgs e)
        {
            if (_seleccionandoManualmente) return;
            // Typing drops the chosen client, so the name in the box is the one saved.
            _clienteSeleccionado = null;

            // The box's Text already holds the new value here, the same as e.NewTextValue.
            string filtro = TxtClienteNombre.Text?.ToLower() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(filtro))
            {
                ListaSugerenciasClientes.IsVisible = false;
                return;
            }

            // Buscamos coincidencias
            var sugerencias = _clientesCatalogo
                .Where(c => c.Nombre != null && c.Nombre.ToLower().Contains(filtro))
                .ToList();

            if (sugerencias.Any())
            {
                ListaSugerenciasClientes.ItemsSource = sugerencias; // Le pasamos la lista de sugerencias
                ListaSugerenciasClientes.IsVisible = true;
            }
            else
            {
                ListaSugerenciasClientes.IsVisible = false;
            }
        }

        // Cuando tocan una de las tarjetas de las sugerencias
        private void OnClienteSeleccionado(object sender, TappedEventArgs e)
        {
            // Works only when the tapped Border's first gesture recognizer is the
            // TapGestureRecognizer carrying the client as its CommandParameter.
            if (sender is Border border && border.GestureRecognizers[0] is TapGestureRecognizer tapGesture)
            {
                var clienteTocado = tapGesture.CommandParameter as  Cliente;
                if (clienteTocado != null)
                {
                    _seleccionandoManualmente = true; // Apagamos la búsqueda momentáneamente

                    // Setting Text raises TextChanged, which returns early because the flag is on.
                    TxtClienteNombre.Text = clienteTocado.Nombre;
                    TxtClienteDireccion.Text = clienteTocado.Direccion ?? string.Empty;
                    TxtClienteTelefono.Text = clienteTocado.Telefono ?? string.Empty;
                    // Assigned after the text is written, so the selection survives the
                    // TextChanged that the assignment above raises.
                    _clienteSeleccionado = clienteTocado;

                    ListaSugerenciasClientes.IsVisible = false; // Escondemos la lista

                    _seleccionandoManualmente = false; // Prendemos la búsqueda de nuevo
                }
            }
        }

        // ==========================================
        // GUARDAR LA NOTA Y APLICAR INVENTARIO
        // ==========================================
        private async void OnGuardarSalidaClicked(object sender, EventArgs e)
        {
            // Tomamos el nombre del cliente seleccionado o el escrito
            string nombreCliente = _clienteSeleccionado?.Nombre ?? TxtClienteNombre.Text;

            // 1. Validaciones
            if (string.IsNullOrWhiteSpace(nombreCliente)) {
                // The name comes from the tapped client if there is one, otherwise from the typed
                // text.
                await DisplayAlert("Faltan datos", "Por favor ingresa o selecciona el nombre del Cliente.", "OK");
                return;
            }
            if (_itemsNota.Count == 0) {
                await DisplayAlert("Nota vacía", "Arrastra al menos un producto a la nota.", "OK");
                return;
            }

            // 2. Verificación de Stock antes de procesar
            foreach (var itemNota in _itemsNota)
            {
                // Every line is checked before anything is written, so one short line stops the
                // save with nothing stored. Stock and request are both converted to pieces, with a
                // Contenido of 0 or less counted as 1. For example, with Contenido 12, a stock of
                // 3 boxes and 5 pieces is 41 pieces, and selling 3 boxes and 6 pieces (42) is
                // refused.
                var itemInventario = await _database.GetInventarioItemAsync(_almacen.Id, itemNota.ProductoBase.Id);
                double contenido = itemNota.ProductoBase.Contenido > 0 ? itemNota.ProductoBase.Contenido : 1;

                double piezasDisponibles = ((itemInventario.StockPaquetes * contenido) + itemInventario.StockPiezas);
                double piezasAVender = (itemNota.CantidadCajas * contenido) + itemNota.CantidadPiezas;

                if (piezasAVender > piezasDisponibles) {
                    await DisplayAlert("Stock Insuficiente", $"No tienes suficiente '{itemNota.ProductoBase.Nombre}'.", "OK");
                    return;
                }
            }

            try
            {
                // 3. Totales y Crédito
                decimal totalGlobal = _itemsNota.Sum(i => i.Subtotal);

                // Leemos el pago inicial capturado (0 si no es válido)
                decimal pagoInicial = 0;
                // Empty or invalid text leaves the payment at 0. Parsing uses the current culture.
                decimal.TryParse(TxtPagoInicial.Text, out pagoInicial);

                // For a total of 500: a payment of 500 or more gives "Pagada", 200 gives "Parcial"
                // with a balance of 300, and 0 gives "Pendiente".
                string estadoPago = "Pendiente";
                if (pagoInicial >= totalGlobal) estadoPago = "Pagada";
                else if (pagoInicial > 0) estadoPago = "Parcial";

                // Método de pago elegido en el selector
                string metodoSeleccionado = PickerMetodoPago.SelectedItem?.ToString() ?? "No especificado";

                // 4. FOLIO
                string folioActual = LblFolioNota.Text;

                // 5. Guardar el Encabezado de la Salida
                var nuevaSalida = new Salida
                {
                    AlmacenId = _almacen.Id,
                    Fecha = DateTime.Now,
                    ClienteNombre = nombreCliente,
                    ClienteDireccion = TxtClienteDireccion.Text,
                    ClienteTelefono = TxtClienteTelefono.Text,
                    FolioNota = folioActual,
                    Total = totalGlobal,
                    Estado = "Aprobada",
                    IsCancelada = false,
                    TotalPagado = pagoInicial,
                    SaldoPendiente = totalGlobal - pagoInicial,
                    EstadoPago = estadoPago
                };
                // The header is saved before the payment and the details, which take
                // nuevaSalida.Id as their SalidaId.
                await _database.SaveSalidaAsync(nuevaSalida);

                // 6. Guardar el Pago Inicial en la bitácora (si hubo)
                if (pagoInicial > 0)
                {
                    // A payment record is written only when the initial payment is above zero,
                    // with the method chosen in the picker or "No especificado".
                    var abono = new AbonoSalida
                    {
                        SalidaId = nuevaSalida.Id,
                        Fecha = DateTime.Now,
                        Monto = pagoInicial,
                        MetodoPago = metodoSeleccionado,
                        Notas = "Pago Inicial (Enganche)"
                    };
                    await _database.SaveAbonoSalidaAsync(abono);
                }

                // 7. Guardar detalles y DESCONTAR del inventario físico
                foreach (var itemNota in _itemsNota)
                {
                    // Stores the product's code, name, prices and pieces per box as they are at
                    // the moment of sale, next to the quantities and the line subtotal.
                    var detalle = new SalidaDetalle
                    {
                        SalidaId = nuevaSalida.Id,
                        ProductoId = itemNota.ProductoBase.Id,
                        CodigoProducto = itemNota.ProductoBase.Codigo,
                        NombreProducto = itemNota.ProductoBase.Nombre,
                        PrecioVentaCaja = itemNota.ProductoBase.PrecioVentaCaja,
                        PrecioVentaUnidad = itemNota.ProductoBase.PrecioVentaUnidad,
                        PiezasPorCaja = itemNota.ProductoBase.Contenido > 0 ? itemNota.ProductoBase.Contenido : 1,
                        CantidadCajas = itemNota.CantidadCajas,
                        CantidadPiezas = itemNota.CantidadPiezas,
                        Subtotal = itemNota.Subtotal
                    };
                    await _database.SaveSalidaDetalleAsync(detalle);

                    // Actualizar Stock
                    var itemInventario = await _database.GetInventarioItemAsync(_almacen.Id, itemNota.ProductoBase.Id);
                    // Inventory is read again here instead of reusing the values from the stock
                    // check.
                    double piezasPorCaja = itemNota.ProductoBase.Contenido > 0 ? itemNota.ProductoBase.Contenido : 1;

                    double totalPiezasActuales = (itemInventario.StockPaquetes * piezasPorCaja) + itemInventario.StockPiezas;
                    double piezasAVender = (itemNota.CantidadCajas * piezasPorCaja) + itemNota.CantidadPiezas;

                    double nuevoTotalPiezas = totalPiezasActuales - piezasAVender;
                    // The remaining pieces are regrouped into whole boxes plus a remainder. For
                    // example, with 12 per box, 41 pieces minus 15 sold leaves 26, stored as 2
                    // boxes and 2 pieces.
                    itemInventario.StockPaquetes = Math.Floor(nuevoTotalPiezas / piezasPorCaja);
                    itemInventario.StockPiezas = nuevoTotalPiezas % piezasPorCaja;

                    await _database.SaveInventarioItemAsync(itemInventario);
                }

                // The page closes only after every write above succeeds. Any exception goes to the
                // alert below, and the page stays open.
                await DisplayAlert("Éxito", "Nota de Salida generada y guardada correctamente.", "OK");
                await Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Hubo un problema al guardar: " + ex.Message, "OK");
            }
        }

        // ==========================================
        // MODELO PARA LA IZQUIERDA (LECTURA)
        // ==========================================
        public class ProductoInventarioUI
        {
            /// <summary>
            /// Nombre, Codigo and both prices read ProductoBase on every access, so it must be set
            /// before the row is bound; CargarCatalogo always sets it.
            /// </summary>
            public Producto ProductoBase { get; set; }
            public string Nombre => ProductoBase.Nombre;
            public string Codigo => ProductoBase.Codigo;
            public decimal PrecioVentaCaja => ProductoBase.PrecioVentaCaja;
            public decimal PrecioVentaUnidad => ProductoBase.PrecioVentaUnidad;
            public double StockCajas { get; set; }
            public double StockPiezas { get; set; }
            /// <summary>
            /// For example, it shows "Stock: 3 cajas y 5 pzas".
            /// </summary>
            public string StockDisplay => $"Stock: {StockCajas} cajas y {StockPiezas} pzas";
        }

        // ==========================================
        // MODELO PARA LA DERECHA (LA NOTA EDITABLE)
        // ==========================================
        public class ItemSalidaUI : BindableObject
        {
            /// <summary>
            /// Must be set before any quantity; otherwise RecalcularSubtotal returns early and
            /// Subtotal stays at its previous value.
            /// </summary>
            public Producto ProductoBase { get; set; }
            private double _cantidadCajas;
            /// <summary>
            /// Each quantity change recalculates Subtotal, which the total and the saved detail
            /// depend on. A negative amount is kept at zero, so no line puts stock back.
            /// </summary>
            public double CantidadCajas { get { return _cantidadCajas; } set { _cantidadCajas = Math.Max(0, value); OnPropertyChanged(nameof(CantidadCajas)); RecalcularSubtotal(); } }
            private double _cantidadPiezas;
            /// <summary>
            /// Clamped at zero like CantidadCajas, and it also triggers a subtotal recalculation.
            /// </summary>
            public double CantidadPiezas { get { return _cantidadPiezas; } set { _cantidadPiezas = Math.Max(0, value); OnPropertyChanged(nameof(CantidadPiezas)); RecalcularSubtotal(); } }
            private decimal _subtotal;
            /// <summary>
            /// Any value written here is overwritten on the next quantity change, because
            /// RecalcularSubtotal assigns through this setter.
            /// </summary>
            public decimal Subtotal { get { return _subtotal; } set { _subtotal = value; OnPropertyChanged(nameof(Subtotal)); } }

            /// <summary>
            /// Boxes are priced at PrecioVentaCaja and loose pieces at PrecioVentaUnidad. For
            /// example, 2 boxes at 250 plus 3 pieces at 25 gives 575. The double quantities are
            /// cast to decimal before multiplying.
            /// </summary>
            public void RecalcularSubtotal()
            {
                if (ProductoBase == null) return;
                decimal precioCaja = ProductoBase.PrecioVentaCaja;
                decimal precioUnidad = ProductoBase.PrecioVentaUnidad;
                Subtotal = ((decimal)CantidadCajas * precioCaja) + ((decimal)CantidadPiezas * precioUnidad);
            }
        }
    }
}
