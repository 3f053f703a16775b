/*
 * Builds file names and mail texts for SpoolProcessor: Expandir fills brace tokens from the spool,
 * key and date, and NombreArchivoSeguro then makes the expanded text usable as a file name.
 */
using NorveLor.Core.Modelos;

namespace NorveLor.Core.Procesamiento;

/// <summary>Expande tokens tipo {Clave}, {Cola}, {Fecha}.</summary>
public static class Plantillas
{
    public static string Expandir(string plantilla, SpoolEntry spool, string clave, DateTime fecha)
    {
        // Token matching ignores case, both Año and Anio give the year, and unknown tokens stay as
        // written; with the default name, spool FACTURA, key 123 and month 3 give FACTURA_123_
        // followed by the year and -03.pdf.
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Clave"] = clave,
            ["Spool"] = spool.SpoolName,
            ["Cola"] = spool.OutputQueue,
            ["Usuario"] = spool.User,
            ["Año"] = fecha.ToString("yyyy"),
            ["Anio"] = fecha.ToString("yyyy"),
            ["Mes"] = fecha.ToString("MM"),
            ["Dia"] = fecha.ToString("dd"),
            ["Fecha"] = fecha.ToString("yyyy-MM-dd"),
        };
        foreach (var (k, v) in tokens)
            plantilla = plantilla.Replace("{" + k + "}", v, StringComparison.OrdinalIgnoreCase);

        return plantilla;
    }

    public static string NombreArchivoSeguro(string nombre)
    {
        // The explicit list makes the same characters become underscores on every platform, not
        // only those the running OS rejects.
        foreach (var c in Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']))
            nombre = nombre.Replace(c, '_');
        return nombre;
    }
}
