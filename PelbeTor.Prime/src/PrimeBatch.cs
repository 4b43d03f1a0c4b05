using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>Batch progress that survives application restart and exposes every state.</summary>
public static class PrimeBatch
{
    /// <summary>
    /// Runs the selected pending entries in document order and returns the same document instance,
    /// mutated in place. batch.prime.json is rewritten after every state change, so a restart can
    /// read how far the run got. Throws before writing anything if the document holds failed,
    /// cancelled, interrupted or running entries, or has no selected pending entry.
    /// </summary>
    public static Task<PrimeBatchDocument> RunAsync(PrimeBatchDocument document, string folder,
        IProgress<string>? progress, CancellationToken ct,
        IPrimeZentetixReportFigureProvider? provider = null, ReportMapOptions? reportMapOptions = null,
        IPrimeRampMeanReportFigureProvider? rampMeanProvider = null)
        => Task.Run(async () =>
        {
            PrimeBatchDocuments.Validate(document);
            reportMapOptions?.Validate();
            // A reviewed batch contains one ordered work queue. Starting a second queue from a
            // restored rerun plan would let two queues race while writing the same ramp folders
            // and scientific report detail. Audited reruns therefore create a new reviewed batch.
            if (document.Entries.Any(e => e.State is not ("pending" or "skipped" or "completed")))
                throw new InvalidOperationException("Create a new reviewed batch revision before retrying failed, cancelled or interrupted entries.");
            if (!document.Entries.Any(e => e.Selected && e.State == "pending"))
                throw new InvalidOperationException("There are no selected pending ramps to calculate. Retained results are not recalculated.");
            PrimeReferencePreflight.EnsureBatchReady(document, ct);
            folder = Path.GetFullPath(folder);
            // The folder is checked after Path.GetFullPath, so a relative path is tested as the
            // folder that will actually be written. A non-empty folder is rejected instead of
            // merged, so ramp folders from another run never mix with this one.
            if (Directory.Exists(folder) && (Directory.EnumerateFileSystemEntries(folder).Any()))
                throw new IOException("The batch output folder must be empty; prior revisions are not overwritten.");
            Directory.CreateDirectory(folder);
            string batchFile = Path.Combine(folder, "batch.prime.json");
            document.State = "running";
            document.ReportState = reportMapOptions is null ? "not-requested" : "pending";
            document.ReportFolder = "";
            document.ReportDetail = "";
            // Unselected entries without a session are marked skipped before the first save.
            // Entries that already have a session keep their state and are never recalculated.
            foreach (var e in document.Entries.Where(e => e.Session is null && !e.Selected))
                e.State = "skipped";
            await PrimeBatchDocuments.SaveAsync(batchFile, document);
            for (int i = 0; i < document.Entries.Count; i++)
            {
                var entry = document.Entries[i];
                // An entry with a session was completed earlier and is left as it is, but its
                // index still sets the rampa_NNN folder name. Ramp folders therefore keep the
                // document position: entry 3 always writes to rampa_003.
                if (!entry.Selected || entry.Session is not null) continue;
                // After cancellation the loop keeps going so that every remaining selected entry
                // is marked cancelled, not left pending.
                if (ct.IsCancellationRequested)
                {
                    entry.State = "cancelled";
                    entry.Detail = "Not executed: batch cancellation was requested.";
                    continue;
                }
                entry.State = "running";
                entry.Detail = "";
                entry.ReportState = "not-requested";
                entry.ReportDetail = "";
                string folderName = Path.Combine(folder, $"rampa_{i + 1:D3}");
                entry.OutputFolder = folderName;
                // The running state and output folder are saved before any work starts. If the
                // process dies here, the entry stays "running", and a later RunAsync rejects the
                // document until a new revision is made.
                await PrimeBatchDocuments.SaveAsync(batchFile, document);
                try
                {
                    progress?.Report($"{i + 1}/{document.Entries.Count} · {entry.Sample} · {entry.Experiments}");
                    // The options are cloned so that archive binding never changes entry.Options
                    // unless the session is actually committed.
                    var reviewedOptions = PrimeJson.Clone(entry.Options);
                    var study = PrimeImport.Bruker(entry.Root, entry.Experiments, entry.ProcessNumber,
                        entry.BinPoints, progress, ct);
                    // Preserve the original per-ramp dependency. The compact acquisition
                    // summary cannot prove the complete Bruker identity (for example lock
                    // reference, grids or unused metadata), and recomputing a summary of the
                    // parsed study is not an identity check against the original evidence.
                    PrimeBatchDocuments.ValidateAcquisition(entry, study);
                    var archiveBeforeCalculation = entry.LocalReferenceSourceArchive;
                    if (archiveBeforeCalculation is not null)
                        reviewedOptions = PrimeLocalReferenceArchiveBinding.Bind(
                            study, reviewedOptions, archiveBeforeCalculation, ct);
                    // Batch ramps are independent spectral sets. Align each session inside the
                    // ramp, without cross-ramp grid forcing or alignment of mean reports.
                    // Alignment is an auxiliary audit. If a ramp lacks a common interior or has
                    // unsuitable references, retain its raw scientific result with a clear warning.
                    AlignmentAudit? alignmentAudit = null;
                    // Only ArgumentException is turned into a warning. Cancellation and other
                    // failures from alignment still fail the ramp.
                    try { alignmentAudit = SpectralAlignment.Analyze(
                        study, SpectralAlignment.Defaults(study), progress, ct); }
                    catch (ArgumentException ex)
                    {
                        // The warning is added to the study before the session is built, so it is
                        // saved with the session.
                        study.Warnings = [.. study.Warnings,
                            "Desalineamiento no evaluable: " + ex.Message];
                    }
                    var map = MapPipeline.Calculate(study, reviewedOptions, progress, ct);
                    // A ramp cancelled after calculation but before durable save must not commit
                    // a completed entry. The already-saved scientific siblings remain untouched.
                    ct.ThrowIfCancellationRequested();
                    var session = new PrimeSession
                    {
                        Study = study,
                        Options = reviewedOptions,
                        Map = map,
                        AlignmentAudit = alignmentAudit,
                    };
                    // Validate the binding against reflected originals before the archive label
                    // is made durable. Otherwise a changed original can leave a false local
                    // provenance record in the session although the reviewed checksums were not
                    // verified against the current accepted files.
                    session.Validate();
                    // A shallow copy of the archive record is taken with `with { }` and attached
                    // only after Validate succeeds.
                    var sourceArchive = entry.LocalReferenceSourceArchive;
                    if (sourceArchive is not null)
                        session.ReferenceSourceArchives = [sourceArchive with { }];
                    // Hash the reflected originals at save time instead of trusting the accepted
                    // ramp checkpoint inherited from discovery. An original changed after that
                    // checkpoint fails here and is not committed as a session stale by default.
                    study.VerifyOriginals(ct);
                    // This is the last cancellation point before commit. After the save below,
                    // cancellation can only affect the report.
                    ct.ThrowIfCancellationRequested();
                    Directory.CreateDirectory(folderName);
                    await PrimeJson.SaveAsync(Path.Combine(folderName, "session.prime.json"), session, ct);
                    // The bound options are copied back only after a successful save, so the entry
                    // and the session record the same options.
                    if (entry.LocalReferenceSourceArchive is not null) entry.Options = PrimeJson.Clone(reviewedOptions);
                    // From here on, entry.Session is non-null. The outer catch blocks use that to
                    // keep the ramp completed when a later step fails.
                    PrimeBatchDocuments.AttachSession(entry, session);
                    entry.State = "completed";
                    entry.Detail = $"{map.Raw.SolverStatus}; residual {map.Raw.RelativeResidual:P2}. Execution is not scientific approval. {alignmentAudit?.Summary}";
                    entry.ReportState = "pending";
                    // The completed state is saved before the optional report runs, so a report
                    // crash cannot lose the scientific result.
                    await PrimeBatchDocuments.SaveAsync(batchFile, document);
                    progress?.Report($"Saved · {entry.Sample} · {entry.Experiments}");
                    // Cancelling before report started must retain the completed scientific
                    // entry and record the skipped report without invoking the report engine.
                    if (ct.IsCancellationRequested)
                    {
                        entry.ReportState = "cancelled";
                        entry.ReportDetail = "Scientific result retained; report not started.";
                        // continue skips the save at the end of the loop. The cancelled report
                        // state is written by the next save, which may be a later ramp's save or
                        // the final batch save.
                        continue;
                    }
                    entry.ReportState = "running";
                    await PrimeBatchDocuments.SaveAsync(batchFile, document);
                    try
                    {
                        await PrimeReports.ExportAsync(session, Path.Combine(folderName, "report"), ct,
                            provider: provider, progress: progress, reportMapOptions: reportMapOptions,
                            rampMeanProvider: rampMeanProvider);
                        entry.ReportState = "completed";
                    }
                    // A report failure or explicit report cancellation changes only that
                    // ramp's optional output state. Earlier and later ramps still proceed
                    // because each completed session has already been checkpointed.
                    catch (OperationCanceledException)
                    {
                        entry.ReportState = "cancelled";
                        entry.ReportDetail = "Report cancelled; the completed scientific session is retained.";
                    }
                    catch (Exception ex) { entry.ReportState = "error"; entry.ReportDetail = ex.Message; }
                }
                catch (OperationCanceledException)
                {
                    // Before a completed session exists this ramp contributes no result.
                    // After the session save, report cancellation is handled above and this
                    // branch remains available for import/calculation cancellation only.
                    if (entry.Session is null)
                    {
                        entry.State = "cancelled";
                        entry.Detail = "Calculation cancelled; no completed scientific result was committed.";
                    }
                    else
                    {
                        // If cancellation comes after AttachSession, for example from the
                        // checkpoint save, the ramp stays completed and only its report is marked
                        // cancelled.
                        entry.State = "completed";
                        entry.ReportState = "cancelled";
                        entry.ReportDetail = "Report cancelled; the completed scientific session is retained.";
                    }
                }
                catch (Exception ex)
                {
                    // A later session checkpoint can fail after an earlier result was saved.
                    // Keep that completed scientific result independent from the failed
                    // checkpoint update instead of destroying its retained-result evidence.
                    if (entry.Session is null) { entry.State = "error"; entry.Detail = ex.Message; }
                    else
                    {
                        // An exception after commit, such as a failed checkpoint save, is recorded
                        // as a report error. The saved session is kept as evidence.
                        entry.State = "completed";
                        entry.ReportState = "error";
                        entry.ReportDetail = ex.Message;
                    }
                }
                await PrimeBatchDocuments.SaveAsync(batchFile, document);
            }
            var selected = document.Entries.Where(e => e.Selected).ToArray();
            // Batch state: cancellation wins over everything. Then "completed" if every selected
            // entry completed, "partial" if at least one did, otherwise "error". Entries completed
            // in an earlier run count, because their state is still "completed".
            document.State = ct.IsCancellationRequested ? "cancelled"
                : selected.All(e => e.State == "completed") ? "completed"
                : selected.Any(e => e.State == "completed") ? "partial" : "error";
            // The first entry that has a session is preselected only when nothing is selected yet.
            // It stays null when no ramp completed.
            document.SelectedEntryId ??= document.Entries.FirstOrDefault(e => e.Session is not null)?.Id;
            await PrimeBatchDocuments.SaveAsync(batchFile, document);
            var completed = document.Entries.Where(e => e.Session is not null)
                .Select(e => e.Session!).ToArray();
            // Every entry that has a session is included, from this run or an earlier one.
            // Unselected entries that kept a session are included as well.
            if (reportMapOptions is not null && completed.Length > 0)
            {
                if (ct.IsCancellationRequested)
                {
                    document.ReportState = "cancelled";
                    document.ReportDetail = "Completed scientific results are retained; batch report was not started.";
                }
                else
                {
                    document.ReportState = "running";
                    document.ReportFolder = Path.Combine(folder, "informe_lote");
                    await PrimeBatchDocuments.SaveAsync(batchFile, document);
                    try
                    {
                        // Every selected ramp that did not complete is passed as a note. The
                        // detail below records that no partial mean is presented.
                        string[] batchNotes = [.. selected.Where(e => e.State != "completed")
                            .Select(e => $"{e.Sample} · {e.Experiments}: {e.State}")];
                        await PrimeReports.ExportBatchAsync(completed, document.ReportFolder, ct,
                            reportMapOptions, rampMeanProvider, progress, batchNotes);
                        document.ReportState = "completed";
                        if (batchNotes.Length > 0)
                            document.ReportDetail = "Selected ramps are missing. No partial mean is presented; completed per-ramp scientific results remain available.";
                    }
                    catch (OperationCanceledException)
                    {
                        document.ReportState = "cancelled";
                        document.ReportDetail = "Batch report cancelled; completed scientific results are retained.";
                    }
                    catch (Exception ex)
                    {
                        document.ReportState = "error";
                        document.ReportDetail = ex.Message;
                    }
                }
            }
            else if (reportMapOptions is not null)
            {
                document.ReportState = "not-requested";
                document.ReportDetail = "No completed scientific sessions are available for reporting.";
            }
            await PrimeBatchDocuments.SaveAsync(batchFile, document);
            return document;
        });

    /// <summary>
    /// Returns one item per complete ramp, with experiments in the detector's split order.
    /// Incomplete ramps are dropped without notice. DeltaMs and Sequence come from the first
    /// member. A missing temperature becomes NaN, so the average becomes NaN too.
    /// </summary>
    public static PrimeBatchItem[] Discover(string root, int process = 1)
        => RampDetector.Split(new BrukerSpectrumService().Discover(root, process))
            .Where(RampDetector.IsComplete).Select(r =>
            {
                // The mass proposal uses one row: the lowest-numbered experiment of the ramp. This
                // way the gradient is estimated once per ramp and is never mixed with other ramps.
                var item = r.OrderBy(e => e.Number).First();
                // Repeated probes inside one valid ramp share the same hardware gradient.
                // Estimate it once for the sample; never mix separate ramps by experiment number.
                var draft = new PrimeStudy { Root = Path.GetFullPath(root), SourceProcessNumber = process,
                    Rows = [new AcquisitionRow(item.Number, item.TemperatureK ?? double.NaN,
                        item.GradientPercent, item.BigDeltaSeconds, item.PulseProgram,
                        item.ObservedNucleus, item.Solvent, item.Title)] };
                return new PrimeBatchItem
                {
                    Experiments = string.Join(',', r.Select(e => e.Number)), DeltaMs = r[0].BigDeltaSeconds * 1000,
                    TemperatureK = r.Average(e => e.TemperatureK ?? double.NaN), Sequence = r[0].PulseProgram,
                    Options = { Mass = ConcentrationPreparation.Propose(draft, new MassSettings()) },
                };
            }).ToArray();

    /// <summary>
    /// Runs a list of items without durable states. Only plan.json and lote.json are written. Each
    /// ramp folder receives the report export, and no session JSON is written. The items must be
    /// non-empty, all selected, and have distinct Experiments strings.
    /// </summary>
    public static async Task<PrimeBatchOutcome[]> Run(string root, int process, int bin, PrimeBatchItem[] items, string folder,
        IProgress<string>? progress, CancellationToken ct, IPrimeZentetixReportFigureProvider? provider = null,
        ReportMapOptions? reportMapOptions = null,
        IPrimeRampMeanReportFigureProvider? rampMeanProvider = null)
    {
        // The trusted Core validates a document before scientific execution. Preserve that
        // contract for the legacy DTO path too; do not publish a plan for an invalid selection.
        if (items.Length == 0 || items.Any(i => !i.Selected) ||
            items.Select(i => i.Experiments).Distinct().Count() != items.Length)
            throw new ArgumentException("Seleccione rampas distintas.");
        // The raw folder path is checked here, without GetFullPath.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new IOException("La carpeta del lote debe estar vacía; no se sobrescriben revisiones.");
        reportMapOptions?.Validate();
        Directory.CreateDirectory(folder);
        await PrimeJson.SaveAsync(Path.Combine(folder, "plan.json"),
            new { root, process, bin, items, reportMapOptions }, ct);
        var outcomes = new List<PrimeBatchOutcome>();
        var sessions = new List<PrimeSession>();
        for (int i = 0; i < items.Length; i++)
        {
            // Cancellation between ramps records every remaining item as "cancelado". The break
            // still reaches the final save, and the batch report is then skipped.
            if (ct.IsCancellationRequested)
            {
                // Do not invent a ramp-mean figure from a subset when cancellation has made
                // the batch incomplete; mark all unattempted ramps explicitly instead.
                outcomes.AddRange(items.Skip(i).Select(item => new PrimeBatchOutcome(
                    item.Experiments, "cancelado", "", "No ejecutado")));
                break;
            }
            var item = items[i];
            string f = Path.Combine(folder, $"rampa_{i + 1:D3}");
            try
            {
                progress?.Report($"Lote {i + 1}/{items.Length} · {item.Experiments}");
                // The ct passed to Task.Run only prevents a start that has not happened yet. After
                // that, the worker sees cancellation through its own ct.
                var study = await Task.Run(() => PrimeImport.Bruker(root, item.Experiments, process, bin, progress, ct), ct);
                // Batch ramps are independent spectral sets. Align each session inside the
                // ramp, without cross-ramp grid forcing or alignment of mean reports.
                // Alignment is an auxiliary audit. If a ramp lacks a common interior or has
                // unsuitable references, retain its raw scientific result with a clear warning.
                AlignmentAudit? alignmentAudit = null;
                try { alignmentAudit = await Task.Run(() => SpectralAlignment.Analyze(
                    study, SpectralAlignment.Defaults(study), progress, ct), ct); }
                catch (ArgumentException ex)
                {
                    study.Warnings = [.. study.Warnings, "Desalineamiento no evaluable: " + ex.Message];
                }
                var map = await Task.Run(() => MapPipeline.Calculate(study, item.Options, progress, ct), ct);
                // The map is calculated with item.Options, and the session stores a clone of it.
                // Later edits to the item therefore do not change the saved session.
                var session = new PrimeSession { Study = study, Options = PrimeJson.Clone(item.Options), Map = map, AlignmentAudit = alignmentAudit };
                await PrimeReports.ExportAsync(session, f, ct, provider, progress, reportMapOptions: reportMapOptions,
                    rampMeanProvider: rampMeanProvider);
                // A session counts for the batch report only after its per-ramp report has been
                // exported. A report failure makes the whole ramp an error.
                sessions.Add(session);
                outcomes.Add(new PrimeBatchOutcome(item.Experiments, "completado", f,
                    $"{map.Raw.SolverStatus}; residuo {map.Raw.RelativeResidual:P2}. Revisar, no aprobación automática. {alignmentAudit?.Summary}"));
            }
            catch (OperationCanceledException) { outcomes.Add(new PrimeBatchOutcome(item.Experiments, "cancelado", f, "No usar una carpeta parcial como resultado completo.")); }
            catch (Exception ex) { outcomes.Add(new PrimeBatchOutcome(item.Experiments, "error", f, ex.Message)); }
            // lote.json is rewritten after every ramp, so it always lists the outcomes so far, in
            // item order.
            await PrimeJson.SaveAsync(Path.Combine(folder, "lote.json"), outcomes);
        }
        // This extra save covers the cancellation break, which skips the save inside the loop.
        await PrimeJson.SaveAsync(Path.Combine(folder, "lote.json"), outcomes);
        // When cancellation is requested no batch report is made, so no mean is built from a
        // subset. Failures are passed along as notes.
        if (reportMapOptions is not null && sessions.Count > 0 && !ct.IsCancellationRequested)
            await PrimeReports.ExportBatchAsync(sessions, Path.Combine(folder, "informe_lote"),
                ct, reportMapOptions, rampMeanProvider, progress,
                outcomes.Where(r => r.Status != "completado").Select(r => $"{r.Experiments}: {r.Status}").ToArray());
        return outcomes.ToArray();
    }
}
