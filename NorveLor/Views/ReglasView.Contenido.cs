/*
 * Builds the whole rules screen in code: a header with a new-rule button, a fixed-width list of
 * rules on the left, and a scrollable editor on the right. The editor holds five numbered cards,
 * save and delete buttons, two message boxes and a test area. No control reads or writes a value
 * directly; each one gets its data and commands through a Binding with no Source, so every path
 * resolves against the DataContext that the controls inherit from this UserControl. Paths that
 * start with Edicion reach into the rule being edited. Dividir, Division, Metodo, Formato, the Es
 * flags and the option lists are read straight off the view model. ConstruirContenido has to run
 * before the view is shown, because the tree exists only once it assigns Content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;

namespace NorveLor.Views;

public partial class ReglasView : UserControl
{
    /// <summary>
    /// Builds the tree from the inside out in local variables and attaches nothing to the view
    /// until the final Content assignment, so a half-built tree is never shown. Each call creates a
    /// new set of controls and replaces whatever Content held before.
    /// </summary>
    private void ConstruirContenido()
    {
        // Row 0 is Auto, so it is only as tall as the header. Row 1 is star-sized and takes all
        // the remaining height for the list and the editor.
        var raiz = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(32, 28, 32, 28)
        };

        // Encabezado
        {
            // The star column takes the titles, and the Auto column keeps the button at its
            // natural width, pushed against the right edge.
            var encabezado = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var titulos = new StackPanel { Spacing = 4 };
            titulos.Children.Add(new TextBlock { Classes = { "titulo" }, Text = "Reglas" });
            // This sentence describes how the rules are evaluated, and it goes with the priority
            // label further down, where a lower number wins.
            titulos.Children.Add(Ayuda("Se revisan en orden de prioridad; a cada spool se le aplica la primera que coincide."));
            encabezado.Children.Add(titulos);
            // Bottom alignment lines the button up with the help line under the title, not with
            // the top of the two-line block.
            var nueva = new Button
            {
                Content = "Nueva regla",
                Tag = "nuevo",
                Classes = { "accent", "ico" },
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // Command paths must match command properties on the DataContext. With
            // CommunityToolkit.Mvvm, a method named Nueva marked [RelayCommand] generates
            // NuevaCommand.
            nueva.Bind(Button.CommandProperty, new Binding("NuevaCommand"));
            // Column 1 is the Auto column declared above.
            Grid.SetColumn(nueva, 1);
            encabezado.Children.Add(nueva);
            raiz.Children.Add(encabezado);
        }

        // The list gets a fixed 260 px, 20 px is left empty as a gutter, and the editor stretches
        // over the rest. For a 1000 px wide row that leaves the editor 720 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("260,20,*")
        };
        // Row 1 is the star row under the header.
        Grid.SetRow(grid, 1);

        // Lista
        var lista = new ListBox
        {
            Background = Brushes.Transparent,
            ItemTemplate = PlantillaRegla
        };
        // The list shows whatever collection Reglas holds, and each item is drawn with
        // PlantillaRegla.
        lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Reglas"));
        // SelectedItem binds two-way by default in Avalonia. Clicking a row therefore writes that
        // item into Seleccionada, and setting Seleccionada from code moves the highlight.
        lista.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Seleccionada"));

        // Top alignment lets the card shrink to the height of its items instead of filling the
        // whole row when there are only a few rules.
        var cajaLista = new Border { Child = lista, Padding = new Thickness(8), Classes = { "tarjeta" }, VerticalAlignment = VerticalAlignment.Top };
        grid.Children.Add(cajaLista);

        var panelEditor = new ScrollViewer();
        Grid.SetColumn(panelEditor, 2);
        // When HayEdicion is false the whole form disappears, but the star column keeps its width,
        // so the list does not move.
        panelEditor.Bind(Visual.IsVisibleProperty, new Binding("HayEdicion"));
        // The 12 px right margin keeps the cards away from the right edge of the scroll viewer.
        var formulario = new StackPanel { Spacing = 14, Margin = new Thickness(0, 0, 12, 0) };

        // Datos generales
        {
            var tarjeta = new Border { Classes = { "tarjeta" } };
            var panel = new StackPanel { Spacing = 12 };
            var grillaDatos = new Grid();
            // The subtitle stays in the default column 0, which is star-sized. The two check boxes
            // sit in the Auto columns 1 and 2 at the right end of the same line.
            grillaDatos.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");
            grillaDatos.Children.Add(Subtitulo("1 · ¿Qué spools toma?"));
            var chActiva = new CheckBox { Content = "Activa", Margin = new Thickness(0, 0, 16, 0) };
            // This binding and every other TextBox, CheckBox and ComboBox binding in the form are
            // two-way by default, so edits go straight into the object under Edicion.
            chActiva.Bind(ToggleButton.IsCheckedProperty, new Binding("Edicion.Activa"));
            Grid.SetColumn(chActiva, 1);
            grillaDatos.Children.Add(chActiva);
            var chSim = new CheckBox { Content = "Modo simulación" };
            chSim.Bind(ToggleButton.IsCheckedProperty, new Binding("Edicion.ModoSimulacion"));
            Grid.SetColumn(chSim, 2);
            grillaDatos.Children.Add(chSim);
            panel.Children.Add(grillaDatos);

            var fila = new Grid();
            // The gutter takes 12 px and the rest splits 2:1. At 612 px wide that gives the name
            // 400 px and the priority 200 px.
            fila.ColumnDefinitions = new ColumnDefinitions("2*,12,*");
            fila.RowDefinitions = new RowDefinitions("Auto,Auto");
            var panelNombre = new StackPanel();
            panelNombre.Children.Add(Etiqueta("Nombre de la regla"));
            var txtNombre = new TextBox();
            txtNombre.Bind(TextBox.TextProperty, new Binding("Edicion.Nombre"));
            panelNombre.Children.Add(txtNombre);
            fila.Children.Add(panelNombre);
            var panelPrioridad = new StackPanel();
            Grid.SetColumn(panelPrioridad, 2);
            panelPrioridad.Children.Add(Etiqueta("Prioridad (menor = primero)"));
            var txtPrioridad = new TextBox();
            // The text is written back to Edicion.Prioridad through Avalonia's binding conversion.
            txtPrioridad.Bind(TextBox.TextProperty, new Binding("Edicion.Prioridad"));
            panelPrioridad.Children.Add(txtPrioridad);
            fila.Children.Add(panelPrioridad);
            panel.Children.Add(fila);

            // Six fields in three columns make two rows: queue, spool and user first, then user
            // data, form type and simulation mail.
            var grilla = new UniformGrid { Columns = 3 };
            // Each cell in the first row gets 8 px below it, which separates the two rows. Every
            // cell except those in the third column gets 12 px on its right as a gutter.
            var campoCola = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
            campoCola.Children.Add(Etiqueta("Cola (OUTQ)"));
            var txtCola = new TextBox { Classes = { "mono" } };
            txtCola.Bind(TextBox.TextProperty, new Binding("Edicion.Condiciones.Cola"));
            // The watermark tells the user that an empty filter is read as "any value". This view
            // only stores the text.
            txtCola.Watermark = "Cualquiera";
            campoCola.Children.Add(txtCola);
            grilla.Children.Add(campoCola);
            var campoSpool = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
            campoSpool.Children.Add(Etiqueta("Nombre del spool"));
            var txtSpool = new TextBox { Classes = { "mono" } };
            txtSpool.Bind(TextBox.TextProperty, new Binding("Edicion.Condiciones.NombreSpool"));
            // The watermark is the only place this screen mentions the trailing asterisk pattern.
            // The text is stored exactly as typed.
            txtSpool.Watermark = "Cualquiera · admite EST*";
            campoSpool.Children.Add(txtSpool);
            grilla.Children.Add(campoSpool);
            // This is the third column, so there is no right gutter. It keeps the bottom gap
            // because it is still in the first row.
            var campoUsuario = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            campoUsuario.Children.Add(Etiqueta("Usuario"));
            var txtUsuario = new TextBox { Classes = { "mono" } };
            txtUsuario.Bind(TextBox.TextProperty, new Binding("Edicion.Condiciones.Usuario"));
            txtUsuario.Watermark = "Cualquiera";
            campoUsuario.Children.Add(txtUsuario);
            grilla.Children.Add(campoUsuario);
            // The second row starts here, so these cells drop the bottom margin.
            var campoDatos = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            campoDatos.Children.Add(Etiqueta("Datos de usuario (USRDTA)"));
            var txtDatos = new TextBox { Classes = { "mono" } };
            txtDatos.Bind(TextBox.TextProperty, new Binding("Edicion.Condiciones.DatosUsuario"));
            txtDatos.Watermark = "Cualquiera";
            campoDatos.Children.Add(txtDatos);
            grilla.Children.Add(campoDatos);
            var campoTipoForm = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            campoTipoForm.Children.Add(Etiqueta("Tipo de formulario"));
            var txtTipoForm = new TextBox { Classes = { "mono" } };
            txtTipoForm.Bind(TextBox.TextProperty, new Binding("Edicion.Condiciones.TipoFormulario"));
            txtTipoForm.Watermark = "Cualquiera";
            campoTipoForm.Children.Add(txtTipoForm);
            grilla.Children.Add(campoTipoForm);
            // This is the last cell, in the bottom right, so it needs no margin at all.
            var campoSimCorreo = new StackPanel();
            campoSimCorreo.Children.Add(Etiqueta("Correo de simulación"));
            var txtSimCorreo = new TextBox();
            // The simulation address lives on the rule itself, beside ModoSimulacion, and not
            // under Condiciones.
            txtSimCorreo.Bind(TextBox.TextProperty, new Binding("Edicion.CorreoSimulacion"));
            txtSimCorreo.Watermark = "pruebas@empresa.com";
            campoSimCorreo.Children.Add(txtSimCorreo);
            grilla.Children.Add(campoSimCorreo);
            panel.Children.Add(grilla);

            tarjeta.Child = panel;
            formulario.Children.Add(tarjeta);
        }

        // División por cliente
        {
            var tarjeta = new Border { Classes = { "tarjeta" } };
            var panel = new StackPanel { Spacing = 12 };
            var cabecera = new Grid();
            cabecera.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            cabecera.Children.Add(Subtitulo("2 · División por cliente"));
            var chDividir = new CheckBox { Content = "Dividir en varios documentos" };
            // Dividir sits on the view model, not under Edicion. It drives the
            // visibility of the four-field grid and of the ignore field below it. Those are
            // separate children of the panel, so each needs its own binding.
            chDividir.Bind(ToggleButton.IsCheckedProperty, new Binding("Dividir"));
            Grid.SetColumn(chDividir, 1);
            cabecera.Children.Add(chDividir);
            panel.Children.Add(cabecera);
            // Four columns hold exactly four fields, so they fit on a single row.
            var grilla = new UniformGrid { Columns = 4 };
            grilla.Bind(Visual.IsVisibleProperty, new Binding("Dividir"));
            var campoClave = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            campoClave.Children.Add(Etiqueta("Clave en línea"));
            var txtClave = new TextBox();
            // These paths start at Division, not Edicion, so the split settings are read from a
            // separate view model object and not from the rule's own object.
            txtClave.Bind(TextBox.TextProperty, new Binding("Division.Linea"));
            campoClave.Children.Add(txtClave);
            grilla.Children.Add(campoClave);
            var campoDesdeCol = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            campoDesdeCol.Children.Add(Etiqueta("Desde columna"));
            var txtDesdeCol = new TextBox();
            // Both column bounds are plain text boxes, and the text is converted to whatever type
            // Division uses when it is written back.
            txtDesdeCol.Bind(TextBox.TextProperty, new Binding("Division.DesdeColumna"));
            campoDesdeCol.Children.Add(txtDesdeCol);
            grilla.Children.Add(campoDesdeCol);
            var campoHastaCol = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            campoHastaCol.Children.Add(Etiqueta("Hasta columna"));
            var txtHastaCol = new TextBox();
            txtHastaCol.Bind(TextBox.TextProperty, new Binding("Division.HastaColumna"));
            campoHastaCol.Children.Add(txtHastaCol);
            grilla.Children.Add(campoHastaCol);
            var campoSinClave = new StackPanel();
            campoSinClave.Children.Add(Etiqueta("Páginas sin clave"));
            var cboSinClave = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The choices come from OpcionesSinClave. A value in Division.PaginasSinClave only
            // appears as selected when it matches one of those items.
            cboSinClave.Bind(ItemsControl.ItemsSourceProperty, new Binding("OpcionesSinClave"));
            cboSinClave.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Division.PaginasSinClave"));
            campoSinClave.Children.Add(cboSinClave);
            grilla.Children.Add(campoSinClave);
            panel.Children.Add(grilla);
            var campoIgnorar = new StackPanel();
            campoIgnorar.Bind(Visual.IsVisibleProperty, new Binding("Dividir"));
            campoIgnorar.Children.Add(Etiqueta("Ignorar páginas que contengan"));
            var txtIgnorar = new TextBox();
            // The watermark shows a sample phrase, and the pages matching this text are filtered
            // by whatever consumes Division.
            txtIgnorar.Bind(TextBox.TextProperty, new Binding("Division.IgnorarPaginasQueContengan"));
            txtIgnorar.Watermark = "TOTAL GENERAL";
            campoIgnorar.Children.Add(txtIgnorar);
            panel.Children.Add(campoIgnorar);
            tarjeta.Child = panel;
            formulario.Children.Add(tarjeta);
        }

        // Destinatario
        {
            var tarjeta = new Border { Classes = { "tarjeta" } };
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Subtitulo("3 · ¿A quién se envía?"));
            var cabecera = new StackPanel();
            cabecera.Children.Add(Etiqueta("Método"));
            // MinWidth keeps the combo wide enough to show the longest method name, because it is
            // not stretched like the other combos.
            var cboMetodo = new ComboBox
            {
                MinWidth = 260
            };
            // The methods offered come from Metodos, and the selection is written to Metodo on the
            // view model, not under Edicion.
            cboMetodo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metodos"));
            // The panels below follow EsFijo and EsTabla, not this combo. They
            // switch only if the view model raises change notifications for those flags whenever
            // Metodo changes.
            cboMetodo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Metodo"));
            cabecera.Children.Add(cboMetodo);
            // This help line is static, so it describes every method at once whichever one is
            // selected.
            var ayudaMetodo = Ayuda("CorreoFijo: siempre los mismos · UsuarioAs400 / PorCola / BuscarEnDirectorio: según la página Destinatarios · BuscarEnTabla: consulta SQL al AS/400 · IndicadoPorRpg: USRDFNDTA('MAIL(...)') o línea ##DRAVONIX MAIL=...");
            // The top margin separates the help line from the combo, because this small StackPanel
            // has no Spacing of its own.
            ayudaMetodo.Margin = new Thickness(0, 6, 0, 0);
            cabecera.Children.Add(ayudaMetodo);
            panel.Children.Add(cabecera);

            // Correos fijos
            var panelFijo = new StackPanel();
            panelFijo.Bind(Visual.IsVisibleProperty, new Binding("EsFijo"));
            panelFijo.Children.Add(Etiqueta("Correos (separados por ;)"));
            var txtCorreo = new TextBox();
            // All fixed addresses are kept as one string, and the label asks for semicolons
            // between them. This view does no splitting.
            txtCorreo.Bind(TextBox.TextProperty, new Binding("Edicion.Destinatario.CorreosFijos"));
            panelFijo.Children.Add(txtCorreo);
            panel.Children.Add(panelFijo);

            // SQL
            var panelSql = new StackPanel();
            // The SQL panel is shown only while EsTabla is true, and it is independent of the
            // fixed-address panel above.
            panelSql.Bind(Visual.IsVisibleProperty, new Binding("EsTabla"));
            panelSql.Children.Add(Etiqueta("Consulta (debe devolver CLAVE, CORREO y usar @claves)"));
            // AcceptsReturn and wrapping allow a multi-line query, and MinHeight keeps roughly a
            // few lines visible even when the box is empty.
            var txtSql = new TextBox { Classes = { "mono" }, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70 };
            txtSql.Bind(TextBox.TextProperty, new Binding("Edicion.Destinatario.ConsultaSql"));
            panelSql.Children.Add(txtSql);
            panel.Children.Add(panelSql);

            // The fallback and BCC fields are outside both conditional panels, so they stay
            // visible for every method.
            var grilla = new UniformGrid { Columns = 2 };
            var campoPorDefecto = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            campoPorDefecto.Children.Add(Etiqueta("Si no hay correo, enviar a"));
            var txtPorDefecto = new TextBox();
            txtPorDefecto.Bind(TextBox.TextProperty, new Binding("Edicion.Destinatario.CorreoRespaldo"));
            // The watermark tells the user that leaving this empty keeps the document pending
            // instead of sending it to a fallback address.
            txtPorDefecto.Watermark = "(dejar pendiente)";
            campoPorDefecto.Children.Add(txtPorDefecto);
            grilla.Children.Add(campoPorDefecto);
            var campoCco = new StackPanel();
            campoCco.Children.Add(Etiqueta("Copia oculta (CCO)"));
            var txtCco = new TextBox();
            txtCco.Bind(TextBox.TextProperty, new Binding("Edicion.Destinatario.CopiaOculta"));
            campoCco.Children.Add(txtCco);
            grilla.Children.Add(campoCco);
            panel.Children.Add(grilla);

            tarjeta.Child = panel;
            formulario.Children.Add(tarjeta);
        }

        // Documento y correo
        {
            var tarjeta = new Border { Classes = { "tarjeta" } };
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Subtitulo("4 · Documento y correo"));
            // Three columns hold format, background template and file name on one row.
            var grilla = new UniformGrid { Columns = 3 };
            var campoFormato = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
            campoFormato.Children.Add(Etiqueta("Formato"));
            var cboFormato = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            // Formatos supplies the choices, and the selection goes to Formato on the view model,
            // not under Edicion.Salida.
            cboFormato.Bind(ItemsControl.ItemsSourceProperty, new Binding("Formatos"));
            // This works the same way as Metodo. The template field, its help line and the Excel
            // panel follow EsConFondo and EsExcel, which must be re-raised when Formato
            // changes.
            cboFormato.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Formato"));
            campoFormato.Children.Add(cboFormato);
            grilla.Children.Add(campoFormato);
            var campoPlantilla = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
            campoPlantilla.Bind(Visual.IsVisibleProperty, new Binding("EsConFondo"));
            campoPlantilla.Children.Add(Etiqueta("Plantilla de fondo"));
            var txtPlantilla = new TextBox();
            txtPlantilla.Bind(TextBox.TextProperty, new Binding("Edicion.Salida.Plantilla"));
            txtPlantilla.Watermark = "estado_cuenta";
            campoPlantilla.Children.Add(txtPlantilla);
            grilla.Children.Add(campoPlantilla);
            // The file name is in the last column, so it has no right gutter.
            var campoArchivo = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            campoArchivo.Children.Add(Etiqueta("Nombre del archivo"));
            var txtArchivo = new TextBox { Classes = { "mono" } };
            txtArchivo.Bind(TextBox.TextProperty, new Binding("Edicion.Salida.NombreArchivo"));
            campoArchivo.Children.Add(txtArchivo);
            grilla.Children.Add(campoArchivo);
            panel.Children.Add(grilla);

            var ayudaPlantilla = Ayuda("La plantilla son imágenes en la carpeta 'plantillas' del servicio: nombre_p1.png (primera página) y nombre_pn.png (siguientes), tamaño carta horizontal.");
            // This uses the same EsConFondo flag as the template field, so the explanation appears
            // and disappears together with it.
            ayudaPlantilla.Bind(Visual.IsVisibleProperty, new Binding("EsConFondo"));
            panel.Children.Add(ayudaPlantilla);

            var campoAsunto = new StackPanel();
            campoAsunto.Children.Add(Etiqueta("Asunto del correo"));
            var txtAsunto = new TextBox();
            txtAsunto.Bind(TextBox.TextProperty, new Binding("Edicion.Salida.AsuntoCorreo"));
            campoAsunto.Children.Add(txtAsunto);
            panel.Children.Add(campoAsunto);

            var campoCuerpo = new StackPanel();
            campoCuerpo.Children.Add(Etiqueta("Texto del correo"));
            var txtCuerpo = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70 };
            txtCuerpo.Bind(TextBox.TextProperty, new Binding("Edicion.Salida.CuerpoCorreo"));
            campoCuerpo.Children.Add(txtCuerpo);
            panel.Children.Add(campoCuerpo);

            // This lists the placeholders the user may type into the subject, body and file name.
            // This view does not replace them.
            panel.Children.Add(Ayuda("Variables: {Clave} {Spool} {Cola} {Usuario} {Año} {Mes} {Dia} {Fecha}"));

            // Columnas del Excel
            var panelExcel = new StackPanel { Spacing = 8 };
            // The whole Excel block, meaning the filter, headers, rows and add button, hangs on
            // the single EsExcel flag.
            panelExcel.Bind(Visual.IsVisibleProperty, new Binding("EsExcel"));
            panelExcel.Children.Add(Etiqueta("Solo líneas que cumplan (expresión regular)"));
            var txtFiltro = new TextBox { Classes = { "mono" } };
            txtFiltro.Bind(TextBox.TextProperty, new Binding("Edicion.Salida.FiltroLineasDetalle"));
            // The C# escapes double the backslashes, so the user sees a regular expression with
            // one backslash before each d.
            txtFiltro.Watermark = "^\\d{2}/\\d{2}/\\d{4}";
            panelExcel.Children.Add(txtFiltro);
            // These headers line up with the rows only if PlantillaColumna uses the same
            // widths: 80 for each position, 130 for the type, and the rest for the field name.
            var filaColumnas = new Grid { ColumnDefinitions = new ColumnDefinitions("*,80,80,130,Auto"), Margin = new Thickness(0, 6, 0, 0) };
            // CAMPO stays in column 0, the star column, and lines up with the field name in each
            // row. Column 4 is Auto and gets no header.
            filaColumnas.Children.Add(Ayuda("CAMPO"));
            var encDesde = Ayuda("DESDE");
            Grid.SetColumn(encDesde, 1);
            filaColumnas.Children.Add(encDesde);
            var encHasta = Ayuda("HASTA");
            Grid.SetColumn(encHasta, 2);
            filaColumnas.Children.Add(encHasta);
            var encTipo = Ayuda("TIPO");
            Grid.SetColumn(encTipo, 3);
            filaColumnas.Children.Add(encTipo);
            panelExcel.Children.Add(filaColumnas);
            // A plain ItemsControl has no selection. Each entry in Columnas is drawn by
            // PlantillaColumna, one row per column definition.
            var items = new ItemsControl
            {
                ItemTemplate = PlantillaColumna
            };
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Columnas"));
            panelExcel.Children.Add(items);
            var btnAgregarColumna = new Button { Classes = { "ico" }, Content = "Agregar columna", Tag = "agregar-columna" };
            // Adding a column is left to AgregarColumnaCommand. The rows appear here only if
            // Columnas notifies the control of the change.
            btnAgregarColumna.Bind(Button.CommandProperty, new Binding("AgregarColumnaCommand"));
            panelExcel.Children.Add(btnAgregarColumna);
            panel.Children.Add(panelExcel);

            tarjeta.Child = panel;
            formulario.Children.Add(tarjeta);
        }

        // Al terminar
        {
            var tarjeta = new Border { Classes = { "tarjeta" } };
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Subtitulo("5 · Al terminar"));
            // Three columns hold the success action, the processed queue and the notification
            // address on one row.
            var grilla = new UniformGrid { Columns = 3 };
            var campoAlExito = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            campoAlExito.Children.Add(Etiqueta("Si todo salió bien"));
            var cboAlExito = new ComboBox();
            cboAlExito.Bind(ItemsControl.ItemsSourceProperty, new Binding("Acciones"));
            // The action list comes from Acciones on the view model, while the chosen value is
            // stored on the rule under Edicion.AlTerminar.
            cboAlExito.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Edicion.AlTerminar.SiTodoBien"));
            // Stretch makes the combo fill its cell like the text boxes next to it, since a
            // ComboBox otherwise sizes to its content.
            cboAlExito.HorizontalAlignment = HorizontalAlignment.Stretch;
            campoAlExito.Children.Add(cboAlExito);
            grilla.Children.Add(campoAlExito);
            var campoColaExito = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            campoColaExito.Children.Add(Etiqueta("Cola de procesados"));
            var txtColaExito = new TextBox { Classes = { "mono" } };
            txtColaExito.Bind(TextBox.TextProperty, new Binding("Edicion.AlTerminar.ColaProcesados"));
            campoColaExito.Children.Add(txtColaExito);
            grilla.Children.Add(campoColaExito);
            var campoAvisar = new StackPanel();
            campoAvisar.Children.Add(Etiqueta("Avisar a"));
            var txtAvisar = new TextBox();
            txtAvisar.Bind(TextBox.TextProperty, new Binding("Edicion.AlTerminar.AvisarA"));
            campoAvisar.Children.Add(txtAvisar);
            grilla.Children.Add(campoAvisar);
            panel.Children.Add(grilla);
            // This note covers the failure case that the success combo cannot express: a spool
            // with unsent documents is held.
            panel.Children.Add(Ayuda("Si hubo documentos sin correo o con error, el spool queda retenido en el AS/400 para no perder nada."));
            tarjeta.Child = panel;
            formulario.Children.Add(tarjeta);
        }

        // Botones
        {
            // Both buttons sit at the bottom of the form inside the scroll viewer, so they move
            // with the content.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            var guardar = new Button { Content = "Guardar regla", Classes = { "accent", "ico" }, Tag = "guardar" };
            // Whether Guardar and Eliminar can run depends on the commands' own CanExecute.
            // Avalonia disables a button whose command reports false.
            guardar.Bind(Button.CommandProperty, new Binding("GuardarCommand"));
            var eliminar = new Button { Classes = { "ico" }, Content = "Eliminar", Tag = "eliminar" };
            eliminar.Bind(Button.CommandProperty, new Binding("EliminarCommand"));
            panel.Children.Add(guardar);
            panel.Children.Add(eliminar);
            formulario.Children.Add(panel);

            // The info box and the error box show the same Mensaje. Only MostrarInfo and MensajeEsError
            // decide which style appears, and if both were true the text would show twice.
            var msg = new Border { Classes = { "info" } };
            msg.Bind(Visual.IsVisibleProperty, new Binding("MostrarInfo"));
            var txtMsg = new TextBlock();
            // Both message borders read the same Mensaje, so updating it changes whichever box is
            // currently visible.
            txtMsg.Bind(TextBlock.TextProperty, new Binding("Mensaje"));
            msg.Child = txtMsg;
            formulario.Children.Add(msg);

            var err = new Border { Classes = { "error" } };
            err.Bind(Visual.IsVisibleProperty, new Binding("MensajeEsError"));
            var txtErr = new TextBlock();
            txtErr.Bind(TextBlock.TextProperty, new Binding("Mensaje"));
            err.Child = txtErr;
            formulario.Children.Add(err);
        }

        // Probar con un spool real
        {
            // The 24 px bottom margin leaves room after the last card when the editor is scrolled
            // to the end.
            var tarjeta = new Border { Classes = { "tarjeta" }, Margin = new Thickness(0, 8, 0, 24) };
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(Subtitulo("Probar con un spool real (no envía nada)"));
            panel.Children.Add(Ayuda("Pega el texto de un spool o carga un .txt: verás cuántos documentos salen y a qué correo iría cada uno."));
            // The fixed 160 px height and the mono class, with no wrapping, keep a pasted report's
            // fixed-width columns aligned. Long lines scroll sideways instead of folding.
            var texto = new TextBox { Classes = { "mono" }, AcceptsReturn = true, Height = 160, FontSize = 12 };
            texto.Bind(TextBox.TextProperty, new Binding("TextoPrueba"));
            panel.Children.Add(texto);
            var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            var abrir = new Button { Classes = { "ico" }, Content = "Cargar archivo…", Tag = "cargar-archivo" };
            // Loading a file is handled by PegarArchivoPruebaCommand, which presumably fills
            // TextoPrueba so the text appears in the box above.
            abrir.Bind(Button.CommandProperty, new Binding("PegarArchivoPruebaCommand"));
            botones.Children.Add(abrir);
            var probar = new Button { Classes = { "accent", "ico" }, Content = "Probar regla", Tag = "probar-regla" };
            probar.Bind(Button.CommandProperty, new Binding("ProbarCommand"));
            botones.Children.Add(probar);
            panel.Children.Add(botones);
            var resumen = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
            // ResultadoPrueba is the one-line summary shown above the list of preview documents.
            resumen.Bind(TextBlock.TextProperty, new Binding("ResultadoPrueba"));
            panel.Children.Add(resumen);
            var documentos = new ItemsControl
            {
                ItemTemplate = DocumentoPreviaTemplate
            };
            // Prueba holds the preview documents, and each one is drawn with
            // DocumentoPreviaTemplate.
            documentos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Prueba"));
            // The rows scroll inside the 260 px cap, so documents past it can still be seen.
            panel.Children.Add(new ScrollViewer { MaxHeight = 260, Content = documentos });
            tarjeta.Child = panel;
            formulario.Children.Add(tarjeta);
        }

        // The form goes into the scroll viewer, the scroll viewer into column 2, and the body grid
        // into row 1 of the root. Setting Content last attaches the finished tree in one step.
        panelEditor.Content = formulario;
        grid.Children.Add(panelEditor);
        raiz.Children.Add(grid);

        Content = raiz;
    }

    /// <summary>
    /// The three helpers build identical TextBlocks that differ only in style class, so label,
    /// subtitle and help text get their entire look from styles matched on that class name.
    /// </summary>
    private static TextBlock Etiqueta(string texto)
    {
        return new TextBlock { Classes = { "etiqueta" }, Text = texto };
    }

    /// <summary>
    /// This is used for each card's numbered heading and for the heading of the test area.
    /// </summary>
    private static TextBlock Subtitulo(string texto)
    {
        return new TextBlock { Classes = { "subtitulo" }, Text = texto };
    }

    /// <summary>
    /// Besides longer explanations, this is also used for the short Excel column headers, so they
    /// get the muted help style and not the label style.
    /// </summary>
    private static TextBlock Ayuda(string texto)
    {
        return new TextBlock { Classes = { "ayuda" }, Text = texto };
    }
}
