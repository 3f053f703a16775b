/*
 * Builds the row template for a document preview list as a three-column grid showing the key, page
 * count and mail addresses. None of the bindings set a source, so they resolve against the row's
 * data context.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using NorveLor.Core.Api;

namespace NorveLor.Views;

public partial class ReglasView : UserControl {
    /// <summary>
    /// The lambda ignores its arguments and builds a new grid on every call, so rows never share
    /// controls.
    /// </summary>
    private static readonly FuncDataTemplate<VistaPreviaDocumentoDto> DocumentoPreviaTemplate =
        new FuncDataTemplate<VistaPreviaDocumentoDto>((documento, _) => BuildDocumentoPrevia());

    private static Control BuildDocumentoPrevia() {
        // Fixed widths keep columns aligned across rows; the addresses fill the rest.
        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("110,70,*")
        };

        var codigo = new TextBlock();
        codigo.Classes.Add("mono");
        codigo.Bind(TextBlock.TextProperty, new Binding(nameof(VistaPreviaDocumentoDto.Clave)));
        grid.Children.Add(codigo);

        var paginas = new TextBlock();
        Grid.SetColumn(paginas, 1);
        // A bound Run followed by a fixed Run shows the count and the " pág." suffix in one
        // TextBlock, for example "12 pág.".
        var paginasRun = new Run();
        paginasRun.Bind(Run.TextProperty, new Binding(nameof(VistaPreviaDocumentoDto.Paginas)));
        paginas.Inlines!.Add(paginasRun);
        paginas.Inlines.Add(new Run { Text = " pág." });
        grid.Children.Add(paginas);

        var descripcion = new TextBlock();
        Grid.SetColumn(descripcion, 2);
        descripcion.Bind(TextBlock.TextProperty, new Binding(nameof(VistaPreviaDocumentoDto.Correos)));
        grid.Children.Add(descripcion);

        return grid;
    }
}
