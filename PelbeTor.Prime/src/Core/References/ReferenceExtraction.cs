using System.Globalization;
using System.Text.Json.Serialization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Fixed ppm window of an internal reference plus at most one point-selection mode.</summary>
public sealed class ReferenceExtractionSpec
{
    public double CenterPpm { get; set; }
    public double HalfWidthPpm { get; set; }
    /// <summary>Automatic rule for accepting points.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferencePointSelectionPolicy? PointSelection { get; set; }
    /// <summary>Point mask confirmed by the user on this ramp.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceManualPointMask? ManualSelection { get; set; }

    public void Validate()
    {
        if (!double.IsFinite(CenterPpm) || !double.IsFinite(HalfWidthPpm) || HalfWidthPpm <= 0)
            throw new InvalidDataException("The reference window needs a finite centre and a positive finite half-width.");
        if (PointSelection is not null && ManualSelection is not null)
            throw new InvalidDataException("A reference window takes either an automatic point rule or a confirmed manual mask, not both.");
        PointSelection?.Validate();
        ManualSelection?.Validate();
    }
}

/// <summary>Automatic point-acceptance rule and the fit-quality gates of a reference window.</summary>
public sealed record ReferencePointSelectionPolicy
{
    /// <summary>Points whose intensity is below this many noise units are rejected.</summary>
    public double MinimumSnr { get; init; } = 3;
    public int MinimumDistinctB { get; init; } = 6;
    public double MinimumR2 { get; init; } = 0.98;
    /// <summary>Largest accepted SE(D)/D.</summary>
    public double MaximumRelativeStandardError { get; init; } = 0.2;

    public void Validate()
    {
        if (!double.IsFinite(MinimumSnr) || MinimumSnr < 0 || MinimumDistinctB < 3 ||
            !double.IsFinite(MinimumR2) || MinimumR2 is < 0 or > 1 ||
            !double.IsFinite(MaximumRelativeStandardError) || MaximumRelativeStandardError <= 0)
            throw new InvalidDataException("Invalid automatic reference point-selection rule.");
    }
}

/// <summary>Manual point mask of one ramp, confirmed with its assessment, note and UTC time.</summary>
public sealed record ReferenceManualPointMask
{
    public int[] SelectedExperimentIds { get; init; } = [];
    public ReferenceManualPointSelectionEvidence Evidence { get; init; } = new();
    public string Note { get; init; } = "";
    public DateTimeOffset ConfirmedUtc { get; init; }

    public void Validate()
    {
        if (SelectedExperimentIds is not { Length: > 0 } || SelectedExperimentIds.Any(e => e < 1) ||
            SelectedExperimentIds.Distinct().Count() != SelectedExperimentIds.Length ||
            string.IsNullOrWhiteSpace(Note) || Note.Length > 4000 ||
            ConfirmedUtc == default || ConfirmedUtc.Offset != TimeSpan.Zero || Evidence?.SelectedExperiments is not { } assessed ||
            !assessed.Order().SequenceEqual(SelectedExperimentIds.Order()))
            throw new InvalidDataException("The manual reference mask needs distinct experiments, its assessment, a note and a UTC confirmation time.");
    }
}

/// <summary>Result of an automatic point selection: used/rejected flag and reason per experiment.</summary>
public sealed record ReferencePointSelectionOutcome
{
    public ReferencePointSelectionPolicy Policy { get; init; } = new();
    public int[] Experiments { get; init; } = [];
    /// <summary>Index-aligned with <see cref="Experiments"/>.</summary>
    public bool[] Used { get; init; } = [];
    /// <summary>Why each rejected point was rejected; empty for used points.</summary>
    public string[] Reasons { get; init; } = [];
}

/// <summary>Raw-window attenuation fit of one reference on one ramp, with its rows and original inputs.</summary>
public sealed record ReferenceExtractionEvidence
{
    public ReferenceExtractionSpec Spec { get; init; } = new();
    public int[] Experiments { get; init; } = [];
    /// <summary>b in s/m², one per experiment.</summary>
    public double[] BSi { get; init; } = [];
    /// <summary>Window intensity of each unbinned original frame.</summary>
    public double[] Intensities { get; init; } = [];
    public double[] Noise { get; init; } = [];
    /// <summary>Fitted curve at every row, rejected rows included.</summary>
    public double[] Prediction { get; init; } = [];
    public ReferenceInputHash[] InputHashes { get; init; } = [];
    /// <summary>D in 1e-9 m²/s.</summary>
    public double MeasuredD { get; init; }
    public double DStandardError { get; init; }
    public double R2 { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferencePointSelectionOutcome? PointSelection { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceManualPointMask? ManualSelection { get; init; }

    /// <summary>Hash of the stored content.</summary>
    [JsonIgnore]
    public string EvidenceSha256 => ScientificReliability.Hash(this);

    /// <summary>Self-consistency plus the current point-selection and fit-quality policy.</summary>
    public void Validate()
    {
        ValidateArchive();
        var policy = new ReferencePointSelectionPolicy();
        var rows = UsedRows();
        if (rows.Select(i => BSi[i]).Distinct().Count() < policy.MinimumDistinctB || !(R2 >= policy.MinimumR2) ||
            !(DStandardError / MeasuredD <= policy.MaximumRelativeStandardError) || ManualSelection is { Evidence.Accepted: false })
            throw new InvalidDataException("The reference fit does not pass the current point-selection and fit-quality gates.");
    }

    /// <summary>Self-consistency of the archived rows and the fit re-derived from them.</summary>
    public void ValidateArchive()
    {
        int n = Experiments?.Length ?? 0;
        if (Spec is null || Experiments is null || n == 0 || Experiments.Distinct().Count() != n || Experiments.Any(e => e < 1) ||
            BSi?.Length != n || Intensities?.Length != n || Noise?.Length != n || Prediction?.Length != n ||
            BSi.Concat(Intensities).Concat(Noise).Concat(Prediction).Any(v => !double.IsFinite(v)) || BSi.Any(b => b < 0) ||
            InputHashes is not { Length: > 0 } || InputHashes.Any(h => h is null || !Path.IsPathFullyQualified(h.Path) || !SharedReferenceAttenuation.IsSha256(h.Sha256)) ||
            !double.IsFinite(MeasuredD) || MeasuredD <= 0 || !double.IsFinite(DStandardError) || DStandardError < 0 || !double.IsFinite(R2))
            throw new InvalidDataException("Incomplete or non-finite raw reference extraction evidence.");
        Spec.Validate();
        if (PointSelection is not null && ManualSelection is not null ||
            (Spec.PointSelection is null) != (PointSelection is null) || (Spec.ManualSelection is null) != (ManualSelection is null) ||
            PointSelection is { } auto && (auto.Policy != Spec.PointSelection || !(auto.Experiments ?? []).SequenceEqual(Experiments) || auto.Used?.Length != n || auto.Reasons?.Length != n) ||
            ManualSelection is { } manual && (ScientificReliability.Hash(manual) != ScientificReliability.Hash(Spec.ManualSelection) || manual.SelectedExperimentIds.Any(e => !Experiments.Contains(e))))
            throw new InvalidDataException("The reference evidence does not record the point selection of its window.");
        var rows = UsedRows();
        if (rows.Length < 3) throw new InvalidDataException("A reference fit needs at least three used points.");
        ArchivedFitIntegrity.Check(BSi, Intensities, Prediction, rows, MeasuredD, DStandardError, R2, n - rows.Length, 1);
    }

    /// <summary>Indices of the rows the fit used: the manual mask, the automatic outcome, or every row.</summary>
    internal int[] UsedRows() =>
        ManualSelection is { } manual ? [.. Enumerable.Range(0, Experiments.Length).Where(i => manual.SelectedExperimentIds.Contains(Experiments[i]))]
        : PointSelection is { } auto ? [.. Enumerable.Range(0, Experiments.Length).Where(i => auto.Used[i])]
        : [.. Enumerable.Range(0, Experiments.Length)];
}

/// <summary>Raw-window extraction of one reference without fit or selection; input to point review.</summary>
public sealed record ReferenceAttenuationReviewData
{
    public ReferenceExtractionSpec Spec { get; init; } = new();
    public int[] Experiments { get; init; } = [];
    public double[] BSi { get; init; } = [];
    public double[] Intensities { get; init; } = [];
    public double[] Noise { get; init; } = [];
    public ReferenceInputHash[] InputHashes { get; init; } = [];
}

/// <summary>Fit-quality assessment of a manually chosen subset of reference points.</summary>
public sealed record ReferenceManualPointSelectionEvidence
{
    public ReferencePointSelectionPolicy Policy { get; init; } = new();
    public int[] SelectedExperiments { get; init; } = [];
    public int[] RejectedExperiments { get; init; } = [];
    /// <summary>D in 1e-9 m²/s of the subset.</summary>
    public double MeasuredD { get; init; }
    public double DStandardError { get; init; }
    public double R2 { get; init; }
    public int DistinctBValues { get; init; }
    public bool Accepted { get; init; }
    public string Note { get; init; } = "";

    public string Describe(string language)
    {
        bool en = language == "en"; var c = CultureInfo.InvariantCulture; var p = Policy ?? new();
        var failed = new List<string>();
        if (!(R2 >= p.MinimumR2)) failed.Add(string.Create(c, $"R² < {p.MinimumR2}"));
        if (!(DStandardError / MeasuredD <= p.MaximumRelativeStandardError)) failed.Add(string.Create(c, $"SE/D > {p.MaximumRelativeStandardError}"));
        if (DistinctBValues < p.MinimumDistinctB) failed.Add(en ? $"fewer than {p.MinimumDistinctB} distinct b" : $"menos de {p.MinimumDistinctB} b distintos");
        string fit = string.Create(c, $"D = {MeasuredD:G6}·10⁻⁹ m²/s, SE = {DStandardError:G3}, R² = {R2:F4}");
        string gates = string.Create(c, $"R² ≥ {p.MinimumR2}, SE/D ≤ {p.MaximumRelativeStandardError}, ≥ {p.MinimumDistinctB} b");
        return en
            ? $"{SelectedExperiments.Length} points used (exp. {string.Join(",", SelectedExperiments)}); {RejectedExperiments.Length} rejected and retained (exp. {string.Join(",", RejectedExperiments)}). {fit}, {DistinctBValues} distinct b. " +
              (Accepted ? $"Accepted by {gates}." : $"Not accepted ({(failed.Count == 0 ? "invalid fit" : string.Join("; ", failed))}).")
            : $"{SelectedExperiments.Length} puntos usados (exp. {string.Join(",", SelectedExperiments)}); {RejectedExperiments.Length} rechazados y conservados (exp. {string.Join(",", RejectedExperiments)}). {fit}, {DistinctBValues} b distintos. " +
              (Accepted ? $"Aceptada por {gates}." : $"No aceptada ({(failed.Count == 0 ? "ajuste no válido" : string.Join("; ", failed))}).");
    }
}

/// <summary>Proposes and assesses reference point subsets on raw-window review data.</summary>
public static class ReferenceManualPointSelection
{
    /// <summary>Automatic point choice; <c>Used</c> is index-aligned with the data's experiments.</summary>
    /// <remarks>
    /// Walking up in b, a point is used while its window intensity is at least MinimumSnr noise units; the first
    /// point below that floor and every point of larger b are rejected, so a noise tail never re-enters the fit.
    /// </remarks>
    public static ReferencePointSelectionOutcome Propose(ReferenceAttenuationReviewData data, CancellationToken ct = default)
    {
        SharedReferenceAttenuation.Check(data);
        var policy = data.Spec.PointSelection ?? new(); var c = CultureInfo.InvariantCulture;
        int n = data.Experiments.Length; var used = new bool[n]; var reasons = new string[n];
        double? floor = null;
        foreach (var i in Enumerable.Range(0, n).OrderBy(i => data.BSi[i]).ThenBy(i => i))
        {
            ct.ThrowIfCancellationRequested();
            double snr = data.Intensities[i] / data.Noise[i];
            if (floor is { } b && data.BSi[i] > b) reasons[i] = string.Create(c, $"b > {b:G4} s/m² (after S/N < {policy.MinimumSnr})");
            else if (!(snr >= policy.MinimumSnr)) { reasons[i] = string.Create(c, $"S/N {snr:G3} < {policy.MinimumSnr}"); floor ??= data.BSi[i]; }
            else { used[i] = true; reasons[i] = ""; }
        }
        return new() { Policy = policy, Experiments = [.. data.Experiments], Used = used, Reasons = reasons };
    }

    /// <summary>Fits the chosen subset and accepts it by the fit-quality gates.</summary>
    public static ReferenceManualPointSelectionEvidence Assess(ReferenceAttenuationReviewData data, int[] selectedExperiments, string note, CancellationToken ct = default)
    {
        SharedReferenceAttenuation.Check(data);
        ArgumentNullException.ThrowIfNull(selectedExperiments);
        if (selectedExperiments.Distinct().Count() != selectedExperiments.Length || selectedExperiments.Any(e => !data.Experiments.Contains(e)))
            throw new ArgumentException("The selected reference points must be distinct experiments of this ramp.");
        int[] rows = [.. Enumerable.Range(0, data.Experiments.Length).Where(i => selectedExperiments.Contains(data.Experiments[i]))];
        if (rows.Length < 3) throw new ArgumentException("Select at least three reference points.");
        ct.ThrowIfCancellationRequested();
        var (fit, _) = ArchivedFitIntegrity.Replay(data.BSi, data.Intensities, rows);
        var policy = data.Spec.PointSelection ?? new();
        int distinct = rows.Select(i => data.BSi[i]).Distinct().Count();
        return new()
        {
            Policy = policy, SelectedExperiments = [.. rows.Select(i => data.Experiments[i])],
            RejectedExperiments = [.. data.Experiments.Where(e => !selectedExperiments.Contains(e))],
            MeasuredD = fit.Decay, DStandardError = fit.DecaySE, R2 = fit.R2, DistinctBValues = distinct,
            Accepted = Passes(policy, fit, distinct), Note = note ?? ""
        };
    }

    /// <summary>The fit-quality gates: positive finite D, R², SE/D and the number of distinct b.</summary>
    internal static bool Passes(ReferencePointSelectionPolicy policy, NativeDecayFit fit, int distinctB) =>
        double.IsFinite(fit.Decay) && fit.Decay > 0 && double.IsFinite(fit.DecaySE) && fit.DecaySE >= 0 && fit.R2 >= policy.MinimumR2 &&
        fit.DecaySE / fit.Decay <= policy.MaximumRelativeStandardError && distinctB >= policy.MinimumDistinctB;
}

/// <summary>Readable summary of an automatic reference point selection.</summary>
public static class ReferencePointSelectionReporting
{
    public static string Describe(ReferencePointSelectionOutcome selection, bool english)
    {
        var c = CultureInfo.InvariantCulture; var p = selection.Policy ?? new();
        int used = selection.Used.Count(u => u);
        var rejected = selection.Experiments.Select((e, i) => (e, i)).Where(x => x.i >= selection.Used.Length || !selection.Used[x.i])
            .Select(x => x.e + (x.i < selection.Reasons.Length && !string.IsNullOrWhiteSpace(selection.Reasons[x.i]) ? $" ({selection.Reasons[x.i]})" : "")).ToArray();
        string rule = string.Create(c, $"S/N ≥ {p.MinimumSnr}, ≥ {p.MinimumDistinctB} b, R² ≥ {p.MinimumR2}, SE/D ≤ {p.MaximumRelativeStandardError}");
        return english
            ? $"Automatic point selection: {used} of {selection.Experiments.Length} points used ({rule}). " + (rejected.Length == 0 ? "No point rejected." : "Rejected and retained: exp. " + string.Join("; ", rejected) + ".")
            : $"Selección automática de puntos: {used} de {selection.Experiments.Length} puntos usados ({rule}). " + (rejected.Length == 0 ? "Ningún punto rechazado." : "Rechazados y conservados: exp. " + string.Join("; ", rejected) + ".");
    }
}

/// <summary>Shared raw-input reference extraction: original-file pins, window integration and fit.</summary>
public static class SharedReferenceAttenuation
{
    /// <summary>Full paths and upper-case SHA-256 of exactly the raw files the extraction reads.</summary>
    /// <remarks>acqus (encoding, timing) and pdata/&lt;p&gt;/procs and 1r (the frame) of each experiment, in experiment order.</remarks>
    public static IReadOnlyList<ReferenceInputHash> CaptureRawInputs(string root, int[] experiments, int processNumber, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(root) || experiments is not { Length: > 0 } || experiments.Any(e => e < 1) || processNumber < 1)
            throw new ArgumentException("A raw reference capture needs a data root, experiments and a positive processing number.");
        var result = new List<ReferenceInputHash>();
        string process = processNumber.ToString(CultureInfo.InvariantCulture);
        foreach (var experiment in experiments)
        {
            ct.ThrowIfCancellationRequested();
            var folder = Path.GetFullPath(Path.Combine(root, experiment.ToString(CultureInfo.InvariantCulture)));
            foreach (var file in new[] { Path.Combine(folder, "acqus"), Path.Combine(folder, "pdata", process, "procs"), Path.Combine(folder, "pdata", process, "1r") })
            {
                if (!File.Exists(file)) throw new FileNotFoundException("A raw reference input is missing: " + file, file);
                result.Add(new(file, TraceabilityService.ComputeFileSha256(file)));
            }
        }
        return result;
    }

    /// <summary>Rehashes every pinned file; a missing file or a changed hash throws.</summary>
    public static void VerifyInputs(IEnumerable<ReferenceInputHash> inputs, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            if (input is null || string.IsNullOrWhiteSpace(input.Path) || !IsSha256(input.Sha256))
                throw new InvalidDataException("Incomplete original-file pin.");
            if (!File.Exists(input.Path)) throw new FileNotFoundException("A pinned original file is missing: " + input.Path, input.Path);
            if (!TraceabilityService.ComputeFileSha256(input.Path).Equals(input.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A pinned original file changed: " + input.Path);
        }
    }

    /// <summary>Order-independent digest of a set of pins; paths compare without case.</summary>
    public static string InputHash(IEnumerable<ReferenceInputHash> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return ScientificReliability.Hash(inputs
            .Select(i => i is null ? throw new InvalidDataException("Null original-file pin.")
                : new ReferenceInputHash(Path.GetFullPath(i.Path).ToUpperInvariant(), i.Sha256.ToUpperInvariant()))
            .Distinct().OrderBy(i => i.Path, StringComparer.Ordinal).ThenBy(i => i.Sha256, StringComparer.Ordinal).ToArray());
    }

    /// <summary>Integrates each unbinned frame over the window, applies the spec's selection and fits I = A·exp(−D·b·1e-9).</summary>
    /// <remarks>
    /// Rows: the confirmed manual mask, the automatic rule of <see cref="ReferenceManualPointSelection.Propose"/>, or all.
    /// The fit is <see cref="NativeScience.Fit"/> of the signed window means against b·1e-9 (D in 1e-9 m²/s); a fit that
    /// fails the window's gates, or a manual mask assessed on other data, throws.
    /// </remarks>
    public static ReferenceExtractionEvidence Fit(ReferenceExtractionSpec spec, IReadOnlyList<SpectrumData> frames, double[] bSi,
        IReadOnlyList<ReferenceInputHash> inputs, CancellationToken ct = default)
    {
        var data = Inspect(spec, frames, bSi, inputs, ct);
        int n = data.Experiments.Length; var manual = data.Spec.ManualSelection; ReferencePointSelectionOutcome? automatic = null;
        if (manual is not null && manual.SelectedExperimentIds.Any(e => !data.Experiments.Contains(e)))
            throw new InvalidDataException("The confirmed manual reference mask names experiments outside this ramp.");
        if (manual is null && data.Spec.PointSelection is not null) automatic = ReferenceManualPointSelection.Propose(data, ct);
        int[] rows = [.. Enumerable.Range(0, n).Where(i => manual?.SelectedExperimentIds.Contains(data.Experiments[i]) ?? automatic?.Used[i] ?? true)];
        if (rows.Length < 3) throw new InvalidOperationException("Fewer than three usable reference points in the window; review the window or its points.");
        ct.ThrowIfCancellationRequested();
        var (fit, prediction) = ArchivedFitIntegrity.Replay(data.BSi, data.Intensities, rows);
        var policy = data.Spec.PointSelection ?? new();
        int distinct = rows.Select(i => data.BSi[i]).Distinct().Count();
        if (!ReferenceManualPointSelection.Passes(policy, fit, distinct) || manual is { Evidence.Accepted: false })
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"Reference fit not accepted: D = {fit.Decay:G6}·10⁻⁹ m²/s, SE/D = {fit.DecaySE / fit.Decay:G3}, R² = {fit.R2:F4}, {distinct} distinct b (gates R² ≥ {policy.MinimumR2}, SE/D ≤ {policy.MaximumRelativeStandardError}, ≥ {policy.MinimumDistinctB} b)."));
        if (manual is not null && !ArchivedFitIntegrity.Near(manual.Evidence.MeasuredD, fit.Decay, 1e-12, 1e-8))
            throw new InvalidDataException("The confirmed manual reference mask was assessed on other data; review its points on this ramp again.");
        return new()
        {
            Spec = data.Spec, Experiments = data.Experiments, BSi = data.BSi, Intensities = data.Intensities, Noise = data.Noise,
            Prediction = prediction, InputHashes = data.InputHashes, MeasuredD = fit.Decay, DStandardError = fit.DecaySE, R2 = fit.R2,
            PointSelection = automatic, ManualSelection = manual
        };
    }

    /// <summary>The same window extraction as <see cref="Fit"/>, without selection or fit.</summary>
    /// <remarks>
    /// Intensity: mean over the window points (|δ − centre| ≤ half-width) of the frame's 1r × 2^NC_proc, as
    /// <c>Signals.Extract</c> averages; noise: <c>Signals.Noise</c> of the whole frame over √(window points).
    /// </remarks>
    public static ReferenceAttenuationReviewData Inspect(ReferenceExtractionSpec spec, IReadOnlyList<SpectrumData> frames, double[] bSi,
        IReadOnlyList<ReferenceInputHash> inputs, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec); ArgumentNullException.ThrowIfNull(frames); ArgumentNullException.ThrowIfNull(bSi); ArgumentNullException.ThrowIfNull(inputs);
        spec.Validate();
        if (frames.Count < 3 || bSi.Length != frames.Count || frames.Any(f => f?.Ppm is null || f.Intensity is null))
            throw new InvalidDataException("A raw reference window needs at least three frames, each with one b value.");
        var ppm = frames[0].Ppm;
        if (frames.Any(f => !f.Ppm.AsSpan().SequenceEqual(ppm) || f.Intensity.Length != ppm.Length || !double.IsFinite(f.ProcessedIntensityScale) || f.ProcessedIntensityScale <= 0))
            throw new InvalidDataException("The reference frames must share one ppm axis and carry a positive intensity scale.");
        int[] window = [.. Enumerable.Range(0, ppm.Length).Where(j => Math.Abs(ppm[j] - spec.CenterPpm) <= spec.HalfWidthPpm)];
        if (window.Length < 2) throw new ArgumentException("The reference window holds fewer than 2 spectral points; widen it.");
        var intensities = new double[frames.Count]; var noise = new double[frames.Count];
        for (int i = 0; i < frames.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var scale = frames[i].ProcessedIntensityScale; var y = frames[i].Intensity.Select(v => v * scale).ToArray();
            intensities[i] = window.Average(j => y[j]);
            noise[i] = Signals.Noise(y) / Math.Sqrt(window.Length);
        }
        var data = new ReferenceAttenuationReviewData
        {
            Spec = PrimeJson.Clone(spec), Experiments = [.. frames.Select(f => f.ExperimentNumber)], BSi = [.. bSi],
            Intensities = intensities, Noise = noise, InputHashes = [.. inputs]
        };
        Check(data);
        return data;
    }

    /// <summary>Throws unless the review rows are complete, finite and pinned to original files.</summary>
    internal static void Check(ReferenceAttenuationReviewData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        int n = data.Experiments?.Length ?? 0;
        if (data.Spec is null || n < 3 || data.Experiments!.Distinct().Count() != n || data.Experiments!.Any(e => e < 1) ||
            data.BSi?.Length != n || data.Intensities?.Length != n || data.Noise?.Length != n ||
            data.BSi.Concat(data.Intensities).Concat(data.Noise).Any(v => !double.IsFinite(v)) || data.BSi.Any(b => b < 0) || data.Noise.Any(v => v <= 0) ||
            data.InputHashes is not { Length: > 0 } || data.InputHashes.Any(h => h is null || !Path.IsPathFullyQualified(h.Path) || !IsSha256(h.Sha256)))
            throw new InvalidDataException("Incomplete or non-finite raw reference window data.");
    }

    internal static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}

/// <summary>Replays archived fits and compares archived numbers.</summary>
public static class ArchivedFitIntegrity
{
    /// <summary>Relative agreement within 1e-10 of two positive finite numbers.</summary>
    public static bool Near(double a, double b) => PrimeTtmsReferenceArchives.Near(a, b);

    /// <summary>|a−b| ≤ absolute + relative·max(|a|,|b|), both finite.</summary>
    public static bool Near(double a, double b, double absolute, double relative) =>
        double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= absolute + relative * Math.Max(Math.Abs(a), Math.Abs(b));

    /// <summary>
    /// Re-derives an archived mono-exponential fit (b scaled by 1e-9) from the used rows and throws
    /// <see cref="InvalidDataException"/> if the prediction, D, its SE or R² differ.
    /// </summary>
    /// <remarks>
    /// Protocol 1 is <see cref="NativeScience.Fit"/> on the signed observations of the used rows, as Signals.Fit runs it.
    /// Tolerances are those of the peak replay (PeakResult.cs): 1e-8 of the largest |observation| per predicted
    /// point, 1e-8 relative for D and SE, 1e-8 absolute for R².
    /// </remarks>
    public static void Check(double[] bSi, double[] observed, double[] prediction, int[] usedRows, double measuredD,
        double dStandardError, double r2, int rejectedRowCount, int fitProtocolVersion)
    {
        if (fitProtocolVersion != 1) throw new InvalidDataException("Unknown archived fit protocol.");
        int n = bSi?.Length ?? 0;
        if (n == 0 || observed?.Length != n || prediction?.Length != n || usedRows is null || usedRows.Length < 3 ||
            usedRows.Distinct().Count() != usedRows.Length || usedRows.Any(i => i < 0 || i >= n) || rejectedRowCount != n - usedRows.Length ||
            bSi!.Concat(observed).Concat(prediction).Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("The archived fit rows are incomplete or inconsistent.");
        var (fit, replayed) = Replay(bSi!, observed!, [.. usedRows.Order()]);
        double tolerance = Math.Max(1e-25, observed.Max(Math.Abs) * 1e-8);
        if (replayed.Where((v, i) => Math.Abs(v - prediction[i]) > tolerance).Any() || !Near(measuredD, fit.Decay, 1e-12, 1e-8) ||
            !Near(dStandardError, fit.DecaySE, 1e-12, 1e-8) || !Near(r2, fit.R2, 1e-8, 0))
            throw new InvalidDataException("The archived D, its error, R² or prediction do not reproduce from the archived observations.");
    }

    /// <summary>
    /// Mono-exponential fit of the used rows (x = b·1e-9) and its curve at every row: the fit's own prediction on used
    /// rows, A·exp(−D·x) elsewhere with A taken from the used row of smallest b.
    /// </summary>
    internal static (NativeDecayFit Fit, double[] Prediction) Replay(double[] bSi, double[] observed, int[] rows)
    {
        var x = rows.Select(i => bSi[i] * 1e-9).ToArray();
        var fit = NativeScience.Fit(x, [.. rows.Select(i => observed[i])], true);
        if (fit.Prediction?.Length != rows.Length) throw new InvalidDataException("The mono-exponential fit returned an incomplete prediction.");
        int anchor = Enumerable.Range(0, rows.Length).MinBy(j => x[j]);
        double amplitude = fit.Prediction[anchor] * Math.Exp(fit.Decay * x[anchor]);
        var prediction = bSi.Select(b => amplitude * Math.Exp(-fit.Decay * (b * 1e-9))).ToArray();
        for (int j = 0; j < rows.Length; j++) prediction[rows[j]] = fit.Prediction[j];
        return (fit, prediction);
    }
}
