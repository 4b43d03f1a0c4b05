/*
 * Checks calibration of diffusion coefficients against an internal TTMS reference at 0 ppm, using
 * synthetic Bruker ramps written with or without that signal. It covers discovery and local
 * calibration, preflight, archiving of a reviewed TTMS factor and its transfer to another sample,
 * the reference-free choice, the automatic point rule with its manual gates, replay of archived
 * fits, and the limits on transfer targets. Shared helpers build a ramp, reviewed local TTMS
 * settings with viscosity Eta, and a sealed transfer decision.
 */
using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public class ReferenceTests
{
    /// <summary>
    /// Viscosity in Pa·s, given in Local as the value at both acquisition and target, and passed
    /// with 298 K to ExpectedDiffusion.
    /// </summary>
    const double Eta = 5.4e-4;
    /// <summary>
    /// A peak list without the TTMS signal, for samples that must lack the reference.
    /// </summary>
    static readonly BrukerPeak[] NoTtms = [new(1.3, .5, .8, .02)];

    /// <summary>
    /// Writes a noisy ramp as experiments 10 to 25, that is 16 experiments, and imports it; a null
    /// root means a new temporary root.
    /// </summary>
    static PrimeStudy Ramp(BrukerPeak[]? peaks = null, string? root = null) =>
        PrimeImport.Bruker(BrukerRamp.Write(root ?? BrukerRamp.TempRoot(), peaks: peaks, noise: .002), "10:25", 1, 1, null, CancellationToken.None);

    /// <summary>TTMS at 0 ppm from the catalogue (its Rh), with an automatic point rule, reviewed under a reviewed manual η.</summary>
    static CalibrationSettings Local(PrimeStudy study)
    {
        var settings = new CalibrationSettings { UseInternalReferences = true, ViscosityReviewed = true, ViscosityAtAcquisitionPas = Eta, ViscosityAtTargetPas = Eta,
            ViscosityEvidence = "CDCl3 viscosity measured at 298 K in the lab" };
        // The draft is a ±0.03 ppm window at 0 ppm; Review checks it against the study and
        // settings and returns the reference that is stored.
        var draft = ReferenceEditing.FromCatalogue(study, "ttms-lab", 0, .03);
        draft.Reviewed = true; draft.Extraction = new() { CenterPpm = 0, HalfWidthPpm = .03, PointSelection = new() };
        settings.References = [ReferenceEditing.Review(study, draft, settings)];
        return settings;
    }

    static ReferenceFactorTransferDecision Decide(ReferenceFactorTransferSource source, ReferenceFactorTransferContext target, string[] differences)
    {
        // Differences are passed in as CheckTarget reported them, so the decision holds exactly
        // what was accepted; the sealed copy is what PrepareTarget receives.
        var d = new ReferenceFactorTransferDecision { Source = source, Target = target, Differences = differences, Actor = "tester",
            Reason = "Same probe and medium, no TTMS in this sample.", DecidedUtc = DateTimeOffset.UtcNow };
        return d.Sealed();
    }

    [Fact]
    public void Calibration_with_a_raw_TTMS_window_scales_D_by_expected_over_measured()
    {
        var study = Ramp();
        // Discovery with default options puts the TTMS catalogue entry first, with a measured D of
        // 1.0 to two decimals.
        var candidates = ReferenceDiscovery.Scan(study, new());
        Assert.Equal("ttms-lab", candidates[0].CatalogueId);
        Assert.Equal(1.0, candidates[0].MeasuredD!.Value, 2);
        var settings = Local(study);
        var result = Calibration.Apply(study, settings);
        result.Validate();
        var fit = Assert.Single(result.References);
        // The factor is expected over measured D: expected comes from the catalogue radius at 298
        // K and Eta, measured from the fit; with measured D near 1.0 the factor is close to the
        // expected value itself.
        double expected = Calibration.ExpectedDiffusion(InternalReferenceCatalogue.All[0].RadiusAngstrom!.Value, 298, Eta);
        Assert.Equal(1.0, fit.MeasuredD, 2);
        Assert.Equal(expected / fit.MeasuredD, result.ReferenceFactor, 12);
        // All 16 experiments of the ramp pass the automatic point rule.
        Assert.Equal(16, fit.ExtractionEvidence.PointSelection!.Used.Count(u => u));
        // One changed archived intensity no longer reproduces the archived fit.
        var evidence = fit.ExtractionEvidence;
        // A record copy in which only point 5 is scaled by 1.01, with every other evidence field
        // kept.
        var edited = evidence with { Intensities = [.. evidence.Intensities.Select((v, i) => i == 5 ? v * 1.01 : v)] };
        Assert.Throws<InvalidDataException>(edited.ValidateArchive);
    }

    [Fact]
    public void Preflight_reports_the_TTMS_window_found_or_missing()
    {
        // Only the reference window is screened; sample signals fall outside this solver range.
        var options = new PrimeMapOptions(); options.Solver.MinimumPpm = 8; options.Solver.MaximumPpm = 9;
        // The solver range of 8 to 9 ppm is reused for both ramps, together with the TTMS settings
        // built from the first one.
        var found = Ramp();
        options.Calibration = Local(found);
        var item = PrimeReferencePreflight.Analyze(found, options, "a", "A");
        // A found and accepted TTMS window gives mode local-ready, with all 16 experiments
        // selected.
        Assert.Equal("local-ready", item.Mode);
        Assert.True(item.TtmsAssessment!.Accepted);
        Assert.Equal(16, item.TtmsAssessment.SelectedExperiments.Length);

        var missing = Ramp(NoTtms);
        // The same settings on a ramp without TTMS block calculation and ask for review; the issue
        // text may be English or Spanish.
        var blocked = PrimeReferencePreflight.Analyze(missing, options, "b", "B");
        Assert.False(blocked.CanCalculate);
        Assert.Equal("local-requires-review", blocked.Mode);
        Assert.Contains(blocked.Issues, i => i.StartsWith("TTMS diagnostic unavailable") || i.StartsWith("Diagnóstico TTMS no disponible"));
        // One blocked item is enough to block the assembled report.
        var report = PrimeReferencePreflight.Assemble([item, blocked], []);
        Assert.False(report.CanCalculate);
    }

    [Fact]
    public async Task Archived_TTMS_factor_validates_transfers_with_its_hash_and_fails_after_a_changed_byte()
    {
        var study = Ramp();
        var settings = Local(study);
        // Archives the reviewed TTMS reference of ramp A; SaveNewAsync returns a pin holding the
        // file hash, which ValidateLinks must accept.
        var archive = PrimeTtmsReferenceArchives.Prepare(study, settings, settings.References[0], "tester", "Local TTMS of ramp A, reviewed.", true);
        var path = Path.Combine(BrukerRamp.TempRoot(), "ttms.json");
        var pin = await PrimeTtmsReferenceArchives.SaveNewAsync(path, archive);
        PrimeTtmsReferenceArchives.ValidateLinks([pin]);
        var source = Assert.Single(PrimeReferenceFactorTransfers.ReadArchivedSources(path, "tester"));
        Assert.Equal(archive.Calibration!.ReferenceFactor, source.ReferenceFactor);

        var target = Ramp(NoTtms);
        var context = PrimeReferenceFactorTransfers.CaptureContext(target);
        // The TTMS-free target passes the check, and its reported differences go into the
        // decision.
        var (compatible, differences) = ReferenceFactorTransfer.CheckTarget(source, context);
        Assert.True(compatible);
        var prepared = PrimeReferenceFactorTransfers.PrepareTarget(new CalibrationSettings(), Decide(source, context, differences));
        var result = Calibration.Apply(target, prepared);
        result.Validate();
        // The transferred factor is applied unchanged, the source artifact hash equals the pin,
        // and no local reference fit is made.
        Assert.Equal(source.ReferenceFactor, result.ReferenceFactor);
        Assert.Equal(pin.Sha256, result.ReferenceFactorTransfer.Source.SourceArtifact.Sha256);
        Assert.Empty(result.References);

        var raw = Path.Combine(study.Root, "10", "pdata", "1", "1r");
        // Flipping one bit in the processed spectrum of the source ramp makes reading the archive
        // fail, so Read rechecks the raw data behind the archived factor.
        var bytes = await File.ReadAllBytesAsync(raw); bytes[100] ^= 1; await File.WriteAllBytesAsync(raw, bytes);
        Assert.Throws<InvalidDataException>(() => PrimeTtmsReferenceArchives.Read(path));
    }

    [Fact]
    public void Without_reference_records_its_decision_and_keeps_fRef_one()
    {
        var study = Ramp();
        // The decision records the reason and actor and lists every experiment of the study in
        // order; applying it keeps the factor at 1 and copies the reason into the evidence.
        var options = PrimeReferenceResolutionBatch.WithoutReference(new PrimeMapOptions(), study, "No internal standard was added to this sample.", "tester", true);
        var decision = options.Calibration.ReferenceFreeDecision;
        decision.Validate(study);
        Assert.Equal(study.Rows.Select(r => r.Experiment), decision.Experiments);
        var result = Calibration.Apply(study, options.Calibration);
        Assert.Equal(1, result.ReferenceFactor);
        Assert.Contains("No internal standard was added", result.ReferenceEvidence);
    }

    /// <summary>
    /// Review data for experiments 1 to n, with b = i · 2e8 in SI units for row i, the same noise
    /// on every row, and one input hash.
    /// </summary>
    static ReferenceAttenuationReviewData Review(double[] intensities, double noise = 1) => new()
    {
        Spec = new() { CenterPpm = 0, HalfWidthPpm = .03 }, Experiments = [.. Enumerable.Range(1, intensities.Length)],
        BSi = [.. Enumerable.Range(0, intensities.Length).Select(i => i * 2e8)], Intensities = intensities,
        Noise = [.. intensities.Select(_ => noise)], InputHashes = [new(Path.GetFullPath("/x/acqus"), new string('A', 64))]
    };

    [Fact]
    public void Point_rule_drops_the_noise_tail_and_the_manual_gates_refuse_a_poor_subset()
    {
        // exp(−b·D) with D = 2.2: row 7 falls under 3σ, so it and every larger b are rejected even where noise lifts them.
        var data = Review([.. Enumerable.Range(0, 10).Select(i => 100 * Math.Exp(-i * .2 * 2.2) + (i == 8 ? 5 : 0))], 2);
        var outcome = ReferenceManualPointSelection.Propose(data);
        Assert.Equal([true, true, true, true, true, true, true, false, false, false], outcome.Used);
        Assert.All(outcome.Reasons.Skip(7), r => Assert.NotEmpty(r));
        // Assess takes experiment numbers, not row indices: six distinct b values pass, four fail
        // with a message naming the six-b minimum, and a number absent from the data such as 99
        // throws.
        Assert.True(ReferenceManualPointSelection.Assess(data, [1, 2, 3, 4, 5, 6], "ok").Accepted);
        var few = ReferenceManualPointSelection.Assess(data, [1, 2, 3, 4], "few");
        Assert.False(few.Accepted);
        Assert.Contains("fewer than 6 distinct b", few.Describe("en"));
        Assert.Throws<ArgumentException>(() => ReferenceManualPointSelection.Assess(data, [1, 99, 2], "foreign"));
    }

    [Fact]
    public void Archived_fit_check_replays_the_fit_and_refuses_edited_numbers_or_rows()
    {
        // Eight b values from 0 to 1.75e9 with decay 0.8 once b is scaled by 1e-9; the point at
        // 5e8 is lifted by 0.4, so the data do not sit exactly on the curve.
        double[] b = [.. Enumerable.Range(0, 8).Select(i => i * 2.5e8)], y = [.. b.Select(v => 50 * Math.Exp(-v * 1e-9 * .8) + (v == 5e8 ? .4 : 0))];
        var fit = NativeScience.Fit([.. b.Select(v => v * 1e-9)], y, true);
        int[] all = [.. Enumerable.Range(0, 8)];
        // The fit's own numbers pass; a decay 0.1 % off, changed values in either of the last two
        // arguments, or a used-row list without row 7 each make Check throw.
        ArchivedFitIntegrity.Check(b, y, fit.Prediction, all, fit.Decay, fit.DecaySE, fit.R2, 0, 1);
        Assert.Throws<InvalidDataException>(() => ArchivedFitIntegrity.Check(b, y, fit.Prediction, all, fit.Decay * 1.001, fit.DecaySE, fit.R2, 0, 1));
        Assert.Throws<InvalidDataException>(() => ArchivedFitIntegrity.Check(b, y, fit.Prediction, all, fit.Decay, fit.DecaySE, fit.R2, 1, 1));
        Assert.Throws<InvalidDataException>(() => ArchivedFitIntegrity.Check(b, y, fit.Prediction, all, fit.Decay, fit.DecaySE, fit.R2, 0, 2));
        Assert.Throws<InvalidDataException>(() => ArchivedFitIntegrity.Check(b, y, fit.Prediction, [0, 1, 2, 3, 4, 5, 6], fit.Decay, fit.DecaySE, fit.R2, 1, 1));
    }

    [Fact]
    public void Transfer_targets_of_another_medium_nucleus_or_the_source_itself_are_incompatible()
    {
        var study = Ramp();
        var settings = Local(study);
        var result = Calibration.Apply(study, settings);
        var fit = result.References[0]; var e = fit.ExtractionEvidence;
        // Captured with the settings, the context describes the calibrated source; captured from
        // the study alone, it describes the study as a target, which is refused for its own
        // source.
        var context = PrimeReferenceFactorTransfers.CaptureContext(study, settings);
        var source = ReferenceFactorTransfer.CaptureSource(context, e, new ReferenceFactorSourceRequest
        {
            Label = "TTMS", RadiusAngstrom = settings.References[0].RadiusAngstrom!.Value, ExpectedD = fit.ExpectedD, ReferenceFactor = result.ReferenceFactor,
            ReferenceCI95 = 1.96 * result.ReferenceFactor * e.DStandardError / e.MeasuredD, ViscosityPaS = Eta, IdentityEvidence = "TTMS added by the lab.",
            SourceRevisionId = Guid.NewGuid(), SourceRevisionKind = "distribution-id", SourceArtifact = new(Path.GetFullPath("/a/s.json"), new string('B', 64)), Actor = "tester"
        }, true);
        Assert.False(ReferenceFactorTransfer.CheckTarget(source, PrimeReferenceFactorTransfers.CaptureContext(study)).Compatible);
        // Edits the context of a TTMS-free ramp and recomputes ContextSha256 over the record with
        // that field blank, so the edited field, and not a stale hash, decides the outcome.
        ReferenceFactorTransferContext Other(Func<ReferenceFactorTransferContext, ReferenceFactorTransferContext> edit)
        {
            var c = edit(PrimeReferenceFactorTransfers.CaptureContext(Ramp(NoTtms)));
            return c with { ContextSha256 = ScientificReliability.Hash(c with { ContextSha256 = "" }) };
        }
        Assert.False(ReferenceFactorTransfer.CheckTarget(source, Other(c => c with { Solvent = "DMSO-d6" })).Compatible);
        Assert.False(ReferenceFactorTransfer.CheckTarget(source, Other(c => c with { Nucleus = "19F" })).Compatible);
        // Raising every acquisition to 301 K stays compatible but is reported as one difference,
        // while 310 K is refused.
        var warmer = ReferenceFactorTransfer.CheckTarget(source, Other(c => c with { Acquisitions = [.. c.Acquisitions.Select(a => a with { TemperatureK = 301 })] }));
        Assert.True(warmer.Compatible);
        Assert.Single(warmer.Differences);
        Assert.False(ReferenceFactorTransfer.CheckTarget(source, Other(c => c with { Acquisitions = [.. c.Acquisitions.Select(a => a with { TemperatureK = 310 })] })).Compatible);
    }
}
