namespace NorveLor.Core.Api;

/// <summary>Detalle de un Spool.</summary>
/// <param name="Resumen">Datos generales.</param>
/// <param name="Trabajo">Trabajo.</param>
/// <param name="Usuario">Usuario.</param>
/// <param name="TotalPaginas">Páginas totales.</param>
/// <param name="Error">Error principal.</param>
/// <param name="Documentos">Documentos del Spool.</param>
public sealed record SpoolDetalleDto(
    SpoolResumenDto Resumen,
    string Trabajo,
    string Usuario,
    int TotalPaginas,
    string Error,
    IReadOnlyList<DocumentoDto> Documentos);
