// Sustituye a Microsoft.UI.Xaml.Window (WinUI 3): la vista nativa de la ventana que crea el host.
namespace Microsoft.UI.Xaml;

public class Window
{
}
