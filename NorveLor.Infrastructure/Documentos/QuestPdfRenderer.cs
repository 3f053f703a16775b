/*
 * Lays out each spool page as one landscape Letter PDF page of text. A single font size is chosen
 * for the whole document so that both the widest line and the tallest page fit. Lines starting
 * with the ##DRAVONIX marker are left out of the printed text. For PDF rules with a template, a
 * PNG background is picked per page: one for the first page and another for the rest.
 * DocumentosOptions supplies the output, template and font settings. The file is written
 * synchronously and its full path is returned in a completed task.
 */
using Microsoft.Extensions.Options;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NorveLor.Infrastructure.Documentos;

public sealed class DocumentosOptions
{
    public string CarpetaSalida { get; set; } = "salida";
    public string CarpetaPlantillas { get; set; } = "plantillas";
    public string Fuente { get; set; } = "JetBrains Mono";
}

/// <summary>Genera PDF por anchos reales de IBM i, con fondo opcional (letterhead) por regla.</summary>
public sealed class QuestPdfRenderer : IDocumentRenderer
{
    private readonly DocumentosOptions _cfg;

    public QuestPdfRenderer(IOptions<DocumentosOptions> opciones)
    {
        _cfg = opciones.Value;
        // Setting the license and registering fonts apply to QuestPDF as a whole, and both run
        // each time an instance is constructed.
        QuestPDF.Settings.License = LicenseType.Community;
        // Fuentes adicionales junto al ejecutable, así que el PDF no depende
        // de qué fuentes tenga instaladas el sistema.
        var carpeta = Path.Combine(AppContext.BaseDirectory, "Fuentes");
        if (Directory.Exists(carpeta))
            foreach (var f in Directory.GetFiles(carpeta, "*.ttf"))
            {
                using var fuente = File.OpenRead(f);
                QuestPDF.Drawing.FontManager.RegisterFontFromStream(fuente);
            }
    }

    public Task<string> GenerarAsync(SpoolDocument documento, Regla regla, string nombreArchivo, CancellationToken ct)
    {
        if (regla.Salida.Formato == FormatoSalida.Excel)
            throw new NotSupportedException("Excel lo genera ExcelRenderer (ClosedXML + mapa de columnas).");

        Directory.CreateDirectory(_cfg.CarpetaSalida);
        var ruta = Path.GetFullPath(Path.Combine(_cfg.CarpetaSalida, nombreArchivo));

        string? fondo1 = null, fondoN = null;
        if (regla.Salida.Formato == FormatoSalida.Pdf && !string.IsNullOrWhiteSpace(regla.Salida.Plantilla))
        {
            var plantilla = Path.Combine(_cfg.CarpetaPlantillas, regla.Salida.Plantilla);
            fondo1 = File.Exists(plantilla + "_p1.png") ? plantilla + "_p1.png" : null;
            // A missing continuation image falls back to the first-page image, which may itself be
            // null.
            fondoN = File.Exists(plantilla + "_pn.png") ? plantilla + "_pn.png" : fondo1;
        }

        // Auto-fit: la página se llena al ancho y alto reales de cada documento.
        var columnasReales = documento.Paginas.Select(p => p.Lineas.Count(l => !EsControl(l))).DefaultIfEmpty(1).Max();
        // ##DRAVONIX control lines count toward width but not toward height.
        var columnasAncho = documento.Paginas.SelectMany(p => p.Lineas).DefaultIfEmpty("").Max(l => l.Length);
        // 705.6 and 525.6 are the landscape Letter page in points (792 by 612) minus the margins
        // set below (86.4 each way). Lines shorter than 80 characters are sized as 80. Example: a
        // 132-character widest line gives 705.6 / 79.2 ≈ 8.91, and 66 printed lines give 525.6 /
        // 91.08 ≈ 5.77. The smaller value, 5.77, lies inside the 4.5 to 10 clamp and is used.
        var porAncho = 705.6f / (Math.Max(columnasAncho, 80) * 0.6f);
        var porAlto = 525.6f / (Math.Max(columnasReales, 1) * 1.15f * 1.2f);
        var tamano = Math.Clamp(Math.Min(porAncho, porAlto), 4.5f, 10f);

        Document.Create(doc =>
        {
            foreach (var pagina in documento.Paginas)
            {
                var fondo = pagina == documento.Paginas[0] ? fondo1 : fondoN;
                doc.Page(p =>
                {
                    p.Size(PageSizes.Letter.Landscape());
                    p.MarginHorizontal(0.60f, Unit.Inch);
                    p.MarginTop(0.65f, Unit.Inch);
                    p.MarginBottom(0.55f, Unit.Inch);
                    if (fondo != null) p.Background().Image(fondo).FitArea();
                    p.DefaultTextStyle(t => t.FontFamily(_cfg.Fuente).FontSize(tamano).LineHeight(1.15f));
                    p.Content().Column(col =>
                    {
                        foreach (var l in pagina.Lineas)
                            if (!EsControl(l))
                                col.Item().Text(l.Length == 0 ? " " : l.Replace(' ', '\u00A0'));
                    });
                });
            }
        }).GeneratePdf(ruta);

        return Task.FromResult(ruta);
    }

    /// <summary>
    /// Lines starting with ##DRAVONIX, after leading blanks and in any case, are never printed.
    /// </summary>
    private static bool EsControl(string linea) => linea.TrimStart().StartsWith("##DRAVONIX", StringComparison.OrdinalIgnoreCase);
}
