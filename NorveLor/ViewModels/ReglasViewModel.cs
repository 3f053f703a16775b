using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;
using NorveLor.Servicios;

namespace NorveLor.ViewModels;

/// <summary>Constructor visual de reglas: ¿a quién le mando qué?</summary>
public partial class ReglasViewModel : PaginaBase
{
    private readonly NorveLorApiClient _api;
    /// <summary>
    /// Used only by Copiar, so that enum values survive the JSON round trip that makes deep copies
    /// of rules.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public ReglasViewModel(NorveLorApiClient api)
    {
        _api = api;
        // Every value of each enum, exposed as the fixed choices the editor offers.
        Metodos = Enum.GetValues<MetodoDestinatario>();
        Formatos = Enum.GetValues<FormatoSalida>();
        OpcionesSinClave = Enum.GetValues<PaginasSinClave>();
        Acciones = Enum.GetValues<AccionFinal>();
        TiposColumna = Enum.GetValues<TipoColumna>();
    }

    public ObservableCollection<Regla> Reglas { get; } = [];
    public ObservableCollection<ColumnaExcel> Columnas { get; } = [];
    public ObservableCollection<VistaPreviaDocumentoDto> Prueba { get; } = [];

    public MetodoDestinatario[] Metodos { get; }
    public FormatoSalida[] Formatos { get; }
    public PaginasSinClave[] OpcionesSinClave { get; }
    public AccionFinal[] Acciones { get; }
    public TipoColumna[] TiposColumna { get; }

    /// <summary>
    /// Seleccionada is the rule picked in the list, while Edicion is a separate deep copy that the
    /// editor changes, so list items stay untouched until a save and reload.
    /// </summary>
    [ObservableProperty] private Regla? seleccionada;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HayEdicion))] private Regla? edicion;
    [ObservableProperty] private bool dividir;
    [ObservableProperty] private DivisionRegla division = new();
    [ObservableProperty] private string textoPrueba = "";
    [ObservableProperty] private string resultadoPrueba = "";
    /// <summary>
    /// Changing Metodo or Formato re-raises the flags that show or hide the sections for table
    /// lookup, fixed email, Excel columns and PDF.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsTabla), nameof(EsFijo))]
    private MetodoDestinatario metodo;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsExcel), nameof(EsConFondo))]
    private FormatoSalida formato;

    public bool HayEdicion => Edicion is not null;
    public bool EsTabla => Metodo == MetodoDestinatario.BuscarEnTabla;
    public bool EsFijo => Metodo == MetodoDestinatario.CorreoFijo;
    public bool EsExcel => Formato == FormatoSalida.Excel;
    public bool EsConFondo => Formato == FormatoSalida.Pdf;

    public override Task AlMostrarAsync() => CargarAsync();

    [RelayCommand]
    private async Task CargarAsync()
    {
        await EjecutarAsync(async () =>
        {
            // The Id is read before the list is cleared so that the same rule can be reselected
            // after reloading, and the first rule is used when it no longer exists; reselecting
            // replaces Edicion with a fresh copy, which drops unsaved edits, while an empty list
            // leaves Edicion as it was.
            var recordar = Edicion?.Id;
            Reglas.Clear();
            foreach (var r in await _api.ReglasAsync()) Reglas.Add(r);
            Seleccionada = Reglas.FirstOrDefault(r => r.Id == recordar) ?? Reglas.FirstOrDefault();
        });
    }

    partial void OnSeleccionadaChanged(Regla? value)
    {
        // A null selection, as set by Nueva, leaves the current edit in place.
        if (value is not null) Editar(Copiar(value));
    }

    private void Editar(Regla r)
    {
        Edicion = r;
        Dividir = r.Division is not null;
        Division = r.Division ?? new DivisionRegla { Linea = 1, DesdeColumna = 1, HastaColumna = 10 };
        Metodo = r.Destinatario.Metodo;
        Formato = r.Salida.Formato;
        Columnas.Clear();
        // Columnas is the editable list of Excel columns, and Armar writes it back into the rule.
        foreach (var c in r.Salida.ColumnasExcel) Columnas.Add(c);
        Prueba.Clear();
        ResultadoPrueba = "";
    }

    [RelayCommand]
    private void Nueva()
    {
        Seleccionada = null;
        Editar(new Regla
        {
            Nombre = "Nueva regla",
            Prioridad = (Reglas.Count == 0 ? 0 : Reglas.Max(r => r.Prioridad)) + 1,
            ModoSimulacion = true
        });
        Mostrar("Completa la regla y pulsa Guardar. Empieza en modo simulación.", false);
    }

    [RelayCommand]
    private void AgregarColumna() => Columnas.Add(new ColumnaExcel { Nombre = $"Campo {Columnas.Count + 1}", Desde = 1, Hasta = 10 });

    [RelayCommand]
    private void QuitarColumna(ColumnaExcel c) => Columnas.Remove(c);

    private Regla Armar()
    {
        // Starts from a copy of Edicion and then applies the fields edited outside it, so Edicion
        // itself is not changed by building.
        var r = Copiar(Edicion!);
        r.Division = Dividir ? Division : null;
        r.Destinatario.Metodo = Metodo;
        r.Salida.Formato = Formato;
        r.Salida.ColumnasExcel = [.. Columnas];
        return r;
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        if (Edicion is null) return;
        var r = Armar();
        // Checks run on the built rule, so an Excel format with no columns is rejected before any
        // call to the API.
        if (string.IsNullOrWhiteSpace(r.Nombre)) { Mostrar("La regla necesita un nombre.", true); return; }
        if (r.Salida.Formato == FormatoSalida.Excel && r.Salida.ColumnasExcel.Count == 0)
        { Mostrar("Para Excel agrega al menos una columna.", true); return; }

        await EjecutarAsync(async () =>
        {
            await _api.GuardarReglaAsync(r);
            // Edicion takes the Id held by r after the save, so the reload in CargarAsync can find
            // and reselect the saved rule.
            Edicion!.Id = r.Id;
            await CargarAsync();
        }, $"Regla \"{r.Nombre}\" guardada. Se aplica desde el próximo ciclo.");
    }

    [RelayCommand]
    private async Task EliminarAsync()
    {
        // A new rule that has not been saved yet has no matching Id in the list, so there is
        // nothing to delete.
        if (Edicion is null || !Reglas.Any(r => r.Id == Edicion.Id)) return;
        var nombre = Edicion.Nombre;
        await EjecutarAsync(async () =>
        {
            await _api.EliminarReglaAsync(Edicion.Id);
            // Edicion is cleared before the reload, so no Id is remembered and the first remaining
            // rule is selected.
            Edicion = null;
            await CargarAsync();
        }, $"Regla \"{nombre}\" eliminada.");
    }

    [RelayCommand]
    private async Task PegarArchivoPruebaAsync()
    {
        var texto = await Archivos.LeerTextoAsync("Elige un spool de muestra (.txt)");
        // A null result leaves the current sample text as it was.
        if (texto is not null) TextoPrueba = texto;
    }

    [RelayCommand]
    private async Task ProbarAsync()
    {
        if (Edicion is null) return;
        if (string.IsNullOrWhiteSpace(TextoPrueba))
        { Mostrar("Pega el texto de un spool o carga un archivo de muestra.", true); return; }

        await EjecutarAsync(async () =>
        {
            // The preview uses the unsaved edits built by Armar, not the stored rule.
            var v = await _api.VistaPreviaAsync(Armar(), TextoPrueba);
            Prueba.Clear();
            foreach (var d in v.Detalle) Prueba.Add(d);
            // Entries whose Correos starts with '(' are counted as documents without an email
            // address.
            var sinCorreo = v.Detalle.Count(d => d.Correos.StartsWith('('));
            // For example, 12 pages split into 5 documents with 2 lacking an email gives "12
            // páginas → 5 documentos · 2 sin correo", followed by any warning on a new line.
            ResultadoPrueba = $"{v.Paginas} páginas → {v.Documentos} documentos" +
                              (sinCorreo > 0 ? $" · {sinCorreo} sin correo" : "") +
                              (v.Advertencia is null ? "" : $"\n{v.Advertencia}");
        });
    }

    /// <summary>
    /// Makes a deep copy by serializing the rule to JSON and reading it back, so the copy shares no
    /// objects with the source.
    /// </summary>
    private static Regla Copiar(Regla r) =>
        JsonSerializer.Deserialize<Regla>(JsonSerializer.Serialize(r, Json), Json)!;
}
