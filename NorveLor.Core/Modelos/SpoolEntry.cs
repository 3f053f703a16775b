namespace NorveLor.Core.Modelos;

/// <summary>
/// Una salida de <c>WRKSPLF</c>: cabecera del spool tal y como el sistema lo conoce,
/// sin tocar todavía su contenido.
/// </summary>
public sealed record SpoolEntry(
    string JobName,
    string SpoolName,
    int FileNumber,
    string OutputQueue,
    string OutputQueueLibrary,
    string User,
    string UserData,
    string UserDefinedData,
    string FormType,
    int TotalPages,
    DateTime CreatedAt,
    string Status)
{
    /// <summary>
    /// Huella unica de esta salida concreta.
    /// </summary>
    public string Huella
        => $"{JobName}|{SpoolName}|{FileNumber}|{CreatedAt:yyyyMMddHHmmssffffff}";
}
