/*
 * Modal page that creates a new Almacen or edits the one passed to its second constructor,
 * prefilling the entries, validating the name on save, copying the entry text onto the record,
 * saving it through Database and closing itself.
 */
using Sistemainventario.Data;
using Sistemainventario.Models;
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Sistemainventario.Views
{
    public partial class AlmacenPopupPage : ContentPage
    {
        private readonly Database _database;
        /// <summary>
        /// Null when adding; otherwise the record being edited, which save updates in place instead
        /// of creating another.
        /// </summary>
        private Almacen _almacenEdicion;

        // Constructor para Nuevo Registro
        public AlmacenPopupPage(Database database)
        {
            InitializeComponent();
            _database = database;
        }

        // Constructor para Edición
        public AlmacenPopupPage(Database database, Almacen almacen)
        {
            InitializeComponent();
            _database = database;
            _almacenEdicion = almacen;

            // A null almacen leaves the entries blank, acting like the new-record constructor.
            if (_almacenEdicion != null)
            {
                EntNombre.Text = _almacenEdicion.Nombre;
                EntDireccion.Text = _almacenEdicion.Direccion;
                EntTelefono.Text = _almacenEdicion.Telefono;
            }
        }

        private async void OnCancelarClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        private async void OnGuardarClicked(object sender, EventArgs e)
        {
            // Empty or whitespace-only names show an alert and return, leaving the page open with
            // nothing saved.
            if (string.IsNullOrWhiteSpace(EntNombre?.Text))
            {
                await DisplayAlert("Atención", "El nombre de la bodega es obligatorio.", "OK");
                return;
            }

            // The object is created only after validation passes.
            if (_almacenEdicion == null)
            {
                _almacenEdicion = new Almacen();
            }

            _almacenEdicion.Nombre = EntNombre?.Text;
            _almacenEdicion.Direccion = EntDireccion?.Text;
            _almacenEdicion.Telefono = EntTelefono?.Text;

            await _database.SaveAlmacenAsync(_almacenEdicion);

            // The page closes only after the save has completed.
            await Navigation.PopModalAsync();
        }
    }
}
