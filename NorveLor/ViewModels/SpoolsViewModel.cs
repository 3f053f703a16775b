/*
 * Shows the spools returned by the API and the detail of the selected spool, with its documents
 * narrowed by a status filter. Setting Seleccionado starts CargarDetalleAsync, which fills _todos
 * with every document of that spool. AplicarFiltro then rebuilds Documentos from _todos, so
 * changing the filter needs no new request. Every request runs inside EjecutarAsync, which shows
 * the busy state and turns exceptions into a message for the operator.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveLor.Core.Api;
using NorveLor.Servicios;

namespace NorveLor.ViewModels;

public partial class SpoolsViewModel : PaginaBase
{
    private readonly NorveLorApiClient _api;

    public SpoolsViewModel(NorveLorApiClient api)
    {
        _api = api;
        Spools = new ObservableCollection<SpoolResumenDto>();
        Documentos = new ObservableCollection<DocumentoDto>();
        // These texts must match the case labels in AplicarFiltro; any other value falls to the
        // default case and shows every document.
        Filtros = ["Todos", "Enviados", "Sin correo", "Rechazados"];
        _todos = [];
    }

    /// <summary>
    /// Holds the unfiltered documents of the current spool, and Documentos is only a filtered copy
    /// of it.
    /// </summary>
    private List<DocumentoDto> _todos;

    public ObservableCollection<SpoolResumenDto> Spools { get; }
    public ObservableCollection<DocumentoDto> Documentos { get; }

    public string[] Filtros { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HaySeleccion))]
    public partial SpoolResumenDto? Seleccionado { get; set; }

    [ObservableProperty] public partial SpoolDetalleDto? Detalle { get; set; }
    [ObservableProperty] public partial string Filtro { get; set; } = "Todos";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayDocumento))]
    public partial DocumentoDto? Documento { get; set; }
    [ObservableProperty] public partial string CorreosReenvio { get; set; } = "";

    [ObservableProperty] public partial string? Resumen { get; set; } = "";

    public bool HaySeleccion => Seleccionado is not null;
    public bool HayDocumento => Documento is not null;

    public override Task AlMostrarAsync() => CargarAsync();

    [RelayCommand]
    private Task CargarAsync() => EjecutarAsync(async () =>
    {
        // The key is read before the list is replaced so that the same spool can be found again in
        // the new data. If it is gone, the first spool is selected; if the list is empty, the
        // selection becomes null.
        var huella = Seleccionado?.Huella;
        var lista = await _api.SpoolsAsync();
        Spools.Clear();
        foreach (var s in lista) Spools.Add(s);

        // mantén el que estaba seleccionado si sigue existiendo
        Seleccionado = Spools.FirstOrDefault(s => s.Huella == huella) ?? Spools.FirstOrDefault();
    });

    public async Task SeleccionarAsync(string huella)
    {
        await CargarAsync();
        // If the key is not in the reloaded list, the selection that CargarAsync already chose is
        // kept.
        Seleccionado = Spools.FirstOrDefault(s => s.Huella == huella) ?? Seleccionado;
    }

    /// <summary>
    /// A property change handler cannot await, so the load runs without being awaited; its errors
    /// are still caught inside EjecutarAsync.
    /// </summary>
    partial void OnSeleccionadoChanged(SpoolResumenDto? value) => _ = CargarDetalleAsync();

    /// <summary>
    /// Picking a document prefills the resend addresses with its recipients, or an empty string
    /// when there is no document.
    /// </summary>
    partial void OnDocumentoChanged(DocumentoDto? value) => CorreosReenvio = value?.Destinatarios ?? "";

    private async Task CargarDetalleAsync()
    {
        // The old documents and detail are cleared first so that they are not shown for the new
        // spool while it loads.
        Documentos.Clear();
        Detalle = null;
        var seleccionado = Seleccionado;
        if (seleccionado is null) return;

        await EjecutarAsync(async () =>
        {
            var detalle = await _api.DetalleAsync(seleccionado.Huella);
            // A later selection started its own load: this answer is stale and is dropped.
            if (!ReferenceEquals(seleccionado, Seleccionado)) return;
            Detalle = detalle;
            // If there is no detail, the list becomes empty and the filter shows nothing.
            _todos = Detalle?.Documentos.ToList() ?? [];
            var r = Detalle?.Resumen;
            Resumen = r is null ? ""
                : $"{r.Documentos} documentos · {r.Enviados} enviados · {r.SinCorreo} sin correo · " +
                  $"{r.Rechazados} rechazados · trabajo {Detalle!.Trabajo}";
            AplicarFiltro();
        });
    }

    partial void OnFiltroChanged(string value) => AplicarFiltro();

    private void AplicarFiltro()
    {
        Documentos.Clear();
        // For example, "Enviados" keeps documents in both the "Enviado" and the "Simulado" states.
        foreach (var d in _todos.Where(d => Filtro switch
        {
            "Enviados" => d.Estado is "Enviado" or "Simulado",
            "Sin correo" => d.Estado == "SinCorreo",
            "Rechazados" => d.Estado == "Rechazado",
            _ => true,
        }))
            Documentos.Add(d);
    }

    [RelayCommand]
    private async Task DescargarPendientesAsync()
    {
        if (Seleccionado is null) return;
        await EjecutarAsync(async () =>
        {
            var ruta = await Archivos.GuardarAsync(
                $"{Seleccionado.SpoolName}_pendientes.zip",
                () => _api.PendientesZipAsync(Seleccionado.Huella));
            if (ruta is not null) Mostrar($"Guardado: {ruta}");
        });
    }

    [RelayCommand]
    private async Task DescargarDocumentoAsync()
    {
        if (Documento is null) return;
        // The document is copied so that a selection change during the awaits does not alter the
        // file name or id used.
        var doc = Documento;
        await EjecutarAsync(async () =>
        {
            var ruta = await Archivos.GuardarAsync(
                doc.NombreArchivo ?? $"{doc.Clave}.pdf",
                () => _api.ArchivoDocumentoAsync(doc.Id));
            if (ruta is not null) Mostrar($"Guardado: {ruta}");
        });
    }

    [RelayCommand]
    private async Task ReenviarAsync()
    {
        if (Documento is null) return;
        var doc = Documento;
        // The success text is built from the addresses as they are when the command starts.
        var exito = $"Documento {doc.Clave} reenviado a {CorreosReenvio}.";
        await EjecutarAsync(async () =>
        {
            await _api.ReenviarAsync(doc.Id, CorreosReenvio);
            // Shown before the reload, so an error while reloading replaces it.
            Mostrar(exito);
            // Reloading brings back the documents with their updated states and applies the
            // current filter again.
            await CargarDetalleAsync();
        });
    }

    [RelayCommand]
    private async Task ReprocesarAsync()
    {
        if (Seleccionado is null) return;
        var s = Seleccionado;
        // The success text is passed to EjecutarAsync, so it is shown only if both the reprocess
        // request and the reload succeed.
        await EjecutarAsync(async () =>
        {
            await _api.ReprocesarAsync(s.Huella);
            await CargarAsync();
        }, $"{s.SpoolName} se procesará de nuevo en el próximo ciclo (unos segundos).");
    }
}
