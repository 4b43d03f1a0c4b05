/*
 * Tests of the diffusion fits on one synthetic Bruker ramp. They cover a single-peak exponential
 * fit, a region distribution that must split a two-component mixture, and log-linear fits with
 * manual and S/N-gated point selection. They also cover the inversion and component-separation
 * routines underneath. Fitted results go through ValidateArchive, which must accept them as
 * produced and refuse them once a point or statistic is altered. The last tests check
 * distribution-contract edges, moments and axis mapping on small hand-computed examples, and the
 * research-kernel solver on noise-free data.
 */
using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class DiffusionFitTests
{
    /// <summary>A Bruker ramp (TBO b, 16 gradients): single exponentials D = 4 at 7 ppm (strong) and 5 ppm (weak), and a 60:40 mixture of D = 2 and 15 at 3 ppm.</summary>
    internal static PrimeStudy Study() => PrimeImport.Bruker(BrukerRamp.Write(BrukerRamp.TempRoot(), noise: 1e-3,
        peaks: [new(7, 4), new(5, 4, .1), new(3, 2, .6), new(3, 15, .4)]), "10:25", 1, 1, null, CancellationToken.None);

    [Fact]
    public void PeakFitReturnsTheKnownDiffusionWithinItsStatedError()
    {
        var study = Study();
        var peak = PrimeAutomaticConvection.CalculatePeak(study, 7, .02, new CalibrationSettings());
        // The accepted range is three standard errors either side of the true D = 4, widened by
        // 1e-3.
        Assert.InRange(peak.MeasuredD, 4 - 3 * peak.DStandardError - 1e-3, 4 + 3 * peak.DStandardError + 1e-3);
        Assert.Equal("monoexponential", peak.ConvectionAssessment!.ResultKind);
        peak.ValidateArchive(study);
    }

    [Fact]
    public void RegionDistributionFindsBothPopulations()
    {
        var study = Study();
        // Bounds of 0.2–50 bracket both mixture components, D = 2 and D = 15.
        var settings = DistributionAnalysis.Defaults(); settings.MinimumDiffusion = .2; settings.MaximumDiffusion = 50;
        var region = PrimeAutomaticConvection.CalculateDistribution(study, 3, .02, settings, new CalibrationSettings(), new MassSettings(), null, default);
        Assert.True(region.Converged, region.Status);
        var populations = region.Components.Separation!.Components.Where(c => c.Eligible).ToArray();
        Assert.Equal(2, populations.Length);
        // Each population's peak is read from its assigned weights on the calibrated axis and must
        // land within 10 % of 2 and of 15.
        double[] peaks = [.. populations.Select(c => DistributionAnalysis.Moments(region.CalibratedD, c.Assigned, region.Calibration, false, region.MomentRelativeThreshold).Peak)];
        Assert.InRange(peaks[0], 1.8, 2.2); Assert.InRange(peaks[1], 13.5, 16.5);
        // The first population must carry close to the 60 % share written into the mixture.
        Assert.InRange(populations[0].Assigned.Sum() / region.Weights.Sum(), .55, .65);
        Assert.Equal("computed", region.DistributionContract.Moments().Status);
        region.ValidateArchive(study);
    }

    [Fact]
    public void LinearLogFitsReproduceUnderArchiveValidation()
    {
        var study = Study();
        var y = Signals.Extract(study, 5, .02);
        int[] experiments = [.. study.Rows.Select(r => r.Experiment)];
        // The set holds row positions, as the {0} case below shows by making Points[0] manual.
        // Leaving four of the sixteen rows out leaves twelve selected.
        var ols = LinearAttenuationResult.Calculate(study, 5, .02, new CalibrationSettings(), LogAttenuation.Fit(study.BSi, y, experiments, new HashSet<int> { 12, 13, 14, 15 }));
        static void Near(LogFitStatistics? s) { Assert.InRange(s!.SlopeStandardError, 0, .05); Assert.InRange(s.MeasuredD, 3.88, 4.12); }
        Near(ols.Data.Selected);
        Assert.Equal(12, ols.Data.Selected!.Count);
        ols.ValidateArchive(study);
        // Each per-row noise observation must rest on at least the minimum number of windows and
        // have a positive sigma before it can gate points.
        var evidence = PeakLogNoise.Measure(study, 5, .02, y, 40);
        Assert.All(evidence.Observations!, o => Assert.True(o.Windows >= PeakLogNoise.MinimumWindows && o.Sigma > 0));
        var snr = LinearAttenuationResult.Calculate(study, 5, .02, new CalibrationSettings(), PeakLogNoise.Select(study.BSi, y, experiments, evidence, new HashSet<int> { 0 }));
        Assert.Equal(("snr-manual", "manual"), (snr.Data.Mode, snr.Data.Points[0].Reason));
        // The weakest rows fall below S/N 5 and carry the gate's reason; the fit keeps the rest.
        Assert.Contains(snr.Data.Points, p => !p.Included && p.Reason.StartsWith("S/R"));
        Near(snr.Data.Selected);
        snr.ValidateArchive(study);
        // An altered point or statistic is refused.
        snr.Data.Points[3].Included = false;
        Assert.Throws<InvalidDataException>(() => snr.ValidateArchive(study));
        // A 0.1 % change in the slope is already enough to be refused.
        ols.Data.Selected.Slope *= 1.001;
        Assert.Throws<InvalidDataException>(() => ols.ValidateArchive(study));
    }

    [Fact]
    public void LogFitNeedsSupportAndDistinctLevels()
    {
        // Rows 2 and 4 are unusable (negative intensity, NaN b). The other three lie exactly on ln
        // I = −ln2·b/1e9, so the baseline D is ln 2 ≈ 0.693 ×10⁻⁹ m²/s, which the expected
        // expression also reduces to.
        double[] b = [0, 1e9, 2e9, 3e9, double.NaN];
        var fit = LogAttenuation.Fit(b, [1, .5, -1, .125, 1], [1, 2, 3, 4, 5], new HashSet<int>());
        Assert.Equal(["", "", "I ≤ 0: ln no definido", "", "b no finito o negativo"], fit.Points.Select(p => p.Reason));
        Assert.Equal(Math.Log(2) * 2 / 3 * 1.5, fit.Baseline!.MeasuredD, 10);
        // Excluding row 0 leaves two usable points, and no selected fit is expected from them.
        Assert.Null(LogAttenuation.Fit(b, [1, .5, -1, .125, 1], [1, 2, 3, 4, 5], new HashSet<int> { 0 }).Selected);
        // Four points at only two distinct b levels must give no baseline fit.
        Assert.Null(LogAttenuation.Fit([0, 0, 1e9, 1e9], [1, 1, .5, .5], [1, 2, 3, 4], new HashSet<int>()).Baseline);
    }

    [Fact]
    public void TwoComponentDecayGivesTwoPopulations()
    {
        var study = Study();
        var y = Signals.Extract(study, 3, .02);
        // Signals are divided by their largest magnitude before inversion and the weights
        // multiplied back, so fractions are compared on the original scale.
        double scale = y.Max(Math.Abs);
        foreach (var (method, mode) in new[] { ("train", "manual"), ("tikhonov", "lcurve") })
        {
            // A manual-alpha method and an L-curve search run on the same data with the same D
            // bounds.
            var settings = DistributionAnalysis.Defaults(); settings.InversionMethod = method; settings.AlphaMode = mode; settings.MinimumDiffusion = .2; settings.MaximumDiffusion = 50;
            if (method == "tikhonov") settings.GridSize = 48;
            var axis = InversionSettings.Axis(settings, 1);
            // b is passed in units of 10⁹ s/m² to match the axis in 10⁻⁹ m²/s, so b·D is the
            // dimensionless exponent.
            var result = NativeInversion.Solve(axis, [.. study.BSi.Select(b => b * 1e-9)], [[.. y.Select(v => v / scale)]], 1, settings, default, study.BSi);
            var fit = result.Fits.Single();
            Assert.True(fit.Converged, fit.ExitReason);
            // The manual run records no alpha search, while the L-curve run records one entry per
            // AlphaGrid value.
            Assert.Equal(mode == "manual" ? 0 : NativeInversion.AlphaGrid.Length, result.Search.Single().Length);
            var weights = fit.Distribution.Select(v => v * scale).ToArray();
            // The axis serves as both measured and calibrated D, so components are separated on
            // the solver's own bins.
            var region = new RegionDistribution { StudyFingerprint = study.Fingerprint, MeasuredD = axis, CalibratedD = axis, Weights = weights, Calibration = Calibration.Apply(study, new CalibrationSettings()) };
            var components = RegionComponents.Calculate(region, 6, default);
            var eligible = components.Separation!.Components.Where(c => c.Eligible).ToArray();
            Assert.Equal(2, eligible.Length);
            double[] peaks = [.. eligible.Select(c => SignalDistributionMoments.Calculate(axis, c.Assigned, .01).Peak)];
            Assert.InRange(peaks[0], 1.8, 2.2); Assert.InRange(peaks[1], 13.5, 16.5);
            Assert.InRange(eligible[0].Assigned.Sum() / weights.Sum(), .55, .65);
        }
    }

    [Fact]
    public void TikhonovBridgeInvertsEachColumnOnItsOwnScale()
    {
        var study = Study();
        // 64 log-spaced D values from 0.2e-9 to 0.2e-9·250 = 50e-9 m²/s.
        double[] d = [.. Enumerable.Range(0, 64).Select(i => .2e-9 * Math.Pow(250, i / 63.0))];
        // One row per b value and one column per ppm: column 0 is the 3 ppm mixture, column 1 the
        // D = 4 peak at 7 ppm.
        double[][] spectra = [.. study.BSi.Select((_, r) => new[] { 3.0, 7.0 }.Select(ppm => Signals.Extract(study, ppm, .02)[r]).ToArray())];
        var fit = InversionLibrary.Fit(study.BSi, d, spectra, 1e-3, 700, default);
        Assert.Equal("converged", fit.Status);
        // Column 1 must peak near 4e-9 m²/s, and its summed weight must lie within 4 % above its
        // first-row signal, so it was fitted on its own scale.
        Assert.InRange(d[fit.Weights.Column(1).MaximumIndex()], 3.5e-9, 4.5e-9);
        Assert.InRange(fit.Weights.Column(1).Sum() / spectra[0][1], 1, 1.04);
        // A D grid one point short is expected to be refused.
        Assert.Throws<ArgumentException>(() => InversionLibrary.Fit(study.BSi, d[1..], spectra, 1e-3, 700, default));
    }

    [Fact]
    public void ComponentsConserveEveryBinAndCountUnresolvedModes()
    {
        // 60 log-spaced D values from 0.1 to 10, with Gaussians of σ = 2 bins, since
        // exp(−(i−c)²/8) = exp(−(i−c)²/(2·4)).
        double[] d = [.. Enumerable.Range(0, 60).Select(i => .1 * Math.Pow(100, i / 59.0))];
        double G(int i, double c, double a) => a * Math.Exp(-Math.Pow(i - c, 2) / 8);
        // Three well separated modes, the last cut by the grid edge; then a cap of two merges the shallowest valley.
        double[] w = [.. Enumerable.Range(0, 60).Select(i => G(i, 12, 1) + G(i, 32, .5) + G(i, 59, .3))];
        // The mode centred on bin 59 sits on the last bin, so only that component is flagged as a
        // boundary.
        var three = NativeComponents.Separate(w, d, 6, default, NativeComponents.Protocol);
        Assert.Equal((3, 0), (three.Components.Length, three.Unresolved));
        Assert.Equal([false, false, true], three.Components.Select(c => c.Boundary));
        // With a cap of two, one mode cannot be kept apart and is counted as unresolved rather
        // than dropped.
        var two = NativeComponents.Separate(w, d, 2, default, NativeComponents.Protocol);
        Assert.Equal((2, 1), (two.Components.Length, two.Unresolved));
        // Every bin's weight must be split exactly across the components, whatever the cap.
        foreach (var s in new[] { three, two })
            for (int i = 0; i < w.Length; i++) Assert.Equal(w[i], s.Components.Sum(c => c.Assigned[i]), 12);
        // A shoulder (valley above 80 % of the lower peak) is one mode; the legacy protocol flags no censoring.
        double[] shoulder = [.. Enumerable.Range(0, 60).Select(i => G(i, 28, 1) + G(i, 33, .9))];
        Assert.Single(NativeComponents.Separate(shoulder, d, 6, default, null).Components);
        // An unknown protocol name is rejected.
        Assert.Throws<ArgumentException>(() => NativeComponents.Separate(w, d, 6, default, "other"));
    }

    [Fact]
    public void DistributionContractsMapAndMomentsFollowTheResponseBasis()
    {
        // On the log10 axis each lower edge is its centre divided by √2, half a log step of factor
        // 2. With weights 1, 2, 1 the peak is 2 and the weighted mean is (1 + 4 + 4) / 4 = 2.25.
        var measure = DistributionMeasure.FromIntegrated([1, 2, 4], [1, 2, 1], "D", "1e-9 m2/s", "u", "mass", 0, "log10");
        Assert.Equal([1 / Math.Sqrt(2), Math.Sqrt(2), Math.Sqrt(8)], measure.LowerEdges.Select(v => v!.Value), new Tolerance());
        Assert.Equal((2.0, 2.25, 1.0, 1.0), (measure.Moments().Peak!.Value, measure.Moments().Mean!.Value, measure.Moments().DomainAmplitudeFraction!.Value, measure.Moments(.6).MomentAmplitudeFraction!.Value / .5));
        // M = 1000 / D (decreasing), with the last bin outside the mapping domain.
        var mass = DistributionMeasureAdapters.TransformMapped(measure, v => [.. v.Select(x => x > 3.5 ? double.NaN : 1000 / x)], "M", "Da", default);
        Assert.Equal((measure.Revision, "descending", (double?)null), (mass.SourceRevision, mass.Orientation, mass.Centers[2]));
        Assert.True(mass.LowerEdges[0] < mass.UpperEdges[0]);
        var m = mass.Moments();
        // Only three of the four units of weight stay inside the mapping domain, giving 0.75. On a
        // mass basis Mn = Σw / Σ(w/M) = 3 / (1/1000 + 2/500) = 600, and Mw = Σw·M / Σw = (1000 +
        // 1000) / 3 = 2000/3.
        Assert.Equal((.75, 600), (m.DomainAmplitudeFraction!.Value, m.Mn!.Value), new Tolerance());
        Assert.Equal(2000.0 / 3, m.Mw!.Value, 9);
        var number = DistributionMeasureAdapters.TransformMapped(DistributionMeasure.FromIntegrated([1, 2, 4], [1, 2, 1], "D", "1e-9 m2/s", "u", "number", 0, "log10"), v => [.. v.Select(x => 1000 / x)], "M", "Da", default);
        // On a number basis Mn is the plain weighted mean of M: (1000·1 + 500·2 + 250·1) / 4 =
        // 562.5.
        Assert.Equal(1000 * (1 + 1 + .25) / 4, number.Moments().Mn!.Value, 9);
        // With an unknown response basis no PDI is reported.
        Assert.Null(DistributionMeasure.FromIntegrated([1, 2], [1, 1], "M", "Da", "u", "unknown", 0, "linear").Moments().Pdi);
    }

    sealed class Tolerance : IEqualityComparer<double>, IEqualityComparer<(double, double)>
    {
        /// <summary>
        /// A relative tolerance of 1e-9 that becomes absolute below 1. The constant hash codes send
        /// every comparison through Equals.
        /// </summary>
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9 * Math.Max(1, Math.Abs(a));
        public int GetHashCode(double v) => 0;
        public bool Equals((double, double) a, (double, double) b) => Equals(a.Item1, b.Item1) && Equals(a.Item2, b.Item2);
        public int GetHashCode((double, double) v) => 0;
    }

    // b = 2·i²/361 (10⁹ s/m²), 40 D from 0.1 to 10 on a log grid (10⁻⁹ m²/s): a near-flat exp(−b·D) kernel.
    static ResearchKernel Kernel(double[][] observations) => new()
    {
        ExpertReviewed = true, SequenceSource = "supplied test sequence v1", CoherencePathway = "p = 0 → −1 → +1", WhiteningEvidence = "noise-free test data",
        DataSourceSha256 = new string('a', 64), AxisUnits = "1e-9 m2/s", Axis = [.. Enumerable.Range(0, 40).Select(j => .1 * Math.Pow(100, j / 39.0))],
        Kernel = [.. Enumerable.Range(0, 20).Select(i => Enumerable.Range(0, 40).Select(j => Math.Exp(-2.0 * i * i / 361 * .1 * Math.Pow(100, j / 39.0))).ToArray())], Observations = observations
    };

    [Fact]
    public void ResearchKernelRecoversAKnownNonNegativeSolutionAndRefusesAnUnreviewedOne()
    {
        var kernel = Kernel([]);
        // The observations are exact combinations of kernel columns, so the solver's output can be
        // checked against known masses.
        kernel.Observations = [.. kernel.Kernel.Select(row => new[] { row[10] + .5 * row[28], .5 * row[10] })];
        // The result is read back through its JSON form by property name.
        var result = System.Text.Json.JsonSerializer.SerializeToElement(kernel.Solve(default));
        double[][] distributions = [.. result.GetProperty("Distributions").EnumerateArray().Select(c => c.EnumerateArray().Select(v => v.GetDouble()).ToArray())];
        Assert.True(result.GetProperty("Converged").GetBoolean());
        // Modes at D ≈ 0.326 (bin 10) and 2.73 (bin 28) with masses 1.0 and 0.5; column 1 holds 0.5 at the first only.
        Assert.Equal(10, Array.IndexOf(distributions[0], distributions[0][..20].Max()));
        Assert.Equal(28, Array.IndexOf(distributions[0], distributions[0][20..].Max()));
        Assert.Equal(1, distributions[0][..20].Sum(), 1);
        Assert.Equal(.5, distributions[0][20..].Sum(), 1);
        Assert.Equal(.5, distributions[1].Sum(), 1);
        // An unreviewed kernel must be refused before it is solved.
        kernel.ExpertReviewed = false;
        Assert.Throws<InvalidDataException>(() => kernel.Solve(default));
        Assert.Throws<ArgumentException>(() => DiffusionInversion.LinearEngines.Fit(new double[3, 2], new double[2, 1], new("flint_fista", 0, 10, 0, 0, 0, 0, 0, null, true, 1, 0)));
    }
}
