/*
 * Shows a purchase's totals and payment history and records a new payment against it. The
 * constructor starts CargarDatos, which fills the labels from the Entrada passed in and then loads
 * its payments. Registering a payment validates the amount and inserts an AbonoEntrada. It then
 * updates the Entrada's paid amount, balance and payment status, saves it, and closes the modal
 * page.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

public partial class AbonosEntradaPage : ContentPage
{
    private readonly Database _database;
    private readonly Entrada _entrada;

    public AbonosEntradaPage(Database database, Entrada entrada)
    {
        InitializeComponent();
        _database = database;
        _entrada = entrada;
        CargarDatos();
    }

    /// <summary>
    /// async void lets the constructor start it. The labels show at once, while the payments list
    /// fills after the query returns.
    /// </summary>
    private async void CargarDatos()
    {
        LblFolio.Text = "Folio: " + _entrada.FolioInterno;
        LblProveedor.Text = "Proveedor: " + _entrada.Proveedor;
        LblTotal.Text = $"Total: {_entrada.Total:C2}";
        LblPagado.Text = $"Pagado: {_entrada.MontoPagado:C2}";
        LblSaldo.Text = $"Saldo pendiente: {_entrada.SaldoPendiente:C2}";

        ListaAbonos.ItemsSource = await _database.GetAbonosEntradaAsync(_entrada.Id) ?? new List<AbonoEntrada>();
    }

    private async void OnRegistrarAbonoClicked(object sender, EventArgs e)
    {
        // Solo montos positivos que no pasen del saldo
        if (!decimal.TryParse(TxtMonto.Text, out decimal monto) || monto <= 0 || monto > _entrada.SaldoPendiente)
        {
            // The amount is parsed with the current culture. With a balance of 500, inputs of 0,
            // -5, 600 or non-numeric text are rejected here, while 500 is accepted.
            await DisplayAlert("Monto inválido", $"Ingresa un monto mayor a 0 y no mayor al saldo pendiente ({_entrada.SaldoPendiente:C2}).", "OK");
            return;
        }

        // The new payment has Id 0, so GuardarAsync inserts it. It is stored before the Entrada is
        // changed.
        await _database.SaveAbonoEntradaAsync(new AbonoEntrada
        {
            EntradaId = _entrada.Id,
            Fecha = DateTime.Now,
            Monto = monto,
            MetodoPago = PickerMetodoPago.SelectedItem?.ToString() ?? "Efectivo"
        });

        // These edits change the Entrada object the caller passed in, so the caller's copy shows
        // the new totals too. With a balance of 500 and a payment of 200, paid rises by 200, the
        // balance becomes 300 and the status "Parcial"; a further 300 brings the balance to 0 and
        // the status to "Pagada".
        _entrada.MontoPagado += monto;
        _entrada.SaldoPendiente -= monto;
        _entrada.EstadoPago = _entrada.SaldoPendiente <= 0 ? "Pagada" : "Parcial";
        // The Entrada already has an Id, so this save is an update.
        await _database.SaveEntradaAsync(_entrada);

        await DisplayAlert("Éxito", $"Abono de {monto:C2} registrado.", "OK");
        await Navigation.PopModalAsync();
    }

    private async void OnVolverClicked(object sender, EventArgs e) => await Navigation.PopModalAsync();
}
