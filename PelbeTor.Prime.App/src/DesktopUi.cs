using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Size of an exported figure. Height 0 keeps the element's aspect ratio; Dpi is written into the PNG.</summary>
public sealed class PngExportOptions
{
    public int PixelWidth { get; set; } = 2400;
    public int PixelHeight { get; set; }
    public double Dpi { get; set; } = 300;

    public void Validate()
    {
        if (PixelWidth is < 64 or > 16384 || PixelHeight is < 0 or > 16384 || PixelHeight is > 0 and < 64 || !double.IsFinite(Dpi) || Dpi is < 72 or > 1200)
            throw new ArgumentException("PNG: 64–16384 px per side and 72–1200 dpi. / PNG: 64–16384 px per side and 72–1200 dpi.");
    }
}

/// <summary>Renders a drawing of an element's layout size into a PNG of the requested pixel size.</summary>
public static class PngPlotExporter
{
    /// <summary>
    /// The drawing is made in the element's own coordinates and scaled to the pixel size. A fully transparent image is
    /// refused before anything is written; the file is written beside the target and moved in place, replacing an existing
    /// file only when overwrite is true.
    /// </summary>
    public static void Export(string path, FrameworkElement element, PngExportOptions options, Action<DrawingContext> draw, bool overwrite, CancellationToken ct)
    {
        options.Validate();
        string target = Path.GetFullPath(path);
        if (!overwrite && File.Exists(target)) throw new IOException("The figure already exists and is not replaced: " + target);
        element.UpdateLayout();
        if (element.ActualWidth < 1 || element.ActualHeight < 1) throw new InvalidOperationException("The figure has no layout size yet; show it before exporting.");
        int width = options.PixelWidth, height = options.PixelHeight > 0 ? options.PixelHeight : Math.Max(1, (int)Math.Ceiling(element.ActualHeight * width / element.ActualWidth));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(width / element.ActualWidth, height / element.ActualHeight));
            draw(dc);
            dc.Pop();
        }
        ct.ThrowIfCancellationRequested();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var pixels = new byte[checked(width * height * 4)];
        bitmap.CopyPixels(pixels, width * 4, 0);
        if (!pixels.Where((_, i) => i % 4 == 3).Any(b => b != 0))
            throw new InvalidOperationException("El motor gráfico WPF no ha generado píxeles. No se exportará una figura vacía.");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(width, height, options.Dpi, options.Dpi, PixelFormats.Pbgra32, null, pixels, width * 4)));
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) encoder.Save(stream);
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, target, overwrite);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// Follows UiText.Language for the fixed texts of a window: button and item contents, headers, unnamed text blocks and
/// string tool tips. The Spanish text first seen is kept as the source; a text the code changed since is taken as the new
/// source. Named text blocks are filled by code and left alone, as is any element (and its content) marked with SetSkip.
/// </summary>
public static class DesktopUiLocalization
{
    public static readonly DependencyProperty SkipProperty = DependencyProperty.RegisterAttached("Skip", typeof(bool), typeof(DesktopUiLocalization), new PropertyMetadata(false));
    static readonly DependencyProperty MemoProperty = DependencyProperty.RegisterAttached("Memo", typeof(Dictionary<DependencyProperty, (string Source, string Shown)>), typeof(DesktopUiLocalization));

    public static void SetSkip(DependencyObject element, bool value) => element.SetValue(SkipProperty, value);
    public static bool GetSkip(DependencyObject element) => (bool)element.GetValue(SkipProperty);

    public static void Apply(DependencyObject root, string language)
    {
        if (GetSkip(root)) return;
        switch (root)
        {
            case HeaderedContentControl h: Translate(h, HeaderedContentControl.HeaderProperty, language); Translate(h, ContentControl.ContentProperty, language); break;
            case ContentControl c: Translate(c, ContentControl.ContentProperty, language); break;
            case TextBlock { Name.Length: 0 } t when t.Inlines.All(i => i is System.Windows.Documents.Run): Translate(t, TextBlock.TextProperty, language); break;
        }
        if (root is FrameworkElement f) Translate(f, FrameworkElement.ToolTipProperty, language);
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToArray()) Apply(child, language);
    }

    static void Translate(DependencyObject element, DependencyProperty property, string language)
    {
        if (element.GetValue(property) is not string current || current.Length == 0) return;
        var memo = (Dictionary<DependencyProperty, (string Source, string Shown)>?)element.GetValue(MemoProperty);
        if (memo is null) element.SetValue(MemoProperty, memo = []);
        string source = memo.TryGetValue(property, out var seen) && seen.Shown == current ? seen.Source : current;
        string shown = Text(source, language);
        memo[property] = (source, shown);
        if (shown != current) element.SetValue(property, shown);
    }

    /// <summary>The shared table first, then the studio's own labels.</summary>
    public static string Text(string spanish, string language)
    {
        string shared = UiText.TranslateDisplay(spanish, language);
        return language == "en" && shared == spanish && English.TryGetValue(spanish, out var own) ? own : shared;
    }

    static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["Demostración"] = "Demo", ["Importar Bruker…"] = "Import Bruker…", ["Abrir…"] = "Open…", ["Guardar…"] = "Save…",
        ["Exportar informes…"] = "Export reports…", ["Lote…"] = "Batch…", ["Deshacer"] = "Undo", ["Rehacer"] = "Redo",
        ["Historial…"] = "History…", ["Estación Beatrix…"] = "Beatrix station…", ["Ayuda"] = "Help", ["Cancelar"] = "Cancel",
        ["Detectar máximos"] = "Detect maxima", ["Sin selección"] = "No selection", ["Semiancho de la región (ppm)"] = "Region half-width (ppm)",
        ["Ajustar región (D ± error)"] = "Fit region (D ± error)", ["Añadir referencia interna…"] = "Add internal reference…",
        ["Espectros y atenuación…"] = "Spectra and attenuation…", ["Deriva espectral…"] = "Spectral drift…", ["Alinear espectros…"] = "Align spectra…",
        ["Condiciones comunes…"] = "Common conditions…", ["Modelo de masa…"] = "Mass model…", ["Método"] = "Method", ["Protocolo MF"] = "MF protocol",
        ["legado v1"] = "legacy v1", ["firmado v2"] = "signed v2", ["firmado v2.2"] = "signed v2.2",
        ["D mín. (10⁻⁹ m²/s)"] = "D min (10⁻⁹ m²/s)", ["D máx. (10⁻⁹ m²/s)"] = "D max (10⁻⁹ m²/s)", ["δ mín. (ppm)"] = "δ min (ppm)", ["δ máx. (ppm)"] = "δ max (ppm)",
        ["Iteraciones"] = "Iterations", ["Rango"] = "Rank", ["Revisión previa de soporte"] = "Support preflight", ["Parámetros avanzados…"] = "Advanced parameters…",
        ["Campo gaussiano 2D (modelo)"] = "2D Gaussian field (model)", ["Opciones del campo 2D…"] = "2D field options…", ["Diccionario 2D actual"] = "Current 2D dictionary",
        ["Escala"] = "Scale", ["ZenteTix · empírica (concentración)"] = "ZenteTix · empirical (concentration)", ["ZenteTix · curva propia"] = "ZenteTix · custom curve",
        ["Calcular mapa"] = "Calculate map", ["Banda"] = "Band", ["Picos cruzados"] = "Cross peaks", ["Atenuaciones (doble clic: espectros)"] = "Attenuations (double-click: spectra)",
        ["Encuadrar señales"] = "Fit signals", ["Rango completo"] = "Full range", ["Todas las bandas"] = "All bands",
        ["DOSY convencional"] = "Conventional DOSY", ["Difusión ultrarrápida"] = "Ultrafast diffusion", ["DOSY ultrarrápido experimental"] = "Experimental ultrafast DOSY",
        ["Señal local · TRAIn / comparar"] = "Local signal · TRAIn / compare", ["TRAIn coherente · señal y mapa"] = "Coherent TRAIn · signal and map",
        ["Inspeccionar componentes de la proyección"] = "Inspect projection components", ["Análisis de componentes"] = "Component analysis",
        ["Parámetros de la rejilla…"] = "Grid parameters…", ["Revisión con el asistente…"] = "Assistant review…", ["Vista previa del soporte D…"] = "D support preview…",
        ["Ampliar el eje D automáticamente"] = "Widen the D axis automatically", ["Promedio de todas las rampas…"] = "All-ramps average…",
        ["Calibración del mapa por familia…"] = "Family map calibration…", ["Revisar carpeta Bruker (1D / 2D 2rr)…"] = "Review Bruker folder (1D / 2D 2rr)…",
        ["Preguntar a Beatrix…"] = "Ask Beatrix…", ["Preferencias del asistente…"] = "Assistant preferences…",
        ["TRAIn-MF firmado v2.2 · parámetros"] = "Signed TRAIn-MF v2.2 · settings", ["Rango máximo"] = "Maximum rank", ["σ independiente (vacío: sin σ)"] = "Independent σ (empty: none)",
        ["Fuente de σ"] = "σ source", ["Modelo de ruido"] = "Noise model", ["Filas de validación (índices, p. ej. 2,7,12)"] = "Validation rows (indices, e.g. 2,7,12)",
        ["σ revisada de forma independiente"] = "σ reviewed independently",
        ["Calibración de la biblioteca de sondas…"] = "Probe-library calibration…",
    };
}
