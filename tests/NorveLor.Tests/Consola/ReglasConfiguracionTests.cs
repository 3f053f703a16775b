/*
 * Checks the Reglas and Configuración view models against a live service, plus two headless checks
 * of layout and theme. Each service test starts its own ServicioEnMarcha and builds view models
 * over a NorveLorApiClient pointed at it. Configuration screens come from ConfiguracionAsync,
 * which loads their values before returning. The class joins the ConsolaTests collection, so it
 * never runs alongside other tests that change XDG_DATA_HOME or the theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;
using NorveLor.Servicios;
using NorveLor.ViewModels;

namespace NorveLor.Tests.Consola;

/// <summary>Las pantallas Reglas y Configuración, por sus view models, contra el servicio en marcha.</summary>
[Collection(nameof(ConsolaTests))]
public sealed class ReglasConfiguracionTests
{
    private static NorveLorApiClient Api(ServicioEnMarcha s) => new(s.Url.ToString());

    private static async Task<ConfiguracionViewModel> ConfiguracionAsync(ServicioEnMarcha s)
    {
        // The console settings are built in memory with the test URL instead of being loaded from
        // disk; AlMostrarAsync then fills the fields from the service.
        var vm = new ConfiguracionViewModel(Api(s), new AjustesConsola { UrlServicio = s.Url.ToString() });
        await vm.AlMostrarAsync();
        return vm;
    }

    [Fact]
    public async Task Reglas_nueva_con_columnas_se_guarda_y_se_elimina()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        var vm = new ReglasViewModel(Api(s));
        await vm.AlMostrarAsync();
        // A new service starts with one rule, Facturas por cliente.
        Assert.Equal("Facturas por cliente", Assert.Single(vm.Reglas).Nombre);

        vm.NuevaCommand.Execute(null);
        vm.Edicion!.Nombre = "Estados de cuenta";
        vm.Formato = FormatoSalida.Excel;
        // Two columns are added and the first is removed, so only the second, named Campo 2, is
        // saved.
        vm.AgregarColumnaCommand.Execute(null);
        vm.AgregarColumnaCommand.Execute(null);
        vm.QuitarColumnaCommand.Execute(vm.Columnas[0]);
        await vm.GuardarCommand.ExecuteAsync(null);

        Assert.False(vm.MensajeEsError, vm.Mensaje);
        Assert.Equal("Estados de cuenta", vm.Seleccionada?.Nombre);
        var guardada = Assert.Single(await s.LeerAsync<List<Regla>>("api/reglas"), r => r.Nombre == "Estados de cuenta");
        Assert.Equal(FormatoSalida.Excel, guardada.Salida.Formato);
        Assert.Equal(["Campo 2"], guardada.Salida.ColumnasExcel.Select(c => c.Nombre));

        // Deletion acts on the rule just saved, which stays selected, and leaves the service with
        // its one starting rule.
        await vm.EliminarCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.Reglas, r => r.Nombre == "Estados de cuenta");
        Assert.Single(await s.LeerAsync<List<Regla>>("api/reglas"));
    }

    [Fact]
    public async Task Reglas_vista_previa_da_una_fila_por_documento_con_su_correo()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        var vm = new ReglasViewModel(Api(s));
        await vm.AlMostrarAsync();
        // Form feeds split the text into three pages of one document each; C000000099 has no
        // address, hence 1 sin correo.
        vm.TextoPrueba = "FACTURA 1\nCLIENTE: C000000001\n\fFACTURA 2\nCLIENTE: C000000002\n\fFACTURA 3\nCLIENTE: C000000099";
        await vm.ProbarCommand.ExecuteAsync(null);

        Assert.StartsWith("3 páginas → 3 documentos · 1 sin correo", vm.ResultadoPrueba);
        Assert.Equal(["C000000001", "C000000002", "C000000099"], vm.Prueba.Select(d => d.Clave));
        Assert.Equal("cliente.uno@empresa.example", vm.Prueba[0].Correos);
    }

    [AvaloniaFact]
    public void Reglas_vista_previa_con_muchos_documentos_deja_ver_el_ultimo()
    {
        // The preview list is filled by hand below, so the service address plays no part in what
        // is checked.
        var vm = new ReglasViewModel(new NorveLorApiClient("http://127.0.0.1:9"));
        vm.NuevaCommand.Execute(null);
        for (var i = 1; i <= 30; i++)
            vm.Prueba.Add(new VistaPreviaDocumentoDto($"C{i:000000000}", 1, $"cliente{i}@empresa.example"));
        var ventana = new Window { Width = 1400, Height = 900, Content = new Views.ReglasView { DataContext = vm } };
        ventana.Show();
        // Finds the list bound to the preview collection and takes its container for index 29, the
        // last row.
        var lista = ventana.GetVisualDescendants().OfType<ItemsControl>().Single(x => x.ItemsSource == vm.Prueba);
        var ultima = lista.ContainerFromIndex(29)!;
        // Dos pasadas: la primera desplaza la lista y la segunda el formulario que la contiene.
        for (var i = 0; i < 2; i++)
        {
            ultima.BringIntoView();
            // Runs pending layout and scrolling before the next pass and before the measurements.
            Dispatcher.UIThread.RunJobs();
        }

        // Takes the row's bounds in window coordinates together with the visible clip; the centre
        // of the row must lie inside that clip.
        var caja = ultima.GetTransformedBounds()!.Value;
        var centro = caja.Bounds.TransformToAABB(caja.Transform).Center;
        Assert.True(caja.Clip.Contains(centro), $"la última fila queda fuera de la vista ({centro} fuera de {caja.Clip})");
        // The first two non-empty texts in the row are its key and its address.
        Assert.Equal(["C000000030", "cliente30@empresa.example"],
            ultima.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t is not (null or "")).Take(2));
    }

    [Fact]
    public async Task Configuracion_as400_y_correo_guardados_se_ven_al_recargar()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        var vm = await ConfiguracionAsync(s);
        // AS400 settings and mail settings are saved by separate commands, each reporting success
        // through its own flag and message.
        vm.UsarAs400 = true;
        vm.IpAs400 = "localhost";
        vm.UsuarioAs400 = "NORVE";
        vm.Colas = "PRUEBAS,FACTURAS";
        vm.LineasPorPagina = 60;
        await vm.GuardarAs400Command.ExecuteAsync(null);
        Assert.True(vm.As400Ok, vm.MensajeAs400);

        vm.EnviarDeVerdad = true;
        vm.ServidorSmtp = "localhost";
        vm.PuertoSmtp = 2525;
        vm.Remitente = "avisos@empresa.example";
        await vm.GuardarCorreoCommand.ExecuteAsync(null);
        Assert.True(vm.CorreoOk, vm.MensajeCorreo);

        // A second view model reads the saved values back, and the queues entered as
        // PRUEBAS,FACTURAS come back as PRUEBAS, FACTURAS.
        var otra = await ConfiguracionAsync(s);
        Assert.Equal((true, "localhost", "NORVE", "PRUEBAS, FACTURAS", 60),
            (otra.UsarAs400, otra.IpAs400, otra.UsuarioAs400, otra.Colas, otra.LineasPorPagina));
        Assert.Equal((true, "localhost", 2525, "avisos@empresa.example"),
            (otra.EnviarDeVerdad, otra.ServidorSmtp, otra.PuertoSmtp, otra.Remitente));
    }

    [Fact]
    public async Task Configuracion_cambia_de_base_de_datos_y_muestra_los_conteos()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        var vm = await ConfiguracionAsync(s);
        vm.EsSqlite = true;
        // Switches to a new SQLite file inside the test folder; the message must report that
        // base's counts, starting with one rule.
        vm.ArchivoSqlite = Path.Combine(s.Carpeta, "otra.db");
        await vm.CambiarCommand.ExecuteAsync(null);

        Assert.False(vm.MensajeEsError, vm.Mensaje);
        Assert.Contains("Reglas: 1 ·", vm.Mensaje);
        Assert.Contains("otra.db", vm.BaseActual);
    }

    [Fact]
    public async Task Configuracion_licencia_muestra_el_rechazo()
    {
        await using var s = await ServicioEnMarcha.IniciarAsync();
        var vm = await ConfiguracionAsync(s);
        vm.LicCorreo = "ana@empresa.example";
        vm.LicNombre = "Ana";
        // The test expects the trial request to be refused, and the waiting text to have been
        // replaced by the refusal.
        await vm.IniciarPruebaCommand.ExecuteAsync(null);

        Assert.False(vm.LicActiva);
        Assert.True(vm.LicError);
        Assert.False(string.IsNullOrWhiteSpace(vm.LicMensaje));
        Assert.NotEqual("Consultando el servidor de licencias…", vm.LicMensaje);
    }

    [AvaloniaFact]
    public void Configuracion_tema_elegido_se_aplica_y_se_recuerda()
    {
        // The chosen theme is saved under XDG_DATA_HOME, so the variable points at a new folder
        // here. The finally block restores the first theme and the variable for the tests that
        // follow.
        var previo = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norvelor-tema-").FullName);
        try
        {
            var vm = new ConfiguracionViewModel(new NorveLorApiClient("http://localhost:5480"), AjustesConsola.Cargar());
            // Choosing a theme applies it at once, here a dark variant, and stores its name in the
            // settings.
            vm.TemaSeleccionado = Temas.Buscar("medianoche");
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
            Assert.Equal("medianoche", AjustesConsola.Cargar().Tema);
        }
        finally
        {
            Temas.Aplicar(Temas.Lista[0]);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previo);
        }
    }
}
