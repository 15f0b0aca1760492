using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

public partial class AlmacenesPage : ContentView
{
    private readonly Database _database;

    /// <summary>
    /// The same database instance is handed to every popup opened here.
    /// </summary>
    public AlmacenesPage(Database database)
    {
        InitializeComponent();
        _database = database;
    }

    // 🔁 Cuando la vista se carga
    private void OnViewLoaded(object sender, EventArgs e)
    {
        CargarBodegas();
    }

    //  ➕  CREAR NUEVO ALMACÉN 
    private async void OnAgregarAlmacenClicked(object sender, EventArgs e)
    {
        // Abrimos la ventana popup vacía (sin id = nuevo)
        var popup = new AlmacenPopupPage(_database);

        // 📡 Cuando el popup se cierre, recargamos la lista
        popup.Disappearing += (s, args) => CargarBodegas();

        // The reload handler is attached before the push, so the list refreshes whenever the popup
        // closes, saved or cancelled.
        await Application.Current.MainPage.Navigation.PushModalAsync(popup);
    }

    //  ✏️  EDITAR ALMACÉN EXISTENTE 
    private async void OnEditarClicked(object sender, EventArgs e)
    {
        // CommandParameter is bound to the row's Almacen; any other sender is ignored.
        if (sender is Button btn && btn.CommandParameter is Almacen seleccionado)
        {
            // Le pasamos el objeto seleccionado al popup para que lo cargue
            var popup = new AlmacenPopupPage(_database, seleccionado);

            // 📡 Al cerrar, recargamos la lista por si hubo cambios
            popup.Disappearing += (s, args) => CargarBodegas();

            await Application.Current.MainPage.Navigation.PushModalAsync(popup);
        }
    }

    // 🗑️  ELIMINAR REGISTRO 
    private async void OnEliminarClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.CommandParameter is Almacen bodegaAEliminar)
        {
            bool confirmar = await Application.Current.MainPage.DisplayAlert(
                "Confirmar Eliminación", 
                $"¿Estás seguro que deseas eliminar la bodega '{bodegaAEliminar.Nombre}'?", 
                "Sí, Eliminar", 
                "Cancelar");

            if (confirmar)
            {
                 await _database.DeleteAlmacenAsync(bodegaAEliminar);
                 // Reload only after the delete has finished, so the removed warehouse is not
                 // fetched again.
                 CargarBodegas();
            }
        }
    }

    // 🔄 CARGAR BODEGAS DESDE LA BASE DE DATOS 
    private async void CargarBodegas()
    {
        try
        {
            var lista = await _database.GetAlmacenesAsync();
            // Null from the query becomes an empty list, so the EmptyView notice appears when
            // there are no warehouses.
            ListaBodegasGrid.ItemsSource = lista ?? new List<Almacen>();
        }
        catch (Exception ex)
        {
            await Application.Current.MainPage.DisplayAlert("Error", "No se pudieron cargar las bodegas: " + ex.Message, "OK");
        }
    }
}
