using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveLor.Core.Api;
using NorveLor.Servicios;

namespace NorveLor.ViewModels;

/// <summary>Pantalla de inicio: un tablero con indicadores numéricos (spools de hoy, enviados,
/// pendientes) y los últimos movimientos. Se refresca sola cada unos segundos mientras esté
/// a la vista.</summary>
public partial class PanelViewModel : PaginaBase
{
    /// <summary>
    /// Ticks every ten seconds while the panel is visible, each tick running a full refresh.
    /// </summary>
    private readonly NorveLorApiClient _api;
    private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Set by AlMostrarAsync and cleared by AlOcultar, so a hide that lands during the first
    /// refresh keeps the timer stopped.
    /// </summary>
    private bool _aLaVista;

    /// <summary>
    /// Receives the Huella of the spool chosen in Recientes.
    /// </summary>
    public Action<string>? AbrirSpool { get; set; }

    [ObservableProperty] private string estadoConexion = "Conectando…";
    [ObservableProperty] private bool sinLicencia;
    [ObservableProperty] private bool conectado;
    [ObservableProperty] private string sistema = "—";
    [ObservableProperty] private int spoolsHoy;
    [ObservableProperty] private int documentosHoy;
    [ObservableProperty] private int enviadosHoy;
    [ObservableProperty] private int requierenAtencion;
    [ObservableProperty] private bool sinActividad = true;
    /// <summary>
    /// Pausado drives the pause button's text and icon, so its changes must also notify those two
    /// computed properties.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(TextoPausa), nameof(IconoPausa))]
    [ObservableProperty] private bool pausado;

    public ObservableCollection<SpoolResumenDto> Recientes { get; } = [];

    [ObservableProperty] private SpoolResumenDto? seleccionado;

    partial void OnSeleccionadoChanged(SpoolResumenDto? value)
    {
        // Clearing the selection passes null, which opens nothing.
        if (value is not null) AbrirSpool?.Invoke(value.Huella);
    }

    public string TextoPausa => Pausado ? "Reanudar servicio" : "Pausar servicio";
    public string IconoPausa => Pausado ? "reanudar" : "pausar";

    public PanelViewModel(NorveLorApiClient api)
    {
        _api = api;
        // The tick handler needs no try/catch of its own because ActualizarAsync catches every
        // exception.
        _reloj.Tick += async (_, _) => await ActualizarAsync();
    }

    public override async Task AlMostrarAsync()
    {
        // Refresh once before starting the timer so the screen fills immediately instead of after
        // ten seconds. If the panel was hidden during that refresh, the timer stays stopped.
        _aLaVista = true;
        await ActualizarAsync();
        if (_aLaVista) _reloj.Start();
    }

    public override void AlOcultar()
    {
        _aLaVista = false;
        _reloj.Stop();
    }

    [RelayCommand]
    private async Task ActualizarAsync()
    {
        try
        {
            var estado = await _api.EstadoAsync();
            // A null status leaves every property with its previous value and skips the spool list
            // too.
            if (estado is null) return;

            Sistema = estado.Sistema;
            Conectado = estado.As400Conectado;
            Pausado = estado.Pausado;
            SinLicencia = estado.SinLicencia;

            // Pause takes priority over connection state, so a paused service shows the pause
            // message even while connected.
            EstadoConexion = estado.Pausado
                ? "Servicio en pausa: no se procesan spools."
                : estado.As400Conectado
                    ? $"{estado.Origen} · {estado.ColasVigiladas} colas vigiladas · actualizado {DateTime.Now:HH:mm:ss}"
                    : $"Sin conexión con {estado.Sistema}: {estado.UltimoError}";

            SpoolsHoy = estado.SpoolsHoy;
            DocumentosHoy = estado.DocumentosHoy;
            EnviadosHoy = estado.EnviadosHoy;
            RequierenAtencion = estado.RequierenAtencion;

            var spools = await _api.SpoolsAsync();
            Recientes.Clear();
            // The list is rebuilt rather than merged and holds at most the first 20 spools the
            // service returns.
            foreach (var s in spools.Take(20)) Recientes.Add(s);
            SinActividad = Recientes.Count == 0;

            // Reports success with the error flag false, the counterpart of the call in the catch
            // block.
            Mostrar("", false);
        }
        catch (Exception ex)
        {
            // Either call failing lands here, so the counters and Recientes keep their last good
            // values while only the connection fields change.
            Conectado = false;
            Sistema = "Sin servicio";
            EstadoConexion = "Sin conexión con el servicio";
            Mostrar(Errores.Explicar(ex, _api.UrlServicio), true);
        }
    }

    [RelayCommand]
    private async Task PausarReanudarAsync() => await EjecutarAsync(async () =>
    {
        // The choice rests on the last refreshed Pausado, and the refresh afterwards reads back
        // the state the service reports.
        if (Pausado) await _api.ReanudarAsync(); else await _api.PausarAsync();
        await ActualizarAsync();
    }, null);
}
