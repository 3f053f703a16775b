/*
 * Joins a complete spool processor over a new temporary folder that holds its own SQLite database,
 * ready for tests to drive. The constructor creates the folder, migrates the database, then builds
 * the directory, log, rule repository, recipient resolver, PDF and Excel renderers and folder mail
 * sender around one SpoolProcessor watching the PRUEBAS queue. Tests add input with DejarSpool,
 * and Dispose removes everything under the folder.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Procesamiento;
using NorveLor.Data;
using NorveLor.Infrastructure.Carpeta;
using NorveLor.Infrastructure.Correo;
using NorveLor.Infrastructure.Documentos;
using NorveLor.Infrastructure.Ibmi;

namespace NorveLor.Tests;

/// <summary>
/// Las piezas del procesamiento unidas como las une Program, sobre una carpeta temporal con su
/// SQLite, en modo prueba (carpeta de spools y correos a .eml) salvo que se pase otro origen.
/// </summary>
public sealed class Composicion : IDisposable
{
    public Composicion(Func<Composicion, ISpoolSource>? origen = null)
    {
        Carpeta = Directory.CreateTempSubdirectory("norvelor-comp-").FullName;
        Conexion = new ConexionActual(ConfiguracionBaseDatos.SqlitePorDefecto(Carpeta));
        // Migrations finish before any repository below touches the database.
        MigradorBaseDatos.PrepararAsync(Conexion.Configuracion, default).GetAwaiter().GetResult();
        Directorio = new EfDirectorioCorreos(Conexion);
        Bitacora = new EfProcessingLog(Conexion);
        Smtp = new SmtpOptions { Modo = "Carpeta", CarpetaCorreos = Path.Combine(Carpeta, "correos") };
        var docs = Options.Create(new DocumentosOptions { CarpetaSalida = Path.Combine(Carpeta, "salida") });
        // A custom source factory receives this instance half built: Carpeta, Conexion,
        // Directorio, Bitacora, Smtp, Ibmi and Opciones are already set, while Reglas and
        // Procesador are still null.
        Origen = origen?.Invoke(this) ?? new CarpetaSpoolSource(
            Options.Create(new CarpetaOptions { Entrada = Path.Combine(Carpeta, "spool") }),
            NullLogger<CarpetaSpoolSource>.Instance);
        Reglas = new EfReglaRepository(Conexion);
        // Options.Create wraps the same Smtp and Ibmi instances exposed as properties, so a test
        // that changes them later changes what the sender and the resolver read.
        Procesador = new SpoolProcessor(Origen, Reglas,
            new SqlRecipientResolver(Options.Create(new DirectorioOptions()), Options.Create(Ibmi), Directorio),
            new DocumentRenderer(new QuestPdfRenderer(docs), new ExcelRenderer(docs)),
            new CarpetaEmailSender(Options.Create(Smtp)), Bitacora, Opciones);
    }

    public string Carpeta { get; }
    public ConexionActual Conexion { get; }
    public EfDirectorioCorreos Directorio { get; }
    public EfProcessingLog Bitacora { get; }
    public SmtpOptions Smtp { get; }
    public IbmiOptions Ibmi { get; } = new();
    public ISpoolSource Origen { get; }
    public EfReglaRepository Reglas { get; }
    public OpcionesProcesamiento Opciones { get; } = new() { Colas = ["PRUEBAS"] };
    public SpoolProcessor Procesador { get; }

    /// <summary>Deja un spool en la carpeta de entrada de la cola.</summary>
    public void DejarSpool(string cola, string archivo, IEnumerable<string> lineas)
    {
        // The file goes in a subfolder named after the queue, under spool, which is the input
        // folder of the default source; only the PRUEBAS queue is watched.
        var ruta = Path.Combine(Carpeta, "spool", cola, archivo);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllLines(ruta, lineas);
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the folder is deleted; if the folder is still in use, it is left behind.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Carpeta, recursive: true); } catch (IOException) { }
    }
}
