namespace NorveLor.Core.Api;

/// <summary>
/// Petición de prueba de envío: manda la configuración editada y la dirección de destino.
/// </summary>
public sealed record PruebaCorreoDto(ConfigCorreoDto Config, string Para);

/// <summary>
/// Resultado de la prueba de envío, listo para que la UI lo muestre tal cual.
/// </summary>
public sealed record ResultadoPruebaDto(bool Ok, string Mensaje);
