/*
 * Holds the settings the panel can edit. The constructor first takes defaults from configuration,
 * then, if ajustes.json exists, lets it override the origin flag, Ibmi, Smtp and three processing
 * fields. The panel reads settings through LeerAs400 and LeerCorreo, which never return a
 * password, only whether one is stored. Saving goes through ComoOpciones, which fills blanks with
 * defaults and keeps the current password when none is sent. Escribir then writes under the lock,
 * with passwords encrypted, through a temporary file. Carpeta and the other Procesamiento fields
 * come only from configuration.
 */
using System.Text.Json;
using NorveLor.Core.Api;
using NorveLor.Core.Procesamiento;
using NorveLor.Data;
using NorveLor.Infrastructure.Carpeta;
using NorveLor.Infrastructure.Correo;
using NorveLor.Infrastructure.Ibmi;

namespace NorveLor.Service;

/// <summary>
/// Configuración que puede cambiarse desde el panel: origen, AS400, SMTP y colas. Vive aparte
/// de appsettings.json y tiene prioridad sobre el: el archivo trae los valores de fábrica y
/// este los reemplaza en cuanto se guarda desde la pantalla. Las contraseñas se cifran igual
/// que en la base de datos.
/// </summary>
public sealed class AjustesServicio
{
    private readonly string _ruta;
    /// <summary>
    /// Serializes GuardarAs400 and GuardarCorreo, so each Escribir saves one consistent set of
    /// values; the getters are not locked.
    /// </summary>
    private readonly object _candado = new();

    public AjustesServicio(IConfiguration cfg, string carpetaDatos)
    {
        _ruta = Path.Combine(carpetaDatos, "ajustes.json");
        // Any Origen other than "Carpeta" (case-insensitive), including a missing key, selects the
        // AS400.
        UsarAs400 = !(cfg["Origen"] ?? "Ibmi").Equals("Carpeta", StringComparison.OrdinalIgnoreCase);
        Ibmi = cfg.GetSection("Ibmi").Get<IbmiOptions>() ?? new IbmiOptions();
        Smtp = cfg.GetSection("Smtp").Get<SmtpOptions>() ?? new SmtpOptions();
        // Read from the "Prueba" section; the saved file never overrides it.
        Carpeta = cfg.GetSection("Prueba").Get<CarpetaOptions>() ?? new CarpetaOptions();
        Procesamiento = cfg.GetSection("Procesamiento").Get<OpcionesProcesamiento>()
                        ?? new OpcionesProcesamiento();

        if (!File.Exists(_ruta))
            return;
        // Uses default serializer options, so property names must match Archivo exactly, and
        // invalid JSON throws out of the constructor.
        var guardado = JsonSerializer.Deserialize<Archivo>(File.ReadAllText(_ruta));
        if (guardado is null)
            return;

        UsarAs400 = guardado.UsarAs400;
        // Stored passwords are encrypted and are decrypted in place before these objects become
        // the live settings.
        guardado.Ibmi.Clave = AlmacenConfiguracion.Descifrar(guardado.Ibmi.Clave);
        guardado.Smtp.Clave = AlmacenConfiguracion.Descifrar(guardado.Smtp.Clave);
        Ibmi = guardado.Ibmi;
        Smtp = guardado.Smtp;
        // Only these three fields are replaced. The Procesamiento instance stays the same, so any
        // component holding it sees the new values.
        Procesamiento.Colas = guardado.Colas;
        Procesamiento.IntervaloSegundos = guardado.IntervaloSegundos;
        Procesamiento.LineasPorPagina = guardado.LineasPorPagina;
    }

    public bool UsarAs400 { get; private set; }
    public IbmiOptions Ibmi { get; private set; }
    public SmtpOptions Smtp { get; private set; }
    public CarpetaOptions Carpeta { get; }
    public OpcionesProcesamiento Procesamiento { get; }

    /// <summary>Modo real de correo: lo decide el modo elegido, no un interruptor aparte.</summary>
    public bool EnviarCorreoDeVerdad =>
        !Smtp.Modo.Equals("Carpeta", StringComparison.OrdinalIgnoreCase);

    // --- AS400 -------------------------------------------------------------
    public ConfigAs400Dto LeerAs400() => new(
        UsarAs400, Ibmi.Nombre, Ibmi.Sistema, Ibmi.Puerto, Ibmi.Usuario, null, !string.IsNullOrEmpty(Ibmi.Clave),
        Ibmi.Driver, Ibmi.OpcionesAdicionales, Ibmi.FuncionDatosSpool,
        string.Join(", ", Procesamiento.Colas), Procesamiento.IntervaloSegundos,
        Procesamiento.LineasPorPagina, Ibmi.Controlador, Ibmi.Ccsid);

    /// <summary>
    /// Example: Puerto 0 becomes 8471, Ccsid -1 becomes 37, Controlador "odbc" becomes "Odbc", and
    /// any other value becomes "Integrado". An empty Clave keeps the current Ibmi.Clave.
    /// </summary>
    public IbmiOptions ComoOpciones(ConfigAs400Dto d) => new()
    {
        Nombre = string.IsNullOrWhiteSpace(d.Nombre) ? "AS400" : d.Nombre.Trim(),
        Sistema = d.Sistema.Trim(),
        Puerto = d.Puerto <= 0 ? 8471 : d.Puerto,
        Usuario = d.Usuario.Trim().ToUpperInvariant(),
        // Clave vacía = conservar la que ya había (el panel nunca devuelve su clave).
        Clave = string.IsNullOrEmpty(d.Clave) ? Ibmi.Clave : d.Clave,
        Driver = string.IsNullOrWhiteSpace(d.Driver) ? "IBM i Access ODBC Driver" : d.Driver.Trim(),
        OpcionesAdicionales = d.OpcionesAdicionales?.Trim() ?? "",
        FuncionDatosSpool = string.IsNullOrWhiteSpace(d.FuncionDatosSpool)
                ? "SYSTOOLS.SPOOLED_FILE_DATA" : d.FuncionDatosSpool.Trim(),
        Controlador = d.Controlador.Equals("Odbc", StringComparison.OrdinalIgnoreCase)
                ? "Odbc" : "Integrado",
        Ccsid = d.Ccsid <= 0 ? 37 : d.Ccsid
    };

    /// <summary>
    /// Example: "qprint, Qprint;ventas\nX" gives ["QPRINT","VENTAS","X"]. Names are upper-cased
    /// before Distinct, so entries that differ only in case collapse into one.
    /// </summary>
    public static string[] Colas(string texto) =>
        texto.Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
             .Select(c => c.ToUpperInvariant()).Distinct().ToArray();

    public void GuardarAs400(ConfigAs400Dto d)
    {
        lock (_candado)
        {
            Ibmi = ComoOpciones(d);
            UsarAs400 = d.UsarAs400;
            Procesamiento.Colas = Colas(d.Colas);
            // Example: 1 becomes 2 and 5000 becomes 3600. LineasPorPagina is kept within 0..255.
            Procesamiento.IntervaloSegundos = Math.Clamp(d.IntervaloSegundos, 2, 3600);
            Procesamiento.LineasPorPagina = Math.Clamp(d.LineasPorPagina, 0, 255);
            Escribir();
        }
    }

    // --- Correo -------------------------------------------------------------
    public ConfigCorreoDto LeerCorreo() => new(
        EnviarCorreoDeVerdad, Smtp.Servidor, Smtp.Puerto, Smtp.StartTls, Smtp.Usuario,
        null, !string.IsNullOrEmpty(Smtp.Clave), Smtp.Remitente, Smtp.NombreRemitente,
        Smtp.CorreosPorMinuto);

    /// <summary>
    /// EnviarDeVerdad maps to Modo "Smtp" or "Carpeta", which EnviarCorreoDeVerdad reads back.
    /// CarpetaCorreos is not in the DTO, so the current value is carried over. A port of 0 or less
    /// becomes 587.
    /// </summary>
    public SmtpOptions ComoOpciones(ConfigCorreoDto d) => new()
    {
        Modo = d.EnviarDeVerdad ? "Smtp" : "Carpeta",
        CarpetaCorreos = Smtp.CarpetaCorreos,
        Servidor = d.Servidor.Trim(),
        Puerto = d.Puerto <= 0 ? 587 : d.Puerto,
        StartTls = d.StartTls,
        Usuario = d.Usuario.Trim(),
        Clave = string.IsNullOrEmpty(d.Clave) ? Smtp.Clave : d.Clave,
        Remitente = d.Remitente.Trim(),
        NombreRemitente = string.IsNullOrWhiteSpace(d.NombreRemitente) ? "NorveLor" : d.NombreRemitente.Trim(),
        CorreosPorMinuto = Math.Clamp(d.CorreosPorMinuto, 0, 10000)
    };

    public void GuardarCorreo(ConfigCorreoDto d)
    {
        lock (_candado)
        {
            Smtp = ComoOpciones(d);
            Escribir();
        }
    }

    // --- disco (cifrado + reemplazo atómico) ---
    private void Escribir()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_ruta)!);

        // The JSON round trip makes separate copies, so encrypting Clave below leaves the live
        // Ibmi and Smtp with their plain passwords.
        var ibm = JsonSerializer.Deserialize<IbmiOptions>(JsonSerializer.Serialize(Ibmi))!;
        var smtp = JsonSerializer.Deserialize<SmtpOptions>(JsonSerializer.Serialize(Smtp))!;
        // An empty password is saved as "" rather than encrypted.
        ibm.Clave = string.IsNullOrEmpty(ibm.Clave) ? "" : AlmacenConfiguracion.Cifrar(ibm.Clave);
        smtp.Clave = string.IsNullOrEmpty(smtp.Clave) ? "" : AlmacenConfiguracion.Cifrar(smtp.Clave);

        var salida = new Archivo
        {
            UsarAs400 = UsarAs400,
            Ibmi = ibm,
            Smtp = smtp,
            Colas = Procesamiento.Colas,
            IntervaloSegundos = Procesamiento.IntervaloSegundos,
            LineasPorPagina = Procesamiento.LineasPorPagina
        };
        // Writing to .tmp and then moving it over the target means ajustes.json is never left
        // half-written. On non-Windows systems the temporary file is limited to owner read/write
        // before the move.
        var temporal = _ruta + ".tmp";
        File.WriteAllText(temporal, JsonSerializer.Serialize(salida, new JsonSerializerOptions { WriteIndented = true }));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporal, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temporal, _ruta, overwrite: true);
    }

    /// <summary>
    /// The shape of ajustes.json. The initializers apply when a property is missing from the file:
    /// empty queues, 10 seconds and 66 lines.
    /// </summary>
    private sealed class Archivo
    {
        public bool UsarAs400 { get; set; }
        public IbmiOptions Ibmi { get; set; } = new();
        public SmtpOptions Smtp { get; set; } = new();
        public string[] Colas { get; set; } = [];
        public int IntervaloSegundos { get; set; } = 10;
        public int LineasPorPagina { get; set; } = 66;
    }
}
