/*
 * Maps the app's map-method selection ids to solver settings and back. A fixed list of descriptors
 * pairs each id with a family, Spanish and English texts, and the DosyOptions.Algorithm,
 * MfProtocol and grid InversionMethod it selects. Find looks an id up, and SelectionId works the
 * other way, from DosyOptions to an id. WithGridGeometry builds a new options object for
 * explicit-grid solvers: it writes the solver's D range into the grid recipe, cuts that recipe
 * down with NumericalSettings, and copies the recipe's grid size and spacing back, so the map axis
 * and the grid agree.
 */
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>
/// One entry of the map-method list. Id is the app's selection id; Algorithm, MfProtocol and GridMethod are the
/// DosyOptions.Algorithm, DosyOptions.MfProtocol and ApiGridSettings.InversionMethod it selects (null = left as is).
/// Family is "library", "continuous", "grid", "joint" or "discrete".
/// </summary>
public sealed record DiffusionAlgorithmDescriptor(string Id, string Family, string? Algorithm, string? MfProtocol, string? GridMethod,
    string LabelEs, string LabelEn, string DescriptionEs, string DescriptionEn)
{
    /// <summary>
    /// Any language other than exactly "es" gets the English text, so "en", "es-ES" and null all
    /// fall back to English.
    /// </summary>
    public string Label(string language) => language == "es" ? LabelEs : LabelEn;
    public string Description(string language) => language == "es" ? DescriptionEs : DescriptionEn;
}

/// <summary>The map methods Prime offers and the mapping between DosyOptions and their selection ids.</summary>
public static class DiffusionAlgorithmCatalogue
{
    /// <summary>
    /// A legacy-v1 MF request keeps the plain "mf-nnls256" id; any other protocol gets
    /// SignedMfPrefix plus the protocol, e.g. "train-mf-signed-" + "signed-v2" =
    /// "train-mf-signed-signed-v2", which is a descriptor id.
    /// </summary>
    public const string LegacyMfProtocol = "legacy-v1";
    public const string SignedMfProtocol = "signed-v2";
    public const string SignedV22MfProtocol = "signed-v2.2";
    public const string SignedMfPrefix = "train-mf-signed-";
    /// <summary>
    /// A grid id is this prefix plus the grid InversionMethod, e.g. "grid:tikhonov";
    /// NumericalSettings checks support by looking up exactly that composed id.
    /// </summary>
    public const string GridPrefix = "grid:";

    /// <summary>
    /// The two grid entries share Algorithm "train-per-bin" and differ only in GridMethod, and the
    /// three "mf-nnls256" entries differ only in MfProtocol; SelectionId relies on those fields to
    /// tell them apart.
    /// </summary>
    public static IReadOnlyList<DiffusionAlgorithmDescriptor> All { get; } =
    [
        new("train-per-bin", "continuous", "train-per-bin", null, null,
            "TRAIn por columna", "TRAIn per column",
            "TRAIn (Xu y Zhang, 2014) no negativo en cada columna espectral, con normalización firmada común por máximo absoluto; cada espectro es su propia fila.",
            "Non-negative TRAIn (Xu & Zhang, 2014) on each spectral column, with one shared signed max-abs normalisation; every spectrum is its own row."),
        new(GridPrefix + "train", "grid", "train-per-bin", null, "train",
            "Rejilla explícita · TRAIn", "Explicit grid · TRAIn",
            "Receta de inversión 1D explícita (TRAIn) aplicada a cada columna del mapa con normalización firmada común.",
            "Explicit 1D inversion recipe (TRAIn) applied to every map column with one shared signed normalisation."),
        new(GridPrefix + "tikhonov", "grid", "train-per-bin", null, "tikhonov",
            "Rejilla explícita · Tikhonov", "Explicit grid · Tikhonov",
            "Receta de inversión 1D explícita (Tikhonov no negativo, orden 2) aplicada a cada columna del mapa con normalización firmada común.",
            "Explicit 1D inversion recipe (non-negative Tikhonov, order 2) applied to every map column with one shared signed normalisation."),
        new("api", "library", null, null, null,
            "Diffusion-Inversion · Tikhonov", "Diffusion-Inversion · Tikhonov",
            "Puente histórico a la biblioteca Diffusion-Inversion (Tikhonov, 64–512 bins D), cada columna normalizada por su máximo absoluto.",
            "Historical bridge to the Diffusion-Inversion library (Tikhonov, 64–512 D bins), each column normalised by its max-abs."),
        new("mf-nnls256", "joint", "mf-nnls256", LegacyMfProtocol, null,
            "MF · NNLS (legado)", "MF · NNLS (legacy)",
            "Factorización matricial conjunta con NNLS y reinicios con semilla fija; necesita al menos tantas columnas como el rango.",
            "Joint matrix factorisation with NNLS and fixed-seed restarts; needs at least as many columns as the rank."),
        new(SignedMfPrefix + SignedMfProtocol, "joint", "mf-nnls256", SignedMfProtocol, null,
            "TRAIn-MF firmado v2", "Signed TRAIn-MF v2",
            "Factorización conjunta revisada con espectros firmados y distribuciones de D no negativas.",
            "Revised joint factorisation with signed spectra and non-negative D distributions."),
        new(SignedMfPrefix + SignedV22MfProtocol, "joint", "mf-nnls256", SignedV22MfProtocol, null,
            "TRAIn-MF firmado v2.2", "Signed TRAIn-MF v2.2",
            "Puerto explícito TRAIn-MF: rango compartido elegido por predicción de filas de validación, σ independiente y máscara de señal; sin cribado de atenuaciones. El rango no es un número de especies.",
            "Explicit TRAIn-MF port: shared rank chosen by prediction of validation rows, independent σ and signal mask; no attenuation screening. The rank is not a species count."),
        new("train-mf-historical", "joint", "train-mf-historical", null, null,
            "TRAIn-MF histórico", "Historical TRAIn-MF",
            "Protocolo TRAIn-MF histórico, conservado para reproducir resultados archivados.",
            "Historical TRAIn-MF protocol, kept to reproduce archived results."),
        new("silt-dosy", "joint", "silt-dosy", null, null,
            "SILT · DOSY", "SILT · DOSY",
            "Inversión conjunta SILT de al menos dos columnas.",
            "Joint SILT inversion of at least two columns."),
        new("silt-original", "joint", "silt-original", null, null,
            "SILT · original", "SILT · original",
            "Inversión conjunta SILT en su variante original; al menos dos columnas.",
            "Joint SILT inversion, original variant; at least two columns."),
        new("rai-s", "discrete", "rai-s", null, null,
            "RAI-S · soporte discreto", "RAI-S · discrete support",
            "Ajuste discreto multiexponencial para atenuaciones limitadas (D 0,1–15, ≥12 valores b distintos); cada columna se acepta o se omite.",
            "Discrete multi-exponential fit for limited attenuations (D 0.1–15, ≥12 distinct b values); each column is accepted or omitted."),
        new("dome-s", "discrete", "dome-s", null, null,
            "DOME-S · soporte discreto", "DOME-S · discrete support",
            "Ajuste discreto multiexponencial para atenuaciones limitadas (D 0,1–15, ≥12 valores b distintos); cada columna se acepta o se omite.",
            "Discrete multi-exponential fit for limited attenuations (D 0.1–15, ≥12 distinct b values); each column is accepted or omitted."),
    ];

    /// <summary>
    /// The match is exact and case-sensitive, and an unknown id gives null; ids in the list are
    /// unique, so at most one entry matches.
    /// </summary>
    public static DiffusionAlgorithmDescriptor? Find(string id) => All.FirstOrDefault(d => d.Id == id);

    /// <summary>Selection id of a solver ("api" is chosen by the caller from PrimeMapOptions.UseDiffusionInversionLibrary).</summary>
    public static string SelectionId(DosyOptions options)
    {
        // The grid test comes first, so a grid request maps to "grid:" plus its method whatever
        // Algorithm holds.
        if (options.IsApiGrid) return GridPrefix + options.ApiGridSettings!.InversionMethod;
        // && binds tighter than ||: the id is signed when the v2.2 flag is set, or when Algorithm
        // is "mf-nnls256" with a protocol other than legacy-v1.
        if (options.IsSignedV22Mf || options.Algorithm == "mf-nnls256" && options.MfProtocol != LegacyMfProtocol) return SignedMfPrefix + options.MfProtocol;
        // In every other case the Algorithm string is the id itself, e.g. "silt-dosy"; "api" comes
        // from the caller, not from here.
        return options.Algorithm;
    }

    /// <summary>
    /// Aligns the explicit grid with the map axis: the D range comes from the solver, the grid size and spacing from the
    /// grid recipe (so DiffusionAxis() and the grid agree). Other solvers are returned as an unchanged copy.
    /// </summary>
    public static DosyOptions WithGridGeometry(DosyOptions options)
    {
        // Every assignment below acts on o, the result of PrimeJson.Clone, and o is what is
        // returned on both paths.
        var o = PrimeJson.Clone(options);
        // When there is no grid recipe, o is returned with no field changed.
        if (o.ApiGridSettings is not { } grid) return o;
        // The D range must be written into the grid before NumericalSettings runs, since that
        // method copies MinimumDiffusion and MaximumDiffusion from its argument.
        grid.MinimumDiffusion = o.MinimumD;
        grid.MaximumDiffusion = o.MaximumD;
        // This throws ArgumentException when the grid method has no "grid:" entry, so an
        // unsupported method fails here and not later in the solve.
        o.ApiGridSettings = NumericalSettings(grid);
        // Bins and TrainTrainGridSpacing are taken from the recipe, not the other way round, so
        // the map axis follows the grid's size and spacing.
        o.Bins = o.ApiGridSettings.GridSize;
        o.TrainGridSpacing = o.ApiGridSettings.GridSpacing;
        return o;
    }

    /// <summary>
    /// Canonical grid recipe: the numerical inversion fields of the request on fresh defaults, with nothing else
    /// (paths, probe, region or support settings), so the same numerics always hash the same.
    /// </summary>
    public static AnalysisSettings NumericalSettings(AnalysisSettings requested)
    {
        // Only the method is checked here, e.g. "tikhonov" finds "grid:tikhonov", while "api"
        // looks for "grid:api" and throws.
        if (Find(GridPrefix + requested.InversionMethod) is null)
            throw new ArgumentException($"Método de rejilla no disponible: {requested.InversionMethod}. / Grid method not available: {requested.InversionMethod}.");
        // Because the result starts from defaults, any field not copied below takes its default
        // value whatever the request held.
        var s = DistributionAnalysis.Defaults();
        // The twelve fields copied here are the same twelve that InversionSettings.Validate
        // checks.
        s.InversionEngine = requested.InversionEngine;
        s.InversionMethod = requested.InversionMethod;
        s.InversionAxisMode = requested.InversionAxisMode;
        s.MinimumDiffusion = requested.MinimumDiffusion;
        s.MaximumDiffusion = requested.MaximumDiffusion;
        s.GridSize = requested.GridSize;
        s.GridSpacing = requested.GridSpacing;
        s.MaxIterations = requested.MaxIterations;
        s.TrainTerminationFactor = requested.TrainTerminationFactor;
        s.RegularizationAlpha = requested.RegularizationAlpha;
        s.RegularizationOrder = requested.RegularizationOrder;
        s.AlphaMode = requested.AlphaMode;
        // s is a new object built from Defaults(), and the caller's requested settings are only
        // read.
        return s;
    }
}
