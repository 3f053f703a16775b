namespace NorveLor.Core.Api;

/// <summary>
/// Configuración SMTP para la prueba. La clave llega aquí en texto plano solo porque viaja
/// dentro de la misma petición.
/// </summary>
public sealed record ConfigCorreoDto(
    bool EnviarDeVerdad,
    string Servidor,
    int Puerto,
    bool StartTls,
    string Usuario,
    string Clave,
    bool TieneClave,
    string Remitente,
    string NombreRemitente,
    int CorreosPorMinuto
);
