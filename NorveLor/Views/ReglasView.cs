using Avalonia.Controls;

namespace NorveLor.Views;

public partial class ReglasView : UserControl
{
    public ReglasView()
    {
        // There is no ReglasView.axaml: the layout is built in code (ReglasView.Contenido.cs).
        ConstruirContenido();
    }
}
