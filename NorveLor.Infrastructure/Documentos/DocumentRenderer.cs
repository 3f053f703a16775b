/*
 * Sends a document to the Excel or PDF renderer according to the rule's output format, and any
 * format other than Excel goes to PDF. The Excel path runs synchronously, so its exceptions are
 * thrown at the call rather than inside the returned task.
 */
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;

namespace NorveLor.Infrastructure.Documentos;

/// <summary>Despacha a PDF o Excel según la regla.</summary>
public sealed class DocumentRenderer : IDocumentRenderer
{
    private QuestPdfRenderer _pdf; private ExcelRenderer _excel;

    public DocumentRenderer(QuestPdfRenderer pdf, ExcelRenderer excel)
    { _pdf = pdf; _excel = excel; }

    public Task<string> GenerarAsync(SpoolDocument documento, Regla regla, string nombreArchivo, CancellationToken ct)
        => regla.Salida.Formato == FormatoSalida.Excel
            ? Task.FromResult(_excel.Generar(documento, regla, nombreArchivo))
            : _pdf.GenerarAsync(documento, regla, nombreArchivo, ct);
}
