namespace NorveLor.Core.Modelos;

/// <summary>Lo que pasó con un spool: sus documentos, tiempos y error si lo hubo.</summary>
public sealed class ResultadoSpool
{
    public SpoolEntry Spool { get; init; } = null!;
    public string? Regla { get; init; }
    public List<SpoolDocument> Documentos { get; } = [];
    public DateTime Inicio { get; init; } = DateTime.Now;
    public DateTime? Fin { get; set; }
    public string? Error { get; set; }

    /// <summary>Enviados de verdad o en simulación.</summary>
    public int Enviados => Documentos.Count(d => d.Estado is EstadoDocumento.Enviado or EstadoDocumento.Simulado);
    public int SinCorreo => Documentos.Count(d => d.Estado == EstadoDocumento.SinCorreo);
    public int Rechazados => Documentos.Count(d => d.Estado == EstadoDocumento.Rechazado);

    /// <summary>Sin error y con todos los documentos enviados.</summary>
    public bool Completo => Error is null && Enviados == Documentos.Count;
}
