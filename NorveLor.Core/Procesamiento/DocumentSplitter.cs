using NorveLor.Core.Modelos;

namespace NorveLor.Core.Procesamiento;

/// <summary>Parte las páginas de un spool en documentos, uno por clave.</summary>
public static class DocumentSplitter
{
    public const string Todo = "_TODO";
    public const string Interno = "_INTERNO";

    /// <summary>
    /// Without a division the whole spool is one "_TODO" document. Otherwise consecutive pages
    /// with the same key make one document; pages holding IgnorarPaginasQueContengan are dropped,
    /// and a page without a key follows PaginasSinClave ("_INTERNO" gathers the pages of no key).
    /// </summary>
    public static IReadOnlyList<SpoolDocument> Dividir(IReadOnlyList<SpoolPage> paginas, DivisionRegla? division)
    {
        if (division is null)
            return paginas.Count == 0 ? [] : [new SpoolDocument(Todo, paginas)];

        var grupos = new List<(string Clave, List<SpoolPage> Paginas)>();
        List<SpoolPage>? interno = null;
        foreach (var pagina in paginas)
        {
            if (!string.IsNullOrEmpty(division.IgnorarPaginasQueContengan)
                && pagina.Lineas.Any(l => l.Contains(division.IgnorarPaginasQueContengan, StringComparison.OrdinalIgnoreCase)))
                continue;

            var clave = pagina.Texto(division.Linea, division.DesdeColumna, division.HastaColumna);
            if (clave.Length == 0)
            {
                if (division.PaginasSinClave == PaginasSinClave.Descartar)
                    continue;
                if (division.PaginasSinClave == PaginasSinClave.AdjuntarALaAnterior && grupos.Count > 0)
                {
                    grupos[^1].Paginas.Add(pagina);
                    continue;
                }
                if (interno is null)
                    grupos.Add((Interno, interno = []));
                interno.Add(pagina);
                continue;
            }

            if (grupos.Count > 0 && grupos[^1].Clave == clave)
                grupos[^1].Paginas.Add(pagina);
            else
                grupos.Add((clave, [pagina]));
        }
        return grupos.Select(g => new SpoolDocument(g.Clave, g.Paginas)).ToList();
    }
}
