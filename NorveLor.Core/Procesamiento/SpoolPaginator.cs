using NorveLor.Core.Modelos;

namespace NorveLor.Core.Procesamiento;

/// <summary>Parte el listado lógico del spool en páginas de 66 líneas (o acorde al salto de página).</summary>
public static class SpoolPaginator
{
    public const char SaltoDePagina = '\u000C';

    /// <summary>
    /// A lineasPorPagina of zero or less turns off splitting by line count, so only form feeds
    /// start a new page.
    /// </summary>
    public static IReadOnlyList<SpoolPage> Paginar(IEnumerable<string> lineas, int lineasPorPagina = 66)
    {
        var paginas = new List<SpoolPage>();
        var actual = new List<string>();

        void Cerrar()
        {
            if (actual.Count == 0)
                return;
            // Pages are numbered from 1 with no gaps, and an empty page is never added.
            paginas.Add(new SpoolPage(paginas.Count + 1, actual.ToArray()));
            actual.Clear();
        }

        foreach (var linea in lineas)
        {
            var l = linea.TrimEnd('\r', '\n');
            if (l.Contains(SaltoDePagina))
            {
                // La línea puede traer varios saltos; respetamos el contenido entre medio si lo hay
                var partes = l.Split(SaltoDePagina);
                // For "A\fB", A ends the current page and B starts the next one. Empty pieces are
                // dropped, except the last piece, so "A\f" opens the next page with an empty line.
                for (var i = 0; i < partes.Length; i++)
                {
                    if (i > 0)
                        Cerrar();
                    if (partes[i].Length > 0 || i == partes.Length - 1)
                        actual.Add(partes[i]);
                }
                // A line that holds a form feed skips the count check, and the next plain line
                // applies it.
                continue;
            }

            actual.Add(l);
            if (lineasPorPagina > 0 && actual.Count >= lineasPorPagina)
                Cerrar();
        }

        // Trailing blank lines are trimmed only on the final page. If that page is all blank, it
        // is not emitted.
        while (actual.Count > 0 && string.IsNullOrWhiteSpace(actual[^1]))
            actual.RemoveAt(actual.Count - 1);
        Cerrar();

        return paginas;
    }
}
