/*
 * Shows the business-data form as a view holding the shared Database; pressing save shows a
 * success alert.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

public partial class NegocioPage : ContentView
{
    private readonly Database _database;

    public NegocioPage(Database database)
    {
        InitializeComponent();
        _database = database;
    }

    private async void OnGuardarClicked(object sender, EventArgs e)
    {
        // A ContentView has no DisplayAlert of its own, so the alert goes through the
        // application's main page.
        await Application.Current.MainPage.DisplayAlert("Éxito", "Datos del negocio guardados.", "OK");
    }
}
