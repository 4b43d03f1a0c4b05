using System.Globalization;
using System.Text.Json.Serialization;

namespace PelbeTor.Prime;

/// <summary>Verdict of a routed station run: the software run completed (advisory only, never scientific acceptance), the release it targeted, and the NO-GO reason.</summary>
public sealed record BeatrixRouteApproval(bool AdvisoryComplete, string TargetVersion, string Reason);

/// <summary>The interpretation context a routed run is bound to: the SHA-256 of the study and options it planned.</summary>
public sealed record BeatrixRouteContext(string Sha256);

/// <summary>What routing added to the plan. Not part of the plan file: the plan stays the immutable input ExecuteAsync wrote.</summary>
public sealed partial class BeatrixPrimeStationPlan
{
    [JsonIgnore] public BeatrixRouteApproval Approval { get; internal set; } = new(false, BeatrixPrimeStationOrchestrator.TargetVersion, "Not routed / Sin enrutar.");
    [JsonIgnore] public BeatrixRouteContext? Context { get; internal set; }
    /// <summary>The new session the run produced (its map embedded in the routed result); null unless the run completed.</summary>
    [JsonIgnore] public PrimeSession? Embedding { get; internal set; }
    /// <summary>The execution receipt (execution_receipt.json) once the audit store was written; null when nothing was executed.</summary>
    [JsonIgnore] public string? StationPacket { get; internal set; }
    /// <summary>Workspace modules the result offers: "map:&lt;session file&gt;", then "attenuation:&lt;ppm&gt;" of the first omitted column.</summary>
    [JsonIgnore] public IReadOnlyList<string> NextModules { get; internal set; } = [];
}

public sealed partial class BeatrixPrimeStationOrchestrator
{
    /// <summary>The live study and options the station routes; read once, on the caller's thread, when routing starts.</summary>
    private readonly Func<(PrimeStudy Study, PrimeMapOptions Options)>? context;

    public BeatrixPrimeStationOrchestrator(Func<(PrimeStudy Study, PrimeMapOptions Options)> context) : this() => this.context = context;

    internal BeatrixPrimeStationOrchestrator(Func<(PrimeStudy Study, PrimeMapOptions Options)> context,
        Func<PrimeStudy, PrimeMapOptions, IProgress<string>?, CancellationToken, PrimeMap> engine,
        Action<PrimeStudy, PrimeMapOptions, CancellationToken> validator) : this(engine, validator) => this.context = context;

    /// <summary>Release of the map engine a routed run targets.</summary>
    public static string TargetVersion => "Prime " + (typeof(MapPipeline).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>
    /// Plans the live study (PrepareAsync, output under <paramref name="folder"/>) and, when the plan can run, executes it
    /// (ExecuteAsync). A blocked plan or a failed run comes back as a NO-GO with its reason; only cancellation throws.
    /// The rows must be the live study's, so a request made for another acquisition is refused.
    /// </summary>
    public async Task<BeatrixPrimeStationPlan> RouteAsync(string request, AcquisitionRow[]? rows, DirectoryInfo folder, IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        if (string.IsNullOrWhiteSpace(request)) throw new ArgumentException("Describe the request / Describa la petición.");
        var (study, options) = context?.Invoke() ?? throw new InvalidOperationException("No live Prime study is bound to this station / La estación no tiene un estudio Prime.");
        if (rows is null || !rows.SequenceEqual(study.Rows))
            throw new InvalidOperationException("The routed acquisition rows are not the live study's / Las filas enrutadas no son las del estudio activo.");
        progress?.Report("Beatrix · " + request.Trim());
        var plan = await PrepareAsync(study, options, folder.FullName, ct).ConfigureAwait(false);
        plan.Context = new(plan.SourceContextSha256);
        if (!plan.CanExecute)
        {
            plan.Approval = new(false, TargetVersion, string.Join("; ", plan.ValidationIssues));
            return plan;
        }
        string receipt = Path.Combine(plan.AuditDirectory, "execution_receipt.json");
        try
        {
            var run = await ExecuteAsync(plan, study, options, progress, ct).ConfigureAwait(false);
            plan.StationPacket = run.AuditReceiptPath;
            plan.Embedding = run.Session;
            plan.Approval = new(true, TargetVersion, "");
            var modules = new List<string> { "map:" + Path.Combine(plan.OutputDirectory, "session.prime.json") };
            if (run.Session.Map?.Raw.Attenuation?.Columns.FirstOrDefault(c => c.Route == "omitted") is { } omitted)
                modules.Add("attenuation:" + omitted.Ppm.ToString("R", CultureInfo.InvariantCulture));
            plan.NextModules = modules.AsReadOnly();
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            plan.Approval = new(false, TargetVersion, failure.Message);
            plan.StationPacket = File.Exists(receipt) ? receipt : null;
        }
        return plan;
    }
}
