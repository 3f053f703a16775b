/*
 * Drives the console's view models against a live service started for each test, checking what
 * every screen shows once real spools have been processed. The tests run on Avalonia's headless
 * platform through the assembly attribute, and they share a collection with parallel runs turned
 * off. Most tests drop a spool with SpoolProcesadoAsync, which polls the service until the spool
 * appears. They then build a view model over a NorveLorApiClient and wait with Esperar until its
 * lists fill. Settings that the console stores on disk are redirected to a new folder through
 * XDG_DATA_HOME and restored afterwards.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;
using NorveLor.Servicios;
using NorveLor.ViewModels;

[assembly: AvaloniaTestApplication(typeof(NorveLor.Tests.Consola.ConsolaSinPantalla))]

namespace NorveLor.Tests.Consola;

/// <summary>La aplicación de la consola sobre la plataforma sin pantalla de Avalonia.</summary>
public static class ConsolaSinPantalla
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Parallel runs are off because tests change XDG_DATA_HOME and the application theme for the whole
/// process; ReglasConfiguracionTests joins this collection for the same reason.
/// </summary>
[CollectionDefinition(nameof(ConsolaTests), DisableParallelization = true)]
public sealed class ColeccionConsola;

/// <summary>Las pantallas de la consola, por sus view models, contra el servicio en marcha.</summary>
[Collection(nameof(ConsolaTests))]
public sealed class ConsolaTests
{
    /// <summary>
    /// Form feeds split this into three pages of one document each. The first two name clients
    /// whose addresses the service knows, and the third names a key with none, so it is the one
    /// left without mail when no fallback address applies.
    /// </summary>
    private static readonly string[] Factura =
        ["FACTURA 1", "CLIENTE: C000000001", "\fFACTURA 2", "CLIENTE: C000000002", "\fFACTURA 3", "CLIENTE: C000000099"];

    /// <summary>Ajustes de la consola en una carpeta nueva, apuntando al servicio de la prueba.</summary>
    private sealed class AjustesDePrueba : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the value from before
        /// the test changed it; Dispose puts it back, and a null value removes the variable.
        /// </summary>
        private readonly string? _previo = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public AjustesDePrueba(ServicioEnMarcha s)
        {
            // The settings saved next go into this new folder, so a MainViewModel built later in
            // the test reads the service URL from here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norvelor-consola-").FullName);
            new AjustesConsola { UrlServicio = s.Url.ToString() }.Guardar();
        }

        public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previo);
    }

    /// <summary>
    /// Adapts a synchronous check to the service's asynchronous wait, with motivo passed along as
    /// the failure reason.
    /// </summary>
    private static Task Esperar(ServicioEnMarcha s, Func<bool> condicion, string motivo)
        => s.EsperarAsync(() => Task.FromResult(condicion()), motivo);

    /// <summary>
    /// Drops the spool into the PRUEBAS queue and polls api/spools until a summary's Huella
    /// contains the file name without its extension (factura_01.txt gives factura_01). It then
    /// reads the list once more to return that summary.
    /// </summary>
    private static async Task<SpoolResumenDto> SpoolProcesadoAsync(ServicioEnMarcha s, string archivo, string[] lineas)
    {
        s.DejarSpool("PRUEBAS", archivo, lineas);
        var nombre = Path.GetFileNameWithoutExtension(archivo);
        await s.EsperarAsync(async () => (await s.LeerAsync<List<SpoolResumenDto>>("api/spools")).Any(x => x.Huella.Contains(nombre)), "el spool no se procesó");
        return (await s.LeerAsync<List<SpoolResumenDto>>("api/spools")).First(x => x.Huella.Contains(nombre));
    }

    [AvaloniaFact]
    public async Task Ventana_principal_cambia_de_seccion_recuerda_el_menu_y_muestra_el_estado()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        using var ajustes = new AjustesDePrueba(s);
        var vm = new MainViewModel();
        // There are six sections in this order, and the first, Panel, is current at start; index 3
        // used further down is Destinatarios.
        Assert.Equal(["Panel", "Spools", "Reglas", "Destinatarios", "Archivo", "Configuración"], vm.Secciones.Select(x => x.Titulo));
        Assert.Same(vm.Panel, vm.SeccionActual!.Pagina);
        await Esperar(s, () => vm.Panel.Conectado, "la insignia no muestra el servicio conectado");
        Assert.Equal("MODO PRUEBA", vm.Panel.Sistema);
        Assert.StartsWith("Carpeta de prueba · 1 colas vigiladas", vm.Panel.EstadoConexion);

        // One toggle closes the menu and narrows it to 88. A second MainViewModel then also starts
        // closed, which shows the choice was stored in the settings folder.
        vm.AlternarMenuCommand.Execute(null);
        Assert.Equal((false, 88.0), (vm.MenuAbierto, vm.AnchoMenu));
        var otra = new MainViewModel();
        otra.Panel.AlOcultar();
        Assert.False(otra.MenuAbierto);

        // Entering Destinatarios loads its list by itself; the two entries expected are the
        // clients C000000001 and C000000002.
        vm.SeccionActual = vm.Secciones[3];
        var destinatarios = Assert.IsType<DestinatariosViewModel>(vm.SeccionActual.Pagina);
        await Esperar(s, () => destinatarios.Lista.Count == 2, "Destinatarios no cargó al entrar");
    }

    [AvaloniaFact]
    public async Task Panel_muestra_el_dia_pausa_y_abre_el_spool_en_Spools()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        using var ajustes = new AjustesDePrueba(s);
        await SpoolProcesadoAsync(s, "factura_01.txt", Factura);
        var vm = new MainViewModel();
        var panel = vm.Panel;
        await Esperar(s, () => panel.Recientes.Count == 1, "el panel no muestra el spool");
        // The expected counts are 1 spool and 3 documents today. All three count as sent because
        // the rule keeps its fallback address here, unlike the Spools test, which clears it.
        Assert.Equal((1, 3, 3, 0), (panel.SpoolsHoy, panel.DocumentosHoy, panel.EnviadosHoy, panel.RequierenAtencion));

        // The same command pauses and then resumes the service, and the service state is read back
        // after each call.
        await panel.PausarReanudarCommand.ExecuteAsync(null);
        Assert.True((await s.LeerAsync<EstadoServicioDto>("api/estado")).Pausado);
        Assert.Equal(("Reanudar servicio", "Servicio en pausa: no se procesan spools."), (panel.TextoPausa, panel.EstadoConexion));
        await panel.PausarReanudarCommand.ExecuteAsync(null);
        Assert.False((await s.LeerAsync<EstadoServicioDto>("api/estado")).Pausado);

        // A second spool holding one document raises the counts after a refresh to 2 spools and 3
        // + 1 = 4 documents.
        var segundo = await SpoolProcesadoAsync(s, "factura_02.txt", ["FACTURA 4", "CLIENTE: C000000002"]);
        await panel.ActualizarCommand.ExecuteAsync(null);
        Assert.Equal((2, 4), (panel.SpoolsHoy, panel.DocumentosHoy));

        // Choosing a recent spool in the panel switches the current section to Spools, which then
        // loads that spool's single document.
        panel.Seleccionado = panel.Recientes.Single(x => x.Huella == segundo.Huella);
        Assert.Same(vm.Spools, vm.SeccionActual!.Pagina);
        await Esperar(s, () => vm.Spools.Seleccionado?.Huella == segundo.Huella && vm.Spools.Documentos.Count == 1,
            "Spools no abrió el spool elegido en el panel");
    }

    [AvaloniaFact]
    public async Task Panel_sin_servicio_muestra_la_insignia_desconectada()
    {
        // Nothing is expected to answer at this address, so a refresh must leave the badge
        // disconnected and give an error message that names the URL.
        var panel = new PanelViewModel(new NorveLorApiClient("http://127.0.0.1:9"));
        await panel.ActualizarCommand.ExecuteAsync(null);
        Assert.Equal((false, "Sin servicio", "Sin conexión con el servicio", true),
            (panel.Conectado, panel.Sistema, panel.EstadoConexion, panel.MensajeEsError));
        Assert.Contains("no responde en http://127.0.0.1:9", panel.Mensaje);
    }

    [AvaloniaFact]
    public async Task Spools_detalle_filtro_reenvio_y_reproceso()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        // Clearing the first rule's fallback address and saving the rule back leaves C000000099
        // with no address at all: 3 documents, 2 sent, 1 without mail.
        var regla = (await s.LeerAsync<List<Regla>>("api/reglas"))[0];
        regla.Destinatario.CorreoRespaldo = null;
        (await s.Http.PutAsJsonAsync("api/reglas", regla, Json.Opciones)).EnsureSuccessStatusCode();
        var spool = await SpoolProcesadoAsync(s, "factura_01.txt", Factura);

        var api = new NorveLorApiClient(s.Url.ToString());
        var vm = new SpoolsViewModel(api);
        await vm.AlMostrarAsync();
        await Esperar(s, () => vm.Documentos.Count == 3, "no se ve el detalle del spool");
        Assert.StartsWith("3 documentos · 2 enviados · 1 sin correo", vm.Resumen);
        // Filters act on the detail that is already loaded, so each list is checked right after
        // its change.
        vm.Filtro = "Sin correo";
        Assert.Equal("C000000099", Assert.Single(vm.Documentos).Clave);
        vm.Filtro = "Enviados";
        Assert.Equal(["C000000001", "C000000002"], vm.Documentos.Select(d => d.Clave));

        // Lo que los diálogos de guardar reciben (los diálogos se probaron a mano bajo Xvfb).
        using (var zip = new System.IO.Compression.ZipArchive(await api.PendientesZipAsync(spool.Huella)))
            Assert.Contains("C000000099", Assert.Single(zip.Entries).Name);
        vm.Documento = vm.Documentos[0];
        using (var pdf = new StreamReader(await api.ArchivoDocumentoAsync(vm.Documento.Id)))
            Assert.StartsWith("%PDF", await pdf.ReadLineAsync());

        // Resending writes a message file in correos-prueba whose name carries the address with @
        // turned into _. The document then lists the new address as its recipients; Documentos[0]
        // is C000000001 because the Enviados filter is still on.
        vm.CorreosReenvio = "otro@empresa.example";
        await vm.ReenviarCommand.ExecuteAsync(null);
        Assert.False(vm.MensajeEsError, vm.Mensaje);
        Assert.Single(Directory.GetFiles(Path.Combine(s.Carpeta, "correos-prueba"), "*otro_empresa.example*"));
        Assert.Equal("otro@empresa.example", vm.Documentos.Single(d => d.Clave == "C000000001").Destinatarios);

        // A reprocess is confirmed by a summary with the same Huella and a later Hora than the
        // first run.
        await vm.ReprocesarCommand.ExecuteAsync(null);
        Assert.False(vm.MensajeEsError, vm.Mensaje);
        await s.EsperarAsync(async () => (await s.LeerAsync<List<SpoolResumenDto>>("api/spools"))
            .Any(x => x.Huella == spool.Huella && x.Hora > spool.Hora), "el spool no se reprocesó");
    }

    /// <summary>
    /// Pasa al servicio las lecturas de la consola; las que nombran <paramref name="lenta"/>
    /// contestan un segundo más tarde.
    /// </summary>
    private static System.Net.HttpListener Intermediario(ServicioEnMarcha s, string lenta, out string url)
    {
        // A listener on a free loopback port forwards each request as a GET through the service's
        // client and copies the body back as JSON. Requests whose path contains lenta are delayed
        // by one second first. Disposing the returned listener closes it.
        url = $"http://127.0.0.1:{ServicioEnMarcha.PuertoLibre()}/";
        var escucha = new System.Net.HttpListener { Prefixes = { url } };
        escucha.Start();
        _ = Task.Run(async () =>
        {
            while (escucha.IsListening)
            {
                var c = await escucha.GetContextAsync();
                // Each request runs in its own task, so a delayed request does not hold up the
                // ones behind it.
                _ = Task.Run(async () =>
                {
                    if (c.Request.RawUrl!.Contains(lenta)) await Task.Delay(1000);
                    using var r = await s.Http.GetAsync(c.Request.RawUrl.TrimStart('/'));
                    c.Response.ContentType = "application/json";
                    await r.Content.CopyToAsync(c.Response.OutputStream);
                    c.Response.Close();
                });
            }
        });
        return escucha;
    }

    [AvaloniaFact]
    public async Task Spools_una_respuesta_tardia_no_pisa_el_detalle_elegido()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        var lento = await SpoolProcesadoAsync(s, "factura_01.txt", Factura);
        var elegido = await SpoolProcesadoAsync(s, "factura_02.txt", ["FACTURA 4", "CLIENTE: C000000002"]);
        using var intermediario = Intermediario(s, "factura_01", out var url);
        var vm = new SpoolsViewModel(new NorveLorApiClient(url));
        await vm.AlMostrarAsync();

        // The detail for factura_01 is answered one second late. It is selected first and the
        // other spool right after, so its answer arrives last. The 1.5 s wait lets that late
        // answer land before the checks that the chosen spool's single document is still shown.
        vm.Seleccionado = vm.Spools.Single(x => x.Huella == lento.Huella);
        vm.Seleccionado = vm.Spools.Single(x => x.Huella == elegido.Huella);
        await Esperar(s, () => vm.Documentos.Count == 1, "no se ve el detalle del spool elegido");
        await Task.Delay(1500);
        Assert.Equal(["C000000002"], vm.Documentos.Select(d => d.Clave));
        Assert.Equal(elegido.Huella, vm.Detalle?.Resumen.Huella);
    }

    [AvaloniaFact]
    public async Task Destinatarios_filtra_busca_guarda_y_elimina()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        var api = new NorveLorApiClient(s.Url.ToString());
        var vm = new DestinatariosViewModel(api);
        await vm.AlMostrarAsync();
        // The default filter shows the two clients; switching to UsuarioAs400 reloads on its own
        // and leaves the single entry PRUEBA.
        Assert.Equal(["C000000001", "C000000002"], vm.Lista.Select(d => d.Clave));

        vm.TipoFiltro = "UsuarioAs400";
        await Esperar(s, () => vm.Lista.Select(d => d.Clave).SequenceEqual(["PRUEBA"]), "el filtro por tipo no recargó");
        // Como al importar: el cambio de filtro carga por su cuenta y enseguida se vuelve a cargar.
        vm.TipoFiltro = "Cliente";
        await vm.CargarCommand.ExecuteAsync(null);
        // The pause lets the load started by the filter change finish as well, so the check
        // catches a list left wrong or doubled by either of the two loads.
        await Task.Delay(500);
        Assert.Equal(["C000000001", "C000000002"], vm.Lista.Select(d => d.Clave));

        // A new entry is saved and then found by searching part of its address; selecting it fills
        // the form with its key.
        vm.NuevoCommand.Execute(null);
        vm.Clave = "C000000077";
        vm.Correos = "setenta.siete@empresa.example";
        await vm.GuardarCommand.ExecuteAsync(null);
        vm.Buscar = "setenta";
        await vm.CargarCommand.ExecuteAsync(null);
        vm.Seleccionado = Assert.Single(vm.Lista);
        Assert.Equal("C000000077", vm.Clave);

        // The search for setenta is still in force, so the list is empty once the entry is
        // deleted.
        await vm.EliminarCommand.ExecuteAsync(null);
        Assert.Equal("C000000077 eliminado.", vm.Mensaje);
        Assert.Empty(vm.Lista);

        // Lo que el diálogo de abrir entrega al importar (el diálogo se probó a mano bajo Xvfb).
        Assert.Equal("Importados: 1 · ignorados: 1", await api.ImportarClientesAsync("C000000088,ocho@empresa.example\nsin-correo"));
    }

    [AvaloniaFact]
    public async Task Archivo_busca_por_texto_y_fechas_y_reenvia()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        await SpoolProcesadoAsync(s, "factura_01.txt", Factura);
        var vm = new ArchivoViewModel(new NorveLorApiClient(s.Url.ToString()));
        await vm.AlMostrarAsync();
        Assert.Equal(3, vm.Resultados.Count);

        vm.Texto = "C000000002";
        await vm.BuscarCommand.ExecuteAsync(null);
        vm.Seleccionado = Assert.Single(vm.Resultados);
        // Selecting the result fills the resend field with that client's addresses, joined by
        // semicolons.
        Assert.Equal("cliente.dos@empresa.example;pagos.dos@empresa.example", vm.CorreosReenvio);

        vm.CorreosReenvio = "archivo@empresa.example";
        await vm.ReenviarCommand.ExecuteAsync(null);
        Assert.Equal("Documento C000000002 reenviado a archivo@empresa.example.", vm.Mensaje);
        Assert.Single(Directory.GetFiles(Path.Combine(s.Carpeta, "correos-prueba"), "*archivo_empresa.example*"));

        vm.Texto = "";
        // A date range from tomorrow to the day after holds no documents.
        vm.Desde = DateTime.Today.AddDays(1);
        vm.Hasta = DateTime.Today.AddDays(2);
        await vm.BuscarCommand.ExecuteAsync(null);
        Assert.Equal("0 documentos.", vm.Mensaje);
    }
}
