/*
 * Searches archived documents through the API client by text and date range, lists them, and lets
 * the user download or re-send the selected one. Selecting an item pre-fills the re-send
 * recipients, and each command runs its work through EjecutarAsync from the base page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveLor.Core.Api;
using NorveLor.Servicios;

namespace NorveLor.ViewModels;

public partial class ArchivoViewModel : PaginaBase
{
    private readonly NorveLorApiClient _api;

    public ArchivoViewModel(NorveLorApiClient api)
    {
        _api = api;
        Resultados = [];
        Texto = "";
        // The default range covers the last 30 days, ending today.
        Desde = DateTime.Today.AddDays(-30);
        Hasta = DateTime.Today;
        CorreosReenvio = "";
    }

    public ObservableCollection<ArchivoItemDto> Resultados { get; }

    [ObservableProperty] public partial string Texto { get; set; }
    [ObservableProperty] public partial DateTime? Desde { get; set; }
    [ObservableProperty] public partial DateTime? Hasta { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaySeleccion))]
    public partial ArchivoItemDto? Seleccionado { get; set; }

    [ObservableProperty] public partial string CorreosReenvio { get; set; }

    public bool HaySeleccion => Seleccionado is not null;

    /// <summary>
    /// Showing the page runs a search with the current filters.
    /// </summary>
    public override Task AlMostrarAsync() => BuscarAsync();

    [RelayCommand]
    private async Task BuscarAsync()
    {
        await EjecutarAsync(async () =>
        {
            // Clearing first makes each search replace the list instead of appending to it.
            Resultados.Clear();
            foreach (var item in await _api.ArchivoAsync(Texto, Desde, Hasta))
                Resultados.Add(item);
            // A count of exactly 500 is read as a cut-off list and asks for a narrower search; any
            // other count is reported, e.g. 37 gives "37 documentos.".
            Mostrar(Resultados.Count == 500
                ? "Se muestran los 500 más recientes; afina la búsqueda."
                : $"{Resultados.Count} documentos.");
        });
    }

    [RelayCommand]
    private async Task DescargarAsync()
    {
        // With nothing selected the command does nothing.
        if (Seleccionado is not { } d) return;
        await EjecutarAsync(async () =>
        {
            // Without a file name, one is built from Spool and Clave, e.g. Spool A and Clave 12
            // give "A_12.pdf".
            var nombre = d.NombreArchivo ?? $"{d.Spool}_{d.Clave}.pdf";
            var ruta = await Archivos.GuardarAsync(nombre, () => _api.ArchivoDocumentoAsync(d.Id));
            // A null path gets no message.
            if (ruta is not null) Mostrar($"Guardado: {ruta}");
        });
    }

    [RelayCommand]
    private async Task ReenviarAsync()
    {
        if (Seleccionado is not { } d) return;
        await EjecutarAsync(async () =>
        {
            await _api.ReenviarAsync(d.Id, CorreosReenvio);
            // The search re-runs after the re-send so the list is reloaded from the API.
            await BuscarAsync();
        }, $"Documento {d.Clave} reenviado a {CorreosReenvio}.");
    }

    // Pre-rellena los destinatarios para reenviar con base en el documento original.
    partial void OnSeleccionadoChanged(ArchivoItemDto? value) => CorreosReenvio = value?.Destinatarios ?? "";
}
