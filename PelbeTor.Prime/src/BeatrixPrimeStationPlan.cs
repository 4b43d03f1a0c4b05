using System.Text.Json;

namespace PelbeTor.Prime;

/// <summary>Immutable plan captured after a qualified Beatrix run is held for review. It lets scientists execute a hydrogen stage later while Alice remains closed.</summary>
public sealed partial class BeatrixPrimeStationPlan
{
    /// <summary>The sole reviewed sequence. Every field is detached immutable input; no global session or Alice mutator is retained.</summary>
    public IReadOnlyList<string> Steps { get; } = Array.AsReadOnly(new[] {
        "Validate this study, reference evidence and reviewed options / Validar estudio, referencias y opciones revisadas",
        "Recheck original hashes and live context / Comprobar hashes originales y contexto actual",
        "Run the existing native MapPipeline on detached copies / Ejecutar MapPipeline nativo sobre copias separadas",
        "Validate and save a new session with measured/reference/temperature provenance / Validar y guardar otra sesión con procedencia",
        "Retain execution hashes for human scientific review / Conservar hashes para revisión científica humana" });
    internal BeatrixPrimeStationPlan(Guid id, DateTimeOffset created, string sourceHash, string studyJson, string optionsJson, string inputsHash, string engineHash, string directory, IEnumerable<string> issues, string summary)
    {
        // The snapshot hash is derived from the same study and options strings the plan keeps, so
        // the stored JSON and its hash cannot drift apart. Analysis output always lives in an
        // "analysis" subfolder of the audit directory.
        PlanId = id; CreatedUtc = created; SourceContextSha256 = sourceHash; StudyJson = studyJson; OptionsJson = optionsJson; SnapshotSha256 = BeatrixPrimeStationOrchestrator.SnapshotHash(studyJson, optionsJson); InputContentSha256 = inputsHash; EngineAssemblySha256 = engineHash; AuditDirectory = directory; OutputDirectory = Path.Combine(directory, "analysis");
        // Issues are copied into a read-only array, so later changes to the caller's collection do
        // not alter the plan.
        ValidationIssues = Array.AsReadOnly(issues.ToArray()); Summary = summary;
        // Deserializing the study here means malformed study JSON fails at plan construction, not
        // later at execution.
        var source = JsonSerializer.Deserialize<PrimeStudy>(studyJson, PrimeJson.Options)!;
        using var opt = JsonDocument.Parse(optionsJson);
        // The review view lists the study fields and the options as a parsed JSON element, so they
        // print as nested JSON instead of an escaped string, while spectra are reduced to a single
        // hash.
        ReviewConfigurationJson = JsonSerializer.Serialize(new { source.Id, source.Name, source.Root, source.Kind, source.Synthetic, source.SourceProcessNumber, source.SpectralBinPoints, source.Fingerprint, source.Rows, SpectrumSha256 = PrimeJson.Hash(source.Spectra), options = opt.RootElement }, PrimeJson.Options);
    }
    public Guid PlanId { get; }
    public DateTimeOffset CreatedUtc { get; }
    /// <summary>Exact held source context; execution recomputes and compares this at its own boundary.</summary>
    public string SourceContextSha256 { get; }
    public string SnapshotSha256 { get; }
    /// <summary>FASTA/member/interval/reference bytes captured at plan creation and rechecked before analysis.</summary>
    public string InputContentSha256 { get; }
    /// <summary>Authenticity receipt for the compiled MapPipeline implementation; same data on different builds is intentionally not byte-identical.</summary>
    public string EngineAssemblySha256 { get; }
    public string AuditDirectory { get; }
    public string OutputDirectory { get; }
    public IReadOnlyList<string> ValidationIssues { get; }
    /// <summary>
    /// Runnable only when validation found no problems and the input hash is 64 characters long,
    /// the length of a hex SHA-256 digest; an empty or placeholder hash blocks execution even with
    /// no issues.
    /// </summary>
    public bool CanExecute => ValidationIssues.Count == 0 && InputContentSha256.Length == 64;
    public string Summary { get; }
    /// <summary>Human-readable machine-bound configuration, including reviewed pNMR declarations, before MapPipeline execution.</summary>
    public string ReviewConfigurationJson { get; }
    internal string StudyJson { get; }
    internal string OptionsJson { get; }
}

public sealed record BeatrixPrimeStationExecution(Guid PlanId, string Status, PrimeSession Session, string AuditReceiptPath, string AuditReceiptSha256);
