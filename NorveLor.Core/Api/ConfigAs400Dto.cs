namespace NorveLor.Core.Api;

/// <summary>
/// Configuración de conexión a la IBM i (credenciales y cola de salida). La clave, igual que
/// en <c>ConfigCorreoDto</c>, viaja en claro dentro de la misma petición.
/// </summary>
public sealed record ConfigAs400Dto(
    bool UsarAs400,
    string Nombre,
    string Sistema,
    int Puerto,
    string Usuario,
    string Clave,
    bool TieneClave,
    string Driver,
    string OpcionesAdicionales,
    string FuncionDatosSpool,
    string Colas,
    int IntervaloSegundos,
    int LineasPorPagina,
    string Controlador = "Integrado",
    int Ccsid = 37
);
