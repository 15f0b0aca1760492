using System.Linq.Expressions;
using SQLite;
using Sistemainventario.Models;

namespace Sistemainventario.Data;

public class Database
{
    /// <summary>
    /// The single connection that every method of this class uses; CerrarConexionAsync closes it.
    /// </summary>
    private readonly SQLiteAsyncConnection _db;
    /// <summary>
    /// The pending or finished table-creation task, shared by all callers. Null means the tables
    /// have not been requested since construction or since CerrarConexionAsync.
    /// </summary>
    private Task? _tablasCreadas;

    public Database(string dbPath)
    {
        _db = new SQLiteAsyncConnection(dbPath);
    }

    // Las tablas se crean en el primer uso
    private async Task<SQLiteAsyncConnection> ConexionAsync()
    {
        // The ??= stores the task on the first call. Concurrent first callers therefore await the
        // same CreateTablesAsync instead of each starting one, and later calls await a task that
        // has already finished.
        _tablasCreadas ??= _db.CreateTablesAsync(CreateFlags.None,
            typeof(Almacen), typeof(Producto), typeof(InventarioItem), typeof(Cliente), typeof(Proveedor),
            typeof(Entrada), typeof(EntradaDetalle), typeof(AbonoEntrada),
            typeof(Salida), typeof(SalidaDetalle), typeof(AbonoSalida),
            typeof(Traspaso), typeof(TraspasoDetalle),
            typeof(DevolucionEntrada), typeof(DevolucionEntradaDetalle),
            typeof(DevolucionSalida), typeof(DevolucionSalidaDetalle));
        await _tablasCreadas;
        return _db;
    }

    // Inserta si Id es 0 (el objeto recibe su nuevo Id), si no actualiza
    private async Task<int> GuardarAsync<T>(T item, int id)
    {
        var db = await ConexionAsync();
        // Returns the row count sqlite-net reports. An update whose Id matches no row changes
        // nothing and returns 0; it does not fall back to an insert.
        return id == 0 ? await db.InsertAsync(item) : await db.UpdateAsync(item);
    }

    /// <summary>
    /// Deletes by the primary key of item; the other fields are not compared.
    /// </summary>
    private async Task<int> BorrarAsync<T>(T item)
    {
        var db = await ConexionAsync();
        return await db.DeleteAsync(item);
    }

    /// <summary>
    /// Reads the whole table into memory. The new() constraint is required by Table&lt;T&gt;, which
    /// builds each row object.
    /// </summary>
    private async Task<List<T>> TodosAsync<T>() where T : new()
    {
        var db = await ConexionAsync();
        return await db.Table<T>().ToListAsync();
    }

    /// <summary>
    /// sqlite-net translates filtro into the SQL WHERE clause, so only matching rows are read.
    /// filtro must therefore use only expressions sqlite-net can translate.
    /// </summary>
    private async Task<List<T>> DondeAsync<T>(Expression<Func<T, bool>> filtro) where T : new()
    {
        var db = await ConexionAsync();
        return await db.Table<T>().Where(filtro).ToListAsync();
    }

    // Almacenes
    public Task<List<Almacen>> GetAlmacenesAsync() => TodosAsync<Almacen>();
    public Task<int> SaveAlmacenAsync(Almacen item) => GuardarAsync(item, item.Id);
    public Task<int> DeleteAlmacenAsync(Almacen item) => BorrarAsync(item);

    // Productos
    public Task<List<Producto>> GetProductosAsync() => TodosAsync<Producto>();
    public async Task<Producto?> GetProductoAsync(int id)
    {
        var db = await ConexionAsync();
        // Returns null when no product has that Id.
        return await db.Table<Producto>().Where(p => p.Id == id).FirstOrDefaultAsync();
    }
    public Task<int> SaveProductoAsync(Producto item) => GuardarAsync(item, item.Id);
    public Task<int> DeleteProductoAsync(Producto item) => BorrarAsync(item);

    // Inventario
    public Task<List<InventarioItem>> GetInventarioPorAlmacenAsync(int almacenId) => DondeAsync<InventarioItem>(i => i.AlmacenId == almacenId);
    public async Task<InventarioItem?> GetInventarioItemAsync(int almacenId, int productoId)
    {
        var db = await ConexionAsync();
        // Returns the first row for the almacén and producto pair, or null when that product has
        // no stock row in that warehouse yet.
        return await db.Table<InventarioItem>().Where(i => i.AlmacenId == almacenId && i.ProductoId == productoId).FirstOrDefaultAsync();
    }
    public Task<int> SaveInventarioItemAsync(InventarioItem item) => GuardarAsync(item, item.Id);
    public Task<int> DeleteInventarioItemAsync(InventarioItem item) => BorrarAsync(item);

    // Filas de inventario por debajo del stock mínimo de su producto
    public async Task<List<ProductoStockBajo>> GetProductosStockBajoAsync()
    {
        // Loads all inventory, products and warehouses, then joins them in memory through
        // dictionaries keyed by Id. Primary keys are unique, so ToDictionary meets no duplicate
        // key.
        var inventario = await TodosAsync<InventarioItem>();
        var productos = (await TodosAsync<Producto>()).ToDictionary(p => p.Id);
        var almacenes = (await TodosAsync<Almacen>()).ToDictionary(a => a.Id, a => a.Nombre);
        var lista = new List<ProductoStockBajo>();
        foreach (var item in inventario)
        {
            // Rows whose product no longer exists are skipped. The test is strict and counts only
            // boxes: with StockMinimo 10, a row with 8 boxes is listed and a row with exactly 10
            // is not, whatever its StockPiezas.
            if (productos.TryGetValue(item.ProductoId, out var producto) && item.StockPaquetes < producto.StockMinimo)
            {
                // A missing warehouse gives an empty Almacen name instead of dropping the row.
                lista.Add(new ProductoStockBajo
                {
                    Nombre = producto.Nombre,
                    Almacen = almacenes.TryGetValue(item.AlmacenId, out var nombre) ? nombre : string.Empty,
                    StockPaquetes = item.StockPaquetes
                });
            }
        }
        return lista;
    }

    // Clientes y proveedores
    public Task<List<Cliente>> GetClientesAsync() => TodosAsync<Cliente>();
    public Task<int> SaveClienteAsync(Cliente item) => GuardarAsync(item, item.Id);
    public Task<int> DeleteClienteAsync(Cliente item) => BorrarAsync(item);
    public Task<List<Proveedor>> GetProveedoresAsync() => TodosAsync<Proveedor>();
    public Task<int> SaveProveedorAsync(Proveedor item) => GuardarAsync(item, item.Id);
    public Task<int> DeleteProveedorAsync(Proveedor item) => BorrarAsync(item);

    // Entradas (compras)
    public Task<List<Entrada>> GetEntradasAsync() => TodosAsync<Entrada>();
    public Task<List<Entrada>> GetEntradasPorAlmacenAsync(int almacenId) => DondeAsync<Entrada>(e => e.AlmacenId == almacenId);
    public Task<int> SaveEntradaAsync(Entrada item) => GuardarAsync(item, item.Id);
    public Task<List<EntradaDetalle>> GetEntradaDetallesAsync(int entradaId) => DondeAsync<EntradaDetalle>(d => d.EntradaId == entradaId);
    public Task<int> SaveEntradaDetalleAsync(EntradaDetalle item) => GuardarAsync(item, item.Id);
    public Task<List<AbonoEntrada>> GetAbonosEntradaAsync(int entradaId) => DondeAsync<AbonoEntrada>(a => a.EntradaId == entradaId);
    public Task<int> SaveAbonoEntradaAsync(AbonoEntrada item) => GuardarAsync(item, item.Id);

    // Compras del almacén con el producto que no están pendientes
    public async Task<List<(Entrada, EntradaDetalle)>> GetHistorialEntradasAsync(int almacenId, int productoId)
    {
        // Only Estado "Pendiente" is excluded, so Aprobada and Cancelada purchases stay in the
        // history. The dictionary lets each detail row find its Entrada by EntradaId.
        var entradas = (await GetEntradasPorAlmacenAsync(almacenId))
            .Where(e => e.Estado != "Pendiente")
            .ToDictionary(e => e.Id);
        // Details of the product are read from every warehouse, then kept only when their
        // EntradaId belongs to one of this warehouse's entries.
        var detalles = await DondeAsync<EntradaDetalle>(d => d.ProductoId == productoId);
        return detalles.Where(d => entradas.ContainsKey(d.EntradaId))
            .Select(d => (entradas[d.EntradaId], d))
            .ToList();
    }

    // Suma del saldo de las compras no canceladas
    public async Task<decimal> GetTotalPorPagarAsync()
    {
        var entradas = await TodosAsync<Entrada>();
        // A purchase counts unless either cancel marker is set. For balances of 100, 50
        // (Cancelada) and 30 the result is 130; with no rows the result is 0.
        return entradas.Where(e => e.Estado != "Cancelada" && !e.IsCancelada).Sum(e => e.SaldoPendiente);
    }

    public async Task<bool> ProveedorTieneCuentasPorPagarAsync(string nombre)
    {
        // Matches the supplier by exact name text, because Entrada stores the name rather than a
        // Proveedor Id.
        var entradas = await DondeAsync<Entrada>(e => e.Proveedor == nombre);
        // Any stops at the first open purchase with a positive balance. A zero balance or a
        // canceled purchase does not count.
        return entradas.Any(e => e.Estado != "Cancelada" && !e.IsCancelada && e.SaldoPendiente > 0);
    }

    // Salidas (ventas)
    public Task<List<Salida>> GetSalidasAsync() => TodosAsync<Salida>();
    public Task<List<Salida>> GetSalidasPorAlmacenAsync(int almacenId) => DondeAsync<Salida>(s => s.AlmacenId == almacenId);
    public Task<int> SaveSalidaAsync(Salida item) => GuardarAsync(item, item.Id);
    public Task<List<SalidaDetalle>> GetSalidaDetallesAsync(int salidaId) => DondeAsync<SalidaDetalle>(d => d.SalidaId == salidaId);
    public Task<int> SaveSalidaDetalleAsync(SalidaDetalle item) => GuardarAsync(item, item.Id);
    public Task<List<AbonoSalida>> GetAbonosSalidaAsync(int salidaId) => DondeAsync<AbonoSalida>(a => a.SalidaId == salidaId);
    public Task<int> SaveAbonoSalidaAsync(AbonoSalida item) => GuardarAsync(item, item.Id);

    // Ventas del almacén con el producto (las canceladas las revierte el Kardex)
    public async Task<List<(Salida, SalidaDetalle)>> GetHistorialSalidasAsync(int almacenId, int productoId)
    {
        // There is no Estado filter here, unlike the purchase history, so canceled sales are
        // returned too.
        var salidas = (await GetSalidasPorAlmacenAsync(almacenId))
            .ToDictionary(s => s.Id);
        var detalles = await DondeAsync<SalidaDetalle>(d => d.ProductoId == productoId);
        return detalles.Where(d => salidas.ContainsKey(d.SalidaId))
            .Select(d => (salidas[d.SalidaId], d))
            .ToList();
    }

    // Suma del saldo de las ventas no canceladas
    public async Task<decimal> GetTotalPorCobrarAsync()
    {
        var salidas = await TodosAsync<Salida>();
        // Same rule as GetTotalPorPagarAsync: either Estado "Cancelada" or IsCancelada removes a
        // sale from the sum.
        return salidas.Where(s => s.Estado != "Cancelada" && !s.IsCancelada).Sum(s => s.SaldoPendiente);
    }

    public async Task<bool> ClienteTieneAdeudosAsync(string nombre)
    {
        // Matches the customer by exact ClienteNombre text. A sale counts only when it is not
        // canceled and still has a positive balance.
        var salidas = await DondeAsync<Salida>(s => s.ClienteNombre == nombre);
        return salidas.Any(s => s.Estado != "Cancelada" && !s.IsCancelada && s.SaldoPendiente > 0);
    }

    // Siete días, del más antiguo a hoy: total de las ventas no canceladas de cada día
    public async Task<List<(string, float)>> GetVentasUltimos7DiasAsync()
    {
        var hoy = DateTime.Today;
        // desde is midnight six days before today, so the range from desde through today holds
        // exactly seven calendar days.
        var desde = hoy.AddDays(-6);
        // The date bound runs in SQL and the cancel test runs in memory. Sales dated after today
        // are read but fall into none of the seven days.
        var salidas = (await DondeAsync<Salida>(s => s.Fecha >= desde))
            .Where(s => s.Estado != "Cancelada" && !s.IsCancelada)
            .ToList();
        var lista = new List<(string, float)>();
        for (int i = 0; i < 7; i++)
        {
            var dia = desde.AddDays(i);
            // Each day sums the decimal Total of the sales whose date part equals that day. A day
            // without sales adds 0, so the list always has seven entries, oldest first.
            var total = salidas.Where(s => s.Fecha.Date == dia).Sum(s => s.Total);
            // The label carries only day and month, and the decimal sum is narrowed to float.
            lista.Add((dia.ToString("dd/MM"), (float)total));
        }
        return lista;
    }

    // Traspasos
    public Task<List<Traspaso>> GetTraspasosAsync() => TodosAsync<Traspaso>();
    public Task<int> SaveTraspasoAsync(Traspaso item) => GuardarAsync(item, item.Id);
    public Task<List<TraspasoDetalle>> GetTraspasoDetallesAsync(int traspasoId) => DondeAsync<TraspasoDetalle>(d => d.TraspasoId == traspasoId);
    public Task<int> SaveTraspasoDetalleAsync(TraspasoDetalle item) => GuardarAsync(item, item.Id);

    // Devoluciones a proveedor
    public Task<List<DevolucionEntrada>> GetDevolucionesEntradaAsync() => TodosAsync<DevolucionEntrada>();
    public Task<int> SaveDevolucionEntradaAsync(DevolucionEntrada item) => GuardarAsync(item, item.Id);
    public Task<List<DevolucionEntradaDetalle>> GetDevolucionEntradaDetallesAsync(int devolucionId) => DondeAsync<DevolucionEntradaDetalle>(d => d.DevolucionEntradaId == devolucionId);
    public Task<int> SaveDevolucionEntradaDetalleAsync(DevolucionEntradaDetalle item) => GuardarAsync(item, item.Id);

    // Devoluciones de clientes
    public Task<List<DevolucionSalida>> GetDevolucionesSalidaAsync() => TodosAsync<DevolucionSalida>();
    public Task<int> SaveDevolucionSalidaAsync(DevolucionSalida item) => GuardarAsync(item, item.Id);
    public Task<List<DevolucionSalidaDetalle>> GetDevolucionSalidaDetallesAsync(int devolucionId) => DondeAsync<DevolucionSalidaDetalle>(d => d.DevolucionSalidaId == devolucionId);
    public Task<int> SaveDevolucionSalidaDetalleAsync(DevolucionSalidaDetalle item) => GuardarAsync(item, item.Id);

    // Lo guardado entre Iniciar y Confirmar queda junto: Deshacer lo retira si un paso falló
    public async Task IniciarTransaccionAsync()
    {
        // Awaiting ConexionAsync first makes sure the tables exist before the transaction begins,
        // so table creation never runs inside it.
        await ConexionAsync();
        EnConexion(c => c.BeginTransaction());
    }
    /// <summary>
    /// Commit and rollback need no await; they run directly on the synchronous connection while
    /// holding its lock.
    /// </summary>
    public void ConfirmarTransaccion() => EnConexion(c => c.Commit());
    public void DeshacerTransaccion() => EnConexion(c => c.Rollback());

    private void EnConexion(Action<SQLiteConnection> accion)
    {
        // GetConnection returns the synchronous connection behind _db. Holding its Lock keeps
        // async operations queued on that same connection from running during the action.
        var conexion = _db.GetConnection();
        using (conexion.Lock()) accion(conexion);
    }

    // Cierra la conexión (antes de borrar el archivo)
    public async Task CerrarConexionAsync()
    {
        // Resetting the task after closing makes the next ConexionAsync run CreateTablesAsync
        // again, so a new database file gets its tables.
        await _db.CloseAsync();
        _tablasCreadas = null;
    }
}
