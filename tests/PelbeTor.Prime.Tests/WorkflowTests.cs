/*
 * Drives the study workflow on synthetic ramps written to temp folders. It covers batch planning,
 * running and reopening, the older batch entry point, project and batch archives, and revisions
 * that drop or transfer calibration references. It also covers recalculation and presets, signal
 * detection, and alignment of rows written with a known shift. Shared helpers write the ramps,
 * build one solver configuration and locate maxima. Most tests save a document and then check that
 * it reopens and validates, or that it is refused when it would overwrite its parent or rerun a
 * finished batch.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class WorkflowTests
{
    /// <summary>
    /// Two synthetic peaks, near 1.3 and 3.4 ppm, written into every default ramp here.
    /// </summary>
    static readonly BrukerPeak[] Species = [new(1.3, 1.2, 1, .03), new(3.4, 3.5, .8, .03)];
    /// <summary>
    /// Long enough for alignment to accept; the note "too short" is refused below.
    /// </summary>
    const string Note = "Reviewed by the test before and after.";

    /// <summary>
    /// Limits the solver to 0.9–3.8 ppm, which holds both species, with 4 points per spectral bin
    /// and 24 D bins. Each call returns a new object, so a test can edit its copy.
    /// </summary>
    static PrimeMapOptions Options()
    {
        var o = new PrimeMapOptions { ModelField = false };
        o.Solver.MinimumPpm = .9; o.Solver.MaximumPpm = 3.8; o.Solver.SpectralBinPoints = 4; o.Solver.Bins = 24;
        return o;
    }

    /// <summary>
    /// Writes a ramp whose experiments start at first (10 by default), under root or a new temp
    /// root. It uses 512 points per spectrum and low noise, and returns the root.
    /// </summary>
    static string Ramp(int first = 10, string? root = null) => BrukerRamp.Write(root ?? BrukerRamp.TempRoot(), first, peaks: Species, si: 512, noise: 2e-4);

    /// <summary>One written ramp, imported and mapped as the app saves it.</summary>
    static PrimeSession Session()
    {
        // "10:25" imports experiments 10 through 25, 16 in all.
        var study = PrimeImport.Bruker(Ramp(), "10:25", 1, 1, null, CancellationToken.None);
        return new PrimeSession { Study = study, Options = Options(), Map = MapPipeline.Calculate(study, Options(), null, CancellationToken.None) };
    }

    /// <summary>Eight experiments at 1.3 and 3.4 ppm; the odd ones written 3 points (0.0176 ppm) higher.</summary>
    static PrimeStudy Shifted(out double step)
    {
        // step is 12 / 2048 ≈ 0.005859 ppm per point, so three points are about 0.0176 ppm. k % 2
        // * 3 * s is 0 for even k and three steps for odd k.
        double s = step = 12.0 / 2048;
        string root = BrukerRamp.Write(BrukerRamp.TempRoot(), gradients: BrukerRamp.Gradients(8, 5, 70), peaks: [new(1.3, 1.2, 1, .01), new(3.4, .6, .8, .01)],
            noise: 2e-4, shiftsPpm: [.. Enumerable.Range(0, 8).Select(k => k % 2 * 3 * s)]);
        // Eight gradients, imported as experiments 10 to 17.
        return PrimeImport.Bruker(root, "10:17", 1, 1, null, CancellationToken.None);
    }

    /// <summary>
    /// Returns the index of the largest value in row[first..last], both ends included, mapped back
    /// to the full row; on a tie the first index wins.
    /// </summary>
    static int Top(double[] row, int first, int last) => first + Array.IndexOf(row[first..(last + 1)], row[first..(last + 1)].Max());

    [Fact]
    public async Task BatchOfTwoRampsRunsIntoAnEmptyFolderAndIsNotRunAgainOverIt()
    {
        // The second ramp starts at experiment 30 in the same root, so Discover finds two items.
        string root = Ramp(); Ramp(30, root);
        var items = PrimeBatch.Discover(root);
        foreach (var item in items) item.Options = Options();
        var plan = PrimeBatchDocuments.Create("two ramps", items.Select(i => new PrimeBatchRequest(root, 1, 1, i)));
        string folder = Path.Combine(BrukerRamp.TempRoot(), "lote");
        // Saved projection components are requested, so the batch HTML carries one
        // saved-projection section per ramp, two here.
        var done = await PrimeBatch.RunAsync(plan, folder, null, CancellationToken.None, reportMapOptions: new ReportMapOptions { IncludeSavedProjectionComponents = true });
        Assert.Equal(("completed", "completed"), (done.State, done.ReportState));
        Assert.All(done.Entries, e => Assert.Equal(("completed", "completed", "converged"), (e.State, e.ReportState, e.Session!.Map!.Raw.SolverStatus)));
        // Each ramp gets its own receipted report folder, and so does the batch report.
        Assert.All(new[] { "rampa_001/report", "rampa_002/report", "informe_lote" }, report => Assert.True(File.Exists(Path.Combine(folder, report, "COMPLETED.json")), report));
        Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(folder, "informe_lote", "informe.html")), "data-report-section='saved-projection'").Count);
        var saved = await PrimeBatchDocuments.OpenAsync(Path.Combine(folder, "batch.prime.json"));
        // The reopened batch document pins the same session hashes as the run result.
        Assert.Equal(done.Entries.Select(e => e.SessionSha256), saved.Entries.Select(e => e.SessionSha256));
        var sessions = new List<PrimeSession>();
        for (int i = 0; i < 2; i++)
        {
            sessions.Add(await PrimeJson.ReadAsync<PrimeSession>(Path.Combine(folder, $"rampa_{i + 1:D3}", "session.prime.json")));
            sessions[i].ValidateArchive();
            // Each entry's experiments text equals the comma-joined rows of its saved session.
            Assert.Equal(items[i].Experiments, string.Join(',', sessions[i].Study.Rows.Select(r => r.Experiment)));
        }
        var view = PrimeArchivedResults.Create(sessions, "en");
        // Each 16-experiment ramp yields one map, 10–25 and 30–45.
        Assert.Equal([(1, "10–25 (16 experiments)"), (1, "30–45 (16 experiments)")], view.Coverage.Select(c => (c.Maps, c.Ramp)));
        // A finished batch cannot run again, and a new plan cannot run into the already filled
        // folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PrimeBatch.RunAsync(done, folder, null, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => PrimeBatch.RunAsync(PrimeBatchDocuments.Create("again", [new(root, 1, 1, items[0])]), folder, null, CancellationToken.None));
        // A run that died mid-ramp reopens as interrupted and needs a new reviewed revision.
        saved.Entries[1].State = "running"; string crashed = Path.Combine(root, "crashed.prime-batch.json");
        await PrimeBatchDocuments.SaveAsync(crashed, saved);
        var reopened = await PrimeBatchDocuments.OpenAsync(crashed);
        Assert.Equal("interrupted", reopened.Entries[1].State);
        // Running the reopened document is refused even with a fresh output folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PrimeBatch.RunAsync(reopened, BrukerRamp.TempRoot(), null, CancellationToken.None));
    }

    [Fact]
    public async Task OlderBatchRunWritesItsPlanOutcomesAndReports()
    {
        string root = Ramp(), folder = Path.Combine(BrukerRamp.TempRoot(), "lote");
        var item = Assert.Single(PrimeBatch.Discover(root)); item.Options = Options();
        // The older entry point returns one outcome per item, with Spanish status text and the
        // ramp folder.
        var outcome = Assert.Single(await PrimeBatch.Run(root, 1, 1, [item], folder, null, CancellationToken.None, reportMapOptions: new ReportMapOptions()));
        Assert.Equal(("completado", Path.Combine(folder, "rampa_001")), (outcome.Status, outcome.Folder));
        // It writes the plan, the outcome list, a per-ramp receipt and the batch report receipt.
        Assert.All(new[] { "plan.json", "lote.json", "rampa_001/COMPLETED.json", "informe_lote/COMPLETED.json" }, f => Assert.True(File.Exists(Path.Combine(folder, f)), f));
        Assert.Equal("completado", (await PrimeJson.ReadAsync<PrimeBatchOutcome[]>(Path.Combine(folder, "lote.json")))[0].Status);
        await Assert.ThrowsAsync<IOException>(() => PrimeBatch.Run(root, 1, 1, [item], folder, null, CancellationToken.None));
        // The same item listed twice is refused with ArgumentException, even with a fresh folder.
        await Assert.ThrowsAsync<ArgumentException>(() => PrimeBatch.Run(root, 1, 1, [item, item], BrukerRamp.TempRoot(), null, CancellationToken.None));
    }

    [Fact]
    public async Task ProjectArchiveOpensValidatesAndSavesAndBecomesAnArchivedBatch()
    {
        var session = Session();
        // The project file sits beside the study root under a random name, so separate runs do not
        // clash.
        string path = Path.Combine(Path.GetDirectoryName(session.Study.Root)!, Guid.NewGuid().ToString("N") + ".prime.json");
        await PrimeJson.SaveAsync(path, session);
        var opened = await PrimeJson.ReadAsync<PrimeSession>(path);
        opened.ValidateArchive();
        await PrimeJson.SaveAsync(path, opened);
        // Save, open, validate and save again must round-trip: the hash of the reread session
        // equals the original's.
        Assert.Equal(PrimeJson.Hash(session), PrimeJson.Hash(await PrimeJson.ReadAsync<PrimeSession>(path)));
        // Raising one raw weight on a clone must make archive validation fail.
        var edited = PrimeJson.Clone(opened); edited.Map!.Raw.Weights[5] += 1;
        Assert.Throws<InvalidDataException>(edited.ValidateArchive);

        var batch = PrimeBatchDocuments.FromSessions("archived", [opened]);
        // One completed entry whose experiments are 10 to 25, comma-joined, with DeltaMs 100.0.
        Assert.Equal(("completed", "10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25", 100.0), (batch.Entries[0].State, batch.Entries[0].Experiments, batch.Entries[0].DeltaMs));
        string batchPath = Path.ChangeExtension(path, ".prime-batch.json");
        var saving = PrimeBatchDocuments.SaveAsync(batchPath, batch); batch.Name = "renamed while saving";    // the save keeps the document as it was when called
        await saving; var reopened = await PrimeBatchDocuments.OpenAsync(batchPath);
        Assert.Equal((batch.Entries[0].SessionSha256, "archived"), (reopened.Entries[0].SessionSha256, reopened.Name));
        // With its session and hash cleared, saving to the existing path fails with IOException.
        batch.Entries[0].Session = null; batch.Entries[0].SessionSha256 = "";
        await Assert.ThrowsAsync<IOException>(() => PrimeBatchDocuments.SaveAsync(batchPath, batch));
    }

    [Fact]
    public async Task ReferenceFreeRevisionOfASavedBatchIsSavedBesideItsParent()
    {
        string root = Ramp();
        var plan = PrimeBatchDocuments.Create("plan", PrimeBatch.Discover(root).Select(i => new PrimeBatchRequest(root, 1, 1, i)));
        string parent = Path.Combine(root, "plan.prime-batch.json");
        await PrimeBatchDocuments.SaveAsync(parent, plan);
        // Builds a revision of the saved parent that drops internal references for the first entry
        // and records the reason and actor. The revised entry gets a new id.
        var revision = PrimeReferenceResolutionBatch.WithoutReferences(plan, parent, [plan.Entries[0].Id], "No internal standard was added.", "tester", true);
        var entry = Assert.Single(revision.Entries);
        Assert.NotEqual(plan.Entries[0].Id, entry.Id);
        Assert.False(entry.Options.Calibration.UseInternalReferences);
        // The recorded decision must validate against the study re-imported from the entry's
        // experiment list.
        entry.Options.Calibration.ReferenceFreeDecision!.Validate(PrimeImport.Bruker(root, entry.Experiments, 1, 1, null, CancellationToken.None));
        // The revision may not overwrite its parent; saved under another name beside it, it is
        // accepted.
        await Assert.ThrowsAsync<IOException>(() => PrimeBatchDocuments.SaveAsync(parent, revision));
        await PrimeBatchDocuments.SaveAsync(Path.Combine(root, "revision.prime-batch.json"), revision);
        plan.Name = "edited, not saved";
        // Once the in-memory plan differs from what is saved at parent, a new revision is refused.
        Assert.Throws<InvalidOperationException>(() => PrimeReferenceResolutionBatch.WithoutReferences(plan, parent, [plan.Entries[0].Id], "No internal standard was added.", "tester", true));
    }

    [Fact]
    public async Task LocalTtmsArchiveForksAPendingEntryAndIsTransferredFromTheSavedBatch()
    {
        // Two ramps share one root: the default species at experiment 10, and a single peak near
        // 1.3 ppm at experiment 30.
        string root = BrukerRamp.Write(BrukerRamp.TempRoot(), noise: .002); BrukerRamp.Write(root, 30, peaks: [new(1.3, .5, .8, .02)], noise: .002);
        var study = PrimeImport.Bruker(root, "10:25", 1, 1, null, default);
        // The viscosities at acquisition and at target are equal, marked reviewed and backed by
        // evidence text.
        var settings = new CalibrationSettings { UseInternalReferences = true, ViscosityReviewed = true, ViscosityAtAcquisitionPas = 5.4e-4, ViscosityAtTargetPas = 5.4e-4, ViscosityEvidence = "CDCl3 viscosity measured at 298 K in the lab" };
        // A catalogue reference is drafted at 0 ppm with half-width 0.03 ppm, then marked reviewed
        // and given an extraction window with the same centre and width.
        var draft = ReferenceEditing.FromCatalogue(study, "ttms-lab", 0, .03);
        draft.Reviewed = true; draft.Extraction = new() { CenterPpm = 0, HalfWidthPpm = .03, PointSelection = new() };
        settings.References = [ReferenceEditing.Review(study, draft, settings)];
        // The reviewed reference is packed into an archive and saved as a new file. The returned
        // pin is how later documents name that archive.
        var archive = PrimeTtmsReferenceArchives.Prepare(study, settings, settings.References[0], "tester", "Local TTMS of ramp A, reviewed.", true);
        var pin = await PrimeTtmsReferenceArchives.SaveNewAsync(Path.Combine(BrukerRamp.TempRoot(), "ttms.json"), archive);
        var batch = PrimeBatchDocuments.Create("plan", PrimeBatch.Discover(root).Select(i => new PrimeBatchRequest(root, 1, 1, i)));
        string parent = Path.Combine(root, "plan.prime-batch.json");
        await PrimeBatchDocuments.SaveAsync(parent, batch);

        // Forks a batch with a new id, in which the first entry points at the archive and uses
        // internal references.
        var local = PrimeLocalReferenceArchiveBinding.ForkPending(batch, parent, batch.Entries[0].Id, pin, "tester", "Local TTMS archive reviewed for ramp A.", true);
        Assert.Equal((pin, true), (local.Entries[0].LocalReferenceSourceArchive, local.Entries[0].Options.Calibration.UseInternalReferences));
        Assert.NotEqual(batch.Id, local.Id);

        // Saving the same batch with the archive listed succeeds over its own file, while the
        // forked transfer is refused there at the end of the test.
        batch.ReferenceSourceArchives = [pin];
        await PrimeBatchDocuments.SaveAsync(parent, batch);
        // Reading the saved parent gives one archived source that carries the archive's reference
        // factor.
        var source = Assert.Single(PrimeReferenceFactorTransfers.ReadArchivedBatchSources(parent, "tester"));
        Assert.Equal(archive.Calibration!.ReferenceFactor, source.ReferenceFactor);
        // The target context comes from the second ramp, experiments 30 to 45.
        var context = PrimeReferenceFactorTransfers.CaptureContext(PrimeImport.Bruker(root, "30:45", 1, 1, null, default));
        var decision = new ReferenceFactorTransferDecision { Source = source, Target = context, Differences = ReferenceFactorTransfer.CheckTarget(source, context).Differences,
            Actor = "tester", Reason = "Same probe and medium, no TTMS in this sample.", DecidedUtc = DateTimeOffset.UtcNow };
        // The decision is sealed before Fork receives it.
        decision = decision.Sealed();
        // The fork is keyed by entry id. Only the second entry receives the transfer, and it
        // records the entry it was forked from.
        var transfer = PrimeReferenceTransferBatch.Fork(batch, parent, new Dictionary<string, ReferenceFactorTransferDecision> { [batch.Entries[1].Id] = decision });
        Assert.Equal(batch.Entries[1].Id, transfer.Entries[1].ReferenceTransferParent!.EntryId);
        Assert.Equal(source.ReferenceFactor, transfer.Entries[1].Options.Calibration.ReferenceFactorTransfer.Source.ReferenceFactor);
        await PrimeBatchDocuments.SaveAsync(Path.Combine(root, "transfer.prime-batch.json"), transfer);
        await Assert.ThrowsAsync<IOException>(() => PrimeBatchDocuments.SaveAsync(parent, transfer));
    }

    [Fact]
    public void SessionIsRecalculatedUnderNewOptionsAndAPresetCarriesOnlyTheAlgorithm()
    {
        var session = Session();
        // A peak at 1.3 ppm with window 0.05 is added before recalculating, so Recalculate has to
        // carry it over.
        session.Peak = PrimeAutomaticConvection.CalculatePeak(session.Study, 1.3, .05, session.Options.Calibration, null, default);
        var options = Options(); options.Solver.Bins = 32; options.Calibration.CorrectTemperature = true;
        // Bins change from 24 to 32 and temperature correction is turned on. The map gets 32 D
        // values, while the peak's measured D stays the same.
        var next = Preparation.Recalculate(session, options, new InstrumentSettings(), null, default);
        Assert.Equal(32, next.Map!.Raw.MeasuredD.Length);
        Assert.Equal(session.Peak.MeasuredD, next.Peak!.MeasuredD);
        // The peak's total calibration factor becomes 293 / 298 ≈ 0.983221, checked to 6 decimals.
        Assert.Equal(293 / 298.0, next.Peak.Calibration.TotalFactor, 6);
        // Applying the captured preset to defaults keeps 24 bins and ModelField false, while
        // MinimumPpm stays at the default rather than taking 0.9.
        var applied = AlgorithmPreset.Capture("24 bins", session.Options).Apply(new PrimeMapOptions());
        Assert.Equal((24, new PrimeMapOptions().Solver.MinimumPpm, false), (applied.Solver.Bins, applied.Solver.MinimumPpm, applied.ModelField));
    }

    [Fact]
    public void SignalsFindThePeaksTheirNoiseAndTheDriftOfEachRow()
    {
        var study = Shifted(out double step);
        var peaks = Signals.Detect(study);
        // Peaks come back with 3.4 ppm first, so index 1 is the 1.3 ppm peak used below.
        Assert.Equal([3.4, 1.3], peaks.Select(p => Math.Round(p.Ppm, 2)));
        Assert.All(peaks, p => Assert.False(p.Broad));
        // PeakAt matches 1.31 to the 1.3 ppm peak and finds nothing at 2 ppm.
        Assert.Same(peaks[1], Signals.PeakAt(peaks, 1.31));
        Assert.Null(Signals.PeakAt(peaks, 2));
        Assert.Equal(peaks[1].Index, Signals.LocalMaximum(study, 1.33, .05).Index);
        var random = new Random(3);
        // Box–Muller: 20000 standard normal samples from seed 3. Since 1 − NextDouble lies in (0,
        // 1], the logarithm stays finite, and the noise estimate must be within 3 % of 1.
        double[] gaussian = [.. Enumerable.Range(0, 20000).Select(_ => Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()))];
        Assert.InRange(Signals.Noise(gaussian), .97, 1.03);
        var drift = Signals.Track(study, 1.3);
        // The tracked shift of each row equals the written offset, within 1e-5: 0 for even rows
        // and three steps, about 0.0176 ppm, for odd rows.
        for (int k = 0; k < 8; k++) Assert.Equal(k % 2 * 3 * step, drift[k].ShiftPpm!.Value, 1e-5);
        var aligned = Signals.Align(study, drift);
        // After alignment, each row's maximum within 20 points of the 1.3 ppm peak sits at that
        // peak's index.
        Assert.All(aligned.Spectra, row => Assert.Equal(peaks[1].Index, Top(row, peaks[1].Index - 20, peaks[1].Index + 20)));
        // Aligning an already aligned study is refused.
        Assert.Throws<InvalidOperationException>(() => Signals.Align(aligned, drift));
    }

    [Fact]
    public void AlignmentBringsRowsShiftedByAKnownOffsetBackTogether()
    {
        var study = Shifted(out _);
        var audit = SpectralAlignment.Analyze(study);
        // One region per species, each estimating 0 for even rows and −3 points for odd rows. The
        // ?? 99 turns a missing estimate into a value that fails the comparison.
        Assert.Equal(2, audit.Regions.Length);
        Assert.All(audit.Regions, r => Assert.Equal([0, -3, 0, -3, 0, -3, 0, -3], r.Estimates.Select(e => e.SourceOffsetPoints ?? 99)));
        int[] ids = [.. audit.Regions.Select(r => r.Id)];
        // A note as short as "too short" is refused.
        Assert.Throws<InvalidOperationException>(() => SpectralAlignment.Apply(study, audit, ids, true, "too short"));
        var aligned = SpectralAlignment.Apply(study, audit, ids, true, Note);
        foreach (var r in audit.Regions)
        {
            // Before alignment, the first two rows peak at different points in each region;
            // afterwards every row peaks where row 0 does.
            Assert.NotEqual(Top(study.Spectra[0], r.First, r.Last), Top(study.Spectra[1], r.First, r.Last));
            Assert.All(aligned.Spectra, row => Assert.Equal(Top(aligned.Spectra[0], r.First, r.Last), Top(row, r.First, r.Last)));
        }
        Assert.Equal(study.Fingerprint, aligned.DerivedFrom);
        // The derived copy cannot be aligned again with the same audit.
        Assert.Throws<InvalidOperationException>(() => SpectralAlignment.Apply(aligned, audit, ids, true, Note));
        // Doubling the first region's offsets makes the audit disagree with the study. ThrowsAny
        // also accepts a type derived from InvalidDataException.
        var edited = audit with { Regions = [audit.Regions[0] with { Estimates = [.. audit.Regions[0].Estimates.Select(e => e with { SourceOffsetPoints = e.SourceOffsetPoints * 2 })] }, audit.Regions[1]] };
        Assert.ThrowsAny<InvalidDataException>(() => SpectralAlignment.Apply(study, edited, ids, true, Note));

        var context = Beatrix.Context(study, null, null, null);
        // Advice for this study extends the audit's recommendation, and for the aligned copy it
        // reports 8 applied shifts, one per row. An audit carrying another fingerprint returns the
        // same context object unchanged.
        var advised = SpectralAlignment.AddAdvice(context, study, audit);
        Assert.StartsWith(audit.Recommendation, advised.Recommendation);
        Assert.Contains("8 desplazamientos aplicados", SpectralAlignment.AddAdvice(Beatrix.Context(aligned, null, null, null), aligned, null).NumericalFacts);
        Assert.Same(context, SpectralAlignment.AddAdvice(context, study, audit with { SourceFingerprint = "another study" }));
    }

    [Fact]
    public void ResearchArchiveIsOpenedOnlyWithItsPinnedHashAndShowsOnlyTextMetadata()
    {
        string library = BrukerRamp.TempRoot(); var example = ResearchLibrary.Examples[0];
        string zip = Path.Combine(library, example.RelativeArchive);
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        // Builds a test archive that includes a __MACOSX entry and a directory entry ending in
        // "/". Each entry's writer is disposed before the next entry opens, since a ZipArchive in
        // Create mode allows one open entry stream at a time.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, text) in new[] { ("scorespendosy/readme.txt", "SPEN test"), ("scorespendosy/1/acqus", "##$NS= 8"), ("scorespendosy/run.py", "print()"), ("__MACOSX/._readme", "x"), ("scorespendosy/empty/", "") })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        // The pinned hash does not match this archive, so it is refused, and the second example's
        // archive does not exist at all.
        Assert.Throws<InvalidDataException>(() => ResearchLibrary.VerifyArchive(library, example));
        Assert.Throws<FileNotFoundException>(() => ResearchLibrary.VerifyArchive(library, ResearchLibrary.Examples[1]));
        // From library/inner, "../" resolves back to the existing zip, yet a path that leaves the
        // library root is reported as not found.
        Assert.Throws<FileNotFoundException>(() => ResearchLibrary.VerifyArchive(Path.Combine(library, "inner"), example with { RelativeArchive = "../" + example.RelativeArchive }));
        // With the real hash pinned, the archive opens. The file list comes back in path order and
        // leaves out the __MACOSX and directory entries.
        string verified = ResearchLibrary.VerifyArchive(library, example with { Sha256 = TraceabilityService.ComputeFileSha256(zip) });
        Assert.Equal(["scorespendosy/1/acqus", "scorespendosy/readme.txt", "scorespendosy/run.py"], ResearchLibrary.Files(verified).Select(f => f.Path));
        Assert.Equal("##$NS= 8", ResearchLibrary.ReadText(verified, "scorespendosy/1/acqus"));
        // run.py is listed but refused as text, and a path that is not in the archive is not
        // found.
        Assert.Throws<InvalidOperationException>(() => ResearchLibrary.ReadText(verified, "scorespendosy/run.py"));
        Assert.Throws<FileNotFoundException>(() => ResearchLibrary.ReadText(verified, "scorespendosy/none.txt"));
    }
}
