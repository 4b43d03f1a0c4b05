/*
 * Extracts complex peak intensities from processed Bruker experiments and tests, per signal,
 * whether they need a flow term beyond pure diffusion. ConvectionDataService.Read walks each
 * sample's experiments, hashes their files, averages the 1r/1i pair over a window around each
 * enabled peak, and attaches b and Δ. Those values come either from a given encoding or from the
 * gradient and probe calibration. Read returns a FlowStudy keyed by Key.
 * ConvectionDiagnostics.Analyze takes one FlowSignal, fits nested weighted models to ln|S| and
 * unwrapped phase, and picks a detection state from F-test p-values; FlowConclusion renders that
 * state for readers. VerifyFiles and VerifyRevision re-hash recorded files to detect later
 * changes.
 */
using System.Globalization;
using System.Text.Json;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>An input file of a flow diagnosis with its SHA-256 (same JSON shape as InputFile).</summary>
public sealed record FlowFile(string Path, string Sha256);

/// <summary>Diffusion encoding of one experiment: b in s/m² and Δ in s.</summary>
public sealed record FlowEncodingPoint(int Experiment, double BSecondsPerM2, double DeltaSeconds);

/// <summary>The per-experiment encoding of a flow input.</summary>
public sealed class FlowEncoding
{
    public FlowEncodingPoint[] Points { get; set; } = [];
}

/// <summary>Acquisitions, settings and extraction half-width of a convection check.</summary>
public sealed record FlowInput(string DataRoot, AnalysisSettings Settings, SampleConfiguration[] Samples, double HalfWidth)
{
    public string? MeasuredExtractionProtocol { get; init; }
    /// <summary>
    /// An empty point list makes Read derive b and Δ from each acquisition instead of using
    /// explicit values.
    /// </summary>
    public FlowEncoding Encoding { get; init; } = new();
}

/// <summary>One complex observation of a signal: experiment, Δ (s), b (s/m²), real and imaginary intensity.</summary>
public sealed record FlowObservation(int Experiment, double DeltaSeconds, double BSecondsPerM2, double Real, double Imaginary);

/// <summary>A signal of a flow study with its complex observations over all ramps.</summary>
public sealed record FlowSignal(string Label, double Ppm, bool IsReference, FlowObservation[] Observations)
{
    /// <summary>English text starting with the label; only numbers follow the language.</summary>
    public string Text(string language)
    {
        // Only the ppm value follows the culture: for "es", 4.1234 prints as "4,1234", while the
        // words stay English.
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        // Δ is rounded to 6 decimals before counting, the same grouping Analyze uses. For example,
        // 0.1000001 s and 0.1 s count as one diffusion time.
        int deltas = Observations.Select(o => Math.Round(o.DeltaSeconds, 6)).Distinct().Count();
        return $"{Label} · δ {Ppm.ToString("F4", c)} ppm{(IsReference ? " · reference" : "")} · " + (Observations.Length == 0
            ? "no complex observations were extracted."
            : $"{Observations.Length} complex observations over {deltas} diffusion times.");
    }
}

/// <summary>What <see cref="ConvectionDataService.Read"/> extracts from the acquisitions of a flow input.</summary>
public sealed record FlowStudy(FlowInput Request, string Nucleus, string Solvent, string ConfigurationKey,
    FlowSignal[] Signals, FlowFile[] Files, string[] Warnings);

/// <summary>Detection outcome: "convection_supported", "no_detectable_convection" or "inconclusive".</summary>
public sealed record FlowDetection(string State, string Evidence);

/// <summary>The diagnosis of one signal.</summary>
public sealed record FlowDiagnosis(FlowSignal Input, FlowDetection? Detection, bool CanReviewInversion, string[] Reasons);

/// <summary>Archived joint flow diagnosis (schema "resinatonce.flow.v6").</summary>
public sealed record FlowAudit(string Schema, DateTimeOffset Created, FlowStudy Study, FlowDiagnosis[] Diagnoses, string[] Warnings);

/// <summary>Request of a conditional physical inversion for one signal and flow model.</summary>
public sealed record FlowInversionRequest(string Signal, string Model);

/// <summary>Reader-facing conclusion of a diagnosis, in Spanish or English.</summary>
public sealed record FlowConclusion(string State, bool CanReviewInversion, string[] Reasons)
{
    /// <summary>
    /// A missing detection reads as "inconclusive" and missing reasons as an empty list; the
    /// reasons are copied into a new array.
    /// </summary>
    public static FlowConclusion From(FlowDiagnosis diagnosis)
        => new(diagnosis.Detection?.State ?? "inconclusive", diagnosis.CanReviewInversion, [.. diagnosis.Reasons ?? []]);

    public string Text(string language)
    {
        bool es = language == "es";
        string head = State switch
        {
            "convection_supported" => es ? "CONVECCIÓN DETECTADA · evidencia compatible" : "CONVECTION DETECTED · compatible evidence",
            "no_detectable_convection" => es ? "SIN CONVECCIÓN DETECTABLE en esta comprobación" : "NO DETECTABLE CONVECTION in this check",
            _ => es ? "DIAGNÓSTICO NO CONCLUYENTE" : "INCONCLUSIVE DIAGNOSIS"
        };
        // The reasons are shown only when no review is offered, joined with " · ".
        string next = CanReviewInversion
            ? es ? "Puede comprobar la inversión física condicional. Todavía no se ha aplicado." : "The conditional physical inversion can be reviewed. It has not been applied."
            : (es ? "No hay una corrección aprobada. " : "No correction is approved. ") + string.Join(" · ", Reasons);
        return head + "\n" + next + "\n" + (es
            ? "La detección no prueba una causa única ni ausencia absoluta; límite de detección no cuantificado."
            : "Detection proves neither a single cause nor absolute absence; the detection limit is not quantified.");
    }
}

/// <summary>Extraction of complex flow observations from Bruker data, input keys and file checks.</summary>
public static class ConvectionDataService
{
    /// <summary>Canonical hash of the acquisitions, extraction region and encoding (not of the other settings).</summary>
    public static string Key(FlowInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Normalising the root makes "c:\data\" and "C:\DATA" hash the same; a relative path
        // resolves against the current directory first. A blank root hashes as "".
        static string Root(string? path) => string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path).TrimEnd('\\', '/').ToUpperInvariant();
        // Labels, disabled peaks and the other settings do not enter the hash. Read calls this on
        // a request whose encoding holds the b values actually used, so a calibration change still
        // alters the key through those b values.
        return PrimeJson.Hash(new
        {
            Root = Root(input.DataRoot),
            input.HalfWidth,
            Samples = (input.Samples ?? []).Select(s => new
            {
                Root = Root(s.DataRoot), s.ProcessNumber, Experiments = ExperimentExpression.Parse(s.ExperimentExpression),
                Peaks = (s.Peaks ?? []).Where(p => p.Enabled).Select(p => new { p.Ppm, p.SpectrumIndex }).ToArray()
            }).ToArray(),
            Encoding = input.Encoding?.Points ?? []
        });
    }

    /// <summary>Every file must exist and keep its recorded SHA-256.</summary>
    public static void VerifyFiles(IEnumerable<FlowFile> files)
    {
        // A null list throws, but an empty list passes without checks.
        foreach (var f in files ?? throw new InvalidDataException("Flow file list is missing."))
        {
            if (f is null || string.IsNullOrWhiteSpace(f.Path) || !Path.IsPathFullyQualified(f.Path) || f.Sha256 is not { Length: 64 })
                throw new InvalidDataException("Invalid flow source identity.");
            if (!File.Exists(f.Path)) throw new FileNotFoundException("Flow source file is missing.", f.Path);
            // Hashes are compared ignoring case, so upper- and lower-case hex records both match.
            if (!string.Equals(TraceabilityService.ComputeFileSha256(f.Path), f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Flow source file has changed: " + f.Path);
        }
    }

    /// <summary>One finite encoding point per selected experiment, none outside the samples.</summary>
    public static void ValidateEncoding(FlowInput input)
    {
        // For example, samples selecting experiments 1, 2 and 3 need points for exactly 1, 2 and
        // 3. An extra point for 4, a repeated point, or experiment 2 selected by two samples each
        // fails. Each b must be finite and ≥ 0, and each Δ finite and > 0.
        var points = input?.Encoding?.Points ?? throw new InvalidDataException("Flow encoding is missing.");
        var experiments = (input.Samples ?? []).SelectMany(s => ExperimentExpression.Parse(s.ExperimentExpression)).ToArray();
        if (points.Length == 0 || experiments.Length == 0 || experiments.Distinct().Count() != experiments.Length
            || points.Any(p => p is null || p.Experiment < 1 || !double.IsFinite(p.BSecondsPerM2) || p.BSecondsPerM2 < 0 || !double.IsFinite(p.DeltaSeconds) || p.DeltaSeconds <= 0)
            || points.Select(p => p.Experiment).Distinct().Count() != points.Length
            || !points.Select(p => p.Experiment).ToHashSet().SetEquals(experiments))
            throw new InvalidDataException("Flow encoding does not give one finite b and Δ per selected experiment.");
    }

    /// <summary>
    /// Complex intensity of every enabled peak in every selected experiment: the mean over ±HalfWidth of the processed
    /// pair pdata/&lt;p&gt;/1r + i·1i (same phase correction for all experiments), times 2^NC_proc. b comes from the given
    /// encoding or, without one, from the acquisition through <see cref="NativeCalibration"/> as at import.
    /// </summary>
    public static FlowStudy Read(FlowInput input, IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!double.IsFinite(input.HalfWidth) || input.HalfWidth <= 0 || input.Samples is not { Length: > 0 }) throw new InvalidDataException("A flow input needs ramps and a positive extraction half-width.");
        var given = input.Encoding?.Points ?? [];
        // A given encoding is checked before any file is read; a derived one is built during the
        // loop and checked at the end.
        if (given.Length > 0) ValidateEncoding(input);
        var service = new BrukerSpectrumService();
        var files = new List<FlowFile>(); var points = new List<FlowEncodingPoint>(); var acquired = new List<NumericExperimentInfo>();
        var signals = new List<(string Label, double Ppm, List<FlowObservation> Observations)>();
        foreach (var sample in input.Samples)
        {
            // A sample without its own root reads from the input's root.
            string root = string.IsNullOrWhiteSpace(sample.DataRoot) ? input.DataRoot : sample.DataRoot;
            var peaks = (sample.Peaks ?? []).Where(p => p.Enabled).ToArray();
            if (peaks.Length == 0) throw new InvalidDataException("Every ramp of a flow input needs an enabled signal.");
            var discovered = service.Discover(root, sample.ProcessNumber);
            foreach (int n in ExperimentExpression.Parse(sample.ExperimentExpression))
            {
                ct.ThrowIfCancellationRequested(); progress?.Report($"Convección · señal compleja exp. {n}");
                // SingleOrDefault also throws if discovery reports the same experiment number
                // twice.
                var e = discovered.SingleOrDefault(x => x.Number == n) ?? throw new InvalidDataException($"No existe el experimento {n}.");
                string pdata = Path.Combine(e.Directory, "pdata", sample.ProcessNumber.ToString(CultureInfo.InvariantCulture));
                string[] paths = [.. new[] { Path.Combine(e.Directory, "acqus"), Path.Combine(pdata, "procs"), Path.Combine(pdata, "1r"), Path.Combine(pdata, "1i") }.Select(Path.GetFullPath)];
                // The imaginary part is required because the phase test in Analyze depends on it.
                if (!File.Exists(paths[3])) throw new FileNotFoundException("Complex flow analysis needs the imaginary part pdata/<p>/1i next to 1r; reprocess keeping it.", paths[3]);
                // Files are hashed before loading and re-hashed after, so a change during the read
                // raises IOException. This keeps the recorded hashes tied to the bytes actually
                // loaded.
                var hashed = paths.Select(f => new FlowFile(f, TraceabilityService.ComputeFileSha256(f))).ToArray();
                var spectrum = service.Load(root, n, sample.ProcessNumber);
                double[] imaginary = service.Load(root, n, sample.ProcessNumber, "1i").Intensity;
                if (imaginary.Length != spectrum.Intensity.Length) throw new InvalidDataException($"1r and 1i of experiment {n} differ in size.");
                if (hashed.Any(f => TraceabilityService.ComputeFileSha256(f.Path) != f.Sha256)) throw new IOException("La adquisición cambió durante su lectura.");
                files.AddRange(hashed); acquired.Add(e);
                // With a given encoding, ValidateEncoding has guaranteed exactly one point for n.
                // Otherwise, b comes from the gradient percentage and the resolved T/m
                // calibration, and Δ from the acquisition.
                var point = given.Length > 0 ? given.Single(p => p.Experiment == n)
                    : new FlowEncodingPoint(n, NativeCalibration.B(e.GradientPercent ?? throw new InvalidDataException($"Experiment {n} has no gradient (GPZ6)."),
                        NativeCalibration.Resolve(input.Settings, e).TeslaPerMeter), e.BigDeltaSeconds);
                points.Add(point);
                foreach (var peak in peaks)
                {
                    // The window is inclusive: with HalfWidth 0.01 around 3.50 ppm, points from
                    // 3.49 to 3.51 ppm are kept. At least two points are needed for an average.
                    int[] ids = [.. Enumerable.Range(0, spectrum.Ppm.Length).Where(j => Math.Abs(spectrum.Ppm[j] - peak.Ppm) <= input.HalfWidth)];
                    if (ids.Length < 2) throw new InvalidDataException($"The region of {peak.Label} holds fewer than 2 points in experiment {n}.");
                    // The real and imaginary means get the same scale factor, so the phase is
                    // unchanged and only the magnitude is scaled.
                    var observation = new FlowObservation(n, point.DeltaSeconds, point.BSecondsPerM2,
                        ids.Average(j => spectrum.Intensity[j]) * spectrum.ProcessedIntensityScale, ids.Average(j => imaginary[j]) * spectrum.ProcessedIntensityScale);
                    // Observations are merged by label across samples and experiments, so one
                    // label over three ramps becomes one series. Its ppm is taken from the first
                    // occurrence.
                    int index = signals.FindIndex(s => s.Label == peak.Label);
                    if (index < 0) signals.Add((peak.Label, peak.Ppm, [observation])); else signals[index].Observations.Add(observation);
                }
            }
        }
        string[] nuclei = [.. acquired.Select(a => a.ObservedNucleus).Distinct()], solvents = [.. acquired.Select(a => a.Solvent).Distinct()];
        if (nuclei.Length != 1 || solvents.Length != 1) throw new InvalidDataException("Every ramp of a flow diagnosis must share nucleus and solvent.");
        // The returned request carries the encoding actually used, in reading order. It is
        // revalidated and hashed by Key.
        var request = input with { Encoding = new FlowEncoding { Points = [.. points] } };
        ValidateEncoding(request);
        return new FlowStudy(request, nuclei[0], solvents[0], Key(request),
            [.. signals.Select(s => new FlowSignal(s.Label, s.Ppm, false, [.. s.Observations]))], [.. files],
            [given.Length > 0 ? "Explicit b and Δ list of the flow input used instead of the acquired gradients." : "b from the acquired gradients and the resolved probe calibration.",
             "Complex intensities come from the processed 1r/1i pair; one phase correction applies to every experiment."]);
    }
}

/// <summary>Pure diffusion versus diffusion plus flow across diffusion times, per signal.</summary>
/// <remarks>
/// Stimulated-echo attenuation with flow (Price 2009, ch. 2 and 10; Jerschow &amp; Müller 1997): a velocity spread adds
/// exp(−q²Δ²⟨v²⟩/2), so the apparent D grows as D + ⟨v²⟩Δ/2, and a net drift ū adds the phase qΔū. With q² ≈ b/Δ these are
/// exp(−b·Δ·W), W = ⟨v²⟩/2, and the phase ū·√(bΔ). Both are tested, nested, against pure diffusion by weighted least squares
/// (ln|S| and unwrapped phase, weights |S|², one free amplitude and phase per Δ) and an F test.
/// </remarks>
public static class ConvectionDiagnostics
{
    /// <summary>p below this supports a flow term; above <see cref="NoEffectP"/> for both terms reads as no detectable convection.</summary>
    public const double SupportP = 1e-3, NoEffectP = 0.05;
    /// <summary>
    /// Three diffusion times leave room to test a Δ trend; four points per time are required on top
    /// of the one free amplitude and phase per Δ.
    /// </summary>
    const int MinimumDiffusionTimes = 3, MinimumPointsPerTime = 4;

    public static FlowDiagnosis Analyze(FlowSignal signal, bool allowInversionReview, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(signal);
        var c = CultureInfo.InvariantCulture;
        FlowDiagnosis Inconclusive(string reason) => new(signal, new FlowDetection("inconclusive", reason), false, [reason]);
        // Zero magnitude is dropped because ln|S| and the phase are undefined there.
        var obs = (signal.Observations ?? []).Where(o => double.IsFinite(o.Real) && double.IsFinite(o.Imaginary) && double.IsFinite(o.BSecondsPerM2) && o.DeltaSeconds > 0 && (o.Real != 0 || o.Imaginary != 0)).ToArray();
        if (obs.Length == 0) return Inconclusive("No finite non-zero complex observations were extracted.");
        // Ramps are sorted by Δ and points within each ramp by ascending b. That order drives both
        // the phase unwrapping and the row layout of every fit.
        var ramps = obs.GroupBy(o => Math.Round(o.DeltaSeconds, 6)).OrderBy(g => g.Key).Select(g => g.OrderBy(o => o.BSecondsPerM2).ToArray()).ToArray();
        if (ramps.Length < MinimumDiffusionTimes) return Inconclusive($"Fewer than {MinimumDiffusionTimes} diffusion times; Δ-dependence cannot be tested.");
        if (ramps.Any(r => r.Length < MinimumPointsPerTime || r.Select(o => o.BSecondsPerM2).Distinct().Count() < 3)) return Inconclusive($"Every diffusion time needs at least {MinimumPointsPerTime} observations over 3 distinct b values.");
        ct.ThrowIfCancellationRequested();
        var rows = ramps.SelectMany((r, k) => r.Select(o => (Ramp: k, O: o))).ToArray();
        int n = rows.Length, m = ramps.Length;
        // Weights are |S|² divided by the largest |S|², so magnitudes 10 and 5 give weights 1 and
        // 0.25. Dividing by the maximum scales every weight equally and leaves the fitted
        // coefficients unchanged.
        double top = rows.Max(r => r.O.Real * r.O.Real + r.O.Imaginary * r.O.Imaginary);
        double[] w = [.. rows.Select(r => (r.O.Real * r.O.Real + r.O.Imaginary * r.O.Imaginary) / top)];
        double[] lnMag = [.. rows.Select(r => 0.5 * Math.Log(r.O.Real * r.O.Real + r.O.Imaginary * r.O.Imaginary))];
        var phase = new double[n];
        // Each ramp restarts its unwrapping, and each later point steps by the difference reduced
        // into ±π. For example, previous 3.0 and raw −3.0 give a difference of −6.0, which reduces
        // to about 0.283, so the phase is about 3.283.
        for (int i = 0, k = 0; k < m; k++)
            for (int j = 0; j < ramps[k].Length; j++, i++)
            {
                double a = Math.Atan2(ramps[k][j].Imaginary, ramps[k][j].Real);
                phase[i] = j == 0 ? a : phase[i - 1] + Math.IEEERemainder(a - phase[i - 1], 2 * Math.PI);
            }
        double[] Indicator(int k) => [.. rows.Select(r => r.Ramp == k ? 1d : 0d)];
        // One indicator column per ramp gives every Δ its own intercept: a free log-amplitude in
        // the magnitude fits and a free phase offset in the phase fits.
        var ramp = Enumerable.Range(0, m).Select(Indicator).ToArray();
        // The −b·1e-9 column makes its coefficient D in 1e-9 m²/s, and −bΔ·1e-9 makes its
        // coefficient W in 1e-9 m²/s². The √(bΔ)·1e-6 column below gives ū in µm/s.
        double[] x = [.. rows.Select(r => -r.O.BSecondsPerM2 * 1e-9)], xDelta = [.. rows.Select(r => -r.O.BSecondsPerM2 * r.O.DeltaSeconds * 1e-9)];
        double[] root = [.. rows.Select(r => Math.Sqrt(r.O.BSecondsPerM2 * r.O.DeltaSeconds) * 1e-6)];
        // The fits come in two nested pairs: magnitude with m+1 or m+2 parameters, and phase with
        // m or m+1. Each pair differs by exactly one column, as P assumes.
        var (pure, rssPure) = Fit([.. ramp, x], lnMag, w);
        var (flow, rssFlow) = Fit([.. ramp, x, xDelta], lnMag, w);
        var (_, rssPhase0) = Fit(ramp, phase, w);
        var (drift, rssPhase1) = Fit([.. ramp, root], phase, w);
        // Degrees of freedom are n minus the larger model's parameter count. For 3 ramps of 4
        // points, n = 12 and m = 3, giving 7 for the spread test and 8 for the drift test.
        double pSpread = P(rssPure, rssFlow, n - m - 2), pDrift = P(rssPhase0, rssPhase1, n - m - 1);
        // The coefficients follow the ramp columns, so index m is D (or ū for the drift fit) and
        // index m+1 is W. flow[m] is the flow-corrected D used for the review check.
        double d = pure[m], spread = flow[m + 1], velocity = drift[m];
        // Each ramp gets its own intercept-plus-slope fit with the same weights, and the slope is
        // that Δ's apparent D. Δ is printed in ms.
        string apparent = string.Join(", ", ramps.Select(r => { var (b, _) = Fit([[.. r.Select(_ => 1d)], [.. r.Select(o => -o.BSecondsPerM2 * 1e-9)]], [.. r.Select(o => Math.Log(Math.Sqrt(o.Real * o.Real + o.Imaginary * o.Imaginary)))], [.. r.Select(o => (o.Real * o.Real + o.Imaginary * o.Imaginary) / top)]); return b[1].ToString("G4", c) + $" at Δ {r[0].DeltaSeconds * 1e3:G4} ms"; }));
        var reasons = new List<string>
        {
            $"Apparent D (1e-9 m²/s): {apparent}.",
            $"Δ-dependent term ⟨v²⟩/2 = {spread:G3}e-9 m²/s² (F test p = {pSpread:G3}); phase drift ū = {velocity:G3} µm/s (F test p = {pDrift:G3}); D of pure diffusion {d:G4}e-9 m²/s."
        };
        string evidence = string.Join(" ", reasons);
        // The negated comparison also treats a NaN D as no decay.
        if (!(d > 0)) return Inconclusive("No diffusion decay over the b range. " + evidence);
        bool spreadFound = pSpread < SupportP && spread > 0, driftFound = pDrift < SupportP;
        // A significant negative W with no phase drift is read as a non-flow effect. If drift is
        // also significant, the branch below reports convection from the drift alone.
        if (pSpread < SupportP && spread < 0 && !driftFound)
            return new(signal, new FlowDetection("inconclusive", evidence), false, [.. reasons, "Apparent D falls with Δ: restricted diffusion, exchange or relaxation weighting, not flow."]);
        if (spreadFound || driftFound)
        {
            reasons.Add((spreadFound ? "Apparent D rises with Δ" + (driftFound ? " and the phase" : "") : "The phase") + (driftFound ? " follows √(bΔ)" : "") + ": diffusion plus flow describes the signal better than pure diffusion.");
            // Review needs an explicit request, a non-reference signal and a positive
            // flow-corrected D. Any failing condition adds its own reason.
            bool review = allowInversionReview && !signal.IsReference && flow[m] > 0;
            if (!review) reasons.Add(signal.IsReference ? "A reference signal is not corrected." : allowInversionReview ? "The flow-corrected D is not positive." : "Inversion review was not requested for this check.");
            return new(signal, new FlowDetection("convection_supported", evidence), review, [.. reasons]);
        }
        // Both p-values must exceed 0.05 for no detectable convection. For example, pSpread = 0.01
        // falls between the thresholds and ends inconclusive.
        if (pSpread > NoEffectP && pDrift > NoEffectP)
            return new(signal, new FlowDetection("no_detectable_convection", evidence), false, [.. reasons, "Pure diffusion describes every diffusion time; no correction is needed."]);
        return new(signal, new FlowDetection("inconclusive", evidence), false, [.. reasons, $"Flow terms fall between p = {SupportP.ToString(c)} and {NoEffectP.ToString(c)}: neither supported nor excluded."]);
    }

    static (double[] Beta, double Rss) Fit(double[][] columns, double[] y, double[] w)
    {
        // Rows are multiplied by √w, so the QR least-squares solution minimises Σ w·residual², and
        // the returned RSS is that weighted sum.
        var a = Matrix<double>.Build.Dense(y.Length, columns.Length, (i, j) => Math.Sqrt(w[i]) * columns[j][i]);
        var b = Vector<double>.Build.Dense(y.Length, i => Math.Sqrt(w[i]) * y[i]);
        var beta = a.QR().Solve(b);
        return ([.. beta], (a * beta - b).L2Norm() is var r ? r * r : 0);
    }

    /// <summary>p of one added parameter: F = (RSS₀ − RSS₁) / (RSS₁ / dof).</summary>
    static double P(double rss0, double rss1, int dof)
    {
        // P returns 1 (no support) when there are no spare degrees of freedom, when the gain is
        // negligible against RSS₀, or when RSS₀ is essentially zero. It returns 0 when the larger
        // model fits exactly. For example, RSS₀ = 10, RSS₁ = 4 and dof 7 give F = 10.5, so p is
        // about 0.014.
        if (dof < 1) return 1;
        double gain = Math.Max(0, rss0 - rss1);
        if (gain <= 1e-14 * rss0 || rss0 <= 1e-300) return 1;
        if (rss1 <= 1e-300) return 0;
        return 1 - FisherSnedecor.CDF(1, dof, gain / (rss1 / dof));
    }
}

/// <summary>Checks of an archived conditional physical inversion folder.</summary>
public static class ConvectionInversionService
{
    static readonly string[] Required = ["flow_review.json", "calibracion_difusion.csv", "distribuciones.csv"];

    /// <summary>
    /// As a Prime export: COMPLETED.json records the SHA-256 of manifest.json, which lists every other file of the folder
    /// (relative path and SHA-256), the review, calibration and distribution files included; all must still match.
    /// </summary>
    public static void VerifyRevision(string folder)
    {
        // Every later path check compares against this absolute root.
        string root = Path.GetFullPath(folder ?? throw new ArgumentNullException(nameof(folder)));
        string manifest = Path.Combine(root, "manifest.json"), completed = Path.Combine(root, "COMPLETED.json");
        if (!File.Exists(manifest) || !File.Exists(completed)) throw new InvalidDataException("The physical revision is incomplete: manifest.json or COMPLETED.json is missing.");
        using (var receipt = JsonDocument.Parse(File.ReadAllBytes(completed)))
        {
            // The property name is matched ignoring case. An absent or non-string manifestSha256
            // fails the same check as a changed manifest.
            var recorded = receipt.RootElement.EnumerateObject().SingleOrDefault(p => p.Name.Equals("manifestSha256", StringComparison.OrdinalIgnoreCase));
            if (recorded.Value.ValueKind != JsonValueKind.String || !string.Equals(recorded.Value.GetString(), TraceabilityService.ComputeFileSha256(manifest), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The revision manifest has changed.");
        }
        var listed = JsonSerializer.Deserialize<FlowFile[]>(File.ReadAllBytes(manifest), PrimeJson.Options) ?? throw new InvalidDataException("Empty revision manifest.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in listed)
        {
            string path = Path.GetFullPath(Path.Combine(root, f?.Path ?? throw new InvalidDataException("Empty revision manifest entry.")));
            // Each entry must be relative and resolve strictly inside the root; the added
            // separator stops a sibling such as "root2" from passing. It must also be unique
            // ignoring case, not be the manifest or receipt, exist, and match its hash.
            if (Path.IsPathFullyQualified(f.Path) || !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !paths.Add(path)
                || path == manifest || path == completed || !File.Exists(path) || !string.Equals(TraceabilityService.ComputeFileSha256(path), f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Revision file missing, repeated, outside the folder or changed: " + f.Path);
        }
        // The required files must be listed, and every file at any depth besides the manifest and
        // receipt must appear in the manifest, so an unlisted extra file also fails.
        if (Required.Any(r => !paths.Contains(Path.Combine(root, r)))
            || Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Any(p => p != manifest && p != completed && !paths.Contains(p)))
            throw new InvalidDataException("The revision folder and its manifest list different files.");
    }
}
