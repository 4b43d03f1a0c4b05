using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>The report-map selection; serialised into report_map_selection.json. Valid as constructed.</summary>
public sealed class ReportMapOptions
{
    public static readonly string[] Modes = ["none", "DOSY", "ZenteTix"];
    public static readonly string[] Sources = ["live", "frozen-average"];

    /// <summary>"none", "DOSY" or "ZenteTix".</summary>
    public string Mode { get; set; } = "DOSY";
    /// <summary>"live" (the ramps' own map snapshots) or "frozen-average" (a captured average archive).</summary>
    public string Source { get; set; } = "live";
    public bool IncludeSavedProjectionComponents { get; set; }
    /// <summary>Response basis of the illustrative projection scenario; null for none.</summary>
    public string? IllustrativeProjectionResponse { get; set; }

    public void Validate()
    {
        if (!Modes.Contains(Mode, StringComparer.Ordinal))
            throw new InvalidDataException($"Unknown report map mode '{Mode}'.");
        if (!Sources.Contains(Source, StringComparer.Ordinal))
            throw new InvalidDataException($"Unknown report map source '{Source}'.");
        if (IllustrativeProjectionResponse is not null && string.IsNullOrWhiteSpace(IllustrativeProjectionResponse))
            throw new InvalidDataException("An illustrative projection response must be named or left out.");
    }
}

/// <summary>One sample's report map: the figure, or the reason it is unavailable, bound to its ramps.</summary>
public sealed record ReportMapPreparation(ReportMapFigure? Figure, string? UnavailableReason, string SampleKey,
    string SampleLabel, string[] SourceIds);

/// <summary>A rendered report map: its metadata, the folder the provider left it in, and the PNG bytes.</summary>
public sealed record ReportMapFigure(ReportMapFigureMetadata Metadata, string Folder, byte[] PngBytes);

/// <summary>What a report map figure shows and which ramps it comes from.</summary>
public sealed record ReportMapFigureMetadata
{
    public string Mode { get; init; } = "";
    public string SampleKey { get; init; } = "";
    public string SampleLabel { get; init; } = "";
    public string Language { get; init; } = "";
    public string[] SourceIds { get; init; } = [];
    public Guid RevisionId { get; init; } = Guid.NewGuid();
    /// <summary>Set when the figure comes from a captured (frozen) average archive.</summary>
    public string? CapturedAverageSha256 { get; init; }

    public string Caption(string language)
    {
        var es = language == "es";
        var source = CapturedAverageSha256 is null
            ? (es ? "rampas " : "ramps ") + string.Join("; ", SourceIds)
            : (es ? "promedio capturado SHA-256 " : "captured average SHA-256 ") + CapturedAverageSha256;
        return $"{(es ? "Mapa" : "Map")} {Mode} · {SampleLabel} · {(es ? "fuente" : "source")}: {source}. {(es ? "Revisión" : "Revision")} {RevisionId:N}.";
    }
}

/// <summary>
/// Checks and labels of report map figures. A provider leaves in the figure folder: the PNG (<see cref="PngFileName"/>),
/// the metadata as <see cref="MetadataFile"/>, one explanation per language (<see cref="ExplanationFile"/>), and either
/// sources.json (live: RampMapSource[]) or <see cref="AverageFile"/> (frozen average: Average2D, SHA-256 in the metadata).
/// </summary>
public static class ReportMapFigures
{
    public const string MetadataFile = "figure.json", AverageFile = "average.json";

    public static string PngFileName(ReportMapFigureMetadata metadata) => metadata.CapturedAverageSha256 is null ? "map.png" : $"map-{metadata.Language}.png";
    public static string ExplanationFile(string language) => $"explanation-{language}.json";

    /// <summary>Checks the PNG bytes against the metadata and the files in the figure folder.</summary>
    public static void Verify(ReportMapFigure figure)
    {
        ArgumentNullException.ThrowIfNull(figure);
        var m = figure.Metadata ?? throw new InvalidDataException("The report map has no metadata.");
        ZentetixReportFigures.PngDimensions(figure.PngBytes);
        if (m.Mode is not ("DOSY" or "ZenteTix") || m.Language is not ("es" or "en") || string.IsNullOrWhiteSpace(m.SampleKey) || string.IsNullOrWhiteSpace(m.SampleLabel)
            || m.SourceIds is not { Length: > 0 } || m.SourceIds.Any(string.IsNullOrWhiteSpace) || m.RevisionId == Guid.Empty
            || m.CapturedAverageSha256 is { } captured && !ScientificReviewReporting.IsSha256(captured))
            throw new InvalidDataException("The report map metadata is incomplete.");
        var png = Path.Combine(figure.Folder, PngFileName(m));
        if (!File.Exists(png) || !File.ReadAllBytes(png).AsSpan().SequenceEqual(figure.PngBytes))
            throw new InvalidDataException("The report map PNG differs from the image in its folder.");
        var stored = System.Text.Json.JsonSerializer.Deserialize<ReportMapFigureMetadata>(File.ReadAllText(Path.Combine(figure.Folder, MetadataFile)), PrimeJson.Options);
        if (stored is null || PrimeJson.Hash(stored) != PrimeJson.Hash(m))
            throw new InvalidDataException("The report map metadata differs from the one stored with the figure.");
        if (m.CapturedAverageSha256 is { } sha && TraceabilityService.ComputeFileSha256(Path.Combine(figure.Folder, AverageFile)) != sha)
            throw new InvalidDataException("The captured average behind the report map changed.");
    }

    /// <summary>The sample key cut to at most <paramref name="length"/> characters.</summary>
    public static string DisplaySampleKey(string key, int length) => key[..Math.Min(length, key.Length)];
}

/// <summary>The explanation the provider left next to a report map figure.</summary>
public sealed record ReportMapFigureExplanation(string CaptionSuffix, IReadOnlyList<string> Provenance)
{
    /// <summary>Reads the explanation files in <c>figure.Folder</c> for the given language.</summary>
    public static ReportMapFigureExplanation Read(ReportMapFigure figure, string language)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("An explicit report language is required.", nameof(language));
        var path = Path.Combine(figure.Folder, ReportMapFigures.ExplanationFile(language));
        var read = File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<ReportMapFigureExplanation>(File.ReadAllText(path), PrimeJson.Options) : null;
        if (read is not { CaptionSuffix: not null, Provenance: not null } || read.Provenance.Any(line => line is null))
            throw new InvalidDataException("The report map explanation is missing or incomplete.");
        return read;
    }
}

/// <summary>Reads the captured average archive behind a frozen-average report map.</summary>
public static class ReportMapCapturedAverage
{
    public static async Task<Average2D> ReadAverageAsync(string folder, CancellationToken ct)
    {
        var average = await PrimeJson.ReadAsync<Average2D>(Path.Combine(folder, ReportMapFigures.AverageFile), ct);
        if (average.Schema != "pelbetor.ramp-map-average.v1" || average.SourceSnapshots is not { Length: > 0 } || average.SourceSnapshots.Any(s => s?.Map is null)
            || average.Weights?.Length != average.SourceSnapshots.Length || average.Grid?.Length != average.Ppm?.Length || average.Grid.Any(row => row?.Length != average.Axis?.Length))
            throw new InvalidDataException("The captured average archive is incomplete or of another schema.");
        return average;
    }
}
