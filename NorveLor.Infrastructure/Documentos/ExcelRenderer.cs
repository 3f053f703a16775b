/*
 * Turns the lines of a spool document into one worksheet. Each non-blank line that passes the
 * rule's optional regex filter becomes a row. Each configured column cuts a fixed character range
 * from that line and stores it as a number, date or text. Extraer and TryNumero do the slicing and
 * number parsing as public static helpers. The workbook is saved in the configured output folder
 * and its full path is returned.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.Options;
using NorveLor.Core.Modelos;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorveLor.Infrastructure.Documentos;

/// <summary>Vuelca el detalle a una hoja de Excel usando el mapa de columnas de la regla.</summary>
public sealed class ExcelRenderer
{
    private readonly IOptions<DocumentosOptions> _cfg;

    public ExcelRenderer(IOptions<DocumentosOptions> opciones) => _cfg = opciones;

    public string Generar(SpoolDocument documento, Regla regla, string nombreArchivo)
    {
        var salida = regla.Salida;
        if (salida.ColumnasExcel.Count == 0)
            throw new InvalidOperationException("La regla no tiene columnas de Excel definidas.");

        Regex? filtro = string.IsNullOrWhiteSpace(salida.FiltroLineasDetalle)
            ? null : new Regex(salida.FiltroLineasDetalle);

        Directory.CreateDirectory(_cfg.Value.CarpetaSalida);
        // Whatever extension nombreArchivo has is replaced by .xlsx.
        var ruta = Path.GetFullPath(Path.Combine(_cfg.Value.CarpetaSalida, Path.ChangeExtension(nombreArchivo, ".xlsx")));

        using var libro = new XLWorkbook();
        // Excel limits sheet names to 31 characters. Keys starting with an underscore get the
        // fixed name Datos instead.
        var hoja = libro.Worksheets.Add(documento.Clave.StartsWith('_') ? "Datos": Recortar(documento.Clave, 31));

        // Encabezados
        for (var c = 0; c < salida.ColumnasExcel.Count; c++)
        {
            var celda = hoja.Cell(1, c + 1);
            celda.Value = salida.ColumnasExcel[c].Nombre;
            celda.Style.Font.Bold = true;
            celda.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8F0FA");
        }

        // Row 1 holds the headers, so data starts at row 2.
        var fila = 2;
        foreach (var pagina in documento.Paginas)
        {
            foreach (var linea in pagina.Lineas)
            {
                if (string.IsNullOrWhiteSpace(linea)) continue;
                if (filtro is not null && !filtro.IsMatch(linea)) continue;

                for (var c = 0; c < salida.ColumnasExcel.Count; c++)
                {
                    var col = salida.ColumnasExcel[c];
                    var bruto = Extraer(linea, col.Desde, col.Hasta);
                    var celda = hoja.Cell(fila, c + 1);

                    switch (col.Tipo)
                    {
                        // A Numero or Fecha column whose text fails to parse falls through to
                        // default and is stored as the raw text.
                        case TipoColumna.Numero when TryNumero(bruto, out var n):
                            celda.Value = n;
                            celda.Style.NumberFormat.Format = "#,##0.00";
                            break;
                        case TipoColumna.Fecha when DateTime.TryParseExact(bruto, col.FormatoFecha,
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var f):
                            celda.Value = f;
                            celda.Style.DateFormat.Format = "dd/mm/yyyy";
                            break;
                        default:
                            celda.Value = bruto;
                            break;
                    }
                }
                fila++;
            }
        }

        hoja.SheetView.FreezeRows(1);
        // fila is still 2 when no line was written, so the auto-filter is added only when there is
        // at least one data row.
        if (fila > 2)
            hoja.Range(1, 1, fila - 1, salida.ColumnasExcel.Count).SetAutoFilter();
        hoja.Columns().AdjustToContents();

        libro.SaveAs(ruta);
        return ruta;
    }

    /// <summary>Extrae 1-based inclusivo, igual que el SUBSTR de DDS/CL de orígenes.</summary>
    public static string Extraer(string linea, int desde, int hasta)
    {
        // Example: for "ABCDEFG", 3 to 5 gives "CDE". 6 to 20 is clipped at the line end and gives
        // "FG". A start past the end or an inverted range gives an empty string.
        if (desde < 1 || desde > linea.Length || hasta < desde) return "";
        return linea.Substring(desde - 1, Math.Min(hasta - desde + 1, linea.Length - desde + 1)).Trim();
    }

    /// <summary>Números de SPOOL son engañosos: "$6,670.15-" o "(6,670.15)" = negativo.</summary>
    public static bool TryNumero(string texto, out decimal valor)
    {
        // Example: "$6,670.15-" becomes "6670.15-", is marked negative by the trailing minus, is
        // trimmed to "6670.15" and is returned as -6670.15.
        var t = texto.Trim().Replace(",", "").Replace("$", "");
        var negativo = t.EndsWith('-') || (t.StartsWith('(') && t.EndsWith(')')) || t.StartsWith('-');
        t = t.Trim('-', '(', ')', ' ');
        var ok = decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
        if (ok && negativo) valor = -valor;
        return ok;
    }

    private static string Recortar(string s, int max) => s.Length <= max ? s : s[..max];
}
