/*
 * Builds and checks auditable reference-free revisions of a saved batch. WithoutReferences first
 * confirms that the in-memory batch matches the file at parentPath. It then clones the batch under
 * a new id and, for each chosen entry, gives the entry a new id and passes its options through
 * WithoutReference. WithoutReference records a PrimeReferenceFreeDecision tied to the study's
 * root, process number, experiments and original-content hash, and switches internal references
 * off. The internal Validate re-checks the recorded provenance: parent identity, hashes, UTC
 * confirmation, and that each new entry still has references off.
 */
using System.IO;
using System.Text.Json;
using PelbeTor.Core;
namespace PelbeTor.Prime;
/// <summary>Immutable provenance of a reference-free revision and the entries it replaced.</summary>
public sealed record PrimeReferenceFreeRevision(string ParentBatchId, ReferenceInputHash ParentFile, string ParentSnapshotSha256, DateTimeOffset ConfirmedUtc, string Actor, string Reason, bool Acknowledged, PrimeReferenceFreeTarget[] Targets);
/// <summary>Explicit scientific choice: no primary references, fRef=1, retaining target-specific temperature correction.</summary>
public sealed record PrimeReferenceFreeDecision(string DataRoot, int ProcessNumber, int[] Experiments, string OriginalContentSha256, DateTimeOffset ConfirmedUtc, string Actor, string Reason, bool Acknowledged)
{
    /// <summary>Validate the immutable decision and its original dataset when supplied.</summary>
    public void Validate(PrimeStudy? study = null)
    {
        // The reason needs at least 15 characters after trimming and at most 4000 raw, and
        // ConfirmedUtc must carry a zero offset. Experiments needs at least three distinct values,
        // so [10,11,12] passes while [10,10,11] fails the Distinct count.
        if (!Path.IsPathFullyQualified(DataRoot) || ProcessNumber < 1 || Experiments.Length < 3 || Experiments.Distinct().Count() != Experiments.Length || OriginalContentSha256.Length != 64 || !OriginalContentSha256.All(Uri.IsHexDigit) || ConfirmedUtc == default || ConfirmedUtc.Offset != TimeSpan.Zero || !Acknowledged || Reason.Trim().Length < 15 || Reason.Length > 4000 || string.IsNullOrWhiteSpace(Actor)) throw new InvalidDataException("Incomplete explicit reference-free choice.");
        // Without a study only the decision's own fields are checked, so a stored decision can be
        // validated without re-importing data.
        if (study is null) return;
        // The study root is made absolute and stripped of trailing separators before an ordinal
        // case-insensitive compare, matching how WithoutReference builds DataRoot. Experiments
        // must match in the same order, not merely as a set.
        if (!Path.GetFullPath(study.Root).TrimEnd('\\', '/').Equals(DataRoot, StringComparison.OrdinalIgnoreCase) || study.SourceProcessNumber != ProcessNumber || !study.Rows.Select(r => r.Experiment).SequenceEqual(Experiments) || PrimeScientificReviewSource.OriginalContentHash(study) != OriginalContentSha256) throw new InvalidDataException("The reference-free choice belongs to another acquisition or original input set.");
    }
    /// <summary>Describe the choice in the requested language.</summary>
    public string Describe(string language) => language == "es"
        ? $"Decisión explícita SIN PATRÓN INTERNO; fRef=1. Motivo: {Reason}. Autor: {Actor}; UTC: {ConfirmedUtc:O}. La corrección térmica propia se conserva por separado."
        : $"Explicit WITHOUT INTERNAL STANDARD choice; fRef=1. Reason: {Reason}. Author: {Actor}; UTC: {ConfirmedUtc:O}. The target's own temperature correction remains separate.";
}
/// <summary>Create auditable reference-free child batches.</summary>
public static class PrimeReferenceResolutionBatch
{
    /// <summary>Create an explicit reference-free revision of the saved batch for the chosen entries.</summary>
    public static PrimeBatchDocument WithoutReferences(PrimeBatchDocument original, string parentPath, IReadOnlyList<string> targetIds, string reason, string actor, bool acknowledged, CancellationToken ct = default)
    {
        // Cancellation is checked once before any file access and again inside the per-target
        // loop.
        ct.ThrowIfCancellationRequested();
        PrimeBatchDocuments.Validate(original);
        // Duplicate target ids are rejected here, so later each id maps to exactly one entry and
        // one PrimeReferenceFreeTarget.
        if (!acknowledged || string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 15 || reason.Length > 4000 || string.IsNullOrWhiteSpace(actor) || targetIds.Count == 0 || targetIds.Distinct().Count() != targetIds.Count) throw new InvalidOperationException("Explicit destinations, acknowledgement, author and a reason of at least 15 characters are required.");
        parentPath = Path.GetFullPath(parentPath);
        // The file hash is taken before the content comparison and re-taken at the end, bracketing
        // all the work on this file.
        string parentFileHash = TraceabilityService.ComputeFileSha256(parentPath);
        // The saved file is deserialized and its PrimeJson hash compared with that of original, so
        // unsaved edits block the revision. A file that deserializes to null throws instead.
        if (PrimeJson.Hash(JsonSerializer.Deserialize<PrimeBatchDocument>(File.ReadAllText(parentPath), PrimeJson.Options) ?? throw new InvalidDataException("Empty saved batch.")) != PrimeJson.Hash(original)) throw new InvalidOperationException(UiText.Language == "es" ? "Guarde expresamente el lote antes de crear una revisión sin patrón." : "Explicitly save the batch before creating a reference-free revision.");
        // The new batch gets a fresh N-format GUID, which the provenance check later requires to
        // differ from the parent id.
        PrimeBatchDocument returned = PrimeJson.Clone(original); returned.Id = Guid.NewGuid().ToString("N"); returned.CreatedUtc = returned.UpdatedUtc = DateTimeOffset.UtcNow; returned.Name += UiText.Language == "es" ? " · revisión sin patrón interno" : " · reference-free revision";
        var targets = new List<PrimeReferenceFreeTarget>();
        foreach (string id in targetIds)
        {
            ct.ThrowIfCancellationRequested();
            // The lookup uses the original id, and ids are replaced one at a time. Later targets
            // are still found because fresh GUIDs do not match any remaining original id.
            PrimeBatchEntry entry = returned.Entries.SingleOrDefault(e => e.Id == id) ?? throw new InvalidDataException("Destination is not in the source batch.");
            // The old id and session hash are captured here, before the entry's id changes and its
            // SessionSha256 is blanked below.
            targets.Add(new(entry.Id, Guid.NewGuid().ToString("N"), entry.SessionSha256));
            entry.Id = targets[^1].NewEntryId;
            // The study comes from the saved session when present. Otherwise it is imported again
            // from the entry's root, experiments, process number and bin points, honouring ct.
            PrimeStudy study = entry.Session?.Study ?? PrimeImport.Bruker(entry.Root, entry.Experiments, entry.ProcessNumber, entry.BinPoints, null, ct);
            entry.Options = WithoutReference(entry.Options, study, reason, actor, acknowledged);
            // Session, output folder, fingerprint and session hash are cleared and the entry is
            // set to pending, so the child carries definitions but no results from the parent.
            entry.LocalReferenceSourceArchive = null; entry.Session = null; entry.State = "pending"; entry.Selected = true; entry.OutputFolder = entry.SourceStudyFingerprint = entry.SessionSha256 = "";
            entry.ReferenceTransferParent = null;
            entry.ReportState = "not-requested";
            entry.ReportDetail = "";
            entry.Detail = UiText.Language == "es" ? "Decisión explícita sin patrón interno: fRef=1, corrección térmica propia conservada. Definiciones y resultados anteriores permanecen en el lote origen." : "Explicit reference-free decision: fRef=1; own temperature correction retained. Definitions and prior results remain in the source batch.";
        }
        returned.ReferenceFreeRevision = new(original.Id, new ReferenceInputHash(parentPath, parentFileHash), PrimeJson.Hash(original), DateTimeOffset.UtcNow, actor.Trim(), reason.Trim(), true, targets.ToArray()); returned.State = "pending";
        returned.ReportState = "not-requested";
        returned.ReportFolder = returned.ReportDetail = "";
        // targets has at least one element because an empty targetIds list was rejected earlier.
        returned.SelectedEntryId = targets[0].NewEntryId;
        if (TraceabilityService.ComputeFileSha256(parentPath) != parentFileHash) throw new IOException("Source batch changed during reference-free preparation.");
        PrimeBatchDocuments.Validate(returned);
        return returned;
    }
    /// <summary>Build the explicit reference-free request; any transferred factors and target medium review are cleared.</summary>
    public static PrimeMapOptions WithoutReference(PrimeMapOptions request, PrimeStudy study, string reason, string actor, bool acknowledged)
    {
        // The study's originals are verified before their content hash is written into the
        // decision.
        study.VerifyOriginals();
        var decision = new PrimeReferenceFreeDecision(Path.GetFullPath(study.Root).TrimEnd('\\', '/'), study.SourceProcessNumber, [.. study.Rows.Select(r => r.Experiment)], PrimeScientificReviewSource.OriginalContentHash(study), DateTimeOffset.UtcNow, actor.Trim(), reason.Trim(), acknowledged);
        // The decision is validated against the same study it was built from, catching an
        // incomplete reason, actor or experiment list before the options change.
        decision.Validate(study);
        // Changes are made to the PrimeJson.Clone result, not to request.
        PrimeMapOptions returned = PrimeJson.Clone(request);
        returned.Calibration.UseInternalReferences=false; returned.Calibration.ReferenceFactorTransfer=null; returned.Calibration.ReferenceTransferTargetMediumReview=null; returned.Calibration.ReferenceFreeDecision=decision;
        return returned;
    }
    /// <summary>
    /// A document without ReferenceFreeRevision passes unchecked. Otherwise the parent must be
    /// another N-format GUID, with 64-hex file and snapshot hashes and unique new entry ids.
    /// </summary>
    internal static void Validate(PrimeBatchDocument document)
    {
        static bool IsHash(string s) => s.Length == 64 && s.All(Uri.IsHexDigit);
        PrimeReferenceFreeRevision? r = document.ReferenceFreeRevision;
        if (r is null) return;
        if (!Guid.TryParseExact(r.ParentBatchId, "N", out _) || r.ParentBatchId == document.Id || !Path.IsPathFullyQualified(r.ParentFile.Path) || !IsHash(r.ParentFile.Sha256) || !IsHash(r.ParentSnapshotSha256) || r.ConfirmedUtc == default || r.ConfirmedUtc.Offset != TimeSpan.Zero || !r.Acknowledged || r.Reason.Trim().Length < 15 || string.IsNullOrWhiteSpace(r.Actor) || r.Targets.Length == 0 || r.Targets.Select(t => t.NewEntryId).Distinct().Count() != r.Targets.Length) throw new InvalidDataException("Incomplete explicit reference-free revision provenance.");
        foreach (PrimeReferenceFreeTarget target in r.Targets)
        {
            PrimeBatchEntry entry = document.Entries.SingleOrDefault(e => e.Id == target.NewEntryId) ?? throw new InvalidDataException("Reference-free destination is missing.");
            // PreviousSessionSha256 may be empty, for an entry that had no session, or a 64-hex
            // hash. The && binds before the ||. Each destination must still have internal
            // references off and no factor transfer.
            if (!Guid.TryParseExact(target.PreviousEntryId, "N", out _) || target.PreviousEntryId == target.NewEntryId || target.PreviousSessionSha256.Length != 0 && !IsHash(target.PreviousSessionSha256) || entry.Options.Calibration.UseInternalReferences || entry.Options.Calibration.ReferenceFactorTransfer is not null) throw new InvalidDataException("Reference-free destination lost its explicit mode or parent identity.");
        }
    }
}
/// <summary>Immutable parent snapshot for one transferred-reference entry.</summary>
public sealed record PrimeTransferParentEntry(string EntryId, string SourceStudyFingerprint, string SessionSha256, string OutputFolder);
