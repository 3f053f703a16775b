// Stands in for QuestPDF (no version may be used here): the fluent calls QuestPdfRenderer makes,
// drawn into a real PDF through PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _paginas = [];

    public static Document Create(Action<DocumentContainer> handler)
    {
        var documento = new Document();
        handler(new DocumentContainer(documento._paginas));
        return documento;
    }

    /// <summary>Dibuja cada página; el contenido que no cabe sigue en otra hoja con el mismo formato.</summary>
    public void GeneratePdf(string filePath)
    {
        FontManager.InstalarResolvedor();
        using var pdf = new PdfDocument();
        foreach (var pagina in _paginas)
            Dibujar(pdf, pagina);
        pdf.Save(filePath);
    }

    private static void Dibujar(PdfDocument pdf, PageDescriptor p)
    {
        // Only the family, size and line height of the style are used, and text is always drawn
        // regular and black here; QuestPDF also applies the weight, italics and colour set on a
        // text style.
        var fuente = new XFont(p.Estilo.Family, p.Estilo.Size, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
        var natural = fuente.GetHeight();
        var alto = natural * p.Estilo.Line;
        var lineas = p.Contenido.Lineas().ToList();
        var i = 0;
        do
        {
            var hoja = pdf.AddPage();
            hoja.Width = p.Tamano.Width;
            hoja.Height = p.Tamano.Height;
            using var g = XGraphics.FromPdfPage(hoja);
            if (p.Fondo.Imagen is { } ruta)
                DibujarImagen(g, ruta, p.Fondo.AjustarArea, p.Tamano.Width, p.Tamano.Height);
            var y = (double)p.MargenSuperior;
            var primera = true;
            // Each line is drawn as given, never wrapped, and the right margin is never read,
            // whereas QuestPDF wraps text to the width between the margins.
            for (; i < lineas.Count && (primera || y + alto <= p.Tamano.Height - p.MargenInferior); i++, y += alto, primera = false)
                g.DrawString(lineas[i], fuente, XBrushes.Black, p.MargenIzquierdo, y + (alto - natural) / 2, XStringFormats.TopLeft);
        } while (i < lineas.Count);
    }

    private static void DibujarImagen(XGraphics g, string ruta, bool ajustarArea, double ancho, double alto)
    {
        using var imagen = XImage.FromFile(ruta);
        var escala = ajustarArea
            ? Math.Min(ancho / imagen.PixelWidth, alto / imagen.PixelHeight)
            : ancho / imagen.PixelWidth;
        g.DrawImage(imagen, 0, 0, imagen.PixelWidth * escala, imagen.PixelHeight * escala);
    }
}

public sealed class DocumentContainer
{
    private readonly List<PageDescriptor> _paginas;

    internal DocumentContainer(List<PageDescriptor> paginas) => _paginas = paginas;

    public void Page(Action<PageDescriptor> handler)
    {
        var pagina = new PageDescriptor();
        handler(pagina);
        _paginas.Add(pagina);
    }
}

public sealed class PageDescriptor
{
    // A4, como la biblioteca original cuando no se indica tamaño.
    internal PageSize Tamano { get; private set; } = new(595.4f, 841.9f);
    internal float MargenIzquierdo { get; private set; }
    internal float MargenDerecho { get; private set; }
    internal float MargenSuperior { get; private set; }
    internal float MargenInferior { get; private set; }
    internal TextStyle Estilo { get; private set; } = new();
    internal Container Fondo { get; } = new();
    internal Container Contenido { get; } = new();

    public void Size(PageSize pageSize) => Tamano = pageSize;

    public void MarginHorizontal(float value, Unit unit) => MargenIzquierdo = MargenDerecho = Unidades.APuntos(value, unit);

    public void MarginTop(float value, Unit unit) => MargenSuperior = Unidades.APuntos(value, unit);

    public void MarginBottom(float value, Unit unit) => MargenInferior = Unidades.APuntos(value, unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Estilo = handler(Estilo);

    /// <summary>Capa bajo el contenido; ocupa la página entera, sin márgenes.</summary>
    public Container Background() => Fondo;

    public Container Content() => Contenido;
}

/// <summary>Un hueco que recibe una imagen, una columna o un texto.</summary>
public sealed class Container
{
    internal string? Imagen { get; private set; }
    internal bool AjustarArea { get; set; }
    private List<Container>? _filas;
    private string? _texto;

    public ImageDescriptor Image(string filePath)
    {
        Imagen = filePath;
        return new ImageDescriptor(this);
    }

    public void Column(Action<ColumnDescriptor> handler)
    {
        var columna = new ColumnDescriptor();
        handler(columna);
        _filas = columna.Filas;
    }

    public void Text(string text) => _texto = text;

    /// <summary>
    /// A text always comes back as one line, whatever it holds; QuestPDF lays a text out over as
    /// many lines as it needs.
    /// </summary>
    internal IEnumerable<string> Lineas() =>
        _texto is not null ? [_texto] : _filas?.SelectMany(f => f.Lineas()) ?? [];
}

public sealed class ColumnDescriptor
{
    internal List<Container> Filas { get; } = [];

    public Container Item()
    {
        var fila = new Container();
        Filas.Add(fila);
        return fila;
    }
}

public sealed class ImageDescriptor
{
    private readonly Container _contenedor;

    internal ImageDescriptor(Container contenedor) => _contenedor = contenedor;

    /// <summary>Escala la imagen, sin deformarla, hasta llenar el área por su lado más justo.</summary>
    public void FitArea() => _contenedor.AjustarArea = true;
}
