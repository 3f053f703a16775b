/*
 * Loads the main view's markup and, once shown, hands its top-level host to Archivos.
 */
using Avalonia.Controls;
using NorveLor.Servicios;
using NorveLor.ViewModels;

namespace NorveLor.Views;

public partial class MainView : UserControl
{
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Done on attach, since GetTopLevel finds no host before the control joins a visual tree.
        Archivos.Ventana = TopLevel.GetTopLevel(this);
    }

    public MainView()
    {
        InitializeComponent();
    }
}
