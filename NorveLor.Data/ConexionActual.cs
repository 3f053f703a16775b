using Microsoft.EntityFrameworkCore;

namespace NorveLor.Data;

/// <summary>
/// La base de datos en uso, que puede cambiarse sin reiniciar el servicio.
///
/// Cada contexto se crea con la configuración vigente en ese momento, por eso
/// cambiar de base surte efecto en el siguiente contexto que se cree.
/// </summary>
public sealed class ConexionActual
{
    /// <summary>
    /// Volatile makes a switch on one thread visible to the next CrearContexto on another. The
    /// record is only ever replaced whole, so a reader sees either the old configuration or the new
    /// one.
    /// </summary>
    private volatile ConfiguracionBaseDatos _actual;

    public ConexionActual(ConfiguracionBaseDatos inicial)
    {
        _actual = inicial;
    }

    public ConfiguracionBaseDatos Configuracion => _actual;

    public void Cambiar(ConfiguracionBaseDatos nueva) => _actual = nueva;

    /// <summary>
    /// A context that already exists keeps its database after Cambiar. Only contexts created
    /// afterwards use the new one.
    /// </summary>
    public DravonixDbContext CrearContexto() => Crear(_actual);

    /// <summary>
    /// Crea un contexto de una base concreta. El panel lo usa para probar una
    /// conexión antes de guardarla, sin tocar nada del servicio.
    /// </summary>
    public static DravonixDbContext Crear(ConfiguracionBaseDatos cfg) => cfg.Proveedor switch
    {
        Core.Api.ProveedorBaseDatos.Sqlite => new SqliteDravonixDbContext(
            new DbContextOptionsBuilder<SqliteDravonixDbContext>()
                .UseSqlite(cfg.Conexion)
                .Options),
        Core.Api.ProveedorBaseDatos.SqlServer => new SqlServerDravonixDbContext(
            new DbContextOptionsBuilder<SqlServerDravonixDbContext>()
                .UseSqlServer(cfg.Conexion, o => o.EnableRetryOnFailure(3))
                .Options),
        _ => throw new NotSupportedException(cfg.Proveedor.ToString())
    };
}
