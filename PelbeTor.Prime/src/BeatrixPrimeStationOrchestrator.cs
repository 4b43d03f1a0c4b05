/*
 * Runs Prime's map calculation in two stages: a plan and a checked execution. PrepareAsync
 * serializes the live study and options once, hashes them, and deep-copies them. It then seals the
 * original inputs, validates the copy and returns a plan whose problems are listed as issues
 * rather than thrown. ExecuteAsync repeats every check against the plan and the live objects, then
 * takes an exclusive lock file in a fresh audit directory. It writes the snapshots, runs the
 * injected engine and writes a new session file. Its finally block always appends a hash-chained
 * audit record and a receipt.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>
/// Staged orchestration of Prime's deterministic map. The plan binds only the current
/// in-memory study, UI options, scientific engine hash, and original-file integrity.
/// Execution writes a new session and append-only evidence without changing originals.
/// </summary>
public sealed partial class BeatrixPrimeStationOrchestrator
{
    /// <summary>
    /// Engine entry point: the public constructor binds MapPipeline.Calculate, and the internal
    /// constructor lets another engine be substituted.
    /// </summary>
    private readonly Func<PrimeStudy, PrimeMapOptions, IProgress<string>?, CancellationToken, PrimeMap> calculate;
    /// <summary>
    /// Pre-flight check run during both planning and execution; it reports rejection only by
    /// throwing.
    /// </summary>
    private readonly Action<PrimeStudy, PrimeMapOptions, CancellationToken> validate;

    public BeatrixPrimeStationOrchestrator()
    {
        calculate = MapPipeline.Calculate;
        validate = ValidateScientificRequest;
    }
    internal BeatrixPrimeStationOrchestrator(
        Func<PrimeStudy, PrimeMapOptions, IProgress<string>?, CancellationToken, PrimeMap> engine,
        Action<PrimeStudy, PrimeMapOptions, CancellationToken> validator)
    {
        calculate = engine;
        validate = validator;
    }

    /// <summary>
    /// Serializes with PrimeJson.Options so that the result matches SnapshotHash applied to the
    /// JSON strings stored in a plan.
    /// </summary>
    public static string ContextHash(PrimeStudy study, PrimeMapOptions options)
        => SnapshotHash(
            JsonSerializer.Serialize(study, PrimeJson.Options),
            JsonSerializer.Serialize(options, PrimeJson.Options));
    /// <summary>
    /// Builds the JSON text {"study":S,"options":O} by string concatenation, so both arguments must
    /// already be valid JSON for the wrapper to parse.
    /// </summary>
    internal static string SnapshotHash(string study, string options)
        => Hash("{\"study\":" + study + ",\"options\":" + options + "}");

    public async Task<BeatrixPrimeStationPlan> PrepareAsync(
        PrimeStudy study,
        PrimeMapOptions options,
        string outputRoot,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(study);
        ArgumentNullException.ThrowIfNull(options);
        ct.ThrowIfCancellationRequested();
        // Serializing once means the exact strings stored in the plan are the ones hashed here.
        string studyJson = JsonSerializer.Serialize(study, PrimeJson.Options);
        string optionsJson = JsonSerializer.Serialize(options, PrimeJson.Options);
        string sourceHash = SnapshotHash(studyJson, optionsJson);
        // Deep-copy while preserving IDs; callers may mutate the live controls afterwards.
        var captured = JsonSerializer.Deserialize<PrimeStudy>(studyJson, PrimeJson.Options)!;
        var request = JsonSerializer.Deserialize<PrimeMapOptions>(optionsJson, PrimeJson.Options)!;
        // The id names the audit directory, so each plan gets a distinct folder ("N" gives 32 hex
        // digits without hyphens).
        var id = Guid.NewGuid();
        var created = DateTimeOffset.UtcNow;
        // Both values stay empty if a check throws before they are assigned; the plan is still
        // returned, with the error listed in its issues.
        string directory = "", inputsHash = "";
        var issues = new List<string>();
        try
        {
            // IsPathFullyQualified rejects relative roots and drive-relative forms such as
            // "C:out".
            if (string.IsNullOrWhiteSpace(outputRoot) || !Path.IsPathFullyQualified(outputRoot))
            {
                throw new InvalidOperationException("Choose an absolute output root / Seleccione una salida absoluta.");
            }
            // For example, root "D:\out" gives "D:\out\BeatrixStationPrime\" followed by the
            // 32-character id.
            directory = Path.Combine(Path.GetFullPath(outputRoot), "BeatrixStationPrime", id.ToString("N"));
            // Checks run against the captured copy, not the live study that the caller may still
            // be editing.
            ValidateDestination(directory, captured);
            var originalSeal = await CaptureInputs(captured, ct).ConfigureAwait(false);
            inputsHash = originalSeal.Hash;
            // Validation runs on the thread pool because it includes calibration and original-file
            // checks.
            await Task.Run(() => validate(captured, request, ct), ct).ConfigureAwait(false);
            await captured.VerifyOriginalsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            issues.Add(e.Message);
        }
        // A cancellation that arrived during the checks ends planning here instead of returning a
        // plan.
        ct.ThrowIfCancellationRequested();
        // Rehashes the live objects; if they changed while the awaits above ran, the snapshot no
        // longer matches them and the plan is flagged.
        if (sourceHash != ContextHash(study, options))
            issues.Add("Context changed during planning. Prepare again / Cambió el contexto; prepare otro plan.");
        string summary =
            $"Prime · {captured.Name}\n" +
            $"{request.Solver.Engine} / {request.Solver.Algorithm} · {captured.Rows.Length} spectra / espectros\n" +
            $"{request.Solver.MinimumPpm:G8}–{request.Solver.MaximumPpm:G8} ppm · {request.Solver.Bins} diffusion bins / bins de difusión\n" +
            $"Mass model / Modelo molecular: {request.Mass.Model} · Reference / Referencias: {request.Calibration.UseInternalReferences} · T: {request.Calibration.TargetTemperatureK:G8} K\n" +
            $"Origin / Origen: {(captured.Synthetic ? "synthetic software QA / QA sintética" : "experimental inputs / datos experimentales")}\n" +
            "A new session will be saved; execution is not scientific acceptance / Se guardará otra sesión; ejecutar no implica aprobación científica.";
        // The engine fingerprint is taken as the plan is returned, and ExecuteAsync compares
        // against it twice.
        return new BeatrixPrimeStationPlan(id, created, sourceHash, studyJson, optionsJson, inputsHash, EngineHash(), directory, issues, summary);
    }

    public async Task<BeatrixPrimeStationExecution> ExecuteAsync(
        BeatrixPrimeStationPlan plan,
        PrimeStudy currentStudy,
        PrimeMapOptions currentOptions,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ct.ThrowIfCancellationRequested();
        // Refuses plans that report they cannot execute, and echoes their stored issues.
        if (!plan.CanExecute) throw new InvalidOperationException("Blocked plan / Plan bloqueado: " + string.Join("; ", plan.ValidationIssues));
        // Compares the live study and options with the plan's context hash; it is called before
        // validation, after validation and just before dispatch.
        void ContextGuard()
        {
            if (ContextHash(currentStudy, currentOptions) != plan.SourceContextSha256)
                throw new InvalidOperationException("The live Prime context changed; prepare again / Cambió el contexto Prime; prepare otro plan.");
        }
        ContextGuard();
        // Detects a plan whose stored JSON no longer matches its own hash, or an engine whose
        // fingerprint changed since planning.
        if (SnapshotHash(plan.StudyJson, plan.OptionsJson) != plan.SnapshotSha256 ||
            EngineHash() != plan.EngineAssemblySha256)
        {
            throw new InvalidDataException("Snapshot or engine fingerprint mismatch / No coincide la huella del motor o instantánea.");
        }
        // From here on, execution uses the deserialized snapshot only; the live objects are
        // consulted solely through ContextGuard.
        var study = JsonSerializer.Deserialize<PrimeStudy>(plan.StudyJson, PrimeJson.Options)!;
        var options = JsonSerializer.Deserialize<PrimeMapOptions>(plan.OptionsJson, PrimeJson.Options)!;
        ValidateDestination(plan.AuditDirectory, study);
        // The input seal is recaptured and must equal the planning hash, which covers the recorded
        // rows and the raw-data manifest.
        var originalSeal = await CaptureInputs(study, ct).ConfigureAwait(false);
        if (originalSeal.Hash != plan.InputContentSha256)
            throw new InvalidDataException("Original-file content or presence changed after planning / Cambió el contenido o presencia de originales.");
        await Task.Run(() => validate(study, options, ct), ct).ConfigureAwait(false);
        await study.VerifyOriginalsAsync(ct).ConfigureAwait(false);
        ContextGuard();
        ct.ThrowIfCancellationRequested();
        // A plan can run only once; an existing directory or file at the audit path blocks reuse.
        if (Directory.Exists(plan.AuditDirectory) || File.Exists(plan.AuditDirectory))
            throw new IOException("Execution already exists; prepare a new plan / La ejecución ya existe; prepare otro plan.");
        // Atomically reserve one audit store for this immutable plan.
        Directory.CreateDirectory(plan.AuditDirectory);
        // CreateNew makes the lock file fail with IOException if another run created it first.
        // FileShare.None keeps it held until the method returns.
        await using var reservation = new FileStream(Path.Combine(plan.AuditDirectory, "execution.lock"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // Hash of the last appended audit record; the first record links to an empty string.
        string auditHead = "";
        int sequence = 0;
        // Each record carries a sequence number and the previous record's hash, forming a chain in
        // audit.jsonl. Appends use CancellationToken.None, so the finishing record is still
        // written after cancellation. Lines are single-line UTF-8 without a BOM, one record per
        // line.
        async Task Audit(string action, object? detail)
        {
            var record = new
            {
                schema = "pelbetor.beatrix-prime-station.audit.v1",
                planId = plan.PlanId,
                sequence = ++sequence,
                timestampUtc = DateTimeOffset.UtcNow,
                action,
                detail,
                previousSha256 = auditHead
            };
            string recordHash = Hash(JsonSerializer.Serialize(record, PrimeJson.Options));
            string line = JsonSerializer.Serialize(
                new { record, recordHash },
                new JsonSerializerOptions(PrimeJson.Options) { WriteIndented = false }) + "\n";
            await File.AppendAllTextAsync(Path.Combine(plan.AuditDirectory, "audit.jsonl"), line, new UTF8Encoding(false), CancellationToken.None).ConfigureAwait(false);
            // The chain head advances only after the append succeeded.
            auditHead = recordHash;
        }
        // Stays "failed" unless the try block completes or cancellation sets "cancelled"; the
        // receipt records whichever value results.
        string status = "failed";
        string error = "";
        string receiptPath = Path.Combine(plan.AuditDirectory, "execution_receipt.json");
        string receiptHash = "";
        PrimeSession? session = null;
        try
        {
            // WriteNewJson refuses existing files, so every evidence file here is written exactly
            // once, each with a .sha256 sidecar.
            await WriteNewJson(Path.Combine(plan.AuditDirectory, "plan.json"), plan, ct).ConfigureAwait(false);
            await WriteNewJson(Path.Combine(plan.AuditDirectory, "study_snapshot.json"), study, ct).ConfigureAwait(false);
            await WriteNewJson(Path.Combine(plan.AuditDirectory, "options_snapshot.json"), options, ct).ConfigureAwait(false);
            await WriteNewJson(Path.Combine(plan.AuditDirectory, "original_inputs.json"), originalSeal, ct).ConfigureAwait(false);
            // Rehash the same read-only assembly bytes that the orchestrator executes.
            string dependencies = BeatrixStationOrchestrator.EngineDependencyManifestJson(
                typeof(MapPipeline).Assembly.Location,
                typeof(BeatrixPrimeStationOrchestrator).Assembly.Location);
            // The dependency manifest is rebuilt from the loaded assemblies' files and its hash
            // must still equal the plan's engine fingerprint.
            if (Hash(dependencies) != plan.EngineAssemblySha256)
                throw new InvalidDataException("Scientific engine changed before dispatch.");
            // Parsing lets the manifest be written as a JSON object rather than as an escaped
            // string.
            using var parsedEngine = JsonDocument.Parse(dependencies);
            await WriteNewJson(Path.Combine(plan.AuditDirectory, "engine_dependencies.json"),
                parsedEngine.RootElement, ct).ConfigureAwait(false);
            ContextGuard();
            ct.ThrowIfCancellationRequested();
            await Audit("execution.started", new { plan.SourceContextSha256, plan.InputContentSha256 }).ConfigureAwait(false);
            // The engine runs on the snapshot copies; progress is passed through unchanged.
            var map = await Task.Run(() => calculate(study, options, progress, ct), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // The checks are repeated after the calculation to catch engine or input changes that
            // happened while it ran.
            if (EngineHash() != plan.EngineAssemblySha256)
                throw new InvalidDataException("Scientific dependencies changed during execution / Cambiaron dependencias científicas durante la ejecución.");
            await study.VerifyOriginalsAsync(ct).ConfigureAwait(false);
            var concurrentReads = await CaptureInputs(study, ct).ConfigureAwait(false);
            if (concurrentReads.Hash != plan.InputContentSha256)
                throw new InvalidDataException("Original inputs changed during calculation / Cambiaron originales durante el cálculo.");
            map.Validate(study);
            session = new PrimeSession
            {
                Study = study,
                Options = PrimeJson.Clone(map.Options),
                Map = map
            };
            session.Validate();
            ct.ThrowIfCancellationRequested();
            // The output directory is created only after every check and validation has passed.
            Directory.CreateDirectory(plan.OutputDirectory);
            await WriteNewJson(Path.Combine(plan.OutputDirectory, "session.prime.json"), session, ct).ConfigureAwait(false);
            status = "completed-software-run";
        }
        catch (OperationCanceledException) { status = "cancelled"; throw; }
        catch (Exception e) { error = e.Message; throw; }
        finally
        {
            await Audit("execution.finished", new { status, error, scientificallyAccepted = false }).ConfigureAwait(false);
            // An output manifest is built only if the output directory exists, and it ignores
            // cancellation.
            DatasetManifest? outputs = Directory.Exists(plan.OutputDirectory)
                ? await new TraceabilityService().CreateDirectoryManifestAsync(
                    plan.OutputDirectory, token: default).ConfigureAwait(false)
                : null;
            if (outputs is not null)
                await WriteNewJson(Path.Combine(plan.AuditDirectory, "analysis_outputs.json"),
                    outputs, CancellationToken.None).ConfigureAwait(false);
            // The receipt is written with CancellationToken.None so a cancelled run still leaves
            // one. Its returned value is the written file's SHA-256.
            receiptHash = await WriteNewJson(
                receiptPath,
                new
                {
                    schema = "pelbetor.beatrix-prime-station.execution.v1",
                    plan.PlanId, plan.CreatedUtc, completedUtc = DateTimeOffset.UtcNow, status, error,
                    plan.SourceContextSha256, plan.SnapshotSha256, plan.InputContentSha256,
                    plan.EngineAssemblySha256,
                    outputManifestSha256 = outputs is null ? "" : TraceabilityService.ContentFingerprint(outputs),
                    plan.OutputDirectory, auditHead, study.Synthetic, scientificallyAccepted = false,
                    statement = "Local orchestration/software evidence. Original study and accepted sessions remain separate; experimental qualification is not granted."
                },
                CancellationToken.None).ConfigureAwait(false);
        }
        // Reached only when no exception escaped, so the status here is "completed-software-run"
        // and the session is non-null.
        return new BeatrixPrimeStationExecution(plan.PlanId, status, session, receiptPath, receiptHash);
    }

    /// <summary>
    /// Each check signals failure by throwing, and the checks run in order: study, options, signal
    /// convention, originals, engine name, protocol support, concentration and calibration.
    /// </summary>
    private static void ValidateScientificRequest(PrimeStudy study, PrimeMapOptions options, CancellationToken ct)
    {
        study.Validate(true);
        options.Validate();
        Signals.EnsureConventional(study);
        study.VerifyOriginals(ct);
        if (options.Solver.Engine != "native")
        {
            throw new InvalidOperationException(
                "Prime MapPipeline uses the native engine. Select it explicitly in Options / Seleccione explícitamente el motor nativo en Opciones.");
        }
        InversionSupportPreflight.RequireSupportedMapProtocol(options.Solver);
        ConcentrationPreparation.Require(options.Mass, study);
        // Calibration runs on a clone of the calibration options, and its result is discarded; it
        // is called only so that any failure surfaces now.
        _ = Calibration.Apply(study, PrimeJson.Clone(options.Calibration), ct);
        // At least four ppm points must fall inside the inclusive range. For example, the range
        // 1–3 over points 0.5, 1, 2 and 3 counts three points, so it is rejected.
        if (study.Ppm.Count(p => p >= options.Solver.MinimumPpm && p <= options.Solver.MaximumPpm) < 4)
            throw new InvalidOperationException("The selected ppm range has insufficient data / El intervalo ppm no contiene puntos suficientes.");
    }
    private static string Hash(string json)
        => BeatrixStationOrchestrator.CanonicalJsonHash(json);

    /// <summary>
    /// Capture the recorded inputs and the station's own raw-data manifest as one durable
    /// custody condition. Planning and execution repeat this exact check before writing
    /// output records.
    /// </summary>
    private static async Task<OriginalSeal> CaptureInputs(PrimeStudy study, CancellationToken ct)
    {
        // Key Path lookup is ambiguous if legacy/tampered studies duplicate a path; bind the
        // full recorded rows first, with deterministic order and exact path/role/hash material.
        var recorded = study.Inputs.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // Synthetic validation has no raw experiment root. Preserve that non-empty, deterministic
        // marker without inventing zero-length raw-data files or a production custody manifest.
        // Experimental runs still capture and recheck the exact raw roots below.
        var station = string.IsNullOrWhiteSpace(study.Root) || !Directory.Exists(study.Root)
            ? null
            : await BeatrixStationOrchestrator.CaptureOriginalInputManifestAsync(
                study.Root,
                study.Rows.Select(r => r.Experiment).ToArray(),
                study.SourceProcessNumber,
                ct).ConfigureAwait(false);
        // The seal hash covers the sorted recorded rows plus either the raw manifest fingerprint
        // or a fixed synthetic marker, so presence changes alter it too.
        string hash = Hash(JsonSerializer.Serialize(new
        {
            recorded,
            rawDataManifest = station is null
                ? "SYNTHETIC_NO_RAW_ROOT"
                : TraceabilityService.ContentFingerprint(station)
        }, PrimeJson.Options));
        return new OriginalSeal(recorded, station, hash);
    }

    /// <summary>
    /// Fingerprints the files of the engine assembly and of this assembly together.
    /// </summary>
    private static string EngineHash()
        => BeatrixStationOrchestrator.EngineDependencyFingerprint(
            typeof(MapPipeline).Assembly.Location,
            typeof(BeatrixPrimeStationOrchestrator).Assembly.Location);

    /// <summary>
    /// Checks run in order: a root is required unless the study is synthetic, then no linked paths,
    /// then no overlap between target, root and original files.
    /// </summary>
    private static void ValidateDestination(string directory, PrimeStudy study)
    {
        string target = Path.GetFullPath(directory);
        if (!study.Synthetic && string.IsNullOrWhiteSpace(study.Root))
            throw new InvalidDataException("Original root is missing / Falta la carpeta original.");
        if (!string.IsNullOrWhiteSpace(study.Root))
            BeatrixStationOrchestrator.RequireUnlinkedPath(study.Root);
        foreach (var originalFile in study.Inputs)
            BeatrixStationOrchestrator.RequireUnlinkedPath(originalFile.Path);
        // Overlap is tested in both directions, so the target may neither sit inside the root nor
        // contain it.
        if (!string.IsNullOrWhiteSpace(study.Root) && (Within(target, study.Root) || Within(study.Root, target)))
            throw new InvalidOperationException("Output must remain separate from original data / La salida debe estar fuera de los originales.");
        if (study.Inputs.Any(i => Within(i.Path, target)))
            throw new InvalidOperationException("Output overlaps an original / La salida coincide con un original.");
        BeatrixStationOrchestrator.RequireUnlinkedPath(target);
    }
    /// <summary>
    /// Compares full paths through GetRelativePath. For example, with root "/data", the path
    /// "/data/a" gives "a" (inside) and "/data" gives "." (inside), while "/other" gives "../other"
    /// (outside). On another Windows drive the result is rooted and therefore outside.
    /// </summary>
    private static bool Within(string path, string root)
    {
        string relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return relative == "." || (!Path.IsPathRooted(relative) && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && relative != "..");
    }
    /// <summary>
    /// Refuse replacement, then hash the written file and store the hash in a new
    /// ".sha256" sidecar.
    /// </summary>
    private static async Task<string> WriteNewJson<T>(string path, T value, CancellationToken ct)
    {
        // CreateNew throws if the file exists; the stream is closed before hashing so the hash
        // reflects the bytes flushed to disk.
        await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            await JsonSerializer.SerializeAsync(file, value, PrimeJson.Options, ct).ConfigureAwait(false);
            await file.FlushAsync(ct).ConfigureAwait(false);
        }
        // The returned hash is computed from the file as read back from disk, not from the
        // serialized value.
        string hash = TraceabilityService.ComputeFileSha256(path);
        await using (var sidecar = new FileStream(path + ".sha256", FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            await sidecar.WriteAsync(Encoding.UTF8.GetBytes(hash + "\n"), ct).ConfigureAwait(false);
            await sidecar.FlushAsync(ct).ConfigureAwait(false);
            return hash;
        }
    }

    /// <summary>
    /// Holds the sorted recorded rows, the raw-data manifest (null for a synthetic study without a
    /// root) and their combined hash.
    /// </summary>
    private sealed record OriginalSeal(InputFile[] RecordedInputs, DatasetManifest? StationManifest, string Hash);
}
