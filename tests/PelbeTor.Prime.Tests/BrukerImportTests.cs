using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public class BrukerImportTests
{
    [Fact]
    public void Bruker_import_returns_the_rows_b_values_and_spectra_written()
    {
        string root = BrukerRamp.Write(BrukerRamp.TempRoot());
        // "10:25" is inclusive: experiments 10 to 25, 16 rows.
        var study = PrimeImport.Bruker(root, "10:25", 1, 1, null, CancellationToken.None);
        var g = BrukerRamp.Gradients();
        Assert.Equal(Enumerable.Range(10, 16), study.Rows.Select(r => r.Experiment));
        // Every row's b comes from the TBO mapping of its gradient percentage.
        Assert.Equal(g.Select(BrukerRamp.TboB), study.BSi);
        Assert.All(study.Rows, r => Assert.Equal(("stebpgp1s1d", "1H", "CDCl3", .1, 298.0), (r.Sequence, r.Nucleus, r.Solvent, r.DeltaSeconds, r.TemperatureK)));
        Assert.Contains(NmrConstants.TboCalibrationId, study.EncodingEvidence);
        Assert.Equal(2048, study.Ppm.Length);
        Assert.Equal(10, study.Ppm[0]);
        // The axis starts at 10 ppm and steps down 12/2048 ppm, so the last point is 10 −
        // 12·2047/2048 ≈ −1.994 ppm.
        Assert.Equal(10 - 12.0 * 2047 / 2048, study.Ppm[^1], 12);
        Assert.Equal(64, study.Inputs.Length);
        // NC_proc = 3: the stored integers times 8 give back the written amplitude, decaying as exp(−b·D).
        int tt = Array.IndexOf(study.Ppm, study.Ppm.MinBy(Math.Abs));
        // Expected: a 1e6 Gaussian of 0.01 ppm width times exp(−b·1e-9), i.e. D = 1e-9 m²/s,
        // within 4 counts.
        for (int row = 0; row < 16; row++) Assert.Equal(1e6 * Math.Exp(-.5 * Math.Pow(study.Ppm[tt] / .01, 2) - study.BSi[row] * 1e-9), study.Spectra[row][tt], 4.0);
        // A 0.03 ppm window around 0 ppm must give D = 1.0 (1e-9 m²/s) to three decimals.
        Assert.Equal(1.0, Signals.Fit(study, 0, .03, new()).MeasuredD, 3);
    }
}

public class RampDetectionTests
{
    static NumericExperimentInfo E(int n, double? g, double rg = 101, double delta = .1) => new() { Number = n, GradientPercent = g, ReceiverGain = rg, BigDeltaSeconds = delta, PulseProgram = "stebpgp1s1d" };

    [Fact]
    public void Batch_discover_finds_each_complete_ramp_with_its_title_weighings()
    {
        string root = BrukerRamp.TempRoot();
        BrukerRamp.Write(root);
        BrukerRamp.Write(root, 30, BrukerRamp.Gradients(6), bigDelta: .05);
        // A single zg30 experiment is not a gradient ramp and must not be listed.
        BrukerRamp.Write(root, 40, [0], pulseProgram: "zg30");
        var items = PrimeBatch.Discover(root);
        Assert.Equal(["10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25", "30,31,32,33,34,35"], items.Select(i => i.Experiments));
        // The second ramp was written with Δ = 0.05 s, reported as 50 ms.
        Assert.Equal([100.0, 50.0], items.Select(i => i.DeltaMs));
        // The default title holds 12 mg in 612 mg, so the ratio is 12 / (612 − 12) = 0.02.
        Assert.Equal(12.0 / 600, items[0].Options.Mass.ConcentrationMassRatio, 12);
        Assert.Equal("first-ramp-title", items[0].Options.Mass.Weighings!.Origin);
    }

    [Fact]
    public void Split_starts_a_ramp_at_a_gradient_drop_a_missing_gradient_or_another_receiver_gain()
    {
        // Repeated gradients (2, 3) stay in one ramp; a drop (5), a new gain (7), a null gradient
        // (8) and a new Δ (11) each start another.
        NumericExperimentInfo[] all = [E(1, 5), E(2, 50), E(3, 50), E(4, 95), E(5, 5), E(6, 40), E(7, 90, rg: 64), E(8, null), E(9, 10), E(10, 20), E(11, 30, delta: .2)];
        var ramps = RampDetector.Split(all).ToArray();
        Assert.Equal(["1,2,3,4", "5,6", "7", "8", "9,10", "11"], ramps.Select(r => string.Join(',', r.Select(e => e.Number))));
        // Only the first ramp, climbing from 5 % to 95 %, counts as complete.
        Assert.Equal([true, false, false, false, false, false], ramps.Select(RampDetector.IsComplete));
    }

    [Fact]
    public void Title_weighings_read_labelled_solvent_only_and_unlabelled_masses()
    {
        Assert.Equal(new TitleWeighing(12, 612), TitleWeighings.Parse(BrukerRamp.DefaultTitle, "t"));
        // A labelled solvent mass is added to the solute: 10.5 + 500 = 510.5; a decimal comma is
        // read.
        Assert.Equal(new TitleWeighing(10.5, 510.5), TitleWeighings.Parse("resina 10,5 mg en disolvente 500 mg", "t"));
        // Two unlabelled masses are taken as they stand: total 400, not 408.
        Assert.Equal(new TitleWeighing(8, 400), TitleWeighings.Parse("PS-8k\n8 mg / 400 mg", "t"));
        Assert.Equal(new TitleWeighing(null, 300), TitleWeighings.Parse("total: 300 mg", "t"));
        // A single mass with no second figure gives no weighing at all.
        Assert.Null(TitleWeighings.Parse("DOSY 298 K, 16 mg?", "t"));
    }
}

public class ImportRefusalTests
{
    [Fact]
    public void Import_refuses_a_missing_1r_a_2D_experiment_and_a_mixed_ramp()
    {
        string root = BrukerRamp.Write(BrukerRamp.TempRoot());
        // Experiment 26 has Δ = 0.2 s, so a list reaching it mixes two d20 values.
        BrukerRamp.Write(root, 26, [99], bigDelta: .2);
        File.Delete(Path.Combine(root, "12", "pdata", "1", "1r"));
        File.WriteAllText(Path.Combine(root, "14", "ser"), "");
        File.WriteAllText(Path.Combine(root, "15", "acqus"), File.ReadAllText(Path.Combine(root, "15", "acqus")).Replace("##$PARMODE= 0", "##$PARMODE= 1"));
        InvalidDataException Import(string list) => Assert.Throws<InvalidDataException>(() => PrimeImport.Bruker(root, list, 1, 1, null, CancellationToken.None));
        Assert.Contains("1r", Import("10:13").Message);
        Assert.Contains("2D", Import("13:14").Message);
        Assert.Contains("2D", Import("15:17").Message);
        Assert.Contains("d20", Import("24:26").Message);
        // Experiments 98 and 99 do not exist; the message must name the missing number.
        Assert.Contains("98", Import("98:99").Message);
    }

    [Fact]
    public void Reader_honours_byte_order_data_type_and_negative_NC_proc()
    {
        // Same ramp written twice: little-endian integers with NC_proc 3, and big-endian doubles
        // with NC_proc −2.
        string a = BrukerRamp.Write(BrukerRamp.TempRoot(), 1, [5, 50]), b = BrukerRamp.Write(BrukerRamp.TempRoot(), 1, [5, 50], ncProc: -2, bigEndian: true, float64: true);
        var service = new BrukerSpectrumService();
        SpectrumData x = service.Load(a, 2, 1), y = service.Load(b, 2, 1);
        Assert.Equal(x.Ppm, y.Ppm);
        Assert.Equal(.25, y.ProcessedIntensityScale);
        // The reader scales by 2^NC_proc: 8 for the first set, 0.25 for the second, and both give
        // the same amplitude.
        for (int i = 0; i < x.Ppm.Length; i++) Assert.Equal(x.Intensity[i] * 8, y.Intensity[i] * .25, 4.0);
        var info = service.Discover(b).Single(e => e.Number == 2);
        Assert.Equal((50.0, .1, .001, 2e-4, "SMSQ10.100", BrukerRamp.TboProbe, 298.0, 16), (info.GradientPercent, info.BigDeltaSeconds, info.GradientPulseSeconds, info.GradientRecoverySeconds, info.GradientShape, info.ProbeHeader, info.TemperatureK, info.ScanCount));
    }
}

public class CalibrationTests
{
    const string Probe = "5 mm BBO BB-1H/D Z-GRD", Review = "Probe library entry reviewed against the acquired sequence and shape.";

    /// <summary>
    /// A non-TBO probe without a profile imports with no b values.
    /// </summary>
    static PrimeStudy Unencoded() => PrimeImport.Bruker(BrukerRamp.Write(BrukerRamp.TempRoot(), probe: Probe), "10:25", 1, 4, null, CancellationToken.None);

    [Fact]
    public void Probe_library_sets_b_from_Gmax_shape_and_the_bipolar_timings_and_revalidates_exactly()
    {
        var study = Unencoded();
        Assert.Empty(study.BSi);
        var profile = new CalibrationProfile { Name = "BBO z", ProbeHeader = "BBO", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", GmaxTeslaPerMeter = .535, GradientShapeFactor = .9,
            ProbeLibrary = new() { Id = "lib", Revision = "3", Source = "local file", Sha256 = "00" } };
        var derived = ProbeLibraryCalibration.Apply(study, profile, Review);
        // q = γ·Gmax·shape·δ with δ = 2·0.001 s; b = (g/100)²·q²·(Δ − δ/3 − 1e-4). At 100 %: q ≈
        // 2.576e5 m⁻¹ and b ≈ 6.59e9 s/m².
        double q = 2.6752218744e8 * .535 * .9 * .002, c = 1e9 / (q * q * (.1 - .002 / 3 - 1e-4));
        Assert.Equal(BrukerRamp.Gradients().Select(g => Math.Pow(g / 100, 2) / c * 1e9), derived.BSi, (x, y) => Math.Abs(x - y) <= 1e-9 * x);
        // The same expression through Resolve: stored b values are compared exactly on every validation.
        Assert.Equal(derived.BSi, new BrukerSpectrumService().Discover(study.Root).Select(e => NativeCalibration.B(e.GradientPercent!.Value, NativeCalibration.Resolve(new() { CustomCalibration = profile }, e).TeslaPerMeter)));
        derived.Validate(true);
        // A study whose b values are already derived cannot be calibrated again.
        Assert.Throws<InvalidOperationException>(() => ProbeLibraryCalibration.Apply(derived, profile, Review));
    }

    [Fact]
    public void Encoding_manifest_then_Gmax_rescale_give_derived_b()
    {
        var study = Unencoded();
        double[] b = [.. Enumerable.Range(1, 16).Select(i => i * 1e8)];
        // The manifest is bound to the study fingerprint and its experiment list.
        new EncodingManifest { StudyFingerprint = study.Fingerprint, Evidence = "Reviewed SI b list from the lab notebook.", Reviewed = true, Experiments = [.. study.Rows.Select(r => r.Experiment)], B = b }.Apply(study);
        Assert.Equal(b, study.BSi);
        var preview = InstrumentConfiguration.Preview(study, new() { Mode = GradientCalibrationMode.GmaxRescale, Gmax = .55, PreviousGmax = .5, Reviewed = true, Evidence = "Gmax re-measured with a doped water phantom." });
        var derived = InstrumentConfiguration.Apply(study, preview);
        // Rescaling Gmax from 0.5 to 0.55 multiplies every b by 1.1² = 1.21.
        Assert.Equal(b.Select(v => v * Math.Pow(1.1, 2)), derived.BSi, (x, y) => Math.Abs(x - y) <= 1e-12 * x);
        Assert.Equal(study.Fingerprint, derived.DerivedFrom);
    }

    [Fact]
    public void Resolve_refuses_an_uncalibrated_probe_and_TBO_outside_its_sequence()
    {
        var acquisition = new NumericExperimentInfo { Number = 1, ProbeHeader = Probe, PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", ObservedNucleus = "1H" };
        // A probe with neither a probe type nor a profile is refused.
        Assert.Throws<InvalidOperationException>(() => NativeCalibration.Resolve(new(), acquisition));
        Assert.Equal(NmrConstants.TboCoefficient, NativeCalibration.Resolve(new() { ProbeType = "TBO" }, acquisition).TeslaPerMeter);
        // The TBO coefficient holds only for its own sequence; ledbpgp2s1d is refused.
        Assert.Throws<InvalidDataException>(() => NativeCalibration.Resolve(new() { ProbeType = "TBO" }, acquisition with { PulseProgram = "ledbpgp2s1d" }));
    }

    [Fact]
    public void Fit_recovers_D_of_a_signed_decay_and_Map_inverts_each_curve()
    {
        double[] x = [.. Enumerable.Range(0, 12).Select(i => .2 * i)];
        // Amplitude −3, decay 0.7, plus a fixed sawtooth of ±5e-4 as noise.
        var fit = NativeScience.Fit(x, [.. x.Select(v => -3 * Math.Exp(-.7 * v) + (v * 7 % 1 - .5) * 1e-3)], true);
        Assert.Equal(.7, fit.Decay, 3);
        Assert.InRange(fit.DecaySE, 1e-5, 1e-3);
        Assert.True(fit.R2 > .9999);
        Assert.Equal(fit.Decay, NativeScience.Fit(x, [.. fit.Prediction.Select(v => -v)], false).Decay, 9);
        // D of the log-log relation at M = 1e4, divided by the chloroform reference viscosity.
        double d = Math.Pow(10, -1.775 - .5682 * 4) / NmrConstants.ChloroformReferenceViscosity;
        Assert.Equal(1e4, NativeScience.Map([d], new() { MolecularCalibration = "ps" }, 0).Mass[0], 6);
        // The empirical correction with K = 5 and ν = 1 at 0.02 divides D by 1 + 5·0.02 = 1.1, so
        // D/1.1 maps back to 1e4.
        Assert.Equal(1e4, NativeScience.Map([d / 1.1], new() { MolecularCalibration = "empirical", ApplyConcentrationCorrection = true, ConcentrationK = 5, ConcentrationNu = 1 }, .02).Mass[0], 6);
        // Stokes–Einstein radius at 293 K in nm; ppg maps it as M = (rh/0.0145)^(1/0.571).
        double rh = 1.380649e-23 * 293 / (6 * Math.PI * NmrConstants.ChloroformReferenceViscosity * d * 1e-9) * 1e9;
        Assert.Equal(Math.Pow(rh / .0145, 1 / .571), NativeScience.Map([d], new() { MolecularCalibration = "ppg" }, 0).Mass[0], 6);
        // With no molecular calibration the mass column is D itself.
        Assert.Equal([d], NativeScience.Map([d], new(), 0).Mass);
        Assert.Throws<ArgumentException>(() => NativeScience.Map([d], new() { MolecularCalibration = "custom" }, 0));
    }

    [Fact]
    public void Demo_validates_and_its_audit_carries_every_row()
    {
        var demo = PrimeImport.Demo();
        demo.Validate(true);
        var audit = PrimeAcquisitionAudit.Capture(demo, CancellationToken.None);
        Assert.Equal(demo.BSi, audit.Rows.Select(r => r.BSi));
        Assert.Equal(demo.Fingerprint, audit.StudyFingerprint);
    }
}
