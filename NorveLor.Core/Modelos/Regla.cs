namespace NorveLor.Core.Modelos;

/// <summary>
/// Regla de procesamiento: si un spool cumple las condiciones se parte en documentos
/// (uno por cada clave), se asigna destinatario a cada uno y se genera/envía el archivo.
/// </summary>
public sealed class Regla
{
    /// <summary>
    /// A new 32-character hex value without hyphens on every construction, unless the value is
    /// overwritten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = "";
    public int Prioridad { get; set; } = 100;
    public bool Activa { get; set; } = true;

    public CondicionesRegla Condiciones { get; set; } = new();
    /// <summary>
    /// Unlike the other sections, this one has no default instance and stays null until it is
    /// assigned.
    /// </summary>
    public DivisionRegla Division { get; set; }
    public DestinatarioRegla Destinatario { get; set; } = new();
    public SalidaRegla Salida { get; set; } = new();
    public FinalRegla AlTerminar { get; set; } = new();

    /// <summary>Si se activa, los correos se desvían a la dirección de simulación en vez de al destinatario real.</summary>
    public bool ModoSimulacion { get; set; }
    /// <summary>
    /// When null, the options default is used. It may list several addresses separated by ';' or
    /// ','.
    /// </summary>
    public string? CorreoSimulacion { get; set; }
}

public sealed class CondicionesRegla
{
    public string? Cola { get; set; }
    public string? NombreSpool { get; set; }
    public string? Usuario { get; set; }
    public string? DatosUsuario { get; set; }
    public string? TipoFormulario { get; set; }
}

/// <summary>Cómo partir un spool en documentos.</summary>
public sealed class DivisionRegla
{
    public int Linea { get; set; }
    public int DesdeColumna { get; set; }
    public int HastaColumna { get; set; } = 0;
    public PaginasSinClave PaginasSinClave { get; set; } = PaginasSinClave.AdjuntarALaAnterior;
    public string? IgnorarPaginasQueContengan { get; set; }
}

public sealed class DestinatarioRegla
{
    /// <summary>
    /// Without a setting, each document key is resolved by lookup.
    /// </summary>
    public MetodoDestinatario Metodo { get; set; } = MetodoDestinatario.BuscarEnTabla;
    /// <summary>Lista fija: a.b@empresa.example;c.d@empresa.example</summary>
    public string? CorreosFijos { get; set; }
    public string? ConsultaSql { get; set; }
    public string? Conexion { get; set; }
    /// <summary>
    /// Used only when no valid address remains after cleaning. It may be a list.
    /// </summary>
    public string? CorreoRespaldo { get; set; }
    /// <summary>
    /// Split like the other lists and added to every message sent for the rule.
    /// </summary>
    public string? CopiaOculta { get; set; }
}

public sealed class SalidaRegla
{
    public FormatoSalida Formato { get; set; } = FormatoSalida.Pdf;
    public string? Plantilla { get; set; }
    /// <summary>
    /// Plantilla del archivo con tokens: {Clave} {Cola} {Usuario} {Spool} {Fecha} {Año} {Mes}.
    /// </summary>
    public string NombreArchivo { get; set; } = "{Spool}_{Clave}_{Año}-{Mes}.pdf";
    /// <summary>
    /// Expanded like the file name but not sanitized.
    /// </summary>
    public string AsuntoCorreo { get; set; } = "{Spool} {Clave}";
    /// <summary>
    /// When null, a fixed default text is sent.
    /// </summary>
    public string? CuerpoCorreo { get; set; }
    public string? CarpetaDestino { get; set; }
    public bool Archivar { get; set; } = true;
    public List<ColumnaExcel> ColumnasExcel { get; set; } = [];
    public string? FiltroLineasDetalle { get; set; }
}

public sealed class ColumnaExcel
{
    public string Nombre { get; set; } = "";
    public int Desde { get; set; }
    public int Hasta { get; set; }
    public TipoColumna Tipo { get; set; } = TipoColumna.Texto;
    public string FormatoFecha { get; set; } = "dd/MM/yyyy";
}

public sealed class FinalRegla
{
    public AccionFinal SiTodoBien { get; set; }
    /// <summary>
    /// Read only when SiTodoBien is MoverCola. A blank value leaves the spool in place.
    /// </summary>
    public string? ColaProcesados { get; set; } = "PROCESADOS";
    public string? AvisarA { get; set; }
}
