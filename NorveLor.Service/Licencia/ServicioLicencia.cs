/*
 * Manages the server licence. The constructor creates the data folder, builds the options, a
 * file-backed store and a manager that uses the server fingerprint, then resolves an initial
 * state. Trial start, activation, revalidation and release all pass through Ejecutar, which runs
 * one at a time and saves each result in Estado. Refrescar only recomputes the state locally, and
 * RevalidarSiTocaAsync contacts the server only when the manager reports it is due. ADto converts
 * a state into the API view and turns message keys into Spanish text.
 */
using System.Reflection;
using Dravonix.Licencias.Cliente;
using NorveLor.Core.Api;

namespace NorveLor.Service.Licencia;

/// <summary>
/// Licencia del servidor. Se guarda en la carpeta propia del servicio
/// y se revalida con el servidor de licencias mientras el servicio
/// está vivo.
/// </summary>
public sealed class ServicioLicencia
{
    public const string CodigoSoftware = "NORVELOR";
    public const string UrlCompra = "https://www.tienda-software.example/Productos/spool";

    private readonly LicenseManager _gestor;
    private readonly SemaphoreSlim _candado = new(1, 1);

    public LicenseOptions Opciones { get; }
    public LicenseState Estado { get; private set; }

    /// <param name="carpetaDatos">
    /// Carpeta propia del servicio donde se guardan la licencia y su
    /// secreto.
    /// </param>
    public ServicioLicencia(string carpetaDatos)
    {
        // This must run before the store touches its files. It does nothing if the folder already
        // exists.
        Directory.CreateDirectory(carpetaDatos);

        // VersionMajor takes the part before the first dot, so "2.4.1" gives 2. If that part is
        // not numeric, it falls back to 1.
        Opciones = new LicenseOptions
        {
            SoftwareCode = CodigoSoftware,
            Version = VersionProducto(),
            VersionMajor = int.TryParse(VersionProducto().Split('.')[0], out var v) ? v : 1,
        };

        // The licence is kept in licencia.json. Its secret goes to licencia.clave, encrypted by
        // SecretosEnArchivo, which replaces the file through a temporary copy.
        var almacen = new LicenseStore(
            Path.Combine(carpetaDatos, "licencia.json"),
            new SecretosEnArchivo(Path.Combine(carpetaDatos, "licencia.clave")));

        _gestor = new LicenseManager(
            Opciones, almacen,
            new LicenseClient(Opciones),
            new HuellaServidor());

        // Estado is set here, so PuedeProcesar and ADto have a state from the start.
        Estado = _gestor.Resolve();
    }

    /// <summary>Se puede abrir una sesión de procesamiento.</summary>
    public bool PuedeProcesar => LicenseGuard.CanOpenSession(Estado);

    /// <summary>Recalcula el estado (días restantes cambian con el tiempo).</summary>
    public LicenseState Refrescar() => Estado = _gestor.Resolve();

    /// <summary>
    /// Revalida con el servidor sólo si toca.
    /// Lo llama el <see cref="LicenciaWorker"/> en segundo plano.
    /// </summary>
    public async Task RevalidarSiTocaAsync(CancellationToken ct)
    {
        // Refrescar updates Estado before the check, so the decision uses the current days left
        // rather than a stale value.
        if (_gestor.ShouldRevalidate(Refrescar()))
            await RevalidarAsync(ct);
    }

    public Task<LicenseState> IniciarPruebaAsync(
        string correo, string nombre, string? empresa,
        CancellationToken ct)
        => Ejecutar(() => _gestor.StartTrialAsync(correo.Trim(), nombre.Trim(), Vacio(empresa), ct));

    public Task<LicenseState> ActivarAsync(
        string clave, string correo, string nombre, string? empresa,
        CancellationToken ct)
        => Ejecutar(() => _gestor.ActivateAsync(clave, correo.Trim(), nombre.Trim(), Vacio(empresa), ct));

    public Task<LicenseState> RevalidarAsync(CancellationToken ct)
        => Ejecutar(() => _gestor.RevalidateAsync(ct));

    public Task<LicenseState> LiberarAsync(CancellationToken ct)
        => Ejecutar(() => _gestor.ReleaseAsync(ct));

    /// <summary>
    /// Every operation that calls the licence server runs through here. The one-slot semaphore
    /// makes overlapping calls run in turn, so Estado holds the result of whichever call finished
    /// last.
    /// </summary>
    private async Task<LicenseState> Ejecutar(Func<Task<LicenseState>> accion)
    {
        await _candado.WaitAsync();
        try
        {
            // Estado is assigned while the semaphore is still held, so two results never
            // interleave.
            return Estado = await accion();
        }
        finally
        {
            // Releasing in finally means a call that throws does not block any later operation.
            _candado.Release();
        }
    }

    /// <summary>Vista de la licencia lista para ir en las respuestas de la API.</summary>
    public LicenciaDto ADto(LicenseState? s = null)
    {
        s ??= Estado;
        var ahora = _gestor.Now;

        // A keyed text from the state is filled with its Spanish wording. Without one, the raw
        // Message is used.
        var msg = s.Text?.Fill(Texto(s.Text.Key)) ?? s.Message;
        if (string.IsNullOrWhiteSpace(msg))
        {
            // If there is still no message, the guard's blocking reason explains why processing is
            // refused.
            var bloqueo = LicenseGuard.Reason(s);
            if (bloqueo != null) msg = bloqueo.Fill(Texto(bloqueo.Key));
        }

        // Mensaje becomes "" when neither the state nor the guard supplies any text.
        return new LicenciaDto(
            Status: s.Status.ToString(),
            PuedeProcesar: LicenseGuard.CanOpenSession(s),
            EsPrueba: s.IsTrial,
            DiasRestantes: s.DaysLeft(ahora),
            VenceUtc: s.ExpiresUtc,
            Titular: s.Holder,
            SufijoClave: _gestor.KeySuffix,
            MaxActivaciones: s.MaxActivations,
            ActivacionesUsadas: s.ActiveDevices,
            Mensaje: msg ?? "",
            AvisoVencimiento: LicenseGuard.ShouldWarn(s, ahora, Opciones),
            UrlCompra: UrlCompra);
    }

    /// <summary>
    /// Textos propios del cliente. Una clave desconocida se devuelve tal cual.
    /// </summary>
    private static string Texto(string clave) => clave switch
    {
        "LicNoServer" => "No hay dirección del servidor de licencias configurada.",
        "LicNoContact" => "No se pudo contactar con el servidor de licencias: {0}",
        "LicNoAnswer" => "El servidor de licencias no respondió a tiempo. Revise la conexión a internet del servidor.",
        "LicTooMany" => "Demasiados intentos seguidos. Espere un minuto y vuelva a intentarlo.",
        "LicUnreadable" => "No se pudo leer la respuesta del servidor de licencias.",
        "LicReasonNotActivated" => "Este servidor no tiene licencia. Inicie la prueba gratuita de 30 días o active su clave.",
        "LicReasonOverdue" => "Hace demasiado que la licencia no se revalida. Conecte el servidor a internet y pulse Revalidar.",
        "LicReasonExpired" => "La licencia caducó. Compre una licencia para seguir procesando spools.",
        "LicReasonRevoked" => "La licencia fue revocada o suspendida. Escriba a soporte@tienda-software.example.",
        "LicReasonInvalid" => "La licencia guardada no es válida para este equipo. Actívela de nuevo.",
        _ => clave
    };

    /// <summary>
    /// For example, "  Acme " becomes "Acme", while a whitespace-only value becomes null.
    /// </summary>
    private static string? Vacio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string VersionProducto()
    {
        var v = typeof(ServicioLicencia).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "1.0.0";
        // This strips build metadata after '+', so "1.2.3+build5" becomes "1.2.3". The version
        // falls back to "1.0.0" when the attribute is absent.
        var mas = v.IndexOf('+');
        return mas > 0 ? v[..mas] : v;
    }
}
