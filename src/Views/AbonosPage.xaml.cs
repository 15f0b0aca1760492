/*
 * Shows a sale's totals and its payments in date order, and records a new payment. CargarDatos
 * runs from the constructor. A new payment is inserted as an AbonoSalida; then the Salida's paid
 * total, balance and payment status are updated and saved before the modal closes.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

/// <summary>
/// Pagos de una venta: muestra los abonos anteriores y registra uno nuevo.
/// </summary>
public partial class AbonosPage : ContentPage
{
    private readonly Database _database;
    private readonly Salida _salida;

    public AbonosPage(Database database, Salida salida)
    {
        InitializeComponent();
        _database = database;
        _salida = salida;
        CargarDatos();
    }

    /// <summary>
    /// Started from the constructor without being awaited; the list appears once the payments query
    /// completes.
    /// </summary>
    private async void CargarDatos()
    {
        LblFolio.Text = "Folio: " + _salida.FolioNota;
        LblCliente.Text = "Cliente: " + _salida.ClienteNombre;
        LblTotal.Text = $"Total: {_salida.Total:C2}";
        LblPagado.Text = $"Pagado: {_salida.TotalPagado:C2}";
        LblSaldo.Text = $"Saldo pendiente: {_salida.SaldoPendiente:C2}";

        // El pago inicial de la nota queda primero
        var abonos = await _database.GetAbonosSalidaAsync(_salida.Id) ?? new List<AbonoSalida>();
        // Payments that share a Fecha fall back to Id order, which with AutoIncrement keys is the
        // order they were inserted.
        ListaAbonos.ItemsSource = abonos.OrderBy(a => a.Fecha).ThenBy(a => a.Id).ToList();
    }

    private async void OnRegistrarAbonoClicked(object sender, EventArgs e)
    {
        // Solo montos positivos que no pasen del saldo
        if (!decimal.TryParse(TxtMonto.Text, out decimal monto) || monto <= 0 || monto > _salida.SaldoPendiente)
        {
            // Same rule as for purchase payments: an amount above SaldoPendiente is refused, so
            // this page never takes the balance below 0.
            await DisplayAlert("Monto inválido", $"Ingresa un monto mayor a 0 y no mayor al saldo pendiente ({_salida.SaldoPendiente:C2}).", "OK");
            return;
        }

        // Notas is always "Abono" here, and a missing payment method defaults to "Efectivo".
        await _database.SaveAbonoSalidaAsync(new AbonoSalida
        {
            SalidaId = _salida.Id,
            Fecha = DateTime.Now,
            Monto = monto,
            MetodoPago = PickerMetodoPago.SelectedItem?.ToString() ?? "Efectivo",
            Notas = "Abono"
        });

        // Changes the Salida the caller handed in. A balance of 300 with a payment of 300 leaves
        // 0, which the <= 0 test marks "Pagada"; a payment of 100 would leave 200 and "Parcial".
        _salida.TotalPagado += monto;
        _salida.SaldoPendiente -= monto;
        _salida.EstadoPago = _salida.SaldoPendiente <= 0 ? "Pagada" : "Parcial";
        // Saved after the payment row, as an update, since the Salida already has an Id.
        await _database.SaveSalidaAsync(_salida);

        await DisplayAlert("Éxito", $"Abono de {monto:C2} registrado.", "OK");
        await Navigation.PopModalAsync();
    }

    private async void OnVolverClicked(object sender, EventArgs e) => await Navigation.PopModalAsync();
}
