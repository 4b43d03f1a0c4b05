/*
 * Describes a measured diffusion experiment as a linear operator and reviews fits against it.
 * ForwardObservationModel maps source spectra and their b values to rows, where each row averages
 * a group of sources, and Regrid builds the exp(−b·D) kernel of those rows on any D axis.
 * FromMeasured and AggregateMeans both end in Validate, so each model they return satisfies the
 * same invariants. ForwardModelDiagnostics.Analyze rebuilds the kernel on the model's own D axis,
 * checks that the prediction equals K·w, and runs residual, runs and edge tests. Its Validate
 * replays Analyze against a stored review, which Describe renders in Spanish or English.
 */
using System.Globalization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>
/// Measured forward operator: row r is the mean of the source spectra RowGroups[r], with kernel exp(−b·D)
/// on the measured b (s/m²) and D (m²/s); calibration corrections are output-axis factors applied once elsewhere.
/// </summary>
public sealed record ForwardObservationModel
{
    /// <summary>
    /// Validate only requires Protocol to be non-blank; the value is part of the model that Analyze
    /// hashes into InputSha256.
    /// </summary>
    public string Protocol { get; init; } = "measured-exp-kernel-v1";
    /// <summary>b of every source spectrum, s/m².</summary>
    public double[] SourceBSi { get; init; } = [];
    /// <summary>Source spectra averaged into each row.</summary>
    public int[][] RowGroups { get; init; } = [];
    /// <summary>b shown for each row: the b of the row's first source spectrum.</summary>
    public double[] BDisplaySi { get; init; } = [];
    /// <summary>
    /// D axis of the fitted weights in m²/s; Validate requires it to be finite, positive and
    /// strictly increasing, and Analyze requires one weight per element.
    /// </summary>
    public double[] MeasuredDSi { get; init; } = [];
    /// <summary>
    /// One observed value per row, in row order; null is allowed, and then Analyze runs no residual
    /// tests.
    /// </summary>
    public double[]? Observed { get; init; }
    public ForwardNoiseModel? Noise { get; init; }
    public string EncodingEvidence { get; init; } = "";
    public PrimeAcquisitionAuditRecord? AcquisitionAudit { get; init; }

    /// <summary>Kernel rows (rows × D) of this operator on another D axis.</summary>
    public sealed record Regridded(double[] MeasuredDSi, double[][] KernelRows);

    /// <param name="rowGroups">Source spectra of each row; null = one row per spectrum.</param>
    public static ForwardObservationModel FromMeasured(double[] bSi, double[] dSi, double[]? observed, ForwardNoiseModel? noise,
        int[][]? rowGroups, string encodingEvidence, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Each group is copied, so later changes to the caller's arrays do not reach the model;
        // without groups each spectrum becomes its own row, e.g. three b values give rows {0},
        // {1}, {2}.
        var groups = rowGroups?.Select(g => g.ToArray()).ToArray() ?? Enumerable.Range(0, bSi.Length).Select(i => new[] { i }).ToArray();
        // Bad indices are reported here as ArgumentException before building the model; Validate
        // checks the same condition again as InvalidDataException.
        if (groups.Any(g => g.Length == 0 || g.Any(i => i < 0 || i >= bSi.Length))) throw new ArgumentException("Forward model row groups do not index the measured b values.");
        var model = new ForwardObservationModel
        {
            SourceBSi = bSi.ToArray(), RowGroups = groups, BDisplaySi = groups.Select(g => bSi[g[0]]).ToArray(),
            MeasuredDSi = dSi.ToArray(), Observed = observed?.ToArray(), Noise = noise, EncodingEvidence = encodingEvidence ?? ""
        };
        model.Validate();
        return model;
    }

    /// <summary>Averages rows: new row k is the mean of current rows groups[k] (observations averaged when present).</summary>
    public ForwardObservationModel AggregateMeans(int[][] groups, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (groups.Length == 0 || groups.Any(g => g.Length == 0 || g.Any(i => i < 0 || i >= RowGroups.Length))) throw new ArgumentException("Aggregation groups do not index the forward-model rows.");
        // The source indices of the merged rows are concatenated. Merging rows {0} and {1,2} gives
        // sources {0,1,2}, each weighted 1/3 by Regrid, while the new observation is the plain
        // mean of the two row values.
        var rows = groups.Select(g => g.SelectMany(i => RowGroups[i]).ToArray()).ToArray();
        // When every group holds one row, the aggregation only selects or reorders rows, so the
        // per-row noise model still applies and is kept.
        bool singletons = groups.All(g => g.Length == 1);
        // The with-copy keeps SourceBSi, MeasuredDSi and the other fields, and recomputes
        // BDisplaySi from each new row's first source so Validate's exact-equality check still
        // holds.
        var model = this with
        {
            RowGroups = rows,
            BDisplaySi = rows.Select(g => SourceBSi[g[0]]).ToArray(),
            Observed = Observed is null ? null : groups.Select(g => g.Average(i => Observed[i])).ToArray(),
            Noise = Noise is null || singletons ? Noise : ForwardNoiseModel.Unknown("Row means of several spectra; the source noise model is not propagated to the means.", Noise.Unit)
        };
        model.Validate();
        return model;
    }

    public Regridded Regrid(double[] dSi, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (dSi.Length == 0 || dSi.Any(d => !double.IsFinite(d) || d <= 0)) throw new ArgumentException("The regridded D axis must be finite and positive.");
        // Each kernel entry averages exp(−b·D) over the row's sources: sources with b 1e9 and 3e9
        // at D 1e-9 give (e^−1 + e^−3)/2 ≈ 0.209.
        return new Regridded(dSi.ToArray(), RowGroups.Select(g => dSi.Select(d => g.Average(i => Math.Exp(-SourceBSi[i] * d))).ToArray()).ToArray());
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Protocol) || SourceBSi is not { Length: > 0 } || SourceBSi.Any(b => !double.IsFinite(b) || b < 0))
            throw new InvalidDataException("Forward model: invalid protocol or b values.");
        // Display b is compared with != against the first source's b, so a value computed any
        // other way fails, even when it differs only by rounding.
        if (RowGroups is not { Length: > 0 } || RowGroups.Any(g => g is not { Length: > 0 } || g.Any(i => i < 0 || i >= SourceBSi.Length))
            || BDisplaySi is null || BDisplaySi.Length != RowGroups.Length || RowGroups.Where((g, r) => BDisplaySi[r] != SourceBSi[g[0]]).Any())
            throw new InvalidDataException("Forward model: rows do not match their source spectra.");
        // Equal neighbours are rejected as well, because b <= a counts as a violation.
        if (MeasuredDSi is not { Length: > 0 } || MeasuredDSi.Any(d => !double.IsFinite(d) || d <= 0) || MeasuredDSi.Zip(MeasuredDSi.Skip(1), (a, b) => b <= a).Any(x => x))
            throw new InvalidDataException("Forward model: the D axis must be finite, positive and strictly increasing.");
        if (Observed is not null && (Observed.Length != RowGroups.Length || Observed.Any(v => !double.IsFinite(v))))
            throw new InvalidDataException("Forward model: observations do not match the rows.");
    }
}

/// <summary>Noise description of the observations; Kind "unknown" when only its provenance is known.</summary>
public sealed record ForwardNoiseModel
{
    public string Kind { get; init; } = "unknown";
    public string Reason { get; init; } = "";
    public string Unit { get; init; } = "";
    /// <summary>Standard deviation per row in Unit; null when unknown.</summary>
    public double? Sigma { get; init; }
    public string NormalizationProvenance { get; init; } = "";

    /// <summary>
    /// Unknown keeps the unit, so consumers still know the scale of the observations; Sigma stays
    /// null.
    /// </summary>
    public static ForwardNoiseModel Unknown(string reason, string unit) => new() { Kind = "unknown", Reason = reason, Unit = unit };
}

/// <summary>Residual and support review of a fit against its forward model; replayed exactly on validation.</summary>
public static class ForwardModelDiagnostics
{
    public const string Protocol = "forward-residual-support-v1";
    /// <summary>Review thresholds: |lag-1| above 0.5, runs more than 2 SD below expectation, edge share above 2 %, residual/σ RMS above 2, K·w off the prediction by 1e-8.</summary>
    public const double MaximumLagOne = .5, RunsZ = 2, EdgeFraction = .02, MaximumNormalizedRms = 2, ReplayTolerance = 1e-8;

    public static ResidualSupportReview Analyze(ForwardObservationModel model, double[] weights, double[] prediction, bool converged, CancellationToken ct)
    {
        model.Validate();
        int rows = model.RowGroups.Length;
        if (weights.Length != model.MeasuredDSi.Length || prediction.Length != rows) throw new ArgumentException("Weights or prediction do not match the forward model.");
        // Regrid on the model's own axis gives one kernel row per RowGroups entry, each averaging
        // over that row's source spectra.
        var kernel = model.Regrid(model.MeasuredDSi, ct).KernelRows;
        string N(double v) => v.ToString("G4", CultureInfo.InvariantCulture);
        var findings = new List<string>();
        double scale = Math.Max(prediction.Select(Math.Abs).DefaultIfEmpty(0).Max(), 1e-300);
        // The replay error is the largest absolute gap between K·w and the prediction over the
        // rows, divided by the largest |prediction|, which is floored at 1e-300 for an all-zero
        // prediction. For example, max |prediction| 2 and a worst gap of 4e-8 give 2e-8, which is
        // above ReplayTolerance.
        double replay = kernel.Select((k, r) => Math.Abs(k.Zip(weights, (a, w) => a * w).Sum() - prediction[r])).Max() / scale;
        if (replay > ReplayTolerance) findings.Add($"prediction differs from K·w by {N(replay)} (relative)");
        if (!converged) findings.Add("solver did not converge");
        // Residuals in increasing b (stable order) for the serial tests.
        var order = Enumerable.Range(0, rows).OrderBy(r => model.BDisplaySi[r]).ToArray();
        var observed = model.Observed;
        // Without observations all residuals are zero, so the lag-1 correlation is 0, runs is 0
        // and the runs test is skipped because its variance is 0.
        var residual = observed is null ? new double[rows] : order.Select(r => observed[r] - prediction[r]).ToArray();
        if (observed is null) findings.Add("no observations: residual tests not run");
        // The relative residual is ‖observed − prediction‖ / ‖observed‖ over all rows.
        double relative = observed is null ? 0 : Math.Sqrt(residual.Sum(v => v * v) / Math.Max(observed.Sum(v => v * v), 1e-300));
        double mean = residual.Average(), denominator = residual.Sum(v => (v - mean) * (v - mean));
        // This is the lag-1 autocorrelation of the b-ordered residuals about their mean; a
        // constant residual has a zero denominator and reports 0.
        double lag = denominator > 0 ? residual.Zip(residual.Skip(1), (a, b) => (a - mean) * (b - mean)).Sum() / denominator : 0;
        var signs = residual.Where(v => v != 0).Select(Math.Sign).ToArray();
        // Exact zeros are dropped before sign runs are counted.
        int runs = signs.Length == 0 ? 0 : 1 + signs.Zip(signs.Skip(1)).Count(p => p.First != p.Second);
        double plus = signs.Count(v => v > 0), minus = signs.Length - plus, n = signs.Length;
        // These are the Wald–Wolfowitz runs-test moments. With 5 positive and 5 negative
        // residuals, the expectation is 1 + 2·25/10 = 6 and the variance is 2·25·40/(100·9) ≈
        // 2.22, so 2 runs give z ≈ −2.68, which is below −RunsZ and is reported.
        double expected = n > 0 ? 1 + 2 * plus * minus / n : 0, variance = n > 1 ? 2 * plus * minus * (2 * plus * minus - n) / (n * n * (n - 1)) : 0;
        if (Math.Abs(lag) > MaximumLagOne) findings.Add($"lag-1 residual correlation {N(lag)}");
        // Only too few runs, meaning long stretches of one sign, are flagged; an excess of runs is
        // not.
        if (variance > 0 && (runs - expected) / Math.Sqrt(variance) < -RunsZ) findings.Add($"{runs} residual sign runs, {N(expected)} expected");
        double? z = null; string noise = "unknown";
        // The normalised RMS needs observations, a noise Kind other than "unknown" and a positive
        // Sigma; otherwise z stays null and NoiseStatus stays "unknown".
        if (observed is not null && model.Noise is { Kind: not "unknown", Sigma: { } sigma } && sigma > 0)
        {
            z = Math.Sqrt(residual.Average(v => v * v)) / sigma;
            noise = z <= MaximumNormalizedRms ? "compatible" : "excess";
            if (noise == "excess") findings.Add($"residual/σ RMS {N(z.Value)} above {N(MaximumNormalizedRms)}");
        }
        // Edge shares come from DistributionSupportReviewService on the measured axis and weights;
        // each edge above EdgeFraction adds its own finding.
        var edge = DistributionSupportReviewService.Evaluate(model.MeasuredDSi, weights);
        if (edge.LowerEdgeFraction > EdgeFraction) findings.Add($"{N(edge.LowerEdgeFraction)} of the amplitude at the lower D edge");
        if (edge.UpperEdgeFraction > EdgeFraction) findings.Add($"{N(edge.UpperEdgeFraction)} of the amplitude at the upper D edge");
        // Validate later hashes this whole review again, so every field, including the finding
        // texts, must be reproducible from the inputs alone.
        return new ResidualSupportReview
        {
            Protocol = Protocol, InputSha256 = PrimeJson.Hash(new { model, weights, prediction, converged }), Converged = converged, Rows = rows,
            RelativeResidual = relative, NormalizedResidualRms = z, NoiseStatus = noise, LagOneCorrelation = lag, Runs = runs, ExpectedRuns = expected,
            LowerEdgeFraction = edge.LowerEdgeFraction, UpperEdgeFraction = edge.UpperEdgeFraction, Findings = [.. findings]
        };
    }

    /// <summary>Recomputes the review and requires it to be identical to the stored one.</summary>
    public static void Validate(ForwardObservationModel model, double[] weights, double[] prediction, bool converged, ResidualSupportReview review)
    {
        if (review is null) throw new InvalidDataException("Missing residual/support review.");
        // Analyze is rerun with CancellationToken.None. Any change to thresholds, Protocol or
        // finding wording alters the recomputed review, so stored reviews made before such a
        // change no longer match.
        if (PrimeJson.Hash(Analyze(model, weights, prediction, converged, CancellationToken.None)) != PrimeJson.Hash(review))
            throw new InvalidDataException("The residual/support review does not reproduce from its forward model, weights and prediction.");
    }
}

/// <summary>Residual diagnostics (normalised by the noise model when known), lag-1/runs and edge support of one fit.</summary>
public sealed class ResidualSupportReview
{
    public string Protocol { get; set; } = "";
    public string InputSha256 { get; set; } = "";
    public bool Converged { get; set; }
    public int Rows { get; set; }
    public double RelativeResidual { get; set; }
    /// <summary>RMS of residual/σ; null when the noise model is unknown.</summary>
    public double? NormalizedResidualRms { get; set; }
    public string NoiseStatus { get; set; } = "unknown";
    public double LagOneCorrelation { get; set; }
    public int Runs { get; set; }
    public double ExpectedRuns { get; set; }
    public double LowerEdgeFraction { get; set; }
    public double UpperEdgeFraction { get; set; }
    public string[] Findings { get; set; } = [];

    /// <summary>
    /// Any language other than "es" gives English text; in both languages, numbers use four
    /// significant digits in the invariant culture.
    /// </summary>
    public string Describe(string language)
    {
        bool es = language == "es";
        string N(double v) => v.ToString("G4", CultureInfo.InvariantCulture);
        var noise = NormalizedResidualRms is { } z ? (es ? $"RMS residuo/σ {N(z)}" : $"residual/σ RMS {N(z)}") : (es ? "ruido desconocido: sin prueba de compatibilidad" : "unknown noise: no compatibility test");
        var text = es
            ? $"Revisión directa ({Protocol}): {Rows} filas; {(Converged ? "convergido" : "no convergido")}; residuo relativo {N(RelativeResidual)}; {noise}; correlación lag-1 {N(LagOneCorrelation)}; rachas {Runs} (esperadas {N(ExpectedRuns)}); masa en bordes {N(LowerEdgeFraction)} / {N(UpperEdgeFraction)}."
            : $"Forward review ({Protocol}): {Rows} rows; {(Converged ? "converged" : "not converged")}; relative residual {N(RelativeResidual)}; {noise}; lag-1 correlation {N(LagOneCorrelation)}; runs {Runs} (expected {N(ExpectedRuns)}); edge mass {N(LowerEdgeFraction)} / {N(UpperEdgeFraction)}.";
        // Findings follow a "Review:" or "Revisar:" prefix, joined by semicolons, only when there
        // are any.
        return Findings.Length == 0 ? text : text + " " + (es ? "Revisar: " : "Review: ") + string.Join("; ", Findings);
    }
}
