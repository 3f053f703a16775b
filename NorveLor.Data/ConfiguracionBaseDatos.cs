using System.IO;
using NorveLor.Core.Api;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace NorveLor.Data;

/// <summary>Qué base de datos usar y cómo conectarse a ella.</summary>
public sealed record ConfiguracionBaseDatos(ProveedorBaseDatos Proveedor, string Conexion)
{
    /// <summary>
    /// Destino por defecto: un archivo SQLite junto al resto de datos. Es la
    /// opción que no necesita nada más.
    /// </summary>
    public static ConfiguracionBaseDatos SqlitePorDefecto(string carpetaDatos) => new(
        ProveedorBaseDatos.Sqlite,
        new SqliteConnectionStringBuilder { DataSource = Path.Combine(carpetaDatos, "norvelor.db") }.ToString());

    /// <summary>En una línea, para mostrar en el panel y en el mantenimiento.</summary>
    public string Descripcion => Proveedor == ProveedorBaseDatos.Sqlite
        ? "SQLite · " + new SqliteConnectionStringBuilder(Conexion).DataSource
        : SqlServerDescripcion(Conexion);

    private static string SqlServerDescripcion(string conexion)
    {
        var b = new SqlConnectionStringBuilder(conexion);
        // With Windows authentication no user is shown. Otherwise only the user name appears,
        // never the password.
        var acceso = b.IntegratedSecurity ? "autenticación de Windows" : "usuario " + b.UserID;
        return $"SQL Server · {b.DataSource} · base {b.InitialCatalog} · {acceso}";
    }

    /// <summary>
    /// Arma la cadena de conexión a partir de los datos del formulario.
    /// Lanza <see cref="ArgumentException"/> con un mensaje legible si falta un
    /// dato; ese mensaje llega tal cual a la pantalla.
    /// </summary>
    public static ConfiguracionBaseDatos Desde(SolicitudBaseDatos s)
    {
        if (s.Proveedor == ProveedorBaseDatos.Sqlite)
        {
            // ArchivoSqlite may be null. Trimming and then checking for empty covers null, empty
            // and whitespace-only input.
            var archivo = s.ArchivoSqlite?.Trim();
            if (string.IsNullOrEmpty(archivo))
                throw new ArgumentException("Indica la ruta del archivo SQLite.");
            // El archivo va en local: un SQLite en red bloquea al usarlo y acaba
            // corrompiéndose. Se rechazan las carpetas de red explícitamente.
            ValidarRutaLocal(archivo);
            // The full path is stored so the saved string does not depend on the service's current
            // directory.
            return new ConfiguracionBaseDatos(ProveedorBaseDatos.Sqlite,
                new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(archivo) }.ToString());
        }

        // Checks run in order, so only the first missing field's message reaches the screen.
        if (string.IsNullOrWhiteSpace(s.Servidor))
            throw new ArgumentException("Indica el servidor de SQL Server.");
        if (string.IsNullOrWhiteSpace(s.BaseDatos))
            throw new ArgumentException("Indica el nombre de la base de datos.");

        var b = new SqlConnectionStringBuilder
        {
            DataSource = s.Servidor.Trim(),
            InitialCatalog = s.BaseDatos.Trim(),
            IntegratedSecurity = s.AutenticacionWindows,
            // La instancia local suele tener certificado autofirmado.
            TrustServerCertificate = s.ConfiarCertificado,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            ApplicationName = "NorveLor",
            ConnectTimeout = 15
        };
        if (!s.AutenticacionWindows)
        {
            if (string.IsNullOrWhiteSpace(s.Usuario))
                throw new ArgumentException("Indica el usuario de SQL Server.");
            b.UserID = s.Usuario.Trim();
            // Only the user name is required. A null password is stored as an empty one.
            b.Password = s.Clave ?? "";
        }
        return new ConfiguracionBaseDatos(ProveedorBaseDatos.SqlServer, b.ToString());
    }

    /// <summary>
    /// Comprueba que el archivo SQLite esté en un disco local. Se rechazan UNC y
    /// unidades de red explícitamente.
    /// </summary>
    public static void ValidarRutaLocal(string archivo)
    {
        // UNC paths are rejected by their prefix in both slash forms, before any path resolution.
        if (archivo.StartsWith(@"\\") || archivo.StartsWith("//"))
            throw new ArgumentException("El archivo SQLite debe estar en un disco local del servidor, no en una carpeta compartida de red.");
        if (OperatingSystem.IsWindows())
        {
            var raiz = Path.GetPathRoot(Path.GetFullPath(archivo));
            // A mapped drive letter passes the prefix check, so the drive type of the resolved
            // root is checked. An empty root skips this check.
            if (!string.IsNullOrEmpty(raiz) && new DriveInfo(raiz).DriveType == DriveType.Network)
                throw new ArgumentException($"La unidad {raiz} es de red. El archivo SQLite debe estar en un disco local.");
        }
    }
}
