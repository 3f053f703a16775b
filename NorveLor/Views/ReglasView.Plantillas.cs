/*
 * Builds the item templates held on ReglasView in code. PlantillaRegla shows a Regla as a bold
 * name over a smaller line that joins three bound values. PlantillaColumna renders a ColumnaExcel
 * as an editable grid row. Fields inside a template bind to the item itself, while the type list
 * and the remove command come from the enclosing UserControl's DataContext through DesdeVista.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorveLor.Core.Modelos;

namespace NorveLor.Views;

public partial class ReglasView : UserControl
{
    internal static readonly FuncDataTemplate<Regla> PlantillaRegla = new((_, _) =>
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            Spacing = 2
        };

        var nombre = new TextBlock();
        panel.Children.Add(nombre);
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        nombre.FontWeight = FontWeight.SemiBold;

        var detalle = new TextBlock();
        panel.Children.Add(detalle);
        detalle.FontSize = 12;
        // The brush is bound through a resource observable, so it updates if the "Dravonix.TextoSec"
        // resource changes.
        detalle.Bind(TextBlock.ForegroundProperty, detalle.GetResourceObservable("Dravonix.TextoSec"));
        // Each variable segment is its own bound Run, separated by literal " · " runs, so values
        // A, B and C display as "A · B · C".
        detalle.Inlines = new InlineCollection
        {
            RunEnlazado("Prioridad"),
            new Run { Text = " · " },
            RunEnlazado("Destinatario.Metodo"),
            new Run { Text = " · " },
            RunEnlazado("Salida.Formato")
        };

        return panel;
    });

    internal static readonly FuncDataTemplate<ColumnaExcel> PlantillaColumna = new((_, _) =>
    {
        // The name takes the remaining width and stays in column 0 by default. Desde and Hasta get
        // 80 pixels each, the type picker gets 130, and the Auto column sizes to the button.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,80,80,130,Auto"),
            Margin = new Thickness(0, 0, 0, 6)
        };

        var nombre = new TextBox();
        fila.Children.Add(nombre);
        nombre.Bind(TextBox.TextProperty, new Binding("Nombre"));
        nombre.Margin = new Thickness(0, 0, 6, 0);

        var inicio = new TextBox();
        fila.Children.Add(inicio);
        Grid.SetColumn(inicio, 1);
        inicio.Bind(TextBox.TextProperty, new Binding("Desde"));
        inicio.Margin = new Thickness(0, 0, 6, 0);

        var fin = new TextBox();
        fila.Children.Add(fin);
        Grid.SetColumn(fin, 2);
        fin.Bind(TextBox.TextProperty, new Binding("Hasta"));
        fin.Margin = new Thickness(0, 0, 6, 0);

        var tipo = new ComboBox();
        fila.Children.Add(tipo);
        Grid.SetColumn(tipo, 3);
        // The options are read from the view's DataContext, while the chosen value binds to the
        // row's own Tipo.
        tipo.Bind(ItemsControl.ItemsSourceProperty, DesdeVista("TiposColumna"));
        tipo.Bind(ComboBox.SelectedItemProperty, new Binding("Tipo"));
        tipo.HorizontalAlignment = HorizontalAlignment.Stretch;
        tipo.Margin = new Thickness(0, 0, 6, 0);

        var quitar = new Button();
        fila.Children.Add(quitar);
        quitar.Classes.Add("ico");
        Grid.SetColumn(quitar, 4);
        quitar.Content = "Quitar";
        quitar.Tag = "quitar";
        quitar.Bind(Button.CommandProperty, DesdeVista("QuitarColumnaCommand"));
        // An empty Binding passes the row's ColumnaExcel as the parameter, telling the shared
        // command which column to remove.
        quitar.Bind(Button.CommandParameterProperty, new Binding());

        return fila;
    });

    /// <summary>
    /// Each call yields a new Run whose Text follows the given path on the inherited data context.
    /// </summary>
    private static Run RunEnlazado(string ruta)
    {
        var run = new Run();
        run.Bind(Run.TextProperty, new Binding(ruta));
        return run;
    }

    /// <summary>
    /// The path is prefixed with "DataContext." and resolved on the nearest UserControl ancestor,
    /// so a templated row reaches the view model rather than its item.
    /// </summary>
    private static Binding DesdeVista(string ruta) => new("DataContext." + ruta)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(UserControl)
        }
    };
}
