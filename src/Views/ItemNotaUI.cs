/*
 * Holds one note line for a product, counted in Cantidad and loose Unidades, priced from the
 * product's purchase price. An accepted change raises change events for all three bound values,
 * then runs an optional callback so the owner can react.
 */
using System.ComponentModel;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

public class ItemNotaUI : INotifyPropertyChanged
{
    public Producto ProductoBase { get; set; }

    // A negative amount is kept at zero, so no line moves stock the wrong way.
    private double _cantidad;
    public double Cantidad
    {
        get => _cantidad;
        // Equal values after clamping raise no events.
        set { value = Math.Max(0, value); if (_cantidad != value) { _cantidad = value; NotificarCambios(); } }
    }

    private double _unidades;
    public double Unidades
    {
        get => _unidades;
        set { value = Math.Max(0, value); if (_unidades != value) { _unidades = value; NotificarCambios(); } }
    }

    public decimal Subtotal
    {
        get
        {
            // For example, PrecioCompra 120, Contenido 12, Cantidad 2 and Unidades 3 give 240 + 10
            // × 3 = 270.
            decimal sCaja = ProductoBase.PrecioCompra * (decimal)Cantidad;
            // A Contenido of zero or less counts as 1, which avoids division by zero.
            double pzas = ProductoBase.Contenido > 0 ? ProductoBase.Contenido : 1;
            decimal precioPzaUnitario = ProductoBase.PrecioCompra / (decimal)pzas;
            decimal sPzas = precioPzaUnitario * (decimal)Unidades;
            return sCaja + sPzas;
        }
    }

    public Action OnCantidadCambiada { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    private void NotificarCambios()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cantidad)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Unidades)));
        // Subtotal is announced here because it is computed from both amounts and has no setter.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Subtotal)));
        OnCantidadCambiada?.Invoke();
    }
}
