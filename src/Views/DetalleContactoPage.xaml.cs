/*
 * Shows one contact's record in a modal page: either a client with their sales notes or a supplier
 * with their purchases, chosen by the esCliente flag passed to the constructor. The constructor
 * fills the header labels once from the given Cliente or Proveedor. Each time the page appears,
 * the history is rebuilt from the database. Notes and purchases are matched to the contact by name
 * and turned into HistorialNotaUI rows. Each row is drawn by a grid template built in code, whose
 * bindings refer to the row's properties by name.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DetalleContactoPage : ContentPage
    {
        private readonly Database _database;
        private readonly bool _esCliente;
        private readonly Cliente _cliente;
        private readonly Proveedor _proveedor;

        /// <summary>
        /// Only the entity matching esCliente is read: a client page needs a non-null cliente, and
        /// a supplier page needs a non-null proveedor. If that entity is null, the labels keep
        /// their XAML values and the history stays empty.
        /// </summary>
        public DetalleContactoPage(Database database, bool esCliente, Cliente cliente = null, Proveedor proveedor = null)
        {
            InitializeComponent();
            ListaNotas.ItemTemplate = new DataTemplate(CrearPlantillaNota);
            _database = database;
            _esCliente = esCliente;
            _cliente = cliente;
            _proveedor = proveedor;

            // This runs after the fields are assigned, because it reads _esCliente, _cliente and
            // _proveedor.
            CargarDatosPrincipales();
        }

        /// <summary>
        /// The history is reloaded here rather than in the constructor, so it is fetched again
        /// every time the page comes back into view.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await CargarHistorial();
        }

        private void CargarDatosPrincipales()
        {
            if (_esCliente && _cliente != null)
            {
                LblTitulo.Text = "Detalle del Cliente";
                LblTitulo.TextColor = Color.FromArgb("#0078D4");
                LblFinanzasTitulo.TextColor = Color.FromArgb("#0078D4");
                LblSubtitulo.Text = $"Registrado el: {_cliente.FechaRegistro:dd/MM/yyyy}";
                LblNombre.Text = _cliente.Nombre;
                // A blank or whitespace-only value shows a placeholder instead of an empty label.
                // The address placeholder uses the feminine form because it agrees with
                // "dirección".
                LblTelefono.Text = string.IsNullOrWhiteSpace(_cliente.Telefono) ? "No registrado" : _cliente.Telefono;
                LblCorreo.Text = string.IsNullOrWhiteSpace(_cliente.Correo) ? "No registrado" : _cliente.Correo;
                LblDireccion.Text = string.IsNullOrWhiteSpace(_cliente.Direccion) ? "No registrada" : _cliente.Direccion;
            }
            else if (!_esCliente && _proveedor != null)
            {
                LblTitulo.Text = "Detalle del Proveedor";
                LblTitulo.TextColor = Color.FromArgb("#107C41");
                LblFinanzasTitulo.TextColor = Color.FromArgb("#107C41");
                LblSubtitulo.Text = $"Registrado el: {_proveedor.FechaRegistro:dd/MM/yyyy}";
                LblNombre.Text = _proveedor.Nombre;
                LblTelefono.Text = string.IsNullOrWhiteSpace(_proveedor.Telefono) ? "No registrado" : _proveedor.Telefono;
                LblCorreo.Text = string.IsNullOrWhiteSpace(_proveedor.Correo) ? "No registrado" : _proveedor.Correo;
                LblDireccion.Text = string.IsNullOrWhiteSpace(_proveedor.Direccion) ? "No registrada" : _proveedor.Direccion;
            }
        }

        /// <summary>
        /// The method builds a fresh list on each call and replaces ItemsSource, so repeated calls
        /// do not add rows twice. A null result from any database call is treated as an empty list.
        /// </summary>
        private async Task CargarHistorial()
        {
            var listaHistorial = new List<HistorialNotaUI>();
            var almacenes = await _database.GetAlmacenesAsync() ?? new List<Almacen>();
            // Maps warehouse Id to name so each row can show a name. ToDictionary throws if two
            // warehouses share an Id.
            var almacenesDict = almacenes.ToDictionary(a => a.Id, a => a.Nombre);

            if (_esCliente && _cliente != null)
            {
                // Expediente de Cliente: Buscar las Salidas (Notas de Venta/Cobranza)
                var salidas = await _database.GetSalidasAsync() ?? new List<Salida>();
                // Sales are linked by exact client name, not by Id, so two clients with the same
                // name share one history. A sale is left out if its Estado is "Cancelada" or its
                // IsCancelada flag is true.
                var notasDelCliente = salidas.Where(s => s.ClienteNombre == _cliente.Nombre && s.Estado != "Cancelada" && s.IsCancelada == false).ToList();

                foreach (var nota in notasDelCliente)
                {
                    // A sale whose AlmacenId is not among the loaded warehouses is shown as
                    // "General".
                    string almacenNombre = almacenesDict.ContainsKey(nota.AlmacenId) ? almacenesDict[nota.AlmacenId] : "General";
                    listaHistorial.Add(new HistorialNotaUI
                    {
                        Folio = nota.FolioNota,
                        Fecha = nota.Fecha,
                        AlmacenNombre = almacenNombre,
                        Total = nota.Total,
                        SaldoPendiente = nota.SaldoPendiente
                    });
                }
            }
            else if (!_esCliente && _proveedor != null)
            {
                // Expediente de Proveedor: Buscar las Entradas (Compras)
                var entradas = await _database.GetEntradasAsync() ?? new List<Entrada>();
                // Purchases are matched by exact supplier name. Unlike sales, they are not
                // filtered for cancellation.
                var comprasDelProveedor = entradas.Where(e => e.Proveedor == _proveedor.Nombre).ToList();

                foreach (var compra in comprasDelProveedor)
                {
                    string almacenNombre = almacenesDict.ContainsKey(compra.AlmacenId) ? almacenesDict[compra.AlmacenId] : "General";
                    listaHistorial.Add(new HistorialNotaUI
                    {
                        Folio = compra.FolioInterno,
                        Fecha = compra.Fecha,
                        AlmacenNombre = almacenNombre,
                        Total = compra.Total,
                        SaldoPendiente = compra.SaldoPendiente
                    });
                }
            }

            // Ordenamos las notas de la más nueva a la más vieja
            ListaNotas.ItemsSource = listaHistorial.OrderByDescending(n => n.Fecha).ToList();
        }

        /// <summary>
        /// This uses PopModalAsync, so it only works when the page was pushed modally.
        /// </summary>
        private async void OnCerrarClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        // Plantilla de cada renglón del historial
        private static View CrearPlantillaNota()
        {
            // The folio column has 1.5 stars and the other four have 1 star each, out of 5.5 in
            // total. That gives the folio about 27% of the width left after the column spacing,
            // and each other column about 18%.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 10,
                Margin = new Thickness(0, 5, 0, 5),
                VerticalOptions = LayoutOptions.Center
            };

            var lblFolio = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            lblFolio.SetBinding(Label.TextProperty, new Binding("Folio"));
            grid.Add(lblFolio, 0);

            var lblAlmacen = new Label
            {
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Colors.Gray
            };
            lblAlmacen.SetBinding(Label.TextProperty, new Binding("AlmacenNombre"));
            grid.Add(lblAlmacen, 1);

            var lblFecha = new Label
            {
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            lblFecha.SetBinding(Label.TextProperty, new Binding("Fecha", stringFormat: "{0:dd/MM/yyyy}"));
            grid.Add(lblFecha, 2);

            var lblTotal = new Label
            {
                FontSize = 13,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            // "C2" formats the amount as currency with two decimals, using the current culture's
            // symbol and separators.
            lblTotal.SetBinding(Label.TextProperty, new Binding("Total", stringFormat: "{0:C2}"));
            grid.Add(lblTotal, 3);

            var lblSaldo = new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#D13438"),
                FontSize = 13,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            lblSaldo.SetBinding(Label.TextProperty, new Binding("SaldoPendiente", stringFormat: "{0:C2}"));
            grid.Add(lblSaldo, 4);

            return grid;
        }
    }

    // Modelo auxiliar visual
    public class HistorialNotaUI
    {
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string AlmacenNombre { get; set; }
        public decimal Total { get; set; }
        public decimal SaldoPendiente { get; set; }
    }

    /// <summary>
    /// This groups one return's folio, date, reason and total together with its detail lines of
    /// type DevolucionEntradaDetalle.
    /// </summary>
    public class DevolucionUI
    {
        public string FolioDevolucion { get; set; }
        public DateTime Fecha { get; set; }
        public string Motivo { get; set; }
        public decimal TotalDevolucion { get; set; }
        public List<DevolucionEntradaDetalle> Detalles { get; set; }
    }
}
