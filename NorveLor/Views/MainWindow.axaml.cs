/*
 * Main Avalonia window whose constructor loads the layout defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace NorveLor.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
