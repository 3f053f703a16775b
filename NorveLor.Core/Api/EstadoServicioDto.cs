namespace NorveLor.Core.Api;

/// <summary>
/// Estado del servicio tal como lo ve el panel.
/// </summary>
public sealed record EstadoServicioDto(
    bool As400Conectado,
    string Sistema,
    int ColasVigiladas,
    int SpoolsHoy,
    int DocumentosHoy,
    int EnviadosHoy,
    int RequierenAtencion,
    DateTime ActivoDesde,
    bool Pausado = false,
    string? UltimoError = null,
    string Origen = "AS/400",
    bool SinLicencia = false);

/// <summary>
/// Una salida de spool procesada, agrupada en un documento concreto, tal como se ve en el panel.
/// </summary>
public sealed record SpoolResumenDto(
    string Huella,
    string SpoolName,
    string Cola,
    string Regla,
    int Documentos,
    int Enviados,
    int SinCorreo,
    int Rechazados,
    string Estado,
    DateTime Hora);
