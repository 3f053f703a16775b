/*
 * Backs the settings page. Each time the page is shown it loads the license state, a description
 * of the current database, the AS/400 spool settings and the mail settings from the service
 * through the API client, and its commands send edits back. Each section reports results through
 * its own message and ok/error flags. All license actions go through AccionLicencia, and
 * LicOcupada stops requests from overlapping. The service address, the API key and the theme are
 * stored in machine-local settings, and a new address is applied to the client at once.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveLor.Core.Api;
using NorveLor.Servicios;

namespace NorveLor.ViewModels;

public partial class ConfiguracionViewModel : PaginaBase
{
    /// <summary>
    /// This is the same client instance that GuardarConexionAsync reconfigures, so every later
    /// command uses the new address without building a new client.
    /// </summary>
    private readonly NorveLorApiClient _api;
    /// <summary>
    /// Local settings that hold the theme, the service address and the API key. Guardar persists
    /// them.
    /// </summary>
    private readonly AjustesConsola _ajustes;

    /// <summary>
    /// Assigns the backing fields directly, so OnTemaSeleccionadoChanged does not run and the saved
    /// theme is neither reapplied nor saved again during construction.
    /// </summary>
    public ConfiguracionViewModel(NorveLorApiClient api, AjustesConsola ajustes)
    {
        _api = api;
        _ajustes = ajustes;
        _temaSeleccionado = Temas.Buscar(ajustes.Tema);
        _urlServicio = ajustes.UrlServicio;
        // A missing saved key becomes an empty string, so the key box never starts as null.
        _claveApi = ajustes.ClaveApi ?? "";
    }

    public IReadOnlyList<Tema> ListaTemas => Temas.Lista;

    /// <summary>Elegir el tema lo aplica al instante y se recuerda en esta
    /// máquina: es una preferencia visual de cada persona.</summary>
    [ObservableProperty] private Tema _temaSeleccionado;

    /// <summary>
    /// Applies the chosen theme immediately and stores its Id. A null selection is ignored.
    /// </summary>
    partial void OnTemaSeleccionadoChanged(Tema value)
    {
        if (value is null)
        {
            return;
        }

        Temas.Aplicar(value);
        _ajustes.Tema = value.Id;
        // A failed save is swallowed on purpose. The theme is already applied, so the failure only
        // means it will not be remembered next time.
        try
        {
            _ajustes.Guardar();
        }
        catch
        {
        }
    }

    // ───── Licencia ─────
    [ObservableProperty] private string _licEstado = "Consultando…";
    [ObservableProperty] private string? _licDetalle = "";
    [ObservableProperty] private string? _licMensaje = "";
    [ObservableProperty] private bool _licActiva;
    [ObservableProperty] private bool _licHayClave;
    [ObservableProperty] private bool _licOk;
    [ObservableProperty] private bool _licError;
    /// <summary>
    /// True while a license request is in flight. AccionLicencia checks it to ignore repeated
    /// clicks.
    /// </summary>
    [ObservableProperty] private bool _licOcupada;
    [ObservableProperty] private string _licCorreo = "";
    [ObservableProperty] private string _licNombre = "";
    [ObservableProperty] private string _licEmpresa = "";
    [ObservableProperty] private string _licClave = "";
    /// <summary>
    /// Default purchase link. It is replaced only when a license reply carries a valid absolute
    /// URL.
    /// </summary>
    [ObservableProperty] private Uri? _licUrlCompra = new("https://tienda.example/Productos/spool");

    /// <summary>
    /// Turns a license reply into display text and flags. resultadoDeAccion separates a user action
    /// from the passive load, and only an action can set LicOk.
    /// </summary>
    private void MostrarLicencia(LicenciaDto l, bool resultadoDeAccion = false)
    {
        LicActiva = l.PuedeProcesar;
        LicHayClave = !string.IsNullOrEmpty(l.SufijoClave);
        // An unknown or missing status falls through to "Sin licencia". For a trial, a
        // DiasRestantes of 1 gives "Prueba gratuita · queda 1 día", 5 gives "… quedan 5 días", and
        // no day count gives just "Prueba gratuita".
        LicEstado = l.Status switch
        {
            "Trial" => "Prueba gratuita" + (l.DiasRestantes is { } d
                ? " · " + (d == 1 ? "queda 1 día" : $"quedan {d} días")
                : ""),
            "Valid" => "Licencia activa",
            "RequiresRevalidation" => "Licencia activa · conviene revalidar",
            "RevalidationOverdue" => "Licencia sin revalidar",
            "Expired" => "Licencia caducada",
            "Revoked" => "Licencia revocada",
            "Invalid" => "Licencia no válida",
            _ => "Sin licencia",
        };

        // Detail parts are joined with a spaced dot, and an empty list yields an empty string. The
        // expiry date is shown in local time for every status except Valid. The server count
        // appears only when the maximum is above zero, for example "Servidores: 2 de 3".
        var detalle = new List<string>();
        if (!string.IsNullOrWhiteSpace(l.Titular))
            detalle.Add("Titular: " + l.Titular);
        if (LicHayClave)
            detalle.Add("Clave: …" + l.SufijoClave);
        if (l.VenceUtc is { } caduca && l.Status != "Valid")
            detalle.Add($"Caduca: {caduca.LocalDateTime:dd/MM/yyyy}");
        if (l.MaxActivaciones > 0)
            detalle.Add($"Servidores: {l.ActivacionesUsadas} de {l.MaxActivaciones}");
        LicDetalle = string.Join("  ·  ", detalle);

        // A missing or invalid URL keeps the previous link instead of clearing it.
        if (Uri.TryCreate(l.UrlCompra, UriKind.Absolute, out var url))
            LicUrlCompra = url;

        LicMensaje = l.Mensaje;
        // LicOk and LicError are never both true. An activation reply with PuedeProcesar true and
        // a message gives LicOk true and LicError false. The same reply during CargarAsync gives
        // LicOk false, and LicError true because the message is not blank.
        LicOk = resultadoDeAccion && l.PuedeProcesar;
        LicError = !string.IsNullOrWhiteSpace(l.Mensaje) && !LicOk;
    }

    /// <summary>
    /// Common wrapper for license commands. It returns early if a request is busy, clears both
    /// flags, shows a waiting message, then shows either the reply or the exception text. The
    /// finally block releases the busy flag even when the call throws.
    /// </summary>
    private async Task AccionLicencia(Func<Task<LicenciaDto>> accion)
    {
        if (LicOcupada)
            return;
        LicOcupada = true;
        LicOk = LicError = false;
        LicMensaje = "Consultando el servidor de licencias…";
        try
        {
            MostrarLicencia(await accion(), resultadoDeAccion: true);
        }
        catch (Exception ex)
        {
            LicMensaje = ex.Message;
            LicError = true;
        }
        finally
        {
            LicOcupada = false;
        }
    }

    /// <summary>
    /// Starting a trial sends the typed email, name and company. Activation below also sends the
    /// typed key.
    /// </summary>
    [RelayCommand]
    private Task IniciarPrueba() => AccionLicencia(() =>
        _api.IniciarPruebaAsync(new LicenciaPruebaDto(LicCorreo, LicNombre, LicEmpresa)));

    [RelayCommand]
    private Task ActivarLicencia() => AccionLicencia(() =>
        _api.ActivarLicenciaAsync(new LicenciaActivarDto(LicClave, LicCorreo, LicNombre, LicEmpresa)));

    /// <summary>
    /// Revalidating and releasing send no form input.
    /// </summary>
    [RelayCommand]
    private Task RevalidarLicencia() => AccionLicencia(() => _api.RevalidarLicenciaAsync());

    [RelayCommand]
    private Task LiberarLicencia() => AccionLicencia(() => _api.LiberarLicenciaAsync());

    /// <summary>
    /// Address and key as edited in the form. Only GuardarConexionAsync copies them into the local
    /// settings.
    /// </summary>
    [ObservableProperty] private string _urlServicio = "";
    [ObservableProperty] private string? _claveApi;

    // ───── AS/400 (SplF) ─────
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UsarCarpetaPrueba))]
    private bool _usarAs400 = true;
    /// <summary>
    /// Inverse of UsarAs400 so it can bind to a second radio button. Setting either one flips the
    /// other, and NotifyPropertyChangedFor refreshes both. CorreoPrueba, EsSqlServer and
    /// UsaUsuarioSql follow the same pattern.
    /// </summary>
    public bool UsarCarpetaPrueba { get => !UsarAs400; set => UsarAs400 = !value; }
    [ObservableProperty] private string _nombreAs400 = "AS400-PROD";
    [ObservableProperty] private string _ipAs400 = "";
    [ObservableProperty] private int _puertoAs400 = 8471;
    [ObservableProperty] private string _usuarioAs400 = "";
    /// <summary>
    /// Starts empty and is cleared on every load. AyudaClaveAs400 tells the user whether the
    /// service already holds a password.
    /// </summary>
    [ObservableProperty] private string _claveAs400 = "";
    [ObservableProperty] private string _ayudaClaveAs400 = "";
    [ObservableProperty] private string _driverAs400 = "IBM i Access ODBC Driver";
    public string[] Controladores { get; } = ["Integrado", "Odbc"];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsOdbc))]
    private string _controlador = "Integrado";
    /// <summary>
    /// True only for "Odbc". A change to Controlador also raises a change notification for this
    /// property.
    /// </summary>
    public bool EsOdbc => Controlador == "Odbc";
    [ObservableProperty] private int _ccsid = 37;
    [ObservableProperty] private string _opcionesAs400 = "";
    [ObservableProperty] private string _funcionSpool = "SYSTOOLS.SPOOLED_FILE_DATA";
    [ObservableProperty] private string _colas = "";
    [ObservableProperty] private int _intervalo = 10;
    [ObservableProperty] private int _lineasPorPagina = 66;
    [ObservableProperty] private bool _verAvanzado;
    [ObservableProperty] private string _mensajeAs400 = "";
    [ObservableProperty] private bool _as400Ok;
    [ObservableProperty] private bool _as400Error;

    // ───── Correo ─────
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CorreoPrueba))]
    private bool _enviarDeVerdad;
    public bool CorreoPrueba { get => !EnviarDeVerdad; set => EnviarDeVerdad = !value; }
    [ObservableProperty] private string _servidorSmtp = "smtp.office365.com";
    [ObservableProperty] private int _puertoSmtp = 587;
    [ObservableProperty] private bool _startTls = true;
    [ObservableProperty] private string _usuarioSmtp = "";
    [ObservableProperty] private string _claveSmtp = "";
    [ObservableProperty] private string _ayudaClaveSmtp = "";
    [ObservableProperty] private string _remitente = "";
    [ObservableProperty] private string _nombreRemitente = "NorveLor";
    [ObservableProperty] private int _correosPorMinuto = 25;
    [ObservableProperty] private string _correoDePrueba = "";
    [ObservableProperty] private string _mensajeCorreo = "";
    [ObservableProperty] private bool _correoOk;
    [ObservableProperty] private bool _correoError;

    /// <summary>
    /// Shows the service's description of the database in use, or the error explanation when
    /// CargarAsync fails.
    /// </summary>
    [ObservableProperty] private string _baseActual = "Consultando…";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsSqlServer))]
    private bool _esSqlite = true;
    public bool EsSqlServer { get => !EsSqlite; set => EsSqlite = !value; }
    [ObservableProperty] private string _archivoSqlite = "";
    [ObservableProperty] private string _servidor = "";
    [ObservableProperty] private string _baseDatos = "NorveLor";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UsaUsuarioSql))]
    private bool _autenticacionWindows = true;
    public bool UsaUsuarioSql { get => !AutenticacionWindows; set => AutenticacionWindows = !value; }
    [ObservableProperty] private string _usuario = "";
    [ObservableProperty] private string _clave = "";
    [ObservableProperty] private bool _confiarCertificado = true;
    [ObservableProperty] private bool _copiarHistorial = true;

    /// <summary>
    /// DestinoTieneDatos is set by a test or a failed switch. The two choice flags after it are
    /// read by Solicitud.
    /// </summary>
    [ObservableProperty] private bool _destinoTieneDatos;
    [ObservableProperty] private bool _usarLosDelDestino;
    [ObservableProperty] private bool _reemplazarDestino;

    /// <summary>
    /// Reloads every section each time the page is shown.
    /// </summary>
    public override Task AlMostrarAsync() => CargarAsync();

    [RelayCommand]
    private async Task CargarAsync()
    {
        // Outer try: any failure after the license step stops the remaining database, AS/400 and
        // mail loads, and puts the explanation in BaseActual.
        try
        {
            // El servicio de licencias se consulta por su cuenta: si no responde
            // (sin red, o aún no configurado) no debe estorbar el resto.
            try
            {
                var licencia = await _api.LicenciaAsync();
                if (licencia is not null)
                    MostrarLicencia(licencia);
            }
            catch
            {
                LicEstado = "No se pudo consultar la licencia";
            }

            // A null reply shows a dash.
            var bd = await _api.BaseDatosAsync();
            BaseActual = bd?.Descripcion ?? "—";

            var cfg = await _api.ConfigAs400Async();
            if (cfg is not null)
            {
                UsarAs400 = cfg.UsarAs400;
                NombreAs400 = cfg.Nombre;
                IpAs400 = cfg.Sistema;
                PuertoAs400 = cfg.Puerto;
                UsuarioAs400 = cfg.Usuario;
                // The password is never copied back from the service. TieneClave sets the hint
                // text instead.
                ClaveAs400 = "";
                DriverAs400 = cfg.Driver;
                OpcionesAs400 = cfg.OpcionesAdicionales;
                FuncionSpool = cfg.FuncionDatosSpool;
                Colas = cfg.Colas;
                Intervalo = cfg.IntervaloSegundos;
                LineasPorPagina = cfg.LineasPorPagina;
                Controlador = cfg.Controlador;
                Ccsid = cfg.Ccsid;
                AyudaClaveAs400 = cfg.TieneClave ? "Guardada. Déjala vacía para conservarla." : "Sin contraseña guardada.";
            }

            var correo = await _api.ConfigCorreoAsync();
            if (correo is not null)
            {
                EnviarDeVerdad = correo.EnviarDeVerdad;
                ServidorSmtp = correo.Servidor;
                PuertoSmtp = correo.Puerto;
                StartTls = correo.StartTls;
                UsuarioSmtp = correo.Usuario;
                ClaveSmtp = "";
                Remitente = correo.Remitente;
                NombreRemitente = correo.NombreRemitente;
                CorreosPorMinuto = correo.CorreosPorMinuto;
                AyudaClaveSmtp = correo.TieneClave ? "Guardada. Déjala vacía para conservarla." : "Sin contraseña guardada.";
            }
        }
        catch (Exception ex)
        {
            BaseActual = Errores.Explicar(ex, _api.UrlServicio);
        }
    }

    /// <summary>
    /// Packs the current form values for both testing and saving. The seventh argument is always
    /// false here.
    /// </summary>
    private ConfigAs400Dto DatosAs400() => new(
        UsarAs400, NombreAs400, IpAs400, PuertoAs400, UsuarioAs400, ClaveAs400, false,
        DriverAs400, OpcionesAs400, FuncionSpool, Colas, Intervalo, LineasPorPagina,
        Controlador, Ccsid);

    /// <summary>
    /// Sets the message and makes exactly one of the two flags true.
    /// </summary>
    private void ResultadoAs400(string texto, bool ok)
    {
        MensajeAs400 = texto;
        As400Ok = ok;
        As400Error = !ok;
    }

    [RelayCommand]
    private async Task ProbarAs400Async()
    {
        // The waiting text is flagged as ok until the reply or an error replaces it.
        ResultadoAs400("Probando conexión con el AS/400…", ok: true);
        try
        {
            var r = await _api.ProbarAs400Async(DatosAs400());
            ResultadoAs400(r.Mensaje, r.Ok);
        }
        catch (Exception ex)
        {
            ResultadoAs400(Errores.Explicar(ex, _api.UrlServicio), false);
        }
    }

    [RelayCommand]
    private async Task GuardarAs400Async()
    {
        try
        {
            await _api.GuardarAs400Async(DatosAs400());
            // Reloads after saving so the fields show what the service stored, clearing the typed
            // password and refreshing its hint. The result message is written after the reload.
            await CargarAsync();
            ResultadoAs400(
                UsarAs400
                    ? "Guardado. El servicio ya usa esta conexión al AS/400 desde el próximo ciclo."
                    : "Guardado. El servicio sigue en modo prueba (carpeta spool-prueba).",
                ok: true);
        }
        catch (Exception ex)
        {
            ResultadoAs400(Errores.Explicar(ex, _api.UrlServicio), false);
        }
    }

    private ConfigCorreoDto DatosCorreo() => new(
        EnviarDeVerdad, ServidorSmtp, PuertoSmtp, StartTls, UsuarioSmtp, ClaveSmtp, false,
        Remitente, NombreRemitente, CorreosPorMinuto);

    /// <summary>
    /// Same single-flag rule as ResultadoAs400, for the mail section.
    /// </summary>
    private void ResultadoCorreo(string texto, bool ok)
    {
        MensajeCorreo = texto;
        CorreoOk = ok;
        CorreoError = !ok;
    }

    [RelayCommand]
    private async Task ProbarCorreoAsync()
    {
        ResultadoCorreo("Probando el servidor de correo…", ok: true);
        try
        {
            // Tests the unsaved form values, with the test recipient address trimmed.
            var r = await _api.ProbarCorreoAsync(DatosCorreo(), CorreoDePrueba.Trim());
            ResultadoCorreo(r.Mensaje, r.Ok);
        }
        catch (Exception ex)
        {
            ResultadoCorreo(Errores.Explicar(ex, _api.UrlServicio), false);
        }
    }

    [RelayCommand]
    private async Task GuardarCorreoAsync()
    {
        try
        {
            await _api.GuardarCorreoAsync(DatosCorreo());
            await CargarAsync();
            ResultadoCorreo(
                EnviarDeVerdad
                    ? "Guardado. Los próximos correos salen por este servidor."
                    : "Guardado. Los correos se siguen guardando como .eml en la carpeta correos-prueba (no se envía nada).",
                ok: true);
        }
        catch (Exception ex)
        {
            ResultadoCorreo(Errores.Explicar(ex, _api.UrlServicio), false);
        }
    }

    [RelayCommand]
    private async Task GuardarConexionAsync()
    {
        // Validation comes before any settings change. An address with no scheme, such as a bare
        // host name, stops here and nothing is saved.
        if (!Uri.TryCreate(UrlServicio.Trim(), UriKind.Absolute, out _))
        {
            Mostrar("La dirección debe ser como http://servidor:5480", error: true);
            return;
        }

        _ajustes.UrlServicio = UrlServicio.Trim();
        // A blank key is stored as null rather than as whitespace.
        _ajustes.ClaveApi = string.IsNullOrWhiteSpace(ClaveApi) ? null : ClaveApi.Trim();
        _ajustes.Guardar();

        // La nueva dirección se aplica al instante, sin reiniciar:
        _api.Configurar(_ajustes.UrlServicio, _ajustes.ClaveApi);
        // Writes the trimmed address back into the form field.
        UrlServicio = _ajustes.UrlServicio;
        DireccionServicio = _ajustes.UrlServicio;

        // Checks the new address and reloads all sections. The success text includes the system
        // name from the state reply, or empty parentheses if that reply is null.
        await EjecutarAsync(async () =>
        {
            var estado = await _api.EstadoAsync();
            await CargarAsync();
            Mostrar($"Conectado a {_ajustes.UrlServicio} ({estado?.Sistema}).");
        });
    }

    [RelayCommand]
    private async Task ProbarAsync()
    {
        await EjecutarAsync(async () =>
        {
            var r = await _api.ProbarBaseDatosAsync(Solicitud());
            // Only an explicit true sets the flag. A false or null result clears it.
            DestinoTieneDatos = r.TieneDatos == true;
            Mostrar(r.Mensaje + (DestinoTieneDatos ? " Ya tiene datos de NorveLor: elige qué hacer con ellos." : ""), !r.Ok);
        });
    }

    [RelayCommand]
    private async Task CambiarAsync()
    {
        await EjecutarAsync(async () =>
        {
            Mostrar("Pausando el procesamiento y copiando datos… No cierres esta ventana.");
            var r = await _api.CambiarBaseDatosAsync(Solicitud());

            // A failed switch that reports existing data in the target sets the flag so the user
            // can choose what to do. Any other failure leaves the flag unchanged.
            if (r.TieneDatos == true && !r.Ok)
                DestinoTieneDatos = true;

            Mostrar(r.Mensaje + Conteos(r), !r.Ok);

            // On success the choice flags and the typed SQL password are reset, and the page
            // reloads to show the new database.
            if (r.Ok)
            {
                UsarLosDelDestino = ReemplazarDestino = DestinoTieneDatos = false;
                Clave = "";
                await CargarAsync();
            }
        });
    }

    /// <summary>
    /// UsarLosDelDestino takes precedence over ReemplazarDestino, and neither gives Cancelar. For
    /// example, with both checked the request carries UsarExistentes.
    /// </summary>
    private SolicitudBaseDatos Solicitud() => new(
        EsSqlite ? ProveedorBaseDatos.Sqlite : ProveedorBaseDatos.SqlServer,
        ArchivoSqlite, Servidor, BaseDatos, AutenticacionWindows, Usuario, Clave,
        ConfiarCertificado, CopiarHistorial,
        UsarLosDelDestino ? SiDestinoTieneDatos.UsarExistentes
            : ReemplazarDestino ? SiDestinoTieneDatos.Reemplazar
            : SiDestinoTieneDatos.Cancelar);

    /// <summary>
    /// Returns an empty string when there are no counts. Otherwise it starts a new line with four
    /// counts read by fixed keys.
    /// </summary>
    private static string Conteos(ResultadoBaseDatosDto r)
    {
        if (r.Registros is null) return "";
        return $"\nReglas: {r.Registros["Reglas"]} · Destinatarios: {r.Registros["Destinatarios"]} · Spools: {r.Registros["SpoolsProcesados"]} · Documentos: {r.Registros["Documentos"]}";
    }
}
