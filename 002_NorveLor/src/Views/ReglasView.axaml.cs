using Avalonia.Controls;

namespace NorveLor.Views;

public partial class ReglasView : UserControl
{
    public ReglasView()
    {
        // Loads the layout from ReglasView.axaml; without it the view shows nothing.
        InitializeComponent();
    }
}
