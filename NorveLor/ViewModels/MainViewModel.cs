using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveLor.Core.Api;
using NorveLor.Servicios;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace NorveLor.ViewModels;


public sealed record Seccion(string Titulo, PaginaBase Pagina, Bitmap Icono)
{
    /// <summary>Carga un icono del conjunto incrustado en el ensamblado.</summary>
    public static Bitmap Cargar(string nombre)
    {
        using var png = AssetLoader.Open(new Uri($"avares://NorveLor/Assets/Iconos/{nombre}.png"));
        return new Bitmap(png);
    }
}

public partial class MainViewModel : ViewModelBase
{
    public MainViewModel()
    {
        Ajustes = AjustesConsola.Cargar();
        Api = new NorveLorApiClient(Ajustes.UrlServicio, Ajustes.ClaveApi);
        // Set before any page is created.
        PaginaBase.DireccionServicio = Ajustes.UrlServicio;

        Panel = new PanelViewModel(Api);
        Spools = new SpoolsViewModel(Api);
        // "Abrir": salta a Spools y selecciona el spool indicado.
        Panel.AbrirSpool = huella =>
        {
            // Index 1 must stay the Spools entry of Secciones; the list is assigned further down,
            // but this only runs when the panel calls it.
            SeccionActual = Secciones[1];
            _ = Spools.SeleccionarAsync(huella);
        };

        Secciones =
        [
            new Seccion("Panel", Panel, Seccion.Cargar("panel")),
            new Seccion("Spools", Spools, Seccion.Cargar("spools")),
            new Seccion("Reglas", new ReglasViewModel(Api), Seccion.Cargar("reglas")),
            new Seccion("Destinatarios", new DestinatariosViewModel(Api), Seccion.Cargar("destinatarios")),
            new Seccion("Archivo", new ArchivoViewModel(Api), Seccion.Cargar("archivo")),
            new Seccion("Configuración", new ConfiguracionViewModel(Api, Ajustes), Seccion.Cargar("configuracion")),
        ];

        // This triggers OnSeccionActualChanged and shows the panel; with no previous section,
        // nothing is hidden.
        SeccionActual = Secciones[0];
        // Restoring the saved state does not write the settings; only AlternarMenu saves.
        MenuAbierto = Ajustes.MenuAbierto;
    }


    /// <summary>El menú lateral: <c>true</c> ancho con el texto visible,
    /// <c>false</c> estrecho con solo los iconos.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnchoMenu))]
    private bool menuAbierto = true;

    public double AnchoMenu => MenuAbierto ? 240 : 88;


    [RelayCommand]
    private void AlternarMenu()
    {
        MenuAbierto = !MenuAbierto;

        // Se recuerda entre sesiones: al volver a abrir la consola, el menú
        // queda como se dejó.
        Ajustes.MenuAbierto = MenuAbierto;
        // A failed save is ignored; the menu still changes for this session.
        try
        {
            Ajustes.Guardar();
        }
        catch
        {
        }
    }


    public AjustesConsola Ajustes { get; }

    public NorveLorApiClient Api { get; }

    public PanelViewModel Panel { get; }
    public SpoolsViewModel Spools { get; }

    public ObservableCollection<Seccion> Secciones { get; }


    [ObservableProperty]
    private Seccion? seccionActual;

    private Seccion? _anterior;


    /// <summary>La sección del menú se carga al entrar en ella.</summary>
    partial void OnSeccionActualChanged(Seccion? value)
    {
        _anterior?.Pagina.AlOcultar();
        _anterior = value;
        // Not awaited: the new page loads while the switch completes.
        value?.Pagina.AlMostrarAsync();
    }
}
