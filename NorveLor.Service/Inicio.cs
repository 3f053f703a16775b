using NorveLor.Core.Abstracciones;
using NorveLor.Data;
using NorveLor.Infrastructure.Reglas;

namespace NorveLor.Service;

/// <summary>Rutas del programa instalado (la carpeta de NorveLor.exe).</summary>
public static class Rutas
{
    /// <summary>
    /// Carpeta de trabajo: donde viven appsettings.json, los datos y los logs. Normalmente es
    /// la carpeta del programa, pero bajo systemd o Docker vale NORVELOR_BASE.
    /// </summary>
    public static string Base { get; } = InicializarBase();

    private static string InicializarBase()
    {
        var variable = Environment.GetEnvironmentVariable("NORVELOR_BASE");
        // The variable is used only if it names an existing directory. Otherwise the executable's
        // folder is used, and a relative value is resolved against the current directory.
        return !string.IsNullOrEmpty(variable) && Directory.Exists(variable)
            ? Path.GetFullPath(variable)
            : AppContext.BaseDirectory;
    }
}

/// <summary>
/// Arranque de datos: prepara la base del panel y, si arranca vacía, le da la información
/// inicial — sus reglas (las que ya tenía el servicio, en reglas.json) y, si hay configuración,
/// el directorio de prueba.
/// </summary>
public static class InicioBaseDatos
{
    public static async Task PrepararAsync(IServiceProvider sp, CancellationToken ct = default)
    {
        var conexion = sp.GetRequiredService<ConexionActual>();
        var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("BaseDatos");
        var cfg = sp.GetRequiredService<IConfiguration>();

        // The schema must be ready before the repositories below run any query.
        await MigradorBaseDatos.PrepararAsync(conexion.Configuracion, ct);
        log.LogInformation("Base de datos: {Descripcion}", conexion.Configuracion.Descripcion);

        // Reglas: solo la primera vez, importando el archivo que usaba el servicio.
        var reglas = sp.GetRequiredService<EfReglaRepository>();
        // Rules are imported only into an empty rule table, so starting again never duplicates
        // them.
        if (!await reglas.HayReglasAsync(ct))
        {
            var archivo = Path.Combine(Rutas.Base, cfg["Reglas:ImportarDesde"] ?? "reglas.json");
            var importadas = await new JsonReglaRepository(archivo).ObtenerTodasAsync(ct);
            foreach (var r in importadas)
                await reglas.GuardarAsync(r, ct);
            if (importadas.Count > 0)
                log.LogInformation("Importadas {N} reglas desde {Archivo}", importadas.Count, archivo);
        }

        // Directorio de prueba (CSV de clientes, usuarios y colas).
        var directorio = sp.GetRequiredService<EfDirectorioCorreos>();
        var csv = cfg["Prueba:ClientesCsv"];
        // The CSV is loaded only if the file exists and no customer entries exist yet.
        if (!string.IsNullOrWhiteSpace(csv) && File.Exists(Path.Combine(Rutas.Base, csv))
            && (await directorio.ListarAsync("Cliente", null, ct)).Count == 0)
        {
            foreach (var linea in await File.ReadAllLinesAsync(Path.Combine(Rutas.Base, csv), ct))
            {
                var partes = linea.Split(',', 2);
                if (partes.Length == 2)
                    await directorio.GuardarAsync(TipoDirectorio.Cliente, partes[0].Trim(), partes[1].Trim(), ct);
            }
            log.LogInformation("Directorio de clientes de prueba cargado desde {Csv}", csv);
        }
        foreach (var (tipo, seccion) in new[] {
                     (TipoDirectorio.UsuarioAs400, "Directorio:Usuarios"),
                     (TipoDirectorio.Cola, "Directorio:Colas") })
        {
            // Each configured key is added only when it has no entry yet, so panel edits survive a
            // restart. Blank values are skipped.
            foreach (var item in cfg.GetSection(seccion).GetChildren())
                if ((await directorio.BuscarAsync(tipo, item.Key, ct)).Count == 0
                    && !string.IsNullOrWhiteSpace(item.Value))
                    await directorio.GuardarAsync(tipo, item.Key, item.Value, ct);
        }
    }

    /// <summary>Carpeta donde viven los datos: SQLite propio y archivos que importa el panel.</summary>
    public static string CarpetaDatos(IConfiguration cfg)
    {
        // A relative configured path is resolved against the current directory, not Rutas.Base.
        var configurada = cfg["Datos:Carpeta"];
        return string.IsNullOrWhiteSpace(configurada)
            ? Path.Combine(Rutas.Base, "datos")
            : Path.GetFullPath(configurada);
    }
}
