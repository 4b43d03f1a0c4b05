namespace PelbeTor.Core;

/// <summary>The measured-acquisition coefficient c of b = (g/100)² / c × 1e9 s/m², and where it came from.</summary>
public sealed record NativeCalibrationResolution(string Id, double TeslaPerMeter, string Evidence);

/// <summary>Chooses the gradient calibration of an acquisition: custom profile, shared TBO calibration, or none.</summary>
public static class NativeCalibration
{
    public static NativeCalibrationResolution Resolve(AnalysisSettings settings, NumericExperimentInfo experiment)
        => throw new NotImplementedException("P3");
}

/// <summary>Mono-exponential fit result: Decay = D in the units of 1/x (1e-9 m²/s when x = b·1e-9).</summary>
public sealed record NativeDecayFit(double Decay, double DecaySE, double R2, double[] Prediction);

/// <summary>Stejskal–Tanner fit and the D→M molecular calibrations.</summary>
public static class NativeScience
{
    /// <summary>Non-linear least squares of y = A·exp(−D·x) on the (signed) signal.</summary>
    public static NativeDecayFit Fit(double[] x, double[] y, bool signed)
        => throw new NotImplementedException("P3");

    /// <summary>Maps D (1e-9 m²/s, CDCl3 at 293 K) to apparent M (Da) for settings.MolecularCalibration; concentration in mg/mg.</summary>
    public static (double[] Mass, string Curve) Map(double[] diffusion, AnalysisSettings settings, double concentration)
        => throw new NotImplementedException("P3");
}

/// <summary>Reviewed snapshot of one probe-library entry.</summary>
public sealed class ProbeLibraryEntry
{
    public string Id { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Source { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Describe() => $"Probe library {Id} rev. {Revision} · {Source} · SHA-256 {Sha256}";
}

/// <summary>Gradient calibration of one probe, sequence and gradient shape: Gmax at 100 % and shape factor.</summary>
public sealed class CalibrationProfile
{
    public const string CurrentSchema = "pelbetor.calibration-profile.v1";
    public string Schema { get; set; } = CurrentSchema;
    public string Name { get; set; } = "";
    /// <summary>Text that the acquisition's PROBHD must contain (case-insensitive); blank matches any.</summary>
    public string ProbeHeader { get; set; } = "";
    public string PulseProgram { get; set; } = "";
    public string GradientShape { get; set; } = "";
    public string Nucleus { get; set; } = "1H";
    /// <summary>Gradient at 100 %, in T/m.</summary>
    public double GmaxTeslaPerMeter { get; set; }
    /// <summary>Shape integral factor σ of the gradient pulse (1 for a rectangle).</summary>
    public double GradientShapeFactor { get; set; } = 1;
    /// <summary>True when the profile substitutes an encoding list for the acquired gradient percentages.</summary>
    public bool UsesExplicitInputs { get; set; }
    public ProbeLibraryEntry? ProbeLibrary { get; set; }

    public void Validate()
    {
        if (Schema != CurrentSchema || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Nucleus)
            || ProbeHeader is null || PulseProgram is null || GradientShape is null
            || !UsesExplicitInputs && (!double.IsFinite(GmaxTeslaPerMeter) || GmaxTeslaPerMeter <= 0 || GmaxTeslaPerMeter > 100
                || !double.IsFinite(GradientShapeFactor) || GradientShapeFactor <= 0 || GradientShapeFactor > 1)
            || ProbeLibrary is { } entry && (string.IsNullOrWhiteSpace(entry.Id) || string.IsNullOrWhiteSpace(entry.Revision) || string.IsNullOrWhiteSpace(entry.Source)))
            throw new InvalidDataException("Invalid calibration profile: name, nucleus, Gmax (0–100 T/m), shape factor (0–1] and library identity are required.");
    }

    /// <summary>Throws unless the acquisition matches this profile's probe, sequence, shape and nucleus and carries its timings.</summary>
    public void ValidateAcquisition(NumericExperimentInfo acquisition)
    {
        static bool Same(string expected, string actual) => expected.Length == 0 || string.Equals(expected.Trim(), actual.Trim(), StringComparison.OrdinalIgnoreCase);
        if (ProbeHeader.Length > 0 && !acquisition.ProbeHeader.Contains(ProbeHeader.Trim(), StringComparison.OrdinalIgnoreCase)
            || !Same(PulseProgram, acquisition.PulseProgram) || !Same(GradientShape, acquisition.GradientShape) || !Same(Nucleus, acquisition.ObservedNucleus))
            throw new InvalidDataException($"Calibration profile {Name} does not apply to experiment {acquisition.Number}: probe, sequence, gradient shape or nucleus differ.");
        if (!double.IsFinite(acquisition.BigDeltaSeconds) || acquisition.BigDeltaSeconds <= 0
            || acquisition.GradientPulseSeconds is not { } pulse || !double.IsFinite(pulse) || pulse <= 0
            || acquisition.GradientRecoverySeconds is { } recovery && (!double.IsFinite(recovery) || recovery < 0))
            throw new InvalidDataException($"Experiment {acquisition.Number} lacks a valid Δ (d20), gradient pulse (p30) or recovery delay (d16).");
    }

    /// <summary>c = 1e9 / b(100 %) in the b = (g/100)² / c × 1e9 convention, from this profile and the acquisition timings.</summary>
    public double Coefficient(NumericExperimentInfo acquisition)
        => throw new NotImplementedException("P3");
}

/// <summary>A cached probe temperature-compensation value; Inactive means none is applied.</summary>
public sealed record CachedProbeCalibrationValue
{
    public static CachedProbeCalibrationValue Inactive { get; } = new();
    public double? Value { get; init; }
    public string Source { get; init; } = "";
}
