/*
 * Hosts the service as a Windows service or systemd daemon with an embedded HTTP API. Main builds
 * the dependency container, where the database connection, repositories, spool sources, mail
 * senders and renderers are all singletons. Several are registered both as a concrete class and as
 * an interface that resolve to the same instance. Two hosted workers run spool processing and
 * licence checks in the background. Before serving, the database is prepared, and an optional
 * API-key filter guards every /api route. The endpoints then read and change shared state: the
 * processing log, rules, recipient directory, live settings, licence and the pause flag in
 * EstadoServicio.
 */
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;
using NorveLor.Core.Procesamiento;
using NorveLor.Data;
using NorveLor.Infrastructure.Carpeta;
using NorveLor.Infrastructure.Correo;
using NorveLor.Infrastructure.Documentos;
using NorveLor.Infrastructure.Ibmi;
using NorveLor.Service;
using NorveLor.Service.Licencia;
using System.IO.Compression;
using Microsoft.Extensions.Options;
using Dravonix.Licencias.Cliente;

public class Program
{
    static async Task Main(string[] args)
    {
    // The content root is pinned to Rutas.Base instead of the launch directory, since a service
    // may be started from elsewhere.
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = Rutas.Base
    });

    // Corre como servicio de Windows (y como demonio de systemd en Linux).
    builder.Host.UseWindowsService(o => o.ServiceName = "NorveLor")
        .UseSystemd();
    // Makes relative paths, such as stored document paths checked with File.Exists, resolve
    // against the same base folder as the content root.
    Directory.SetCurrentDirectory(Rutas.Base);

    var cfg = builder.Configuration;
    builder.Services.Configure<DirectorioOptions>(cfg.GetSection("Directorio"));

    builder.Services.Configure<DocumentosOptions>(cfg.GetSection("Documentos"));

    // La carpeta de datos sale de la configuración de arranque.
    var carpetaDatos = InicioBaseDatos.CarpetaDatos(cfg);

    // La conexión a la base de datos se guarda en la carpeta de datos; si no hay ninguna,
    // se usa SQLite por defecto.
    var almacen = new AlmacenConfiguracion(carpetaDatos);
    builder.Services.AddSingleton(almacen);
    // Uses the connection saved in the data folder; when Leer returns null it falls back to a
    // SQLite database inside that same folder.
    builder.Services.AddSingleton<ConexionActual>(
        new ConexionActual(almacen.Leer() ?? ConfiguracionBaseDatos.SqlitePorDefecto(carpetaDatos)));
    builder.Services.AddSingleton<MigradorBaseDatos>();
    builder.Services.AddSingleton<CambioBaseDatos>();
    // Persistencia: repositorios sobre la base de datos configurada.
    builder.Services.AddSingleton<EfReglaRepository>();
    // The interface registrations forward to the concrete singleton, so endpoints that ask for
    // EfReglaRepository and services that ask for IReglaRepository share one object; the same
    // pattern applies to the two pairs below.
    builder.Services.AddSingleton<IReglaRepository>(sp => sp.GetRequiredService<EfReglaRepository>());
    builder.Services.AddSingleton<EfDirectorioCorreos>();
    builder.Services.AddSingleton<IDirectorioCorreos>(sp => sp.GetRequiredService<EfDirectorioCorreos>());
    builder.Services.AddSingleton<EfProcessingLog>();
    builder.Services.AddSingleton<IProcessingLog>(sp => sp.GetRequiredService<EfProcessingLog>());
    var ajustes = new AjustesServicio(cfg, carpetaDatos);
    builder.Services.AddSingleton(ajustes);

    // Opciones configurables; IOptions lee siempre los ajustes vivos y no congela los valores.
    builder.Services.AddSingleton<IOptions<IbmiOptions>>(new OpcionesVivas<IbmiOptions>(() => ajustes.Ibmi));
    builder.Services.AddSingleton<IOptions<SmtpOptions>>(new OpcionesVivas<SmtpOptions>(() => ajustes.Smtp));
    builder.Services.AddSingleton<IOptions<CarpetaOptions>>(new OpcionesVivas<CarpetaOptions>(() => ajustes.Carpeta));
    // Registered as the object ajustes.Procesamiento returns at this moment, not through a
    // delegate like the options above.
    builder.Services.AddSingleton(ajustes.Procesamiento);

    // Both concrete spool sources are registered so either can be resolved, while consumers of
    // ISpoolSource receive OrigenSeleccionable.
    builder.Services.AddSingleton<IbmiSpoolSource>();
    builder.Services.AddSingleton<CarpetaSpoolSource>();
    // Origen de spools: AS/400 o carpeta de pruebas, según la opción elegida.
    builder.Services.AddSingleton<ISpoolSource, OrigenSeleccionable>();

    // Correo: SMTP de verdad o a carpeta, según la opción elegida.
    builder.Services.AddSingleton<MailKitEmailSender>();
    // Both senders are registered concretely; consumers of IEmailSender get CorreoSeleccionable.
    builder.Services.AddSingleton<CarpetaEmailSender>();
    builder.Services.AddSingleton<IEmailSender, CorreoSeleccionable>();
    builder.Services.AddSingleton<IRecipientResolver, SqlRecipientResolver>();

    // Salida PDF estética con QuestPDF
    builder.Services.AddSingleton<QuestPdfRenderer>();
    builder.Services.AddSingleton<ExcelRenderer>();
    // Callers use IDocumentRenderer, and the QuestPdfRenderer and ExcelRenderer registrations
    // above are available to back it.
    builder.Services.AddSingleton<IDocumentRenderer, DocumentRenderer>();
    builder.Services.AddSingleton<SpoolProcessor>();
    builder.Services.AddSingleton<EstadoServicio>();
    // SpoolWorker runs in the background for the whole host lifetime, alongside the request
    // pipeline.
    builder.Services.AddHostedService<SpoolWorker>();

    // Licencia
    builder.Services.AddSingleton(new ServicioLicencia(carpetaDatos));
    builder.Services.AddHostedService<LicenciaWorker>();

    // Enums como texto ("Correo", "Ok"…) en lugar de números (1, 5…)
    builder.Services.ConfigureHttpJsonOptions(o =>
        o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

    // Everything registered above is fixed from here on; the database preparation below runs
    // against the built container before the host starts listening.
    var app = builder.Build();

    // Antes de atender: prepara la base.
    await InicioBaseDatos.PrepararAsync(app.Services);

    // Clave opcional para la API
    string? claveApi = cfg["Api:Clave"];
    // Runs before every endpoint. When Api:Clave is empty or missing, nothing is checked.
    // Otherwise any path under /api whose X-Api-Key header differs from the key gets a 401 with a
    // text message, and the pipeline stops there.
    app.Use(async (ctx, next) =>
    {
        if (!string.IsNullOrEmpty(claveApi) &&
            ctx.Request.Path.StartsWithSegments("/api") &&
            ctx.Request.Headers["X-Api-Key"] != claveApi)
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsync("Clave de API incorrecta.");
            return;
        }
        await next();
    });

    var api = app.MapGroup("/api");

    // Builds the dashboard state from the log.
    api.MapGet("/estado", async (EstadoServicio estado, IProcessingLog log, OpcionesProcesamiento op, AjustesServicio aj, CancellationToken ct) =>
    {
        // Today's figures come only from the at most 1000 entries RecientesAsync returns, keeping
        // those whose Inicio falls on the machine's local date.
        var hoy = (await log.RecientesAsync(1000, ct)).Where(r => r.Inicio.Date == DateTime.Today).ToList();
        bool modoPrueba = !aj.UsarAs400;
        return new EstadoServicioDto(
            estado.As400Conectado, modoPrueba ? "MODO PRUEBA" : aj.Ibmi.Nombre, op.Colas.Length,
            hoy.Count,
            hoy.Sum(r => r.Documentos.Count),
            hoy.Sum(r => r.Enviados),
            hoy.Sum(r => r.SinCorreo + r.Rechazados) + hoy.Count(r => r.Error is not null),
            estado.ActivoDesde, estado.PausadoManual, estado.UltimoError,
            modoPrueba ? "Carpeta de prueba" : "AS/400", estado.SinLicencia);
    });

    // Only flips the shared flag on EstadoServicio; whatever reads PausadoManual decides how
    // processing reacts.
    api.MapPost("/servicio/pausar", (EstadoServicio e) => { e.PausadoManual = true; return Results.Ok(); });
    api.MapPost("/servicio/reanudar", (EstadoServicio e) => { e.PausadoManual = false; return Results.Ok(); });

    // --- Licencia ---
    api.MapGet("/licencia", (ServicioLicencia lic) => lic.ADto(lic.Refrescar()));

    // Both correo and nombre must be non-blank before a trial is requested; empresa is passed on
    // even when empty.
    api.MapPost("/licencia/prueba", async (LicenciaPruebaDto d, ServicioLicencia lic, CancellationToken ct) =>
    {
        if (string.IsNullOrWhiteSpace(d.Correo) || string.IsNullOrWhiteSpace(d.Nombre))
            return Results.BadRequest("Escriba su correo y su nombre.");
        return Results.Ok(lic.ADto(await lic.IniciarPruebaAsync(d.Correo, d.Nombre, d.Empresa, ct)));
    });

    // Activation requires the key, e-mail and name; empresa stays optional.
    api.MapPost("/licencia/activar", async (LicenciaActivarDto d, ServicioLicencia lic, CancellationToken ct) =>
    {
        if (string.IsNullOrWhiteSpace(d.Clave) || string.IsNullOrWhiteSpace(d.Correo)
            || string.IsNullOrWhiteSpace(d.Nombre))
            return Results.BadRequest("Escriba la clave, su correo y su nombre.");
        return Results.Ok(lic.ADto(await lic.ActivarAsync(d.Clave, d.Correo, d.Nombre, d.Empresa, ct)));
    });

    api.MapPost("/licencia/revalidar", async (ServicioLicencia lic, CancellationToken ct) =>
        lic.ADto(await lic.RevalidarAsync(ct)));

    api.MapPost("/licencia/liberar", async (ServicioLicencia lic, CancellationToken ct) =>
        lic.ADto(await lic.LiberarAsync(ct)));

    // Summarises up to 200 log entries with the same Resumen shape used by the detail endpoint.
    api.MapGet("/spools", async (IProcessingLog log, CancellationToken ct) =>
        (await log.RecientesAsync(200, ct)).Select(Resumen));

    // Detalle de un spool con sus documentos. Los documentos llevan su id de fila,
    // que es lo que se usa luego para descargar o reenviar.
    api.MapGet("/spools/detalle", async (string huella, EfProcessingLog log, CancellationToken ct) =>
    {
        // Reads the spool and its documents directly; a missing Huella yields 404.
        var s = await log.SpoolAsync(huella, ct);
        if (s is null) return Results.NotFound();
        // The summary figures come from the recent results, which reach only 1000 entries. An
        // older spool falls back to a summary with zero counts, an empty state and the stored
        // document count.
        var resultado = (await log.RecientesAsync(1000, ct)).FirstOrDefault(x => x.Spool.Huella == huella);
        // Documents are ordered by row Id, and the file flag is true only when a path is stored
        // and the file still exists on disk.
        var docs = s.Documentos.OrderBy(d => d.Id).Select(d => new DocumentoDto(
            d.Id, Nombre(d.Clave), d.Paginas, d.Destinatarios, d.Estado, d.Error,
            d.RutaArchivo is not null && File.Exists(d.RutaArchivo),
            d.RutaArchivo is null ? null : Path.GetFileName(d.RutaArchivo))).ToList();

        return Results.Ok(new SpoolDetalleDto(
            resultado is null
                ? new SpoolResumenDto(s.Huella, s.NombreSpool, s.Cola, s.Regla, docs.Count, 0, 0, 0, "", s.Inicio)
                : Resumen(resultado),
            s.Trabajo, s.Usuario, s.TotalPaginas, s.Error, docs));
    });

    // Libera el spool en el origen y borra su registro para que vuelva a procesarse.
    api.MapPost("/spools/reprocesar", async (string huella, EfProcessingLog log, ISpoolSource origenSpools, CancellationToken ct) =>
    {
        var s = await log.SpoolAsync(huella, ct);
        if (s is null) return Results.NotFound();

        // Se libera en el origen antes que nada: si falla no se borra nada y se informa,
        // en vez de dar el spool por reintentado.
        var entrada = new SpoolEntry(s.Trabajo, s.NombreSpool, s.NumeroSpool, s.Cola, s.BibliotecaCola,
                                     s.Usuario, s.DatosUsuario, s.DatosDefinidos, s.TipoFormulario, s.TotalPaginas, s.CreadoEnAs400, "");
        // The release must succeed before the log entry is deleted; on failure the response is a
        // problem result and the record stays.
        try
        {
            await origenSpools.LiberarAsync(entrada, ct);
        }
        catch (Exception ex)
        {
            return Results.Problem("No se pudo liberar el spool en el origen: " + ex.Message);
        }
        // Removing the record lets the spool be picked up again as new.
        await log.EliminarAsync(huella, ct);
        return Results.Ok();
    });

    // Descarga en un zip los PDF pendientes de enviar del spool (los que están en la bandeja)
    api.MapGet("/spools/pendientes.zip", async (string huella, EfProcessingLog log, CancellationToken ct) =>
    {
        var s = await log.SpoolAsync(huella, ct);
        if (s is null) return Results.NotFound();

        // Only documents in state SinCorreo or Rechazado whose file is still present go into the
        // archive; an empty list yields a valid zip with no entries.
        var pendientes = s.Documentos
            .Where(d => (d.Estado == "SinCorreo" || d.Estado == "Rechazado")
                        && d.RutaArchivo is not null && File.Exists(d.RutaArchivo))
            .ToList();

        var ms = new MemoryStream();
        // leaveOpen keeps the memory stream alive after the archive is disposed, and disposing the
        // archive first is what writes the zip's closing directory before the stream is rewound
        // and returned.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var d in pendientes)
                await zip.CreateEntryFromFileAsync(d.RutaArchivo!, Path.GetFileName(d.RutaArchivo!), ct);
        }
        ms.Position = 0;
        return Results.File(ms, "application/zip", s.NombreSpool + "_pendientes.zip");
    });

    api.MapGet("/documentos/archivo", async (long id, EfProcessingLog log, CancellationToken ct) =>
    {
        // A missing document, a missing path or a deleted file all answer 404.
        var doc = await log.DocumentoAsync(id, ct);
        if (doc?.RutaArchivo is null || !File.Exists(doc.RutaArchivo)) return Results.NotFound();
        // GetFullPath makes a relative stored path absolute against the current directory set at
        // startup, so the file is served from disk. The content type is the spreadsheet type for
        // .xlsx and PDF for anything else.
        return Results.File(Path.GetFullPath(doc.RutaArchivo),
            doc.RutaArchivo.EndsWith(".xlsx") ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/pdf",
            Path.GetFileName(doc.RutaArchivo));
    });

    // Reenvía un documento ya generado, a sus destinatarios o a los correos indicados
    api.MapPost("/documentos/reenviar", async (long id, ReenvioDto cuerpo, EfProcessingLog log,
                                               EfReglaRepository reglas, IEmailSender correo, CancellationToken ct) =>
    {
        var doc = await log.DocumentoAsync(id, ct);
        if (doc is null) return Results.NotFound();
        if (doc.RutaArchivo is null || !File.Exists(doc.RutaArchivo))
            return Results.Problem("El archivo del documento ya no existe.");

        var spool = await log.SpoolAsync(doc.Huella, ct);
        // Blank correos in the body means resend to the stored recipients. Either way the text is
        // split and only valid addresses are kept, so a list with no valid address stops the
        // request.
        var para = SpoolProcessor.Separar(string.IsNullOrWhiteSpace(cuerpo.Correos) ? doc.Destinatarios : cuerpo.Correos)
            .Where(SpoolProcessor.EsCorreoValido).ToList();
        if (para.Count == 0)
            return Results.Problem("No hay correos válidos para reenviar.");

        // The rule is found by matching its Nombre to the name stored on the spool; when no rule
        // matches, the default subject and body texts below are used.
        var regla = (await reglas.ObtenerTodasAsync(ct)).FirstOrDefault(r => r.Nombre == spool.Regla);
        // A minimal entry rebuilt from the stored spool supplies the values that
        // Plantillas.Expandir substitutes into the templates.
        var entrada = new SpoolEntry(spool.Trabajo, spool.NombreSpool, spool.NumeroSpool, spool.Cola, spool.BibliotecaCola,
                                     spool.Usuario, null, null, null, 0, spool.CreadoEnAs400, "");
        var asunto = Plantillas.Expandir(regla?.Salida.AsuntoCorreo ?? "{Spool} {Clave}", entrada, doc.Clave, spool.CreadoEnAs400);
        var texto = Plantillas.Expandir(regla?.Salida.CuerpoCorreo ?? "Adjunto encontrará su documento.",
                                        entrada, doc.Clave, spool.CreadoEnAs400);

        try
        {
            await correo.EnviarAsync(new MensajeCorreo(para, Array.Empty<string>(), asunto, texto, [doc.RutaArchivo]), ct);
            // On success the document becomes Enviado and its recipients are replaced by the
            // addresses actually used, joined with semicolons.
            await log.ActualizarDocumentoAsync(id, "Enviado", null, string.Join(";", para), ct);
            return Results.Ok();
        }
        catch (Exception ex)
        {
            // A failed send marks the document Rechazado with the exception message, and the same
            // message is returned to the caller.
            await log.ActualizarDocumentoAsync(id, "Rechazado", ex.Message, null, ct);
            return Results.Problem("No se pudo enviar: " + ex.Message);
        }
    });

    // Lo generado en cualquier spool: archivo, fecha y qué se decidió con ello
    api.MapGet("/archivo", async (string? texto, DateTime? desde, DateTime? hasta,
                                  EfProcessingLog log, CancellationToken ct) =>
        (await log.BuscarAsync(texto, desde, hasta, ct)).Select(x => new ArchivoItemDto(
            x.Documento.Id, x.Documento.Huella, x.NombreSpool, Nombre(x.Documento.Clave),
            x.Documento.Destinatarios, x.Documento.Estado, x.Inicio,
            x.Documento.RutaArchivo is null ? null : Path.GetFileName(x.Documento.RutaArchivo))));

    // --- Reglas ---
    api.MapGet("/reglas", (EfReglaRepository r, CancellationToken ct) => r.ObtenerTodasAsync(ct));

    // Saving requires a name. A blank Id gets a new GUID in N format, which is 32 hexadecimal
    // characters with no dashes. The saved rule, with its Id, is returned.
    api.MapPut("/reglas", async (Regla regla, EfReglaRepository r, CancellationToken ct) =>
    {
        if (string.IsNullOrWhiteSpace(regla.Nombre))
            return Results.Problem("La regla necesita un nombre.");
        if (string.IsNullOrWhiteSpace(regla.Id))
            regla.Id = Guid.NewGuid().ToString("N");
        await r.GuardarAsync(regla, ct);
        return Results.Ok(regla);
    });

    api.MapDelete("/reglas", async (string id, EfReglaRepository r, CancellationToken ct) =>
    {
        await r.EliminarAsync(id, ct);
        return Results.Ok();
    });

    // Qué pasaría con un spool: documentos generados y correo decidido, sin enviar nada.
    api.MapPost("/reglas/vista-previa", async (SolicitudVistaPrevia s, IRecipientResolver resolver,
                                               OpcionesProcesamiento op, CancellationToken ct) =>
    {
        // Se normalizan los saltos de línea a \n, se pagina el texto y se divide según la regla.
        var textos = s.Texto.Replace("\r\n", "\n").Split('\n');
        // Paginates with the configured LineasPorPagina and splits with the rule under test, so
        // the preview follows the same steps a spool would go through.
        var paginas = SpoolPaginator.Paginar(textos, op.LineasPorPagina);
        var docs = DocumentSplitter.Dividir(paginas, s.Regla.Division);

        // Quién recibiría cada documento. Buscar en el directorio (p. ej. SQL) puede fallar:
        // la vista previa advierte y sigue, en vez de no mostrar nada.
        string? advertencia = null;
        IReadOnlyDictionary<string, IReadOnlyList<string>> correos = new Dictionary<string, IReadOnlyList<string>>();
        var cfgDest = s.Regla.Destinatario;
        try
        {
            if (cfgDest.Metodo is MetodoDestinatario.BuscarEnDirectorio or MetodoDestinatario.BuscarEnTabla)
            {
                // Looks up mail only for directory or table methods, and skips keys that start
                // with an underscore.
                correos = await resolver.ResolverAsync(cfgDest, docs.Select(d => d.Clave)
                        .Where(c => !c.StartsWith('_')).ToArray(), ct);
            }
        }
        catch (Exception ex)
        {
            advertencia = "No se pudieron buscar los correos: " + ex.Message;
        }

        // Como mucho 500 filas en la vista previa
        var vista = docs.Take(500).Select(d => new VistaPreviaDocumentoDto(
            d.Clave, d.Paginas.Count,
            cfgDest.Metodo switch
            {
                MetodoDestinatario.CorreoFijo => cfgDest.CorreosFijos ?? "",
                _ => correos.TryGetValue(d.Clave, out var c)
                    ? string.Join("; ", c)
                    : cfgDest.Metodo is MetodoDestinatario.BuscarEnDirectorio or MetodoDestinatario.BuscarEnTabla
                        ? "(sin correo → " + (cfgDest.CorreoRespaldo ?? "pendiente") + ")"
                        : "(se resuelve al procesar)"
            })).ToList();

        return new VistaPreviaDto(paginas.Count, docs.Count, vista, advertencia);
    });

    // --- Directorio de correos ---
    api.MapGet("/destinatarios", async (string? tipo, string? texto, EfDirectorioCorreos d, CancellationToken ct) =>
        (await d.ListarAsync(tipo, texto, ct))
            .Select(x => new DestinatarioDto(x.Id, x.Tipo, x.Clave, x.Correos)));

    // Alta o modificación: (tipo, clave) identifica; los correos se revisan antes de guardar
    api.MapPut("/destinatarios", async (DestinatarioDto x, EfDirectorioCorreos d, CancellationToken ct) =>
    {
        // Tipo must parse as a TipoDirectorio name.
        if (!Enum.TryParse<TipoDirectorio>(x.Tipo, out var tipo))
            return Results.Problem("Tipo no válido.");
        var correos = SpoolProcessor.Separar(x.Correos);
        // Unlike the bulk import, a single invalid address rejects the whole entry, and so does an
        // empty list.
        if (correos.Count == 0 || !correos.All(SpoolProcessor.EsCorreoValido))
            return Results.Problem("Revisa los correos (separados por ;).");
        await d.GuardarAsync(tipo, x.Clave, string.Join(";", correos), ct);
        return Results.Ok();
    });

    api.MapDelete("/destinatarios", async (long id, EfDirectorioCorreos d, CancellationToken ct) =>
    {
        await d.EliminarAsync(id, ct);
        return Results.Ok();
    });

    // Carga masiva: líneas "clave,correos" (o tabulador), texto plano
    api.MapPost("/destinatarios/importar", async (HttpRequest req, EfDirectorioCorreos d, CancellationToken ct) =>
    {
        // Reads the raw request body line by line as plain text.
        using var lector = new StreamReader(req.Body);
        int ok = 0, malos = 0;
        string? linea;
        while ((linea = await lector.ReadLineAsync(ct)) is not null)
        {
            var partes = linea.Split(new[] { ',', '\t' }, 2);
            // Lines with no separator or a blank key count as ignored.
            if (partes.Length < 2 || partes[0].Trim().Length == 0) { malos++; continue; }
            // Surrounding quotes are trimmed and invalid addresses are dropped. A line is ignored
            // only when no valid address remains.
            var correos = SpoolProcessor.Separar(partes[1].Trim().Trim('"'))
                .Where(SpoolProcessor.EsCorreoValido).ToList();
            if (correos.Count == 0) { malos++; continue; }
            // La importación masiva es siempre de clientes
            await d.GuardarAsync(TipoDirectorio.Cliente, partes[0].Trim().Trim('"'),
                string.Join(";", correos), ct);
            ok++;
        }
        // Reports how many lines were saved and how many were skipped.
        return Results.Ok(new { importados = ok, ignorados = malos });
    });

    // --- Configuracion (lo que se edita desde la web; queda guardado y aplica al momento) ---
    api.MapGet("/configuracion/as400", (AjustesServicio aj) => aj.LeerAs400());

    api.MapPut("/configuracion/as400", (ConfigAs400Dto d, AjustesServicio aj, EstadoServicio estado) =>
    {
        // A host and a user are required only when the AS/400 is in use, but at least one output
        // queue is always required.
        if (d.UsarAs400 && string.IsNullOrWhiteSpace(d.Sistema))
            return Results.Problem("Indica la IP o el nombre del AS/400.");
        if (d.UsarAs400 && string.IsNullOrWhiteSpace(d.Usuario))
            return Results.Problem("Indica el usuario del AS/400.");
        if (AjustesServicio.Colas(d.Colas).Length == 0)
            return Results.Problem("Indica al menos una cola de salida (OUTQ) a vigilar.");
        aj.GuardarAs400(d);
        // Clears the last error so the dashboard stops showing a failure tied to the previous
        // settings.
        estado.UltimoError = null;
        return Results.Ok(aj.LeerAs400());
    });

    api.MapPost("/configuracion/as400/probar", async (ConfigAs400Dto d, AjustesServicio aj, CancellationToken ct) =>
    {
        // Tests the submitted values converted by ComoOpciones without saving them.
        var (ok, mensaje) = await IbmiSpoolSource.ProbarAsync(aj.ComoOpciones(d), AjustesServicio.Colas(d.Colas), ct);
        return new ResultadoPruebaDto(ok, mensaje);
    });

    api.MapGet("/configuracion/correo", (AjustesServicio aj) => aj.LeerCorreo());

    api.MapPut("/configuracion/correo", (ConfigCorreoDto d, AjustesServicio aj) =>
    {
        // Server and a valid sender are required only when real sending is enabled; the sender is
        // trimmed before validation.
        if (d.EnviarDeVerdad && (string.IsNullOrWhiteSpace(d.Servidor)
            || !SpoolProcessor.EsCorreoValido(d.Remitente.Trim())))
            return Results.Problem("Para enviar de verdad indica el servidor SMTP y un correo remitente válido.");
        aj.GuardarCorreo(d);
        return Results.Ok(aj.LeerCorreo());
    });

    api.MapPost("/configuracion/correo/probar", async (PruebaCorreoDto p, AjustesServicio aj, CancellationToken ct) =>
    {
        // Tries the submitted mail settings against the given address without storing them.
        var (ok, mensaje) = await MailKitEmailSender.ProbarAsync(aj.ComoOpciones(p.Config), p.Para, ct);
        return new ResultadoPruebaDto(ok, mensaje);
    });

    // --- Base de datos ---
    api.MapGet("/basedatos", (ConexionActual conexion) =>
        new BaseDatosActualDto(conexion.Configuracion.Proveedor, conexion.Configuracion.Descripcion));
    // Testing and switching the database are delegated to CambioBaseDatos with the submitted
    // request.
    api.MapPost("/basedatos/probar", (SolicitudBaseDatos s, CambioBaseDatos cambio, CancellationToken ct) =>
        cambio.ProbarAsync(s, ct));
    api.MapPost("/basedatos/cambiar", (SolicitudBaseDatos s, CambioBaseDatos cambio, CancellationToken ct) =>
        cambio.CambiarAsync(s, ct));

    // Blocks until the host stops, serving the API and running the hosted workers.
    app.Run();
    }

    /// <summary>
    /// Replaces the splitter's two special keys with readable labels and leaves any other key
    /// unchanged.
    /// </summary>
    static string Nombre(string clave) => clave switch { DocumentSplitter.Todo => "(completo)", DocumentSplitter.Interno => "(interno)", _ => clave };

    /// <summary>
    /// The state text is Error when the result holds an error, otherwise Completado when Completo
    /// is true, and otherwise Con observaciones.
    /// </summary>
    static SpoolResumenDto Resumen(ResultadoSpool r) => new(
        r.Spool.Huella, r.Spool.SpoolName, r.Spool.OutputQueue, r.Regla, r.Documentos.Count,
        r.Enviados, r.SinCorreo, r.Rechazados,
        r.Error is not null ? "Error" : r.Completo ? "Completado" : "Con observaciones",
        r.Inicio);
}
