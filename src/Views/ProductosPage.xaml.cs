/*
 * Backs a product list view that loads every product from the database once and keeps them in
 * memory. Each change to a filter box re-filters that cached list and binds the result to the
 * grid. Create and detail pages open modally, and the list reloads from the database when they
 * disappear. Excel import reads the first sheet, checks its codes against stored products, asks
 * before replacing them, saves each row and can add supplier names. Export writes the rows
 * currently shown to a new workbook and saves it through a Windows save picker.
 */
using System;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Sistemainventario.Models;
using Sistemainventario.Data;

namespace Sistemainventario.Views
{
    public partial class ProductosPage : ContentView
    {
        /// <summary>
        /// Shared database handle, used for loading, import and the provider sync, and passed on to
        /// the popup and detail pages.
        /// </summary>
        private readonly Database _database;
        /// <summary>
        /// True from the moment a detail page is requested until it disappears or opening fails, so
        /// extra taps in that window cannot push a second page.
        /// </summary>
        private bool _abriendoDetalle;
        /// <summary>
        /// Full unfiltered cache that every filter pass reads from, so clearing filters restores
        /// all rows without a database query. It starts empty, so a filter pass before the first
        /// load shows an empty grid.
        /// </summary>
        private List<Producto> _todosLosProductos = new List<Producto>();

        public ProductosPage(Database database)
        {
            // Must run before CargarProductos, because AplicarFiltros reads the filter Entry
            // controls and the grid that XAML creates.
            InitializeComponent();
            _database = database;

            // Carga inicial de la cuadrícula de productos
            CargarProductos();
        }

        /// <summary>
        /// Runs as async void, fire-and-forget, from the constructor and event handlers. The cache
        /// is replaced only after the query completes, and a null _database just re-filters the
        /// current cache. Nothing awaits this method, so errors are shown in an alert instead of
        /// being thrown.
        /// </summary>
        private async void CargarProductos()
        {
            try
            {
                if (_database != null)
                {
                    var productos = await _database.GetProductosAsync();
                    // A null result becomes an empty list, so the filter lambda never runs over
                    // null.
                    _todosLosProductos = productos ?? new List<Producto>();
                }

                // Filtering again after a reload keeps whatever the user has typed in effect.
                AplicarFiltros();
            }
            catch (Exception ex)
            {
                // Mostrar alerta en caso de error al leer de SQLite
                if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
                {
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error", "No se pudieron cargar los productos: " + ex.Message, "OK");
                }
            }
        }

        /// <summary>
        /// Each filter is trimmed and lowercased. A blank filter matches everything, and a
        /// non-blank one must appear as a substring; the three are combined with AND. Example: text
        /// "ca" with provider "lala" keeps Codigo "CA-10" with Proveedor "Lala S.A.". The same
        /// product with a null Proveedor is dropped, because a null field never matches a non-empty
        /// filter.
        /// </summary>
        private void AplicarFiltros()
        {
            // Obtener textos de los filtros (Búsqueda, Categoría, Proveedor)
            string filtroTexto = TxtFiltroTexto.Text?.Trim().ToLower() ?? string.Empty;
            string filtroCategoria = TxtFiltroCategoria.Text?.Trim().ToLower() ?? string.Empty;
            string filtroProveedor = TxtFiltroProveedor.Text?.Trim().ToLower() ?? string.Empty;

            // The result is materialized with ToList, so ItemsSource holds a List<Producto>, which
            // the cast in OnExportarExcelClicked depends on.
            List<Producto> filtrados = _todosLosProductos.Where(p =>
                // 1. Búsqueda libre en el código o en el nombre del producto
                (string.IsNullOrWhiteSpace(filtroTexto) || 
                 (p.Codigo != null && p.Codigo.ToLower().Contains(filtroTexto)) ||
                 (p.Nombre != null && p.Nombre.ToLower().Contains(filtroTexto))) &&
                // 2. Filtro por la categoría escrita
                (string.IsNullOrWhiteSpace(filtroCategoria) || 
                 (p.Categoria != null && p.Categoria.ToLower().Contains(filtroCategoria))) &&
                // 3. Filtro por el proveedor escrito
                (string.IsNullOrWhiteSpace(filtroProveedor) || 
                 (p.Proveedor != null && p.Proveedor.ToLower().Contains(filtroProveedor)))
            ).ToList();

            // Inyectar los productos filtrados directamente en el grid
            ListaProductosGrid.ItemsSource = filtrados;
        }

        /// <summary>
        /// Se dispara al escribir en cualquier Entry de filtros.
        /// </summary>
        private void OnFiltroChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke rescans the whole in-memory list; no database access happens here.
            AplicarFiltros();
        }

        /// <summary>
        /// Limpia todos los campos de búsqueda y filtros, y resetea la cuadrícula.
        /// </summary>
        private void OnLimpiarFiltrosClicked(object sender, EventArgs e)
        {
            // After the three boxes are emptied, the explicit AplicarFiltros call below makes the
            // grid show the full cached list.
            TxtFiltroTexto.Text = string.Empty;
            TxtFiltroCategoria.Text = string.Empty;
            TxtFiltroProveedor.Text = string.Empty;

            AplicarFiltros();
        }

        /// <summary>
        /// Abre el popup de producto como página modal y recarga la lista al cerrarse.
        /// </summary>
        private async void OnAbrirPopupClicked(object sender, EventArgs e)
        {
            // The reload is subscribed before the push, so however the popup closes, the grid
            // refreshes.
            var popup = new ProductoPopupPage(_database);
            popup.Disappearing += (s, args) => CargarProductos();

            // Falls back to the main page's navigation when this view has no navigation of its
            // own.
            var navigation = Navigation ?? Microsoft.Maui.Controls.Application.Current?.MainPage?.Navigation;
            if (navigation != null)
                await navigation.PushModalAsync(popup);
        }

        /// <summary>
        /// Abre la vista de solo lectura del producto, mostrando todos sus datos de golpe.
        /// </summary>
        private async void OnVerDetalleClicked(object sender, EventArgs e)
        {
            // Ignores taps while a detail page is open or being opened.
            if (_abriendoDetalle)
                return;

            // The product comes from the button's CommandParameter. Any other sender or parameter
            // is ignored without setting the flag.
            if (sender is not Button btn || btn.CommandParameter is not Producto producto)
                return;

            _abriendoDetalle = true;

            try
            {
                var detalle = new ProductoDetallePage(_database, producto);
                // On disappearance the flag is cleared and the list reloads, so edits made on the
                // detail page show up.
                detalle.Disappearing += (s, args) =>
                {
                    _abriendoDetalle = false;
                    CargarProductos();
                };

                var navigation = Navigation ?? Microsoft.Maui.Controls.Application.Current?.MainPage?.Navigation;
                if (navigation != null)
                    await navigation.PushModalAsync(detalle);
            }
            catch (Exception ex)
            {
                // The flag is reset on failure so later taps can open the page again.
                _abriendoDetalle = false;
                if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error", "No se pudo abrir el producto: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Importa un archivo de Excel (.xlsx) con ClosedXML. 
        /// Lee el catálogo, detecta repetidos y sincroniza los proveedores directamente en SQLite.
        /// </summary>
        private async void OnImportarExcelClicked(object sender, EventArgs e)
        {
            // 1. Mostrar el aviso de guía de columnas
            bool continuar = await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(
                "Importar Catálogo de Excel",
                "El archivo Excel debe respetar el orden exacto de las columnas:\n\n" +
                "1. Código\n" +
                "2. Categoría\n" +
                "3. Nombre\n" +
                "4. Empaque\n" +
                "5. Piezas/Kg\n" +
                "6. Proveedor\n" +
                "7. Precio Compra\n" +
                "8. P. Venta (Caja)\n" +
                "9. P. Venta (Unidad)\n" +
                "10. Stock Mínimo\n\n" +
                "¿Deseas seleccionar el archivo?",
                "Sí, Seleccionar",
                "Cancelar");

            // Declining the column guide ends here, before the file picker opens.
            if (!continuar) return;

            // Everything from picking the file to saving runs inside one try, so any failure shows
            // a single alert. Products saved before the failure stay saved.
            try
            {
                // 2. Abrir el selector de archivos filtrado exclusivamente para archivos .xlsx
                var fileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".xlsx" } },
                    { DevicePlatform.Android, new[] { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" } },
                    { DevicePlatform.iOS, new[] { "com.microsoft.excel.xlsx" } },
                    { DevicePlatform.MacCatalyst, new[] { "xlsx" } }
                });

                // The file type filter is set per platform. The result is null when the user
                // dismisses the picker.
                var result = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = "Selecciona el archivo Excel de productos",
                    FileTypes = fileType
                });

                if (result == null) return;

                var productosNuevos = new List<Producto>();

                // 3. Leer el Excel usando ClosedXML
                using (var stream = await result.OpenReadAsync())
                using (var workbook = new XLWorkbook(stream))
                {
                    // Only the first worksheet is read; any other sheets are ignored.
                    var hoja = workbook.Worksheet(1); // Tomamos la primera hoja de cálculo
                    // RowsUsed leaves out empty rows, and Skip(1) drops the first used row as the
                    // header.
                    var filas = hoja.RowsUsed().Skip(1); // Omitimos la fila 1 (los encabezados)

                    foreach (var fila in filas)
                    {
                        // Columns are read by position 1 to 10, in the order the guide shows. Text
                        // fields are trimmed. Numeric fields are parsed from the cell text with
                        // TryParse under the current culture, and an empty or unparsable value
                        // becomes 0 rather than rejecting the row. FechaRegistro is set to the
                        // import time.
                        var p = new Producto
                        {
                            Codigo = fila.Cell(1).GetString().Trim(),
                            Categoria = fila.Cell(2).GetString().Trim(),
                            Nombre = fila.Cell(3).GetString().Trim(),
                            Empaque = fila.Cell(4).GetString().Trim(),
                            Contenido = double.TryParse(fila.Cell(5).GetString(), out var cont) ? cont : 0,
                            Proveedor = fila.Cell(6).GetString().Trim(),
                            PrecioCompra = decimal.TryParse(fila.Cell(7).GetString(), out var pCompra) ? pCompra : 0,
                            PrecioVentaCaja = decimal.TryParse(fila.Cell(8).GetString(), out var pCaja) ? pCaja : 0,
                            PrecioVentaUnidad = decimal.TryParse(fila.Cell(9).GetString(), out var pUni) ? pUni : 0,
                            StockMinimo = double.TryParse(fila.Cell(10).GetString(), out var sMin) ? sMin : 0,
                            FechaRegistro = DateTime.Now
                        };

                        // Solo agregamos si el código no viene vacío
                        if (!string.IsNullOrWhiteSpace(p.Codigo))
                        {
                            // Rows with a blank code are dropped silently and never reach the
                            // count shown at the end.
                            productosNuevos.Add(p);
                        }
                    }
                }

                // 4. Validar si hay productos con el mismo código a los que recolecté en SQLite
                var productosExistentes = await _database.GetProductosAsync();
                // Conflicts are collected only against codes already stored before this import; a
                // code repeated inside the file is not reported here.
                var conflictos = new List<string>();

                foreach (var nuevo in productosNuevos)
                {
                    // Matching ignores case, so "ab-1" in the file conflicts with a stored "AB-1".
                    var existente = productosExistentes.FirstOrDefault(p => p.Codigo.Equals(nuevo.Codigo, StringComparison.OrdinalIgnoreCase));
                    if (existente != null)
                    {
                        conflictos.Add($"• Código: {nuevo.Codigo} ({nuevo.Nombre})");
                    }
                }

                if (conflictos.Count > 0)
                {
                    // Only the first five conflicts are listed. Example: 8 conflicts show five
                    // lines followed by "...y 3 más."
                    string reporte = string.Join("\n", conflictos.Take(5));
                    if (conflictos.Count > 5) reporte += $"\n...y {conflictos.Count - 5} más.";

                    bool reemplazar = await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(
                        "Conflictos Encontrados",
                        "Se detectaron códigos repetidos en la base de datos:\n\n" + reporte + "\n\n¿Qué deseas hacer?",
                        "Reemplazar productos",
                        "Cancelar");

                    if (!reemplazar) 
                    {
                        // Cancelling returns before any product is written, so nothing from the
                        // file is saved.
                        return; // El usuario canceló la importación
                    }
                }

                // 5. Guardar/Actualizar los productos en masa directamente en SQLite
                foreach (var producto in productosNuevos)
                {
                    // Uses the same case-insensitive lookup as the conflict check, but against the
                    // list that grows during this loop.
                    var existente = productosExistentes.FirstOrDefault(p => p.Codigo.Equals(producto.Codigo, StringComparison.OrdinalIgnoreCase));
                    
                    // Si existe, asignamos su ID para que reemplace el registro original en lugar de generar un duplicado
                    if (existente != null)
                    {
                        producto.Id = existente.Id;
                    }

                    // Products are saved one at a time, each awaited before the next.
                    await _database.SaveProductoAsync(producto);
                    // A code new to the database counts as existing for the rows after it.
                    if (existente == null) productosExistentes.Add(producto);
                }

                // 6. Sincronizar los proveedores: agregar o actualizar los nombres detectados (respetando datos manuales)
                bool actualizarProv = await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(
                    "Sincronizar Proveedores",
                    "¿Quieres agregar los proveedores detectados en el archivo a tu catálogo de contactos?",
                    "Aceptar",
                    "Cancelar");

                // Provider sync is optional and runs after the products are already saved;
                // declining it leaves the import in place.
                if (actualizarProv)
                {
                    // Extraer los nombres de proveedores únicos de la carga de Excel (omitiendo vacíos)
                    var nombresProveedoresExcel = productosNuevos
                        .Where(p => !string.IsNullOrWhiteSpace(p.Proveedor))
                        .Select(p => p.Proveedor.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Existing providers are loaded once. A null result becomes an empty list, so
                    // every name is then treated as new. Names from the file were already made
                    // unique ignoring case, keeping the first spelling seen, so "Lala" and "LALA"
                    // become "Lala".
                    var proveedoresExistentes = await _database.GetProveedoresAsync() ?? new List<Proveedor>();

                    // Counters used only for the summary alert.
                    int provNuevos = 0;
                    int provActualizados = 0;

                    // Because the names are already unique, a provider created in this loop is
                    // never looked up again, so the existing list does not need updating.
                    foreach (var nombreProv in nombresProveedoresExcel)
                    {
                        // A match only overwrites Nombre with the file's spelling and keeps the
                        // other fields. It is counted as updated even when the spelling is
                        // identical.
                        var existente = proveedoresExistentes.FirstOrDefault(p => p.Nombre.Equals(nombreProv, StringComparison.OrdinalIgnoreCase));

                        if (existente != null)
                        {
                            // RESPETA LOS DATOS MANUALES: Solo refresca el nombre por si el Excel lo trae con diferente mayúscula
                            existente.Nombre = nombreProv;
                            await _database.SaveProveedorAsync(existente);
                            provActualizados++;
                        }
                        else
                        {
                            // Si es nuevo, creamos el proveedor con campos de contacto vacíos para que los llene luego
                            var nuevoProv = new Proveedor
                            {
                                Nombre = nombreProv,
                                Telefono = string.Empty,
                                Correo = string.Empty,
                                Direccion = string.Empty,
                                FechaRegistro = DateTime.Now
                            };
                            await _database.SaveProveedorAsync(nuevoProv);
                            provNuevos++;
                        }
                    }

                    // Summary of new and matched providers, shown before the final product
                    // message.
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(
                        "Proveedores Sincronizados",
                        $"Se procesaron los proveedores correctamente:\n" +
                        $"- Nuevos agregados: {provNuevos}\n" +
                        $"- Ya existentes (respetando sus datos): {provActualizados}",
                        "OK");
                }

                // Recargar la cuadrícula de productos
                CargarProductos();

                // The count covers every row that had a code, including rows whose code repeated
                // an earlier row and overwrote it.
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Éxito",
                    $"Se importaron {productosNuevos.Count} productos correctamente.", "OK");
            }
            catch (Exception ex)
            {
                // The message talks about reading the file, but a failure at any step, database
                // writes included, ends here.
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error",
                    "No se pudo leer el archivo Excel: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Exporta el catálogo de productos a un archivo Excel (.xlsx) real usando ClosedXML.
        /// </summary>
        private async void OnExportarExcelClicked(object sender, EventArgs e)
        {
            try
            {
                // Exports what the grid shows: the filtered list set by AplicarFiltros, or the
                // full cache when ItemsSource is not a List<Producto>.
                var productos = ListaProductosGrid.ItemsSource as List<Producto> ?? _todosLosProductos;

                // With nothing to export, the method warns and stops before a workbook or picker
                // is created.
                if (productos.Count == 0)
                {
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Aviso", "No hay productos para exportar.", "OK");
                    return;
                }

                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Productos");

                // Column layout: ID, then the ten imported fields in the guide's order, then the
                // registration date.
                worksheet.Cell(1, 1).Value = "ID";
                worksheet.Cell(1, 2).Value = "Código";
                worksheet.Cell(1, 3).Value = "Categoría";
                worksheet.Cell(1, 4).Value = "Nombre";
                worksheet.Cell(1, 5).Value = "Empaque";
                worksheet.Cell(1, 6).Value = "Piezas/Kg";
                worksheet.Cell(1, 7).Value = "Proveedor";
                worksheet.Cell(1, 8).Value = "Precio Compra";
                worksheet.Cell(1, 9).Value = "P. Venta (Caja)";
                worksheet.Cell(1, 10).Value = "P. Venta (Unidad)";
                worksheet.Cell(1, 11).Value = "Stock Mínimo";
                worksheet.Cell(1, 12).Value = "Fecha Registro";

                // Bold white text on a blue fill is applied to the whole of row 1.
                var headerRow = worksheet.Row(1);
                headerRow.Style.Font.Bold = true;
                headerRow.Style.Fill.BackgroundColor = XLColor.FromHtml("#2563EB");
                headerRow.Style.Font.FontColor = XLColor.White;

                // Data starts at row 2, under the header, and advances one row per product.
                int row = 2;
                foreach (var p in productos)
                {
                    worksheet.Cell(row, 1).Value = p.Id;
                    worksheet.Cell(row, 2).Value = p.Codigo;
                    worksheet.Cell(row, 3).Value = p.Categoria;
                    worksheet.Cell(row, 4).Value = p.Nombre;
                    worksheet.Cell(row, 5).Value = p.Empaque;
                    worksheet.Cell(row, 6).Value = p.Contenido;
                    worksheet.Cell(row, 7).Value = p.Proveedor;
                    worksheet.Cell(row, 8).Value = p.PrecioCompra;
                    worksheet.Cell(row, 9).Value = p.PrecioVentaCaja;
                    worksheet.Cell(row, 10).Value = p.PrecioVentaUnidad;
                    worksheet.Cell(row, 11).Value = p.StockMinimo;
                    // The date is written as dd/MM/yyyy text, not as an Excel date value.
                    worksheet.Cell(row, 12).Value = p.FechaRegistro.ToString("dd/MM/yyyy");

                    row++;
                }

                // Widths are adjusted after all data is written, so they fit the longest value.
                worksheet.Columns().AdjustToContents();

                // The timestamp goes down to the second, so repeated exports suggest different
                // file names.
                string fileName = $"Inventario_Productos_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";

                // Uses the WinRT save picker directly, so this path relies on Windows APIs.
                var savePicker = new Windows.Storage.Pickers.FileSavePicker();
                savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
                savePicker.FileTypeChoices.Add("Hoja de cálculo Excel", new System.Collections.Generic.List<string>() { ".xlsx" });
                savePicker.SuggestedFileName = fileName;

                // On desktop the picker must be tied to a window handle before it is shown. Here
                // the handle comes from the first MAUI window's native WinUI window.
                var mauiWindow = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
                var nativeWindow = mauiWindow?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                var windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(nativeWindow);
                WinRT.Interop.InitializeWithWindow.Initialize(savePicker, windowHandle);

                // Null when the user cancels, in which case nothing is written and no message
                // appears.
                var file = await savePicker.PickSaveFileAsync();

                if (file != null)
                {
                    // The stream and the workbook are disposed when their scopes end, after SaveAs
                    // has written the file.
                    using var stream = await file.OpenStreamForWriteAsync();
                    workbook.SaveAs(stream);

                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Éxito", "El archivo se guardó correctamente.", "OK");
                }
            }
            catch (Exception ex)
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error", "No se pudo exportar el archivo: " + ex.Message, "OK");
            }
        }
    }
}
