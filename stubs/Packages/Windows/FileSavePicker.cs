// Sustituye a Windows.Storage.Pickers (Windows App SDK): el selector de guardado guarda en Documentos.
namespace Windows.Storage.Pickers;

public enum PickerLocationId
{
    DocumentsLibrary
}

public sealed class FileSavePicker
{
    public PickerLocationId SuggestedStartLocation { get; set; }
    public IDictionary<string, IList<string>> FileTypeChoices { get; } = new Dictionary<string, IList<string>>();
    public string SuggestedFileName { get; set; } = "";

    // Sin diálogo: Documentos + nombre sugerido + primera extensión (si el nombre no la lleva ya)
    public Task<StorageFile?> PickSaveFileAsync()
    {
        string carpeta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        Directory.CreateDirectory(carpeta);
        string extension = FileTypeChoices.Values.SelectMany(e => e).FirstOrDefault() ?? "";
        string nombre = SuggestedFileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? SuggestedFileName : SuggestedFileName + extension;
        string ruta = System.IO.Path.Combine(carpeta, nombre);
        Console.WriteLine($"[saved] {ruta}");
        return Task.FromResult<StorageFile?>(new StorageFile(ruta));
    }
}
