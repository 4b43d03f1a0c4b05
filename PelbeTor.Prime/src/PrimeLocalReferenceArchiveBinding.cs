/*
 * Checks that a pinned TTMS reference archive matches a study and its single local reference, and
 * uses it to fork a pending batch revision. Bind works on a clone of the request. It verifies the
 * pinned input hashes and reads the archive. It requires exactly one internal reference, with no
 * transfer and no reference-free mode. It then compares the recipe, capture context, experiment
 * numbers, BSi values and input hashes with the archive before rebinding the reference to the
 * current study. ForkPending confirms that the in-memory batch equals the saved parent file, runs
 * Bind as a gate, and returns a new pending copy.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core;
using DiffusionInversion;

namespace PelbeTor.Prime;

/// <summary>
/// Replaceable explicit linkage from an original specimen to its own complete
/// PPM/TTMS acceptance. The input bytes are pinned; nothing is discovered by a
/// path, timestamp, disclosure, TMA or neighbouring acquisition convention.
/// </summary>
public static class PrimeLocalReferenceArchiveBinding
{
    /// <summary>
    /// Returns the Spanish text only when UiText.Language is exactly "es"; any other value gives
    /// English.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    public static PrimeMapOptions Bind(
        PrimeStudy study,
        PrimeMapOptions request,
        ReferenceInputHash archivePin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(study);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(archivePin);
        ct.ThrowIfCancellationRequested();
        request.Validate();
        PrimeTtmsReferenceArchives.ValidateLinks([archivePin]);
        // Hashes the pinned inputs before anything is read, so the archive parsed next is the one
        // the pin describes.
        SharedReferenceAttenuation.VerifyInputs([archivePin], ct);

        var archive = PrimeTtmsReferenceArchives.Read(archivePin.Path, ct);
        // All later changes, including the fingerprint swaps, touch only this clone; the caller's
        // request stays as passed.
        var options = PrimeJson.Clone(request);
        var cal = options.Calibration;
        if (!cal.UseInternalReferences || cal.ReferenceFactorTransfer is not null ||
            cal.ReferenceFreeDecision is not null || cal.References.Count != 1)
        {
            throw new InvalidDataException(L("El archivo local explícito requiere sólo su TTMS local, no transferencia ni modo sin referencia.",
                "The explicit local archive requires only its local TTMS, not transfer or reference-free mode."));
        }
        var binding = cal.References.Single();
        // Accepts a reference still tied to the archived study or one already rebound to this
        // acquisition, so Bind can run again on its own output.
        if (binding.SourceFingerprint != archive.StudyFingerprint &&
            binding.SourceFingerprint != study.Fingerprint)
        {
            throw new InvalidDataException(L("La referencia no pertenece a la revisión local archivada ni a esta adquisición; no se borra su vínculo.",
                "The reference belongs to neither the archived local revision nor this acquisition; its binding is not erased."));
        }
        // Sets the archived fingerprint so the hash below compares the recipe as it was archived.
        // Without this, a binding already rebound to this study would differ only by its
        // fingerprint.
        binding.SourceFingerprint = archive.StudyFingerprint;
        // The recipe, not only its fingerprint, must match what the scientist reviewed in full.
        if (PrimeJson.Hash(cal) != PrimeJson.Hash(archive.SourceSettings))
        {
            throw new InvalidDataException(L("La receta/definición local cambió después del archivo: revise y archive una referencia nueva; no se actualiza la aceptación en silencio.",
                "The local recipe/definition changed after archiving: review and archive a new reference; acceptance is not silently updated."));
        }

        var ctx = PrimeReferenceFactorTransfers.CaptureContext(study, cal, ct);
        var evidence = archive.Calibration.References.Single().ExtractionEvidence;
        // Every test must hold: same context hash, same experiment order in the study rows,
        // identical BSi arrays, archived experiments equal to the captured ones, and matching
        // combined input hashes.
        if (ctx.ContextSha256 != archive.Context.ContextSha256 ||
            !study.Rows.Select(r => r.Experiment).SequenceEqual(archive.Context.ExperimentNumbers) ||
            !study.BSi.AsSpan().SequenceEqual(evidence.BSi) ||
            !evidence.Experiments.AsSpan().SequenceEqual(ctx.ExperimentNumbers) ||
            SharedReferenceAttenuation.InputHash(ctx.InputHashes) != SharedReferenceAttenuation.InputHash(evidence.InputHashes))
        {
            throw new InvalidDataException(L("El archivo TTMS sólo corresponde a sus originales, 23 observaciones/codificación, tiempos y temperatura propios. No se enlaza a otra rampa o datos cambiados.",
                "The TTMS archive belongs only to its own originals, observations/encoding, timings and temperature. It is not linked to another ramp or changed data."));
        }
        // Re-certify the archived rows themselves, not just their hashes.
        _ = ReferenceFactorTransfer.SelectedRows(evidence);
        // The reference points at this study only after every check passes; a throw above leaves
        // only the discarded clone altered.
        binding.SourceFingerprint = study.Fingerprint;
        // Repeating these checks catches pinned inputs or originals that changed while the
        // comparisons ran.
        SharedReferenceAttenuation.VerifyInputs([archivePin], ct);
        study.VerifyOriginals(ct);
        return options;
    }

    /// <summary>Fork a pending batch (never a completed/exported/canceled one) only with an
    /// explicit reviewed archive; the original remains unchanged.</summary>
    public static PrimeBatchDocument ForkPending(
        PrimeBatchDocument original, string parentFile, string entryId, ReferenceInputHash archivePin,
        string actor, string reason, bool acknowledged,
        CancellationToken ct = default)
    {
        // The 15-character minimum applies after trimming, while the 4000 limit counts the raw
        // length. Example: a 14-character reason padded with spaces is rejected.
        if (!acknowledged || string.IsNullOrWhiteSpace(actor) || actor.Length > 256 ||
            string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 15 || reason.Length > 4000)
        {
            throw new InvalidOperationException("An explicit local-reference revision acknowledgement, author and traceable reason are required.");
        }

        ct.ThrowIfCancellationRequested();
        PrimeBatchDocuments.Validate(original);
        parentFile = Path.GetFullPath(parentFile);
        // The file hash taken here is checked again before returning, so an edit to the parent
        // during the fork aborts it.
        var before = TraceabilityService.ComputeFileSha256(parentFile);
        var parent = JsonSerializer.Deserialize<PrimeBatchDocument>(File.ReadAllText(parentFile), PrimeJson.Options)
                     ?? throw new InvalidDataException("Empty parent batch.");
        // The in-memory batch must hash the same as the saved file, so the fork always descends
        // from a saved state.
        if (PrimeJson.Hash(parent) != PrimeJson.Hash(original))
        {
            throw new InvalidOperationException(L("Guarde expresamente el lote actual antes de preparar esta revisión local. El padre no se sustituye.",
                "Explicitly save the current batch before preparing this local revision. The parent is not replaced."));
        }
        // SingleOrDefault also throws if two entries share the id.
        var target = original.Entries.SingleOrDefault(e => e.Id == entryId)
            ?? throw new InvalidDataException("The local target is not in the saved parent batch.");
        if (target.ReferenceTransferParent is not null)
            throw new InvalidOperationException("A transferred entry needs a separate explicit mode review before becoming a local-reference revision.");
        SharedReferenceAttenuation.VerifyInputs([archivePin], ct);
        var archive = PrimeTtmsReferenceArchives.Read(archivePin.Path, ct);
        var sourceStudy = target.Session?.Study;
        // Without a stored session, the study is re-imported from the Bruker source that the entry
        // describes.
        var workStudy = sourceStudy is null
            ? PrimeImport.Bruker(target.Root, target.Experiments, target.ProcessNumber, target.BinPoints, null, ct)
            : PrimeJson.Clone(sourceStudy);
        var workOptions = PrimeJson.Clone(target.Options);
        // The calibration is replaced by the archived settings, so the recipe Bind checks is the
        // archived one.
        workOptions.Calibration = PrimeJson.Clone(archive.SourceSettings);
        // Called only for its checks; its returned clone is not kept, so the entry stores
        // workOptions as set above.
        Bind(workStudy, workOptions, archivePin, ct);

        // All edits from here go to a clone; neither original nor the parent file is written.
        var copy = PrimeJson.Clone(original);
        copy.Id = Guid.NewGuid().ToString("N");
        copy.CreatedUtc = copy.UpdatedUtc = DateTimeOffset.UtcNow;
        copy.Name += L(" · nueva revisión local TTMS pendiente", " · new pending local TTMS revision");
        var entry = copy.Entries.Single(e => e.Id == entryId);
        var priorEntryId = entry.Id;
        var priorSession = entry.SessionSha256;
        entry.Id = Guid.NewGuid().ToString("N");
        entry.Options = workOptions;
        // with { } creates a separate record copy, so the entry does not hold the caller's pin
        // instance.
        entry.LocalReferenceSourceArchive = archivePin with { };
        // The session, hashes, output and report are cleared because no result has been recomputed
        // for the new recipe.
        entry.Session = null;
        entry.SourceStudyFingerprint = "";
        entry.SessionSha256 = "";
        entry.State = "pending";
        entry.Selected = true;
        entry.OutputFolder = "";
        entry.ReportState = "not-requested";
        entry.ReportDetail = "";
        // Records the path back to the parent: its path, file hash, old entry id, old session
        // hash, actor and reason.
        entry.Detail = L("Nueva configuración local TTMS pendiente; ningún resultado se ha recalculado. Padre conservado: ", "New pending local TTMS recipe; no result has been recalculated. Retained parent: ") +
            $"{parentFile}; SHA256={before}; entry={priorEntryId}; previousSessionSHA256={priorSession}; actor={actor.Trim()}; reason={reason.Trim()}";
        copy.ReferenceSourceArchives ??= [];
        // The pin is added once per path-and-hash pair, so forking again with the same archive
        // adds no duplicate.
        if (!copy.ReferenceSourceArchives.Any(p => p.Path == archivePin.Path && p.Sha256 == archivePin.Sha256))
            copy.ReferenceSourceArchives.Add(archivePin with { });
        copy.State = "pending";
        copy.ReportState = "not-requested";
        copy.ReportFolder = "";
        copy.ReportDetail = "";
        copy.SelectedEntryId = entry.Id;

        if (TraceabilityService.ComputeFileSha256(parentFile) != before)
            throw new IOException("Parent batch changed during local-reference preparation.");
        SharedReferenceAttenuation.VerifyInputs([archivePin], ct);
        // Validates the whole copy before it is returned to the caller.
        PrimeBatchDocuments.Validate(copy);
        return copy;
    }
}
