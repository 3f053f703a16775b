/*
 * Drives the spool workflow in cycles: EjecutarCicloAsync loads the active rules and the ready
 * spools of the configured queues, takes them oldest first, skips any whose fingerprint is
 * remembered as unmatched or already logged, and hands each matched spool to ProcesarAsync. That
 * method holds the spool unless in simulation, reads and paginates its lines, splits them into
 * documents and assigns recipients. It then renders and mails each document and applies the rule's
 * final action only when the result reports complete. Every attempt ends with a log entry written
 * in a finally block.
 */
using System.Text.RegularExpressions;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;

namespace NorveLor.Core.Procesamiento;

/// <summary>
/// Settings read here: Colas goes to the source on each cycle, LineasPorPagina to the paginator,
/// and the default address replaces recipients in simulation when the rule sets none.
/// </summary>
public sealed class OpcionesProcesamiento
{
    public string[] Colas { get; set; } = [];
    public int LineasPorPagina { get; set; } = 66;
    public int IntervaloSegundos { get; set; } = 10;
    public string CorreoSimulacionPorDefecto { get; set; } = "pruebas@empresa.example";
}

public sealed partial class SpoolProcessor
{
    private readonly ISpoolSource _origen;
    private readonly IReglaRepository _reglas;
    private readonly IRecipientResolver _destinatarios;
    private readonly IDocumentRenderer _generador;
    private readonly IEmailSender _correo;
    private readonly IProcessingLog _bitacora;
    private OpcionesProcesamiento _opciones;
    /// <summary>
    /// Fingerprints of spools for which no active rule matched. The code here only adds to it, so
    /// once skipped a spool stays skipped for the life of this instance, even if a matching rule is
    /// activated later.
    /// </summary>
    private readonly HashSet<string> _sinRegla = new();

    public SpoolProcessor(
        ISpoolSource origen,
        IReglaRepository reglas,
        IRecipientResolver destinatarios,
        IDocumentRenderer generador,
        IEmailSender correo,
        IProcessingLog bitacora,
        OpcionesProcesamiento opciones)
    {
        _origen = origen;
        _reglas = reglas;
        _destinatarios = destinatarios;
        _generador = generador;
        _correo = correo;
        _bitacora = bitacora;
        _opciones = opciones;
    }

    /// <summary>Un ciclo: detecta spoolfiles pendientes y los procesa. Devuelve cuántos se tomaron.</summary>
    public async Task<int> EjecutarCicloAsync(CancellationToken ct)
    {
        // Rules are read once per cycle, so rule edits take effect on the next call.
        var activas = await _reglas.ObtenerActivasAsync(ct);
        var pendientes = await _origen.ListarListosAsync(_opciones.Colas, ct);

        var procesados = 0;
        foreach (var spool in pendientes.OrderBy(s => s.CreatedAt))
        {
            ct.ThrowIfCancellationRequested();
            // The in-memory set is checked first, which avoids a log query for spools already
            // known to be unmatched.
            if (_sinRegla.Contains(spool.Huella))
                continue;
            if (await _bitacora.YaProcesadoAsync(spool.Huella, ct))
                continue;

            var regla = RuleMatcher.Buscar(spool, activas);
            if (regla is null)
            {
                _sinRegla.Add(spool.Huella);
                continue;
            }

            // The count includes spools whose processing failed, since the returned result is not
            // inspected.
            await ProcesarAsync(spool, regla, ct);
            procesados++;
        }

        return procesados;
    }

    /// <summary>Procesa un spool específico con una regla específica.</summary>
    public async Task<ResultadoSpool> ProcesarAsync(SpoolEntry spool, Regla regla, CancellationToken ct)
    {
        var resultado = new ResultadoSpool { Spool = spool, Regla = regla.Nombre };
        try
        {
            // Only real runs hold the spool at its source; a simulation leaves it untouched and
            // also skips the final action below.
            if (!regla.ModoSimulacion)
                await _origen.RetenerAsync(spool, ct);

            var lineas = await _origen.LeerLineasAsync(spool, ct);
            var paginas = SpoolPaginator.Paginar(lineas, _opciones.LineasPorPagina);
            var documentos = DocumentSplitter.Dividir(paginas, regla.Division);
            resultado.Documentos.AddRange(documentos);

            // Recipients are settled for every document before any rendering, so the loop below
            // only reads them.
            await AsignarDestinatariosAsync(spool, regla, documentos, ct);

            // Tokens use the spool's creation time, not the current time, so reprocessing the same
            // spool yields the same names and subjects.
            var fecha = spool.CreatedAt;
            foreach (var doc in documentos)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Sanitizing runs after expansion so characters coming from the key or spool
                    // name are replaced too; it also turns any slash written in the template into
                    // an underscore, so the name cannot point into a subfolder.
                    var nombre = Plantillas.NombreArchivoSeguro(
                        Plantillas.Expandir(regla.Salida.NombreArchivo, spool, doc.Clave, fecha));
                    // A file is produced even for documents that end up without recipients.
                    doc.RutaArchivo = await _generador.GenerarAsync(doc, regla, nombre, ct);

                    if (doc.Destinatarios.Count == 0)
                    {
                        doc.Estado = EstadoDocumento.SinCorreo;
                        continue;
                    }

                    var asunto = Plantillas.Expandir(regla.Salida.AsuntoCorreo, spool, doc.Clave, fecha);
                    var cuerpo = Plantillas.Expandir(regla.Salida.CuerpoCorreo ?? "Adjunto encontrará su documento.",
                        spool, doc.Clave, fecha);
                    // In simulation the hidden copies are dropped too, so only the test address
                    // gets the mail.
                    IReadOnlyList<string> ocultos =
                        regla.ModoSimulacion ? [] : Separar(regla.Destinatario.CopiaOculta);
                    await _correo.EnviarAsync(
                        new MensajeCorreo(doc.Destinatarios, ocultos, asunto, cuerpo, [doc.RutaArchivo]), ct);

                    doc.Estado = regla.ModoSimulacion ? EstadoDocumento.Simulado : EstadoDocumento.Enviado;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failure in one document marks only that document as rejected and the loop
                    // continues with the next; cancellation is excluded by the filter and
                    // propagates.
                    doc.Estado = EstadoDocumento.Rechazado;
                    doc.Error = ex.Message;
                }
            }

            // For AccionFinal values other than Borrar or MoverCola the switch has no case, so the
            // spool is left where it is.
            if (resultado.Completo && !regla.ModoSimulacion)
            {
                switch (regla.AlTerminar.SiTodoBien)
                {
                    case AccionFinal.Borrar:
                        await _origen.BorrarAsync(spool, ct);
                        break;
                    case AccionFinal.MoverCola:
                        // A blank target queue makes MoverCola do nothing.
                        if (!string.IsNullOrWhiteSpace(regla.AlTerminar.ColaProcesados))
                            await _origen.MoverAsync(spool, regla.AlTerminar.ColaProcesados!, ct);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Errors outside the per-document handler, such as holding or reading the spool or
            // assigning recipients, are recorded on the whole result.
            resultado.Error = ex.Message;
        }
        finally
        {
            resultado.Fin = DateTime.Now;
            // CancellationToken.None lets the entry be written even when the run was cancelled; a
            // cancellation exception then continues past the finally block to the caller.
            await _bitacora.RegistrarAsync(resultado, CancellationToken.None);
        }

        return resultado;
    }

    /// <summary>
    /// Fills each document's recipient list according to the rule's method, then trims, validates
    /// and dedupes it and applies the fallback and simulation overrides to every document.
    /// </summary>
    private async Task AsignarDestinatariosAsync(
        SpoolEntry spool, Regla regla, IReadOnlyList<SpoolDocument> docs, CancellationToken ct)
    {
        var cfg = regla.Destinatario;
        switch (cfg.Metodo)
        {
            case MetodoDestinatario.CorreoFijo:
                foreach (var d in docs)
                    d.Destinatarios.AddRange(Separar(cfg.CorreosFijos));
                break;

            case MetodoDestinatario.UsuarioAs400:
            case MetodoDestinatario.PorCola:
            {
                // One lookup key serves the whole spool, so every document gets the same
                // addresses; if the resolver returns nothing for that key, the lists stay empty.
                var clave = cfg.Metodo == MetodoDestinatario.UsuarioAs400 ? spool.User : spool.OutputQueue;
                var resueltos = await _destinatarios.ResolverAsync(cfg, [clave], ct);
                if (resueltos.TryGetValue(clave, out var correos))
                    foreach (var d in docs)
                        d.Destinatarios.AddRange(correos);
                break;
            }

            case MetodoDestinatario.BuscarEnTabla:
            case MetodoDestinatario.BuscarEnDirectorio:
            {
                // Keys starting with an underscore are not looked up, and duplicates are removed
                // so each distinct key is resolved once; documents sharing a key receive the same
                // addresses.
                var claves = docs.Select(d => d.Clave).Where(c => !c.StartsWith('_')).Distinct().ToArray();
                var resueltos = await _destinatarios.ResolverAsync(cfg, claves, ct);
                foreach (var d in docs)
                    if (resueltos.TryGetValue(d.Clave, out var correos))
                        d.Destinatarios.AddRange(correos);
                break;
            }

            case MetodoDestinatario.IndicadoPorRpg:
            {
                // El programa que produce el spool debe indicar el correo: en los datos de usuario
                // del spoolfile (parámetro MAIL(...)) o en una línea de control dentro del propio spool.
                var porUsuario = ExtraerMail(spool.UserDefinedData);
                foreach (var d in docs)
                {
                    // The first line of the document whose control marker yields at least one
                    // address wins; FirstOrDefault gives null when none does, and the addresses
                    // from the spool's user data are used instead.
                    var porLinea = d.Paginas
                        .SelectMany(p => p.Lineas)
                        .Select(l => ExtraerLineaControl(l))
                        .FirstOrDefault(x => x.Count > 0);
                    d.Destinatarios.AddRange(porLinea ?? porUsuario);
                }
                break;
            }
        }

        foreach (var d in docs)
        {
            // Trimming comes before validation and duplicates ignore case, so the same address
            // written with spaces and in different case, plus an entry without an @, reduce to one
            // entry.
            var limpios = d.Destinatarios
                .Select(x => x.Trim())
                .Where(EsCorreoValido)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            d.Destinatarios.Clear();
            d.Destinatarios.AddRange(limpios);

            // The fallback applies only when no valid address remains, and its entries are not
            // validated.
            if (d.Destinatarios.Count == 0 && !string.IsNullOrWhiteSpace(cfg.CorreoRespaldo))
                d.Destinatarios.AddRange(Separar(cfg.CorreoRespaldo));

            // Simulation replaces only non-empty lists, so a document without recipients still
            // ends as SinCorreo instead of going to the test address.
            if (regla.ModoSimulacion && d.Destinatarios.Count > 0)
            {
                d.Destinatarios.Clear();
                d.Destinatarios.AddRange(Separar(regla.CorreoSimulacion ?? _opciones.CorreoSimulacionPorDefecto));
            }
        }
    }

    /// <summary>
    /// Splits on semicolons or commas, trimming and dropping empty pieces, so two entries followed
    /// by a trailing comma give two items; null or blank input gives none.
    /// </summary>
    public static IReadOnlyList<string> Separar(string? lista) =>
        string.IsNullOrWhiteSpace(lista)
            ? []
            : lista.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Requires exactly one @, at least one dot after it, and no whitespace, commas or semicolons;
    /// a value with no dot after the @ fails.
    /// </summary>
    public static bool EsCorreoValido(string correo) => CorreoRegex().IsMatch(correo);

    /// <summary>Extrae un correo del campo de datos de usuario del spoolfile (convención MAIL(...)).</summary>
    public static IReadOnlyList<string> ExtraerMail(string usrdfndta)
    {
        if (string.IsNullOrWhiteSpace(usrdfndta))
            return [];
        // Only the first MAIL(...) is read, up to its first closing parenthesis, and its content
        // is split like any list, so two semicolon-separated entries yield two items.
        var m = MailAtributoRegex().Match(usrdfndta);
        return m.Success ? Separar(m.Groups[1].Value) : [];
    }

    /// <summary>Extrae un correo de una línea de control que el programa registra en el spool.</summary>
    public static IReadOnlyList<string> ExtraerLineaControl(string linea)
    {
        // The capture after MAIL= stops lazily at ;CC=, whitespace or end of line, so only the
        // addresses before ;CC= are taken and the CC part is ignored.
        var m = LineaControlRegex().Match(linea);
        return m.Success ? Separar(m.Groups[1].Value) : [];
    }

    [GeneratedRegex(@"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$")]
    private static partial Regex CorreoRegex();
    [GeneratedRegex(@"MAIL\(([^)]*)\)", RegexOptions.IgnoreCase)]
    private static partial Regex MailAtributoRegex();
    [GeneratedRegex(@"##DRAVONIX\s+MAIL=([^\s]+?)(?:;CC=|\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex LineaControlRegex();
}
