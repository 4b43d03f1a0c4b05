using System.Globalization;
using System.Text.Json.Serialization;
using PelbeTor.Prime;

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
    public const string Protocol = "measured-support-preflight-v1";
    /// <summary>Gate of a usable exploratory D (the same as the 1-D region's, DistributionAnalysis).</summary>
    public const double MinimumRSquared = .8, MaximumRelativeResidual = .25, MaximumRelativePrecision = .5;

    /// <summary>Blocks when a usable exploratory D, or the D range a bound proposal asks for, lies outside [minimumD, maximumD].</summary>
    public static SupportPreflightAudit Review(InversionSupportPolicy policy, double minimumD, double maximumD, SupportPreflightEstimate[] estimates, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (policy is null || estimates is null || !(minimumD > 0 && maximumD > minimumD && double.IsFinite(maximumD))) throw new ArgumentException("Support review needs a policy, estimates and a positive D axis.");
        string N(double v) => v.ToString("G4", CultureInfo.InvariantCulture);
        var findings = new List<string>();
        foreach (var e in estimates)
        {
            if (e is null || e.Status is not ("usable" or "unassessed") || (e.Status == "usable") != e.D.HasValue || e.D is { } bad && !double.IsFinite(bad))
                throw new ArgumentException("An exploratory estimate is usable exactly when it carries a finite D.");
            if (e.D is { } d && (d < minimumD || d > maximumD))
                findings.Add($"δ {e.Ppm.ToString("F4", CultureInfo.InvariantCulture)} ppm: D {N(d)} ×10⁻⁹ m²/s outside {N(minimumD)}–{N(maximumD)}");
        }
        if (policy.Proposal is { Status: "widen" } p && (p.SuggestedMinimumD < minimumD || p.SuggestedMaximumD > maximumD))
            findings.Add($"reviewed proposal asks for {N(p.SuggestedMinimumD ?? minimumD)}–{N(p.SuggestedMaximumD ?? maximumD)} ×10⁻⁹ m²/s");
        return new SupportPreflightAudit { Protocol = Protocol, MinimumD = minimumD, MaximumD = maximumD, Estimates = estimates.ToArray(), BlockingFindings = [.. findings] };
    }

    /// <summary>Builds the estimates from the screened columns of a map and reviews them against its axis.</summary>
    public static SupportPreflightAudit FromScreening(DosyMapResult map, DosyAttenuationReport quality, CancellationToken ct)
    {
        var rows = Enumerable.Range(0, map.BValuesSi.Length).ToArray();
        var estimates = quality.Columns.Where(c => c.Route == "continuous").Select(c =>
        {
            ct.ThrowIfCancellationRequested();
            var y = map.Spectra.Select(r => r[c.Index]).ToArray();
            var line = StejskalTanner.Fit(map.BValuesSi, y);
            double? relative = line is { } l ? Math.Sqrt(y.Select((v, i) => Math.Pow(v - l.Predict(map.BValuesSi[i]), 2)).Sum() / Math.Max(y.Sum(v => v * v), 1e-300)) : null;
            double? precision = line is { D: > 0 } lp ? lp.StandardError / lp.D : null;
            bool usable = line?.RSquared >= MinimumRSquared && relative <= MaximumRelativeResidual && precision <= MaximumRelativePrecision;
            return new SupportPreflightEstimate(c.Index, c.Ppm, usable ? line!.Value.D : null, usable ? "usable" : "unassessed",
                "Stejskal–Tanner ln|I| on b of the screened column: R²≥0.8, relative residual≤0.25 and relative precision proxy≤0.5 required; not a distribution or noise-compatibility approval.",
                rows, PrimeJson.Hash(new { map.BValuesSi, y }))
            { ExploratoryRSquared = line?.RSquared, ExploratoryRelativeResidual = relative, ExploratoryRelativePrecisionProxy = precision };
        }).ToArray();
        return Review(map.Options.SupportPolicy ?? new InversionSupportPolicy(), map.MeasuredD[0], map.MeasuredD[^1], estimates, ct);
    }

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
    /// <summary>Outer bins per end (the 1-D region's EdgeFraction uses the same 3).</summary>
    public const int DefaultEdgeBins = 3;

    public static DistributionSupportReview Evaluate(double[] measuredD, double[] weights) => Evaluate(measuredD, weights, DefaultEdgeBins);

    /// <summary>Share of Σ|w| in the outer edgeBins bins of each end; bound by hash to the axis and weights.</summary>
    internal static DistributionSupportReview Evaluate(double[] measuredD, double[] weights, int edgeBins)
    {
        if (measuredD.Length != weights.Length || measuredD.Length < 2) throw new ArgumentException("Support review: the axis and the weights do not pair up.");
        int e = Math.Clamp(edgeBins, 1, measuredD.Length / 2);
        double total = weights.Sum(Math.Abs);
        return new DistributionSupportReview
        {
            InputSha256 = PrimeJson.Hash(new { MeasuredD = measuredD, Weights = weights }), EdgeBins = e,
            LowerEdgeFraction = total > 0 ? weights.Take(e).Sum(Math.Abs) / total : 0, UpperEdgeFraction = total > 0 ? weights.TakeLast(e).Sum(Math.Abs) / total : 0
        };
    }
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
    public void BindMap(DosyMapResult map)
    {
        if (map.MeasuredD.Length != EffectiveBins || map.MeasuredD[0] != EffectiveMinimumD || map.MeasuredD[^1] != EffectiveMaximumD)
            throw new InvalidOperationException("The automatic support receipt does not describe this map's D axis.");
        int bins = map.MeasuredD.Length;
        var projection = Enumerable.Range(0, bins).Select(g => Enumerable.Range(0, map.Ppm.Length).Sum(j => Math.Abs(map.Weights[j * bins + g]))).ToArray();
        var edge = DistributionSupportReviewService.Evaluate(map.MeasuredD, projection, Options.EdgeBins);
        // The last pass must describe the stored map; discrete columns added after the joint fit get their own binding pass.
        if (Iterations.Length == 0 || Iterations[^1].Edge.InputSha256 != edge.InputSha256)
            Iterations = [.. Iterations, new AdaptiveDiffusionSupportIteration { Round = Iterations.Length, MinimumD = map.MeasuredD[0], MaximumD = map.MeasuredD[^1], Bins = bins, SolverStatus = map.SolverStatus, Edge = edge }];
    }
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
    {
        if (analytes < 1 || analytes != signals.Length) throw new ArgumentException("One signal per marked analyte is required.");
        return Begin(analytes == 1 ? "single-marked-analyte" : "marked-analytes", acquisitionFingerprint, options, minimumD, maximumD, bins,
            SampleDiffusionLinearDiagnostic.Suggest(bSi, signals, minimumD, maximumD, ppm, ct));
    }

    /// <summary>Records one 1-D pass; true when the effective axis was widened and the inversion must run again.</summary>
    public static bool Observe(AdaptiveDiffusionSupportReview review, double[] axis, double[] distribution, string status, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Record(review, axis, distribution, status);
    }

    /// <param name="seed">Optional reviewed linear proposal.</param>
    /// <param name="references">Reference windows left out of the linear seed.</param>
    public static AdaptiveDiffusionSupportReview Start(DosyMapResult map, DosyAttenuationReport quality, SampleDiffusionSupportProposal? seed, CancellationToken ct, DosyExclusion[] references)
    {
        var o = map.Options;
        RequireCompatible(o);
        var columns = quality.Columns.Where(c => c.Route == "continuous" && !map.Excluded[c.Index] && !references.Any(r => c.Ppm >= r.MinimumPpm && c.Ppm <= r.MaximumPpm)).Select(c => c.Index).ToArray();
        var signals = columns.Select(j => map.Spectra.Select(r => r[j]).ToArray()).ToArray();
        var ppm = columns.Select(j => map.Ppm[j]).ToArray();
        seed?.VerifyInputs(map.BValuesSi, signals, ppm);
        var linear = seed ?? SampleDiffusionLinearDiagnostic.Suggest(map.BValuesSi, signals, o.MinimumD, o.MaximumD, ppm, ct);
        return Begin("map", map.InputManifestSha256, o.AutomaticSupport!, o.MinimumD, o.MaximumD, o.Bins, linear);
    }

    /// <summary>Rewrites map.MeasuredD, Options.MinimumD/MaximumD/Bins and resizes Weights to the effective axis.</summary>
    public static void Apply(DosyMapResult map, AdaptiveDiffusionSupportReview review, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        map.Options.MinimumD = review.EffectiveMinimumD; map.Options.MaximumD = review.EffectiveMaximumD; map.Options.Bins = review.EffectiveBins;
        map.Options.Validate();
        map.MeasuredD = map.Options.DiffusionAxis();
        map.Weights = new double[map.Ppm.Length * map.MeasuredD.Length];
        if (map.ForwardModel is { } forward) map.ForwardModel = forward with { MeasuredDSi = map.MeasuredD.Select(d => d * 1e-9).ToArray() };
    }

    /// <summary>Records one map pass; weight(k, i) is bin i of fitted column k. True when the axis was widened.</summary>
    public static bool ObserveMap(AdaptiveDiffusionSupportReview review, DosyMapResult map, int[] columns, Func<int, int, double> weight, string status, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The pass is judged on the ppm-integrated magnitude of the fitted columns.
        var projection = Enumerable.Range(0, map.MeasuredD.Length).Select(i => Enumerable.Range(0, columns.Length).Sum(k => Math.Abs(weight(k, i)))).ToArray();
        return Record(review, map.MeasuredD, projection, status);
    }

    static AdaptiveDiffusionSupportReview Begin(string scope, string fingerprint, AdaptiveDiffusionSupportOptions options, double minimumD, double maximumD, int bins, SampleDiffusionSupportProposal linear)
    {
        options.Validate();
        var review = new AdaptiveDiffusionSupportReview
        {
            Scope = scope, AcquisitionFingerprint = fingerprint, Options = PrimeJson.Clone(options), RequestedMinimumD = minimumD, RequestedMaximumD = maximumD,
            RequestedBins = bins, EffectiveMinimumD = minimumD, EffectiveMaximumD = maximumD, EffectiveBins = bins, LinearReview = linear, Status = "planned"
        };
        // The linear seed may only widen the requested axis, within the hard limits.
        if (linear.Status == "widen")
            Widen(review, Math.Max(options.LowestD, Math.Min(minimumD, linear.SuggestedMinimumD ?? minimumD)), Math.Min(options.HighestD, Math.Max(maximumD, linear.SuggestedMaximumD ?? maximumD)));
        return review;
    }

    /// <summary>Sets the effective axis, keeping the requested bins per decade (never fewer than requested, at most MaximumBins).</summary>
    static void Widen(AdaptiveDiffusionSupportReview review, double minimumD, double maximumD)
    {
        review.EffectiveMinimumD = minimumD; review.EffectiveMaximumD = maximumD;
        double perDecade = review.RequestedBins / Math.Log10(review.RequestedMaximumD / review.RequestedMinimumD);
        review.EffectiveBins = minimumD == review.RequestedMinimumD && maximumD == review.RequestedMaximumD ? review.RequestedBins
            : Math.Min(review.Options.MaximumBins, Math.Max(review.RequestedBins, (int)Math.Ceiling(perDecade * Math.Log10(maximumD / minimumD))));
    }

    static bool Record(AdaptiveDiffusionSupportReview review, double[] axis, double[] weights, string status)
    {
        var o = review.Options;
        var edge = DistributionSupportReviewService.Evaluate(axis, weights, o.EdgeBins);
        bool low = edge.LowerEdgeFraction > o.EdgeFraction, high = edge.UpperEdgeFraction > o.EdgeFraction, widened = false;
        if (!low && !high) review.Status = "stable";
        else if (review.Iterations.Count(i => i.Widened) >= o.MaximumRounds) review.Status = "round_limit";
        else
        {
            double min = low ? Math.Max(o.LowestD, review.EffectiveMinimumD / o.WideningFactor) : review.EffectiveMinimumD;
            double max = high ? Math.Min(o.HighestD, review.EffectiveMaximumD * o.WideningFactor) : review.EffectiveMaximumD;
            widened = min < review.EffectiveMinimumD || max > review.EffectiveMaximumD;
            if (widened) { Widen(review, min, max); review.Status = "planned"; } else review.Status = "bound_limit";
        }
        review.Iterations = [.. review.Iterations, new AdaptiveDiffusionSupportIteration { Round = review.Iterations.Length, MinimumD = axis[0], MaximumD = axis[^1], Bins = axis.Length, SolverStatus = status, Edge = edge, Widened = widened }];
        return widened;
    }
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
    public const string Protocol = "stejskal-tanner-multisignal-v1";
    /// <summary>Smallest R² of a usable log-linear D; a distribution around a scalar D is covered when the axis reaches a factor Margin (half a decade) beyond it.</summary>
    public const double MinimumRSquared = .8, Margin = 3.1622776601683795;

    public static SampleDiffusionSupportProposal Suggest(double[] bSi, double[][] signals, double minimumD, double maximumD, double[] ppm, CancellationToken ct = default)
    {
        if (signals.Length != ppm.Length || signals.Any(s => s.Length != bSi.Length)) throw new ArgumentException("Signals, ppm and b values do not pair up.");
        if (!(minimumD > 0 && maximumD > minimumD && double.IsFinite(maximumD))) throw new ArgumentException("The requested D range must be positive and increasing.");
        var reviewed = signals.Select((y, i) =>
        {
            ct.ThrowIfCancellationRequested();
            var line = StejskalTanner.Fit(bSi, y);
            bool usable = line is { D: > 0 } l && l.RSquared >= MinimumRSquared;
            return new SampleDiffusionSignal
            {
                Ppm = ppm[i], BSi = bSi.ToArray(), SignedSignal = y.ToArray(), LinearD = usable ? line!.Value.D : null, RSquared = line?.RSquared,
                Status = line is null ? "too_few_points" : line.Value.D <= 0 ? "no_decay" : usable ? "usable" : "poor_fit"
            };
        }).ToArray();
        var proposal = new SampleDiffusionSupportProposal { Protocol = Protocol, RequestedMinimumD = minimumD, RequestedMaximumD = maximumD, Signals = reviewed };
        var ds = reviewed.Where(s => s.LinearD is not null).Select(s => s.LinearD!.Value).ToArray();
        if (ds.Length == 0)
        {
            proposal.Status = "unassessed";
            proposal.Notice = "Ninguna señal da una D lineal utilizable; el rango no se evalúa. / No signal gives a usable linear D; the range is not assessed.";
            return proposal;
        }
        proposal.SuggestedMinimumD = Math.Min(minimumD, ds.Min() / Margin);
        proposal.SuggestedMaximumD = Math.Max(maximumD, ds.Max() * Margin);
        proposal.Status = proposal.SuggestedMinimumD < minimumD || proposal.SuggestedMaximumD > maximumD ? "widen" : "covered";
        string N(double? v) => v!.Value.ToString("G4", CultureInfo.InvariantCulture);
        proposal.Notice = $"{ds.Length}/{reviewed.Length} señales con D lineal {N(ds.Min())}–{N(ds.Max())} ×10⁻⁹ m²/s; rango propuesto {N(proposal.SuggestedMinimumD)}–{N(proposal.SuggestedMaximumD)}. Diagnóstico de soporte, no especies. / "
            + $"{ds.Length}/{reviewed.Length} signals with linear D {N(ds.Min())}–{N(ds.Max())} ×10⁻⁹ m²/s; proposed range {N(proposal.SuggestedMinimumD)}–{N(proposal.SuggestedMaximumD)}. A support diagnostic, not species.";
        return proposal;
    }
}

/// <summary>Stejskal–Tanner line: OLS of ln|I| on b over the points with the sign of the largest |I|.</summary>
internal static class StejskalTanner
{
    /// <param name="D">−slope in 1e-9 m²/s.</param><param name="StandardError">Of D, 1e-9 m²/s.</param>
    public readonly record struct Line(double D, double StandardError, double RSquared, double Amplitude, int Count)
    {
        public double Predict(double bSi) => Amplitude * Math.Exp(-bSi * 1e-9 * D);
    }

    /// <summary>Null with fewer than 3 points or 3 distinct b values.</summary>
    public static Line? Fit(double[] bSi, double[] y)
    {
        double sign = y.MaxBy(Math.Abs) < 0 ? -1 : 1;
        var points = Enumerable.Range(0, y.Length).Where(i => y[i] * sign > 0 && double.IsFinite(y[i]) && double.IsFinite(bSi[i])).ToArray();
        if (points.Length < 3 || points.Select(i => bSi[i]).Distinct().Count() < 3) return null;
        var x = points.Select(i => bSi[i] * 1e-9).ToArray(); var l = points.Select(i => Math.Log(y[i] * sign)).ToArray();
        double mx = x.Average(), ml = l.Average(), sxx = x.Sum(v => (v - mx) * (v - mx)), sxy = x.Zip(l, (a, b) => (a - mx) * (b - ml)).Sum(), syy = l.Sum(v => (v - ml) * (v - ml));
        double slope = sxy / sxx, ss = x.Zip(l, (a, b) => Math.Pow(b - ml - slope * (a - mx), 2)).Sum();
        return new Line(-slope, Math.Sqrt(ss / Math.Max(points.Length - 2, 1) / sxx), syy > 0 ? 1 - ss / syy : 0, sign * Math.Exp(ml - slope * mx), points.Length);
    }
}
