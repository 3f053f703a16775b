using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorveLor.Core.Api;

namespace NorveLor.Data;

/// <summary>
/// Lee y guarda la configuración de la base de datos en un archivo.
///
/// Vive fuera de la base para existir antes de conectarse: necesita llegar a ella
/// para poder usarla. En Windows la cadena de SQL Server va cifrada con DPAPI,
/// ligada a la máquina: el cifrado no viaja a otro equipo.
/// </summary>
public sealed class AlmacenConfiguracion
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private sealed record Archivo(
        ProveedorBaseDatos Proveedor,
        string Conexion,
        DateTime CambiadoEn);

    /// <summary>
    /// Marks a value as DPAPI-encrypted. Descifrar returns any value without this prefix unchanged,
    /// including SQLite strings and values written outside Windows.
    /// </summary>
    private const string PrefijoDpapi = "dpapi:";
    private readonly string _ruta;

    public AlmacenConfiguracion(string carpetaDatos)
    {
        _ruta = Path.Combine(carpetaDatos, "basedatos.json");
    }

    /// <summary>Configuración guardada, o null si nunca se ha elegido base de datos.</summary>
    public ConfiguracionBaseDatos? Leer()
    {
        if (!File.Exists(_ruta)) return null;
        // A file holding the JSON literal null deserializes to null and counts as never
        // configured.
        var arch = JsonSerializer.Deserialize<Archivo>(File.ReadAllText(_ruta), Json);
        if (arch is null) return null;
        return new ConfiguracionBaseDatos(arch.Proveedor, Descifrar(arch.Conexion));
    }

    public void Guardar(ConfiguracionBaseDatos cfg)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_ruta)!);
        // Only SQL Server strings go through Cifrar. SQLite connection strings are stored exactly
        // as given.
        var cifrada = cfg.Proveedor == ProveedorBaseDatos.SqlServer
            ? Cifrar(cfg.Conexion) : cfg.Conexion;
        var arch = new Archivo(cfg.Proveedor, cifrada, DateTime.Now);
        var texto = JsonSerializer.Serialize(arch, Json);

        // Se escribe a un archivo temporal y se cambia de nombre de golpe: nunca
        // queda un archivo a medias si se corta en mitad.
        var temporal = _ruta + ".tmp";
        File.WriteAllText(temporal, texto);
        // Owner-only permissions are set on the temporary file before the move, so the final file
        // keeps them.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporal, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temporal, _ruta, overwrite: true);
    }

    /// <summary>
    /// Cifra con la clave de la máquina. En otro sistema se deja tal cual y el
    /// archivo queda legible solo por su dueño.
    /// </summary>
    public static string Cifrar(string texto)
    {
        if (!OperatingSystem.IsWindows()) return texto;
        // LocalMachine scope lets any account on this machine decrypt the value, but no other
        // machine can.
        var bytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(texto), null, DataProtectionScope.LocalMachine);
        return PrefijoDpapi + Convert.ToBase64String(bytes);
    }

    public static string Descifrar(string texto)
    {
        // A prefixed value read outside Windows throws rather than handing back ciphertext as a
        // connection string.
        if (!texto.StartsWith(PrefijoDpapi)) return texto;
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "La configuración se cifró en Windows y no se puede leer en este sistema.");
        var bytes = ProtectedData.Unprotect(
            Convert.FromBase64String(texto[PrefijoDpapi.Length..]), null,
            DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(bytes);
    }
}
