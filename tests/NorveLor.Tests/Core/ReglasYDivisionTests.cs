/*
 * Unit tests for the pure processing steps, with no service or database involved. They cover
 * picking a rule by priority and conditions, grouping pages into documents by a key read at a
 * fixed line and column range, cutting raw lines into pages, expanding filename templates, and
 * reading mail addresses from user data or a control line. All of them use one fixed SpoolEntry,
 * so the expected strings can be written out literally.
 */
using NorveLor.Core.Modelos;
using NorveLor.Core.Procesamiento;

namespace NorveLor.Tests.Core;

public sealed class ReglasYDivisionTests
{
    /// <summary>
    /// Shared spool for every test: queue PRUEBAS, user OPER, form type STD, and user data holding
    /// a MAIL(...) address that ExtraerMail reads.
    /// </summary>
    private static readonly SpoolEntry Spool = new("123456/OPER/FACTURAS", "FACTURA", 1, "PRUEBAS", "QGPL",
        "OPER", "DATOS", "MAIL(a@empresa.example)", "STD", 1, new DateTime(2026, 3, 4), "READY");

    private static Regla R(string nombre, int prioridad, CondicionesRegla c, bool activa = true) =>
        new() { Nombre = nombre, Prioridad = prioridad, Condiciones = c, Activa = activa };

    [Fact]
    public void Buscar_toma_la_primera_activa_por_prioridad_cuyas_condiciones_coinciden()
    {
        // Trace of the selection: "otra cola" (priority 1) fails on queue and "inactiva" is
        // skipped. "general" (priority 3, no conditions) then matches before "comodin" (priority
        // 5). Once "general" is switched off, "comodin" wins, which shows that "fact*" works as a
        // prefix, that user and form type ignore case, and that a blank DatosUsuario sets no
        // condition.
        var reglas = new[]
        {
            R("otra cola", 1, new() { Cola = "VENTAS" }),
            R("inactiva", 2, new() { Cola = "PRUEBAS" }, activa: false),
            R("comodin", 5, new() { NombreSpool = "fact*", Usuario = "oper", DatosUsuario = " ", TipoFormulario = "std" }),
            R("general", 3, new()),
        };
        Assert.Equal("general", RuleMatcher.Buscar(Spool, reglas)?.Nombre);
        reglas[3].Activa = false;
        Assert.Equal("comodin", RuleMatcher.Buscar(Spool, reglas)?.Nombre);
        // Without a trailing *, "FACT" must match the whole spool name, so "FACTURA" finds no rule
        // and the result is null.
        Assert.Null(RuleMatcher.Buscar(Spool, [R("exacto", 1, new() { NombreSpool = "FACT" })]));
    }

    private static SpoolPage P(int n, params string[] lineas) => new(n, lineas);

    [Fact]
    public void Sin_division_el_spool_entero_es_un_documento()
    {
        var docs = DocumentSplitter.Dividir([P(1, "a"), P(2, "b")], null);
        Assert.Equal("_TODO", Assert.Single(docs).Clave);
        Assert.Equal(2, docs[0].Paginas.Count);
    }

    [Theory]
    [InlineData(PaginasSinClave.AdjuntarALaAnterior, "_INTERNO:1|A:2,3|B:5")]
    [InlineData(PaginasSinClave.DocumentoInterno, "_INTERNO:1,3|A:2|B:5")]
    [InlineData(PaginasSinClave.Descartar, "A:2|B:5")]
    public void Dividir_agrupa_paginas_seguidas_por_clave_y_aplica_paginas_sin_clave(PaginasSinClave sinClave, string esperado)
    {
        var paginas = new[] { P(1, "CABECERA", ""), P(2, "X", "CLI A"), P(3, "X", ""), P(4, "ANULADA", "CLI C"), P(5, "X", "CLI B") };
        var division = new DivisionRegla { Linea = 2, DesdeColumna = 5, HastaColumna = 9, PaginasSinClave = sinClave, IgnorarPaginasQueContengan = "anulada" };
        var docs = DocumentSplitter.Dividir(paginas, division);
        Assert.Equal(esperado, string.Join("|", docs.Select(d => d.Clave + ":" + string.Join(",", d.Paginas.Select(p => p.Numero)))));
    }

    [Fact]
    public void Paginar_corta_por_salto_de_pagina_y_por_cantidad_de_lineas()
    {
        // The form feed inside "tres\fcuatro" ends page one early. The second page takes three
        // lines (cuatro, cinco, ""). The leftover blank " " line does not become a third page.
        var paginas = SpoolPaginator.Paginar(["uno", "dos", "tres\fcuatro", "cinco", "", " "], 3);
        Assert.Equal(["uno|dos|tres", "cuatro|cinco|"], paginas.Select(p => string.Join("|", p.Lineas)));
    }

    [Fact]
    public void Plantillas_expande_tokens_sin_importar_mayusculas_y_sanea_el_nombre()
    {
        // Tokens match without regard to case, and the unknown {Otro} stays literal. The key goes
        // in raw, slash included; only NombreArchivoSeguro turns "/" into "_".
        var texto = Plantillas.Expandir("{spool}_{Clave}_{AÑO}-{Mes}-{Dia}_{Cola}_{Usuario}_{Otro}", Spool, "A/B", Spool.CreatedAt);
        Assert.Equal("FACTURA_A/B_2026-03-04_PRUEBAS_OPER_{Otro}", texto);
        Assert.Equal("FACTURA_A_B_2026-03-04_PRUEBAS_OPER_{Otro}", Plantillas.NombreArchivoSeguro(texto));
    }

    [Fact]
    public void Correos_de_rpg_se_leen_de_datos_de_usuario_y_de_linea_de_control()
    {
        Assert.Equal(["a@empresa.example"], SpoolProcessor.ExtraerMail(Spool.UserDefinedData));
        // The control line needs its marker word (leading spaces are allowed) and takes ';'
        // between addresses. A bare MAIL= line without the marker yields nothing.
        Assert.Equal(["b@x.example", "c@x.example"], SpoolProcessor.ExtraerLineaControl("  ##dravonix MAIL=b@x.example;c@x.example"));
        Assert.Empty(SpoolProcessor.ExtraerLineaControl("MAIL=b@x.example"));
        Assert.False(SpoolProcessor.EsCorreoValido("sin-arroba.example"));
    }
}
