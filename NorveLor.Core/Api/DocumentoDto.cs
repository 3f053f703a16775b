namespace NorveLor.Core.Api;

/// <summary>Metadatos de un documento.</summary>
/// <param name="Id">Id numérico del documento.</param>
/// <param name="Clave">Nombre lógico del documento.</param>
/// <param name="Paginas">Páginas del documento.</param>
/// <param name="Destinatarios">Destino.</param>
/// <param name="Estado">Estado del documento.</param>
/// <param name="Error">Error del documento.</param>
/// <param name="TieneArchivo">Indica si trae archivo.</param>
/// <param name="NombreArchivo">Nombre del archivo.</param>
public sealed record DocumentoDto(
    long Id,
    string Clave,
    int Paginas,
    string Destinatarios,
    string Estado,
    string Error,
    bool TieneArchivo,
    string? NombreArchivo = null);
