namespace NorveLor.Infrastructure.Correo;

public sealed class SmtpOptions
{
    /// <summary>Smtp = envía de verdad. Carpeta = solo guarda el correo como .eml.</summary>
    public string Modo { get; set; } = "Smtp";
    public string CarpetaCorreos { get; set; } = "correos-prueba";

    public string Servidor { get; set; } = "smtp.office365.com";
    /// <summary>
    /// 587 pairs with StartTls; when StartTls is false, MailKit chooses through Auto.
    /// </summary>
    public int Puerto { get; set; } = 587;
    public bool StartTls { get; set; } = true;
    public string Usuario { get; set; } = "";
    /// <summary>
    /// Used only when Usuario is not empty.
    /// </summary>
    public string Clave { get; set; } = "";
    public string Remitente { get; set; } = "";
    public string NombreRemitente { get; set; } = "NorveLor";
    /// <summary>Tope de envíos por minuto hacia el servidor SMTP.</summary>
    public int CorreosPorMinuto { get; set; } = 25;
}
