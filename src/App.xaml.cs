using Sistemainventario.Data;
using Sistemainventario.Views;

namespace Sistemainventario;

public partial class App : Application
{
    public App(Database database)
    {
        InitializeComponent();

        // Lógica para gestionar el periodo de prueba y la expiración de la licencia
        string firstInstallKey = "FirstInstallDate";
        string lastExecutionKey = "LastExecutionDate";

        DateTime today = DateTime.Now.Date;

        // 1. VERIFICAR SI EL USUARIO YA ESTÁ LICENCIADO (MODO SUSCRIPCIÓN)
        // Reemplazamos directamente el MainPage según la suscripción
        if (Preferences.Get("IsLicensed", false))
        {
            MainPage = new LoginPage(database);
            return; // Terminamos la configuración inicial
        }

        // 2. SI NO ESTÁ LICENCIADO, COMPROBAR EXPIRACIÓN DE PRUEBA
        // Comprobamos si hay una suscripción mensual y si aún está en fecha
        string licenseType = Preferences.Get("LicenseType", string.Empty);
        if (licenseType == "Mensual")
        {
            string expirationDateStr = Preferences.Get("SubscriptionExpirationDate", string.Empty);
            if (!string.IsNullOrEmpty(expirationDateStr) && DateTime.TryParse(expirationDateStr, out DateTime expirationDate))
            {
                // Today is at midnight, so the expiration day itself still counts as active.
                if (today <= expirationDate)
                {
                    MainPage = new LoginPage(database);
                    return; // Suscripción activa, saltamos la comprobación de prueba
                }
            }
        }

        // 3. GESTIÓN DEL PERIODO DE PRUEBA
        // Guardamos las fechas si aún no existen
        if (!Preferences.ContainsKey(firstInstallKey))
        {
            Preferences.Set(firstInstallKey, today.ToString("o"));
            Preferences.Set(lastExecutionKey, today.ToString("o"));
        }

        // The fallback applies only to a missing key; an unparsable stored value makes
        // DateTime.Parse throw.
        DateTime firstInstall = DateTime.Parse(Preferences.Get(firstInstallKey, today.ToString("o")));
        DateTime lastExecution = DateTime.Parse(Preferences.Get(lastExecutionKey, today.ToString("o")));

        // Comprobación de integridad de tiempo
        if (today < lastExecution)
        {
            // A current date earlier than the last recorded run, such as a clock set back, is
            // treated like an expired trial.
            MainPage = new TrialExpiredPage(database);
            return;
        }

        // Actualizar primera instalación a 20 días atrás
        Preferences.Set(firstInstallKey, today.AddDays(-20).ToString("o"));

        // Calcular días transcurridos y comprobar expiración
        int daysUsed = (today - firstInstall).Days;
        // Whole days since the stored install date: 15 days still passes, 16 expires. The
        // "Mensual" test only matters here when the subscription date was missing, unparsable or
        // already past.
        bool isExpired = daysUsed > 15 && licenseType != "Mensual";

        if (isExpired)
        {
            MainPage = new TrialExpiredPage(database);
        }
        else
        {
            MainPage = new LoginPage(database);
        }
    }
}
