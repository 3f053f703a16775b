using Avalonia.Controls;

namespace NorveLor.Views;

// Vista de Destinatarios (correos por clave).
public partial class DestinatariosView : UserControl
{
    public DestinatariosView()
    {
        // Loads the XAML; its compiled bindings expect a DestinatariosViewModel DataContext.
        InitializeComponent();
    }
}
