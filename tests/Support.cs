using System.Reflection;
using MauiHost;
using Sistemainventario.Data;
using Sistemainventario.Views;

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

    // The program's own Database, held by the main page.
    public static Database Db(Host h) =>
        (Database)typeof(MainDashboardPage).GetField("_database", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(h.CurrentPage)!;

    // Off the host's context, so that continuations don't wait for a pump.
    public static T Esperar<T>(Task<T> t) => Task.Run(() => t).Result;

    public static void Guardar(Func<Task> accion) => Task.Run(accion).Wait();

    public static string Guardado(Host h) => h.Log.Last(l => l.StartsWith("[saved] "))["[saved] ".Length..];

    public static List<T> Filas<T>(Host h, string lista) => h.Find<CollectionView>(lista).ItemsSource.Cast<T>().ToList();
}
