using System.Globalization;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Explicit measured-support policy: run the pre-inversion support review (optionally bound to a reviewed proposal).</summary>
public sealed class InversionSupportPolicy
{
    public SampleDiffusionSupportProposal? Proposal { get; set; }
    /// <summary>v2 linear proposal: bound only to its 1-D region, never applied to a map.</summary>
    public SampleDiffusionSupportProposal? LinearProposal { get; set; }
}

/// <summary>Exploratory scalar D of one signal or column; D is null unless Status is "usable".</summary>
public sealed record SupportPreflightEstimate(int Index, double Ppm, double? D, string Status, string Basis, int[] Rows, string InputSha256)
{
    public double? ExploratoryRSquared { get; init; }
    public double? ExploratoryRelativeResidual { get; init; }
    public double? ExploratoryRelativePrecisionProxy { get; init; }
}

/// <summary>Auditable result of the pre-inversion support review on a D axis [MinimumD, MaximumD] (1e-9 m²/s).</summary>
public sealed class SupportPreflightAudit
{
    public string Protocol { get; set; } = "";
    public double MinimumD { get; set; }
    public double MaximumD { get; set; }
    public SupportPreflightEstimate[] Estimates { get; set; } = [];
    public string[] BlockingFindings { get; set; } = [];
    [JsonIgnore] public bool Blocked => BlockingFindings.Length > 0;

    public string Describe(string language)
    {
        bool es = language == "es";
        int usable = Estimates.Count(e => e.Status == "usable"), other = Estimates.Length - usable;
        string range = $"{MinimumD.ToString("G4", CultureInfo.InvariantCulture)}–{MaximumD.ToString("G4", CultureInfo.InvariantCulture)} ×10⁻⁹ m²/s";
        var text = es
            ? $"Revisión previa de soporte ({Protocol}): eje D {range}; {usable} estimaciones exploratorias utilizables, {other} sin evaluar. No aprueba la distribución ni el ruido."
            : $"Pre-inversion support review ({Protocol}): D axis {range}; {usable} usable exploratory estimates, {other} unassessed. It does not approve the distribution or the noise.";
        return Blocked ? text + "\n" + (es ? "Bloqueado: " : "Blocked: ") + string.Join("; ", BlockingFindings) : text;
    }
}

/// <summary>Gate before inversion: exploratory scalar D estimates must be supported by the requested D axis.</summary>
public static class InversionSupportPreflight
{
    public static SupportPreflightAudit Review(InversionSupportPolicy policy, double minimumD, double maximumD, SupportPreflightEstimate[] estimates, CancellationToken ct)
        => throw new NotImplementedException("P5");

    /// <summary>Builds the estimates from the screened columns of a map and reviews them against its axis.</summary>
    public static SupportPreflightAudit FromScreening(DosyMapResult map, DosyAttenuationReport quality, CancellationToken ct)
        => throw new NotImplementedException("P5");

    public static void Require(SupportPreflightAudit audit)
    {
        if (audit is null) throw new InvalidOperationException("Falta la revisión previa de soporte. / The pre-inversion support review is missing.");
        if (audit.Blocked) throw new InvalidOperationException(audit.Describe(UiText.Language));
    }

    /// <summary>Refuses map protocols on which an explicit support policy cannot run.</summary>
    public static void RequireSupportedMapProtocol(DosyOptions options)
    {
        if (options.SupportPolicy is not { } policy) return;
        if (policy.LinearProposal is not null)
            throw new InvalidOperationException("La propuesta lineal v2 sólo está ligada a su región 1D; no se aplica a un mapa. / The v2 linear proposal is bound only to its 1D region; it is not applied to a map.");
        if (options.IsSignedV22Mf)
            throw new InvalidOperationException("TRAIn-MF firmado v2.2 no pasa por el cribado de atenuaciones, así que la revisión previa de soporte no puede ejecutarse. / Signed TRAIn-MF v2.2 bypasses attenuation screening, so the support preflight cannot run.");
    }

    /// <summary>Re-checks an archived audit against the D axis it claims to have reviewed.</summary>
    public static void Validate(SupportPreflightAudit audit, double minimumD, double maximumD)
    {
        static bool Same(double a, double b) => Math.Abs(a - b) <= 1e-12 * Math.Max(Math.Abs(a), Math.Abs(b));
        if (audit is null || string.IsNullOrWhiteSpace(audit.Protocol) || audit.Estimates is null || audit.BlockingFindings is null)
            throw new InvalidDataException("Incomplete pre-inversion support review.");
        if (!Same(audit.MinimumD, minimumD) || !Same(audit.MaximumD, maximumD))
            throw new InvalidDataException("The pre-inversion support review was made for another D axis.");
        if (audit.Blocked) throw new InvalidDataException("A blocked pre-inversion support review cannot accompany a result.");
        foreach (var e in audit.Estimates)
        {
            if (e is null || e.Status is not ("usable" or "unassessed") || e.Rows is null || string.IsNullOrWhiteSpace(e.InputSha256) || !double.IsFinite(e.Ppm))
                throw new InvalidDataException("Invalid exploratory support estimate.");
            if (e.Status == "usable" && (e.D is not { } d || !double.IsFinite(d) || d < minimumD || d > maximumD))
                throw new InvalidDataException("A usable exploratory D lies outside the reviewed D axis.");
            if (e.Status != "usable" && e.D is not null) throw new InvalidDataException("An unassessed estimate cannot carry a D.");
        }
    }
}

/// <summary>Options of the automatic D-support planner (widens the D axis while amplitude piles at an edge).</summary>
public sealed class AdaptiveDiffusionSupportOptions
{
    public string Protocol { get; set; } = "edge-widening-v1";
    /// <summary>Amplitude fraction in the outer EdgeBins bins of one end that triggers widening of that end.</summary>
    public double EdgeFraction { get; set; } = .02;
    public int EdgeBins { get; set; } = 3;
    /// <summary>A crowded bound moves outward by this factor in D per round.</summary>
    public double WideningFactor { get; set; } = 3;
    public int MaximumRounds { get; set; } = 4;
    /// <summary>Hard limits of the widened axis, 1e-9 m²/s.</summary>
    public double LowestD { get; set; } = 1e-3;
    public double HighestD { get; set; } = 100;
    public int MaximumBins { get; set; } = 512;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Protocol) || !double.IsFinite(EdgeFraction) || EdgeFraction <= 0 || EdgeFraction >= .5 || EdgeBins is < 1 or > 64
            || !double.IsFinite(WideningFactor) || WideningFactor <= 1 || MaximumRounds is < 1 or > 20
            || !double.IsFinite(LowestD) || !double.IsFinite(HighestD) || LowestD <= 0 || HighestD <= LowestD || MaximumBins is < 16 or > 4096)
            throw new InvalidDataException("Opciones de rango automático no válidas. / Invalid automatic support options.");
    }
}

/// <summary>Edge-mass review of one distribution (or map projection) on its D axis.</summary>
public sealed class DistributionSupportReview
{
    public string InputSha256 { get; set; } = "";
    public int EdgeBins { get; set; }
    public double LowerEdgeFraction { get; set; }
    public double UpperEdgeFraction { get; set; }
}

public static class DistributionSupportReviewService
{
    public static DistributionSupportReview Evaluate(double[] measuredD, double[] weights) => throw new NotImplementedException("P5");
}

/// <summary>One inversion pass observed by the planner.</summary>
public sealed class AdaptiveDiffusionSupportIteration
{
    public int Round { get; set; }
    public double MinimumD { get; set; }
    public double MaximumD { get; set; }
    public int Bins { get; set; }
    public string SolverStatus { get; set; } = "";
    public DistributionSupportReview Edge { get; set; } = new();
    public bool Widened { get; set; }
}

/// <summary>Execution receipt of the automatic D-support planner: requested and effective axis, linear seed and every pass.</summary>
public sealed class AdaptiveDiffusionSupportReview
{
    /// <summary>"single-marked-analyte" for a 1-D region; "map" for a whole map.</summary>
    public string Scope { get; set; } = "";
    public string AcquisitionFingerprint { get; set; } = "";
    public AdaptiveDiffusionSupportOptions Options { get; set; } = new();
    public double RequestedMinimumD { get; set; }
    public double RequestedMaximumD { get; set; }
    public int RequestedBins { get; set; }
    public double EffectiveMinimumD { get; set; }
    public double EffectiveMaximumD { get; set; }
    public int EffectiveBins { get; set; }
    public SampleDiffusionSupportProposal LinearReview { get; set; } = new();
    public AdaptiveDiffusionSupportIteration[] Iterations { get; set; } = [];
    /// <summary>"planned", "stable", "round_limit" or "bound_limit".</summary>
    public string Status { get; set; } = "";

    public void Validate()
    {
        static bool Range(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && a > 0 && b > a;
        if (string.IsNullOrWhiteSpace(Scope) || string.IsNullOrWhiteSpace(AcquisitionFingerprint) || Options is null || LinearReview?.Signals is null
            || !Range(RequestedMinimumD, RequestedMaximumD) || !Range(EffectiveMinimumD, EffectiveMaximumD) || RequestedBins < 2 || EffectiveBins < 2
            || Iterations is not { Length: > 0 } || Iterations.Any(i => i?.Edge is null || string.IsNullOrWhiteSpace(i.Edge.InputSha256) || !Range(i.MinimumD, i.MaximumD) || i.Bins < 2))
            throw new InvalidDataException("Automatic support review is incomplete or invalid.");
        Options.Validate();
    }

    public string Describe(string language)
    {
        bool es = language == "es";
        string N(double v) => v.ToString("G4", CultureInfo.InvariantCulture);
        return es
            ? $"Rango D automático ({Scope}): solicitado {N(RequestedMinimumD)}–{N(RequestedMaximumD)} ×10⁻⁹ m²/s, {RequestedBins} bins → efectivo {N(EffectiveMinimumD)}–{N(EffectiveMaximumD)}, {EffectiveBins} bins; {Iterations.Length} pasadas; estado {Status}. El rango se amplía sólo por masa en los bordes; no identifica especies."
            : $"Automatic D range ({Scope}): requested {N(RequestedMinimumD)}–{N(RequestedMaximumD)} ×10⁻⁹ m²/s, {RequestedBins} bins → effective {N(EffectiveMinimumD)}–{N(EffectiveMaximumD)}, {EffectiveBins} bins; {Iterations.Length} passes; status {Status}. The range widens only for edge mass; it identifies no species.";
    }

    /// <summary>Binds the receipt to the final map (axis and weights) it produced.</summary>
    public void BindMap(DosyMapResult map) => throw new NotImplementedException("P5");
}

/// <summary>Automatic D-support planning: linear seed, then widening while the inversion piles amplitude at an edge.</summary>
public static class AdaptiveDiffusionSupportPlanner
{
    public static void RequireCompatible(DosyOptions options)
    {
        var automatic = options.AutomaticSupport ?? throw new InvalidOperationException("Falta la configuración de rango automático. / Automatic support options are missing.");
        automatic.Validate();
        if (options.IsSignedV22Mf)
            throw new InvalidOperationException("TRAIn-MF firmado v2.2 usa su propio rango; el rango automático no se aplica. / Signed TRAIn-MF v2.2 keeps its own range; automatic support does not apply.");
    }

    public static void RequireCompatible(AnalysisSettings settings)
    {
        var automatic = settings.AutomaticSupport ?? throw new InvalidOperationException("Falta la configuración de rango automático. / Automatic support options are missing.");
        automatic.Validate();
    }

    /// <param name="analytes">Number of marked analytes (1 for a region distribution).</param>
    /// <param name="signed">The signals are signed and unnormalised.</param>
    public static AdaptiveDiffusionSupportReview StartSignals(double[] bSi, double[][] signals, double[] ppm, double minimumD, double maximumD, int bins,
        AdaptiveDiffusionSupportOptions options, string acquisitionFingerprint, int analytes, CancellationToken ct, bool signed)
        => throw new NotImplementedException("P5");

    /// <summary>Records one 1-D pass; true when the effective axis was widened and the inversion must run again.</summary>
    public static bool Observe(AdaptiveDiffusionSupportReview review, double[] axis, double[] distribution, string status, CancellationToken ct)
        => throw new NotImplementedException("P5");

    /// <param name="seed">Optional reviewed linear proposal.</param>
    /// <param name="references">Reference windows left out of the linear seed.</param>
    public static AdaptiveDiffusionSupportReview Start(DosyMapResult map, DosyAttenuationReport quality, SampleDiffusionSupportProposal? seed, CancellationToken ct, DosyExclusion[] references)
        => throw new NotImplementedException("P5");

    /// <summary>Rewrites map.MeasuredD, Options.MinimumD/MaximumD/Bins and resizes Weights to the effective axis.</summary>
    public static void Apply(DosyMapResult map, AdaptiveDiffusionSupportReview review, CancellationToken ct) => throw new NotImplementedException("P5");

    /// <summary>Records one map pass; weight(k, i) is bin i of fitted column k. True when the axis was widened.</summary>
    public static bool ObserveMap(AdaptiveDiffusionSupportReview review, DosyMapResult map, int[] columns, Func<int, int, double> weight, string status, CancellationToken ct)
        => throw new NotImplementedException("P5");
}

/// <summary>Signed unnormalised signal of one region, as reviewed by the linear diagnostic.</summary>
public sealed class SampleDiffusionSignal
{
    public double Ppm { get; set; }
    public double[] BSi { get; set; } = [];
    public double[] SignedSignal { get; set; } = [];
    /// <summary>Stejskal–Tanner D (1e-9 m²/s) when the log-linear fit is usable.</summary>
    public double? LinearD { get; set; }
    public double? RSquared { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>Read-only proposal of whether [RequestedMinimumD, RequestedMaximumD] plausibly covers the sample, bound to its exact inputs.</summary>
public sealed class SampleDiffusionSupportProposal
{
    public string Protocol { get; set; } = "";
    public double RequestedMinimumD { get; set; }
    public double RequestedMaximumD { get; set; }
    public double? SuggestedMinimumD { get; set; }
    public double? SuggestedMaximumD { get; set; }
    public SampleDiffusionSignal[] Signals { get; set; } = [];
    /// <summary>"covered", "widen" or "unassessed".</summary>
    public string Status { get; set; } = "";
    public string Notice { get; set; } = "";

    /// <summary>Each (ppm, signal) pair must be one of the reviewed signals, with identical b values.</summary>
    public void VerifyInputs(double[] bSi, double[][] signals, double[] ppm)
    {
        if (signals.Length != ppm.Length || signals.Length == 0) throw new ArgumentException("Signals and ppm do not pair up.");
        for (int k = 0; k < signals.Length; k++)
        {
            int i = k;
            if (!Signals.Any(s => s.Ppm == ppm[i] && s.BSi.AsSpan().SequenceEqual(bSi) && s.SignedSignal.AsSpan().SequenceEqual(signals[i])))
                throw new InvalidDataException("La propuesta de soporte no corresponde a estas señales y valores b. / The support proposal is not bound to these signals and b values.");
        }
    }
}

/// <summary>Multi-region log-linear (Stejskal–Tanner) diagnostic on unnormalised signed signals.</summary>
public static class SampleDiffusionLinearDiagnostic
{
    public static SampleDiffusionSupportProposal Suggest(double[] bSi, double[][] signals, double minimumD, double maximumD, double[] ppm, CancellationToken ct = default)
        => throw new NotImplementedException("P5");
}
