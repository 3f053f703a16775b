namespace NorveLor.Core.Modelos;

/// <summary>
/// Una página del listado. Se guarda el texto bruto de cada línea, con sus espacios.
/// </summary>
public sealed class SpoolPage
{
    public SpoolPage(int numero, IReadOnlyList<string> lineas)
    {
        Numero = numero;
        Lineas = lineas;
    }

    /// <summary>Número de la página dentro del spool.</summary>
    public int Numero { get; }

    /// <summary>Líneas del listado.</summary>
    public IReadOnlyList<string> Lineas { get; }

    /// <summary>
    /// Texto de una zona de la línea en columnas 1-based (inclusivas), recortado de espacios.
    /// </summary>
    public string Texto(int linea, int desdeColumna, int hastaColumna)
    {
        // Out-of-range lines or inverted columns return empty instead of throwing.
        if (linea < 1 || linea > Lineas.Count || desdeColumna < 1 || hastaColumna < desdeColumna)
            return string.Empty;

        var texto = Lineas[linea - 1];
        var indice = desdeColumna - 1;
        // Substring would throw if the start were past the end, so a short line yields empty.
        if (indice >= texto.Length)
            return string.Empty;

        // Clamps the length to what the line holds, since short lines are not padded. Example:
        // columns 5 to 14 on an 8-character line give index 4 and Min(10, 4) = 4 characters,
        // columns 5 to 8.
        var cantidad = Math.Min(hastaColumna - desdeColumna + 1, texto.Length - indice);
        return texto.Substring(indice, cantidad).Trim();
    }
}

/// <summary>
/// Un documento extraído: la clave derivada y las páginas asignadas a ella.
/// </summary>
public sealed class SpoolDocument
{
    public SpoolDocument(string clave, IReadOnlyList<SpoolPage> paginas)
    {
        Clave = clave;
        Paginas = paginas;
        // Starts empty, so a new document counts as having no recipient.
        Destinatarios = [];
    }

    /// <summary>
    /// Identificador de negocio del documento.
    /// </summary>
    public string Clave { get; }

    public IReadOnlyList<SpoolPage> Paginas { get; }

    /// <summary>Correos a los que se envía. Una lista vacía es un documento sin destinatario.</summary>
    public List<string> Destinatarios { get; }

    public EstadoDocumento Estado { get; set; }

    /// <summary>Motivo si el documento terminó rechazado.</summary>
    public string? Error { get; set; }

    /// <summary>Ruta del PDF generado, si lo hay.</summary>
    public string? RutaArchivo { get; set; }
}
