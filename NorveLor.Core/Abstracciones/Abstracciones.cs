using NorveLor.Core.Modelos;

namespace NorveLor.Core.Abstracciones;

/// <summary>Origen de los spools: colas del IBM i o carpeta de pruebas.</summary>
public interface ISpoolSource
{
    Task<IReadOnlyList<SpoolEntry>> ListarListosAsync(IEnumerable<string> colas, CancellationToken ct);
    Task<IReadOnlyList<string>> LeerLineasAsync(SpoolEntry s, CancellationToken ct);
    Task RetenerAsync(SpoolEntry s, CancellationToken ct);
    Task LiberarAsync(SpoolEntry s, CancellationToken ct);
    Task BorrarAsync(SpoolEntry s, CancellationToken ct);
    Task MoverAsync(SpoolEntry s, string cola, CancellationToken ct);
}

/// <summary>Reglas de procesamiento guardadas.</summary>
public interface IReglaRepository
{
    /// <summary>Reglas activas en orden de prioridad.</summary>
    Task<IReadOnlyList<Regla>> ObtenerActivasAsync(CancellationToken ct);
}

/// <summary>Busca los correos de cada clave según el método de la regla.</summary>
public interface IRecipientResolver
{
    Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> ResolverAsync(
        DestinatarioRegla cfg, IReadOnlyCollection<string> claves, CancellationToken ct);
}

/// <summary>Genera el archivo de un documento y devuelve su ruta.</summary>
public interface IDocumentRenderer
{
    Task<string> GenerarAsync(SpoolDocument documento, Regla regla, string nombreArchivo, CancellationToken ct);
}

/// <summary>Envía un correo.</summary>
public interface IEmailSender
{
    Task EnviarAsync(MensajeCorreo m, CancellationToken ct);
}

/// <summary>Registro de los spools procesados.</summary>
public interface IProcessingLog
{
    Task<bool> YaProcesadoAsync(string huella, CancellationToken ct);
    Task RegistrarAsync(ResultadoSpool r, CancellationToken ct);
    Task<IReadOnlyList<ResultadoSpool>> RecientesAsync(int cantidad, CancellationToken ct);
}

/// <summary>Directorio de correos por tipo y clave.</summary>
public interface IDirectorioCorreos
{
    Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> BuscarVariosAsync(
        TipoDirectorio tipo, IReadOnlyCollection<string> claves, CancellationToken ct);
}

/// <summary>Qué clase de clave guarda una entrada del directorio.</summary>
public enum TipoDirectorio { Cliente, UsuarioAs400, Cola }

/// <summary>Un correo listo para enviar, con sus adjuntos por ruta.</summary>
public sealed record MensajeCorreo(
    IReadOnlyList<string> Para,
    IReadOnlyList<string> CopiaOculta,
    string Asunto,
    string Cuerpo,
    IReadOnlyList<string> Adjuntos);
