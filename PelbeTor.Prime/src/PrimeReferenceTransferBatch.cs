/*
 * Makes separate revisions of saved results and checks the lineage those revisions record. Fork
 * copies a batch and, for each chosen entry, attaches an explicit factor-transfer decision, clears
 * the entry's earlier results and notes which entry and batch it came from. ValidateLineage
 * rechecks that record. RegionComponentRevision recalculates only the components of a region
 * distribution under a new Id. It stores a hash of the parent and an inversion identity that
 * Validate recomputes to show the inversion was left unchanged.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>
/// Lineage of a transfer revision: the parent batch id, the parent file path with its SHA-256, a
/// hash of the parent document, and the distinct decision hashes used by the revised entries.
/// </summary>
public sealed record PrimeTransferBatchLineage(
    string ParentBatchId, ReferenceInputHash ParentFile, string ParentSnapshotSha256,
    DateTimeOffset CreatedUtc, string[] DecisionSha256);

public static class PrimeReferenceTransferBatch
{
    /// <summary>
    /// The keys of selected are entry ids in original. The result is a new, unsaved document;
    /// original and the parent file are only read.
    /// </summary>
    public static PrimeBatchDocument Fork(PrimeBatchDocument original, string parentFile, IReadOnlyDictionary<string, ReferenceFactorTransferDecision> selected, CancellationToken ct = default)
    {
        if (selected.Count == 0) throw new InvalidOperationException("Explicitly select at least one transfer destination.");
        PrimeBatchDocuments.Validate(original);
        parentFile = Path.GetFullPath(parentFile);
        var parentSha = TraceabilityService.ComputeFileSha256(parentFile);
        var savedParent = JsonSerializer.Deserialize<PrimeBatchDocument>(File.ReadAllText(parentFile), PrimeJson.Options) ?? throw new InvalidDataException("Missing saved parent batch.");
        // The in-memory batch must hash the same as the saved file, so the lineage describes
        // exactly what is on disk.
        if (PrimeJson.Hash(savedParent) != PrimeJson.Hash(original)) throw new InvalidOperationException(UiText.Language == "es" ? "Guarde expresamente el lote actual antes de crear su revisión de transferencia; la instantánea de origen no se sustituye en silencio." : "Explicitly save the current batch before creating a transfer revision; its source snapshot is not silently replaced.");
        var clone = PrimeJson.Clone(original); clone.Id = Guid.NewGuid().ToString("N");
        clone.CreatedUtc = clone.UpdatedUtc = DateTimeOffset.UtcNow; clone.ReferenceFreeRevision = null;
        clone.Name += UiText.Language == "es" ? " · nueva revisión de transferencia fTTMS" : " · new fTTMS transfer revision";
        clone.State = "pending"; clone.ReportState = "not-requested"; clone.ReportFolder = ""; clone.ReportDetail = "";
        foreach (var pair in selected)
        {
            ct.ThrowIfCancellationRequested();
            // SingleOrDefault also throws if two entries share the id. The lookup runs against the
            // clone before any entry gets a new Id, so the key still matches.
            var target = clone.Entries.SingleOrDefault(e => e.Id == pair.Key) ?? throw new InvalidDataException("Selected transfer target is not in the saved batch.");
            pair.Value.Validate();
            // The decision must name the same acquisition as the entry. Roots are compared as full
            // paths with trailing slashes removed, ignoring case, and experiment numbers must
            // match in the same order.
            if (!Path.GetFullPath(target.Root).TrimEnd('\\','/').Equals(pair.Value.Target.DataRoot, StringComparison.OrdinalIgnoreCase) || target.ProcessNumber != pair.Value.Target.ProcessNumber || !PrimeBatchDocuments.ParseExperiments(target.Experiments).SequenceEqual(pair.Value.Target.ExperimentNumbers)) throw new InvalidDataException("The explicit transfer decision belongs to a different batch acquisition.");
            var source = original.Entries.Single(e => e.Id == pair.Key);
            // The parent's id, fingerprint, session hash and output folder are taken before the
            // target is given a new Id, so the link points to the old entry.
            target.ReferenceTransferParent = new PrimeTransferParentEntry(source.Id, source.SourceStudyFingerprint, source.SessionSha256, source.OutputFolder);
            target.Id = Guid.NewGuid().ToString("N");
            // Options are copied from the source entry, and internal references are turned off
            // before PrepareTarget applies the decision.
            target.Options = PrimeJson.Clone(source.Options); target.Options.Calibration.UseInternalReferences = false;
            target.Options.Calibration = PrimeReferenceFactorTransfers.PrepareTarget(target.Options.Calibration, pair.Value);
            target.LocalReferenceSourceArchive = null;
            if (target.Options.Calibration.ViscosityModel != null)
            {
                // With a viscosity model, the medium review is taken from the source entry's
                // archived study. A source with no session therefore cannot be transferred from
                // the batch.
                var sourceStudy = source.Session?.Study ?? throw new InvalidOperationException("A pending destination without its own archived medium review must be reviewed individually before transfer-batch calculation.");
                target.Options.Calibration.ReferenceTransferTargetMediumReview = PrimeReferenceFactorTransfers.CaptureTargetMediumReview(sourceStudy, target.Options.Calibration, pair.Value, source.SessionSha256);
            }
            // Earlier results are cleared so the entry must be recalculated. Its old result stays
            // reachable through ReferenceTransferParent.
            target.Session = null; target.SourceStudyFingerprint = ""; target.SessionSha256 = "";
            target.State = "pending"; target.Selected = true; target.OutputFolder = ""; target.ReportState = "not-requested"; target.ReportDetail = "";
            target.Detail = UiText.Language == "es" ? "Nueva configuración pendiente: fTTMS transferido explícitamente; el resultado anterior permanece en el lote de origen. No se ha calculado ni ajustado TTMS localmente." : "New pending recipe: explicitly transferred fTTMS; the previous result remains in the source batch. No calculation or target-local TTMS fit has run.";
        }
        // First throws if no pending entry has a transfer decision.
        clone.SelectedEntryId = clone.Entries.First(e => e.State == "pending" && e.Options.Calibration.ReferenceFactorTransfer != null).Id;
        clone.ReferenceTransferRevision = new PrimeTransferBatchLineage(original.Id, new ReferenceInputHash(parentFile, parentSha), PrimeJson.Hash(original), DateTimeOffset.UtcNow,
            clone.Entries.Where(e => e.ReferenceTransferParent != null).Select(e => e.Options.Calibration.ReferenceFactorTransfer!.DecisionSha256).Distinct().OrderBy(x => x).ToArray());
        if (TraceabilityService.ComputeFileSha256(parentFile) != parentSha) throw new IOException("Parent batch changed during transfer preparation.");
        PrimeBatchDocuments.Validate(clone); return clone;
    }

    /// <summary>
    /// A document with no lineage passes only if none of its entries has a transfer parent.
    /// </summary>
    internal static void ValidateLineage(PrimeBatchDocument document)
    {
        var lineage = document.ReferenceTransferRevision;
        if (lineage == null) { if (document.Entries.Any(e => e.ReferenceTransferParent != null)) throw new InvalidDataException("Transfer parent entries need their explicit new-batch lineage."); return; }
        // The parent id must be an "N"-format GUID that differs from this batch's id, which keeps
        // a revision from naming itself as its parent.
        if (lineage.ParentBatchId == document.Id || !Guid.TryParseExact(lineage.ParentBatchId, "N", out _) || !Path.IsPathFullyQualified(lineage.ParentFile.Path) ||
            !IsHash(lineage.ParentFile.Sha256) || !IsHash(lineage.ParentSnapshotSha256) || lineage.CreatedUtc == default || lineage.DecisionSha256.Length == 0 || lineage.DecisionSha256.Any(s => !IsHash(s))) throw new InvalidDataException("Transfer batch lineage is incomplete or not a separate revision.");
        foreach (var target in document.Entries.Where(e => e.ReferenceTransferParent != null))
        {
            var p = target.ReferenceTransferParent!; var decision = target.Options.Calibration.ReferenceFactorTransfer;
            // An empty parent session hash is allowed, since the source may have had no session.
            // Each target's decision hash must appear in the lineage list.
            if (!Guid.TryParseExact(p.EntryId, "N", out _) || p.EntryId == target.Id || (p.SessionSha256.Length != 0 && !IsHash(p.SessionSha256)) || decision == null ||
                !lineage.DecisionSha256.Contains(decision.DecisionSha256)) throw new InvalidDataException("A transfer target lost its preceding result identity or explicit decision.");
        }
    }
    /// <summary>
    /// True only for exactly 64 hex digits in either case. A null string is false.
    /// </summary>
    internal static bool IsHash(string s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
}
/// <summary>
/// Lineage of a component-only revision: the protocol tag, the parent result id and hash, and the
/// inversion identity kept from the parent.
/// </summary>
public sealed record RegionComponentRevisionLineage(string Protocol, Guid ParentResultId, string ParentResultSha256, string UnchangedInversionSha256, DateTimeOffset CreatedUtc);

public static class RegionComponentRevision
{
    public const string Protocol = "prime-component-only-revision-v1";
    // Identifies the inverted distribution/calibration, deliberately excluding
    // components, controls, convection interpretation and file locations.
    public static string InversionIdentity(RegionDistribution d)
    {
        var identity = PrimeJson.Hash(new
        {
            d.StudyFingerprint,d.Ppm,d.HalfWidth,d.MeasuredD,d.CalibratedD,d.MassAxis,
            d.Weights,d.BSi,d.Observed,d.Prediction,d.Residual,d.Calibration,
            d.CalibrationSettings,d.Settings,d.MassSettings,d.Engine,d.Status,d.Converged,
            d.SelectedParameter,d.ParameterName,d.Iterations,d.SolverDiagnostics,d.RelativeResidual,
            d.EdgeFraction,d.LagOneResidualCorrelation,d.AlphaSearch,d.MomentRelativeThreshold,
            d.DistributionContract,d.MolecularDistributionContract,d.ForwardModel,
            d.ForwardDiagnostics,d.SupportPreflight
        });
        // When OriginalPointExtraction is null, the identity is the plain hash. Otherwise that
        // hash is wrapped together with the extraction.
        return d.OriginalPointExtraction == null ? identity :
            PrimeJson.Hash(new { Inversion = identity, d.OriginalPointExtraction });
    }

    /// <summary>
    /// Reuses the source inversion and recomputes only Components. The parent hash and inversion
    /// identity are taken before cloning and compared again at the end.
    /// </summary>
    public static RegionDistribution Create(PrimeStudy study, RegionDistribution source, int maximum, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested(); source.Validate(study);
        var sha = PrimeAutomaticConvection.Hash(source); var inversion = InversionIdentity(source);
        // JSON round-trip gives the new result its own %BSi value array and times.
        RegionDistribution d = PrimeJson.Clone(source);
        d.Id = Guid.NewGuid();
        // The separation protocol passed here must equal the one Validate requires, or the new
        // result fails validation.
        d.Components = RegionComponents.Calculate(d, maximum, ct, "valley-basin-native-v2-censored");
        d.ComponentRevision = new RegionComponentRevisionLineage(Protocol, source.Id, sha, inversion, DateTimeOffset.UtcNow);
        // The convection assessment keeps its content but its ResultSha256 is recomputed from the
        // new result, after Components and lineage are set.
        if (source.ConvectionAssessment is { } c) d.ConvectionAssessment = c with { ResultSha256 = PrimeAutomaticConvection.Hash(d) };
        ct.ThrowIfCancellationRequested(); d.Validate(study);
        // Shows that the recalculation left both the preserved inversion and the source result
        // unchanged.
        if (InversionIdentity(d) != inversion || PrimeAutomaticConvection.Hash(source) != sha) throw new InvalidDataException("Component revision changed its parent or preserved inversion.");
        return d;
    }

    /// <summary>
    /// A result without a component revision passes. Otherwise the stored inversion identity is
    /// recomputed, so any change to an included field fails.
    /// </summary>
    public static void Validate(RegionDistribution d)
    {
        var c = d.ComponentRevision; if (c == null) return;
        if (c.Protocol != Protocol || c.ParentResultId == Guid.Empty || c.ParentResultId == d.Id ||
            c.ParentResultSha256.Length != 64 || c.ParentResultSha256.Any(x => !Uri.IsHexDigit(x)) ||
            c.UnchangedInversionSha256 != InversionIdentity(d) ||
            d.Components?.Separation.Protocol != "valley-basin-native-v2-censored") throw new InvalidDataException("Invalid component-only lineage or changed preserved inversion.");
    }
}
