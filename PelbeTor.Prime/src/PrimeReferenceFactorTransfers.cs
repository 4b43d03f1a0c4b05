/*
 * Builds and checks the context for moving a reference factor from one Prime acquisition to
 * another, and reads archived sources of that factor from session and batch files. CaptureContext
 * accepts only an unaligned, unrescaled study with original inputs. It rebuilds the context from
 * the data root and compares it with the study row by row. The readers hash the archive before and
 * after reading, and they keep only confirmed local TTMS calibrations. PrepareTarget, the
 * ValidateRecorded and ValidateArchivedTarget pairs, and the target-medium binding methods then
 * check a stored decision against the study it claims. Each pair differs only in calling Validate
 * or ValidateArchive on the decision or result.
 */
using System.Text.Json;
using PelbeTor.Core;
namespace PelbeTor.Prime;

/// <summary>Prepares and replays explicit reference-factor transfers in Prime.</summary>
public static class PrimeReferenceFactorTransfers
{
    /// <summary>
    /// The path is made full and trailing separators are trimmed before taking the last segment,
    /// because GetFileName returns an empty string for a path ending in a separator. For example,
    /// "C:\data\Sample1\" gives "SAMPLE1". CaptureContext and ValidateArchivedTargetCore both use
    /// this identity, so any change here breaks matching of stored targets.
    /// </summary>
    public static string SampleIdentity(PrimeStudy study) => Path.GetFileName(Path.GetFullPath(study.Root).TrimEnd('\\', '/')).ToUpperInvariant();

    /// <summary>
    /// With no local settings, the configuration carries an empty References list.
    /// </summary>
    public static ReferenceFactorTransferContext CaptureContext(PrimeStudy study, CancellationToken ct = default) => CaptureContext(study, null, ct);

    public static ReferenceFactorTransferContext CaptureContext(PrimeStudy study, CalibrationSettings? localSettings, CancellationToken ct = default)
    {
        // The checks run in order: cancellation, study validation, signal convention, then
        // rejection of synthetic, aligned or gradient-recalibrated studies and studies with no
        // inputs. Originals are verified only after all these pass.
        ct.ThrowIfCancellationRequested();
        study.Validate(true);
        Signals.EnsureConventional(study);
        if (study.Synthetic || study.Alignment is not null || study.AlignmentShiftsPpm is not null || study.GradientCalibration is not null || study.Inputs.Length == 0)
            throw new InvalidOperationException(UiText.Language == "es"
                ? "La transferencia necesita una adquisición Bruker original, sin alineación ni reescalado manual de b. Revise esa codificación por separado; no se sustituye por una calibración nominal."
                : "Transfer requires an original Bruker acquisition without alignment or manual b rescaling. Review that encoding separately; it is not replaced by nominal calibration.");
        study.VerifyOriginals(ct);
        // ExperimentExpression joins experiment numbers with commas, so rows 10, 11 and 12 give
        // "10,11,12". References come from localSettings only when it enables internal references,
        // and only enabled entries are used.
        var configuration = new SampleConfiguration
        {
            DataRoot = study.Root,
            ExperimentExpression = string.Join(',', study.Rows.Select(r => r.Experiment)),
            ProcessNumber = study.SourceProcessNumber,
            PreviewExperiment = study.Rows[0].Experiment,
            References = localSettings?.UseInternalReferences == true
                ? localSettings.References.Where(r => r.Enabled).Select(r =>
                    new ReferenceSelection { Label = r.Name, Enabled = true }).ToList()
                : []
        };
        // The custom calibration is a clone of the saved probe-library profile, or null when the
        // study has none.
        var analysis = new AnalysisSettings
        {
            ProbeType = "auto",
            CustomCalibration = study.ProbeLibraryCalibration?.Profile is { } savedLibrary
                ? PrimeJson.Clone(savedLibrary) : null
        };
        // The context is computed again from the data root, not taken from the study. The checks
        // below compare this independent reading with what the study recorded.
        var context = ReferenceFactorTransfer.CaptureContext(
            configuration, analysis, SampleIdentity(study), ct);
        // Experiment numbers and b values must match in order. Temperature, big delta and pulse
        // program are compared by index against study.Rows. Each hashed input in the context must
        // match a study input by full path, ignoring case, and by SHA-256.
        if (!context.ExperimentNumbers.SequenceEqual(study.Rows.Select(r => r.Experiment)) ||
            !context.Acquisitions.Select(a => a.BSi).SequenceEqual(study.BSi) ||
            context.Acquisitions.Where((a, i) => a.TemperatureK != study.Rows[i].TemperatureK ||
                a.BigDeltaSeconds != study.Rows[i].DeltaSeconds ||
                a.PulseProgram != study.Rows[i].Sequence).Any() ||
            context.InputHashes.Any(input => !study.Inputs.Any(original =>
                Path.GetFullPath(original.Path).Equals(input.Path, StringComparison.OrdinalIgnoreCase) &&
                original.Sha256 == input.Sha256)))
            throw new InvalidDataException("The Prime acquisition does not match the actual shared encoding, timing and raw hashes; no reference factor is transferred.");
        return context;
    }

    public static ReferenceFactorTransferSource[] ReadArchivedSources(string path, string actor, CancellationToken ct = default)
    {
        path = Path.GetFullPath(path);
        ct.ThrowIfCancellationRequested();
        // The artifact hash is taken before parsing. ReadSessionSources compares against it at the
        // end, which detects a file replaced during the read.
        string artifact = TraceabilityService.ComputeFileSha256(path);
        // This parse only inspects the Schema property. A missing property or any other value
        // falls through to session deserialization.
        using var probe = JsonDocument.Parse(File.ReadAllText(path));
        if (probe.RootElement.TryGetProperty("Schema", out var schemaElement) &&
            schemaElement.GetString() == "pelbetor.prime.local-ttms-reference-archive.v1")
            return [PrimeTtmsReferenceArchives.Source(path, actor, ct)];
        var session = JsonSerializer.Deserialize<PrimeSession>(File.ReadAllText(path), PrimeJson.Options) ??
            throw new InvalidDataException("Empty Prime source archive.");
        if (session.Schema != "pelbetor.prime.session.v1" || session.Study is null)
            throw new InvalidDataException("Select a saved Prime session with a confirmed local TTMS result.");
        // requireSource is true here, so a session that yields no source throws instead of
        // returning an empty array.
        return ReadSessionSources(session, path, artifact, actor, true, ct);
    }

    public static ReferenceFactorTransferSource[] ReadArchivedBatchSources(string path, string actor, CancellationToken ct = default)
    {
        path = Path.GetFullPath(path);
        ct.ThrowIfCancellationRequested();
        string artifact = TraceabilityService.ComputeFileSha256(path);
        var batch = JsonSerializer.Deserialize<PrimeBatchDocument>(File.ReadAllText(path), PrimeJson.Options) ??
            throw new InvalidDataException("Empty Prime batch source archive.");
        PrimeBatchDocuments.Validate(batch);
        // Sources from linked reference archives are added first, so they win the de-duplication
        // below over identical session-derived sources.
        var sources = new List<ReferenceFactorTransferSource>(PrimeTtmsReferenceArchives.LinkedSources(
            batch.ReferenceSourceArchives, actor, ct));
        foreach (var entry in batch.Entries.Where(e => e.State == "completed" && e.Session is not null)) {
            ct.ThrowIfCancellationRequested();
            // requireSource is false, so a completed entry without a usable TTMS calibration adds
            // nothing and raises no error. Every entry passes the batch file's own hash, so map
            // candidates across entries share one artifact-derived id.
            sources.AddRange(ReadSessionSources(entry.Session!, path, artifact, actor, false, ct));
        }
        if (TraceabilityService.ComputeFileSha256(path) != artifact)
            throw new IOException("Source batch changed during read-only reference review.");
        // Sources are de-duplicated by a hash of context hash, revision id, evidence hash and
        // factor. The first occurrence is kept.
        return [.. sources.GroupBy(s => ScientificReliability.Hash(new {
            s.Context.ContextSha256, s.SourceRevisionId, s.Evidence.EvidenceSha256, s.ReferenceFactor
        })).Select(g => g.First())];
    }

    private static ReferenceFactorTransferSource[] ReadSessionSources(
        PrimeSession session, string path, string hash, string actor, bool requireSource,
        CancellationToken ct)
    {
        session.Validate();
        var study = session.Study ?? throw new InvalidDataException("Source session has no actual acquisition.");
        // Distribution candidates keep their own ids. The map has none, so its id is derived from
        // the archive hash.
        var candidates = new List<(Guid Id, string Kind, CalibrationResult? Result, CalibrationSettings? Settings)>();
        foreach (var distribution in session.Distributions)
            candidates.Add((distribution.Id, "distribution-id", distribution.Calibration, distribution.CalibrationSettings));
        if (session.Map is { } map)
            candidates.Add((ArtifactRevisionId(hash), "artifact-derived", map.Calibration, map.Options.Calibration));
        var sources = new List<ReferenceFactorTransferSource>(PrimeTtmsReferenceArchives.LinkedSources(
            session.ReferenceSourceArchives, actor, ct));
        // Candidates with equal result and settings hashes collapse to the first, which is a
        // distribution before the map. The same calibration stored in both places therefore gives
        // one source.
        foreach (var a in candidates.GroupBy(c => PrimeJson.Hash(new { c.Result, c.Settings })).Select(g => g.First()))
        {
            ct.ThrowIfCancellationRequested();
            var result = a.Result; var settings = a.Settings;
            // These are silent skips. They cover a missing result or settings, a result or
            // settings already carrying a transfer (so transfers never chain), local references
            // turned off, or anything other than exactly one reference.
            if (result is null || settings is null || result.ReferenceFactorTransfer is not null ||
                settings.ReferenceFactorTransfer is not null || !settings.UseInternalReferences ||
                result.References.Length != 1)
                continue;
            var reference = result.References[0];
            // SingleOrDefault throws if more than one enabled "ttms-lab" entry has the reference's
            // name.
            var configured = settings.References.SingleOrDefault(r => r.Enabled &&
                r.CatalogueId == "ttms-lab" && r.Name == reference.Name);
            // The definition must be reviewed, have a radius, and be fingerprinted against this
            // study. It must carry extraction evidence with either a point or a manual selection;
            // otherwise the candidate is skipped.
            if (configured?.Reviewed != true || configured.RadiusAngstrom is not { } radius || configured.SourceFingerprint != study.Fingerprint ||
                reference.ExtractionEvidence is not { } extraction ||
                (extraction.PointSelection is null && extraction.ManualSelection is null))
                continue;
            // From here a candidate has passed the filters, so any inconsistency throws rather
            // than skips. The SelectedRows return value is discarded.
            result.Validate();
            ReferenceFactorTransfer.SelectedRows(extraction);
            // Passing settings puts the enabled local references into the captured context.
            var context = CaptureContext(study, settings, ct);
            // Three hashes must agree: the recorded review hash, the configured extraction, and
            // the spec of the applied evidence.
            if (configured.Extraction is null || configured.ExtractionReviewSha256 !=
                    ScientificReliability.Hash(configured.Extraction) ||
                ScientificReliability.Hash(configured.Extraction) !=
                    ScientificReliability.Hash(extraction.Spec))
                throw new InvalidDataException("The archived TTMS definition and applied local evidence differ.");
            var viscosity = SolventViscosity.Resolve(study, settings);
            if (!viscosity.ViscosityReviewed)
                throw new InvalidDataException("The source TTMS viscosity convention was not explicitly reviewed.");
            // ReferenceCI95 is 1.96 times the factor times the relative standard error of D. For
            // example, a factor of 1.02, a standard error of 0.01e-9 and a measured D of 1.0e-9
            // give 1.96 × 1.02 × 0.01 ≈ 0.020.
            var request = new ReferenceFactorSourceRequest
            {
                Label = "TTMS",
                RadiusAngstrom = radius,
                ExpectedD = reference.ExpectedD,
                ReferenceFactor = result.ReferenceFactor,
                ReferenceCI95 = 1.96 * result.ReferenceFactor * extraction.DStandardError / extraction.MeasuredD,
                ViscosityPaS = viscosity.ViscosityAtAcquisitionPas,
                IdentityEvidence = configured.Evidence,
                SourceRevisionId = a.Id,
                SourceRevisionKind = a.Kind,
                SourceArtifact = new ReferenceInputHash(path, hash),
                Actor = actor
            };
            sources.Add(ReferenceFactorTransfer.CaptureSource(
                context, extraction, request, replayOriginalFiles: true, ct));
        }
        // In a batch this runs once per completed entry, so a change is caught before the next
        // entry is read.
        if (TraceabilityService.ComputeFileSha256(path) != hash)
            throw new IOException("Source archive changed during read-only transfer review.");
        if (requireSource && sources.Count == 0) throw new InvalidOperationException(UiText.Language == "es"
            ? "La revisión no contiene un factor TTMS local confirmado y archivado con selección automática aceptada o manual confirmada, identidad/Rh y viscosidad. Una candidata o un factor ya transferido no puede usarse como origen."
            : "The revision contains no archived confirmed local TTMS factor with accepted automatic or confirmed manual points, identity/Rh and viscosity. A candidate or already transferred factor cannot be a source.");
        return [.. sources];
    }

    public static CalibrationSettings PrepareTarget(
        CalibrationSettings original, ReferenceFactorTransferDecision decision)
    {
        // The decision is validated before local references are checked. The original settings are
        // never modified; only the clone is returned.
        decision.Validate();
        if (original.UseInternalReferences)
            throw new InvalidOperationException(UiText.Language == "es"
                ? "Desactive expresamente los patrones locales antes de preparar un factor transferido; las definiciones se conservan."
                : "Explicitly disable local references before preparing a transferred factor; definitions are retained.");
        var target = PrimeJson.Clone(original);
        // The reference-free choice is cleared because ValidateRecordedCalibrationCore rejects
        // settings that carry both a transfer and a reference-free decision.
        target.ReferenceFreeDecision = null;
        target.ReferenceFactorTransfer = PrimeJson.Clone(decision);
        return target;
    }

    public static void ValidateArchivedTarget(PrimeStudy study, ReferenceFactorTransferDecision decision) =>
        ValidateArchivedTargetCore(study, decision, true);

    public static void ValidateArchivedTargetArchive(PrimeStudy study, ReferenceFactorTransferDecision decision) =>
        ValidateArchivedTargetCore(study, decision, false);

    private static void ValidateArchivedTargetCore(PrimeStudy study,
        ReferenceFactorTransferDecision decision, bool replayReferencePolicy)
    {
        if (replayReferencePolicy)
            decision.Validate();
        else
            decision.ValidateArchive();
        var target = decision.Target;
        // This applies the same exclusions as CaptureContext. The data root is compared as a full,
        // trimmed path ignoring case. Every row must also match the target's nucleus and
        // normalized solvent, which CaptureContext does not compare.
        if (study.Synthetic || study.GradientCalibration is not null || study.Alignment is not null ||
            study.AlignmentShiftsPpm is not null ||
            !Path.GetFullPath(study.Root).TrimEnd('\\', '/').Equals(target.DataRoot, StringComparison.OrdinalIgnoreCase) ||
            study.SourceProcessNumber != target.ProcessNumber ||
            SampleIdentity(study) != target.SampleIdentity ||
            !study.Rows.Select(r => r.Experiment).SequenceEqual(target.ExperimentNumbers) ||
            !study.BSi.SequenceEqual(target.Acquisitions.Select(a => a.BSi)) ||
            study.Rows.Where((r, i) => r.TemperatureK != target.Acquisitions[i].TemperatureK ||
                r.Sequence != target.Acquisitions[i].PulseProgram ||
                r.DeltaSeconds != target.Acquisitions[i].BigDeltaSeconds ||
                r.Nucleus != target.Nucleus ||
                InternalReferenceCatalogue.NormalizeSolvent(r.Solvent) != target.Solvent).Any() ||
            target.InputHashes.Any(input => !study.Inputs.Any(original =>
                Path.GetFullPath(original.Path).Equals(input.Path, StringComparison.OrdinalIgnoreCase) &&
                original.Sha256 == input.Sha256)))
            throw new InvalidDataException("The stored transferred factor belongs to another target acquisition, encoding or original-file set.");
    }

    public static void ValidateRecordedCalibration(
        PrimeStudy study, CalibrationResult result, CalibrationSettings? settings = null) =>
        ValidateRecordedCalibrationCore(study, result, settings, true);

    public static void ValidateRecordedCalibrationArchive(
        PrimeStudy study, CalibrationResult result, CalibrationSettings? settings = null) =>
        ValidateRecordedCalibrationCore(study, result, settings, false);

    private static void ValidateRecordedCalibrationCore(
        PrimeStudy study, CalibrationResult result, CalibrationSettings? settings, bool replayReferencePolicy)
    {
        // A reference-free result requires that the settings, when given, use no local references,
        // carry no transfer, and hold the same reference-free decision by hash.
        if (result.ReferenceFreeDecision is { } referenceFree)
        {
            referenceFree.Validate(study);
            if (settings is not null && (settings.UseInternalReferences ||
                    settings.ReferenceFactorTransfer is not null ||
                    PrimeJson.Hash(settings.ReferenceFreeDecision) != PrimeJson.Hash(referenceFree)))
                throw new InvalidDataException("The saved reference-free choice differs from its result recipe.");
        }
        // The method returns early when neither result nor settings carries a transfer. A transfer
        // present only in the settings reaches the null check below and throws.
        if (result.ReferenceFactorTransfer is null && settings?.ReferenceFactorTransfer is null)
            return;
        if (replayReferencePolicy)
            result.Validate();
        else
            result.ValidateArchive();
        var decision = result.ReferenceFactorTransfer;
        // When settings are given, they must have local references off and carry a decision with
        // the same DecisionSha256.
        if (decision is null || settings is not null && (settings.UseInternalReferences ||
            settings.ReferenceFactorTransfer?.DecisionSha256 != decision.DecisionSha256))
            throw new InvalidDataException("The saved transfer decision differs between the calculation recipe and its calibrated result.");
        ValidateArchivedTargetCore(study, decision, replayReferencePolicy);
        // The resolved settings are discarded; the call is kept only because it throws on a stale
        // binding.
        if (settings?.ReferenceTransferTargetMediumReview is not null)
            ResolveTargetMediumBindingCore(study, settings, replayReferencePolicy);
    }

    public static PrimeTransferTargetMediumReview? CaptureTargetMediumReview(
        PrimeStudy priorStudy, CalibrationSettings settings,
        ReferenceFactorTransferDecision decision, string parentSessionSha256)
    {
        // Without a viscosity model there is no medium to bind, so no review is captured.
        if (settings.ViscosityModel is null) return null;
        ValidateArchivedTarget(priorStudy, decision);
        var fingerprint = priorStudy.Fingerprint;
        // The parent session hash must be exactly 64 hex characters in either case. The viscosity
        // review must be fingerprinted against the prior study.
        if (!settings.ViscosityReviewed || settings.ViscosityReviewFingerprint != fingerprint ||
            parentSessionSha256.Length != 64 || !parentSessionSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The destination's existing medium review is not bound to its actual archived study and parent session.");
        // BoundStudyFingerprint starts empty. ResolveTargetMediumBindingCore fills it on first
        // use.
        return new PrimeTransferTargetMediumReview("prime.transfer-target-own-medium-v1",
            decision.Target.ContextSha256, fingerprint, parentSessionSha256,
            MediumRecipeHash(settings), "");
    }

    public static CalibrationSettings ResolveTargetMediumBinding(PrimeStudy study, CalibrationSettings original) =>
        ResolveTargetMediumBindingCore(study, original, true);

    public static CalibrationSettings ResolveTargetMediumBindingArchive(PrimeStudy study, CalibrationSettings original) =>
        ResolveTargetMediumBindingCore(study, original, false);

    private static CalibrationSettings ResolveTargetMediumBindingCore(
        PrimeStudy study, CalibrationSettings original, bool replayReferencePolicy)
    {
        // The method always works on a clone. Without a binding, the clone is returned unchanged.
        var resolved = PrimeJson.Clone(original);
        if (original.ReferenceTransferTargetMediumReview is not { } binding) return resolved;
        var decision = original.ReferenceFactorTransfer ?? throw new InvalidDataException(
            "A target-medium transfer binding needs its explicit transfer decision.");
        ValidateArchivedTargetCore(study, decision, replayReferencePolicy);
        // The viscosity fingerprint may equal either the reviewed study or the study last bound.
        // Suppose a review is captured on study A and resolved on study B: A matches the reviewed
        // fingerprint, so the result is rebound to B. A later resolve with fingerprint B passes
        // through the bound branch, because the bound fingerprint is now B.
        if (binding.Protocol != "prime.transfer-target-own-medium-v1" ||
            binding.TargetContextSha256 != decision.Target.ContextSha256 ||
            (original.ViscosityReviewFingerprint != binding.ReviewedStudyFingerprint &&
             (string.IsNullOrEmpty(binding.BoundStudyFingerprint) ||
              original.ViscosityReviewFingerprint != binding.BoundStudyFingerprint)) ||
            binding.ParentSessionSha256.Length != 64 ||
            !binding.ParentSessionSha256.All(Uri.IsHexDigit) ||
            binding.MediumRecipeSha256 != MediumRecipeHash(original))
            throw new InvalidDataException("The destination's own archived medium review changed; review it explicitly instead of rebinding stale settings.");
        // Rebinding only changes fingerprints. MediumRecipeHash leaves out the fingerprint, so the
        // recipe hash stays valid across studies.
        resolved.ViscosityReviewFingerprint = study.Fingerprint;
        resolved.ReferenceTransferTargetMediumReview = binding with { BoundStudyFingerprint = study.Fingerprint };
        return resolved;
    }

    /// <summary>
    /// Only these five viscosity fields are hashed. Changing any of them invalidates existing
    /// target-medium bindings.
    /// </summary>
    private static string MediumRecipeHash(CalibrationSettings s) => PrimeJson.Hash(new
    {
        s.ViscosityModel,
        s.ViscosityReviewed,
        s.ViscosityReferenceTemperatureK,
        s.ViscosityEvidence,
        s.ViscosityReviewNote
    });

    /// <summary>Describes each distinct transfer decision in a Prime session.</summary>
    public static string[] ReportDescriptions(PrimeSession session, string language)
    {
        // Calibrations are gathered in this order: map, peak, peaks, distributions, linear fits. A
        // missing LinearFits list counts as empty.
        var results = new List<CalibrationResult>();
        if (session.Map is { } map) results.Add(map.Calibration);
        if (session.Peak is { } peak) results.Add(peak.Calibration);
        results.AddRange(session.Peaks.Select(p => p.Calibration));
        results.AddRange(session.Distributions.Select(d => d.Calibration));
        results.AddRange((session.LinearFits ?? []).Select(l => l.Calibration));
        // Grouping by decision hash describes a decision once even when several results share it,
        // in order of first appearance. Any language other than "es" gets English provenance.
        return results
            .Where(c => c.ReferenceFactorTransfer is not null)
            .Select(c => c.ReferenceFactorTransfer!)
            .GroupBy(d => d.DecisionSha256)
            .Select(g =>
            {
                var d = g.First();
                var s = d.Source;
                return ReferenceFactorTransfer.Describe(d, language) +
                    (language == "es"
                        ? $"\nProcedencia archivada: revisión {s.SourceRevisionKind} · {s.SourceRevisionId}; SHA256 del archivo origen {s.SourceArtifact.Sha256}; SHA256 de la decisión {d.DecisionSha256}."
                        : $"\nArchived provenance: revision {s.SourceRevisionKind} · {s.SourceRevisionId}; source artifact SHA256 {s.SourceArtifact.Sha256}; decision SHA256 {d.DecisionSha256}.");
            })
            .ToArray();
    }

    public static Guid ArtifactRevisionId(string artifactSha256)
    {
        // The hex check accepts either letter case, as does FromHexString.
        if (artifactSha256.Length != 64 || !artifactSha256.All(Uri.IsHexDigit))
            throw new ArgumentException("An exact archived artifact hash is required.");
        // The first 32 hex characters give 16 bytes. The Guid byte-array constructor reads its
        // first three fields little-endian, so the Guid's text form does not repeat that prefix in
        // order.
        return new(Convert.FromHexString(artifactSha256[..32]));
    }
}
