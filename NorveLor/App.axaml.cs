/*
 * Starts the desktop console: builds the main view model, applies the theme named in its settings,
 * then opens the main window bound to that view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using NorveLor.Servicios;
using NorveLor.ViewModels;
using NorveLor.Views;

namespace NorveLor;

/// <summary>Aplicación: aplica el tema guardado y abre la ventana principal.</summary>
public sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime escritorio)
        {
            var vm = new MainViewModel();
            // The theme is applied before the window is created, so the window opens already
            // styled.
            Temas.Aplicar(Temas.Buscar(vm.Ajustes.Tema));
            escritorio.MainWindow = new MainWindow { DataContext = vm };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
