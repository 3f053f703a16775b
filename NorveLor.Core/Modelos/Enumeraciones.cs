namespace NorveLor.Core.Modelos;

/// <summary>Cómo se obtienen los correos de cada documento.</summary>
public enum MetodoDestinatario { CorreoFijo, UsuarioAs400, PorCola, BuscarEnTabla, BuscarEnDirectorio, IndicadoPorRpg }

/// <summary>Archivo que se genera. El PDF admite un fondo opcional.</summary>
public enum FormatoSalida { Pdf, Excel }

public enum TipoColumna { Texto, Numero, Fecha }

/// <summary>Qué se hace con el spool cuando todo salió bien.</summary>
public enum AccionFinal { Retener, Borrar, MoverCola }

/// <summary>Qué se hace con una página sin clave.</summary>
public enum PaginasSinClave { AdjuntarALaAnterior, DocumentoInterno, Descartar }

public enum EstadoDocumento { Pendiente, Enviado, Simulado, SinCorreo, Rechazado }
