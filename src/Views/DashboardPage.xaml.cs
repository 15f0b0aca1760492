/*
 * Fills a dashboard view with inventory and money totals, a list of low-stock products and a bar
 * chart of the last seven days of sales, all read from the injected Database. The constructor
 * wires the row template, stores the database and then starts the asynchronous load without
 * awaiting it, so the view first shows its XAML defaults. Each row of the low-stock list is built
 * in code and bound to the item's Nombre, Almacen and StockPaquetes properties.
 */
using Sistemainventario.Data;
using Microcharts;
using SkiaSharp;

namespace Sistemainventario.Views;

public partial class DashboardPage : ContentView
{
    private readonly Database _database;

    public DashboardPage(Database database)
    {
        InitializeComponent();
        // Every low-stock row comes from CrearFilaStockBajo, which the template calls to build
        // each row view.
        ListaStockBajo.ItemTemplate = new DataTemplate(CrearFilaStockBajo);
        _database = database;
        // Must run after _database is set, because the load reads it and skips everything when it
        // is null.
        CargarDatosDashboard();
    }

    private View CrearFilaStockBajo()
    {
        var fila = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Padding = new Thickness(0, 5)
        };

        var datos = new VerticalStackLayout();
        Grid.SetColumn(datos, 0);

        var lblNombre = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold
        };
        lblNombre.SetBinding(Label.TextProperty, "Nombre");
        // Text color switches between the light and dark theme resources; BuscarColor returns null
        // when a key is not found.
        lblNombre.SetAppThemeColor(Label.TextColorProperty, BuscarColor("TextPrimaryLight"), BuscarColor("TextPrimaryDark"));
        datos.Children.Add(lblNombre);

        var lblAlmacen = new Label
        {
            FontSize = 11,
            TextColor = Colors.Gray
        };
        lblAlmacen.SetBinding(Label.TextProperty, "Almacen");
        datos.Children.Add(lblAlmacen);

        fila.Children.Add(datos);

        var lblStock = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#EF4444"),
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 15, 0)
        };
        Grid.SetColumn(lblStock, 1);
        // Shows the stock followed by a suffix, so a StockPaquetes of 3 displays as "3 Cj".
        lblStock.SetBinding(Label.TextProperty, new Binding("StockPaquetes", stringFormat: "{0} Cj"));
        fila.Children.Add(lblStock);

        return fila;
    }

    /// <summary>
    /// Looks in this view's resources first, then in the application's, and returns null if the key
    /// is absent or its value is not a Color.
    /// </summary>
    private Color BuscarColor(string clave)
    {
        object valor;
        if (Resources.TryGetValue(clave, out valor))
            return valor as Color;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(clave, out valor))
            return valor as Color;
        return null;
    }

    private async void CargarDatosDashboard()
    {
        try
        {
            if (_database != null)
            {
                // Datos básicos
                var productos = await _database.GetProductosAsync();
                // A null product list shows "0" rather than failing.
                LblTotalProductos.Text = productos?.Count.ToString() ?? "0";
                
                var porPagar = await _database.GetTotalPorPagarAsync();
                // Custom format with two decimals and group separators, so 1234.5 shows as "$
                // 1,234.50" under a culture that uses a comma for grouping.
                LblPorPagar.Text = porPagar.ToString("$ #,##0.00");
                
                var porCobrar = await _database.GetTotalPorCobrarAsync();
                LblPorCobrar.Text = porCobrar.ToString("$ #,##0.00");

                // 🔴 CARGAR PRODUCTOS CON STOCK BAJO
                var stockBajo = await _database.GetProductosStockBajoAsync();
                LblAlertasStock.Text = stockBajo.Count.ToString();
                // The label count and the list come from the same query result, so they always
                // agree.
                ListaStockBajo.ItemsSource = stockBajo;

                // 📊 CARGAR DATOS DE LA GRÁFICA
                var datosGrafica = await _database.GetVentasUltimos7DiasAsync();
                var entradas = new List<ChartEntry>();
                
                foreach(var d in datosGrafica)
                {
                    // Item2 gives the bar height and its currency label with no decimals, and
                    // Item1 gives the bar caption.
                    entradas.Add(new ChartEntry(d.Item2) 
                    { 
                        Label = d.Item1, 
                        ValueLabel = d.Item2.ToString("C0"), 
                        Color = SKColor.Parse("#2563EB"), // Azul eléctrico
                        ValueLabelColor = SKColor.Parse("#808080")
                    });
                }
                
                GraficaVentas.Chart = new BarChart 
                { 
                    Entries = entradas,
                    LabelTextSize = 12,
                    BackgroundColor = SKColors.Transparent,
                    ValueLabelOrientation = Orientation.Vertical,
                    ValueLabelTextSize = 12,
                    Margin = 20
                };
            }
        }
        catch (Exception ex)
        {
            // An error is shown only when a main page exists to host the alert; otherwise the
            // exception is caught and no message appears.
            if (Application.Current?.MainPage != null)
            {
                await Application.Current.MainPage.DisplayAlert("Error", $"No se pudo cargar el Dashboard: {ex.Message}", "OK");
            }
        }
    }
}
