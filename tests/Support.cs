using MauiHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

static class Start
{
    // A fresh data folder and Documents folder, the program started, logged in as admin.
    public static Host LoggedIn()
    {
        var h = Host.Start("Sistemainventario");
        h.Type("TxtUsuario", "admin");
        h.Type("TxtPassword", "Contraseña");
        h.Click("BtnLogin");
        return h;
    }
}
