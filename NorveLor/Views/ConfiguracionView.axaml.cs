using Avalonia.Controls;

namespace NorveLor.Views;

/// <summary>Configuración: tema, servicio, licencia, AS/400, correo y base de datos.</summary>
public sealed partial class ConfiguracionView : UserControl
{
    public ConfiguracionView()
    {
        InitializeComponent();
    }
}
