namespace NorveLor.Core.Api;

/// <summary>Resumen del proveedor de base de datos activo.</summary>
/// <param name="Proveedor">SQLite o SQL Server.</param>
/// <param name="Descripcion">Texto para mostrar.</param>
public sealed record BaseDatosActualDto(
    ProveedorBaseDatos Proveedor,
    string Descripcion);
