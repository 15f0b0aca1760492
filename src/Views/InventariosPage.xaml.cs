/*
 * Shows the inventory of one chosen warehouse, lets the user filter it, adjust or remove rows,
 * open the add and kardex pages, and export the list to an .xlsx file. The constructor fills the
 * warehouse picker. Picking a warehouse loads its inventory rows, joins them with products to fill
 * in name, code, category and supplier, and keeps the full result in _inventarioActual. The grid
 * always shows a filtered copy of that list. Delete, stock adjustment and the add page closing all
 * reload from the database for the warehouse the picker holds. Export uses Windows storage and
 * WinUI window APIs, so it only acts when the native window is a WinUI window.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;
using Microsoft.Maui.ApplicationModel;
using System.Globalization;
using System.IO;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Sistemainventario.Views
{
    public partial class InventariosPage : ContentView
    {
        private readonly Database _database;
        /// <summary>
        /// Bound to PickerAlmacenes; each load replaces it, and a null database result becomes an
        /// empty list, so it is never null.
        /// </summary>
        private List<Almacen> _almacenes = new List<Almacen>();

        // Lista completa en memoria del inventario actual
        private List<InventarioItem> _inventarioActual = new List<InventarioItem>();

        /// <summary>
        /// InitializeComponent must run first because CargarAlmacenes sets
        /// PickerAlmacenes.ItemsSource; since that call is async void, the constructor returns
        /// before the warehouses arrive.
        /// </summary>
        public InventariosPage(Database database)
        {
            InitializeComponent();
            _database = database;
            CargarAlmacenes();
        }

        /// <summary>
        /// Being async void, this method handles its own failures: an exception becomes an alert
        /// when a main page exists and is otherwise dropped; nothing loads when _database is null.
        /// </summary>
        private async void CargarAlmacenes()
        {
            try
            {
                if (_database != null)
                {
                    var almacenesDb = await _database.GetAlmacenesAsync();
                    _almacenes = almacenesDb ?? new List<Almacen>();
                    PickerAlmacenes.ItemsSource = _almacenes;
                }
            }
            catch (Exception ex)
            {
                if (Application.Current?.MainPage != null)
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "No se pudieron cargar los almacenes: " + ex.Message, "OK");
                }
            }
        }

        /// <summary>
        /// Only a selection that is an Almacen triggers a reload; clearing the picker leaves the
        /// grid with the previous rows.
        /// </summary>
        private async void OnAlmacenSelectedChanged(object sender, EventArgs e)
        {
            if (PickerAlmacenes.SelectedItem is Almacen almacen)
            {
                await CargarInventarioPorAlmacen(almacen.Id);
            }
        }

        /// <summary>
        /// Runs two queries, then joins rows to products in memory by ProductoId with a linear
        /// search per row; rows with no matching product keep whatever Nombre and Codigo they came
        /// with. The result replaces the in-memory list and passes through AplicarFiltros, so text
        /// already typed in the filters still applies after a reload.
        /// </summary>
        private async Task CargarInventarioPorAlmacen(int almacenId)
        {
            try
            {
                if (_database == null) return;

                var inventarioDb = await _database.GetInventarioPorAlmacenAsync(almacenId) ?? new List<InventarioItem>();
                var productos = await _database.GetProductosAsync() ?? new List<Producto>();

                // Cruzamos y rellenamos los nombres de los productos
                foreach (var item in inventarioDb)
                {
                    // Example: a row with ProductoId 7 and a product with Id 7 takes that
                    // product's Nombre, Codigo, Categoria and Proveedor.
                    var producto = productos.FirstOrDefault(p => p.Id == item.ProductoId);
                    if (producto != null)
                    {
                        item.Nombre = producto.Nombre;
                        item.Codigo = producto.Codigo;
                        // Llenamos los datos extendidos para las búsquedas
                        item.Categoria = producto.Categoria;
                        item.Proveedor = producto.Proveedor;
                    }
                }

                // Guardamos la lista completa en memoria
                _inventarioActual = inventarioDb;

                // Mostramos en pantalla (aplicando filtros si hay texto escrito)
                AplicarFiltros();
            }
            catch (Exception ex)
            {
                if (Application.Current?.MainPage != null)
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "No se pudo cargar el inventario: " + ex.Message, "OK");
                }
            }
        }

        // --- LÓGICA DE FILTRADO ---
        private void AplicarFiltros()
        {
            // Filter text is trimmed and lowercased, and a null entry becomes empty, which turns
            // that filter off.
            string filtroTexto = TxtFiltroTexto.Text?.Trim().ToLower() ?? string.Empty;
            string filtroCategoria = TxtFiltroCategoria.Text?.Trim().ToLower() ?? string.Empty;
            string filtroProveedor = TxtFiltroProveedor.Text?.Trim().ToLower() ?? string.Empty;

            // All three filters must match together; the first one matches when either code or
            // name contains the text. Matching is by substring. Example: text "tor" with the other
            // filters empty keeps any row whose code or name contains "tor". Once a category or
            // supplier filter is set, rows with a null value in that field are excluded.
            var listaFiltrada = _inventarioActual.Where(p =>
                (string.IsNullOrWhiteSpace(filtroTexto) ||
                 (p.Codigo != null && p.Codigo.ToLower().Contains(filtroTexto)) ||
                 (p.Nombre != null && p.Nombre.ToLower().Contains(filtroTexto)))
                &&
                (string.IsNullOrWhiteSpace(filtroCategoria) ||
                 (p.Categoria != null && p.Categoria.ToLower().Contains(filtroCategoria)))
                &&
                (string.IsNullOrWhiteSpace(filtroProveedor) ||
                 (p.Proveedor != null && p.Proveedor.ToLower().Contains(filtroProveedor)))
            ).ToList();

            // A new list is assigned each time, while _inventarioActual stays untouched, so
            // emptying the filters brings every row back.
            ListaInventarioGrid.ItemsSource = listaFiltrada;
        }

        /// <summary>
        /// Each keystroke in any filter entry reruns the filter over the in-memory list with no
        /// database query.
        /// </summary>
        private void OnFiltroChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltros();
        }

        // Limpiar los campos
        private void OnLimpiarFiltrosClicked(object sender, EventArgs e)
        {
            TxtFiltroTexto.Text = string.Empty;
            TxtFiltroCategoria.Text = string.Empty;
            TxtFiltroProveedor.Text = string.Empty;
            // The explicit call makes sure the full list is shown after the entries are emptied.
            AplicarFiltros(); // Recargamos la lista completa
        }
        // --------------------------------

        // --- ACCIONES DE LOS BOTONES ---

        private async void OnAgregarProductoClicked(object sender, EventArgs e)
        {
            // The add page needs the selected warehouse, so nothing opens without one.
            var almacenSeleccionado = PickerAlmacenes.SelectedItem as Almacen;

            if (almacenSeleccionado == null)
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Aviso", "Primero selecciona un almacén en la lista desplegable.", "OK");
                return;
            }

            if (Application.Current?.MainPage != null)
            {
                // The list is reloaded when the add page closes.
                var pagina = new AgregarInventarioPage(_database, almacenSeleccionado);
                // The handler captures the warehouse chosen when the page opened, so the reload
                // targets that warehouse even if the picker changed in the meantime.
                pagina.Disappearing += async (s, args) => await CargarInventarioPorAlmacen(almacenSeleccionado.Id);
                await Application.Current.MainPage.Navigation.PushModalAsync(pagina);
            }
        }

        private async void OnKardexClicked(object sender, EventArgs e)
        {
            // Row buttons carry their InventarioItem in CommandParameter; the handler does nothing
            // if no warehouse is selected.
            if (sender is Button btn && btn.CommandParameter is InventarioItem item)
            {
                var almacenSeleccionado = PickerAlmacenes.SelectedItem as Almacen;
                if (almacenSeleccionado == null) return;

                if (Application.Current?.MainPage != null)
                {
                    // Pasamos el nombre
                    await Application.Current.MainPage.Navigation.PushModalAsync(new KardexPage(_database, item, almacenSeleccionado.Id, almacenSeleccionado.Nombre));
                }
            }
        }

        private async void OnEliminarProductoClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is InventarioItem item)
            {
                if (Application.Current?.MainPage == null) return;

                // Removal is refused while either count is above zero. Example: 0 boxes and 3
                // pieces are denied; 0 and 0 go on to confirmation.
                if (item.StockPaquetes > 0 || item.StockPiezas > 0)
                {
                    await Application.Current.MainPage.DisplayAlert("Operación denegada", "No se puede eliminar un producto que aún tiene existencias. Primero ajusta el stock a 0.", "Entendido");
                    return;
                }

                bool confirmar = await Application.Current.MainPage.DisplayAlert(
                    "Confirmar",
                    $"¿Deseas remover definitivamente '{item.Nombre}' de esta bodega?",
                    "Sí, remover",
                    "Cancelar");

                if (confirmar)
                {
                    // After deletion the list is reloaded from the database instead of removing
                    // the row from memory, so the grid shows the stored state.
                    await _database.DeleteInventarioItemAsync(item);

                    if (PickerAlmacenes.SelectedItem is Almacen almacen)
                        await CargarInventarioPorAlmacen(almacen.Id);
                }
            }
        }

        /// <summary>
        /// The row being edited in the stock popup. OnAjustarClicked sets it, and a successful save
        /// or a cancel clears it; saving while it is null does nothing.
        /// </summary>
        private InventarioItem _itemAAjustar;

        private void OnAjustarClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is InventarioItem item)
            {
                _itemAAjustar = item;

                LblPopupProducto.Text = $"{item.Nombre}\n(SKU: {item.Codigo})";
                // The popup is prefilled with the current counts written in the current culture,
                // which matches the culture double.TryParse uses on save.
                TxtPopupCajas.Text = item.StockPaquetes.ToString();
                TxtPopupUnidades.Text = item.StockPiezas.ToString();

                PopupAjustarStock.IsVisible = true;
            }
        }

        private async void OnGuardarAjusteClicked(object sender, EventArgs e)
        {
            if (_itemAAjustar == null) return;

            // Both fields must parse as numbers; no range check is applied. On failure an alert is
            // shown, the popup stays open, and the item is left unchanged.
            if (double.TryParse(TxtPopupCajas.Text, out double nuevasCajas) &&
                double.TryParse(TxtPopupUnidades.Text, out double nuevasUnidades))
            {
                // This changes the same object held in _inventarioActual, before it is saved.
                _itemAAjustar.StockPaquetes = nuevasCajas;
                _itemAAjustar.StockPiezas = nuevasUnidades;

                await _database.SaveInventarioItemAsync(_itemAAjustar);

                PopupAjustarStock.IsVisible = false;
                _itemAAjustar = null;

                // The reload replaces the in-memory list with fresh rows from the database.
                if (PickerAlmacenes.SelectedItem is Almacen almacen)
                    await CargarInventarioPorAlmacen(almacen.Id);
            }
            else
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Error", "Por favor ingresa cantidades numéricas.", "OK");
            }
        }

        private void OnCancelarAjusteClicked(object sender, EventArgs e)
        {
            PopupAjustarStock.IsVisible = false;
            // Only the reference is dropped; the item was not modified before saving, so nothing
            // needs reverting.
            _itemAAjustar = null;
        }

        // ==========================================
        // 🟢 EXPORTAR INVENTARIO A EXCEL NATIVO 🟢
        // ==========================================
        private async void OnExportarInventarioClicked(object sender, EventArgs e)
        {
            var almacen = PickerAlmacenes.SelectedItem as Almacen;
            if (almacen == null)
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Aviso", "Selecciona un almacén primero.", "OK");
                return;
            }

            // Export uses the full in-memory list, not the filtered grid, and needs at least one
            // row.
            if (_inventarioActual == null || !_inventarioActual.Any())
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Aviso", "La bodega está vacía, no hay nada que exportar.", "OK");
                return;
            }

            try
            {
                // Products are read again, so exported code, name, category and supplier come from
                // the current product records and fall back to the values stored on the row.
                var productos = await _database.GetProductosAsync() ?? new List<Producto>();

                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Inventario");

                    // Título y fecha (A1 ... I1)
                    ws.Cell(1, 1).Value = $"Inventario de Bodega: {almacen.Nombre}";
                    // Title and date are merged across columns A to I, the nine data columns
                    // below.
                    ws.Range(1, 1, 1, 9).Merge().Style.Font.SetBold().Font.FontSize = 16;

                    ws.Cell(2, 1).Value = $"Fecha de exportación: {DateTime.Now:dd/MM/yyyy HH:mm}";
                    ws.Range(2, 1, 2, 9).Merge().Style.Font.SetItalic();

                    // Encabezados
                    int fila = 4;
                    ws.Cell(fila, 1).Value = "Código (SKU)";
                    ws.Cell(fila, 2).Value = "Nombre del Producto";
                    ws.Cell(fila, 3).Value = "Categoría";
                    ws.Cell(fila, 4).Value = "Proveedor";
                    ws.Cell(fila, 5).Value = "Cajas (Paquetes)";
                    ws.Cell(fila, 6).Value = "Unidades (Piezas)";
                    ws.Cell(fila, 7).Value = "Costo Caja";
                    ws.Cell(fila, 8).Value = "Costo Unitario";
                    ws.Cell(fila, 9).Value = "Valor Total";

                    // Estilo encabezados
                    var rangoEncabezados = ws.Range(fila, 1, fila, 9);
                    rangoEncabezados.Style.Font.SetBold();
                    rangoEncabezados.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;

                    // Headers are on row 4, so data starts on row 5 and row 3 stays blank.
                    int primeraFilaDatos = fila + 1;
                    fila++;

                    // Filas de datos
                    foreach (var item in _inventarioActual)
                    {
                        var producto = productos.FirstOrDefault(p => p.Id == item.ProductoId);

                        string skuReal = producto != null ? producto.Codigo : item.Codigo;
                        string nombreReal = producto != null ? producto.Nombre : item.Nombre;
                        string categoriaReal = producto != null ? producto.Categoria : item.Categoria;
                        string proveedorReal = producto != null ? producto.Proveedor : item.Proveedor;
                        // Without a matching product the box cost is 0, which makes that row's
                        // unit cost and value 0.
                        decimal costoCaja = producto != null ? producto.PrecioCompra : 0m;

                        // The divisor for unit cost is the product's Contenido if positive,
                        // otherwise the row's, otherwise 1, so the formula never divides by zero.
                        double contenidoReal = 1;
                        if (producto != null && producto.Contenido > 0)
                            contenidoReal = producto.Contenido;
                        else if (item.Contenido > 0)
                            contenidoReal = item.Contenido;

                        ws.Cell(fila, 1).Value = skuReal;
                        ws.Cell(fila, 2).Value = nombreReal;
                        ws.Cell(fila, 3).Value = categoriaReal;
                        ws.Cell(fila, 4).Value = proveedorReal;
                        ws.Cell(fila, 5).Value = item.StockPaquetes;
                        ws.Cell(fila, 6).Value = item.StockPiezas;

                        ws.Cell(fila, 7).Value = costoCaja;
                        ws.Cell(fila, 7).Style.NumberFormat.Format = "$ #,##0.00";

                        // Invariant culture keeps a dot as the decimal separator inside the
                        // formula text. Example: a box cost of 120 and a Contenido of 12 on row 5
                        // give "=G5/12", which is 10.
                        ws.Cell(fila, 8).FormulaA1 = $"=G{fila}/{contenidoReal.ToString(CultureInfo.InvariantCulture)}";
                        ws.Cell(fila, 8).Style.NumberFormat.Format = "$ #,##0.00";

                        // Example: E=3 boxes, G=120, F=5 pieces and H=10 give (3*120)+(5*10) =
                        // 410.
                        ws.Cell(fila, 9).FormulaA1 = $"=(E{fila}*G{fila})+(F{fila}*H{fila})";
                        ws.Cell(fila, 9).Style.NumberFormat.Format = "$ #,##0.00";

                        fila++;
                    }

                    // TOTAL FINAL
                    ws.Cell(fila, 8).Value = "TOTAL EN DINERO:";
                    ws.Cell(fila, 8).Style.Font.SetBold();
                    ws.Cell(fila, 8).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;

                    // With three rows on 5 to 7, the total sits on row 8 as SUM(I5:I7); because
                    // the list is non-empty, the range always covers at least one row.
                    ws.Cell(fila, 9).FormulaA1 = $"=SUM(I{primeraFilaDatos}:I{fila - 1})";
                    ws.Cell(fila, 9).Style.Font.SetBold();
                    ws.Cell(fila, 9).Style.NumberFormat.Format = "$ #,##0.00";

                    // Column widths are adjusted only after every cell is written, so they fit the
                    // final content.
                    ws.Columns().AdjustToContents();

                    // ==========================================
                    // 🟢 PEDIR AL USUARIO DÓNDE GUARDAR 🟢
                    // ==========================================
                    var ventanaMaui = Application.Current?.MainPage?.Window;
                    // When there is no window, or the platform view is not a WinUI window, this is
                    // null and the export ends without saving or showing a message.
                    var ventanaNativa = ventanaMaui?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;

                    if (ventanaNativa != null)
                    {
                        var hwnd = WindowNative.GetWindowHandle(ventanaNativa);
                        var picker = new FileSavePicker();
                        // A FileSavePicker in a desktop WinUI app must be tied to the window
                        // handle before it is shown.
                        InitializeWithWindow.Initialize(picker, hwnd);
                        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                        picker.FileTypeChoices.Add("Archivo de Excel", new List<string> { ".xlsx" });
                        // Spaces in the warehouse name become underscores, and the date is
                        // appended; the .xlsx extension comes from the file type choice.
                        picker.SuggestedFileName = $"Inventario_{almacen.Nombre.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd}";

                        // A null result means the user cancelled, and nothing is written.
                        StorageFile archivo = await picker.PickSaveFileAsync();

                        if (archivo != null)
                        {
                            using (var memoria = new MemoryStream())
                            {
                                // The workbook is saved to memory first and rewound to position 0
                                // so the copy starts at the first byte.
                                wb.SaveAs(memoria);
                                memoria.Position = 0;

                                using (var destino = await archivo.OpenStreamForWriteAsync())
                                {
                                    // Truncating first keeps bytes from a larger file that is
                                    // being overwritten from being left after the new content.
                                    destino.SetLength(0);
                                    await memoria.CopyToAsync(destino);
                                }
                            }

                            if (Application.Current?.MainPage != null)
                            {
                                bool abrirArchivo = await Application.Current.MainPage.DisplayAlert(
                                    "Exportación Exitosa",
                                    "El archivo se ha guardado correctamente con los cálculos exactos.\n\n¿Deseas abrirlo ahora?",
                                    "Sí, abrir Excel",
                                    "Cerrar");

                                if (abrirArchivo)
                                {
                                    // Opens the saved file with the system's default application
                                    // for its path.
                                    await Launcher.Default.OpenAsync(new OpenFileRequest("Abrir Excel", new ReadOnlyFile(archivo.Path)));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch covers building the workbook, the picker, the file write and the
                // launch.
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert("Error", $"Ocurrió un error al exportar: {ex.Message}", "OK");
            }
        }
    }
}
