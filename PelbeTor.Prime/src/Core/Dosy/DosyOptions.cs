using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Solver recipe of one DOSY map (D in 1e-9 m²/s, ppm inclusive). A record: presets use <c>with</c>.</summary>
public sealed record DosyOptions
{
    /// <summary>Largest Bins × spectral-bin product a dense map may hold (2^24 cells, 128 MiB of weights).</summary>
    const long MaximumMapCells = 1L << 24;
    static readonly string[] Algorithms = ["train-per-bin", "mf-nnls256", "train-mf-historical", "silt-dosy", "silt-original", "rai-s", "dome-s"];
    static readonly string[] MfProtocols = ["legacy-v1", "signed-v2", "signed-v2.2"];

    public string Engine { get; set; } = "native";
    public string Algorithm { get; set; } = "train-per-bin";
    public string TrainProtocol { get; set; } = "shared-signed-maxabs-v1";
    public string MfProtocol { get; set; } = "signed-v2";
    public double MinimumPpm { get; set; } = -1;
    public double MaximumPpm { get; set; } = 12;
    public double MinimumD { get; set; } = .05;
    public double MaximumD { get; set; } = 5;
    public int Bins { get; set; } = 256;
    public int Rank { get; set; } = 3;
    public int Starts { get; set; } = 2;
    public int MaxIterations { get; set; } = 700;
    public bool FastNnls { get; set; } = true;
    public double LambdaS { get; set; } = 1e-3;
    /// <summary>TRAIn termination factor (same meaning as AnalysisSettings.TrainTerminationFactor).</summary>
    public double TermFac { get; set; } = 1.05;
    /// <summary>"log" or "linear" spacing of the D axis.</summary>
    public string TrainGridSpacing { get; set; } = "log";
    /// <summary>Study points averaged into one spectral bin of the map.</summary>
    public int SpectralBinPoints { get; set; } = 1;
    public DosyExclusion[] Exclusions { get; set; } = [];
    public InversionSupportPolicy? SupportPolicy { get; set; }
    public AdaptiveDiffusionSupportOptions? AutomaticSupport { get; set; }
    /// <summary>Explicit 1-D grid recipe run per column (the "API grid" route).</summary>
    public AnalysisSettings? ApiGridSettings { get; set; }
    public DosyAttenuationOptions? Attenuation { get; set; }
    public string PythonExecutable { get; set; } = "";
    public bool SeparateReferenceRegions { get; set; }
    public DosyMfV22Options MfV22 { get; set; } = new();
    /// <summary>Per spectral bin: true = column enters the signed v2.2 fit.</summary>
    public bool[]? MfV22SignalMask { get; set; }
    public string MfV22SigmaSource { get; set; } = "";
    public bool MfV22SigmaIndependentReviewed { get; set; }
    public string MfV22NoiseModel { get; set; } = "unknown";

    [JsonIgnore] public bool IsApiGrid => ApiGridSettings != null;
    [JsonIgnore] public bool IsIndependentTrain => Algorithm == "train-per-bin";
    [JsonIgnore] public bool IsSupport => Algorithm is "rai-s" or "dome-s";
    [JsonIgnore] public bool IsSilt => Algorithm is "silt-dosy" or "silt-original";
    [JsonIgnore] public bool IsRevisedMf => Algorithm == "mf-nnls256" && MfProtocol is "signed-v2" or "signed-v2.2";
    [JsonIgnore] public bool IsSignedV22Mf => Algorithm == "mf-nnls256" && MfProtocol == "signed-v2.2";

    /// <summary>Bins points from MinimumD to MaximumD (ends exact), log or linear per TrainGridSpacing.</summary>
    public double[] DiffusionAxis() => InversionSettings.Grid(MinimumD, MaximumD, Bins, TrainGridSpacing);

    public void CheckMapSize(int spectralBins)
    {
        if (spectralBins < 1 || (long)Bins * spectralBins > MaximumMapCells)
            throw new InvalidOperationException($"Mapa demasiado grande: {Bins} bins D × {spectralBins} bins ppm supera {MaximumMapCells} celdas. Reduzca el rango ppm, agrupe más puntos (SpectralBinPoints) o use menos bins D.");
    }

    public void Validate()
    {
        static void Check(bool ok, string message) { if (!ok) throw new InvalidDataException("Opciones DOSY no válidas: " + message); }
        Check(!string.IsNullOrWhiteSpace(Engine), "Engine");
        Check(Algorithms.Contains(Algorithm), "Algorithm desconocido: " + Algorithm);
        Check(TrainProtocol != null, "TrainProtocol");
        Check(MfProtocol != null && (Algorithm is not ("mf-nnls256" or "train-mf-historical") || MfProtocols.Contains(MfProtocol)), "MfProtocol desconocido: " + MfProtocol);
        Check(double.IsFinite(MinimumPpm) && double.IsFinite(MaximumPpm) && MinimumPpm < MaximumPpm, "rango ppm");
        Check(double.IsFinite(MinimumD) && double.IsFinite(MaximumD) && MinimumD > 0 && MinimumD < MaximumD, "rango D (0 < mínimo < máximo)");
        Check(Bins is >= 8 and <= 4096, "Bins (8–4096)");
        Check(Rank is >= 1 and <= 16, "Rank (1–16)");
        Check(Starts is >= 1 and <= 100, "Starts (1–100)");
        Check(MaxIterations is >= 1 and <= 1_000_000, "MaxIterations");
        Check(double.IsFinite(LambdaS) && LambdaS >= 0, "LambdaS");
        Check(double.IsFinite(TermFac) && TermFac >= 1, "TermFac (≥ 1)");
        Check(TrainGridSpacing is "log" or "linear", "TrainGridSpacing (log | linear)");
        Check(SpectralBinPoints is >= 1 and <= 1024, "SpectralBinPoints (1–1024)");
        Check(Exclusions != null && Exclusions.All(e => e != null && double.IsFinite(e.MinimumPpm) && double.IsFinite(e.MaximumPpm) && e.MinimumPpm <= e.MaximumPpm && e.Label != null), "Exclusions");
        Check(PythonExecutable != null && MfV22SigmaSource != null && !string.IsNullOrWhiteSpace(MfV22NoiseModel), "campos de texto");
        Check(MfV22 != null, "MfV22");
        MfV22!.Validate();
        Attenuation?.Validate();
        if (ApiGridSettings != null) InversionSettings.Validate(ApiGridSettings);
    }
}

/// <summary>Signed TRAIn-MF v2.2 block of <see cref="DosyOptions"/>: dataset-specific σ and validation rows.</summary>
public sealed record DosyMfV22Options
{
    /// <summary>Independent noise σ in final Y units; null = not supplied.</summary>
    public double? Sigma { get; init; }
    /// <summary>Rows held out for predictive rank selection; null = none chosen.</summary>
    public int[]? ValidationRows { get; init; }

    public void Validate()
    {
        if (Sigma is { } s && (!double.IsFinite(s) || s <= 0)) throw new InvalidDataException("MfV22.Sigma debe ser finita y positiva.");
        if (ValidationRows is { } rows && (rows.Any(r => r < 0) || rows.Distinct().Count() != rows.Length)) throw new InvalidDataException("MfV22.ValidationRows: índices no negativos y distintos.");
    }
}

/// <summary>Inclusive ppm window left out of the map.</summary>
public sealed record DosyExclusion(double MinimumPpm, double MaximumPpm, string Label);

/// <summary>Attenuation screening options (noise source and handling of limited attenuations).</summary>
public sealed class DosyAttenuationOptions
{
    /// <summary>"automatic" (σ from the full-spectrum noise map) or "manual" (<see cref="ManualRelativeNoise"/>).</summary>
    public string NoiseMode { get; set; } = "automatic";
    /// <summary>Manual σ divided by the maximum intensity of the range.</summary>
    public double? ManualRelativeNoise { get; set; }
    /// <summary>"omit", "rai-s" or "dome-s".</summary>
    public string LimitedMethod { get; set; } = "dome-s";
    public int MaximumDiscreteRegions { get; set; } = 4;

    public void Validate()
    {
        if (NoiseMode is not ("automatic" or "manual")) throw new InvalidDataException("Screening.NoiseMode: automatic o manual.");
        if (NoiseMode == "manual" && ManualRelativeNoise is not (> 0 and < 1)) throw new InvalidDataException("Ruido manual: σ medido / intensidad máxima, mayor que 0 y menor que 1. No use cero.");
        if (LimitedMethod is not ("omit" or "rai-s" or "dome-s")) throw new InvalidDataException("Screening.LimitedMethod: omit, rai-s o dome-s.");
        if (MaximumDiscreteRegions is < 0 or > 64) throw new InvalidDataException("Screening.MaximumDiscreteRegions: 0–64.");
    }
}

/// <summary>Options of the descriptive 2-D Gaussian field.</summary>
public sealed class DosyFieldOptions
{
    /// <summary>"dictionary-v3-separable" (current) or "legacy-v1".</summary>
    public string Protocol { get; set; } = "dictionary-v3-separable";
    /// <summary>Operational cap on atoms, not a species count.</summary>
    public int MaximumComponents { get; set; } = 64;
    public double MaximumSigmaPpm { get; set; } = .05;
    public double MaximumSigmaLog10 { get; set; } = .5;

    public void Validate()
    {
        if (Protocol is not ("dictionary-v3-separable" or "legacy-v1")) throw new InvalidDataException("Field.Protocol: dictionary-v3-separable o legacy-v1.");
        if (MaximumComponents < 1 || MaximumComponents > (Protocol == "legacy-v1" ? 64 : 128)) throw new InvalidDataException("Field.MaximumComponents fuera de rango (1–128; legado 1–64).");
        if (!double.IsFinite(MaximumSigmaPpm) || MaximumSigmaPpm <= 0 || !double.IsFinite(MaximumSigmaLog10) || MaximumSigmaLog10 <= 0) throw new InvalidDataException("Field: MaximumSigmaPpm y MaximumSigmaLog10 deben ser finitos y positivos.");
    }
}

/// <summary>Options of the 1-D projection decomposition.</summary>
public sealed class DosyProjectionOptions
{
    /// <summary>"ppm-block-gaussian-1se-v1", "lateral-modes-v2-audited", or null (legacy).</summary>
    public string? DecompositionProtocol { get; set; } = "ppm-block-gaussian-1se-v1";
    public int MaximumComponents { get; set; } = 8;
    /// <summary>Fixed band count; 0 = automatic.</summary>
    public int Components { get; set; }
    public bool? PreserveMolecularProtocol { get; set; }

    public void Validate()
    {
        if (DecompositionProtocol is not (null or "ppm-block-gaussian-1se-v1" or "lateral-modes-v2-audited")) throw new InvalidDataException("Projection.DecompositionProtocol desconocido.");
        if (MaximumComponents is < 1 or > 16) throw new InvalidDataException("Projection.MaximumComponents: 1–16.");
        if (Components < 0 || Components > MaximumComponents) throw new InvalidDataException("Projection.Components: 0 (automático) hasta MaximumComponents.");
    }
}
