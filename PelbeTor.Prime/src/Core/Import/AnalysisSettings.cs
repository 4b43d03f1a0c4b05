using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Analysis recipe: inversion numerics, calibration and medium choices, peak extraction and paths. Hashed and cloned through JSON.</summary>
public sealed class AnalysisSettings
{
    // Inversion (D bounds in 1e-9 m²/s). The defaults equal DistributionAnalysis.Defaults().
    public string InversionEngine { get; set; } = "native";
    public string InversionMethod { get; set; } = "train";
    public string InversionAxisMode { get; set; } = "diffusion";
    public double MinimumDiffusion { get; set; } = .05;
    public double MaximumDiffusion { get; set; } = 5;
    public int GridSize { get; set; } = 256;
    public string GridSpacing { get; set; } = "log";
    public int MaxIterations { get; set; } = 700;
    public double TrainTerminationFactor { get; set; } = 1.05;
    public double RegularizationAlpha { get; set; } = 1e-3;
    public int RegularizationOrder { get; set; } = 2;
    public string AlphaMode { get; set; } = "manual";
    public InversionSupportPolicy? SupportPolicy { get; set; }
    public AdaptiveDiffusionSupportOptions? AutomaticSupport { get; set; }
    /// <summary>Documents written before these two existed are read back as 3 and null (PrimeDistribution).</summary>
    public int MaximumGaussianComponents { get; set; } = 6;
    public string? ComponentSeparationProtocol { get; set; } = "valley-basin-native-v2-censored";

    // Encoding, temperature and molecular calibration.
    /// <summary>"auto" reads the probe header; "TBO" forces the shared TBO calibration.</summary>
    public string ProbeType { get; set; } = "auto";
    public CalibrationProfile? CustomCalibration { get; set; }
    public bool CorrectTemperature { get; set; }
    public CachedProbeCalibrationValue TemperatureCompensation { get; set; } = CachedProbeCalibrationValue.Inactive;
    public double ReferenceTemperatureK { get; set; } = 293;
    public double? ManualTemperatureK { get; set; }
    public bool UseAcquisitionTemperature { get; set; } = true;
    /// <summary>"DOSY", "ps", "ppg", "empirical" or "custom".</summary>
    public string MolecularCalibration { get; set; } = "DOSY";
    public string MolecularCalibrationOrigin { get; set; } = "";
    public bool ApplyConcentrationCorrection { get; set; }
    public string ConcentrationLaw { get; set; } = "power";
    public double ConcentrationK { get; set; }
    public double ConcentrationNu { get; set; } = 1;
    public string ConcentrationParameterSource { get; set; } = "";

    // Internal references.
    public double MinimumReferenceRSquared { get; set; } = .99;
    public string ReferenceFitMethod { get; set; } = "monoexponential";
    public string ReferenceCombinationMode { get; set; } = "mean";
    public string ReferenceFactorOverrideReason { get; set; } = "";

    // Peak extraction.
    public string PeakExtractionMode { get; set; } = "sum";
    public int PeakHalfWindowPoints { get; set; } = 3;
    public double PeakSearchRadiusPpm { get; set; } = .02;

    // Locations.
    public string ProjectRoot { get; set; } = "";
    public string OutputRoot { get; set; } = "";
    public string MatlabExecutable { get; set; } = "";
}

/// <summary>A named analysis of one sample with its settings.</summary>
public sealed class AnalysisProject
{
    public string Name { get; set; } = "";
    public string SampleName { get; set; } = "";
    public SampleConfiguration Sample { get; set; } = new();
    public AnalysisSettings Settings { get; set; } = new();
}

/// <summary>Where one sample's ramp lives and which peaks and references are read from it.</summary>
public sealed class SampleConfiguration
{
    public string DataRoot { get; set; } = "";
    /// <summary>Experiment list such as "10:25" or "3,4,5" (ExperimentExpression grammar).</summary>
    public string ExperimentExpression { get; set; } = "";
    public int ProcessNumber { get; set; } = 1;
    public int PreviewExperiment { get; set; }
    public List<PeakSelection> Peaks { get; set; } = [];
    public List<ReferenceSelection> References { get; set; } = [];
}

/// <summary>One selected peak of a sample.</summary>
public sealed class PeakSelection
{
    public Guid Id { get; set; }
    public double Ppm { get; set; }
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string ResponseBasis { get; set; } = "unknown";
    /// <summary>Index of the nearest spectral point; -1 when not resolved.</summary>
    public int SpectrumIndex { get; set; } = -1;
}

public static class AnalysisRunner
{
    /// <summary>Deep copy through JSON.</summary>
    public static T Clone<T>(T value) => PrimeJson.Clone(value);
}
