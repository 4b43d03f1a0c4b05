namespace PelbeTor.Core;

/// <summary>
/// Raw DOSY map: binned spectra, D axis (1e-9 m²/s) and weights stored column-major by spectral bin
/// (<c>Weights[bin * Bins + g]</c>). Mutable: the pipeline fills it step by step.
/// </summary>
public sealed class DosyMapResult
{
    public DosyOptions Options { get; set; } = new();
    public AnalysisProject Project { get; set; } = new();
    /// <summary>Spectral bin centres and widths.</summary>
    public double[] Ppm { get; set; } = [];
    public double[] WidthPpm { get; set; } = [];
    public double[] BValuesSi { get; set; } = [];
    /// <summary>[row][spectral bin], one row per BValuesSi entry.</summary>
    public double[][] Spectra { get; set; } = [];
    public double[] MeasuredD { get; set; } = [];
    public bool[] Excluded { get; set; } = [];
    public double[] Weights { get; set; } = [];
    public double ReferenceFactor { get; set; } = 1;
    public double TemperatureFactor { get; set; } = 1;
    public double OutputTemperatureK { get; set; } = 293;
    public string InputManifestSha256 { get; set; } = "";
    public ForwardObservationModel? ForwardModel { get; set; }
    public ReferenceExtractionEvidence[]? ReferenceExtractions { get; set; }
    public int SourceSpectralBinPoints { get; set; } = 1;
    /// <summary>Provenance strings (calibration, acquisition identity, viscosity).</summary>
    public Dictionary<string, string> Calibration { get; set; } = new();
    public DosySignedV22Fit? SignedV22Fit { get; set; }
    public SupportPreflightAudit? SupportPreflight { get; set; }
    public DosyAttenuationReport? Attenuation { get; set; }
    public double RelativeResidual { get; set; }
    /// <summary>"converged" when accepted; anything else is diagnostic only.</summary>
    public string SolverStatus { get; set; } = "";
    /// <summary>Solver diagnostics as JSON.</summary>
    public string SolverDetails { get; set; } = "";
    public double ElapsedSeconds { get; set; }
    public AdaptiveDiffusionSupportReview? AutomaticSupportReview { get; set; }

    /// <summary>Checks the shapes, finiteness and physical ranges of a completed map.</summary>
    public void Validate()
    {
        static void Check(bool ok, string message) { if (!ok) throw new InvalidDataException("Mapa DOSY no válido: " + message); }
        int bins = Ppm?.Length ?? 0, rows = BValuesSi?.Length ?? 0, d = MeasuredD?.Length ?? 0;
        Check(Options != null && Calibration != null && SolverStatus != null && SolverDetails != null && InputManifestSha256 != null, "faltan opciones o procedencia");
        Check(bins >= 1 && WidthPpm?.Length == bins && Excluded?.Length == bins, "ejes ppm incompatibles");
        Check(Ppm!.All(double.IsFinite) && WidthPpm!.All(w => double.IsFinite(w) && w > 0), "ppm o anchuras no finitas");
        Check(rows >= 1 && BValuesSi!.All(b => double.IsFinite(b) && b >= 0), "valores b");
        Check(Spectra?.Length == rows && Spectra.All(r => r?.Length == bins && r.All(double.IsFinite)), "espectros incompatibles o no finitos");
        Check(d >= 2 && MeasuredD!.All(v => double.IsFinite(v) && v > 0) && MeasuredD!.Zip(MeasuredD!.Skip(1)).All(p => p.Second > p.First), "eje D no positivo o no creciente");
        Check(Weights?.Length == (long)bins * d && Weights.All(double.IsFinite), "pesos incompatibles o no finitos");
        Check(double.IsFinite(ReferenceFactor) && ReferenceFactor > 0 && double.IsFinite(TemperatureFactor) && TemperatureFactor > 0 && double.IsFinite(OutputTemperatureK) && OutputTemperatureK > 0, "factores de calibración");
        Check(double.IsFinite(RelativeResidual) && RelativeResidual >= 0 && double.IsFinite(ElapsedSeconds) && ElapsedSeconds >= 0, "residuo o tiempo");
        Check(Attenuation is null || Attenuation.Columns?.Length == bins, "la tabla de atenuaciones no tiene una columna por bin ppm");
    }
}

/// <summary>Inclusive ppm interval of the continuous mass field.</summary>
public sealed class MassFieldInterval
{
    public double MinimumPpm { get; set; }
    public double MaximumPpm { get; set; }
}

/// <summary>One separable factor of the mass field: Σ spectral Gaussians × Σ log-mass Gaussians.</summary>
public sealed class MassFieldFactor
{
    public MassGaussian[] Mass { get; set; } = [];
    public SpectralGaussian[] Spectral { get; set; } = [];

    /// <summary>Gaussian in log10 M.</summary>
    public sealed class MassGaussian
    {
        public double Amplitude { get; set; }
        public double LogMass { get; set; }
        public double SigmaLogMass { get; set; }
    }

    /// <summary>Gaussian in ppm, confined to interval <see cref="Interval"/>.</summary>
    public sealed class SpectralGaussian
    {
        public double Amplitude { get; set; }
        public double Ppm { get; set; }
        public double SigmaPpm { get; set; }
        public int Interval { get; set; }
    }
}
