/*
 * Row classes that carry rules, processed spools with their documents, and recipients as read from
 * the database; each is a mutable property bag whose non-nullable strings start as "", so an unset
 * value never reads as null.
 */
namespace NorveLor.Data;

/// <summary>Una regla tal como llega de la base.</summary>
public sealed class ReglaFila
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Defaults to "{}" rather than "", so an unset definition is still the text of an empty JSON
    /// object.
    /// </summary>
    public string Definicion { get; set; } = "{}";
    public int Prioridad { get; set; }
    public bool Activa { get; set; }
    public DateTime ModificadaEn { get; set; }
}

/// <summary>
/// Un spool procesado tal como llega de la base, con sus documentos.
/// </summary>
public sealed class SpoolProcesadoFila
{
    public string Huella { get; set; } = "";
    public int NumeroSpool { get; set; }
    public string Trabajo { get; set; } = "";
    public string NombreSpool { get; set; } = "";
    public string Cola { get; set; } = "";
    public string BibliotecaCola { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string? DatosUsuario { get; set; }
    public string? DatosDefinidos { get; set; }
    public string? TipoFormulario { get; set; }
    public int TotalPaginas { get; set; }
    public DateTime CreadoEnAs400 { get; set; }
    public string? Regla { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add or loop over documents without a null check.
    /// </summary>
    public List<DocumentoFila> Documentos { get; set; } = new();
    public DateTime Inicio { get; set; }
    /// <summary>
    /// Nullable, unlike Inicio: a spool row can exist with no end time recorded.
    /// </summary>
    public DateTime? Fin { get; set; }
    public string? Error { get; set; }
}

public sealed class DocumentoFila
{
    public long Id { get; set; }
    public string Huella { get; set; } = "";
    public int Paginas { get; set; }
    public string Clave { get; set; } = "";
    public string Destinatarios { get; set; } = "";
    public string Estado { get; set; } = "";
    public string? Error { get; set; }
    public string? RutaArchivo { get; set; }
}

public sealed class DestinatarioFila
{
    public long Id { get; set; }
    public string Tipo { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Correos { get; set; } = "";
}
