/*
 * Reads and manages spooled files on an IBM i entirely through SQL, over connections opened by the
 * options object. ListarListosAsync lists READY entries of the given output queues, oldest first.
 * LeerLineasAsync reads one entry's text through a configurable table function. The hold, release,
 * delete and move operations build CL commands and run them through QSYS2.QCMDEXC. Each operation
 * opens and disposes its own connection, and names are checked against a regex before they are
 * interpolated into SQL or CL; static ProbarAsync is a standalone connectivity check that returns
 * a user-facing message.
 */
using System.Data;
using System.Data.Common;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;

namespace NorveLor.Infrastructure.Ibmi;

/// <summary>
/// Implementación de <see cref="ISpoolSource"/> contra un IBM i usando los servicios
/// <c>QSYS2.OUTPUT_QUEUE_ENTRIES</c>, <c>QSYS2.OUTPUT_QUEUE_INFO</c> y una función de tabla
/// configurable para leer los datos del spool, todo por SQL.
/// </summary>
public sealed partial class IbmiSpoolSource : ISpoolSource
{
    private readonly IOptions<IbmiOptions> _opciones;
    private readonly ILogger<IbmiSpoolSource> _log;

    public IbmiSpoolSource(IOptions<IbmiOptions> opciones, ILogger<IbmiSpoolSource> log)
    {
        _opciones = opciones;
        _log = log;
    }

    /// <summary>
    /// Runs once before the type is first used, so the static ProbarAsync gets the extra code pages
    /// too, not only instances.
    /// </summary>
    static IbmiSpoolSource()
    {
        // Sin esto, .NET no conoce los codepages legacy (CCSID 37, 273...).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private IbmiOptions Opciones => _opciones.Value;

    /// <summary>
    /// ToArray validates every queue name before any connection is opened, so one bad name throws
    /// ArgumentException and nothing is queried; an empty input returns an empty list without
    /// touching the server.
    /// </summary>
    public async Task<IReadOnlyList<SpoolEntry>> ListarListosAsync(
        IEnumerable<string> colas, CancellationToken ct)
    {
        var qs = colas.Select(Validar).ToArray();
        if (qs.Length == 0)
            return [];

        var c = Opciones;
        string sql = $"""
            SELECT {c.Txt("JOB_NAME", 28)}, {c.Txt("SPOOLED_FILE_NAME", 10)}, FILE_NUMBER,
                   {c.Txt("OUTPUT_QUEUE_NAME", 10)}, {c.Txt("OUTPUT_QUEUE_LIBRARY_NAME", 10)},
                   {c.Txt("USER_NAME", 10)}, {c.Txt("USER_DATA", 10)}, {c.Txt("USER_DEFINED_DATA", 255)},
                   {c.Txt("FORM_TYPE", 10)}, TOTAL_PAGES, CREATE_TIMESTAMP, {c.Txt("STATUS", 15)}
            FROM QSYS2.OUTPUT_QUEUE_ENTRIES
            WHERE OUTPUT_QUEUE_NAME IN ({Lista(qs)}) AND STATUS = 'READY'
            ORDER BY CREATE_TIMESTAMP
            """;

        // The query is built before the connection is opened, so validation failures never cost a
        // round trip.
        await using var cn = await Opciones.AbrirAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;

        var resultado = new List<SpoolEntry>();
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            // Ordinals must follow the SELECT order. Columns 0, 1, 3, 4 and 11 are assumed
            // non-null. Numeric nulls become 0 through Entero, while a null timestamp in column 10
            // is not handled.
            resultado.Add(new SpoolEntry(
                Txt(rd, 0)!,
                Txt(rd, 1)!,
                Entero(rd, 2),
                Txt(rd, 3)!,
                Txt(rd, 4)!,
                Txt(rd, 5),
                Txt(rd, 6),
                Txt(rd, 7),
                Txt(rd, 8),
                Entero(rd, 9),
                Convert.ToDateTime(rd.GetValue(10)),
                Txt(rd, 11)!));
        }
        return resultado;
    }

    public async Task<IReadOnlyList<string>> LeerLineasAsync(SpoolEntry s, CancellationToken ct)
    {
        // The function must look like LIBRARY.NAME, for example MYLIB.SPOOLDATA; it is uppercased
        // before interpolation. The job and spool names are validated and quoted, and FileNumber
        // is an int, so it goes in unquoted.
        string funcion = ValidarFuncion(Opciones.FuncionDatosSpool);
        string sql = $"""
            SELECT {Opciones.Txt("SPOOLED_DATA", 400)}
            FROM TABLE({funcion}(JOB_NAME => {Literal(ValidarJob(s.JobName))},
                                 SPOOLED_FILE_NAME => {Literal(Validar(s.SpoolName))},
                                 SPOOLED_FILE_NUMBER => {s.FileNumber}))
            ORDER BY ORDINAL_POSITION
            """;

        await using var cn = await Opciones.AbrirAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;

        // Capacity assumes 66 lines per page: 3 pages reserve 198 entries, and 0 pages still
        // reserve 66.
        var lineas = new List<string>(Math.Max(s.TotalPages, 1) * 66);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        // Rows come ordered by ORDINAL_POSITION, and null rows become empty strings, so every row
        // keeps its line position.
        while (await rd.ReadAsync(ct))
            lineas.Add(rd.IsDBNull(0) ? "" : Convert.ToString(rd.GetValue(0)) ?? "");

        _log.LogInformation("Leídas {Lineas} líneas de {Spool} ({Job})", lineas.Count, s.SpoolName, s.JobName);
        return lineas;
    }

    /// <summary>
    /// Hold, release and delete differ only in the CL verb; the spooled file is identified the same
    /// way by Id.
    /// </summary>
    public Task RetenerAsync(SpoolEntry s, CancellationToken ct)
        => ComandoAsync("HLDSPLF " + Id(s), ct);

    public Task LiberarAsync(SpoolEntry s, CancellationToken ct)
        => ComandoAsync("RLSSPLF " + Id(s), ct);

    public Task BorrarAsync(SpoolEntry s, CancellationToken ct)
        => ComandoAsync("DLTSPLF " + Id(s), ct);

    /// <summary>
    /// The target queue is resolved in the entry's current queue library, not in any library the
    /// caller chooses.
    /// </summary>
    public Task MoverAsync(SpoolEntry s, string cola, CancellationToken ct)
        => ComandoAsync($"CHGSPLFA {Id(s)} OUTQ({Validar(s.OutputQueueLibrary)}/{Validar(cola)})", ct);

    /// <summary>
    /// Produces text such as FILE(QSYSPRT) JOB(123456/QUSER/QPADEV0001) SPLNBR(2), with each name
    /// validated and uppercased.
    /// </summary>
    private static string Id(SpoolEntry s)
        => $"FILE({Validar(s.SpoolName)}) JOB({ValidarJob(s.JobName)}) SPLNBR({s.FileNumber})";

    private async Task ComandoAsync(string comando, CancellationToken ct)
    {
        await using var cn = await Opciones.AbrirAsync(ct);
        await using var cmd = cn.CreateCommand();
        // The whole command becomes one SQL string literal, so any quote inside it is doubled by
        // Literal.
        cmd.CommandText = "CALL QSYS2.QCMDEXC(" + Literal(comando) + ")";
        await cmd.ExecuteNonQueryAsync(ct);
        // The command is logged only after it succeeds; a failure propagates to the caller without
        // this log line.
        _log.LogInformation("AS/400: {Comando}", comando);
    }

    /// <summary>
    /// Sondea en dos pasos:
    /// 1) que los puertos de los host servers respondan por TCP;
    /// 2) la conexión, las credenciales y las colas indicadas.
    /// </summary>
    public static async Task<(bool Ok, string Mensaje)> ProbarAsync(
        IbmiOptions cfg, IReadOnlyList<string> colas, CancellationToken ct)
    {
        // At least a host name or a full connection string is required; with only a connection
        // string, the TCP probe is skipped.
        if (string.IsNullOrWhiteSpace(cfg.Sistema) && string.IsNullOrWhiteSpace(cfg.ConnectionString))
            return (false, "Indica la IP o el nombre del AS/400.");

        if (!string.IsNullOrWhiteSpace(cfg.Sistema))
        {
            // Con ODBC solo se sondea el puerto configurado; sin ODBC también el server mapper (449).
            var puertos = cfg.UsaOdbc ? new[] { cfg.Puerto } : new[] { 449, cfg.Puerto };
            // Non-positive ports are dropped and duplicates removed, so a configured Puerto of 449
            // is probed only once.
            foreach (int puerto in puertos.Where(p => p > 0).Distinct())
            {
                string servicio = puerto == 449 ? "server mapper del IBM i" : "servidor de base de datos del IBM i";
                try
                {
                    using var tcp = new TcpClient();
                    // The 8-second limit is linked to the caller's token. A timeout is caught by
                    // the filter below and reported as no connection, while the caller's own
                    // cancellation propagates.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(8));
                    await tcp.ConnectAsync(cfg.Sistema.Trim(), puerto, cts.Token);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    return (false,
                        $"No hay conexión con {cfg.Sistema}:{puerto} ({servicio}). " +
                        $"Revisa la IP, que los host servers estén activos (STRHOSTSVR) " +
                        $"y que ningún firewall lo bloquee. ({ex.Message})");
                }
            }
        }

        try
        {
            await using var cn = await cfg.AbrirAsync(ct);
            // Blank entries are dropped here, before validation.
            string[] qs = colas.Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).ToArray();

            if (qs.Length == 0)
                return (true, $"Conectado a {cfg.Sistema}. Indica al menos una cola de salida a vigilar.");

            // An invalid name throws ArgumentException, which the catch below turns into the
            // generic "No se pudo conectar" message.
            foreach (string q in qs) Validar(q); // falla aquí con un mensaje claro si alguna no es válida

            var encontradas = new List<string>();
            // One COUNT per queue, matching by name in any library.
            foreach (string q in qs)
            {
                await using var cmd = cn.CreateCommand();
                cmd.CommandText = $"SELECT COUNT(*) FROM QSYS2.OUTPUT_QUEUE_INFO WHERE OUTPUT_QUEUE_NAME = {Literal(q)}";
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) > 0)
                    encontradas.Add(q);
            }
            var noVistas = qs.Except(encontradas, StringComparer.OrdinalIgnoreCase).ToList();

            await using var total = cn.CreateCommand();
            total.CommandText =
                $"SELECT COUNT(*) FROM QSYS2.OUTPUT_QUEUE_ENTRIES WHERE OUTPUT_QUEUE_NAME IN ({Lista(qs)}) AND STATUS = 'READY'";
            // The READY count covers every requested name, including queues that were not found.
            int ready = Convert.ToInt32(await total.ExecuteScalarAsync(ct));

            // Muestra de algunos spools listos para detectar caracteres mal convertidos.
            var muestra = new List<string>();
            // At most three names are sampled; a '?' in any of them is taken as a sign of wrong
            // character conversion.
            await using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText =
                    $"SELECT {cfg.Txt("SPOOLED_FILE_NAME", 10)}, {cfg.Txt("USER_NAME", 10)}, {cfg.Txt("USER_DATA", 10)}\n" +
                    $"FROM QSYS2.OUTPUT_QUEUE_ENTRIES\n" +
                    $"WHERE OUTPUT_QUEUE_NAME IN ({Lista(qs)}) AND STATUS = 'READY'\n" +
                    "FETCH FIRST 3 ROWS ONLY";
                await using var rd = await cmd.ExecuteReaderAsync(ct);
                while (await rd.ReadAsync(ct))
                    muestra.Add($"{Txt(rd, 0)} ({Txt(rd, 1)}/{Txt(rd, 2)})");
            }

            string mensaje =
                $"Conectado a {cfg.Sistema} con el usuario {cfg.Usuario.ToUpperInvariant()}. " +
                $"Colas encontradas: {(encontradas.Count == 0 ? "ninguna" : string.Join(", ", encontradas))}.";

            if (noVistas.Count > 0)
                mensaje += $" No existen: {string.Join(", ", noVistas)}.";

            mensaje += $" Spools listos ahora: {ready}.";

            if (muestra.Count > 0)
            {
                mensaje += $" Ejemplos: {string.Join(", ", muestra)}.";
                // This check makes the result fail even when every queue exists.
                if (muestra.Any(m => m.Contains('?')))
                    return (false, $"{mensaje} Los nombres no se leen bien: cambia el CCSID en Opciones avanzadas (prueba 37 o 284).");
            }

            // Success requires every requested queue to have been found.
            return (noVistas.Count == 0, mensaje);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Checks run in order and the first match wins; a message containing both "IM002" and
            // "password" is reported as a missing driver.
            string m = ex.Message;

            if (m.Contains("libodbc"))
                return (false, "El controlador ODBC no está disponible en este servidor. Usa el controlador Integrado (no requiere instalar nada).");

            if (m.Contains("IM002") || m.Contains("Data source name not found", StringComparison.OrdinalIgnoreCase))
                return (false, $"El driver ODBC \"{cfg.Driver}\" no está instalado. Usa el controlador Integrado (no requiere instalar nada).");

            if (m.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("contraseña", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("CPF22E2") || m.Contains("security", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("SECCHK"))
                return (false, $"El AS/400 rechazó el usuario o la contraseña: {m}");

            if (m.Contains("CCSID", StringComparison.OrdinalIgnoreCase))
                return (false, $"Problema con el juego de caracteres (CCSID {cfg.Ccsid}): {m}. Prueba 37 o 284 en Opciones avanzadas.");

            return (false, $"No se pudo conectar: {m}");
        }
    }

    /// <summary>
    /// Trims values and keeps null as null, so optional columns stay distinguishable from empty
    /// text.
    /// </summary>
    private static string? Txt(DbDataReader rd, int i)
        => rd.IsDBNull(i) ? null : Convert.ToString(rd.GetValue(i))?.Trim();

    /// <summary>
    /// A null numeric column yields 0, which LeerLineasAsync's capacity estimate also tolerates.
    /// </summary>
    private static int Entero(DbDataReader rd, int i)
        => rd.IsDBNull(i) ? 0 : Convert.ToInt32(rd.GetValue(i));

    /// <summary>Literal SQL escapando la comilla simple.</summary>
    public static string Literal(string valor) => "'" + valor.Replace("'", "''") + "'";

    /// <summary>Lista de literales SQL separada por comas.</summary>
    private static string Lista(IEnumerable<string> valores) => string.Join(",", valores.Select(Literal));

    // Validación de nombres que se interpolan en SQL y en comandos CL.
    [GeneratedRegex(@"^[A-Za-z$#@][A-Za-z0-9$#@_.]{0,9}$")]
    private static partial Regex NombreObjetoRegex();
    /// <summary>
    /// Accepts number/user/name, for example 123456/QUSER/QPADEV0001, with exactly six digits and
    /// parts of 1 to 10 characters.
    /// </summary>
    [GeneratedRegex(@"^\d{6}/[A-Za-z0-9$#@_.]{1,10}/[A-Za-z0-9$#@_.]{1,10}$")]
    private static partial Regex JobRegex();
    /// <summary>
    /// Library part up to 10 characters and function part up to 128; neither part may contain a
    /// further dot.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z$#@][A-Za-z0-9$#@_]{0,9}\.[A-Za-z$#@][A-Za-z0-9$#@_]{0,127}$")]
    private static partial Regex FuncionRegex();

    /// <summary>
    /// Matching runs on the trimmed value, but the error message shows the raw input; lowercase
    /// input is accepted and returned uppercased.
    /// </summary>
    private static string Validar(string nombre)
    {
        if (!NombreObjetoRegex().IsMatch(nombre.Trim()))
            throw new ArgumentException($"Nombre de objeto IBM i no válido: '{nombre}'");
        return nombre.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Same trim, match and uppercase steps as Validar, using the job pattern.
    /// </summary>
    private static string ValidarJob(string job)
    {
        if (!JobRegex().IsMatch(job.Trim()))
            throw new ArgumentException($"Nombre de trabajo no válido: '{job}'");
        return job.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Same trim, match and uppercase steps, using the LIBRARY.NAME pattern.
    /// </summary>
    private static string ValidarFuncion(string funcion)
    {
        if (!FuncionRegex().IsMatch(funcion.Trim()))
            throw new ArgumentException($"Función de datos del spool no válida: '{funcion}'");
        return funcion.Trim().ToUpperInvariant();
    }
}
