using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sistemainventario.Data;
using Sistemainventario.Models;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Sistemainventario.Views
{
    public partial class ClientesProveedoresPage : ContentView
    {
        private readonly Database _database;
        
        private bool _esModoCliente;
        private Cliente? _clienteEnEdicion;
        private Proveedor? _proveedorEnEdicion;

        // Variables para guardar la lista completa antes de filtrar
        private List<Cliente> _clientesCompletos = new();
        private List<Proveedor> _proveedoresCompletos = new();

        public ClientesProveedoresPage(Database database)
        {
            InitializeComponent();
            _database = database;
            PickerTipo.SelectedIndex = 0;
        }

        private async void OnPickerTipoChanged(object sender, EventArgs e)
        {
            if (TxtBuscarNombre != null) TxtBuscarNombre.Text = string.Empty;

            if (PickerTipo.SelectedIndex == 0)
            {
                if (ListaClientes != null) ListaClientes.IsVisible = true;
                if (ListaProveedores != null) ListaProveedores.IsVisible = false;
                await CargarClientes();
            }
            else if (PickerTipo.SelectedIndex == 1)
            {
                if (ListaClientes != null) ListaClientes.IsVisible = false;
                if (ListaProveedores != null) ListaProveedores.IsVisible = true;
                await CargarProveedores();
            }
        }

        private async Task CargarClientes()
        {
            var lista = await _database.GetClientesAsync();
            _clientesCompletos = lista ?? new List<Cliente>();
            AplicarFiltroBuscador(); 
        }

        private async Task CargarProveedores()
        {
            var lista = await _database.GetProveedoresAsync();
            _proveedoresCompletos = lista ?? new List<Proveedor>();
            AplicarFiltroBuscador(); 
        }

        private void OnBuscarNombreChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltroBuscador();
        }

        private void AplicarFiltroBuscador()
        {
            if (TxtBuscarNombre == null || PickerTipo == null) return;

            string filtro = TxtBuscarNombre.Text?.ToLower() ?? string.Empty;

            if (PickerTipo.SelectedIndex == 0)
            {
                if (string.IsNullOrWhiteSpace(filtro)) { ListaClientes.ItemsSource = _clientesCompletos; return; }

                ListaClientes.ItemsSource = _clientesCompletos.Where(c => 
                    (c.Nombre != null && c.Nombre.ToLower().Contains(filtro)) || 
                    (c.Telefono != null && c.Telefono.ToLower().Contains(filtro)) ||
                    (c.Correo != null && c.Correo.ToLower().Contains(filtro))).ToList();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(filtro)) { ListaProveedores.ItemsSource = _proveedoresCompletos; return; }

                ListaProveedores.ItemsSource = _proveedoresCompletos.Where(p => 
                    (p.Nombre != null && p.Nombre.ToLower().Contains(filtro)) || 
                    (p.Telefono != null && p.Telefono.ToLower().Contains(filtro)) ||
                    (p.Correo != null && p.Correo.ToLower().Contains(filtro))).ToList();
            }
        }

        private async void OnEliminarClienteClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is Cliente cliente)
            {
                if (Application.Current?.MainPage != null)
                {
                    bool tieneAdeudos = await _database.ClienteTieneAdeudosAsync(cliente.Nombre);

                    if (tieneAdeudos)
                    {
                        await Application.Current.MainPage.DisplayAlert("Acción Denegada", $"No puedes eliminar a {cliente.Nombre} porque tiene cuentas por cobrar pendientes.", "Entendido");
                        return;
                    }

                    bool confirm = await Application.Current.MainPage.DisplayAlert("Eliminar Cliente", $"¿Estás seguro de eliminar a {cliente.Nombre}?", "Sí, Eliminar", "Cancelar");
                    if (confirm)
                    {
                        await _database.DeleteClienteAsync(cliente);
                        await CargarClientes();
                    }
                }
            }
        }

        private async void OnEliminarProveedorClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is Proveedor proveedor)
            {
                if (Application.Current?.MainPage != null)
                {
                    bool tieneDeuda = await _database.ProveedorTieneCuentasPorPagarAsync(proveedor.Nombre);

                    if (tieneDeuda)
                    {
                        await Application.Current.MainPage.DisplayAlert("Acción Denegada", $"No puedes eliminar a {proveedor.Nombre} porque tienes facturas/notas pendientes de pago con ellos.", "Entendido");
                        return;
                    }

                    bool confirm = await Application.Current.MainPage.DisplayAlert("Eliminar Proveedor", $"¿Estás seguro de eliminar a {proveedor.Nombre}?", "Sí, Eliminar", "Cancelar");
                    if (confirm)
                    {
                        await _database.DeleteProveedorAsync(proveedor);
                        await CargarProveedores();
                    }
                }
            }
        }

        private void AbrirFormulario(bool esCliente, Cliente? cliente = null, Proveedor? proveedor = null)
        {
            _esModoCliente = esCliente;
            _clienteEnEdicion = cliente;
            _proveedorEnEdicion = proveedor;

            LblTituloFormulario.Text = cliente != null || proveedor != null ? $"Editar {(_esModoCliente ? "Cliente" : "Proveedor")}" : $"Nuevo {(_esModoCliente ? "Cliente" : "Proveedor")}";

            TxtFormNombre.Text = esCliente ? cliente?.Nombre : proveedor?.Nombre;
            TxtFormTelefono.Text = esCliente ? cliente?.Telefono : proveedor?.Telefono;
            TxtFormCorreo.Text = esCliente ? cliente?.Correo : proveedor?.Correo;
            TxtFormDireccion.Text = esCliente ? cliente?.Direccion : proveedor?.Direccion;

            OverlayFormulario.IsVisible = true;
        }

        private void OnNuevoClienteClicked(object sender, EventArgs e) => AbrirFormulario(true);
        private void OnNuevoProveedorClicked(object sender, EventArgs e) => AbrirFormulario(false);

        private void OnEditarClienteClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is Cliente cliente) AbrirFormulario(true, cliente: cliente);
        }

        private void OnEditarProveedorClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is Proveedor prov) AbrirFormulario(false, proveedor: prov);
        }

        private void OnCancelarFormularioClicked(object sender, EventArgs e) => OverlayFormulario.IsVisible = false;

        private async void OnGuardarFormularioClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtFormNombre.Text))
            {
                if (Application.Current?.MainPage != null) await Application.Current.MainPage.DisplayAlert("Aviso", "El Nombre/Razón Social es obligatorio.", "OK");
                return;
            }

            if (_esModoCliente)
            {
                var c = _clienteEnEdicion ?? new Cliente { FechaRegistro = DateTime.Now };
                c.Nombre = TxtFormNombre.Text.Trim();
                c.Telefono = TxtFormTelefono.Text?.Trim();
                c.Correo = TxtFormCorreo.Text?.Trim();
                c.Direccion = TxtFormDireccion.Text?.Trim();
                
                await _database.SaveClienteAsync(c);
                await CargarClientes();
            }
            else
            {
                var p = _proveedorEnEdicion ?? new Proveedor { FechaRegistro = DateTime.Now };
                p.Nombre = TxtFormNombre.Text.Trim();
                p.Telefono = TxtFormTelefono.Text?.Trim();
                p.Correo = TxtFormCorreo.Text?.Trim();
                p.Direccion = TxtFormDireccion.Text?.Trim();
                
                await _database.SaveProveedorAsync(p);
                await CargarProveedores();
            }

            OverlayFormulario.IsVisible = false;
        }

        private async void OnExportarClicked(object sender, EventArgs e)
        {
            if (Application.Current?.MainPage == null) return;
            bool esCliente = PickerTipo.SelectedIndex == 0;
            string nombreHoja = esCliente ? "Clientes" : "Proveedores";

            if (esCliente && _clientesCompletos.Count == 0) { await Application.Current.MainPage.DisplayAlert("Aviso", $"No hay {nombreHoja} para exportar.", "OK"); return; }
            if (!esCliente && _proveedoresCompletos.Count == 0) { await Application.Current.MainPage.DisplayAlert("Aviso", $"No hay {nombreHoja} para exportar.", "OK"); return; }

            try
            {
                string nombreArchivo = $"Directorio_{nombreHoja}_{DateTime.Now:ddMMyyyy}.xlsx";
                string rutaTemporal = Path.Combine(FileSystem.CacheDirectory, nombreArchivo);

                using (var workbook = new ClosedXML.Excel.XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add(nombreHoja);
                    worksheet.Cell(1, 1).Value = "ID";
                    worksheet.Cell(1, 2).Value = "Nombre / Razón Social";
                    worksheet.Cell(1, 3).Value = "Teléfono";
                    worksheet.Cell(1, 4).Value = "Correo";
                    worksheet.Cell(1, 5).Value = "Dirección";
                    worksheet.Cell(1, 6).Value = "Fecha de Registro";

                    var headerRange = worksheet.Range("A1:F1");
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = esCliente ? ClosedXML.Excel.XLColor.FromHtml("#0078D4") : ClosedXML.Excel.XLColor.FromHtml("#107C41");
                    headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;

                    int fila = 2;
                    if (esCliente)
                    {
                        foreach (var c in _clientesCompletos)
                        {
                            worksheet.Cell(fila, 1).Value = c.Id;
                            worksheet.Cell(fila, 2).Value = c.Nombre;
                            worksheet.Cell(fila, 3).Value = c.Telefono;
                            worksheet.Cell(fila, 4).Value = c.Correo;
                            worksheet.Cell(fila, 5).Value = c.Direccion;
                            worksheet.Cell(fila, 6).Value = c.FechaRegistro.ToString("dd/MM/yyyy");
                            fila++;
                        }
                    }
                    else
                    {
                        foreach (var p in _proveedoresCompletos)
                        {
                            worksheet.Cell(fila, 1).Value = p.Id;
                            worksheet.Cell(fila, 2).Value = p.Nombre;
                            worksheet.Cell(fila, 3).Value = p.Telefono;
                            worksheet.Cell(fila, 4).Value = p.Correo;
                            worksheet.Cell(fila, 5).Value = p.Direccion;
                            worksheet.Cell(fila, 6).Value = p.FechaRegistro.ToString("dd/MM/yyyy");
                            fila++;
                        }
                    }

                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(rutaTemporal);
                }

#if WINDOWS
                var nativeWindow = Application.Current?.MainPage?.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                if (nativeWindow != null)
                {
                    IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(nativeWindow);
                    var savePicker = new Windows.Storage.Pickers.FileSavePicker();
                    WinRT.Interop.InitializeWithWindow.Initialize(savePicker, hwnd);

                    savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
                    savePicker.FileTypeChoices.Add("Archivo Excel", new List<string>() { ".xlsx" });
                    savePicker.SuggestedFileName = nombreArchivo;

                    var archivoSeleccionado = await savePicker.PickSaveFileAsync();

                    if (archivoSeleccionado != null)
                    {
                        using (var originalFile = File.OpenRead(rutaTemporal))
                        using (var streamDestino = await archivoSeleccionado.OpenStreamForWriteAsync())
                        {
                            streamDestino.SetLength(0);
                            await originalFile.CopyToAsync(streamDestino);
                        }
                        await Application.Current.MainPage.DisplayAlert("Éxito", $"Directorio de {nombreHoja} guardado.", "OK");
                    }
                }
#endif
            }
            catch (Exception ex)
            {
                if (Application.Current?.MainPage != null) await Application.Current.MainPage.DisplayAlert("Error", $"Ocurrió un problema: {ex.Message}", "OK");
            }
        }
        private async void OnVerClienteClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is Cliente cliente)
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.Navigation.PushModalAsync(new DetalleContactoPage(_database, true, cliente));
            }
        }

        private async void OnVerProveedorClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is Proveedor proveedor)
            {
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.Navigation.PushModalAsync(new DetalleContactoPage(_database, false, null, proveedor));
            }
        }
    }
}
