/*
 * Integration tests for the IBM i spool source, run against a PostgreSQL-based substitute that a
 * shell script starts. The IbmiEnMarcha fixture starts it once per class and creates the clients
 * table. Helpers insert queues, spools with their lines and clients straight into the substitute's
 * catalog tables, then read back where a spool ended up. Each test drives either an in-process
 * Composicion wired to IbmiSpoolSource or a running service over HTTP, covering connection probes,
 * a full cycle with SQL recipient lookup, end-of-job actions, reprocessing and preview. Every test
 * uses unique queue, job and client names, so the shared tables don't mix results.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;
using NorveLor.Infrastructure.Ibmi;

namespace NorveLor.Tests.Ibmi;

/// <summary>
/// Arranca una vez el IBM i sustituto (stubs/ibmi/iniciar.sh, PostgreSQL en 127.0.0.1:5433) y
/// prepara la tabla de clientes QGPL.CLIENTES que leen las reglas por SQL.
/// </summary>
public sealed class IbmiEnMarcha
{
    /// <summary>
    /// Used only by the tests to seed and inspect the substitute; it names the same host, port and
    /// database that the service options below point at.
    /// </summary>
    public const string Postgres = "Host=127.0.0.1;Port=5433;Username=ibmi;Password=ibmi;Database=ibmi";

    public IbmiEnMarcha()
    {
        // Walks up from the test binary folder until the solution file appears, to find the stubs
        // folder whatever the build output path.
        var raiz = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(raiz.FullName, "NorveLor.slnx")))
            raiz = raiz.Parent!;
        var inicio = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        inicio.ArgumentList.Add(Path.Combine(raiz.FullName, "stubs", "ibmi", "iniciar.sh"));
        using var p = Process.Start(inicio)!;
        // Stderr is read asynchronously while stdout is drained synchronously, so neither pipe
        // fills and stalls the script before WaitForExit.
        var error = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException("iniciar.sh falló: " + error.Result);
        // IF NOT EXISTS keeps this repeatable when the substitute is already running with data
        // from an earlier run.
        SqlAsync("CREATE SCHEMA IF NOT EXISTS qgpl; CREATE TABLE IF NOT EXISTS qgpl.clientes " +
                 "(clave varchar(10) PRIMARY KEY, correo varchar(200))").GetAwaiter().GetResult();
    }

    /// <summary>
    /// Opens a new connection for each statement. Values bind positionally in the order given, to
    /// $1, $2 and so on. Returns the first column of the first row, or null when no row comes back.
    /// </summary>
    public static async Task<object?> SqlAsync(string sql, params object[] valores)
    {
        await using var cn = new NpgsqlConnection(Postgres);
        await cn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, cn);
        foreach (var v in valores)
            cmd.Parameters.Add(new NpgsqlParameter { Value = v });
        return await cmd.ExecuteScalarAsync();
    }
}

/// <summary>
/// The fixture parameter is unused; it only makes xUnit create the shared IbmiEnMarcha before these
/// tests.
/// </summary>
public sealed class IbmiTests(IbmiEnMarcha _) : IClassFixture<IbmiEnMarcha>
{
    /// <summary>
    /// Lookup query in the form a rule stores it. Its unquoted upper-case names reach qgpl.clientes
    /// because PostgreSQL folds unquoted identifiers to lower case.
    /// </summary>
    private const string Consulta = "SELECT CLAVE, CORREO FROM QGPL.CLIENTES WHERE CLAVE IN (@claves)";
    private static readonly DivisionRegla PorCliente = new() { Linea = 1, DesdeColumna = 9, HastaColumna = 18 };

    /// <summary>
    /// Command-line overrides that point a started service's IBM i options at the substitute.
    /// </summary>
    private static readonly string[] Servicio =
    [
        "--Ibmi:Sistema=127.0.0.1", "--Ibmi:Usuario=ibmi", "--Ibmi:Clave=ibmi",
        "--Ibmi:OpcionesAdicionales=Port=5433;Database=ibmi",
    ];

    /// <summary>Nombre único de cola, trabajo o cliente (10 caracteres), para no pisar otras pruebas.</summary>
    private static string Nombre(string prefijo) =>
        prefijo + Guid.NewGuid().ToString("N")[..(10 - prefijo.Length)].ToUpperInvariant();

    /// <summary>
    /// Registers an output queue in library QGPL; without this row the connection probe reports the
    /// queue as missing.
    /// </summary>
    private static Task ColaAsync(string cola) =>
        IbmiEnMarcha.SqlAsync("INSERT INTO qsys2.output_queue_info VALUES ($1, 'QGPL')", cola);

    private static Task ClienteAsync(string clave, string correo) =>
        IbmiEnMarcha.SqlAsync("INSERT INTO qgpl.clientes VALUES ($1, $2)", clave, correo);

    /// <summary>Deja un spool en la cola; sus líneas se insertan del final al principio.</summary>
    private static async Task<string> SpoolAsync(string cola, string estado, params string[] lineas)
    {
        // Job name in qualified form: a random six-digit number, user PRUEBA and a unique job
        // name, so each spool has its own key in the line table.
        var trabajo = $"{Random.Shared.Next(1_000_000):D6}/PRUEBA/{Nombre("J")}";
        await IbmiEnMarcha.SqlAsync(
            "INSERT INTO qsys2.output_queue_entries (job_name, spooled_file_name, file_number, output_queue_name, " +
            "output_queue_library_name, user_name, user_data, total_pages, status) " +
            "VALUES ($1, 'FACTURA', 1, $2, 'QGPL', 'PRUEBA', 'FACT', 1, $3)", trabajo, cola, estado);
        // Lines go in last-to-first, so the expected page order only holds if the source sorts by
        // line number rather than by insertion order.
        for (var i = lineas.Length - 1; i >= 0; i--)
            await IbmiEnMarcha.SqlAsync("INSERT INTO systools.spooled_file_lines VALUES ($1, 'FACTURA', 1, $2, $3)",
                trabajo, i + 1, lineas[i]);
        return trabajo;
    }

    /// <summary>"COLA/ESTADO" del spool en el IBM i, o "-" si ya no está (ni sus líneas).</summary>
    private static async Task<string> DondeEstaAsync(string trabajo) =>
        (string?)await IbmiEnMarcha.SqlAsync(
            "SELECT output_queue_name || '/' || status FROM qsys2.output_queue_entries WHERE job_name = $1", trabajo)
        ?? ((long)(await IbmiEnMarcha.SqlAsync(
            "SELECT count(*) FROM systools.spooled_file_lines WHERE job_name = $1", trabajo))! == 0 ? "-" : "líneas");

    /// <summary>Procesamiento unido como en Program, con el origen IBM i sobre el sustituto.</summary>
    private static Composicion ConIbmi(string cola)
    {
        // Built through the same factory Program uses. Only the connection values differ, and the
        // user is given in upper case, which the probe message echoes.
        var c = new Composicion(x =>
        {
            (x.Ibmi.Sistema, x.Ibmi.Usuario, x.Ibmi.Clave) = ("127.0.0.1", "IBMI", "ibmi");
            x.Ibmi.OpcionesAdicionales = "Port=5433;Database=ibmi";
            return new IbmiSpoolSource(Options.Create(x.Ibmi), NullLogger<IbmiSpoolSource>.Instance);
        });
        c.Opciones.Colas = [cola];
        // Two lines per page, so every "CLIENTE x" line and the data line after it form one page.
        c.Opciones.LineasPorPagina = 2;
        return c;
    }

    /// <summary>
    /// Rule limited to one queue that splits by client name; its recipient method varies per test.
    /// </summary>
    private static Regla ReglaDe(string cola, DestinatarioRegla destinatario) => new()
    {
        Nombre = "ibmi " + cola, Condiciones = new() { Cola = cola }, Division = PorCliente, Destinatario = destinatario,
    };

    /// <summary>
    /// Settings as the configuration endpoint receives them, with the substitute's extra options;
    /// only the queue list and the port vary.
    /// </summary>
    private static ConfigAs400Dto Config(string colas, int puerto = 8471) => new(
        true, "PG", "127.0.0.1", puerto, "ibmi", "ibmi", false, "", "Port=5433;Database=ibmi", "", colas, 2, 66);

    [Fact]
    public async Task Prueba_de_conexion_ve_colas_y_listos_y_con_as400_la_licencia_frena_el_ciclo()
    {
        var (cola, falta) = (Nombre("Q"), Nombre("N"));
        await ColaAsync(cola);
        // Two READY spools and one HELD spool: the probe must count only the two ready ones.
        var listo = await SpoolAsync(cola, "READY", "A");
        await SpoolAsync(cola, "READY", "B");
        await SpoolAsync(cola, "HELD", "C");
        // Takes a free port from the OS and closes it at once, so a connection attempt there is
        // refused.
        var cerrado = new TcpListener(IPAddress.Loopback, 0);
        cerrado.Start();
        var puerto = ((IPEndPoint)cerrado.LocalEndpoint).Port;
        cerrado.Stop();
        await using var s = await ServicioEnMarcha.IniciarAsync();

        async Task<ResultadoPruebaDto> Probar(ConfigAs400Dto d) =>
            (await (await s.Http.PostAsJsonAsync("api/configuracion/as400/probar", d, Json.Opciones))
                .Content.ReadFromJsonAsync<ResultadoPruebaDto>(Json.Opciones))!;

        var ok = await Probar(Config(cola));
        Assert.True(ok.Ok, ok.Mensaje);
        Assert.StartsWith($"Conectado a 127.0.0.1 con el usuario IBMI. Colas encontradas: {cola}. Spools listos ahora: 2. " +
                          "Ejemplos: FACTURA (PRUEBA/FACT), FACTURA (PRUEBA/FACT).", ok.Mensaje);
        // A missing queue makes the probe fail, yet the message still lists the found queue and
        // the ready count.
        var sinCola = await Probar(Config($"{cola}, {falta}"));
        Assert.False(sinCola.Ok);
        Assert.Contains($"Colas encontradas: {cola}. No existen: {falta}. Spools listos ahora: 2.", sinCola.Mensaje);
        var sinPuerto = await Probar(Config(cola, puerto));
        Assert.False(sinPuerto.Ok);
        Assert.StartsWith($"No hay conexión con 127.0.0.1:{puerto} (servidor de base de datos del IBM i).", sinPuerto.Mensaje);

        (await s.Http.PutAsJsonAsync("api/configuracion/as400", Config(cola), Json.Opciones)).EnsureSuccessStatusCode();
        // Saving the AS/400 settings puts the cycle under the licence check. The test waits for
        // SinLicencia and then checks that the ready spool was left untouched in its queue.
        await s.EsperarAsync(async () => (await s.LeerAsync<EstadoServicioDto>("api/estado")).SinLicencia,
            "la licencia no frenó el ciclo con el AS/400");
        Assert.Equal(("AS/400", $"{cola}/READY"), ((await s.LeerAsync<EstadoServicioDto>("api/estado")).Origen, await DondeEstaAsync(listo)));
    }

    [Fact]
    public async Task Ciclo_toma_los_listos_de_su_cola_lee_en_orden_busca_correos_por_sql_y_borra()
    {
        var (cola, k1, k2) = (Nombre("Q"), Nombre("C"), Nombre("C"));
        // The "; " between addresses is stored as given; the expected document recipients below
        // show it normalised to "a;b".
        await ClienteAsync(k1, "a@x.example; b@x.example");
        await ClienteAsync(k2, "c@x.example");
        // Six lines at two per page give three pages, keyed k1, k1, k2. So k1 becomes one document
        // of 2 pages and k2 one of 1 page.
        var listo = await SpoolAsync(cola, "READY", "CLIENTE " + k1, "uno", "CLIENTE " + k1, "dos", "CLIENTE " + k2, "tres");
        var retenido = await SpoolAsync(cola, "HELD", "CLIENTE " + k1);
        var otraCola = await SpoolAsync(Nombre("Q"), "READY", "CLIENTE " + k1);
        using var c = ConIbmi(cola);
        var regla = ReglaDe(cola, new() { Metodo = MetodoDestinatario.BuscarEnTabla, ConsultaSql = Consulta });
        regla.AlTerminar.SiTodoBien = AccionFinal.Borrar;
        await c.Reglas.GuardarAsync(regla, default);

        // The held spool and the spool in another queue are not taken, so exactly one spool is
        // processed.
        Assert.Equal(1, await c.Procesador.EjecutarCicloAsync(default));

        var r = Assert.Single(await c.Bitacora.RecientesAsync(10, default));
        Assert.Equal((listo, null), (r.Spool.JobName, r.Error));
        var fila = (await c.Bitacora.SpoolAsync(r.Spool.Huella, default))!;
        Assert.Equal($"{k1}:2:a@x.example;b@x.example:Enviado|{k2}:1:c@x.example:Enviado",
            string.Join("|", fila.Documentos.OrderBy(d => d.Id).Select(d => $"{d.Clave}:{d.Paginas}:{d.Destinatarios}:{d.Estado}")));
        // Borrar removes both the queue entry and the lines, so the lookup returns "-". The held
        // spool stays where it was.
        Assert.Equal(("-", $"{cola}/HELD"), (await DondeEstaAsync(listo), await DondeEstaAsync(retenido)));
        Assert.EndsWith("/READY", await DondeEstaAsync(otraCola));
    }

    /// <summary>
    /// Retener holds the spool in its own queue. MoverCola moves it held to the destination queue.
    /// When the destination queue does not exist, the move error is logged and the spool stays held
    /// in its origin.
    /// </summary>
    [Theory]
    [InlineData(AccionFinal.Retener, true, "ORIGEN/HELD", null)]
    [InlineData(AccionFinal.MoverCola, true, "DESTINO/HELD", null)]
    [InlineData(AccionFinal.MoverCola, false, "ORIGEN/HELD", "P0001: Output queue QGPL/DESTINO not found")]
    public async Task Al_terminar_el_spool_queda_retenido_o_pasa_a_la_cola_de_procesados(
        AccionFinal accion, bool destinoExiste, string esperado, string? error)
    {
        var (cola, destino) = (Nombre("Q"), Nombre("P"));
        if (destinoExiste)
            await ColaAsync(destino);
        var trabajo = await SpoolAsync(cola, "READY", "CLIENTE X");
        using var c = ConIbmi(cola);
        var regla = ReglaDe(cola, new() { Metodo = MetodoDestinatario.CorreoFijo, CorreosFijos = "a@x.example" });
        regla.AlTerminar = new() { SiTodoBien = accion, ColaProcesados = destino };
        await c.Reglas.GuardarAsync(regla, default);

        await c.Procesador.EjecutarCicloAsync(default);

        var r = Assert.Single(await c.Bitacora.RecientesAsync(10, default));
        Assert.Equal(esperado.Replace("ORIGEN", cola).Replace("DESTINO", destino), await DondeEstaAsync(trabajo));
        Assert.Equal(error?.Replace("DESTINO", destino), r.Error);
    }

    [Fact]
    public async Task Reprocesar_libera_el_spool_en_el_ibmi_y_sin_spool_no_borra_el_registro()
    {
        var cola = Nombre("Q");
        var (t1, t2) = (await SpoolAsync(cola, "READY", "UNO"), await SpoolAsync(cola, "READY", "DOS"));
        using var c = ConIbmi(cola);
        await c.Reglas.GuardarAsync(ReglaDe(cola, new() { Metodo = MetodoDestinatario.CorreoFijo, CorreosFijos = "a@x.example" }), default);
        Assert.Equal(2, await c.Procesador.EjecutarCicloAsync(default));
        var huellas = (await c.Bitacora.RecientesAsync(10, default)).ToDictionary(r => r.Spool.JobName, r => r.Spool.Huella);
        // Removing t2 from the substitute makes the later release fail for that spool only.
        await IbmiEnMarcha.SqlAsync("DELETE FROM qsys2.output_queue_entries WHERE job_name = $1", t2);
        // Drops pooled SQLite connections from the composition before the service opens the same
        // database file in the same process.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        // El servicio abre la misma base (la carpeta de datos de la composición), con el origen IBM i.
        await using var s = await ServicioEnMarcha.IniciarAsync([.. Servicio, "--Origen=Ibmi", "--Datos:Carpeta=" + c.Carpeta]);
        Task<HttpResponseMessage> Reprocesar(string trabajo) =>
            s.Http.PostAsync("api/spools/reprocesar?huella=" + Uri.EscapeDataString(huellas[trabajo]), null);

        // t1 is released back to READY. t2 answers 500 with the substitute's error text, and its
        // record stays in the log, as the last assertion checks.
        var bien = await Reprocesar(t1);
        var mal = await Reprocesar(t2);

        Assert.Equal((HttpStatusCode.OK, $"{cola}/READY"), (bien.StatusCode, await DondeEstaAsync(t1)));
        Assert.Equal(HttpStatusCode.InternalServerError, mal.StatusCode);
        Assert.Contains("No se pudo liberar el spool en el origen: P0001: Spooled file FACTURA number 1 not found", await mal.Content.ReadAsStringAsync());
        Assert.Equal(new[] { huellas[t2] }, (await s.LeerAsync<SpoolResumenDto[]>("api/spools")).Select(x => x.Huella));
    }

    [Fact]
    public async Task Vista_previa_busca_los_correos_por_sql_y_advierte_si_la_consulta_falla()
    {
        // Only k1 gets a client row, so k2 must come out pending.
        var (k1, k2) = (Nombre("C"), Nombre("C"));
        await ClienteAsync(k1, "a@x.example");
        await using var s = await ServicioEnMarcha.IniciarAsync(Servicio);

        async Task<VistaPreviaDto> VistaPrevia(string consulta) =>
            (await (await s.Http.PostAsJsonAsync("api/reglas/vista-previa", new SolicitudVistaPrevia(
                    ReglaDe("X", new() { Metodo = MetodoDestinatario.BuscarEnTabla, ConsultaSql = consulta }),
                    $"CLIENTE {k1}\n\fCLIENTE {k2}"), Json.Opciones))
                .Content.ReadFromJsonAsync<VistaPreviaDto>(Json.Opciones))!;

        var bien = await VistaPrevia(Consulta);
        // Pointing the query at a table that doesn't exist yields a warning carrying PostgreSQL's
        // error code, and every key falls back to pending.
        var mal = await VistaPrevia(Consulta.Replace("CLIENTES", "NOEXISTE"));

        Assert.Equal((null, $"{k1}=a@x.example|{k2}=(sin correo → pendiente)"),
            (bien.Advertencia, string.Join("|", bien.Detalle.Select(d => $"{d.Clave}={d.Correos}"))));
        Assert.StartsWith("No se pudieron buscar los correos: 42P01: relation \"qgpl.noexiste\" does not exist", mal.Advertencia);
        Assert.All(mal.Detalle, d => Assert.Equal("(sin correo → pendiente)", d.Correos));
    }
}
