using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;

namespace NorveLor.Infrastructure.Carpeta;

/// <summary>Fuente de spools leídos de carpetas: el modo de pruebas y desarrollo.</summary>
public sealed class CarpetaSpoolSource : ISpoolSource
{
    private IOptions<CarpetaOptions> _opciones;
    private ILogger<CarpetaSpoolSource> _log;


    public CarpetaSpoolSource(IOptions<CarpetaOptions> opciones, ILogger<CarpetaSpoolSource> log)
    {
        _opciones = opciones;
        _log = log;
    }

    private string Raiz => Path.GetFullPath(_opciones.Value.Entrada);
    private string Retenidos => Path.Combine(Raiz, "_retenidos");

    public Task<IReadOnlyList<SpoolEntry>> ListarListosAsync(IEnumerable<string> colas, CancellationToken ct)
    {
        var lista = new List<SpoolEntry>();
        foreach (var cola in colas)
        {
            var carpeta = CarpetaCola(cola);
            if (!Directory.Exists(carpeta)) continue;

            // Only top-level .txt files are listed. Held and archived files sit under other
            // folders of the root, so they are not listed again.
            foreach (var archivo in Directory.GetFiles(carpeta, "*.txt"))
                lista.Add(Entrada(archivo, cola));
        }
        return Task.FromResult<IReadOnlyList<SpoolEntry>>(lista);
    }

    public async Task<IReadOnlyList<string>> LeerLineasAsync(SpoolEntry s, CancellationToken ct)
        => await File.ReadAllLinesAsync(Ubicar(s), System.Text.Encoding.UTF8, ct);

    public Task RetenerAsync(SpoolEntry s, CancellationToken ct)
    {
        var origen = Ubicar(s);
        var destino = Path.Combine(Retenidos, s.OutputQueue, Path.GetFileName(origen));
        // A spool that is already held resolves to its held path, so the move is skipped and only
        // the log runs.
        if (!origen.Equals(destino, StringComparison.Ordinal))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            File.Move(origen, destino, overwrite: true);
        }
        _log.LogInformation("Prueba: retenido {Spool}", s.SpoolName);
        return Task.CompletedTask;
    }

    public Task LiberarAsync(SpoolEntry s, CancellationToken ct)
    {
        var origen = Ubicar(s);
        var destino = Path.Combine(CarpetaCola(s.OutputQueue), Path.GetFileName(origen));
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        File.Move(origen, destino, overwrite: true);
        return Task.CompletedTask;
    }

    public Task BorrarAsync(SpoolEntry s, CancellationToken ct)
        => MoverA(s, Path.Combine(Raiz, "_borrados"));

    public Task MoverAsync(SpoolEntry s, string cola, CancellationToken ct)
        => MoverA(s, Path.Combine(Raiz, "_" + cola.ToUpperInvariant()));

    private Task MoverA(SpoolEntry s, string carpeta)
    {
        var origen = Ubicar(s);
        Directory.CreateDirectory(carpeta);
        // The queue is part of the name, so same-named spools from two queues moved within one
        // second do not collide.
        var destino = Path.Combine(carpeta,
            $"{Path.GetFileNameWithoutExtension(origen)}_{s.OutputQueue}_{DateTime.Now:yyyyMMddHHmmss}.txt");
        File.Move(origen, destino);
        _log.LogInformation("Prueba: {Spool} movido a {Destino}", s.SpoolName, destino);
        return Task.CompletedTask;
    }

    /// <summary>Encuentra el archivo de un spool, esté en su cola o ya retenido.</summary>
    private string Ubicar(SpoolEntry s)
    {
        // el JOBNAME lo ponemos así: <número>/<usuario>/<nombre-del-archivo>
        // el nombre del archivo es la última parte
        var partes = s.JobName.Split('/');
        var archivo = partes[^1] + ".txt";

        // The queue folder is searched before the held folder. A file found in neither throws
        // FileNotFoundException.
        foreach (var carpeta in new[] { CarpetaCola(s.OutputQueue), Path.Combine(Retenidos, s.OutputQueue) })
        {
            var candidato = Path.Combine(carpeta, archivo);
            if (File.Exists(candidato)) return candidato;
        }

        throw new FileNotFoundException($"No se encontró el spool de prueba {archivo} en {s.OutputQueue}.");
    }

    /// <summary>
    /// La carpeta de la cola tal como se llama en disco, sin distinguir mayúsculas: las entradas
    /// llevan la cola en mayúsculas y la carpeta puede estar en minúsculas.
    /// </summary>
    private string CarpetaCola(string cola) =>
        (Directory.Exists(Raiz)
            ? Directory.GetDirectories(Raiz, cola,
                new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault()
            : null) ?? Path.Combine(Raiz, cola);

    private static SpoolEntry Entrada(string archivo, string cola)
    {
        var info = new FileInfo(archivo);
        // el nombre del spool es la parte del nombre del archivo antes del primer '_'
        var sinExt = Path.GetFileNameWithoutExtension(archivo);
        var partes = sinExt.Split('_');
        var nombre = partes[0].ToUpperInvariant();
        // "facturacion_01" gives "FACTURACIO".
        var nombreCorto = nombre.Length > 10 ? nombre[..10] : nombre;

        return new SpoolEntry(
            "000000/PRUEBA/" + sinExt,
            nombreCorto,
            1,
            cola.ToUpperInvariant(),
            "PRUEBA",
            "PRUEBA",
            null,
            null,
            null,
            Math.Max(1, File.ReadLines(archivo).Count() / 66),
            info.LastWriteTime,
            "READY");
    }
}
