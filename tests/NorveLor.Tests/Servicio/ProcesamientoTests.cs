/*
 * Tests spool processing from dropped file to final result: PDFs, Excel files, .eml messages,
 * recipients and what happens to the spool afterwards. The first test starts the whole service and
 * polls its HTTP API. The rest build a Composicion, save one rule, drop a spool into queue
 * PRUEBAS, run a single processing cycle and inspect the one log entry it writes. The Paginas and
 * Factura helpers build spool text in which pages are separated by form feeds.
 */
using ClosedXML.Excel;
using MimeKit;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;

namespace NorveLor.Tests.Servicio;

public sealed class ProcesamientoTests
{
    /// <summary>Líneas de un spool; cada página a partir de la segunda empieza con salto de página.</summary>
    private static IEnumerable<string> Paginas(params string[][] paginas) =>
        paginas.SelectMany((p, i) => p.Select((l, j) => i > 0 && j == 0 ? "\f" + l : l));

    /// <summary>
    /// Three-line invoice page whose second line names the client. Paginas joins these pages, so
    /// Paginas(Factura("A"), Factura("B")) yields five plain lines plus "\fFACTURA EMPRESA EJEMPLO"
    /// in between.
    /// </summary>
    private static string[] Factura(string cliente) => ["FACTURA EMPRESA EJEMPLO", "CLIENTE: " + cliente, "  Total  1,234.50"];

    [Fact]
    public async Task Ciclo_de_prueba_desde_el_arranque_genera_pdf_y_eml_y_borra_el_spool()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        // Four pages but only three distinct consecutive clients, so the test expects 3 documents:
        // the two C000000001 pages form one document.
        var entrada = s.DejarSpool("PRUEBAS", "factura_01.txt",
            Paginas(Factura("C000000001"), Factura("C000000001"), Factura("C000000002"), Factura("C000000009")));

        // Starts empty so the polling lambda can overwrite it; once waiting ends, it holds the
        // last API response that had at least one spool.
        SpoolResumenDto[] spools = [];
        await s.EsperarAsync(async () => (spools = await s.LeerAsync<SpoolResumenDto[]>("api/spools")).Length > 0,
            "el spool no se procesó");

        var r = Assert.Single(spools);
        Assert.Equal(("FACTURA", "Facturas por cliente", 3, 3, "Completado"), (r.SpoolName, r.Regla, r.Documentos, r.Enviados, r.Estado));
        Assert.Equal(3, Directory.GetFiles(Path.Combine(s.Carpeta, "salida"), "*.pdf").Length);
        var correos = Directory.GetFiles(Path.Combine(s.Carpeta, "correos-prueba"), "*.eml").Select(Path.GetFileName);
        // At least one .eml file name must contain this text; other names are not checked.
        Assert.Contains(correos, c => c!.Contains("cobranza_empresa.example"));
        // The input file must be gone from its queue, with exactly one file left in _borrados.
        Assert.False(File.Exists(entrada));
        Assert.Single(Directory.GetFiles(Path.Combine(s.Carpeta, "spool-prueba", "_borrados")));
    }

    /// <summary>
    /// Saves the rule before dropping the spool and running the cycle, so the cycle sees it. It
    /// requires exactly one entry among the ten most recent log results, so each caller must use a
    /// fresh Composicion.
    /// </summary>
    private static async Task<ResultadoSpool> ProcesarAsync(Composicion c, Regla regla, IEnumerable<string> lineas)
    {
        await c.Reglas.GuardarAsync(regla, default);
        c.DejarSpool("PRUEBAS", "listado.txt", lineas);
        await c.Procesador.EjecutarCicloAsync(default);
        return Assert.Single(await c.Bitacora.RecientesAsync(10, default));
    }

    private static readonly DivisionRegla PorCliente = new() { Linea = 1, DesdeColumna = 9, HastaColumna = 10 };

    /// <summary>
    /// Each expected value is the first document's recipients, then "|", then the second's. Fixed,
    /// user and queue lookups reach both documents. The directory has no C2 entry, and the mail
    /// marker appears only on page one, so those two methods give the second document none.
    /// </summary>
    [Theory]
    [InlineData(MetodoDestinatario.CorreoFijo, "fijo@x.example|fijo@x.example")]
    [InlineData(MetodoDestinatario.UsuarioAs400, "usr@x.example|usr@x.example")]
    [InlineData(MetodoDestinatario.PorCola, "cola@x.example|cola@x.example")]
    [InlineData(MetodoDestinatario.BuscarEnDirectorio, "cli@x.example|")]
    [InlineData(MetodoDestinatario.IndicadoPorRpg, "rpg@x.example|")]
    public async Task Cada_metodo_de_destinatario_da_sus_correos(MetodoDestinatario metodo, string esperado)
    {
        using var c = new Composicion();
        // Saved as lowercase "c1" while the split key is "C1", yet the expected result still finds
        // it.
        await c.Directorio.GuardarAsync(TipoDirectorio.Cliente, "c1", "cli@x.example", default);
        await c.Directorio.GuardarAsync(TipoDirectorio.UsuarioAs400, "PRUEBA", "usr@x.example", default);
        await c.Directorio.GuardarAsync(TipoDirectorio.Cola, "PRUEBAS", "cola@x.example", default);
        var regla = new Regla
        {
            Nombre = "metodo", Division = PorCliente,
            Destinatario = new() { Metodo = metodo, CorreosFijos = "fijo@x.example" },
        };

        var r = await ProcesarAsync(c, regla, Paginas(["CLIENTE C1", "##DRAVONIX MAIL=rpg@x.example"], ["CLIENTE C2"]));

        Assert.Equal(esperado, string.Join("|", r.Documentos.Select(d => string.Join(";", d.Destinatarios))));
        Assert.Equal(esperado.Split('|').Count(x => x.Length > 0), r.Enviados);
    }

    [Fact]
    public async Task Pdf_lleva_una_hoja_carta_apaisada_por_pagina_del_documento()
    {
        using var c = new Composicion();
        // Without CorreosFijos the fixed method finds no address, even though the marker line is
        // present. Without a Division the whole spool is one document with key "_TODO".
        var r = await ProcesarAsync(c, new Regla { Nombre = "pdf", Destinatario = new() { Metodo = MetodoDestinatario.CorreoFijo } },
            Paginas(["HOJA UNO", "##DRAVONIX MAIL=x@x.example"], ["HOJA DOS"]));

        var doc = Assert.Single(r.Documentos);
        Assert.Equal(("_TODO", EstadoDocumento.SinCorreo), (doc.Clave, doc.Estado));
        using var pdf = PdfSharpCore.Pdf.IO.PdfReader.Open(doc.RutaArchivo, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.Equal(2, pdf.PageCount);
        // 792 by 612 points is 11 by 8.5 inches at 72 points per inch: a letter sheet in
        // landscape.
        Assert.Equal((792, 612), ((int)pdf.Pages[0].Width.Point, (int)pdf.Pages[0].Height.Point));
    }

    [Fact]
    public async Task Excel_vuelca_las_lineas_filtradas_con_numeros_y_fechas()
    {
        using var c = new Composicion();
        var regla = new Regla { Nombre = "excel", Destinatario = new() { Metodo = MetodoDestinatario.CorreoFijo, CorreosFijos = "a@x.example" } };
        regla.Salida.Formato = FormatoSalida.Excel;
        // Keeps only lines where C is followed by a digit. The header (C then L), the blank line
        // and TOTAL drop out, leaving a header row plus two data rows, hence 3 used rows.
        regla.Salida.FiltroLineasDetalle = @"^C\d";
        // Ranges are 1-based and inclusive. In the first data line, columns 12 to 22 hold
        // "$6,670.15- ", which is read as -6670.15. "(1,000)" is read as -1000. "xx/xx" is not a
        // date and stays as text. The expected date shows the day is read before the month.
        regla.Salida.ColumnasExcel =
        [
            new() { Nombre = "Cliente", Desde = 1, Hasta = 10 },
            new() { Nombre = "Importe", Desde = 12, Hasta = 22, Tipo = TipoColumna.Numero },
            new() { Nombre = "Fecha", Desde = 24, Hasta = 33, Tipo = TipoColumna.Fecha },
        ];

        var r = await ProcesarAsync(c, regla, ["CLIENTE    IMPORTE     FECHA", "C1         $6,670.15-  04/03/2026", "C2         (1,000)     xx/xx", "", "TOTAL"]);

        var doc = Assert.Single(r.Documentos);
        Assert.Equal((EstadoDocumento.Enviado, ".xlsx"), (doc.Estado, Path.GetExtension(doc.RutaArchivo)));
        using var libro = new XLWorkbook(doc.RutaArchivo);
        var hoja = libro.Worksheet("Datos");
        Assert.Equal(3, hoja.LastRowUsed()!.RowNumber());
        Assert.Equal(("Cliente", "C1", -6670.15m), (hoja.Cell(1, 1).GetString(), hoja.Cell(2, 1).GetString(), hoja.Cell(2, 2).GetValue<decimal>()));
        Assert.Equal((new DateTime(2026, 3, 4), -1000m, "xx/xx"), (hoja.Cell(2, 3).GetDateTime(), hoja.Cell(3, 2).GetValue<decimal>(), hoja.Cell(3, 3).GetString()));
    }

    [Fact]
    public async Task Correo_a_carpeta_guarda_el_eml_con_destinatarios_copia_oculta_y_adjunto()
    {
        using var c = new Composicion();
        var regla = new Regla
        {
            Nombre = "eml",
            Destinatario = new() { Metodo = MetodoDestinatario.CorreoFijo, CorreosFijos = "a@x.example, no-valido; b@x.example", CopiaOculta = "oculto@x.example" },
        };
        // {Clave} and {Cola} are filled with the document key and the queue name, giving
        // "Documento _TODO de PRUEBAS".
        regla.Salida.AsuntoCorreo = "Documento {Clave} de {Cola}";

        var r = await ProcesarAsync(c, regla, ["LINEA"]);

        var eml = MimeMessage.Load(Assert.Single(Directory.GetFiles(c.Smtp.CarpetaCorreos, "*.eml")));
        Assert.Equal("a@x.example, b@x.example", eml.To.ToString());
        Assert.Equal("oculto@x.example", eml.Bcc.ToString());
        Assert.Equal("Documento _TODO de PRUEBAS", eml.Subject);
        Assert.Equal(Path.GetFileName(r.Documentos[0].RutaArchivo), Assert.Single(eml.Attachments).ContentDisposition.FileName);
    }

    [Fact]
    public async Task Simulacion_no_retiene_el_spool_y_desvia_los_correos_a_la_direccion_de_prueba()
    {
        using var c = new Composicion();
        await c.Directorio.GuardarAsync(TipoDirectorio.Cliente, "C1", "cli@x.example", default);
        var regla = new Regla
        {
            Nombre = "sim", Division = PorCliente, ModoSimulacion = true, CorreoSimulacion = "sim@x.example",
            Destinatario = new() { Metodo = MetodoDestinatario.BuscarEnDirectorio, CopiaOculta = "oculto@x.example" },
            AlTerminar = new() { SiTodoBien = AccionFinal.Borrar },
        };

        var r = await ProcesarAsync(c, regla, Paginas(["CLIENTE C1"], ["CLIENTE C2"]));

        // C1 is found in the directory but redirected to the simulation address. C2 has no match
        // and stays SinCorreo with no recipients.
        Assert.Equal("sim@x.example:Simulado|:SinCorreo",
            string.Join("|", r.Documentos.Select(d => string.Join(";", d.Destinatarios) + ":" + d.Estado)));
        // The blind copy is not kept in simulation mode.
        Assert.Empty(MimeMessage.Load(Assert.Single(Directory.GetFiles(c.Smtp.CarpetaCorreos, "*.eml"))).Bcc);
        // The spool stays in its queue despite AccionFinal.Borrar, yet the next cycle processes
        // nothing, so it is not picked up again.
        Assert.True(File.Exists(Path.Combine(c.Carpeta, "spool", "PRUEBAS", "listado.txt")));
        Assert.Equal(0, await c.Procesador.EjecutarCicloAsync(default));
    }

    [Fact]
    public async Task Carpetas_de_cola_en_minusculas_y_un_mismo_archivo_en_dos_colas_se_procesan_y_se_borran()
    {
        using var c = new Composicion();
        // The queue names differ in case from the folder names created below.
        c.Opciones.Colas = ["pruebas", "OTRA"];
        c.DejarSpool("pruebas", "listado.txt", ["LINEA"]);
        c.DejarSpool("otra", "listado.txt", ["LINEA"]);
        // Otra hora de creación: la huella de un spool de carpeta no lleva la cola.
        File.SetLastWriteTime(Path.Combine(c.Carpeta, "spool", "otra", "listado.txt"), DateTime.Now.AddMinutes(-1));
        await c.Reglas.GuardarAsync(new Regla
        {
            Nombre = "borrar", Destinatario = new() { Metodo = MetodoDestinatario.CorreoFijo, CorreosFijos = "a@x.example" },
            AlTerminar = new() { SiTodoBien = AccionFinal.Borrar },
        }, default);

        Assert.Equal(2, await c.Procesador.EjecutarCicloAsync(default));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(c.Carpeta, "spool", "_borrados")).Length);
        // No .txt file may remain anywhere under spool outside _borrados.
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(c.Carpeta, "spool"), "*.txt", SearchOption.AllDirectories),
            f => !f.Contains("_borrados"));
    }

    [Theory]
    [InlineData(AccionFinal.MoverCola, "a@x.example", "_HECHOS")]
    [InlineData(AccionFinal.Borrar, "", "_retenidos/PRUEBAS")]
    [InlineData(AccionFinal.Retener, "a@x.example", "_retenidos/PRUEBAS")]
    public async Task La_accion_final_solo_se_aplica_si_todo_salio_bien(AccionFinal accion, string correos, string carpeta)
    {
        using var c = new Composicion();
        var regla = new Regla
        {
            Nombre = "final", Destinatario = new() { Metodo = MetodoDestinatario.CorreoFijo, CorreosFijos = correos },
            AlTerminar = new() { SiTodoBien = accion, ColaProcesados = "hechos" },
        };

        var r = await ProcesarAsync(c, regla, ["LINEA"]);

        Assert.Equal(correos.Length > 0, r.Completo);
        Assert.Single(Directory.GetFiles(Path.Combine(c.Carpeta, "spool", carpeta)));
    }

    [Fact]
    public async Task Un_documento_que_falla_queda_rechazado_y_un_spool_sin_regla_no_se_registra()
    {
        using var c = new Composicion();
        c.DejarSpool("PRUEBAS", "otro.txt", ["SIN REGLA"]);
        // NombreSpool "LISTADO" matches listado.txt but not otro.txt. The Excel format without
        // column definitions makes the document fail.
        var regla = new Regla { Nombre = "rota", Condiciones = new() { NombreSpool = "LISTADO" }, Destinatario = new() { Metodo = MetodoDestinatario.CorreoFijo, CorreosFijos = "a@x.example" } };
        regla.Salida.Formato = FormatoSalida.Excel;

        var r = await ProcesarAsync(c, regla, ["LINEA"]);

        Assert.Equal("LISTADO", r.Spool.SpoolName);
        var doc = Assert.Single(r.Documentos);
        Assert.Equal((EstadoDocumento.Rechazado, "La regla no tiene columnas de Excel definidas."), (doc.Estado, doc.Error));
        // A null Error means the spool itself did not fail and counts as having observations.
        // Completo is still false because a document was rejected.
        Assert.Equal(("Con observaciones", false), (r.Error is null ? "Con observaciones" : "Error", r.Completo));
        // A spool with no matching rule is left in its queue, untouched.
        Assert.True(File.Exists(Path.Combine(c.Carpeta, "spool", "PRUEBAS", "otro.txt")));
    }
}
