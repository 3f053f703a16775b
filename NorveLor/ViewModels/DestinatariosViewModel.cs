/*
 * Lists send destinations fetched from the API for the chosen type and search text, and lets the
 * user edit, save, delete or bulk-import them. Picking a row copies its fields into the edit
 * fields. Saving or deleting calls the API inside EjecutarAsync and then reloads the list.
 * Changing the type filter reloads the list by itself.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveLor.Core.Api;
using NorveLor.Servicios;

namespace NorveLor.ViewModels;

/// <summary>
/// Destinos de envío de un spool: clientes, usuarios y colas con los correos
/// a los que se envía.
/// </summary>
public partial class DestinatariosViewModel : PaginaBase
{
    private readonly NorveLorApiClient _api;


    public DestinatariosViewModel(NorveLorApiClient api)
    {
        _api = api;
    }


    public string[] Tipos { get; } = ["Cliente", "UsuarioAs400", "Cola"];

    public ObservableCollection<DestinatarioDto> Lista { get; } = [];


    [ObservableProperty]
    private string tipoFiltro = "Cliente";

    [ObservableProperty]
    private string buscar = "";

    [ObservableProperty]
    private DestinatarioDto? seleccionado;

    [ObservableProperty]
    private string tipo = "Cliente";

    [ObservableProperty]
    private string clave = "";

    [ObservableProperty]
    private string correos = "";


    public override Task AlMostrarAsync() => CargarAsync();


    [RelayCommand]
    private async Task CargarAsync()
    {
        await EjecutarAsync(async () =>
        {
            // The rows are fetched before the list is cleared, so two overlapping loads (a filter
            // change and an explicit reload) each replace the list instead of adding to it.
            var filas = await _api.DestinatariosAsync(TipoFiltro, Buscar);
            Lista.Clear();
            foreach (var r in filas) Lista.Add(r);
        });
    }


    [RelayCommand]
    private void Nuevo()
    {
        Seleccionado = null;
        // A new entry starts with the type currently being filtered on.
        Tipo = TipoFiltro;
        Clave = "";
        Correos = "";
    }


    [RelayCommand]
    private async Task GuardarAsync()
    {
        if (string.IsNullOrWhiteSpace(Clave))
        {
            Mostrar("Indica la clave (código de cliente, usuario o cola).", true);
            return;
        }

        await EjecutarAsync(async () =>
        {
            // The Id is always 0, whether or not a row is selected; the key is trimmed, and the
            // success message shows it upper-cased.
            await _api.GuardarDestinatarioAsync(new DestinatarioDto(0, Tipo, Clave.Trim(), Correos));
            await CargarAsync();
        }, Clave.Trim().ToUpperInvariant() + " guardado.");
    }


    [RelayCommand]
    private async Task EliminarAsync()
    {
        if (Seleccionado == null) return;
        // The selected entry is kept in a local because Nuevo() inside the callback sets
        // Seleccionado to null.
        var r = Seleccionado;

        await EjecutarAsync(async () =>
        {
            await _api.EliminarDestinatarioAsync(r.Id);
            Nuevo();
            await CargarAsync();
        }, r.Clave + " eliminado.");
    }


    [RelayCommand]
    private async Task ImportarAsync()
    {
        var csv = await Archivos.LeerTextoAsync("Archivo CSV de clientes (CODIGO,correo)");
        if (csv is null) return;

        var resultado = "";
        await EjecutarAsync(async () =>
        {
            resultado = await _api.ImportarClientesAsync(csv);
            // When this changes the filter, OnTipoFiltroChanged also starts a load, so two loads
            // can overlap.
            TipoFiltro = "Cliente";
            await CargarAsync();
        });

        if (!MensajeEsError) Mostrar(resultado, false);
    }


    /// <summary>
    /// The load runs without being awaited.
    /// </summary>
    partial void OnTipoFiltroChanged(string value) => _ = CargarAsync();


    partial void OnSeleccionadoChanged(DestinatarioDto? value)
    {
        // A null from Nuevo() leaves the cleared edit fields as they are.
        if (value == null) return;

        Tipo = value.Tipo;
        Clave = value.Clave;
        Correos = value.Correos;
    }
}
