using System.Collections.Generic;
using NorveLor.Core.Modelos;

namespace NorveLor.Core.Api;

/// <summary>Destinatario expuesto por la API.</summary>
public sealed record DestinatarioDto(long Id, string Tipo, string Clave, string Correos);

/// <summary>Solicitud de reenvío manual de un archivo.</summary>
public sealed record ReenvioDto(string Correos);

/// <summary>Documento generado, tal como lo lista la búsqueda en el archivo.</summary>
public sealed record ArchivoItemDto(long Id, string Huella, string Spool, string Clave,
    string Destinatarios, string Estado, System.DateTime Fecha, string? NombreArchivo = null);

/// <summary>
/// Preview request pairing a rule with the text it is tried on.
/// </summary>
public sealed record SolicitudVistaPrevia(Regla Regla, string Texto);

/// <summary>
/// Preview result with page and document totals, per-document detail, and Advertencia left null
/// when there is no warning.
/// </summary>
public sealed record VistaPreviaDto(int Paginas, int Documentos,
    System.Collections.Generic.IReadOnlyList<VistaPreviaDocumentoDto> Detalle, string? Advertencia);

/// <summary>
/// One previewed document with its key, page count and addresses.
/// </summary>
public sealed record VistaPreviaDocumentoDto(string Clave, int Paginas, string Correos);
