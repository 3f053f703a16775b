/*
 * End-to-end tests of the HTTP API of a service started in test mode. LlamadasApi adds extension
 * helpers for JSON calls, for reading rejections and for building spool text. ApiTests share one
 * service, seeded with a clients CSV, directory entries and one LISTADO spool already processed,
 * so those tests read that result and must not change the service mode. ApiTestsDeCorreo share one
 * service plus a local SMTP server for mail settings and real sending. ApiTestsDeAjustes start a
 * new service for each test because they switch source, database or API key.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;
using NorveLor.Infrastructure.Correo;

namespace NorveLor.Tests.Servicio;

/// <summary>Llamadas a la API del servicio en marcha.</summary>
internal static class LlamadasApi
{
    /// <summary>
    /// Every body is sent with the shared Json.Opciones, so property naming and enum form match
    /// what the service expects.
    /// </summary>
    public static Task<HttpResponseMessage> Put(this ServicioEnMarcha s, string ruta, object cuerpo) =>
        s.Http.PutAsJsonAsync(ruta, cuerpo, Json.Opciones);

    public static Task<HttpResponseMessage> Post(this ServicioEnMarcha s, string ruta, object? cuerpo = null) =>
        s.Http.PostAsJsonAsync(ruta, cuerpo, Json.Opciones);

    /// <summary>
    /// EnsureSuccessStatusCode turns any rejected call into an exception, so a test that chains
    /// Leer fails at the call that went wrong.
    /// </summary>
    public static async Task<T> Leer<T>(this Task<HttpResponseMessage> respuesta)
    {
        var r = (await respuesta).EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<T>(Json.Opciones))!;
    }

    /// <summary>Código y mensaje de una llamada rechazada (el "detail" de un Problem o el texto).</summary>
    public static async Task<string> Rechazo(this Task<HttpResponseMessage> respuesta)
    {
        var r = await respuesta;
        var texto = await r.Content.ReadAsStringAsync();
        // The body must be JSON. A bare JSON string is taken as the message; otherwise the
        // Problem's "detail" property is read, so a rejection comes back as, for example, "500 La
        // regla necesita un nombre.".
        var json = JsonDocument.Parse(texto).RootElement;
        return $"{(int)r.StatusCode} " + (json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetProperty("detail").GetString());
    }

    /// <summary>
    /// Polls api/estado through EsperarAsync until the condition holds on a fresh reading.
    /// </summary>
    public static Task EsperarEstadoAsync(this ServicioEnMarcha s, Func<EstadoServicioDto, bool> condicion, string motivo) =>
        s.EsperarAsync(async () => condicion(await s.LeerAsync<EstadoServicioDto>("api/estado")), motivo);

    public static IEnumerable<string> Paginas(params string[] clientes) =>
        clientes.SelectMany((c, i) => new[] { (i > 0 ? "\f" : "") + "LISTADO DE PRUEBA", "CLIENTE: " + c, "  Importe 10.00" });
}

/// <summary>
/// Trabajos que no cambian el modo del servicio, sobre un servicio compartido que arranca con su
/// propio CSV de clientes y directorio, y que ya procesó un spool LISTADO con una regla propia
/// (retener, buscar en directorio, sin correo de respaldo): C000000001 (2 páginas) sale por correo
/// y C000000009 queda SinCorreo.
/// </summary>
public sealed class ApiTests(ApiTests.Servicio f) : IClassFixture<ApiTests.Servicio>
{
    /// <summary>
    /// Built once for all ApiTests and disposed after the last one, so every test sees the same
    /// service and data.
    /// </summary>
    public sealed class Servicio : IAsyncLifetime
    {
        /// <summary>
        /// Temporary CSV path created when the fixture is constructed and deleted in DisposeAsync
        /// after the service stops.
        /// </summary>
        private readonly string _csv = Path.GetTempFileName();
        public ServicioEnMarcha S { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            File.WriteAllLines(_csv, ["C000000001,ana@cliente.example", "C000000002,luis@cliente.example;pagos@cliente.example"]);
            // Besides the CSV, adds one directory user and a queue with an empty value; that queue
            // is later checked not to be seeded.
            S = await ServicioEnMarcha.IniciarAsync("--Prueba:ClientesCsv=" + _csv,
                "--Directorio:Usuarios:ana=ana@empresa.example", "--Directorio:Colas:VACIA=");
            (await S.Put("api/reglas", new Regla
            {
                Nombre = "Listados", Prioridad = 5,
                Condiciones = new() { Cola = "PRUEBAS", NombreSpool = "LISTADO" },
                Division = new() { Linea = 2, DesdeColumna = 10, HastaColumna = 19 },
                Destinatario = new() { Metodo = MetodoDestinatario.BuscarEnDirectorio },
            })).EnsureSuccessStatusCode();
            // Pages C000000001, C000000001, C000000009 become two documents: C000000001 with 2
            // pages, found in the CSV, and C000000009 with 1 page, which has no address and stays
            // SinCorreo.
            S.DejarSpool("PRUEBAS", "listado_01.txt", LlamadasApi.Paginas("C000000001", "C000000001", "C000000009"));
            // Returns only once the spool shows in the list, so every test starts from a processed
            // LISTADO.
            await S.EsperarAsync(async () => (await S.LeerAsync<SpoolResumenDto[]>("api/spools")).Any(x => x.SpoolName == "LISTADO"),
                "el spool LISTADO no se procesó");
        }

        public async Task DisposeAsync()
        {
            await S.DisposeAsync();
            File.Delete(_csv);
        }
    }

    private readonly ServicioEnMarcha _s = f.S;

    private async Task<SpoolResumenDto> ListadoAsync() =>
        (await _s.LeerAsync<SpoolResumenDto[]>("api/spools")).Single(x => x.SpoolName == "LISTADO");

    private async Task<SpoolDetalleDto> DetalleAsync() =>
        await _s.LeerAsync<SpoolDetalleDto>("api/spools/detalle?huella=" + Uri.EscapeDataString((await ListadoAsync()).Huella));

    private async Task<DocumentoDto> DocumentoAsync(string clave) => (await DetalleAsync()).Documentos.Single(d => d.Clave == clave);

    [Fact]
    public async Task Estado_pausa_y_reanudacion_paran_y_vuelven_a_mover_el_trabajo()
    {
        var e = await _s.LeerAsync<EstadoServicioDto>("api/estado");
        Assert.Equal(("MODO PRUEBA", "Carpeta de prueba", 1, false, false), (e.Sistema, e.Origen, e.ColasVigiladas, e.Pausado, e.SinLicencia));
        // Lower bounds only, because other tests in this class add spools and documents to the
        // same service.
        Assert.True(e.SpoolsHoy >= 1 && e.DocumentosHoy >= 2 && e.RequierenAtencion >= 1);

        (await _s.Post("api/servicio/pausar")).EnsureSuccessStatusCode();
        Assert.True((await _s.LeerAsync<EstadoServicioDto>("api/estado")).Pausado);
        // Waiting after the pause, then giving the loop several seconds, lets a cycle already
        // under way finish first. The file must then still be in the folder and absent from the
        // list.
        await Task.Delay(1000);
        var spool = _s.DejarSpool("PRUEBAS", "factura_05.txt", ["FACTURA", "CLIENTE: C000000002"]);
        await Task.Delay(3000);
        Assert.True(File.Exists(spool));
        Assert.DoesNotContain(await _s.LeerAsync<SpoolResumenDto[]>("api/spools"), x => x.SpoolName == "FACTURA");

        (await _s.Post("api/servicio/reanudar")).EnsureSuccessStatusCode();
        Assert.False((await _s.LeerAsync<EstadoServicioDto>("api/estado")).Pausado);
        // After resuming, the spool is processed and its file leaves the folder.
        await _s.EsperarAsync(async () => (await _s.LeerAsync<SpoolResumenDto[]>("api/spools")).Any(x => x.SpoolName == "FACTURA"),
            "tras reanudar no se procesó el spool");
        Assert.False(File.Exists(spool));
    }

    [Fact]
    public async Task Spools_lista_y_detalle_con_sus_documentos()
    {
        var r = await ListadoAsync();
        // One sent and one SinCorreo document give the combined state "Con observaciones".
        Assert.Equal(("PRUEBAS", "Listados", 2, 1, 1, "Con observaciones"), (r.Cola, r.Regla, r.Documentos, r.Enviados, r.SinCorreo, r.Estado));

        var d = await DetalleAsync();
        // In the test source the job name is "000000/PRUEBA/" plus the file name without its
        // extension.
        Assert.Equal(("000000/PRUEBA/listado_01", "PRUEBA", r.Huella), (d.Trabajo, d.Usuario, d.Resumen.Huella));
        Assert.Equal(["C000000001 2 Enviado True", "C000000009 1 SinCorreo True"],
            d.Documentos.Select(x => $"{x.Clave} {x.Paginas} {x.Estado} {x.TieneArchivo}"));
        Assert.Contains("ana@cliente.example", d.Documentos[0].Destinatarios);
        Assert.Equal("", d.Documentos[1].Destinatarios);
        Assert.Equal(HttpStatusCode.NotFound, (await _s.Http.GetAsync("api/spools/detalle?huella=no-existe")).StatusCode);
    }

    [Fact]
    public async Task Reprocesar_libera_el_spool_retenido_y_se_vuelve_a_procesar()
    {
        // Reprocessing keeps the fingerprint. Completion is detected when the spool's Hora moves
        // past the earlier value.
        var antes = await ListadoAsync();
        (await _s.Post("api/spools/reprocesar?huella=" + Uri.EscapeDataString(antes.Huella))).EnsureSuccessStatusCode();
        SpoolResumenDto? despues = null;
        await _s.EsperarAsync(async () => (despues = (await _s.LeerAsync<SpoolResumenDto[]>("api/spools"))
            .FirstOrDefault(x => x.SpoolName == "LISTADO"))?.Hora > antes.Hora, "el spool no se reprocesó");
        Assert.Equal((antes.Huella, 2, 1), (despues!.Huella, despues.Documentos, despues.SinCorreo));
        // The rule retains, so the file is kept under _retenidos in a folder named after its
        // queue.
        Assert.True(File.Exists(Path.Combine(_s.Carpeta, "spool-prueba", "_retenidos", "PRUEBAS", "listado_01.txt")));
        Assert.Equal(HttpStatusCode.NotFound, (await _s.Post("api/spools/reprocesar?huella=no-existe")).StatusCode);
    }

    [Fact]
    public async Task Zip_de_pendientes_lleva_solo_los_documentos_sin_enviar()
    {
        // Only C000000009 is unsent, so the archive holds only its file, named as the document
        // reports.
        var pendiente = await DocumentoAsync("C000000009");
        var r = await _s.Http.GetAsync("api/spools/pendientes.zip?huella=" + Uri.EscapeDataString((await ListadoAsync()).Huella));
        Assert.Equal(("application/zip", "LISTADO_pendientes.zip"), (r.Content.Headers.ContentType!.MediaType, r.Content.Headers.ContentDisposition!.FileName));
        using var zip = new ZipArchive(await r.Content.ReadAsStreamAsync());
        Assert.Equal([pendiente.NombreArchivo], zip.Entries.Select(x => x.Name));
        Assert.Equal(HttpStatusCode.NotFound, (await _s.Http.GetAsync("api/spools/pendientes.zip?huella=no-existe")).StatusCode);
    }

    [Fact]
    public async Task Descarga_de_un_documento_da_su_pdf()
    {
        var doc = await DocumentoAsync("C000000001");
        var r = await _s.Http.GetAsync($"api/documentos/archivo?id={doc.Id}");
        Assert.Equal(("application/pdf", doc.NombreArchivo), (r.Content.Headers.ContentType!.MediaType, r.Content.Headers.ContentDisposition!.FileName));
        // Checks the PDF header bytes rather than the whole content.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await r.Content.ReadAsByteArrayAsync())[..4]);
        Assert.Equal(HttpStatusCode.NotFound, (await _s.Http.GetAsync("api/documentos/archivo?id=999999")).StatusCode);
    }

    [Fact]
    public async Task Reenvio_a_sus_destinatarios_o_a_los_correos_escritos()
    {
        // In test mode each mail is written as a .eml file whose name ends with the recipient,
        // with "@" turned into "_". The counts are taken first, because other tests also send.
        var correos = Path.Combine(_s.Carpeta, "correos-prueba");
        var enviado = await DocumentoAsync("C000000001");
        var sinCorreo = await DocumentoAsync("C000000009");
        int Emls(string a) => Directory.GetFiles(correos, $"*_{a}.eml").Length;
        var (ana, otro) = (Emls("ana_cliente.example"), Emls("otro_x.example"));

        (await _s.Post($"api/documentos/reenviar?id={enviado.Id}", new ReenvioDto(""))).EnsureSuccessStatusCode();
        Assert.Equal(ana + 1, Emls("ana_cliente.example"));
        (await _s.Post($"api/documentos/reenviar?id={enviado.Id}", new ReenvioDto("otro@x.example, ana@cliente.example; malo"))).EnsureSuccessStatusCode();
        Assert.Equal(otro + 1, Emls("otro_x.example"));
        var doc = await DocumentoAsync("C000000001");
        Assert.Equal(("Enviado", "otro@x.example;ana@cliente.example"), (doc.Estado, doc.Destinatarios));

        // With no usable address, whether none was typed or all are invalid, the call is rejected
        // and the document stays SinCorreo.
        foreach (var escritos in new[] { "", "malo; tampoco" })
            Assert.Equal("500 No hay correos válidos para reenviar.",
                await _s.Post($"api/documentos/reenviar?id={sinCorreo.Id}", new ReenvioDto(escritos)).Rechazo());
        Assert.Equal("SinCorreo", (await DocumentoAsync("C000000009")).Estado);
        Assert.Equal(HttpStatusCode.NotFound, (await _s.Post("api/documentos/reenviar?id=999999", new ReenvioDto(""))).StatusCode);
    }

    [Fact]
    public async Task Archivo_busca_por_texto_y_por_fechas()
    {
        Task<ArchivoItemDto[]> Buscar(string consulta) => _s.LeerAsync<ArchivoItemDto[]>("api/archivo?" + consulta);
        var hoy = $"{DateTime.Today:yyyy-MM-dd}";

        var r = Assert.Single(await Buscar("texto=C000000009"));
        Assert.Equal(("LISTADO", "C000000009", "SinCorreo"), (r.Spool, r.Clave, r.Estado));
        Assert.Equal((await DocumentoAsync("C000000009")).NombreArchivo, r.NombreArchivo);
        Assert.Empty(await Buscar("texto=NO-HAY-TAL"));
        // Today's date range finds both LISTADO documents; a range long past finds nothing.
        Assert.Equal(2, (await Buscar($"desde={hoy}&hasta={hoy}")).Count(x => x.Spool == "LISTADO"));
        Assert.Empty(await Buscar("desde=2001-01-01&hasta=2001-01-31"));
    }

    [Fact]
    public async Task Reglas_importadas_al_empezar_se_guardan_y_se_borran()
    {
        // This rule is imported at start-up, not created by the fixture, yet it is stored like any
        // other.
        var fabrica = (await _s.LeerAsync<Regla[]>("api/reglas")).Single(x => x.Nombre == "Facturas por cliente");
        Assert.Equal((10, "FACTURA*", AccionFinal.Borrar), (fabrica.Prioridad, fabrica.Condiciones.NombreSpool, fabrica.AlTerminar.SiTodoBien));

        // An anonymous camelCase body is enough; the service assigns a 32-character Id, and
        // putting the same Id again updates that rule instead of adding one.
        var nueva = await _s.Put("api/reglas", new { nombre = "Nunca", condiciones = new { cola = "NINGUNA" } }).Leer<Regla>();
        Assert.Equal(32, nueva.Id.Length);
        nueva.Prioridad = 7;
        (await _s.Put("api/reglas", nueva)).EnsureSuccessStatusCode();
        Assert.Equal(7, Assert.Single(await _s.LeerAsync<Regla[]>("api/reglas"), x => x.Nombre == "Nunca").Prioridad);
        Assert.Equal("500 La regla necesita un nombre.", await _s.Put("api/reglas", new { nombre = " " }).Rechazo());

        (await _s.Http.DeleteAsync("api/reglas?id=" + nueva.Id)).EnsureSuccessStatusCode();
        Assert.DoesNotContain(await _s.LeerAsync<Regla[]>("api/reglas"), x => x.Nombre == "Nunca");
    }

    [Theory]
    [InlineData(MetodoDestinatario.CorreoFijo, "fijo@x.example|fijo@x.example", false)]
    [InlineData(MetodoDestinatario.BuscarEnDirectorio, "ana@cliente.example|(sin correo → resp@x.example)", false)]
    [InlineData(MetodoDestinatario.BuscarEnTabla, "(sin correo → resp@x.example)|(sin correo → resp@x.example)", true)]
    [InlineData(MetodoDestinatario.UsuarioAs400, "(se resuelve al procesar)|(se resuelve al procesar)", false)]
    public async Task Vista_previa_de_cada_metodo_de_destinatario(MetodoDestinatario metodo, string correos, bool advierte)
    {
        var regla = new Regla
        {
            Nombre = "vista", Division = new() { Linea = 2, DesdeColumna = 10, HastaColumna = 19 },
            Destinatario = new()
            {
                Metodo = metodo, CorreosFijos = "fijo@x.example", CorreoRespaldo = "resp@x.example",
                ConsultaSql = "SELECT CLAVE, CORREO FROM CLIENTES WHERE CLAVE IN (@claves)",
            },
        };
        // Three pages joined with CRLF. Keys C000000001, C000000001, C000000005 give 2 documents,
        // with 2 and 1 pages.
        var texto = string.Join("\r\n", LlamadasApi.Paginas("C000000001", "C000000001", "C000000005"));

        var v = await _s.Post("api/reglas/vista-previa", new SolicitudVistaPrevia(regla, texto)).Leer<VistaPreviaDto>();

        Assert.Equal((3, 2, "C000000001 2|C000000005 1"), (v.Paginas, v.Documentos, string.Join("|", v.Detalle.Select(d => $"{d.Clave} {d.Paginas}"))));
        Assert.Equal(correos, string.Join("|", v.Detalle.Select(d => d.Correos)));
        Assert.Equal(advierte, v.Advertencia?.StartsWith("No se pudieron buscar los correos: ") ?? false);
    }

    [Fact]
    public async Task Directorio_guarda_importa_y_borra()
    {
        // Lists the directory filtered by type and by the start of the key.
        Task<DestinatarioDto[]> Listar(string tipo, string texto) => _s.LeerAsync<DestinatarioDto[]>($"api/destinatarios?tipo={tipo}&texto={texto}");

        (await _s.Put("api/destinatarios", new DestinatarioDto(0, "UsuarioAs400", "juan", "juan@x.example; j2@x.example"))).EnsureSuccessStatusCode();
        var juan = Assert.Single(await Listar("UsuarioAs400", "jua"));
        Assert.Equal(("JUAN", "juan@x.example;j2@x.example"), (juan.Clave, juan.Correos));
        (await _s.Put("api/destinatarios", new DestinatarioDto(0, "UsuarioAs400", "JUAN", "otro@x.example"))).EnsureSuccessStatusCode();
        var cambiado = Assert.Single(await Listar("UsuarioAs400", "jua"));
        Assert.Equal((juan.Id, "otro@x.example"), (cambiado.Id, cambiado.Correos));
        Assert.Equal("500 Tipo no válido.", await _s.Put("api/destinatarios", new DestinatarioDto(0, "Nadie", "X", "x@x.example")).Rechazo());
        // "x@x" is rejected as an address, so the whole entry is refused with the separator hint.
        Assert.Equal("500 Revisa los correos (separados por ;).", await _s.Put("api/destinatarios", new DestinatarioDto(0, "Cola", "X", "x@x")).Rechazo());

        // Lines may use a comma or a tab and may be quoted; CRLF and LF are both accepted. k11
        // keeps only its valid address. "sinComa" has no separator and k12 has no valid address,
        // so both are ignored, giving 2 imported and 2 ignored.
        var r = await _s.Http.PostAsync("api/destinatarios/importar",
            new StringContent("k10,diez@x.example\r\n\"k11\"\t\"once@x.example;malo\"\nsinComa\nk12,malo\n"));
        Assert.Equal("{\"importados\":2,\"ignorados\":2}", await r.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        Assert.Equal(["K10 diez@x.example", "K11 once@x.example"], (await Listar("Cliente", "k1")).Select(x => $"{x.Clave} {x.Correos}"));

        (await _s.Http.DeleteAsync($"api/destinatarios?id={juan.Id}")).EnsureSuccessStatusCode();
        Assert.Empty(await Listar("UsuarioAs400", "jua"));
    }

    [Fact]
    public async Task Directorio_se_siembra_al_arrancar_con_csv_usuarios_y_colas()
    {
        // The seeded entries come from the fixture's CSV and its user argument, plus the PRUEBA
        // user and PRUEBAS queue the service has without them. The queue given an empty value is
        // not seeded.
        var todos = (await _s.LeerAsync<DestinatarioDto[]>("api/destinatarios")).Select(x => $"{x.Tipo} {x.Clave} {x.Correos}").ToList();
        Assert.Contains("Cliente C000000001 ana@cliente.example", todos);
        Assert.Contains("Cliente C000000002 luis@cliente.example;pagos@cliente.example", todos);
        Assert.Contains("UsuarioAs400 ANA ana@empresa.example", todos);
        Assert.Contains("UsuarioAs400 PRUEBA operador@empresa.example", todos);
        Assert.Contains("Cola PRUEBAS cola.pruebas@empresa.example", todos);
        Assert.DoesNotContain(todos, x => x.Contains("VACIA") || x.Contains("cliente.uno@"));
    }

    [Fact]
    public async Task Licencia_responde_con_los_mensajes_del_codigo_y_nunca_habilita()
    {
        // No licence server address is set, so every licence action ends as NotActivated and never
        // allows processing. Missing fields are rejected with 400 before any action runs.
        const string sinLicencia = "Este servidor no tiene licencia. Inicie la prueba gratuita de 30 días o active su clave.";
        const string sinServidor = "No hay dirección del servidor de licencias configurada.";
        var l = await _s.LeerAsync<LicenciaDto>("api/licencia");
        Assert.Equal(("NotActivated", false, sinLicencia), (l.Status, l.PuedeProcesar, l.Mensaje));

        Assert.Equal("400 Escriba su correo y su nombre.", await _s.Post("api/licencia/prueba", new LicenciaPruebaDto(" ", "Ana", null)).Rechazo());
        Assert.Equal("400 Escriba la clave, su correo y su nombre.",
            await _s.Post("api/licencia/activar", new LicenciaActivarDto("", "a@x.example", "Ana", null)).Rechazo());
        foreach (var (ruta, cuerpo, mensaje) in new (string, object?, string)[] {
                     ("prueba", new LicenciaPruebaDto("a@x.example", "Ana", "Empresa"), sinServidor),
                     ("activar", new LicenciaActivarDto("ABCD-EFGH-1234", "a@x.example", "Ana", null), sinServidor),
                     ("revalidar", null, sinServidor),
                     ("liberar", null, sinLicencia) })
        {
            // Valid requests still fail for lack of a server, except "liberar", which answers with
            // the unlicensed message.
            l = await _s.Post("api/licencia/" + ruta, cuerpo).Leer<LicenciaDto>();
            Assert.Equal(("NotActivated", false, mensaje), (l.Status, l.PuedeProcesar, l.Mensaje));
        }
    }
}

/// <summary>Ajustes de correo y correo de verdad, contra un servidor SMTP propio en 127.0.0.1.</summary>
public sealed class ApiTestsDeCorreo(ApiTestsDeCorreo.Servicio f) : IClassFixture<ApiTestsDeCorreo.Servicio>
{
    public sealed class Servicio : IAsyncLifetime
    {
        /// <summary>
        /// Local SMTP server started with the fixture; its Puerto and Recibidos let tests send and
        /// inspect real mail.
        /// </summary>
        public ServidorSmtpPrueba Smtp { get; } = new();
        public ServicioEnMarcha S { get; private set; } = null!;
        public async Task InitializeAsync() => S = await ServicioEnMarcha.IniciarAsync();
        public async Task DisposeAsync()
        {
            await S.DisposeAsync();
            Smtp.Dispose();
        }
    }

    private readonly ServicioEnMarcha _s = f.S;
    private readonly ServidorSmtpPrueba _smtp = f.Smtp;

    /// <summary>
    /// Mail settings in the configuration form's field order; only the real-mode flag, server, port
    /// and sender vary.
    /// </summary>
    private static ConfigCorreoDto Correo(bool deVerdad, string servidor, int puerto, string remitente = "norvelor@x.example") =>
        new(deVerdad, servidor, puerto, false, "", "", false, remitente, "Facturas", 0);

    [Fact]
    public async Task Ajustes_de_correo_se_guardan_y_rigen_sin_reiniciar_y_el_modo_real_pide_licencia()
    {
        var c = await _s.LeerAsync<ConfigCorreoDto>("api/configuracion/correo");
        Assert.Equal((false, "norvelor@empresa.example"), (c.EnviarDeVerdad, c.Remitente));
        const string malo = "500 Para enviar de verdad indica el servidor SMTP y un correo remitente válido.";
        // Real sending needs both a server and a valid sender, so a blank server or "malo" is
        // rejected before anything is saved.
        Assert.Equal(malo, await _s.Put("api/configuracion/correo", Correo(true, " ", _smtp.Puerto)).Rechazo());
        Assert.Equal(malo, await _s.Put("api/configuracion/correo", Correo(true, "127.0.0.1", _smtp.Puerto, "malo")).Rechazo());

        // Processed first in test mode, to get a document to resend and the count of .eml files
        // before switching.
        _s.DejarSpool("PRUEBAS", "factura_01.txt", ["FACTURA", "CLIENTE: C000000001"]);
        await _s.EsperarAsync(async () => (await _s.LeerAsync<SpoolResumenDto[]>("api/spools")).Length == 1, "el spool no se procesó en modo prueba");
        var huella = (await _s.LeerAsync<SpoolResumenDto[]>("api/spools"))[0].Huella;
        var doc = (await _s.LeerAsync<SpoolDetalleDto>("api/spools/detalle?huella=" + Uri.EscapeDataString(huella))).Documentos[0];
        var emls = Directory.GetFiles(Path.Combine(_s.Carpeta, "correos-prueba")).Length;

        // Switching to real SMTP is saved to ajustes.json and takes effect without a restart. The
        // cycle then stops for lack of a licence, so the next spool waits.
        c = await _s.Put("api/configuracion/correo", Correo(true, "127.0.0.1", _smtp.Puerto)).Leer<ConfigCorreoDto>();
        Assert.Equal((true, "127.0.0.1", _smtp.Puerto, "Facturas"), (c.EnviarDeVerdad, c.Servidor, c.Puerto, c.NombreRemitente));
        Assert.Contains("\"Modo\": \"Smtp\"", File.ReadAllText(Path.Combine(_s.Carpeta, "datos", "ajustes.json")));
        await _s.EsperarEstadoAsync(e => e.SinLicencia, "con correo real el trabajo no pidió licencia");
        var retenido = _s.DejarSpool("PRUEBAS", "factura_02.txt", ["FACTURA", "CLIENTE: C000000002"]);

        (await _s.Post($"api/documentos/reenviar?id={doc.Id}", new ReenvioDto(""))).EnsureSuccessStatusCode();
        // The resend still goes out over SMTP without a licence, to the address the document
        // already had, and writes no new .eml file.
        var m = Assert.Single(_smtp.Recibidos, x => x.Para.Contains("cliente.uno@empresa.example"));
        Assert.Equal("norvelor@x.example", m.De);
        Assert.Contains("Subject: Factura C000000001", m.Datos);
        Assert.Contains(doc.NombreArchivo!, m.Datos);
        Assert.Equal(emls, Directory.GetFiles(Path.Combine(_s.Carpeta, "correos-prueba")).Length);
        await Task.Delay(2500);
        Assert.True(File.Exists(retenido));

        (await _s.Put("api/configuracion/correo", Correo(false, "127.0.0.1", _smtp.Puerto))).EnsureSuccessStatusCode();
        // Back in test mode the cycle needs no licence, and the waiting spool is processed, making
        // two.
        await _s.EsperarAsync(async () => (await _s.LeerAsync<SpoolResumenDto[]>("api/spools")).Length == 2, "de vuelta en modo prueba no se procesó");
        Assert.False((await _s.LeerAsync<EstadoServicioDto>("api/estado")).SinLicencia);
    }

    [Fact]
    public async Task Prueba_de_correo_conecta_y_envia_por_smtp()
    {
        // A port taken and released at once, so connecting to it is refused.
        var cerrado = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        cerrado.Start();
        var puertoCerrado = ((IPEndPoint)cerrado.LocalEndpoint).Port;
        cerrado.Stop();
        Task<ResultadoPruebaDto> Probar(int puerto, string para) =>
            _s.Post("api/configuracion/correo/probar", new PruebaCorreoDto(Correo(true, "127.0.0.1", puerto), para)).Leer<ResultadoPruebaDto>();

        Assert.Equal(new(true, "Correo de prueba enviado a prueba@x.example."), await Probar(_smtp.Puerto, "prueba@x.example"));
        var m = Assert.Single(_smtp.Recibidos, x => x.Para.SequenceEqual(["prueba@x.example"]));
        Assert.Contains("Subject: Prueba de NorveLor", m.Datos);
        // With no recipient, the test only connects and authenticates, and reports that instead of
        // a sent mail.
        Assert.Equal(new(true, $"Conectado a 127.0.0.1:{_smtp.Puerto} y autenticado correctamente."), await Probar(_smtp.Puerto, ""));
        var r = await Probar(puertoCerrado, "prueba@x.example");
        Assert.False(r.Ok);
        Assert.StartsWith($"No se pudo llegar a 127.0.0.1:{puertoCerrado}: ", r.Mensaje);
    }

    [Fact]
    public async Task Correo_real_se_vuelve_a_autenticar_si_al_reconectar_la_clave_falla_una_vez()
    {
        // The server asks for credentials and closes the connection after every mail, so each send
        // after the first must reconnect.
        using var servidor = new ServidorSmtpPrueba { PideClave = true, CortaTrasCadaCorreo = true };
        await using var correo = new MailKitEmailSender(Options.Create(new SmtpOptions
        {
            Servidor = "127.0.0.1", Puerto = servidor.Puerto, StartTls = false, Usuario = "norvelor", Clave = "clave",
            Remitente = "norvelor@x.example", CorreosPorMinuto = 0,
        }));
        Task Enviar(string para) => correo.EnviarAsync(new MensajeCorreo([para], [], "Factura", "Adjunta.", []), default);

        await Enviar("uno@x.example");
        // El servidor cortó la conexión: el envío siguiente lo descubre y falla.
        await Assert.ThrowsAnyAsync<Exception>(() => Enviar("dos@x.example"));
        // The next login is refused once: the send fails with an authentication error, and the
        // send after it signs in again and succeeds. Only the first and fourth mails arrive.
        servidor.RechazarClaves = 1;
        await Assert.ThrowsAsync<MailKit.Security.AuthenticationException>(() => Enviar("tres@x.example"));
        await Enviar("cuatro@x.example");
        Assert.Equal(["uno@x.example", "cuatro@x.example"], servidor.Recibidos.Select(m => m.Para[0]));
    }
}

/// <summary>Trabajos que cambian el modo del servicio o necesitan otro arranque: un servicio cada uno.</summary>
public sealed class ApiTestsDeAjustes
{
    /// <summary>
    /// AS/400 settings with port 0 and empty extra options; only the use flag, system, user,
    /// queues, password and lines per page vary.
    /// </summary>
    private static ConfigAs400Dto As400(bool usar, string sistema, string usuario, string colas, string clave = "", int lineas = 66) =>
        new(usar, "", sistema, 0, usuario, clave, false, "", "", "", colas, 2, lineas);

    [Fact]
    public async Task Ajustes_as400_se_guardan_y_rigen_sin_reiniciar()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        var a = await s.LeerAsync<ConfigAs400Dto>("api/configuracion/as400");
        Assert.Equal((false, "PRUEBAS", false), (a.UsarAs400, a.Colas, a.TieneClave));
        Assert.Equal("500 Indica la IP o el nombre del AS/400.", await s.Put("api/configuracion/as400", As400(true, " ", "u", "PRUEBAS")).Rechazo());
        Assert.Equal("500 Indica el usuario del AS/400.", await s.Put("api/configuracion/as400", As400(true, "127.0.0.1", "", "PRUEBAS")).Rechazo());
        // A queue list of only separators is rejected even with the AS/400 switched off.
        Assert.Equal("500 Indica al menos una cola de salida (OUTQ) a vigilar.", await s.Put("api/configuracion/as400", As400(false, "", "", " ; ")).Rechazo());

        // Queues are upper-cased and joined with ", ". The password is never returned, only
        // TieneClave. Two lines per page then also rules the preview, so "a\nb\nc\nd" gives 2
        // pages.
        a = await s.Put("api/configuracion/as400", As400(false, "", "", "pruebas; otra", "secreta", 2)).Leer<ConfigAs400Dto>();
        Assert.Equal(("PRUEBAS, OTRA", 2, true, (string?)null), (a.Colas, a.LineasPorPagina, a.TieneClave, a.Clave));
        var guardado = File.ReadAllText(Path.Combine(s.Carpeta, "datos", "ajustes.json"));
        Assert.Contains("\"OTRA\"", guardado);
        Assert.Contains("\"LineasPorPagina\": 2", guardado);
        Assert.Equal(2, (await s.LeerAsync<EstadoServicioDto>("api/estado")).ColasVigiladas);
        var v = await s.Post("api/reglas/vista-previa", new SolicitudVistaPrevia(new Regla { Nombre = "v" }, "a\nb\nc\nd")).Leer<VistaPreviaDto>();
        Assert.Equal(2, v.Paginas);

        // The user is stored upper-cased. TieneClave stays true with an empty password because the
        // saved one is kept.
        a = await s.Put("api/configuracion/as400", As400(true, "127.0.0.1", "qpgmr", "PRUEBAS")).Leer<ConfigAs400Dto>();
        Assert.Equal(("QPGMR", true), (a.Usuario, a.TieneClave));
        await s.EsperarEstadoAsync(e => e.SinLicencia, "con el AS/400 el trabajo no pidió licencia");
        var e = await s.LeerAsync<EstadoServicioDto>("api/estado");
        Assert.Equal(("AS/400", "AS400"), (e.Origen, e.Sistema));
    }

    [Fact]
    public async Task Base_de_datos_prueba_y_cambia_de_archivo_con_copia_verificada()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        Task<ResultadoBaseDatosDto> Llamar(string accion, SolicitudBaseDatos d) => s.Post("api/basedatos/" + accion, d).Leer<ResultadoBaseDatosDto>();
        SolicitudBaseDatos Sqlite(string ruta, SiDestinoTieneDatos si = SiDestinoTieneDatos.Cancelar) => new(ProveedorBaseDatos.Sqlite, ruta, SiDestinoTieneDatos: si);
        async Task<string> Actual() => (await s.LeerAsync<BaseDatosActualDto>("api/basedatos")).Descripcion;
        async Task<string> Directorio() => string.Join("|", (await s.LeerAsync<DestinatarioDto[]>("api/destinatarios")).Select(x => x.Clave + x.Correos));
        // Points at an address where no SQL Server answers; both calls are started together and
        // awaited later.
        var sql = new SolicitudBaseDatos(ProveedorBaseDatos.SqlServer, Servidor: "127.0.0.1,1", BaseDatos: "norvelor", AutenticacionWindows: false, Usuario: "sa", Clave: "x");
        var (sqlProbar, sqlCambiar) = (Llamar("probar", sql), Llamar("cambiar", sql));
        var (inicial, otra) = (Path.Combine(s.Carpeta, "datos", "norvelor.db"), Path.Combine(s.Carpeta, "otra", "n.db"));

        Assert.Equal("SQLite · " + inicial, await Actual());
        Assert.Equal(new(false, "Indica la ruta del archivo SQLite."), await Llamar("probar", Sqlite(" ")));
        // A file that doesn't exist yet passes, but both flags are false because there is neither
        // a file nor data.
        Assert.Equal(new(true, $"El archivo no existe todavía; se creará en {otra}.", false, false), await Llamar("probar", Sqlite(otra)));
        Assert.Equal(new(true, "Archivo SQLite accesible.", true, true), await Llamar("probar", Sqlite(inicial)));
        var noEsBase = Path.Combine(s.Carpeta, "no-es-base.db");
        File.WriteAllText(noEsBase, "esto no es una base SQLite");
        Assert.StartsWith("No se pudo conectar: ", (await Llamar("probar", Sqlite(noEsBase))).Mensaje);
        Assert.StartsWith("No se pudo conectar: ", (await sqlProbar).Mensaje);
        Assert.StartsWith("No se pudo cambiar: ", (await sqlCambiar).Mensaje);
        // A failed switch keeps the current database, as the next description check confirms.
        Assert.EndsWith(". Se sigue usando la base anterior.", (await sqlCambiar).Mensaje);
        Assert.Equal("SQLite · " + inicial, await Actual());
        Assert.Equal(new(false, "La base destino es la misma que la actual."), await Llamar("cambiar", Sqlite(inicial)));

        var datos = await Directorio();
        var r = await Llamar("cambiar", Sqlite(otra));
        Assert.Equal($"Datos copiados y verificados. Ahora se usa SQLite · {otra}. La base anterior quedó intacta como respaldo.", r.Mensaje);
        // The new file receives the 1 rule and 4 directory entries, and basedatos.json records the
        // new path.
        Assert.Equal((1, 4), (r.Registros!["Reglas"], r.Registros["Destinatarios"]));
        Assert.Equal(("SQLite · " + otra, datos), (await Actual(), await Directorio()));
        Assert.Contains(otra, File.ReadAllText(Path.Combine(s.Carpeta, "datos", "basedatos.json")));
        (await s.Put("api/destinatarios", new DestinatarioDto(0, "Cliente", "NUEVO", "nuevo@x.example"))).EnsureSuccessStatusCode();

        // The original file still holds data, so without a choice the switch is refused and the
        // current database stays.
        r = await Llamar("cambiar", Sqlite(inicial));
        Assert.Equal((false, "La base destino ya tiene datos de NorveLor. Elige si usar esos datos o reemplazarlos con los actuales."), (r.Ok, r.Mensaje));
        Assert.Equal("SQLite · " + otra, await Actual());
        // UsarExistentes switches with no copy. The directory then equals the snapshot taken
        // before NUEVO was added to the other file.
        r = await Llamar("cambiar", Sqlite(inicial, SiDestinoTieneDatos.UsarExistentes));
        Assert.StartsWith("Se usarán los datos que ya tiene la base destino (no se copió nada).", r.Mensaje);
        Assert.Equal(("SQLite · " + inicial, datos), (await Actual(), await Directorio()));
        // Reemplazar overwrites the other file with the current data, so NUEVO disappears and the
        // directory again equals the snapshot.
        r = await Llamar("cambiar", Sqlite(otra, SiDestinoTieneDatos.Reemplazar));
        Assert.StartsWith("Datos copiados y verificados.", r.Mensaje);
        Assert.Equal(("SQLite · " + otra, datos), (await Actual(), await Directorio()));
    }

    [Fact]
    public async Task Con_clave_de_api_las_llamadas_sin_ella_reciben_401()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync("--Api:Clave=clave-de-prueba");
        // Sends the key in the X-Api-Key header only when one is given, and returns the status
        // code and the raw body.
        async Task<string> Llamar(HttpMethod metodo, string ruta, string? clave)
        {
            using var m = new HttpRequestMessage(metodo, ruta);
            if (clave is not null) m.Headers.Add("X-Api-Key", clave);
            var r = await s.Http.SendAsync(m);
            return $"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}";
        }

        Assert.Equal("401 Clave de API incorrecta.", await Llamar(HttpMethod.Get, "api/estado", null));
        Assert.Equal("401 Clave de API incorrecta.", await Llamar(HttpMethod.Post, "api/servicio/pausar", "otra"));
        Assert.Contains("\"pausado\":false", await Llamar(HttpMethod.Get, "api/estado", "clave-de-prueba"));
        Assert.StartsWith("200 ", await Llamar(HttpMethod.Post, "api/servicio/pausar", "clave-de-prueba"));
        Assert.Contains("\"pausado\":true", await Llamar(HttpMethod.Get, "api/estado", "clave-de-prueba"));
        // The root path answers 404 rather than 401 even without the key.
        Assert.StartsWith("404", await Llamar(HttpMethod.Get, "/", null));
    }
}
