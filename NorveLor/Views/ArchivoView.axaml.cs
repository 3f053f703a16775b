/*
 * Avalonia user control whose contents are defined in its XAML.
 */
using Avalonia.Controls;

namespace NorveLor.Views;

public partial class ArchivoView : UserControl
{
    public ArchivoView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
