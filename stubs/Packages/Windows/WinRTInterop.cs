// Sustituye a WinRT.Interop (CsWinRT): identificador de ventana y enlace del selector con ella.
namespace WinRT.Interop;

public static class WindowNative
{
    public static IntPtr GetWindowHandle(object target) => new IntPtr(1);
}

public static class InitializeWithWindow
{
    public static void Initialize(object target, IntPtr hwnd)
    {
    }
}
