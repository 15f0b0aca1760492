using System;
using System.Linq;
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

/// <summary>
/// One sold line on the sales return screen. It caps quantities at what is still returnable after
/// earlier returns.
/// </summary>
public class ItemDevolucionSalidaUI : System.ComponentModel.INotifyPropertyChanged
{
    private double _cantidadDevolverCajas;
    private double _cantidadDevolverPiezas;

    public int ProductoId { get; set; }
    public string CodigoProducto { get; set; }
    public string NombreProducto { get; set; }
    public decimal PrecioVentaCaja { get; set; }
    public decimal PrecioVentaUnidad { get; set; }
    public double PiezasPorCaja { get; set; }

    public double CantidadCajasOriginal { get; set; }
    public double CantidadPiezasOriginal { get; set; }
    
    public double CajasYaDevueltas { get; set; }
    public double PiezasYaDevueltas { get; set; }

    /// <summary>
    /// Earlier returns reduce what can be returned now, never below zero.
    /// </summary>
    public double MaxCajasDisponibles => Math.Max(0, CantidadCajasOriginal - CajasYaDevueltas);
    public double MaxPiezasDisponibles => Math.Max(0, CantidadPiezasOriginal - PiezasYaDevueltas);

    // Siempre mostramos lo que queda disponible para devolver (vendido - devuelto previamente)
    public string VendidoDisplay => $"{MaxCajasDisponibles} Cj / {MaxPiezasDisponibles} Pz disp. (Orig: {CantidadCajasOriginal}/{CantidadPiezasOriginal})";
    
    public double CantidadDevolverCajas
    {
        get => _cantidadDevolverCajas;
        set
        {
            // Input is clamped between zero and what is still available, so the field can't go
            // negative or past the limit.
            double val = Math.Max(0, Math.Min(value, MaxCajasDisponibles));
            // Only a real change notifies, which stops repeated updates when the clamped value is
            // the same.
            if (_cantidadDevolverCajas != val)
            {
                _cantidadDevolverCajas = val;
                OnPropertyChanged(nameof(CantidadDevolverCajas));
                OnPropertyChanged(nameof(SubtotalDevolucion));
                
                // Actualizar el total global en la página
                if (Application.Current?.MainPage?.Navigation?.ModalStack.LastOrDefault() is NuevaDevolucionSalidaPage page)
                {
                    page.CalcularTotalGeneral();
                }
            }
        }
    }

    public double CantidadDevolverPiezas
    {
        get => _cantidadDevolverPiezas;
        set
        {
            double val = Math.Max(0, Math.Min(value, MaxPiezasDisponibles));
            if (_cantidadDevolverPiezas != val)
            {
                _cantidadDevolverPiezas = val;
                OnPropertyChanged(nameof(CantidadDevolverPiezas));
                OnPropertyChanged(nameof(SubtotalDevolucion));
                
                // Actualizar el total global en la página
                if (Application.Current?.MainPage?.Navigation?.ModalStack.LastOrDefault() is NuevaDevolucionSalidaPage page)
                {
                    page.CalcularTotalGeneral();
                }
            }
        }
    }

    /// <summary>
    /// Boxes and loose pieces are priced on their own, using the box price and the unit price.
    /// </summary>
    public decimal SubtotalDevolucion => ((decimal)CantidadDevolverCajas * PrecioVentaCaja) + ((decimal)CantidadDevolverPiezas * PrecioVentaUnidad);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
