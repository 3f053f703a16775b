/*
 * Prepares and probes the NorveLor database on SQLite or SQL Server, and copies its rows from the
 * current database to another. CopiarAsync migrates the destination with PrepararAsync, asks
 * TieneDatosAsync whether it already holds data, then, inside one transaction, empties it and
 * pulls source rows in blocks through CopiarTablaAsync. Row counts from ContarAsync on both sides
 * decide between commit and rollback. ProbarAsync only reports, turning errors other than
 * cancellation into a failed result.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using NorveLor.Core.Api;

namespace NorveLor.Data;

/// <summary>
/// Migra la informacion de configuracion y los datos de procesamiento entre SQLite y
/// SQL Server con una copia transaccional y verificada. Si algo falla, la base de datos
/// activa no se altera.
/// </summary>
public sealed class MigradorBaseDatos
{
    private readonly ILogger<MigradorBaseDatos> _log;
    /// <summary>
    /// Rows per read and per SaveChanges in CopiarTablaAsync.
    /// </summary>
    private const int Bloque = 1000;

    public MigradorBaseDatos(ILogger<MigradorBaseDatos> log) => _log = log;

    /// <summary>Asegura que la base de datos exista y tenga el esquema aplicado.</summary>
    public static async Task PrepararAsync(ConfiguracionBaseDatos cfg, CancellationToken ct)
    {
        // SQLite creates the database file but not missing folders, so the folder of the Data
        // Source path is made first; a bare file name resolves against the current directory.
        if (cfg.Proveedor == ProveedorBaseDatos.Sqlite)
        {
            var ruta = new SqliteConnectionStringBuilder(cfg.Conexion).DataSource;
            var carpeta = Path.GetDirectoryName(Path.GetFullPath(ruta));
            if (!string.IsNullOrEmpty(carpeta))
            {
                Directory.CreateDirectory(carpeta);
            }
        }

        await using var db = ConexionActual.Crear(cfg);
        // Creates the database if it is missing and applies any pending migrations, so callers get
        // the current schema.
        await db.Database.MigrateAsync(ct);
    }

    /// <summary>Prueba la conexión sin modificar la base de datos actual.</summary>
    public async Task<ResultadoBaseDatosDto> ProbarAsync(ConfiguracionBaseDatos cfg, CancellationToken ct)
    {
        try
        {
            if (cfg.Proveedor == ProveedorBaseDatos.Sqlite)
            {
                var ruta = new SqliteConnectionStringBuilder(cfg.Conexion).DataSource;
                var carpeta = Path.GetDirectoryName(Path.GetFullPath(ruta));
                // A missing file still counts as success when its folder exists or can be made,
                // since PrepararAsync creates the file later.
                if (!File.Exists(ruta))
                {
                    return Directory.Exists(carpeta) || CarpetaCreable(carpeta)
                        ? new ResultadoBaseDatosDto(true, $"El archivo no existe todavía; se creará en {ruta}.",
                            ExisteBase: false, TieneDatos: false)
                        : new ResultadoBaseDatosDto(false, $"No se puede crear la carpeta {carpeta}.");
                }
                return new ResultadoBaseDatosDto(true, "Archivo SQLite accesible.",
                    ExisteBase: true, TieneDatos: await TieneDatosAsync(cfg, ct));
            }

            // SQL Server: primero el servidor
            var csb = new SqlConnectionStringBuilder(cfg.Conexion);
            var baseDatos = csb.InitialCatalog;
            // Queries master, not the target catalog, so the check works before the target
            // database exists; the name goes in as a parameter.
            csb.InitialCatalog = "master";
            await using (var cn = new SqlConnection(csb.ToString()))
            {
                await cn.OpenAsync(ct);
                await using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM sys.databases WHERE name = @n", cn);
                cmd.Parameters.AddWithValue("@n", baseDatos);
                var existe = (int)(await cmd.ExecuteScalarAsync(ct))! > 0;
                if (!existe)
                {
                    return new ResultadoBaseDatosDto(true,
                        $"Conectado al servidor. La base '{baseDatos}' no existe; NorveLor la creará (requiere permiso CREATE DATABASE).",
                        ExisteBase: false, TieneDatos: false);
                }
            }
            return new ResultadoBaseDatosDto(true, $"Conectado. La base '{baseDatos}' existe.",
                ExisteBase: true, TieneDatos: await TieneDatosAsync(cfg, ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation, from a malformed connection string to a refused
            // login, becomes a failed result; cancellation still propagates.
            return new ResultadoBaseDatosDto(false, $"No se pudo conectar: {ex.Message}");
        }
    }

    /// <summary>¿La base tiene datos propios de NorveLor?</summary>
    public static async Task<bool> TieneDatosAsync(ConfiguracionBaseDatos cfg, CancellationToken ct)
    {
        await using var db = ConexionActual.Crear(cfg);
        try
        {
            // Documentos is not among the tables checked, and the checks stop at the first table
            // with rows.
            return await db.Reglas.AnyAsync(ct)
                || await db.SpoolsProcesados.AnyAsync(ct)
                || await db.Destinatarios.AnyAsync(ct);
        }
        catch (Exception ex) when (ex is SqliteException { SqliteErrorCode: 1 } or SqlException { Number: 208 })
        {
            // Solo "no existe la tabla": si no existe el esquema, está vacía. Un bloqueo, un tiempo
            // agotado o una conexión caída no dicen nada de los datos y se propagan.
            return false;
        }
    }

    /// <summary>Copia los datos de la base actual (origen) a la elegida (destino).</summary>
    public async Task<ResultadoBaseDatosDto> CopiarAsync(
        ConfiguracionBaseDatos origen, ConfiguracionBaseDatos destino,
        bool copiarHistorial, SiDestinoTieneDatos siTieneDatos, CancellationToken ct)
    {
        // Compares the two configurations with their type's equality; if they are equal nothing is
        // prepared or copied.
        if (origen == destino)
        {
            return new ResultadoBaseDatosDto(false, "La base destino es la misma que la actual.");
        }

        // Migrates the destination first so the emptiness check and the deletes below find the
        // tables.
        await PrepararAsync(destino, ct);

        if (await TieneDatosAsync(destino, ct))
        {
            switch (siTieneDatos)
            {
                // Returns a failure with TieneDatos set, so the caller can ask the user and
                // call again with a choice. Reemplazar is not a case here and falls
                // through to the copy.
                case SiDestinoTieneDatos.Cancelar:
                    return new ResultadoBaseDatosDto(false,
                        "La base destino ya tiene datos de NorveLor. Elige si usar esos datos o reemplazarlos con los actuales.",
                        ExisteBase: true, TieneDatos: true);
                // Leaves the destination untouched and reports its row counts.
                case SiDestinoTieneDatos.UsarExistentes:
                    return new ResultadoBaseDatosDto(true,
                        "Se usarán los datos que ya tiene la base destino (no se copió nada).",
                        ExisteBase: true, TieneDatos: true, Registros: await ContarAsync(destino, ct));
            }
            // Reemplazar: sigue adelante
        }

        await using var src = ConexionActual.Crear(origen);
        await using var dst = ConexionActual.Crear(destino);
        // Each block is added and saved in one go, so automatic change scans would only cost time.
        dst.ChangeTracker.AutoDetectChangesEnabled = false;

        // En SQL Server la estrategia de ejecución (reintento) acota la transacción
        var estrategia = dst.Database.CreateExecutionStrategy();
        // With a retrying strategy EF Core needs a user transaction to run inside ExecuteAsync; on
        // retry the whole delegate reruns, starting again with the deletes.
        return await estrategia.ExecuteAsync(async () =>
        {
            await using var tx = await dst.Database.BeginTransactionAsync(ct);
            // 1) Vaciar el destino en orden de dependencias
            await dst.Documentos.ExecuteDeleteAsync(ct);
            // Documentos goes before SpoolsProcesados because of their foreign key; the deletes
            // run in the transaction, so a rollback restores the old rows. History tables are
            // emptied even when copiarHistorial is false.
            await dst.SpoolsProcesados.ExecuteDeleteAsync(ct);
            await dst.Destinatarios.ExecuteDeleteAsync(ct);
            await dst.Reglas.ExecuteDeleteAsync(ct);

            // 2) Copiar por bloques
            await CopiarTablaAsync(src.Reglas.AsNoTracking().OrderBy(x => x.Id), dst,
                x => { }, ct);
            // Destinatarios and Documentos get Id 0 so the destination assigns new keys; Reglas
            // and SpoolsProcesados keep their string keys, which Documentos rows still reference
            // through Huella.
            await CopiarTablaAsync(src.Destinatarios.AsNoTracking().OrderBy(x => x.Id), dst,
                x => x.Id = 0, ct);
            if (copiarHistorial)
            {
                // Spools are copied before documents so each document's Huella finds its parent
                // row.
                await CopiarTablaAsync(src.SpoolsProcesados.AsNoTracking().OrderBy(x => x.Huella),
                    dst, x => { }, ct);
                await CopiarTablaAsync(src.Documentos.AsNoTracking().OrderBy(x => x.Id), dst,
                    x => x.Id = 0, ct);
            }

            // 3) Verificar conteos
            var enOrigen = await ContarAsync(src, ct);
            var enDestino = await ContarAsync(dst, ct);
            // Without history only the two configuration tables are compared, since the
            // destination's history tables were emptied and not refilled. Example: source Reglas
            // 12 against destination Reglas 11 gives the detail "Reglas: 12 vs 11".
            var tablas = copiarHistorial
                ? [.. enOrigen.Keys]
                : new[] { "Reglas", "Destinatarios" };
            var diferencias = tablas.Where(t => enOrigen[t] != enDestino[t]).ToList();
            if (diferencias.Count > 0)
            {
                // Undoes the deletes and inserts; the source was only read.
                await tx.RollbackAsync(ct);
                var detalle = string.Join(", ",
                    diferencias.Select(t => $"{t}: {enOrigen[t]} vs {enDestino[t]}"));
                _log.LogError("Copia revertida por diferencias: {Detalle}", detalle);
                return new ResultadoBaseDatosDto(false,
                    $"La verificación falló ({detalle}). Se siguió usando la base anterior.");
            }

            await tx.CommitAsync(ct);
            _log.LogInformation("Copia verificada: {Conteos}",
                string.Join(", ", enDestino.Select(kv => $"{kv.Key}={kv.Value}")));
            return new ResultadoBaseDatosDto(true, "Datos copiados y verificados.",
                ExisteBase: true, TieneDatos: true, Registros: enDestino);
        });
    }

    private static async Task CopiarTablaAsync<T>(IQueryable<T> consulta, DravonixDbContext dst,
        Action<T> preparar, CancellationToken ct) where T : class
    {
        // Each pass reads the next Bloque rows in the caller's order; with 2,500 rows it reads
        // 1,000, 1,000 and 500, then an empty block at 3,000 ends the loop. The caller's OrderBy
        // keeps Skip and Take from skipping or repeating rows.
        for (int salto = 0; ; salto += Bloque)
        {
            var bloque = await consulta.Skip(salto).Take(Bloque).ToListAsync(ct);
            if (bloque.Count == 0) break;
            foreach (var f in bloque)
            {
                // Runs the caller's adjustment on each row, such as clearing the Id, before it is
                // added.
                preparar(f);
            }
            dst.Set<T>().AddRange(bloque);
            await dst.SaveChangesAsync(ct);
            // Clearing the tracker after each save keeps tracked entities from piling up across
            // blocks.
            dst.ChangeTracker.Clear();
        }
    }

    /// <summary>Cantidad de filas por tabla.</summary>
    public static async Task<IReadOnlyDictionary<string, int>> ContarAsync(
        ConfiguracionBaseDatos cfg, CancellationToken ct)
    {
        await using var db = ConexionActual.Crear(cfg);
        return await ContarAsync(db, ct);
    }

    /// <summary>
    /// Counts the four tables one after another on the same context; the keys are the table names
    /// CopiarAsync compares.
    /// </summary>
    private static async Task<Dictionary<string, int>> ContarAsync(DravonixDbContext db,
        CancellationToken ct) => new()
    {
        ["Reglas"] = await db.Reglas.CountAsync(ct),
        ["Destinatarios"] = await db.Destinatarios.CountAsync(ct),
        ["SpoolsProcesados"] = await db.SpoolsProcesados.CountAsync(ct),
        ["Documentos"] = await db.Documentos.CountAsync(ct),
    };

    /// <summary>
    /// Tests by creating the folder, so a true result leaves the folder on disk; null or any error
    /// gives false.
    /// </summary>
    private static bool CarpetaCreable(string? carpeta)
    {
        try
        {
            Directory.CreateDirectory(carpeta!);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
