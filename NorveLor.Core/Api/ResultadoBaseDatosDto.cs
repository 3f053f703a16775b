namespace NorveLor.Core.Api;

/// <summary>Resultado de una operación sobre la base de datos.</summary>
/// <param name="Ok">Indica si no hubo error.</param>
/// <param name="Mensaje">Texto breve para operador.</param>
/// <param name="ExisteBase">Si la base ya existe. Queda vacío cuando no aplica.</param>
/// <param name="TieneDatos">Si encontró registros. Queda vacío cuando no aplica.</param>
/// <param name="Registros">Cantidad de filas por tabla.</param>
public sealed record ResultadoBaseDatosDto(
    bool Ok,
    string Mensaje,
    bool? ExisteBase = null,
    bool? TieneDatos = null,
    IReadOnlyDictionary<string, int>? Registros = null);
