/*
 * Runs a read-only reference review of Prime acquisitions before any map calculation, and reports
 * findings instead of changing the inputs. Analyze works on cloned study and options: it applies
 * calibration, inspects a TTMS window and proposes sample diffusion support from archived or
 * detected regions. Failures of the listed exception kinds become warnings, while cancellation is
 * rethrown. Assemble matches blocked items against archived factor-transfer sources and hashes
 * items and sources into a binding value. ReviewBatch and Generate feed Analyze from a batch
 * document or from one open acquisition, and take sources from the saved batch file;
 * EnsureBatchReady throws when pending entries fail the review.
 */
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>Read-only preventive reference review of Prime acquisitions and batches.</summary>
public static class PrimeReferencePreflight {
  /// <summary>
  /// Returns the Spanish text only when UiText.Language is exactly "es"; any other language gets
  /// the English text.
  /// </summary>
  static string L(string es, string en) => UiText.Language == "es" ? es : en;

  public static PrimeReferencePreflightItem Analyze(PrimeStudy acquisition, PrimeMapOptions request,
    string id, string sample, IReadOnlyList<(double ppm, double halfWidth)>? ownRegions = null,
    CancellationToken ct = default) {
    ct.ThrowIfCancellationRequested();
    // Calibration.Apply and the extraction steps below act on these Clone results, not on the
    // caller's arguments.
    var study = PrimeJson.Clone(acquisition); var options = PrimeJson.Clone(request);
    study.Validate(true); options.Validate(); Signals.EnsureConventional(study); study.VerifyOriginals(ct);
    var warnings = new List<string>();
    // The starting mode depends only on UseInternalReferences. Later steps may change it to
    // transfer-prepared, local-requires-review or configuration-requires-review, and only the last
    // two make the item non-calculable (see the return).
    var mode = options.Calibration.UseInternalReferences ? "local-ready" : "reference-free";
    ReferenceAttenuationReviewData? extraction = null; ReferenceManualPointSelectionEvidence? evidence = null;
    try {
      Calibration.Apply(study, options.Calibration, ct);
      // The mode becomes transfer-prepared only when Apply finished without throwing.
      if (options.Calibration.ReferenceFactorTransfer is not null) mode = "transfer-prepared";
    } catch (OperationCanceledException) { throw; } catch (Exception exception) when (
      exception is ArgumentException or InvalidOperationException or InvalidDataException or IOException) {
      // Only ArgumentException, InvalidOperationException, InvalidDataException and IOException
      // are turned into a review mode plus warning; other exception types propagate out of
      // Analyze.
      mode = "local-requires-review";
      warnings.Add(exception.Message);
    }
    // This check runs after calibration, so configuration-requires-review overrides any earlier
    // mode, including local-requires-review.
    if (options.Solver.SupportPolicy?.LinearProposal is not null) {
      mode = "configuration-requires-review";
      warnings.Add(L("La propuesta lineal v2 sólo está ligada a su región 1D. No hay puente de extracción exacta para aplicarla a un mapa/2D; revise explícitamente la configuración antes de calcular. El token no se borra ni se traslada.",
        "The v2 linear proposal is bound only to its 1D region. No exact-extraction bridge exists for map/2D application; explicitly review settings before calculation. The token is neither cleared nor transferred."));
    }
    try {
      // A null window means no TTMS review applies, and extraction and evidence then stay null in
      // the item.
      if (TtmsWindow(study, options.Calibration) is { } spec) {
        extraction = RawReferenceExtraction.Inspect(study, spec, ct);
        int[] selected;
        // A stored manual selection is used unchanged; otherwise the selection is every experiment
        // whose index is flagged in pointProposal.Used.
        if (spec.ManualSelection is { } manual) selected = manual.SelectedExperimentIds;
        else {
          var pointProposal = ReferenceManualPointSelection.Propose(extraction, ct);
          selected = extraction.Experiments.Where((_, i) => pointProposal.Used[i]).ToArray();
        }
        evidence = ReferenceManualPointSelection.Assess(extraction, selected,
          "Read-only preventive reference review; no points, identity, factor or target permission confirmed.", ct);
      }
    } catch (OperationCanceledException) { throw; } catch (Exception exception) when (
      exception is ArgumentException or InvalidOperationException or InvalidDataException or IOException) {
      // TTMS failures only add a warning and leave the mode, and so CanCalculate, as they were.
      warnings.Add(L("Diagnóstico TTMS no disponible: ", "TTMS diagnostic unavailable: ") + exception.Message);
    }
    // If region lookup throws, diagnosticPpm stays empty and proposal stays null.
    SampleDiffusionSupportProposal? proposal = null; var diagnosticPpm = Array.Empty<double>();
    try {
      var region = OwnRegions(study, options, ownRegions);
      diagnosticPpm = [.. region.Select(r=>r.ppm)];
      // Suggest is called only when at least one region exists; each region is extracted with
      // Signals.Extract using its centre and half width.
      if (region.Length > 0)
        proposal = SampleDiffusionLinearDiagnostic.Suggest(study.BSi, region.Select(r => Signals.Extract(study, r.ppm, r.halfWidth)).ToArray(),
          options.Solver.MinimumD, options.Solver.MaximumD, diagnosticPpm, ct: ct);
    } catch (OperationCanceledException) { throw; } catch (Exception exception) when (
      exception is ArgumentException or InvalidOperationException or InvalidDataException) {
      // This catch lists no IOException, so an IOException from this block propagates instead of
      // becoming a warning.
      warnings.Add(L("Diagnóstico multiseñal no disponible: ", "Multi-signal diagnostic unavailable: ") + exception.Message);
    }
    // Originals are checked again after calibration and all diagnostics have run on the clone.
    ct.ThrowIfCancellationRequested(); study.VerifyOriginals(ct);
    // The basis text follows the same test as OwnRegions: a non-empty ownRegions list means
    // archived regions (cap 24), otherwise detected regions (cap 12).
    var basis = ownRegions is { Count: > 0 }
      ? L("Regiones archivadas de esta adquisición (hasta 24); se conservan incluso las de control/disolvente, sin inferir identidad. No se crea una nueva selección de señales. ",
        "Archived regions from this acquisition (up to 24); control/solvent regions are retained without inferring identity. No new signal selection is created. ")
      : L("Regiones detectadas automáticamente por S/N y geometría (hasta 12), excluyendo ventanas de controles/disolvente documentadas para este núcleo/medio; NO son señales elegidas/confirmadas por el usuario ni resultados. ",
        "Automatically detected S/N/geometrical regions (up to 12), excluding catalogue control/solvent windows for this nucleus/medium; NOT user-selected/confirmed signals or results. ");
    // Experiments are joined with commas. CanCalculate is false only for the two review modes, so
    // warnings alone do not block the item.
    return new PrimeReferencePreflightItem(id, sample,
      string.Join(',', study.Rows.Select(r => r.Experiment)), study, options, mode, mode is not ("local-requires-review" or "configuration-requires-review"),
      [.. warnings], extraction, evidence, proposal, diagnosticPpm,
      basis + (UiText.Language == "es" ? "Cribado de varias regiones de ESTA rampa, con sus b y señales firmadas sin normalizar. No representa todo el mapa, no modifica soporte y no confirma especies, patrón, convección ni masa molecular." :
      "Screening of multiple regions from THIS ramp, using its own b values and unnormalised signed signals. Not evidence for the whole map; support is unchanged. It confirms no species, standard, convection or molecular mass."));
  }

  /// <summary>
  /// A configured reference whose CatalogueId is "ttms-lab" or whose Name contains TTMS
  /// (case-insensitive) wins. Its stored Extraction is cloned, or else a window is built from its
  /// Ppm and HalfWidthPpm. Automatic detection follows only when there is no such reference.
  /// </summary>
  static ReferenceExtractionSpec? TtmsWindow(PrimeStudy study, CalibrationSettings settings) {
    if (settings.References.FirstOrDefault(r => r.CatalogueId == "ttms-lab" || r.Name.Contains("TTMS", StringComparison.OrdinalIgnoreCase)) is { } ttms)
      return ttms.Extraction is { } stored ? PrimeJson.Clone(stored)
        : new ReferenceExtractionSpec { CenterPpm = ttms.Ppm, HalfWidthPpm = ttms.HalfWidthPpm };
    // Single throws InvalidOperationException if the catalogue has zero or several "ttms-lab"
    // entries; Analyze catches it as an unavailable TTMS diagnostic.
    var catalogue = InternalReferenceCatalogue.All.Single(r => r.Id == "ttms-lab");
    // Detection applies only when every row is 1H and uses a solvent listed for the catalogue
    // entry; any other row yields no window.
    if (study.Rows.Any(r => r.Nucleus != "1H" || !catalogue.Solvents.Contains(InternalReferenceCatalogue.NormalizeSolvent(r.Solvent))))
      return null;
    // Searches the spectrum at the smallest BSi value; when several rows tie, the first index is
    // used.
    var lowest = Array.IndexOf(study.BSi, study.BSi.Min()); var spectrum = study.Spectra[lowest];
    var baseline = Signals.Median(spectrum); var noise = Signals.Noise(spectrum);
    // A candidate is an interior point within SearchRadiusPpm of a catalogue shift. It must be a
    // local maximum (strictly above its left neighbour, not below its right) at least 8 noise
    // units above the median baseline. Candidates are ordered tallest first, with the lower index
    // breaking ties.
    var candidates = Enumerable.Range(1, spectrum.Length - 2)
      .Where(j => catalogue.ShiftsPpm.Any(center => Math.Abs(study.Ppm[j] - center) <= catalogue.SearchRadiusPpm)
        && spectrum[j] > spectrum[j - 1] && spectrum[j] >= spectrum[j + 1] && (spectrum[j] - baseline) / noise >= 8d)
      .OrderByDescending(j => spectrum[j]).ThenBy(j => j).ToArray();
    if (candidates.Length == 0) return null;
    // The walks stop at the first point at or below half height above baseline, or at the array
    // ends.
    var peak = candidates[0]; var left = peak; var right = peak; var half = baseline + (spectrum[peak] - baseline) / 2d;
    while (left > 0 && spectrum[left] > half) left--;
    while (right < spectrum.Length - 1 && spectrum[right] > half) right++;
    // The half width is the larger of two point spacings and 1.5 × the measured width, capped at
    // 0.12 ppm. Example: spacing 0.001 and width 0.02 give min(0.12, 0.03) = 0.03, then max(0.002,
    // 0.03) = 0.03.
    var width = Math.Max(Math.Abs(study.Ppm[0] - study.Ppm[1]) * 2,
      Math.Min(0.12, Math.Abs(study.Ppm[left] - study.Ppm[right]) * 1.5));
    return new ReferenceExtractionSpec { CenterPpm = study.Ppm[peak], HalfWidthPpm = width };
  }

  /// <summary>
  /// Requested regions are kept only when they are finite, have a positive half width and lie
  /// between Ppm[^1] and Ppm[0]. They are then deduplicated and limited to the first 24. Otherwise
  /// regions come from peak detection.
  /// </summary>
  static (double ppm, double halfWidth)[] OwnRegions(PrimeStudy study, PrimeMapOptions options,
    IReadOnlyList<(double ppm, double halfWidth)>? requested) {
    // A caller-supplied archived selection is authoritative. The screening candidates below are
    // only a fallback and are not a substitute for the user's exact block/local selection.
    if (requested is { Count: > 0 }) return [.. requested.Where(r => double.IsFinite(r.ppm + r.halfWidth) && r.halfWidth > 0 &&
      r.ppm >= study.Ppm[^1] && r.ppm <= study.Ppm[0]).Distinct().Take(24)];
    // Rejects regions outside the solver ppm range, inside an exclusion, or overlapping a
    // configured reference. Example: reference 0.0 with half width 0.05 and candidate 0.08 with
    // width 0.04 give 0.08 ≤ 0.09, so it is rejected.
    bool Allowed(double ppm, double width) => double.IsFinite(ppm + width) && width > 0 &&
      ppm >= options.Solver.MinimumPpm && ppm <= options.Solver.MaximumPpm &&
      !options.Calibration.References.Any(r => Math.Abs(ppm - r.Ppm) <= width + r.HalfWidthPpm) &&
      !options.Solver.Exclusions.Any(r => ppm >= r.MinimumPpm && ppm <= r.MaximumPpm);
    // Only catalogue definitions that fit every row (1H and a listed solvent) apply; if any row is
    // not 1H, nothing is excluded as a control.
    bool ExcludedControl(double ppm, double width) {
      var definitions = InternalReferenceCatalogue.All
        .Where(def => study.Rows.All(row => row.Nucleus == "1H" &&
          def.Solvents.Contains(InternalReferenceCatalogue.NormalizeSolvent(row.Solvent))))
        .ToArray();
      return definitions.Any(def => def.ShiftsPpm.Any(center =>
        Math.Abs(ppm - center) <= def.SearchRadiusPpm + width));
    }
    const int MaximumRegions = 12;
    var candidates = new List<(double ppm, double width)>();
    // Peaks are visited tallest first, so the regions kept are the tallest admissible,
    // non-overlapping ones.
    foreach (var peak in Signals.Detect(study, 8, 0.08).OrderByDescending(p => p.Height)) {
      // Same width rule as the TTMS window, but capped at 0.06 ppm.
      var width = Math.Max(2 * Math.Abs(study.Ppm[0] - study.Ppm[1]), Math.Min(0.06, peak.FwhmPpm * 1.5));
      // A peak is skipped when its centre distance is below the sum of widths. Example: 1.20 and
      // 1.25, each 0.03 wide, give 0.05 < 0.06, so it is skipped.
      if (!ExcludedControl(peak.Ppm, width) && Allowed(peak.Ppm, width) &&
        !candidates.Any(r => Math.Abs(r.ppm - peak.Ppm) < r.width + width)) {
        candidates.Add((peak.Ppm, width));
        if (candidates.Count == MaximumRegions) break;
      }
    }
    // Regions are returned in descending ppm order, not by height.
    return [.. candidates.OrderByDescending(r => r.ppm)];
  }

  public static PrimeReferencePreflightReport Assemble(IEnumerable<PrimeReferencePreflightItem> items,
    IEnumerable<ReferenceFactorTransferSource> sources, IEnumerable<string>? notices = null,
    CancellationToken ct = default) {
    ct.ThrowIfCancellationRequested();
    // Both inputs are enumerated once here because they are reused by the loops and the hash.
    var recordedItems = items.ToArray(); var recordedSources = sources.ToArray();
    // Only compute resulting basis for review-pending items; this preflight does not acquire data.
    var suggestions = new List<PrimeReferencePreflightSuggestion>();
    // Items with a null TtmsAssessment pass the second test only when they are already
    // non-calculable, since null == false is false.
    foreach (var item in recordedItems.Where(r => !r.CanCalculate || r.TtmsAssessment?.Accepted == false))
      foreach (var source in recordedSources) {
        ct.ThrowIfCancellationRequested();
        try {
          // The context is captured again for each source. Failures skip only that pair, and
          // OperationCanceledException is not in the filter, so it propagates.
          var context = PrimeReferenceFactorTransfers.CaptureContext(item.Study, ct);
          var comparison = ReferenceFactorTransfer.CheckTarget(source, context);
          if (comparison.Compatible)
            suggestions.Add(new PrimeReferencePreflightSuggestion(item.Id, source, comparison.Differences));
        } catch (Exception exception) when (exception is ArgumentException or
          InvalidOperationException or InvalidDataException or IOException) {
          // A source may be acceptable for another acquisition; this item remains blocked.
        }
      }
    // The hash covers item id, study fingerprint, options hash, CanCalculate and mode plus source
    // hashes; warnings, suggestions and notices do not change it.
    var hash = PrimeJson.Hash(new {
      Items = recordedItems.Select(r => new { r.Id, r.Study.Fingerprint, Options = PrimeJson.Hash(r.Options), r.CanCalculate, r.Mode }),
      Sources = recordedSources.Select(s => s.SourceSha256)
    });
    return new PrimeReferencePreflightReport(recordedItems, recordedSources,
      suggestions.ToArray(), notices is null ? [] : [.. notices], hash);
  }

  /// <summary>
  /// Reviews every selected batch subset (only pending ones when requested) before calculation.
  /// An archived completed result is reviewed with the study sealed with that result; otherwise the
  /// acquisition is imported again.
  /// </summary>
  public static PrimeReferencePreflightReport ReviewBatch(PrimeBatchDocument document,
    string? savedBatchPath = null, CancellationToken ct = default, bool pendingOnly = false) {
    ct.ThrowIfCancellationRequested();
    PrimeBatchDocuments.Validate(document);
    var items = new List<PrimeReferencePreflightItem>(); var notices = new List<string>();
    // With pendingOnly, entries also need no session and state "pending".
    foreach (var entry in document.Entries.Where(e => e.Selected && (!pendingOnly ||
      (e.Session is null && e.State == "pending")))) {
      ct.ThrowIfCancellationRequested();
      // A stored session study is cloned; otherwise the acquisition is imported again from the
      // entry's Bruker settings.
      var study = entry.Session?.Study is { } stored ? PrimeJson.Clone(stored)
        : PrimeImport.Bruker(entry.Root, entry.Experiments, entry.ProcessNumber, entry.BinPoints, null, ct);
      PrimeBatchDocuments.ValidateAcquisition(entry, study);
      // Distributions and peaks are kept only when they belong to this study's fingerprint. If a
      // session matches nothing, the array is empty and OwnRegions falls back to detection.
      var ownRegions = entry.Session is { } session ? session.Distributions
        .Where(d => d.StudyFingerprint == study.Fingerprint).Select(d => (d.Ppm, d.HalfWidth))
        .Concat(session.Peaks.Where(p => p.StudyFingerprint == study.Fingerprint).Select(p => (p.CenterPpm, p.HalfWidthPpm))).ToArray() : null;
      // A selection checkpoint stores source identity but not the raw Bruker pixels. Recompute
      // the exact local/factor extraction deterministically for this acquisition
      // before deciding whether reference calculation remains blocked.
      var options = entry.LocalReferenceSourceArchive is { } pointArchive
        ? PrimeLocalReferenceArchiveBinding.Bind(study, entry.Options, pointArchive, ct) : entry.Options;
      // ArchivedResult marks items with a session so the report's CanCalculate can ignore them.
      items.Add(Analyze(study, options, entry.Id, entry.Sample, ownRegions, ct) with {
        ArchivedResult = entry.Session is not null });
    }
    // Sources are read once for the whole batch, after every item is analysed.
    var sources = ArchivedSources(savedBatchPath, notices, ct);
    ct.ThrowIfCancellationRequested();
    return Assemble(items, sources, notices, ct);
  }

  /// <summary>
  /// Reviews the open acquisition alone, with the archived local sources of the batch it was saved in.
  /// </summary>
  public static PrimeReferencePreflightReport Generate(PrimeMapOptions request, PrimeStudy acquisition,
    IReadOnlyList<(double ppm, double halfWidth)>? ownRegions, bool hasOriginalPoint, string? savedBatchPath,
    CancellationToken ct = default) {
    var item = Analyze(acquisition, request, acquisition.Id.ToString("N"), acquisition.Name, ownRegions, ct);
    var notices = new List<string>();
    // The flag only adds a notice and does not affect the analysis.
    if (hasOriginalPoint)
      notices.Add(L("Hay resultados con extracción de punto original; esta revisión no los modifica.",
        "Some results use an original-point extraction; this review does not change them."));
    var sources = ArchivedSources(savedBatchPath, notices, ct);
    ct.ThrowIfCancellationRequested();
    return Assemble([item], sources, notices, ct);
  }

  /// <summary>
  /// Reads sources only when the path is non-blank and the file exists, and passes the current user
  /// name. A read failure adds its own notice and also leads to the empty-sources notice.
  /// </summary>
  static ReferenceFactorTransferSource[] ArchivedSources(string? savedBatchPath, List<string> notices, CancellationToken ct) {
    var sources = Array.Empty<ReferenceFactorTransferSource>();
    if (!string.IsNullOrWhiteSpace(savedBatchPath) && File.Exists(savedBatchPath)) {
      try { sources = PrimeReferenceFactorTransfers.ReadArchivedBatchSources(savedBatchPath,
        Environment.UserName, ct); }
      catch (OperationCanceledException) { throw; } catch (Exception exception) when (
        exception is ArgumentException or InvalidOperationException or InvalidDataException or IOException) {
        notices.Add(L("Fuentes archivadas no disponibles: ", "Archived sources unavailable: ") + exception.Message);
      }
    }
    if (sources.Length == 0)
      notices.Add(L("No hay una fuente TTMS local archivada verificable en este lote. Una propuesta admisible debe revisarse, confirmarse y archivarse primero; no se usa un origen de otra raíz o procesado.",
        "No verifiable archived local TTMS source is available in this batch. An admissible proposal must first be reviewed, confirmed and archived; another root or processing is not substituted."));
    return sources;
  }

  /// <summary>
  /// Blocks automated execution until every selected pending subset passes the reference review.
  /// Completed archived subsets are intentionally ignored by this gate.
  /// </summary>
  public static void EnsureBatchReady(PrimeBatchDocument document, CancellationToken ct = default) {
    ct.ThrowIfCancellationRequested();
    // Returns without review when no selected entry is pending and sessionless.
    if (!document.Entries.Any(e => e.Selected && e.State == "pending" && e.Session is null)) return;
    // No saved batch path is passed, so sources are empty, no suggestions are made and the
    // missing-source notice is always added.
    var report = ReviewBatch(document, pendingOnly: true, ct: ct);
    if (!report.CanCalculate) throw new PrimeReferencePreflightException(report);
  }
}

/// <summary>
/// Pairs a previous and a new entry id with the previous session's SHA-256.
/// </summary>
public sealed record PrimeReferenceFreeTarget(string PreviousEntryId, string NewEntryId,
  string PreviousSessionSha256);
