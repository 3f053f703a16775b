/*
 * Runs the compiled service as a separate dotnet process in a fresh temporary folder, with copied
 * default config files and a free loopback port, then polls api/estado until it answers. Tests
 * drive it through Http and LeerAsync, drop input files with DejarSpool and poll with
 * EsperarAsync, which fails early if the process exits. DisposeAsync kills the process tree and
 * deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace NorveLor.Tests;

/// <summary>
/// Arranca el servicio tal como lo hace el README (su propio ejecutable), en una carpeta de
/// trabajo nueva (NORVELOR_BASE) con los appsettings.json, reglas.json y clientes.csv de fábrica
/// y en un puerto libre. Los argumentos extra sobrescriben ajustes (--Seccion:Clave=valor).
/// </summary>
public sealed class ServicioEnMarcha : IAsyncDisposable
{
    private readonly Process _proceso;

    private ServicioEnMarcha(Process proceso, string carpeta, Uri url)
    {
        _proceso = proceso;
        Carpeta = carpeta;
        Url = url;
        // A trailing-slash BaseAddress makes relative paths such as "api/estado" resolve beneath
        // it.
        Http = new HttpClient { BaseAddress = url, Timeout = TimeSpan.FromSeconds(60) };
    }

    public string Carpeta { get; }
    public Uri Url { get; }
    public HttpClient Http { get; }

    /// <summary>Carpeta de salida del servicio compilado junto a estas pruebas.</summary>
    public static string CarpetaServicio
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the test output folder to the one holding NorveLor.slnx; if the root is
            // reached without finding it, dir becomes null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "NorveLor.slnx")))
                dir = dir.Parent!;
            // The build configuration is inferred from a "/Release/" segment, written with forward
            // slashes, in the test path.
            var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            return Path.Combine(dir.FullName, "NorveLor.Service", "bin", config, "net10.0");
        }
    }

    public static async Task<ServicioEnMarcha> IniciarAsync(params string[] argumentos)
    {
        // A unique folder per instance keeps parallel runs from sharing state.
        var carpeta = Directory.CreateTempSubdirectory("norvelor-").FullName;
        foreach (var f in new[] { "appsettings.json", "reglas.json", "clientes.csv" })
            File.Copy(Path.Combine(CarpetaServicio, f), Path.Combine(carpeta, f));

        var puerto = PuertoLibre();
        var url = new Uri($"http://127.0.0.1:{puerto}/");
        var inicio = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = carpeta,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        inicio.ArgumentList.Add(Path.Combine(CarpetaServicio, "NorveLor.Service.dll"));
        inicio.ArgumentList.Add("--urls=" + url.ToString().TrimEnd('/'));
        inicio.ArgumentList.Add("--Procesamiento:IntervaloSegundos=2");
        // Caller arguments are appended after the defaults above.
        foreach (var a in argumentos)
            inicio.ArgumentList.Add(a);
        inicio.Environment["NORVELOR_BASE"] = carpeta;
        var proceso = Process.Start(inicio)!;
        // Empty handlers plus asynchronous reading drain the redirected pipes so the child never
        // stalls on a full buffer.
        proceso.OutputDataReceived += (_, e) => { };
        proceso.ErrorDataReceived += (_, e) => { };
        proceso.BeginOutputReadLine();
        proceso.BeginErrorReadLine();

        var servicio = new ServicioEnMarcha(proceso, carpeta, url);
        await servicio.EsperarAsync(async () =>
        {
            // Any HTTP response counts as started, whatever its status; a refused connection
            // throws HttpRequestException and means not yet.
            try { return (await servicio.Http.GetAsync("api/estado")).StatusCode != 0; }
            catch (HttpRequestException) { return false; }
        }, "el servicio no arrancó");
        return servicio;
    }

    /// <summary>Repite la comprobación hasta que se cumple (como mucho 60 s).</summary>
    public async Task EsperarAsync(Func<Task<bool>> condicion, string motivo)
    {
        var limite = DateTime.UtcNow.AddSeconds(60);
        while (!await condicion())
        {
            // Checking HasExited after each failed try makes a crashed service fail immediately
            // rather than after 60 s.
            if (_proceso.HasExited || DateTime.UtcNow > limite)
                throw new TimeoutException(motivo);
            await Task.Delay(250);
        }
    }

    /// <summary>Deja un spool de texto en la carpeta de entrada de una cola.</summary>
    public string DejarSpool(string cola, string archivo, IEnumerable<string> lineas)
    {
        var ruta = Path.Combine(Carpeta, "spool-prueba", cola, archivo);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllLines(ruta, lineas);
        return ruta;
    }

    /// <summary>
    /// Json.Opciones lets enums arrive as text; a JSON null still comes back null despite the
    /// null-forgiving operator.
    /// </summary>
    public async Task<T> LeerAsync<T>(string ruta) => (await Http.GetFromJsonAsync<T>(ruta, Json.Opciones))!;

    internal static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        if (!_proceso.HasExited)
        {
            // The whole tree is killed and awaited so no process still holds the folder when it is
            // deleted.
            _proceso.Kill(entireProcessTree: true);
            await _proceso.WaitForExitAsync();
        }
        // An IOException during deletion is ignored, leaving the folder behind.
        try { Directory.Delete(Carpeta, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Opciones JSON de la API (enums como texto).</summary>
public static class Json
{
    /// <summary>
    /// Web defaults read properties case-insensitively and write camelCase names.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Opciones = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}
