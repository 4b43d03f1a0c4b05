namespace PelbeTor.Core;

/// <summary>The measured-acquisition coefficient c of b = (g/100)² / c × 1e9 s/m², and where it came from.</summary>
public sealed record NativeCalibrationResolution(string Id, double TeslaPerMeter, string Evidence);

/// <summary>Chooses the gradient calibration of an acquisition: custom profile, shared TBO calibration, or none.</summary>
public static class NativeCalibration
{
    /// <summary>The custom profile when set; else the shared TBO calibration when ProbeType is "TBO", or "auto" with a TBO
    /// probe header, for the sequence, shape and nucleus it was recorded with; otherwise there is no b.</summary>
    public static NativeCalibrationResolution Resolve(AnalysisSettings settings, NumericExperimentInfo experiment)
    {
        if (settings.CustomCalibration is { } profile)
        {
            profile.Validate(); profile.ValidateAcquisition(experiment);
            return new(profile.Name, profile.Coefficient(experiment), profile.ProbeLibrary?.Describe() ?? $"Calibration profile {profile.Name}");
        }
        bool tbo = settings.ProbeType.Equals("TBO", StringComparison.OrdinalIgnoreCase)
            || settings.ProbeType.Equals("auto", StringComparison.OrdinalIgnoreCase) && experiment.ProbeHeader.Contains("TBO", StringComparison.OrdinalIgnoreCase);
        if (!tbo) throw new InvalidOperationException($"Experiment {experiment.Number}: no gradient calibration applies (probe {experiment.ProbeHeader}); import a reviewed b manifest or a probe profile.");
        if (!experiment.PulseProgram.Equals("stebpgp1s1d", StringComparison.OrdinalIgnoreCase) || !experiment.GradientShape.Equals("SMSQ10.100", StringComparison.OrdinalIgnoreCase) || experiment.ObservedNucleus.Trim() != "1H")
            throw new InvalidDataException($"{NmrConstants.TboCalibrationId} applies only to ¹H stebpgp1s1d with SMSQ10.100 (experiment {experiment.Number}).");
        return new(NmrConstants.TboCalibrationId, NmrConstants.TboCoefficient,
            $"{NmrConstants.TboCalibrationId}: c = D(HDO, 298.15 K) {NmrConstants.HdoDiffusion298} / slope {NmrConstants.TboHdoSlope}");
    }

    /// <summary>b in s/m² from the gradient percent and the coefficient c; the one expression every caller's b must equal bit for bit.</summary>
    public static double B(double gradientPercent, double coefficient) => Math.Pow(gradientPercent / 100, 2) / coefficient * 1e9;
}

/// <summary>Mono-exponential fit result: Decay = D in the units of 1/x (1e-9 m²/s when x = b·1e-9).</summary>
public sealed record NativeDecayFit(double Decay, double DecaySE, double R2, double[] Prediction);

/// <summary>Stejskal–Tanner fit and the D→M molecular calibrations.</summary>
public static class NativeScience
{
    /// <summary>Non-linear least squares of y = A·exp(−D·x) on the (signed) signal.</summary>
    /// <remarks>Variable projection: A is linear given D, so the residual is profiled over log D (grid, then golden section);
    /// DecaySE comes from σ²(JᵀJ)⁻¹ of the full (A, D) model and R² = 1 − SSres/SStot. Unsigned fits use |y|.</remarks>
    public static NativeDecayFit Fit(double[] x, double[] y, bool signed)
    {
        if (x.Length != y.Length || x.Length < 2 || x.Concat(y).Any(v => !double.IsFinite(v))) throw new ArgumentException("Fit needs paired finite x and y.");
        if (!signed) y = [.. y.Select(Math.Abs)];
        double span = Math.Max(x.Max(), 1e-300);
        (double A, double Ssr) Profile(double logD)
        {
            double d = Math.Exp(logD), ye = 0, ee = 0, ssr = 0;
            for (int i = 0; i < x.Length; i++) { double e = Math.Exp(-d * x[i]); ye += y[i] * e; ee += e * e; }
            double a = ee > 0 ? ye / ee : 0;
            for (int i = 0; i < x.Length; i++) { double r = y[i] - a * Math.Exp(-d * x[i]); ssr += r * r; }
            return (a, ssr);
        }
        const int grid = 240;
        double lo = Math.Log(1e-4 / span), hi = Math.Log(60 / span), h = (hi - lo) / grid;
        int best = Enumerable.Range(0, grid + 1).MinBy(k => Profile(lo + k * h).Ssr);
        double l = lo + Math.Max(best - 1, 0) * h, u = lo + Math.Min(best + 1, grid) * h, g = (Math.Sqrt(5) - 1) / 2;
        double c = u - g * (u - l), dd = l + g * (u - l);
        for (int k = 0; k < 200 && u - l > 1e-15; k++)
            if (Profile(c).Ssr <= Profile(dd).Ssr) { u = dd; dd = c; c = u - g * (u - l); } else { l = c; c = dd; dd = l + g * (u - l); }
        double D = Math.Exp((l + u) / 2);
        var (A, ssrFit) = Profile((l + u) / 2);
        double[] prediction = [.. x.Select(v => A * Math.Exp(-D * v))];
        double saa = 0, sad = 0, sdd = 0;
        for (int i = 0; i < x.Length; i++) { double e = Math.Exp(-D * x[i]), jd = -A * x[i] * e; saa += e * e; sad += e * jd; sdd += jd * jd; }
        double det = saa * sdd - sad * sad, mean = y.Average(), sst = y.Sum(v => (v - mean) * (v - mean));
        double se = x.Length > 2 && det > 0 ? Math.Sqrt(ssrFit / (x.Length - 2) * saa / det) : double.NaN;
        return new(D, se, sst > 0 ? 1 - ssrFit / sst : double.NaN, prediction);
    }

    /// <summary>Maps D (1e-9 m²/s, CDCl3 at 293 K) to apparent M (Da) for settings.MolecularCalibration; concentration in mg/mg.</summary>
    /// <remarks>"DOSY" returns D. "ps", "ppg" and "empirical" invert log10(D·η_ref) = a + s·log10 M (NmrConstants);
    /// "empirical" is the PS curve after the concentration law D0 = D·(1 + K·c)^ν when ApplyConcentrationCorrection is set.
    /// Custom curves live in MassSettings and are applied by MassAxis.</remarks>
    public static (double[] Mass, string Curve) Map(double[] diffusion, AnalysisSettings settings, double concentration)
    {
        string scale = settings.MolecularCalibration;
        if (scale == "DOSY") return ([.. diffusion], "DOSY: D (1e-9 m²/s), no mass mapping");
        double slope, intercept; string curve;
        switch (scale)
        {
            case "ps" or "empirical": (slope, intercept, curve) = (NmrConstants.PsSlope, NmrConstants.PsIntercept, "PS"); break;
            case "ppg":
                slope = -NmrConstants.PolyetherExponent;
                intercept = Math.Log10(NmrConstants.Boltzmann * NmrConstants.MolecularCurveTemperatureK / (6 * Math.PI * NmrConstants.PolyetherRadiusNm * 1e-9) * 1e9);
                curve = "PPG (Stokes–Einstein, Rh = 0.0145·M^0.571 nm)"; break;
            default: throw new ArgumentException($"Molecular calibration {scale} has no built-in curve; custom curves are applied from the mass settings.");
        }
        double factor = 1;
        if (settings.ApplyConcentrationCorrection)
        {
            if (settings.ConcentrationLaw != "power" || !double.IsFinite(concentration) || concentration < 0) throw new ArgumentException("Concentration law \"power\" and a non-negative concentration (mg/mg) are required.");
            factor = Math.Pow(1 + settings.ConcentrationK * concentration, settings.ConcentrationNu);
        }
        double eta = NmrConstants.ChloroformReferenceViscosity;
        double[] mass = [.. diffusion.Select(d => d > 0 && double.IsFinite(d) ? Math.Pow(10, (Math.Log10(d * factor * eta) - intercept) / slope) : double.NaN)];
        return (mass, $"{scale}: {curve} log10(D·η) = {intercept:G6} {slope:+0.####;-0.####}·log10 M, CDCl3 {NmrConstants.MolecularCurveTemperatureK} K"
            + (settings.ApplyConcentrationCorrection ? $"; D0 = D·(1 + {settings.ConcentrationK:G6}·c)^{settings.ConcentrationNu:G6}, c = {concentration:G6} mg/mg" : ""));
    }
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
    /// <remarks>b(100 %) = (γ·Gmax·σ·δ)²·(Δ − δ/3 − τ/2) for bipolar ("bp") sequences with δ = 2·p30 and τ = d16
    /// (Wu, Chen &amp; Johnson, J. Magn. Reson. A 115 (1995) 260), and (γ·Gmax·σ·δ)²·(Δ − δ/3) with δ = p30 otherwise
    /// (Stejskal &amp; Tanner, J. Chem. Phys. 42 (1965) 288).</remarks>
    public double Coefficient(NumericExperimentInfo acquisition)
    {
        if (UsesExplicitInputs) throw new InvalidOperationException($"Calibration profile {Name} substitutes an encoding list; it has no gradient coefficient.");
        if (acquisition.GradientPulseSeconds is not { } p30 || !(p30 > 0) || !(acquisition.BigDeltaSeconds > 0))
            throw new InvalidDataException($"Experiment {acquisition.Number} lacks a valid Δ (d20) or gradient pulse (p30).");
        bool bipolar = acquisition.PulseProgram.Contains("bp", StringComparison.OrdinalIgnoreCase);
        double delta = bipolar ? 2 * p30 : p30, tau = bipolar ? acquisition.GradientRecoverySeconds ?? 0 : 0;
        double q = NmrConstants.Gyromagnetic(Nucleus) * GmaxTeslaPerMeter * GradientShapeFactor * delta;
        double b100 = q * q * (acquisition.BigDeltaSeconds - delta / 3 - tau / 2);
        if (!double.IsFinite(b100) || b100 <= 0) throw new InvalidDataException($"Experiment {acquisition.Number}: Δ − δ/3 − τ/2 is not positive.");
        return 1e9 / b100;
    }
}

/// <summary>A cached probe temperature-compensation value; Inactive means none is applied.</summary>
public sealed record CachedProbeCalibrationValue
{
    public static CachedProbeCalibrationValue Inactive { get; } = new();
    public double? Value { get; init; }
    public string Source { get; init; } = "";
}
