/*
 * Settings view for the administrator account, the theme, license status and the local SQLite
 * inventory file. Each time it loads, it reads the saved user name and license values from
 * Preferences and fills its labels. Button handlers write new values back to Preferences. The
 * export, import and reset handlers work directly on inventario.db3 in the app data folder. Import
 * and reset first close the shared Database connection so the file can be replaced or deleted.
 */
using Sistemainventario.Data;
using Sistemainventario.Helpers;

namespace Sistemainventario.Views;

public partial class ConfiguracionPage : ContentView
{
    /// <summary>
    /// The injected database is used here only to close its connection before the file under it is
    /// overwritten or deleted.
    /// </summary>
    private readonly Database _database;
    /// <summary>
    /// The same file name is combined with FileSystem.AppDataDirectory in export, import and reset,
    /// so all three act on one file.
    /// </summary>
    private readonly string nombreArchivoDb = "inventario.db3";

    public ConfiguracionPage(Database database)
    {
        InitializeComponent();
        _database = database;
        
        // Suscribirse al evento Loaded para refrescar la info al mostrar la pestaña
        this.Loaded += ConfiguracionPage_Loaded;

        // Detectar el tema actual
        if (Application.Current?.UserAppTheme == AppTheme.Dark ||
            Application.Current?.RequestedTheme == AppTheme.Dark)
        {
            // Setting IsToggled raises the switch's Toggled event, so whatever handler is attached
            // to it runs as well.
            ThemeSwitch.IsToggled = true;
        }
    }

    /// <summary>
    /// Loaded can fire each time the view is shown again, so both readers re-run and pick up values
    /// saved since the last visit.
    /// </summary>
    private void ConfiguracionPage_Loaded(object? sender, EventArgs e)
    {
        CargarDatosCuenta();
        CargarInformacionLicencia();
    }

    private void CargarDatosCuenta()
    {
        if (TxtUsuarioAdmin != null)
        {
            // Shows "admin" when no user name has ever been saved.
            TxtUsuarioAdmin.Text = Preferences.Get("AdminUser", "admin");
        }
    }

    private void CargarInformacionLicencia()
    {
        if (LblMachineIdConfig != null)
        {
            LblMachineIdConfig.Text = HardwareHelper.GetMachineId();
        }

        // Two separate keys are read; a true IsLicensed flag takes priority over whatever
        // LicenseType holds.
        bool isPermanent = Preferences.Get("IsLicensed", false);
        string licenseType = Preferences.Get("LicenseType", string.Empty);

        if (LblTipoLicencia != null && LblDetalleLicencia != null)
        {
            // Example: IsLicensed false with LicenseType "Permanente" still shows the permanent
            // text, because either condition is enough.
            if (isPermanent || licenseType == "Permanente")
            {
                LblTipoLicencia.Text = "Licencia Permanente (Pago Único)";
                LblDetalleLicencia.Text = "Activa de forma indefinida 🟢";
            }
            else if (licenseType == "Mensual")
            {
                LblTipoLicencia.Text = "Renta Mensual (Suscripción)";
                string expStr = Preferences.Get("SubscriptionExpirationDate", string.Empty);
                // TryParse uses the current culture, so a stored string it can't read falls to the
                // "no date" branch rather than throwing.
                if (!string.IsNullOrEmpty(expStr) && DateTime.TryParse(expStr, out var expDate))
                {
                    // Only calendar dates are compared, so time of day is ignored: an expiry of
                    // today gives 0 and still counts as active, and yesterday gives -1 and shows
                    // as expired.
                    int diasRestantes = (expDate.Date - DateTime.Now.Date).Days;
                    if (diasRestantes >= 0)
                    {
                        LblDetalleLicencia.Text = $"Vence el: {expDate:dd/MM/yyyy} (Quedan {diasRestantes} días) 🟡";
                    }
                    else
                    {
                        LblDetalleLicencia.Text = "Expirada 🔴";
                    }
                }
                else
                {
                    LblDetalleLicencia.Text = "Activa (Fecha no especificada)";
                }
            }
            else
            {
                // Any other LicenseType, including the empty default, is shown as the trial
                // period.
                LblTipoLicencia.Text = "Periodo de Prueba";
                LblDetalleLicencia.Text = "Activo o pendiente de activación";
            }
        }
    }

    private async void OnGuardarCuentaClicked(object sender, EventArgs e)
    {
        // Values are trimmed, so a name of only spaces counts as empty; a null Text stays null.
        string nuevoUsuario = TxtUsuarioAdmin.Text?.Trim();
        string nuevaPassword = TxtPasswordAdmin.Text?.Trim();
        string confirmacionPassword = TxtConfirmPasswordAdmin?.Text?.Trim();

        if (string.IsNullOrEmpty(nuevoUsuario))
        {
            await Application.Current.MainPage.DisplayAlert("Aviso", "El nombre de usuario no puede estar vacío.", "OK");
            return;
        }

        // The password changes only if either field has text; leaving both blank keeps the stored
        // password and saves just the user name.
        if (!string.IsNullOrEmpty(nuevaPassword) || !string.IsNullOrEmpty(confirmacionPassword))
        {
            // On a mismatch the method returns before anything is saved, including the user name.
            if (nuevaPassword != confirmacionPassword)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Las contraseñas no coinciden. Por favor verifícalas.", "OK");
                return;
            }
            
            // The password is kept in Preferences as the trimmed text, and both fields are then
            // cleared so it isn't left on screen.
            Preferences.Set("AdminPassword", nuevaPassword);
            TxtPasswordAdmin.Text = string.Empty;
            if (TxtConfirmPasswordAdmin != null) TxtConfirmPasswordAdmin.Text = string.Empty;
        }
        
        Preferences.Set("AdminUser", nuevoUsuario);
        await Application.Current.MainPage.DisplayAlert("Éxito", "Datos de cuenta actualizados correctamente.", "OK");
    }

    private void OnThemeSwitchToggled(object sender, ToggledEventArgs e)
    {
        if (Application.Current != null)
        {
            // The switch always sets an explicit Dark or Light theme and never goes back to
            // following the system setting.
            Application.Current.UserAppTheme = e.Value ? AppTheme.Dark : AppTheme.Light;
        }
    }

    private async void OnColorAzulClicked(object sender, EventArgs e)
    {
        // The color buttons only store the value under "ColorTema"; nothing on this page reads it
        // back or applies it.
        Preferences.Set("ColorTema", "#2563EB");
        await Application.Current.MainPage.DisplayAlert("Tema Actualizado", "Se ha aplicado el color Azul Corporativo.", "OK");
    }

    private async void OnColorVerdeClicked(object sender, EventArgs e)
    {
        Preferences.Set("ColorTema", "#107C41");
        await Application.Current.MainPage.DisplayAlert("Tema Actualizado", "Se ha aplicado el color Verde Esmeralda.", "OK");
    }

    private async void OnColorPurpuraClicked(object sender, EventArgs e)
    {
        Preferences.Set("ColorTema", "#7C3AED");
        await Application.Current.MainPage.DisplayAlert("Tema Actualizado", "Se ha aplicado el color Púrpura.", "OK");
    }

    private async void OnColorNaranjaClicked(object sender, EventArgs e)
    {
        Preferences.Set("ColorTema", "#D97706");
        await Application.Current.MainPage.DisplayAlert("Tema Actualizado", "Se ha aplicado el color Naranja.", "OK");
    }

    private async void OnExportarClicked(object sender, EventArgs e)
    {
        try
        {
            // Export copies the file as it is while the connection stays open, unlike import and
            // reset.
            string sourceDbPath = Path.Combine(FileSystem.AppDataDirectory, nombreArchivoDb);
            
            if (!File.Exists(sourceDbPath))
            {
                await Application.Current.MainPage.DisplayAlert("Error", "No se encontró la base de datos para exportar.", "OK");
                return;
            }

            // Backups go to a fixed folder under the user's Documents, which is created the first
            // time it is needed.
            string carpetaDestino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Respaldos_Inventario");
            if (!Directory.Exists(carpetaDestino))
            {
                Directory.CreateDirectory(carpetaDestino);
            }

            // The name only goes down to the minute: two exports at 14:05 give the same name, and
            // the overwrite flag makes the second copy replace the first.
            string fechaStr = DateTime.Now.ToString("yyyy-MM-dd_HH-mm");
            string nuevoNombre = $"inventario_{fechaStr}.db3";
            string destinoFinal = Path.Combine(carpetaDestino, nuevoNombre);

            File.Copy(sourceDbPath, destinoFinal, true);

            await Application.Current.MainPage.DisplayAlert(
                "Respaldo Exitoso",
                $"Tu base de datos se guardó en:\n\nDocumentos > Respaldos_Inventario\n\nArchivo: {nuevoNombre}",
                "OK");
        }
        catch (Exception ex)
        {
            // Any failure, such as a denied folder or a locked file, ends up here and its message
            // is shown to the user.
            await Application.Current.MainPage.DisplayAlert("Error", $"Ocurrió un problema al exportar: {ex.Message}", "OK");
        }
    }

    private async void OnImportarClicked(object sender, EventArgs e)
    {
        try
        {
            bool respuesta = await Application.Current.MainPage.DisplayAlert(
                "⚠️ Advertencia",
                "Importar un respaldo borrará todos los datos actuales y los reemplazará por los del archivo. ¿Deseas continuar?",
                "Sí, Importar",
                "Cancelar");

            // Cancelling the warning returns before the file picker opens, so nothing is touched.
            if (!respuesta) return;

            var resultado = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Selecciona tu archivo de respaldo (.db3)"
            });

            // PickAsync returns null when the user closes the picker without choosing, and then
            // nothing is changed.
            if (resultado != null)
            {
                string destinoDbPath = Path.Combine(FileSystem.AppDataDirectory, nombreArchivoDb);

                // The live file is replaced only after its connection is closed; the next query
                // opens the restored one.
                await _database.CerrarConexionAsync();
                // The chosen file overwrites the live database whatever its extension or contents;
                // a failure after the close leaves the connection closed until the next query
                // reopens it.
                File.Copy(resultado.FullPath, destinoDbPath, true);

                // The user is asked to restart so that every view reloads its data from the
                // restored file.
                await Application.Current.MainPage.DisplayAlert(
                    "¡Éxito!",
                    "La base de datos se ha restaurado correctamente. Por favor, reinicia la aplicación para ver los cambios.",
                    "OK");
            }
        }
        catch (Exception ex)
        {
            await Application.Current.MainPage.DisplayAlert("Error", $"Ocurrió un problema al importar: {ex.Message}", "OK");
        }
    }

    private async void OnWhatsAppClicked(object sender, EventArgs e)
    {
        try
        {
            string url = "https://wa.me/5550000000?text=Hola,%20necesito%20soporte%20con%20el%20sistema%20de%20inventarios.";
            // Launcher hands the address to the system, and a failure to open it is shown instead
            // of crashing the handler.
            await Launcher.Default.OpenAsync(new Uri(url));
        }
        catch (Exception ex)
        {
            await Application.Current.MainPage.DisplayAlert("Error", $"No se pudo abrir el enlace: {ex.Message}", "OK");
        }
    }

    private async void OnWebClicked(object sender, EventArgs e)
    {
        try
        {
            string url = "https://soporte.example";
            await Launcher.Default.OpenAsync(new Uri(url));
        }
        catch (Exception ex)
        {
            await Application.Current.MainPage.DisplayAlert("Error", $"No se pudo abrir el sitio web: {ex.Message}", "OK");
        }
    }

    private async void OnRestablecerClicked(object sender, EventArgs e)
    {
        try
        {
            bool primeraRespuesta = await Application.Current.MainPage.DisplayAlert(
                "⚠️ ADVERTENCIA CRÍTICA",
                "Estás a punto de RESTABLECER por completo la base de datos. Se borrarán todos los productos, inventarios, entradas, salidas y clientes de forma permanente.\n\n¿Estás totalmente seguro?",
                "Sí, continuar",
                "Cancelar");

            // Both confirmations must be accepted, and cancelling either returns before the
            // connection or the file is touched.
            if (!primeraRespuesta) return;

            bool segundaRespuesta = await Application.Current.MainPage.DisplayAlert(
                "🚨 ÚLTIMA ADVERTENCIA",
                "Esta acción NO se puede deshacer. ¿Deseas borrar todo y dejar el sistema en ceros?",
                "Sí, borrar todo",
                "Cancelar");

            if (!segundaRespuesta) return;

            // The connection has to be closed first, or the open file cannot be deleted.
            await _database.CerrarConexionAsync();

            string destinoDbPath = Path.Combine(FileSystem.AppDataDirectory, nombreArchivoDb);
            
            // A file that is already missing is not an error; the handler still reports success
            // and exits.
            if (File.Exists(destinoDbPath))
            {
                File.Delete(destinoDbPath);
            }

            await Application.Current.MainPage.DisplayAlert(
                "Sistema Restablecido",
                "La base de datos ha sido borrada exitosamente. La aplicación se reiniciará con los valores de fábrica.",
                "OK");
            
            // The process ends as soon as the alert is dismissed, so no view can reopen the
            // deleted file; if the delete throws instead, the catch shows the error and the app
            // keeps running.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            await Application.Current.MainPage.DisplayAlert("Error", $"No se pudo restablecer la base de datos: {ex.Message}", "OK");
        }
    }
}
