namespace NorveLor.Core.Api;

public enum ProveedorBaseDatos { Sqlite, SqlServer }

/// <summary>Qué hacer al cambiar de base cuando la de destino ya tiene datos.</summary>
public enum SiDestinoTieneDatos { Cancelar, UsarExistentes, Reemplazar }
