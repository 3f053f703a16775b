namespace NorveLor.Core.Api;

/// <summary>Estado de la licencia del servidor tal como lo muestra la consola.</summary>
public sealed record LicenciaDto(
    string Status,
    bool PuedeProcesar,
    bool EsPrueba,
    int? DiasRestantes,
    DateTimeOffset? VenceUtc,
    string? Titular,
    string? SufijoClave,
    int MaxActivaciones,
    int ActivacionesUsadas,
    string Mensaje,
    bool AvisoVencimiento,
    string UrlCompra);

/// <summary>Datos para iniciar la prueba gratuita.</summary>
public sealed record LicenciaPruebaDto(string Correo, string Nombre, string? Empresa);

/// <summary>Datos para activar una clave de licencia.</summary>
public sealed record LicenciaActivarDto(string Clave, string Correo, string Nombre, string? Empresa);
