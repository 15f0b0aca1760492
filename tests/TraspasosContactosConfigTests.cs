/*
 * Exercises the transfer, client and supplier, and configuration sections end to end through the
 * test host. Each test logs in, seeds or reads data through the program's own Database, drives
 * controls by name, and checks lists, alert lines in the host log and the files the program
 * writes. Excel exports are opened with ClosedXML from the path in the last saved-file log line.
 * The reset test runs the host as a separate process because the program ends itself after a
 * reset.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using MauiHost;
using Sistemainventario.Data;
using Sistemainventario.Helpers;
using Sistemainventario.Models;
using Sistemainventario.Views;
using Xunit;
using static Tests.Start;

namespace Tests;

public class TraspasosContactosConfigTests
{
    /// <summary>
    /// True when any logged alert begins with the given text, so messages are matched by their
    /// leading title and phrase only.
    /// </summary>
    static bool Alerta(Host h, string inicio) => h.Log.Any(l => l.StartsWith("[alert] " + inicio));

    // ---- Traspasos ----

    // Norte tiene 5 cajas y 6 piezas de Aceite; Sur tiene su registro vacío.
    static (Host h, Database db, int norte, int sur, int aceite) PrepararTraspasos()
    {
        // Aceite holds 12 pieces per box at 120 per box, so a piece is worth 10; Norte's 5 boxes
        // and 6 pieces make 66 pieces.
        var h = Start.LoggedIn();
        var db = Db(h);
        var norte = new Almacen { Nombre = "Norte" };
        var sur = new Almacen { Nombre = "Sur" };
        var aceite = new Producto { Codigo = "A-01", Nombre = "Aceite", Contenido = 12, PrecioCompra = 120 };
        Guardar(async () =>
        {
            await db.SaveAlmacenAsync(norte);
            await db.SaveAlmacenAsync(sur);
            await db.SaveProductoAsync(aceite);
            await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = norte.Id, ProductoId = aceite.Id, StockPaquetes = 5, StockPiezas = 6 });
            // Sur starts with an empty record for the product, which the test reads back after
            // approval to see what arrived.
            await db.SaveInventarioItemAsync(new InventarioItem { AlmacenId = sur.Id, ProductoId = aceite.Id });
        });
        h.Tap("MenuTraspasos");
        return (h, db, norte.Id, sur.Id, aceite.Id);
    }

    /// <summary>
    /// Builds one transfer from Norte to Sur; callers pass the box and piece counts as entry text.
    /// </summary>
    static void NuevoTraspaso(Host h, string cajas, string piezas = "0")
    {
        h.Click("+ Nuevo Traspaso");
        h.Pick("PickerOrigen", "Norte");
        h.Pick("PickerDestino", "Sur");
        h.Type("TxtObservaciones", "Reposición");
        // Dragging the same origin row twice must yield one note line with Cantidad 2 rather than
        // two lines; the counts typed below then replace that quantity.
        h.Drag("ListaInventarioOrigen", 0, "ListaNota");
        h.Drag("ListaInventarioOrigen", 0, "ListaNota");
        Assert.Equal(2, Filas<ItemNotaUI>(h, "ListaNota").Single().Cantidad);
        h.RowType("ListaNota", 0, "TxtCajas", cajas);
        h.RowType("ListaNota", 0, "TxtPiezas", piezas);
        h.Click("Guardar Traspaso");
    }

    [Fact]
    public void Traspaso_PorArrastre_SeApruebaOtroSeCancela_DetalleBusquedaYExcel()
    {
        var (h, db, norte, sur, aceite) = PrepararTraspasos();
        using var _ = h;
        // 3 boxes and 8 pieces cost 3×120 + 8×10 = 440, the total expected below.
        NuevoTraspaso(h, "3", "8");
        Assert.True(Alerta(h, "Éxito: Traspaso generado"));
        var t = Filas<Traspaso>(h, "ListaTraspasos").Single();
        Assert.Equal(("Pendiente", 440m, "Reposición"), (t.Estado, t.Total, t.Observaciones));
        Assert.StartsWith("TRS-", t.FolioInterno);

        h.RowClick("ListaTraspasos", 0, "Aprobar");
        var (origen, destino) = (Esperar(db.GetInventarioItemAsync(norte, aceite))!, Esperar(db.GetInventarioItemAsync(sur, aceite))!);
        // Approval moves 3×12+8 = 44 pieces, so Norte goes from 66 to 22 pieces, kept as 1 box and
        // 10 pieces; Sur receives exactly the 3 boxes and 8 pieces entered.
        Assert.Equal((1.0, 10.0, 3.0, 8.0), (origen.StockPaquetes, origen.StockPiezas, destino.StockPaquetes, destino.StockPiezas));
        // A second approval must not move stock again; it only warns.
        h.RowClick("ListaTraspasos", 0, "Aprobar");
        Assert.True(Alerta(h, "Aviso: Este traspaso ya se encuentra Aprobado"));

        // The second transfer is cancelled while still pending, and Norte keeps 1 box, so the
        // cancel moves no stock; rows are listed oldest first.
        NuevoTraspaso(h, "1");
        h.RowClick("ListaTraspasos", 1, "Cancelar");
        Assert.Equal(new[] { "Aprobado", "Cancelado" }, Filas<Traspaso>(h, "ListaTraspasos").Select(x => x.Estado));
        Assert.Equal(1, Esperar(db.GetInventarioItemAsync(norte, aceite))!.StockPaquetes);

        // The folio filter matches only the second transfer, and neither transfer has Sur as
        // origin, so the origin filter empties the list; each filter is cleared before the next
        // one is used.
        h.Type("TxtBuscarFolio", "0002");
        Assert.Equal("Cancelado", Filas<Traspaso>(h, "ListaTraspasos").Single().Estado);
        h.Type("TxtBuscarFolio", "");
        h.Type("TxtBuscarOrigen", "sur");
        Assert.Empty(Filas<Traspaso>(h, "ListaTraspasos"));
        h.Type("TxtBuscarOrigen", "");

        h.RowClick("ListaTraspasos", 0, "Ver");
        Assert.IsType<DetalleTraspasoPage>(h.CurrentPage);
        Assert.Equal(("Aprobado", "Norte", "Sur", "Reposición"),
            (h.Find<Label>("LblEstado").Text, h.Find<Label>("LblOrigen").Text, h.Find<Label>("LblDestino").Text, h.Find<Label>("LblNotas").Text));
        // The detail line holds the 3 boxes typed, not the piece count.
        Assert.Equal(3, Filas<TraspasoDetalle>(h, "ListaDetalles").Single().Cantidad);
        h.Click("Volver");

        h.Click("Exportar Excel");
        using var wb = new XLWorkbook(Guardado(h));
        var ws = wb.Worksheet("Traspasos");
        // Row 1 is the header, so row 2 is the first transfer, with state in column 5, product in
        // column 7 and quantity in column 8.
        Assert.Equal(("Aprobado", "Aceite", 3.0), (ws.Cell(2, 5).GetString(), ws.Cell(2, 7).GetString(), ws.Cell(2, 8).GetDouble()));
        Assert.Equal("Cancelado", ws.Cell(3, 5).GetString());
    }

    [Fact]
    public void Traspaso_SinBodegas_MismaBodega_NotaVacia_YFaltaDeCajas_SeRechazan()
    {
        // Each save attempt fixes one problem, so the rejections are checked in this order: no
        // warehouses, same warehouse, empty note, then 9 boxes against Norte's 5.
        var (h, db, _, _, _) = PrepararTraspasos();
        using var _h = h;
        h.Click("+ Nuevo Traspaso");
        h.Click("Guardar Traspaso");
        Assert.True(Alerta(h, "Faltan datos:"));
        h.Pick("PickerOrigen", "Norte");
        h.Pick("PickerDestino", "Norte");
        h.Click("Guardar Traspaso");
        Assert.True(Alerta(h, "Error: No puedes traspasar mercancía a la misma bodega."));
        h.Pick("PickerDestino", "Sur");
        h.Click("Guardar Traspaso");
        Assert.True(Alerta(h, "Nota vacía:"));
        h.Drag("ListaInventarioOrigen", 0, "ListaNota");
        h.RowType("ListaNota", 0, "TxtCajas", "9");
        h.Click("Guardar Traspaso");
        Assert.True(Alerta(h, "Stock Insuficiente:"));
        // After all the rejections the form stays open and no transfer reaches the database.
        Assert.IsType<NuevoTraspasoPage>(h.CurrentPage);
        Assert.Empty(Esperar(db.GetTraspasosAsync()));
    }

    // ---- Clientes y proveedores ----

    static void Formulario(Host h, string nombre, string telefono)
    {
        h.Type("TxtFormNombre", nombre);
        h.Type("TxtFormTelefono", telefono);
        // The e-mail is built from the name's first word in lower case.
        h.Type("TxtFormCorreo", nombre.Split(' ')[0].ToLower() + "@correo.mx");
        h.Type("TxtFormDireccion", "Calle 1");
        h.Click("Guardar");
    }

    [Fact]
    public void Clientes_AltaEdicionBusquedaBajaDetalleYExcel()
    {
        using var h = Start.LoggedIn();
        var db = Db(h);
        h.Tap("MenuClientesProveedores");
        h.Click("+ Nuevo Cliente");
        Formulario(h, "Juan Pérez", "555-100");
        h.Click("+ Nuevo Cliente");
        Formulario(h, "Ana López", "555-200");
        Assert.Equal(2, Filas<Cliente>(h, "ListaClientes").Count);
        // A successful save closes the form overlay.
        Assert.False(h.Find<Grid>("OverlayFormulario").IsVisible);

        // Edit opens the form with the title and fields of the chosen row; the changed phone is
        // then read back from the database.
        h.RowClick("ListaClientes", 0, "Editar");
        Assert.Equal(("Editar Cliente", "Juan Pérez"), (h.Find<Label>("LblTituloFormulario").Text, h.Find<Entry>("TxtFormNombre").Text));
        h.Type("TxtFormTelefono", "555-999");
        h.Click("Guardar");
        Assert.Equal("555-999", Esperar(db.GetClientesAsync()).Single(c => c.Nombre == "Juan Pérez").Telefono);

        // The name search box also matches phone text, and it matches names regardless of letter
        // case.
        h.Type("TxtBuscarNombre", "999");
        Assert.Equal("Juan Pérez", Filas<Cliente>(h, "ListaClientes").Single().Nombre);
        h.Type("TxtBuscarNombre", "ANA");
        Assert.Equal("Ana López", Filas<Cliente>(h, "ListaClientes").Single().Nombre);
        h.Type("TxtBuscarNombre", "");

        // A sale in the first client's name with 200 still owed appears in that client's history;
        // deleting that client is refused, while deleting the other client goes through.
        Guardar(() => db.SaveSalidaAsync(new Salida { FolioNota = "VTA-0001", ClienteNombre = "Juan Pérez", Fecha = DateTime.Now, Total = 500, SaldoPendiente = 200, Estado = "Pendiente" }));
        h.RowClick("ListaClientes", 0, "Ver");
        Assert.IsType<DetalleContactoPage>(h.CurrentPage);
        Assert.Equal(("Detalle del Cliente", "Juan Pérez", "555-999"), (h.Find<Label>("LblTitulo").Text, h.Find<Label>("LblNombre").Text, h.Find<Label>("LblTelefono").Text));
        var nota = Filas<HistorialNotaUI>(h, "ListaNotas").Single();
        Assert.Equal(("VTA-0001", 500m, 200m), (nota.Folio, nota.Total, nota.SaldoPendiente));
        h.Click("Cerrar");

        h.RowClick("ListaClientes", 0, "Eliminar");
        Assert.True(Alerta(h, "Acción Denegada: No puedes eliminar a Juan Pérez"));
        h.RowClick("ListaClientes", 1, "Eliminar");
        Assert.Equal("Juan Pérez", Filas<Cliente>(h, "ListaClientes").Single().Nombre);

        h.Click("Exportar Excel");
        using var wb = new XLWorkbook(Guardado(h));
        Assert.Equal(("Juan Pérez", "555-999"), (wb.Worksheet("Clientes").Cell(2, 2).GetString(), wb.Worksheet("Clientes").Cell(2, 3).GetString()));
    }

    [Fact]
    public void Proveedores_NombreObligatorio_BajaRechazadaConNotaPorPagar_DetalleYExcel()
    {
        using var h = Start.LoggedIn();
        var db = Db(h);
        h.Tap("MenuClientesProveedores");
        // Switching the picker to suppliers hides the client list.
        h.Pick("PickerTipo", "Proveedores");
        Assert.False(h.Find<CollectionView>("ListaClientes").IsVisible);
        h.Click("+ Nuevo Proveedor");
        // A save with an empty name is rejected and the form stays open.
        h.Click("Guardar");
        Assert.True(Alerta(h, "Aviso: El Nombre/Razón Social es obligatorio."));
        Assert.True(h.Find<Grid>("OverlayFormulario").IsVisible);
        Formulario(h, "Distribuidora Sur", "555-300");

        // An approved purchase in the supplier's name with 900 unpaid; deleting that supplier is
        // refused and it stays in the database.
        Guardar(() => db.SaveEntradaAsync(new Entrada { FolioInterno = "ENT-0001", Proveedor = "Distribuidora Sur", Fecha = DateTime.Now, Total = 900, SaldoPendiente = 900, Estado = "Aprobada" }));
        h.RowClick("ListaProveedores", 0, "Eliminar");
        Assert.True(Alerta(h, "Acción Denegada: No puedes eliminar a Distribuidora Sur"));
        Assert.Single(Esperar(db.GetProveedoresAsync()));

        h.RowClick("ListaProveedores", 0, "Ver");
        Assert.Equal("Detalle del Proveedor", h.Find<Label>("LblTitulo").Text);
        Assert.Equal("ENT-0001", Filas<HistorialNotaUI>(h, "ListaNotas").Single().Folio);
        h.Click("Cerrar");

        h.Click("Exportar Excel");
        using var wb = new XLWorkbook(Guardado(h));
        Assert.Equal("Distribuidora Sur", wb.Worksheet("Proveedores").Cell(2, 2).GetString());
    }

    // ---- Configuración ----

    [Fact]
    public void Configuracion_CuentaTemaColorLicenciaRespaldoImportacionYEnlaces()
    {
        using var h = Start.LoggedIn();
        var db = Db(h);
        h.Tap("MenuConfiguracion");
        // After a fresh login the screen shows the admin user, the trial license label and the
        // same machine identifier the helper computes.
        Assert.Equal(("admin", "Periodo de Prueba", HardwareHelper.GetMachineId()),
            (h.Find<Entry>("TxtUsuarioAdmin").Text, h.Find<Label>("LblTipoLicencia").Text, h.Find<Label>("LblMachineIdConfig").Text));

        h.Type("TxtUsuarioAdmin", "jefe");
        h.Type("TxtPasswordAdmin", "Nueva1");
        h.Type("TxtConfirmPasswordAdmin", "Otra");
        // A mismatched confirmation is rejected before the matching pair is saved; the new name
        // and password are checked by the login at the end.
        h.Click("Guardar Cambios de Cuenta");
        Assert.True(Alerta(h, "Error: Las contraseñas no coinciden."));
        h.Type("TxtConfirmPasswordAdmin", "Nueva1");
        h.Click("Guardar Cambios de Cuenta");
        Assert.True(Alerta(h, "Éxito: Datos de cuenta actualizados"));

        // The switch sets the app theme directly: dark when on, light when off.
        h.Toggle("ThemeSwitch", true);
        Assert.Equal(AppTheme.Dark, Application.Current!.UserAppTheme);
        h.Toggle("ThemeSwitch", false);
        Assert.Equal(AppTheme.Light, Application.Current!.UserAppTheme);

        h.Click("Verde Esmeralda");
        Assert.Equal("#107C41", Preferences.Get("ColorTema", ""));

        // The export writes one inventario_*.db3 copy under Respaldos_Inventario in Documents,
        // identical byte for byte to the live database.
        h.Click("Exportar (.db3)");
        var respaldo = Directory.GetFiles(Path.Combine(h.DocumentsDir, "Respaldos_Inventario"), "inventario_*.db3").Single();
        var archivoDb = Path.Combine(h.DataDir, "inventario.db3");
        Assert.Equal(File.ReadAllBytes(archivoDb), File.ReadAllBytes(respaldo));

        // A warehouse added after the backup makes the live file differ, so the byte comparison
        // after import shows that the backup replaced it.
        Guardar(() => db.SaveAlmacenAsync(new Almacen { Nombre = "Posterior" }));
        h.File(respaldo);
        // The queued "no" declines the first import, and the second click runs the import to
        // success.
        h.Answer(false);
        h.Click("Importar (.db3)");
        Assert.False(Alerta(h, "¡Éxito!"));
        h.Click("Importar (.db3)");
        Assert.True(Alerta(h, "¡Éxito!"));
        Assert.Equal(File.ReadAllBytes(respaldo), File.ReadAllBytes(archivoDb));

        // The two link buttons are checked only through the open lines they log.
        h.Click("WhatsApp");
        h.Click("Sitio Web");
        Assert.Contains(h.Log, l => l.StartsWith("[open] https://wa.me/"));
        Assert.Contains("[open] https://soporte.example/", h.Log);

        // El siguiente inicio de sesión: la página de acceso del programa otra vez.
        h.CurrentPage.Window.Page = new LoginPage(db);
        Assert.Equal("jefe", h.Find<Entry>("TxtUsuario").Text);
        h.Type("TxtPassword", "Contraseña");
        h.Click("BtnLogin");
        Assert.True(Alerta(h, "Acceso Denegado"));
        h.Type("TxtPassword", "Nueva1");
        h.Click("BtnLogin");
        Assert.IsType<MainDashboardPage>(h.CurrentPage);
    }

    [Fact]
    public void Configuracion_Restablecer_PideDosConfirmaciones_BorraLaBaseYTermina()
    {
        var datos = Directory.CreateTempSubdirectory("reset-").FullName;
        // The host runs as a separate process because the reset ends the program; a fresh temp
        // folder is passed with --data.
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "MauiHost.dll")}\" Sistemainventario --data \"{datos}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // The script answers no to the first reset confirmation and then tries again; each show
        // prints the current page.
        p.StandardInput.Write("type TxtUsuario admin\ntype TxtPassword Contraseña\nclick BtnLogin\ntap MenuConfiguracion\n"
            + "answer no\nclick Restablecer Base de Datos\nshow\nclick Restablecer Base de Datos\nshow\n");
        p.StandardInput.Close();
        var salida = p.StandardOutput.ReadToEnd();
        // Allows up to 120 seconds for the script to run and the process to exit.
        Assert.True(p.WaitForExit(120_000));

        Assert.Equal(0, p.ExitCode);
        // Both attempts show the critical warning, but only the second reaches the last warning,
        // so the declined first attempt stops at its first confirmation.
        Assert.Equal(2, salida.Split("ADVERTENCIA CRÍTICA").Length - 1);
        Assert.Equal(1, salida.Split("ÚLTIMA ADVERTENCIA").Length - 1);
        Assert.Contains("[alert] Sistema Restablecido", salida);
        // Sale antes del último `show`: la página solo se mostró una vez.
        Assert.Equal(1, salida.Split("[page] MainDashboardPage").Length - 1);
        // The database file must be gone from the data folder after the reset; the test then
        // deletes the folder itself.
        Assert.False(File.Exists(Path.Combine(datos, "inventario.db3")));
        Directory.Delete(datos, true);
    }
}
