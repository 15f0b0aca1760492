/*
 * Builds the app and registers one shared Database over inventario.db3 in the app data directory.
 */
using Sistemainventario.Data;

namespace Sistemainventario;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton(new Database(Path.Combine(FileSystem.AppDataDirectory, "inventario.db3")));

        return builder.Build();
    }
}
