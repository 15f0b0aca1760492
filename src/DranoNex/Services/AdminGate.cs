namespace DranoNex.Services;

// La única puerta de administración del programa.
public class AdminGate
{
    public static AdminGate Current { get; } = new();

    // La página en cuyo Content se coloca la administración (null hasta que se asigna).
    public ContentPage? Host { get; set; }
}
