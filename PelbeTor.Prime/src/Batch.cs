/*
 * Builds, checks, saves and reopens batch documents whose entries each describe one acquisition
 * plan and may carry an archived scientific session. Create fills entries from requests,
 * FromSessions fills them from completed sessions through AttachSession, and both end in Validate,
 * which SaveAsync and OpenAsync also run. SaveAsync validates a clone and will not overwrite a
 * different document, a revision's parent file, or drop or change an archived session in place.
 * OpenAsync turns any saved "running" state into "interrupted". AssistantSettings is separate and
 * only resolves the model and hash for the chosen profile.
 */
using System.Text.Json.Serialization;
using System.Globalization;

namespace PelbeTor.Prime;

public sealed record PrimeBatchRequest(string Root, int ProcessNumber, int BinPoints, PrimeBatchItem Item);

/// <summary>
/// When Session is set, SessionSha256 and SourceStudyFingerprint must match it, or Validate rejects
/// the document. Null optional parts are left out of the written JSON.
/// </summary>
public sealed class PrimeBatchEntry
{
    /// <summary>
    /// Validate requires the "N" form, 32 hex digits with no hyphens, for every entry id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Sample { get; set; } = "";
    public string Root { get; set; } = "";
    public string Experiments { get; set; } = "";
    public int ProcessNumber { get; set; } = 1;
    /// <summary>
    /// Validate accepts ProcessNumber of 1 or more and BinPoints from 1 to 128.
    /// </summary>
    public int BinPoints { get; set; } = 1;
    /// <summary>
    /// Null means ValidateAcquisition skips the diffusion-time check; the same holds for
    /// TemperatureK and the temperature check.
    /// </summary>
    public double? DeltaMs { get; set; }
    public double? TemperatureK { get; set; }
    public string Sequence { get; set; } = "";
    public bool Selected { get; set; } = true;
    public PrimeMapOptions Options { get; set; } = new();
    public string State { get; set; } = "pending";
    public string Detail { get; set; } = "";
    public string ReportState { get; set; } = "not-requested";
    public string ReportDetail { get; set; } = "";
    public string OutputFolder { get; set; } = "";
    public string SourceStudyFingerprint { get; set; } = "";
    public string SessionSha256 { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeSession? Session { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PelbeTor.Core.ReferenceInputHash? LocalReferenceSourceArchive { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeTransferParentEntry? ReferenceTransferParent { get; set; }
}

public sealed class PrimeBatchDocument
{
    public const string CurrentSchema = "pelbetor.prime.batch-document.v1";
    /// <summary>
    /// JsonRequired makes deserialization fail when the property is absent, and Validate also
    /// requires the current contract value.
    /// </summary>
    [JsonRequired] public string SessionHashContract { get; set; } = PrimeBatchDocuments.CurrentSessionHashContract;
    public string Schema { get; set; } = CurrentSchema;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<PelbeTor.Core.ReferenceInputHash>? ReferenceSourceArchives { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeReferenceFreeRevision? ReferenceFreeRevision { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeTransferBatchLineage? ReferenceTransferRevision { get; set; }
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Prime batch";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<PrimeBatchEntry> Entries { get; set; } = [];
    /// <summary>
    /// May be null; if set, Validate requires it to name an existing entry.
    /// </summary>
    public string? SelectedEntryId { get; set; }
    public string State { get; set; } = "pending";
    public string ReportState { get; set; } = "not-requested";
    public string ReportFolder { get; set; } = "";
    public string ReportDetail { get; set; } = "";
}

public static partial class PrimeBatchDocuments
{
    public const string CurrentSessionHashContract = "prime-batch-scientific-writable-v1";
    public const int MaximumAcquisitionsPerRamp = 10000;
    /// <summary>
    /// The three state sets differ: only entries may be "skipped", only reports "not-requested",
    /// and only documents "partial".
    /// </summary>
    static readonly HashSet<string> EntryStates = ["pending", "running", "completed", "error", "cancelled", "skipped", "interrupted"];
    static readonly HashSet<string> ReportStates = ["pending", "running", "completed", "error", "cancelled", "not-requested", "interrupted"];
    static readonly HashSet<string> DocumentStates = ["pending", "running", "completed", "partial", "error", "cancelled", "interrupted"];
    public static string SessionHash(PrimeSession session) => PrimeZentetixReportFigures.ScientificHash(session);

    public static PrimeBatchDocument Create(string name, IEnumerable<PrimeBatchRequest> requests)
    {
        var document = new PrimeBatchDocument { Name = name };
        foreach (var request in requests)
        {
            // Trailing separators are trimmed so GetFileName yields the folder name: a root of
            // "C:\data\S1\" becomes "C:\data\S1" with Sample "S1", where an untrimmed root would
            // give an empty name.
            var root = Path.GetFullPath(request.Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Non-finite or non-positive delta and temperature values are stored as null, which
            // turns off their drift checks; Options is cloned so later edits to the request do not
            // reach the entry.
            document.Entries.Add(new PrimeBatchEntry {
                Root = root, Sample = Path.GetFileName(root), ProcessNumber = request.ProcessNumber,
                BinPoints = request.BinPoints, Experiments = request.Item.Experiments,
                DeltaMs = double.IsFinite(request.Item.DeltaMs) && request.Item.DeltaMs > 0 ? request.Item.DeltaMs : null,
                TemperatureK = double.IsFinite(request.Item.TemperatureK) && request.Item.TemperatureK > 0 ? request.Item.TemperatureK : null,
                Sequence = request.Item.Sequence, Selected = request.Item.Selected,
                Options = PrimeJson.Clone(request.Item.Options)
            });
        }
        // With no requests the selection stays null, which Validate accepts.
        document.SelectedEntryId = document.Entries.FirstOrDefault()?.Id;
        Validate(document);
        return document;
    }

    /// <summary>Create an archived scientific batch copy from already‑opened completed sessions.</summary>
    public static PrimeBatchDocument FromSessions(string name, IEnumerable<PrimeSession> sessions)
    {
        var document = new PrimeBatchDocument { Name = name, State = "completed" };
        foreach (var original in sessions)
        {
            // The session is cloned before it is validated and attached, so the entry never shares
            // the caller's object.
            var session = PrimeJson.Clone(original);
            PrimeArchiveValidation.ValidateArchive(session);
            var study = session.Study;
            // DeltaMs is kept only when every row has the same DeltaSeconds, e.g. 0.05 s gives 50
            // ms; mixed values, or no rows, give null. Sequence uses the same distinct "; " join
            // that ValidateAcquisition compares against.
            var entry = new PrimeBatchEntry {
                Sample = study.Name, Root = study.Root, ProcessNumber = study.SourceProcessNumber,
                BinPoints = study.SpectralBinPoints,
                Experiments = string.Join(',', study.Rows.Select(r => r.Experiment)),
                DeltaMs = study.Rows.Select(r => r.DeltaSeconds).Distinct().Count() == 1 ? study.Rows[0].DeltaSeconds * 1000.0 : null,
                TemperatureK = double.IsFinite(study.TemperatureK) && study.TemperatureK > 0 ? study.TemperatureK : null,
                Sequence = string.Join("; ", study.Rows.Select(r => r.Sequence).Distinct()),
                Options = PrimeJson.Clone(session.Options), State = "completed",
                Detail = "Retained scientific session; no import, map inversion or local fit was executed."
            };
            AttachSession(entry, session);
            document.Entries.Add(entry);
        }
        document.SelectedEntryId = document.Entries.FirstOrDefault()?.Id;
        Validate(document);
        return document;
    }

    /// <summary>
    /// Validates the archive, then records the fingerprint and scientific hash that Validate and
    /// SaveAsync later compare with the session.
    /// </summary>
    internal static void AttachSession(PrimeBatchEntry entry, PrimeSession session)
    {
        PrimeArchiveValidation.ValidateArchive(session);
        entry.Session = session;
        entry.SourceStudyFingerprint = session.Study.Fingerprint;
        entry.SessionSha256 = SessionHash(session);
    }

    /// <summary>re-traces the same provenance that acquisition discovery presented in review and verifies,
    /// immediately before inversion, that no diffusion-time or temperature token has drifted.</summary>
    internal static void ValidateAcquisition(PrimeBatchEntry entry, PrimeStudy study)
    {
        // Roots match case-insensitively once trailing slashes are trimmed, and the expanded
        // experiment list must equal the study's rows in the same order.
        if (!string.Equals(entry.Root.TrimEnd('\\', '/'), study.Root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) ||
            entry.ProcessNumber != study.SourceProcessNumber || entry.BinPoints != study.SpectralBinPoints ||
            !ParseExperiments(entry.Experiments).SequenceEqual(study.Rows.Select(r => r.Experiment)))
            throw new InvalidDataException("The acquisition identity, sequence, diffusion time or temperature changed since batch review. Review a new plan before inversion.");
        // Relative tolerance 1e-10: a 50 ms entry and a row of 0.05 s give a ratio of exactly 1.
        // Because && binds tighter than ||, each null check guards only its own comparison.
        if (entry.DeltaMs is { } delta && study.Rows.Any(r => Math.Abs(r.DeltaSeconds * 1000.0 / delta - 1.0) > 1e-10) ||
            entry.TemperatureK is { } temperature && Math.Abs(study.TemperatureK / temperature - 1.0) > 1e-10)
            throw new InvalidDataException("The acquisition identity, sequence, diffusion time or temperature changed since batch review. Review a new plan before inversion.");
        // A blank Sequence skips this check.
        if (!string.IsNullOrWhiteSpace(entry.Sequence) &&
            entry.Sequence != string.Join("; ", study.Rows.Select(r => r.Sequence).Distinct()))
            throw new InvalidDataException("The acquisition identity, sequence, diffusion time or temperature changed since batch review. Review a new plan before inversion.");
    }

    /// <summary>Expand a supported positive Int32 range with bounded integer memory and work.</summary>
    public static int[] ParseExperiments(string expression)
    {
        // Before any expansion, the work is bounded by the input length and then by the counted
        // terms.
        if (string.IsNullOrWhiteSpace(expression) || expression.Length > 100_000) throw new InvalidDataException("Batch experiment expression is missing or too large.");
        long total = 0;
        foreach (var token in expression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each comma token is "first", "first:last" or "first:increment:last".
            var parts = token.Split(':', StringSplitOptions.TrimEntries);
            if (parts.Length is < 1 or > 3) throw new InvalidDataException("Invalid batch experiment range.");
            // Values are kept as long so the length and end arithmetic below cannot overflow
            // Int32.
            var values = new long[parts.Length];
            for (var i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
                    throw new InvalidDataException("Batch experiment numbers and increments must be positive Int32 values.");
                else values[i] = parsed;
            // With two parts the increment is 1.
            var first = values[0]; var last = values[^1]; var increment = parts.Length == 3 ? values[1] : 1;
            if (last < first) throw new InvalidDataException("A batch experiment range ends before it starts.");
            // For "10:5:30" the length is 1 + 20 / 5 = 5 terms (10 to 30); "10:12" gives 3.
            var length = parts.Length == 1 ? 1 : 1 + (last - first) / increment;
            // The running total covers all tokens, so "1:6000,1:6000" fails once it reaches 12000,
            // without expanding anything.
            total += length;
            if (total > MaximumAcquisitionsPerRamp) throw new InvalidDataException($"A batch ramp is limited to {MaximumAcquisitionsPerRamp} expanded acquisition terms; split larger plans before import.");
            // The last term plus one more increment must fit in Int32: for "10:5:30" that is 30 +
            // 5 = 35.
            if (parts.Length > 1 && first + (length - 1) * increment + increment > int.MaxValue) throw new InvalidDataException("The batch range increment would overflow the shared Int32 experiment parser.");
        }
        // Only after the bounds pass does the shared parser build the array that
        // ValidateAcquisition compares with the study rows.
        return PelbeTor.Core.ExperimentExpression.Parse(expression);
    }

    /// <summary>Checks the whole document: contract, identities, states, acquisitions, archived sessions and reference lineage.</summary>
    public static void Validate(PrimeBatchDocument document)
    {
        // Checks the schema, hash contract and a "N"-format document id.
        if (document.Schema != PrimeBatchDocument.CurrentSchema || document.SessionHashContract != CurrentSessionHashContract || !Guid.TryParseExact(document.Id, "N", out _))
            throw new InvalidDataException("Unsupported batch document schema, hash contract or identity.");
        // Ids are compared ordinally, so ids that differ only by case count as distinct.
        if (document.Entries.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != document.Entries.Count || document.SelectedEntryId is { } selected && document.Entries.All(e => e.Id != selected))
            throw new InvalidDataException("Batch entry identities are repeated or the selection names no entry.");
        if (!DocumentStates.Contains(document.State) || !ReportStates.Contains(document.ReportState)) throw new InvalidDataException("Unknown batch state.");
        foreach (var entry in document.Entries)
        {
            if (!Guid.TryParseExact(entry.Id, "N", out _) || !Path.IsPathFullyQualified(entry.Root) || entry.ProcessNumber < 1 || entry.BinPoints is < 1 or > 128 || !EntryStates.Contains(entry.State) || !ReportStates.Contains(entry.ReportState))
                throw new InvalidDataException("Batch entry " + entry.Sample + " has an invalid identity, root, processing, binning or state.");
            // The result is discarded; the call only raises on a bad or oversized expression.
            ParseExperiments(entry.Experiments);
            if (entry.Session is { } session)
            {
                PrimeArchiveValidation.ValidateArchive(session);
                // The hash is recomputed from the session itself, so any change to the archived
                // content it covers, or a changed study fingerprint, is rejected.
                if (entry.SessionSha256 != SessionHash(session) || entry.SourceStudyFingerprint != session.Study.Fingerprint)
                    throw new InvalidDataException("Batch entry " + entry.Sample + ": the archived session no longer matches its recorded hash or acquisition.");
            }
            if (entry.LocalReferenceSourceArchive is { } link) PrimeTtmsReferenceArchives.ValidateLinks([link]);
        }
        // Document-level reference links, resolution and transfer lineage are checked after all
        // entries pass.
        PrimeTtmsReferenceArchives.ValidateLinks(document.ReferenceSourceArchives);
        PrimeReferenceResolutionBatch.Validate(document);
        PrimeReferenceTransferBatch.ValidateLineage(document);
    }

    public static Task SaveAsync(string path, PrimeBatchDocument document, CancellationToken ct = default)
    {
        document.UpdatedUtc = DateTimeOffset.UtcNow;
        // Validation and writing use a clone taken here, before the background run starts, so
        // edits made by the caller after this call cannot change what is checked and saved.
        // UpdatedUtc is set on the caller's object before the clone is taken.
        var incoming = PrimeJson.Clone(document);
        return Task.Run(async () =>
        {
            // The token is checked here and also passed to Task.Run and to the reads,
            // verifications and writes below.
            ct.ThrowIfCancellationRequested();
            Validate(incoming);
            if (incoming.ReferenceFreeRevision is { } revision)
            {
                // Full paths are compared case-insensitively, so a revision cannot be saved over
                // the parent file it names.
                if (Path.GetFullPath(path).Equals(Path.GetFullPath(revision.ParentFile.Path), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("A reference-free revision requires Save As to a new path; the source batch must not be overwritten.");
                PelbeTor.Core.SharedReferenceAttenuation.VerifyInputs(new[] { revision.ParentFile }, ct);
            }
            if (incoming.ReferenceTransferRevision is { } transfer)
            {
                if (Path.GetFullPath(path).Equals(Path.GetFullPath(transfer.ParentFile.Path), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("A transfer batch revision requires Save As to a new path; the preceding batch must not be overwritten.");
                PelbeTor.Core.SharedReferenceAttenuation.VerifyInputs(new[] { transfer.ParentFile }, ct);
            }
            // When replacing a file, it must hold the same document id and schema and still pass
            // Validate. Every archived session it holds must appear in the incoming document under
            // the same entry id with the same hash. Entries without sessions may change freely.
            if (File.Exists(path))
            {
                var existing = await PrimeJson.ReadAsync<PrimeBatchDocument>(path, ct);
                if (existing.Schema != PrimeBatchDocument.CurrentSchema || existing.Id != incoming.Id)
                    throw new IOException("Choose a new batch file: another document or revision must not be overwritten.");
                Validate(existing);
                foreach (var retained in existing.Entries.Where(e => e.Session is not null))
                {
                    var replacement = incoming.Entries.SingleOrDefault(e => e.Id == retained.Id);
                    if (replacement?.Session is null || replacement.SessionSha256 != retained.SessionSha256) throw new IOException("An archived batch result cannot be removed or replaced in place. Save a new identified batch revision.");
                }
            }
            // The file is written only after every check above has passed.
            await PrimeJson.SaveAsync(path, incoming, ct);
        }, ct);
    }

    /// <summary>
    /// A document read with a "running" document, report or entry state is returned with
    /// "interrupted" in its place, and the entry Detail is overwritten. These changes stay in
    /// memory until the caller saves.
    /// </summary>
    public static Task<PrimeBatchDocument> OpenAsync(string path, CancellationToken ct = default) => Task.Run(async () =>
    {
        var document = await PrimeJson.ReadAsync<PrimeBatchDocument>(path, ct);
        Validate(document);
        ct.ThrowIfCancellationRequested();
        if (document.State == "running") document.State = "interrupted";
        if (document.ReportState == "running") document.ReportState = "interrupted";
        foreach (var entry in document.Entries)
        {
            if (entry.State == "running") { entry.State = "interrupted"; entry.Detail = "Execution was interrupted; no completed scientific session was saved."; }
            if (entry.ReportState == "running") entry.ReportState = "interrupted";
        }
        return document;
    }, ct);
}

/// <summary>Assistant/provider configuration.</summary>
public sealed class AssistantSettings
{
    public string Provider { get; set; } = "rules";
    public string Profile { get; set; } = "small";
    public string Model { get; set; } = "";
    public string Endpoint { get; set; } = "http://127.0.0.1:1234/v1/chat/completions";
    public string KeyEnvironmentVariable { get; set; } = "";
    public bool RemoteTransferApproved { get; set; } = false;
    public string ModelSha256 { get; set; } = "";
    public Dictionary<string, string> ProfileModels { get; set; } = new() { ["small"] = "", ["medium"] = "", ["large"] = "" };
    public Dictionary<string, string> ProfileModelSha256 { get; set; } = new() { ["small"] = "", ["medium"] = "", ["large"] = "" };
    /// <summary>
    /// Returns a clone. When the current profile maps to a non-blank model, that model replaces
    /// Model and ModelSha256 is taken from the profile's hash, or empty if none is recorded.
    /// Otherwise the clone keeps the top-level values.
    /// </summary>
    public AssistantSettings Resolve()
    {
        var resolved = PrimeJson.Clone(this);
        if (ProfileModels.TryGetValue(Profile, out var profileModel) && !string.IsNullOrWhiteSpace(profileModel))
        {
            resolved.Model = profileModel;
            resolved.ModelSha256 = ProfileModelSha256.GetValueOrDefault(Profile, "");
        }
        return resolved;
    }
}
