/*
 * Options with one settable string, Entrada, whose default is spool-prueba.
 */
using Microsoft.Extensions.Options;
using NorveLor.Core.Abstracciones;

namespace NorveLor.Infrastructure.Carpeta;

public sealed class CarpetaOptions
{
    public string Entrada { get; set; } = "spool-prueba";
}
