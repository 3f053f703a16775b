/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;

namespace NorveLor.Views;

public partial class PanelView : UserControl
{
    public PanelView()
    {
        // Builds child controls from the paired XAML; without it, nothing renders.
        InitializeComponent();
    }
}
