/*
 * Wraps a Producto with a bindable IsSelected flag. Only IsSelected raises PropertyChanged, so
 * replacing ProductoBase does not notify bound views.
 */
using System.ComponentModel;

namespace Sistemainventario.Models;

// Fila del catálogo con casilla de selección
public class ProductoSeleccionable : INotifyPropertyChanged
{
    public Producto ProductoBase { get; set; } = new();

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raising the event only on a real change means that setting the same value twice
            // fires no event.
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
