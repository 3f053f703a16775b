/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace NorveLor.Views;

public partial class SpoolsView : UserControl
{
    public SpoolsView()
    {
        // Builds the child controls declared in the paired AXAML markup.
        InitializeComponent();
    }
}
