// Sustituye a Windows.Storage.StorageFile (Windows App SDK): un archivo por su ruta.
namespace Windows.Storage;

public sealed class StorageFile
{
    public StorageFile(string path) => Path = path;

    public string Path { get; }
}
