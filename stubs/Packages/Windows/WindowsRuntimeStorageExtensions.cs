// Sustituye a System.IO.WindowsRuntimeStorageExtensions (Windows App SDK): abre el archivo para escribir.
using Windows.Storage;

namespace System.IO;

public static class WindowsRuntimeStorageExtensions
{
    public static Task<Stream> OpenStreamForWriteAsync(this StorageFile file)
        => Task.FromResult<Stream>(new FileStream(file.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite));
}
