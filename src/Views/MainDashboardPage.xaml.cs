/*
 * Hosts the app's shell: a side menu whose entries swap a fresh view, built with the shared
 * Database, into MainContent. The layout switches between a fixed desktop side column and a mobile
 * top bar whose hamburger button opens the menu over an overlay. Width changes seen in
 * OnSizeAllocated set _isMobile, which AplicarModoPantalla applies and which the toggle, overlay
 * and close handlers read. Each menu handler highlights its entry through SetActiveTab, replaces
 * the content and then closes the menu when in mobile mode.
 */
using Sistemainventario.Data;

namespace Sistemainventario.Views;

public partial class MainDashboardPage : ContentPage
{
    private readonly Database _database;
    /// <summary>
    /// Starts in desktop mode, and the layout is only reapplied when a width crosses the 900
    /// threshold, so a first width of 900 or more leaves the layout as declared in XAML.
    /// </summary>
    private bool _isMobile = false;

    /// <summary>
    /// -1 makes the first real width always pass the 2-unit change filter.
    /// </summary>
    private double _lastWidth = -1;

    public MainDashboardPage(Database database)
    {
        InitializeComponent();
        _database = database;
        MainContent.Content = new DashboardPage(_database);
        SetActiveTab(MenuDashboard);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        
        // Layout passes can report zero or negative sizes before the page is measured; those are
        // ignored.
        if (width <= 0 || height <= 0) return;
        
        // Width changes under 2 units are ignored, and a change of height alone never switches the
        // mode, since only width is compared.
        if (Math.Abs(width - _lastWidth) < 2) return;
        _lastWidth = width;

        // Example: a width of 899 gives mobile mode, 900 gives desktop mode.
        bool shouldBeMobile = width < 900;
        
        if (shouldBeMobile != _isMobile)
        {
            _isMobile = shouldBeMobile;
            AplicarModoPantalla();
        }
    }

    private void AplicarModoPantalla()
    {
        if (_isMobile)
        {
            // Mobile mode hides the menu column with width 0 and opens a 60-unit top row for the
            // bar; the menu and its overlay start closed.
            MainLayout.ColumnDefinitions[0].Width = new GridLength(0);
            MainLayout.RowDefinitions[0].Height = new GridLength(60);
            TopBar.IsVisible = true;
            BtnHamburger.IsVisible = true;
            SideMenu.IsVisible = false;
            MenuOverlay.IsVisible = false;
        }
        else
        {
            // Desktop mode gives the menu a 240-unit column and collapses the top row.
            MainLayout.ColumnDefinitions[0].Width = new GridLength(240);
            MainLayout.RowDefinitions[0].Height = new GridLength(0);
            TopBar.IsVisible = false;
            BtnHamburger.IsVisible = false;
            SideMenu.IsVisible = true;
            MenuOverlay.IsVisible = false;
        }
    }

    private void SetActiveTab(Border activeBorder)
    {
        // All nine entries are reset first, so only the entry passed in stays highlighted.
        ResetBorderStyle(MenuDashboard);
        ResetBorderStyle(MenuAlmacenes);
        ResetBorderStyle(MenuProductos);
        ResetBorderStyle(MenuInventario);
        ResetBorderStyle(MenuEntradas);
        ResetBorderStyle(MenuSalidas);
        ResetBorderStyle(MenuTraspasos);
        ResetBorderStyle(MenuClientesProveedores);
        ResetBorderStyle(MenuConfiguracion);

        activeBorder.BackgroundColor = _colorActivo;
        if (activeBorder.Content is Label lblActive)
        {
            lblActive.TextColor = Colors.White;
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the constructor's SetActiveTab call
    /// already sees this colour.
    /// </summary>
    private readonly Color _colorActivo = Color.FromArgb("#351651");

    private void ResetBorderStyle(Border border)
    {
        border.BackgroundColor = Colors.Transparent;
        
        if (border.Content is Label lbl)
        {
            // Binding the colour to the app theme makes the label follow light and dark mode
            // switches; both colours come from application resources.
            lbl.SetAppThemeColor(Label.TextColorProperty, 
                (Color)Application.Current.Resources["TextPrimaryLight"], 
                (Color)Application.Current.Resources["TextPrimaryDark"]);
        }
    }

    private void OnMenuDashboardClicked(object sender, TappedEventArgs? e)
    {
        SetActiveTab(MenuDashboard);
        // A new view is created on every tap, so the previous view and anything entered in it are
        // dropped.
        MainContent.Content = new DashboardPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnMenuAlmacenesClicked(object sender, TappedEventArgs? e)
    {
        SetActiveTab(MenuAlmacenes);
        MainContent.Content = new AlmacenesPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnMenuProductosClicked(object sender, TappedEventArgs? e)
    {
        SetActiveTab(MenuProductos);
        MainContent.Content = new ProductosPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnMenuInventarioClicked(object sender, TappedEventArgs? e)
    {
        SetActiveTab(MenuInventario);
        MainContent.Content = new InventariosPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnEntradasClicked(object sender, TappedEventArgs? e)
    {
        SetActiveTab(MenuEntradas);
        MainContent.Content = new EntradasPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnSalidasClicked(object sender, EventArgs? e)
    {
        SetActiveTab(MenuSalidas);
        MainContent.Content = new SalidasPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnTraspasosClicked(object sender, TappedEventArgs? e)
    {
        SetActiveTab(MenuTraspasos);
        MainContent.Content = new TraspasosPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnClientesProveedoresPageClicked(object sender, TappedEventArgs? e)
    {
        SetActiveTab(MenuClientesProveedores);
        MainContent.Content = new ClientesProveedoresPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnMenuConfiguracionClicked(object sender, TappedEventArgs? e)
    {
        SetActiveTab(MenuConfiguracion);
        MainContent.Content = new ConfiguracionPage(_database);
        CerrarMenuEnMovil();
    }

    private void OnToggleMenuClicked(object sender, EventArgs e)
    {
        if (_isMobile)
        {
            // The menu and its overlay are shown or hidden together; in desktop mode the button
            // changes nothing.
            bool showMenu = !SideMenu.IsVisible;
            SideMenu.IsVisible = showMenu;
            MenuOverlay.IsVisible = showMenu;
        }
    }

    private void OnOverlayTapped(object sender, TappedEventArgs? e)
    {
        // Tapping the dimmed overlay closes the open menu.
        if (_isMobile)
        {
            SideMenu.IsVisible = false;
            MenuOverlay.IsVisible = false;
        }
    }

    /// <summary>
    /// Called after each navigation so the mobile menu no longer covers the newly shown view; on
    /// desktop the menu stays.
    /// </summary>
    private void CerrarMenuEnMovil()
    {
        if (_isMobile)
        {
            SideMenu.IsVisible = false;
            MenuOverlay.IsVisible = false;
        }
    }

    private void OnMainLayoutSizeChanged(object? sender, EventArgs e)
    {
        if (MainLayout.Width > 0)
        {
            double sideMenuWidth = SideMenu.IsVisible ? SideMenu.WidthRequest : 0;
            // Example: a layout 1200 wide with a visible menu requesting 240 caps the content at
            // 920, keeping 40 units back.
            double availableSpace = MainLayout.Width - sideMenuWidth - 40;
            
            // A result of zero or less leaves the previous cap in place.
            if (availableSpace > 0)
            {
                MainContent.MaximumWidthRequest = availableSpace;
            }
        }
    }
}
