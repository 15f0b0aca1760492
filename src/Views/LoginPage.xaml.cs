/*
 * Checks the trimmed user name and password against values kept in Preferences, or fixed defaults
 * when none are stored. On a match it replaces the application's main page with the dashboard,
 * passing on the same Database.
 */
using Microsoft.Maui.Controls;
using Sistemainventario.Data;

namespace Sistemainventario.Views;

public partial class LoginPage : ContentPage
{
    private readonly Database _database;

    public LoginPage(Database database)
    {
        InitializeComponent();
        _database = database;

        // Cargar el usuario guardado en memoria por defecto si existe
        TxtUsuario.Text = Preferences.Get("AdminUser", "admin");
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        var usuarioIngresado = TxtUsuario.Text?.Trim();
        var passwordIngresado = TxtPassword.Text?.Trim();

        // Credenciales actuales guardadas en el almacenamiento local del dispositivo
        var usuarioGuardado = Preferences.Get("AdminUser", "admin");
        var passwordGuardado = Preferences.Get("AdminPassword", "Contraseña");

        // The comparison is exact and case-sensitive. An empty entry gives null, which never
        // matches a stored value.
        if (usuarioIngresado == usuarioGuardado && passwordIngresado == passwordGuardado)
        {
            // This replaces the root page instead of pushing one, so there is no back navigation
            // to the login page.
            Microsoft.Maui.Controls.Application.Current.MainPage = new MainDashboardPage(_database);
        }
        else
        {
            await DisplayAlert("Acceso Denegado", "Usuario o contraseña incorrectos.", "OK");
        }
    }
}
