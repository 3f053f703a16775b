namespace NorveLor.Service;

/// <summary>Estado del servicio que se muestra en el panel de control.</summary>
public sealed class EstadoServicio
{
    public DateTime ActivoDesde { get; } = DateTime.Now;
    public bool As400Conectado { get; set; }
    public string? UltimoError { get; set; }
    public bool Pausado { get; set; }
    public bool PausadoManual { get; set; }
    public bool SinLicencia { get; set; }
    /// <summary>
    /// This single-slot lock is shared by the worker loop and the database switch, so only one of
    /// them runs at a time.
    /// </summary>
    public SemaphoreSlim Candado { get; } = new(1, 1);
}
