/*
 * Shows a read-only detail view of one transfer. The header labels are filled once from the passed
 * model in the constructor, while the moved product lines are fetched from the database each time
 * the page appears.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;
// Usamos alias para evitar conflictos con el control de MAUI
using TraspasoModel = Sistemainventario.Models.Traspaso;

namespace Sistemainventario.Views;

public partial class DetalleTraspasoPage : ContentPage
{
    private readonly Database _database;
    private readonly TraspasoModel _traspaso;

    public DetalleTraspasoPage(Database database, TraspasoModel traspaso)
    {
        InitializeComponent();
        _database = database;
        _traspaso = traspaso;
        CargarDatosPrincipales();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Cargamos los productos que se movieron en este traspaso
        var detalles = await _database.GetTraspasoDetallesAsync(_traspaso.Id);
        // A null result becomes an empty list, so the list view always gets a non-null source.
        ListaDetalles.ItemsSource = detalles ?? new List<TraspasoDetalle>();
    }

    private void CargarDatosPrincipales()
    {
        LblFolio.Text = "Folio: " + _traspaso.FolioInterno;
        LblOrigen.Text = _traspaso.NombreAlmacenOrigen;
        LblDestino.Text = _traspaso.NombreAlmacenDestino;
        LblFecha.Text = _traspaso.Fecha.ToString("dd/MM/yyyy");
        // Status is compared by exact string, so any other value, including null or different
        // casing, is colored red.
        LblEstado.Text = _traspaso.Estado;

        // Cambiar color según estado
        if (_traspaso.Estado == "Pendiente")
            LblEstado.TextColor = Colors.Orange;
        else if (_traspaso.Estado == "Aprobado")
            LblEstado.TextColor = Color.FromArgb("#107C41");
        else
            LblEstado.TextColor = Colors.Red;

        LblNotas.Text = string.IsNullOrWhiteSpace(_traspaso.Observaciones)
                        ? "Sin notas."
                        : _traspaso.Observaciones;

        // The "C2" format uses the current culture's currency symbol with two decimals.
        LblTotal.Text = _traspaso.Total.ToString("C2");
    }

    private async void OnVolverClicked(object sender, EventArgs e)
    {
        // This pops the top modal page, which assumes this page was opened with a modal push.
        await Navigation.PopModalAsync();
    }
}
