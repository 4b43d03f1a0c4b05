using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class MapTests
{
    /// <summary>Two species: 1.3 ppm with D 1.2 and 3.4 ppm with D 3.5 ×10⁻⁹ m²/s, written as a Bruker ramp and imported.</summary>
    static readonly BrukerPeak[] Species = [new(1.3, 1.2, 1, .03), new(3.4, 3.5, .8, .03)];

    /// <summary>
    /// Experiments 10 to 25 give 16 gradient rows.
    /// </summary>
    static PrimeStudy Study(BrukerPeak[]? peaks = null) =>
        PrimeImport.Bruker(BrukerRamp.Write(BrukerRamp.TempRoot(), peaks: peaks ?? Species, si: 512, noise: 2e-4), "10:25", 1, 1, null, CancellationToken.None);

    static PrimeMapOptions Options(string algorithm = "train-per-bin", Action<DosyOptions>? edit = null)
    {
        var o = new PrimeMapOptions { ModelField = false };
        // The 0.9–3.8 ppm window holds both species; 4 points per spectral bin and 24 D bins keep
        // the runs small.
        o.Solver.Algorithm = algorithm; o.Solver.MinimumPpm = .9; o.Solver.MaximumPpm = 3.8; o.Solver.SpectralBinPoints = 4; o.Solver.Bins = 24;
        edit?.Invoke(o.Solver);
        return o;
    }

    static double PeakD(DosyMapResult raw, double ppm)
    {
        // Picks the ppm column nearest the requested shift; weights hold one row of
        // MeasuredD.Length entries per column.
        int j = Enumerable.Range(0, raw.Ppm.Length).MinBy(k => Math.Abs(raw.Ppm[k] - ppm)), bins = raw.MeasuredD.Length;
        // Returns the D of the largest absolute weight in that row.
        return raw.MeasuredD[Enumerable.Range(0, bins).MaxBy(g => Math.Abs(raw.Weights[j * bins + g]))];
    }

    static void AssertSpecies(DosyMapResult raw, double factor)
    {
        // The factor is multiplicative: 1.25 accepts 0.96–1.5 for D = 1.2.
        Assert.InRange(PeakD(raw, 1.3), 1.2 / factor, 1.2 * factor);
        Assert.InRange(PeakD(raw, 3.4), 3.5 / factor, 3.5 * factor);
    }

    [Fact]
    public void DefaultMapPutsEachSignalAtItsD()
    {
        var study = Study();
        var map = MapPipeline.Calculate(study, Options(), null, CancellationToken.None);
        Assert.Equal("converged", map.Raw.SolverStatus);
        // A new import of the same folder is another acquisition: its identity does not replace the recorded one.
        Assert.Throws<InvalidDataException>(() => PrimeMapAcquisitionIdentity.Attach(map.Raw, PrimeImport.Bruker(study.Root, "10:25", 1, 1, null, CancellationToken.None)));
        // The lower bound rejects a residual near zero, which cannot occur with the added noise.
        Assert.InRange(map.Raw.RelativeResidual, 1e-6, .01);
        AssertSpecies(map.Raw, 1.25);
        Assert.Equal(6, map.Raw.Attenuation!.Columns.Count(c => c.Route == "continuous"));
    }

    [Theory]
    [InlineData("mf-nnls256", "signed-v2")]
    [InlineData("mf-nnls256", "legacy-v1")]
    [InlineData("train-mf-historical", "signed-v2")]
    [InlineData("silt-dosy", null)]
    [InlineData("silt-original", null)]
    [InlineData("rai-s", null)]
    [InlineData("dome-s", null)]
    [InlineData("grid:tikhonov", null)]
    public void EveryAlgorithmMapsTheSameStudy(string algorithm, string? mfProtocol)
    {
        // "grid:" entries run under train-per-bin and carry the inversion method in the API grid
        // settings.
        var options = Options(algorithm.StartsWith("grid:") ? "train-per-bin" : algorithm, o =>
        {
            if (mfProtocol != null) o.MfProtocol = mfProtocol;
            // algorithm[5..] drops the five-character "grid:" prefix, so "grid:tikhonov" sets
            // "tikhonov". The assignment yields a string, so the condition always returns s.
            if (algorithm.StartsWith("grid:")) o.ApiGridSettings = DistributionAnalysis.Defaults() is var s && (s.InversionMethod = algorithm[5..]) != null ? s : null;
            // Rank 2 matches the two species.
            o.Rank = 2; o.MaxIterations = 300;
        });
        // Applied after the edits so the geometry reflects the chosen algorithm and settings.
        options.Solver = DiffusionAlgorithmCatalogue.WithGridGeometry(options.Solver);
        var map = MapPipeline.Calculate(Study(), options, null, CancellationToken.None);
        Assert.False(string.IsNullOrEmpty(map.Raw.SolverStatus));
        // Looser than the default map's 0.01 bound because some algorithms fit less closely.
        Assert.InRange(map.Raw.RelativeResidual, 0, .05);
        AssertSpecies(map.Raw, 1.5);
        // Support algorithms must route the first included column as discrete and the others as
        // continuous.
        Assert.Equal(options.Solver.IsSupport ? "discrete" : "continuous", map.Raw.Attenuation!.Columns.First(c => c.Included).Route);
    }

    /// <summary>
    /// Three species in their own columns at the default rank 3: the factorisation puts every one at its D, with TRAIn's residual
    /// (v2.2 screens no column, so its residual also holds the noise-only columns).
    /// </summary>
    [Theory]
    [InlineData("train-mf-signed-signed-v2")]
    [InlineData("train-mf-signed-signed-v2.2")]
    [InlineData("train-mf-historical")]
    [InlineData("mf-nnls256")]
    public void FactorisationPutsThreeSpeciesAtTheirD(string id)
    {
        // The third species at 6.5 ppm lies above the default 3.8 ppm limit, so Axis raises the
        // maximum to 6.8.
        BrukerPeak[] species = [new(1.3, 1.2), new(3.4, 3.5), new(6.5, .7)];
        var study = PrimeImport.Bruker(BrukerRamp.Write(BrukerRamp.TempRoot(), gradients: BrukerRamp.Gradients(16, 2, 95), peaks: species, si: 1024, noise: 5e-4), "10:25", 1, 1, null, CancellationToken.None);
        var entry = DiffusionAlgorithmCatalogue.Find(id)!;
        // The D axis of 0.1–20 spans 0.7 to 3.5 with margin. A catalogue entry without a protocol
        // keeps the default one.
        PrimeMapOptions Axis(string algorithm, string? protocol) => Options(algorithm, o => { o.MfProtocol = protocol ?? o.MfProtocol; o.MaximumPpm = 6.8; o.MinimumD = .1; o.MaximumD = 20; o.Bins = 64; o.MaxIterations = 200; });
        var map = MapPipeline.Calculate(study, Axis(entry.Algorithm!, entry.MfProtocol), null, CancellationToken.None).Raw;
        Assert.All(species, s => Assert.InRange(PeakD(map, s.Ppm), s.D / 1.1, s.D * 1.1));
        if (entry.MfProtocol != DiffusionAlgorithmCatalogue.SignedV22MfProtocol)
            Assert.InRange(map.RelativeResidual, 0, 1.5 * MapPipeline.Calculate(study, Axis("train-per-bin", null), null, CancellationToken.None).Raw.RelativeResidual);
    }

    [Fact]
    public async Task SignedV22FitsTheMaskedColumnsAndExportsItsFolder()
    {
        var study = Study();
        // Averaging each run of 4 points matches SpectralBinPoints = 4, so the mask holds one flag
        // per bin column.
        var centres = study.Ppm.Where(p => p >= .9 && p <= 3.8).Chunk(4).Select(c => c.Average()).ToArray();
        var options = Options("mf-nnls256", o =>
        {
            o.MfProtocol = "signed-v2.2"; o.MfV22 = new DosyMfV22Options { Sigma = 60 }; o.MfV22SigmaSource = "test";
            // Columns within 0.15 ppm of either species count as signal; all others are masked.
            o.MfV22SignalMask = [.. centres.Select(p => Math.Abs(p - 1.3) < .15 || Math.Abs(p - 3.4) < .15)];
        });
        var map = MapPipeline.Calculate(study, options, null, CancellationToken.None);
        var fit = map.Raw.SignedV22Fit!;
        Assert.Equal([1, 2, 3], fit.CandidateRanks);
        // Ranks start at 1, so the selected rank's error sits at index SelectedRank − 1 and must
        // be the minimum.
        Assert.Equal(fit.ValidationError.Min(), fit.ValidationError[fit.SelectedRank - 1]);
        Assert.True(fit.ReducedChiSquare > 0);
        // Masked columns are exactly the columns not flagged as signal.
        Assert.Equal(centres.Length - options.Solver.MfV22SignalMask!.Count(m => m), fit.MaskedColumns);
        Assert.All(map.Raw.Attenuation!.Columns.Where(c => !options.Solver.MfV22SignalMask[c.Index]), c => Assert.Equal("masked", c.Route));
        AssertSpecies(map.Raw, 1.25);
        Assert.Contains("Not a species count", TrainMfV22Presentation.Describe(map.Raw, "en"));
        string folder = Path.Combine(BrukerRamp.TempRoot(), "trainmf_signed_v22");
        await DosySignedV22.ExportAsync(map.Raw, folder, CancellationToken.None);
        // A header line plus one row for each of the three candidate ranks.
        Assert.Equal(4, File.ReadAllLines(Path.Combine(folder, "rank_search.csv")).Length);
        Assert.Contains("\"SelectedRank\"", File.ReadAllText(Path.Combine(folder, "trainmf_signed_v22.json")));
        // A mask with no signal column leaves nothing to fit and must be refused.
        options.Solver.MfV22SignalMask = new bool[centres.Length];
        Assert.Throws<InvalidOperationException>(() => MapPipeline.Calculate(study, options, null, CancellationToken.None));
    }

    [Fact]
    public void AutomaticSupportWidensTooNarrowAxisAndPreflightGuardsAFixedOne()
    {
        var study = Study();
        // The 0.6–1 axis excludes both species (D 1.2 and 3.5), so automatic support has to widen
        // it.
        var map = MapPipeline.Calculate(study, Options(edit: o => { o.MinimumD = .6; o.MaximumD = 1; o.Bins = 16; o.AutomaticSupport = new(); o.SupportPolicy = new(); }), null, CancellationToken.None);
        var raw = map.Raw; var review = raw.AutomaticSupportReview!;
        // The widened axis must reach below half of 1.2 and above twice 3.5.
        Assert.True(raw.MeasuredD[0] < 1.2 / 2 && raw.MeasuredD[^1] > 3.5 * 2);
        Assert.Equal((review.EffectiveMinimumD, review.EffectiveMaximumD, review.EffectiveBins), (raw.MeasuredD[0], raw.MeasuredD[^1], raw.MeasuredD.Length));
        Assert.Equal("widen", review.LinearReview.Status);
        Assert.False(raw.SupportPreflight!.Blocked);
        AssertSpecies(raw, 1.3);
        // Without automatic support, an axis ending at 2 cannot hold the species at 3.4 ppm, and
        // the message names that shift.
        var fixedAxis = Assert.Throws<InvalidOperationException>(() => MapPipeline.Calculate(study, Options(edit: o => { o.MaximumD = 2; o.SupportPolicy = new(); }), null, CancellationToken.None));
        Assert.Contains("3.4", fixedAxis.Message);
    }

    [Fact]
    public void FlatAttenuationIsRefusedWithListedReasons()
    {
        var options = Options(); options.Screening.LimitedMethod = "omit";
        // D = 0.005 barely decays across the ramp, so the column is limited, and "omit" refuses
        // it.
        var refusal = Assert.Throws<MapScreeningException>(() => MapPipeline.Calculate(Study([new(1.3, .005, 1, .03)]), options, null, CancellationToken.None));
        Assert.Contains(refusal.Diagnostic.Reasons, r => r.Reason == "limited_omitted");
        // Every reason must carry a description beyond its code.
        Assert.All(refusal.Diagnostic.Reasons, r => Assert.NotEqual(r.Reason, r.Description));
    }

    /// <summary>One column per screening rule, in σ units (manual σ = 0.001 × the largest intensity, 1000).</summary>
    [Fact]
    public void ScreenRoutesEachAttenuationByItsRule()
    {
        // 16 b values from 0.05e9 in steps of 0.2e9, ending at 3.05e9 s/m².
        var b = Enumerable.Range(0, 16).Select(i => .05e9 + i * .2e9).ToArray();
        // Decay is normalised to 1 at the first b; d is in units of 1e-9 m²/s.
        double E(int i, double d) => Math.Exp(-(b[i] - b[0]) * d * 1e-9);
        Func<int, double>[] columns =
        [
            i => 1000 * E(i, 2),                                  // continuous
            i => 2 * E(i, 1),                                     // low_snr
            i => i < 2 ? 1 : 8 * E(i, .5),                        // late_start
            i => i == 6 ? -10 : 100 * E(i, 1),                    // signed_or_nonmonotone
            i => 60 * E(i, 10),                                   // few_points
            i => 50,                                              // user_mask
            i => 10 - .5 * i,                                     // few_transitions
            i => 1000 * E(i, .05),                                // little_decay
            i => i == 0 ? 20 : i == 15 ? 13 : i % 2 == 1 ? 14 : 17.9, // low_precision
        ];
        string[] expected = ["continuous:", "omitted:low_snr", "discrete_candidate:late_start", "omitted:signed_or_nonmonotone", "discrete_candidate:few_points",
            "omitted:user_mask", "discrete_candidate:few_transitions", "discrete_candidate:little_decay", "omitted:low_precision"];
        // Column j sits at 9 − j ppm. Only column 5 is excluded, which gives its user_mask route.
        DosyMapResult Map(int rows) => new()
        {
            Ppm = [.. Enumerable.Range(0, columns.Length).Select(j => 9.0 - j)], BValuesSi = b[..rows],
            Spectra = [.. Enumerable.Range(0, rows).Select(i => columns.Select(c => c(i)).ToArray())],
            Excluded = [.. Enumerable.Range(0, columns.Length).Select(j => j == 5)]
        };
        string[] Routes(DosyAttenuationOptions o, int rows = 16) =>
            [.. DosyAttenuationScreen.Analyze(Map(rows), o, CancellationToken.None, null).Columns.Select(c => c.Route + ":" + c.Reason)];
        DosyAttenuationOptions Manual(Action<DosyAttenuationOptions>? edit = null) { var o = new DosyAttenuationOptions { NoiseMode = "manual", ManualRelativeNoise = .001 }; edit?.Invoke(o); return o; }
        Assert.Equal(expected, Routes(Manual()));
        // Limited columns 2, 4 and 6–7 form three regions: the third passes the limit of two; "omit" and < 12 b levels omit them all.
        Assert.Equal(["omitted:region_limit", "omitted:region_limit"], Routes(Manual(o => o.MaximumDiscreteRegions = 2))[6..8]);
        Assert.All(Routes(Manual(o => o.LimitedMethod = "omit")).Where((_, j) => expected[j].StartsWith("discrete")), r => Assert.Equal("omitted:limited_omitted", r));
        Assert.Equal("omitted:discrete_b_coverage", Routes(Manual(), 11)[7]);
        // Without the manual noise setting, even the strongest column is omitted as
        // noise_unavailable.
        Assert.Equal("omitted:noise_unavailable", Routes(new DosyAttenuationOptions())[0]);
    }

    [Fact]
    public void PlannerWidensOnlyForEdgeMassWithinItsLimits()
    {
        var b = Enumerable.Range(0, 12).Select(i => .05e9 + i * .25e9).ToArray();
        // A single signal with D = 3 (b in SI times 3e-9) whose mass lies at the edge of the
        // starting axis.
        var review = AdaptiveDiffusionSupportPlanner.StartSignals(b, [[.. b.Select(v => 5e5 * Math.Exp(-v * 3e-9))]], [2.0], .05, 1, 32,
            new AdaptiveDiffusionSupportOptions { MaximumRounds = 2, HighestD = 60 }, "study", 1, CancellationToken.None, true);
        // First widening to 3√10 ≈ 9.49, compared with a relative tolerance of 1e-9.
        Assert.Equal(("widen", 3 * Math.Sqrt(10)), (review.LinearReview.Status, review.EffectiveMaximumD), new ToleranceComparer());
        Assert.True(review.EffectiveBins > 32);
        double[] Axis() => new DosyOptions { MinimumD = review.EffectiveMinimumD, MaximumD = review.EffectiveMaximumD, Bins = review.EffectiveBins }.DiffusionAxis();
        // Puts all weight in the top two bins, the edge mass that triggers widening.
        double[] Upper(int n) => [.. Enumerable.Range(0, n).Select(g => g >= n - 2 ? 1.0 : 0)];
        Assert.True(AdaptiveDiffusionSupportPlanner.Observe(review, Axis(), Upper(review.EffectiveBins), "converged", CancellationToken.None));
        // Each round triples the maximum: 3√10 becomes 9√10 ≈ 28.5.
        Assert.Equal(9 * Math.Sqrt(10), review.EffectiveMaximumD, 9);
        Assert.True(AdaptiveDiffusionSupportPlanner.Observe(review, Axis(), Upper(review.EffectiveBins), "converged", CancellationToken.None));
        // The next tripling (27√10 ≈ 85.4) is capped at HighestD = 60.
        Assert.Equal((60.0, "planned"), (review.EffectiveMaximumD, review.Status));
        // MaximumRounds = 2 has been used up, so a third edge observation stops with round_limit.
        Assert.False(AdaptiveDiffusionSupportPlanner.Observe(review, Axis(), Upper(review.EffectiveBins), "converged", CancellationToken.None));
        Assert.Equal("round_limit", review.Status);
        var centre = Axis().Select((_, g) => g == review.EffectiveBins / 2 ? 1.0 : 0).ToArray();
        // Mass in the centre bin needs no widening, so the review settles as stable.
        Assert.False(AdaptiveDiffusionSupportPlanner.Observe(review, Axis(), centre, "converged", CancellationToken.None));
        Assert.Equal("stable", review.Status);
        // The recorded edge review must hash the same as a fresh evaluation of the same axis and
        // weights.
        Assert.Equal(review.Iterations[^1].Edge.InputSha256, DistributionSupportReviewService.Evaluate(Axis(), centre).InputSha256);
        review.Validate();
    }

    [Fact]
    public void ForwardReviewReplaysOnlyItsOwnPrediction()
    {
        // All weight on the middle D (1e-9), so the prediction is 2·exp(−b·1e-9).
        double[] b = [1e8, 5e8, 1e9, 2e9, 3e9], d = [1e-10, 1e-9, 1e-8], w = [0, 2, 0];
        var prediction = b.Select(v => 2 * Math.Exp(-v * 1e-9)).ToArray();
        // Residual signs are +, −, −, +, +, which gives three runs.
        var model = ForwardObservationModel.FromMeasured(b, d, [.. prediction.Select((p, i) => p + (i is 1 or 2 ? -.01 : .01))],
            new ForwardNoiseModel { Kind = "gaussian", Sigma = .01 }, null, "test", CancellationToken.None);
        var review = ForwardModelDiagnostics.Analyze(model, w, prediction, true, CancellationToken.None);
        Assert.Equal(("compatible", 3), (review.NoiseStatus, review.Runs));
        // Expected runs are 1 + 2·n₊·n₋/N = 1 + 2·3·2/5 = 3.4.
        Assert.Equal(1 + 2 * 3 * 2 / 5.0, review.ExpectedRuns, 12);
        Assert.Empty(review.Findings);
        ForwardModelDiagnostics.Validate(model, w, prediction, true, review);
        // Once the prediction changes, it no longer matches the stored review, and Validate must
        // refuse it.
        prediction[0] += .1;
        Assert.Throws<InvalidDataException>(() => ForwardModelDiagnostics.Validate(model, w, prediction, true, review));
        Assert.Contains(ForwardModelDiagnostics.Analyze(model, w, prediction, true, CancellationToken.None).Findings, f => f.StartsWith("prediction differs"));
    }

    sealed class ToleranceComparer : IEqualityComparer<(string, double)>
    {
        /// <summary>
        /// Strings must match exactly and doubles within a relative 1e-9.
        /// </summary>
        public bool Equals((string, double) x, (string, double) y) => x.Item1 == y.Item1 && Math.Abs(x.Item2 - y.Item2) < 1e-9 * Math.Abs(y.Item2);
        /// <summary>
        /// A constant hash sends every comparison to Equals, since tolerant equality cannot be
        /// hashed consistently.
        /// </summary>
        public int GetHashCode((string, double) obj) => 0;
    }
}
