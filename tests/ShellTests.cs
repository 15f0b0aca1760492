/*
 * Drives the inventory program through the MauiHost test host by typing, clicking, tapping and
 * resizing controls by name, then checks the current page, control properties and the alert lines
 * in the host log. The tests cover a first start against a start that reuses the data folder,
 * login, menu navigation and its highlight, and the narrow and wide layouts. The dashboard test
 * seeds data straight into the program's own Database and checks the figures computed from it.
 */
using MauiHost;
using Microcharts;
using Microcharts.Maui;
using Sistemainventario.Data;
using Sistemainventario.Helpers;
using Sistemainventario.Models;
using Sistemainventario.Views;
using Xunit;

namespace Tests;

public class ShellTests
{
    /// <summary>
    /// Background the tests expect on the highlighted menu border; every other entry is expected to
    /// be Colors.Transparent.
    /// </summary>
    static readonly Color Activo = Color.FromArgb("#351651");

    [Fact]
    public void Inicio_CarpetaNuevaMuestraLogin_SegundoInicioMuestraPruebaTerminada()
    {
        // Declared outside the first using block so the folder path outlives that host and can be
        // handed to the second start.
        string carpeta;
        using (var h = Host.Start("Sistemainventario"))
        {
            carpeta = h.DataDir;
            Assert.IsType<LoginPage>(h.CurrentPage);
        }
        // Only the data folder is carried over, so whatever the first run left in it is what turns
        // this start into the expired-trial page instead of the login page.
        using (var h = Host.Start("Sistemainventario", carpeta))
        {
            Assert.IsType<TrialExpiredPage>(h.CurrentPage);
            var id = h.Find<Label>("LblHardwareId").Text;
            Assert.False(string.IsNullOrWhiteSpace(id));
            // The identifier on screen must equal the one the helper computes in the test process.
            Assert.Equal(HardwareHelper.GetMachineId(), id);
            Assert.Contains("prueba ha finalizado", h.Show());
        }
    }

    [Fact]
    public void Login_CorrectoAbreMainDashboardConDashboard()
    {
        using var h = Start.LoggedIn();
        Assert.IsType<MainDashboardPage>(h.CurrentPage);
        Assert.IsType<DashboardPage>(h.Find<ContentView>("MainContent").Content);
        Assert.Equal(Activo, h.Find<Border>("MenuDashboard").BackgroundColor);
    }

    [Fact]
    public void Login_ContraseñaIncorrectaMuestraAccesoDenegado()
    {
        // A fresh host with the right user and a wrong password: the program logs an alert
        // starting with the denied title and stays on the login page.
        using var h = Host.Start("Sistemainventario");
        h.Type("TxtUsuario", "admin");
        h.Type("TxtPassword", "otra");
        h.Click("Iniciar sesión");
        Assert.Contains(h.Log, l => l.StartsWith("[alert] Acceso Denegado:"));
        Assert.IsType<LoginPage>(h.CurrentPage);
    }

    [Fact]
    public void Menu_CadaEntradaAbreSuSeccionYSoloElla_SeResalta()
    {
        using var h = Start.LoggedIn();
        // Dashboard is listed last so the loop ends on the section shown after login, and every
        // entry is checked both as tapped and as not tapped.
        var entradas = new (string menu, Type seccion)[]
        {
            ("MenuAlmacenes", typeof(AlmacenesPage)),
            ("MenuProductos", typeof(ProductosPage)),
            ("MenuInventario", typeof(InventariosPage)),
            ("MenuEntradas", typeof(EntradasPage)),
            ("MenuSalidas", typeof(SalidasPage)),
            ("MenuTraspasos", typeof(TraspasosPage)),
            ("MenuClientesProveedores", typeof(ClientesProveedoresPage)),
            ("MenuConfiguracion", typeof(ConfiguracionPage)),
            ("MenuDashboard", typeof(DashboardPage)),
        };
        foreach (var (menu, seccion) in entradas)
        {
            h.Tap(menu);
            Assert.IsType(seccion, h.Find<ContentView>("MainContent").Content);
            // After each tap, only the tapped border carries Activo and its label text turns
            // white; all eight others must be transparent.
            foreach (var (otro, _) in entradas)
            {
                var borde = h.Find<Border>(otro);
                Assert.Equal(otro == menu ? Activo : Colors.Transparent, borde.BackgroundColor);
                if (otro == menu)
                    Assert.Equal(Colors.White, ((Label)borde.Content!).TextColor);
            }
        }
        // No step of the whole walk through the menu may raise an alert.
        Assert.DoesNotContain(h.Log, l => l.StartsWith("[alert]"));
    }

    [Fact]
    public void Pantalla_AngostaMuestraBarraYHamburguesa_ElMenuSeAlternaYElOverlayLoCierra()
    {
        using var h = Start.LoggedIn();
        var barra = h.Find<View>("TopBar");
        var hamburguesa = h.Find<Button>("BtnHamburger");
        var menu = h.Find<View>("SideMenu");
        var overlay = h.Find<View>("MenuOverlay");
        var layout = h.Find<Grid>("MainLayout");

        // At 1200 wide the top bar is hidden and the side menu stays open; at 800 the top bar and
        // hamburger show, the menu hides, the first column collapses to 0 and the first row
        // becomes 60 high.
        h.Resize(1200, 800);
        Assert.False(barra.IsVisible);
        Assert.True(menu.IsVisible);

        h.Resize(800, 600);
        Assert.True(barra.IsVisible);
        Assert.True(hamburguesa.IsVisible);
        Assert.False(menu.IsVisible);
        Assert.Equal(0, layout.ColumnDefinitions[0].Width.Value);
        Assert.Equal(60, layout.RowDefinitions[0].Height.Value);

        // The hamburger toggles menu and overlay together, so two clicks return to the closed
        // state.
        h.Click("BtnHamburger");
        Assert.True(menu.IsVisible);
        Assert.True(overlay.IsVisible);
        h.Click("BtnHamburger");
        Assert.False(menu.IsVisible);
        Assert.False(overlay.IsVisible);

        h.Click("BtnHamburger");
        // Tapping the overlay closes both without choosing a section.
        h.Tap("MenuOverlay");
        Assert.False(menu.IsVisible);
        Assert.False(overlay.IsVisible);

        // Elegir una sección en modo angosto también cierra el menú
        h.Click("BtnHamburger");
        h.Tap("MenuAlmacenes");
        Assert.IsType<AlmacenesPage>(h.Find<ContentView>("MainContent").Content);
        Assert.False(menu.IsVisible);
        Assert.False(overlay.IsVisible);

        // Widening again restores the 240-wide menu column and hides the hamburger, even though
        // the menu was last closed in narrow mode.
        h.Resize(1200, 800);
        Assert.False(barra.IsVisible);
        Assert.False(hamburguesa.IsVisible);
        Assert.True(menu.IsVisible);
        Assert.Equal(240, layout.ColumnDefinitions[0].Width.Value);
    }

    [Fact]
    public void Dashboard_MuestraTotalesStockBajoYVentasDeSieteDias()
    {
        using var h = Start.LoggedIn();
        var db = Start.Db(h);
        var hoy = DateTime.Today;
        // The data is seeded after login, so the dashboard entry is tapped again below before any
        // figure is read.
        Start.Guardar(async () =>
        {
            var almacen = new Almacen { Nombre = "Central" };
            await db.SaveAlmacenAsync(almacen);
            // Aceite holds 3 packages against a minimum of 10 and Bolsa 5 against 1, so only
            // Aceite counts as low stock.
            var aceite = new Producto { Codigo = "A-01", Nombre = "Aceite", StockMinimo = 10 };
            var bolsa = new Producto { Codigo = "B-01", Nombre = "Bolsa", StockMinimo = 1 };
            await db.SaveProductoAsync(aceite);
            await db.SaveProductoAsync(bolsa);
            await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = almacen.Id, ProductoId = aceite.Id, StockPaquetes = 3 });
            await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = almacen.Id, ProductoId = bolsa.Id, StockPaquetes = 5 });
            // Only the pending purchase's 150.5 balance is expected as payable; the cancelled
            // purchase's 900 is left out.
            await db.SaveEntradaAsync(new Entrada { AlmacenId = almacen.Id, Fecha = hoy, Estado = "Pendiente", Total = 300, SaldoPendiente = 150.5m });
            await db.SaveEntradaAsync(new Entrada { AlmacenId = almacen.Id, Fecha = hoy, Estado = "Cancelada", IsCancelada = true, Total = 900, SaldoPendiente = 900 });
            // The pending sale's 80 balance is the receivable; sales enter the chart by date
            // whatever their state, and the one ten days back falls outside the seven-day window.
            await db.SaveSalidaAsync(new Salida { AlmacenId = almacen.Id, Fecha = hoy.AddHours(10), Estado = "Pendiente", Total = 200, SaldoPendiente = 80 });
            await db.SaveSalidaAsync(new Salida { AlmacenId = almacen.Id, Fecha = hoy.AddDays(-3), Estado = "Pagada", Total = 50 });
            await db.SaveSalidaAsync(new Salida { AlmacenId = almacen.Id, Fecha = hoy.AddDays(-10), Estado = "Pagada", Total = 999 });
        });

        h.Tap("MenuDashboard");

        Assert.Equal("2", h.Find<Label>("LblTotalProductos").Text);
        // Expected texts use the same format string in the current culture, so separators match
        // whatever culture runs the test.
        Assert.Equal(150.5m.ToString("$ #,##0.00"), h.Find<Label>("LblPorPagar").Text);
        Assert.Equal(80m.ToString("$ #,##0.00"), h.Find<Label>("LblPorCobrar").Text);
        Assert.Equal("1", h.Find<Label>("LblAlertasStock").Text);

        var filas = ((IEnumerable<ProductoStockBajo>)h.Find<CollectionView>("ListaStockBajo").ItemsSource).ToList();
        var fila = Assert.Single(filas);
        Assert.Equal(("Aceite", "Central", 3.0), (fila.Nombre, fila.Almacen, fila.StockPaquetes));

        var grafica = Assert.IsType<BarChart>(h.Find<ChartView>("GraficaVentas").Chart);
        var barras = grafica.Entries.ToList();
        Assert.Equal(7, barras.Count);
        // Bar i is dated today minus 6 plus i, so i=0 is six days ago and i=6 is today.
        Assert.Equal(Enumerable.Range(0, 7).Select(i => hoy.AddDays(i - 6).ToString("dd/MM")), barras.Select(b => b.Label));
        // The sale three days back lands at index 3 (3−6 = −3) with 50, and today's sale at 10:00
        // lands at index 6 with 200.
        Assert.Equal(new float[] { 0, 0, 0, 50, 0, 0, 200 }, barras.Select(b => b.Value));
        Assert.Equal(200f.ToString("C0"), barras[6].ValueLabel);
    }
}
