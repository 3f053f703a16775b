namespace NorveLor.Core.Api;

/// <summary>Solicitud para cambiar la base de datos.</summary>
/// <param name="Proveedor">SQLite o SQL Server.</param>
/// <param name="ArchivoSqlite">Archivo .db o .sqlite.</param>
/// <param name="Servidor">Servidor SQL Server.</param>
/// <param name="BaseDatos">Base de datos SQL Server.</param>
/// <param name="AutenticacionWindows">Indica si usa autenticación Windows.</param>
/// <param name="Usuario">Usuario SQL cuando no usa Windows.</param>
/// <param name="Clave">Clave SQL cuando no usa Windows.</param>
/// <param name="ConfiarCertificado">Indica si confía en el certificado del servidor.</param>
/// <param name="CopiarHistorial">Indica si copia el historial actual.</param>
/// <param name="SiDestinoTieneDatos">Acción a tomar cuando el destino ya contiene datos.</param>
public sealed record SolicitudBaseDatos(
    ProveedorBaseDatos Proveedor,
    string? ArchivoSqlite = null,
    string? Servidor = null,
    string? BaseDatos = null,
    bool AutenticacionWindows = true,
    string? Usuario = null,
    string? Clave = null,
    bool ConfiarCertificado = true,
    bool CopiarHistorial = true,
    SiDestinoTieneDatos SiDestinoTieneDatos = SiDestinoTieneDatos.Cancelar);
