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

/// <summary>Checks and labels of report map figures.</summary>
public static class ReportMapFigures
{
    /// <summary>Checks the PNG bytes against the metadata and the files in the figure folder.</summary>
    public static void Verify(ReportMapFigure figure) => throw new NotImplementedException("P8");

    /// <summary>The sample key cut to at most <paramref name="length"/> characters.</summary>
    public static string DisplaySampleKey(string key, int length) => key[..Math.Min(length, key.Length)];
}

/// <summary>The explanation the provider left next to a report map figure.</summary>
public sealed record ReportMapFigureExplanation(string CaptionSuffix, IReadOnlyList<string> Provenance)
{
    /// <summary>Reads the explanation files in <c>figure.Folder</c> for the given language.</summary>
    public static ReportMapFigureExplanation Read(ReportMapFigure figure, string language) => throw new NotImplementedException("P8");
}

/// <summary>Reads the captured average archive behind a frozen-average report map.</summary>
public static class ReportMapCapturedAverage
{
    public static Task<Average2D> ReadAverageAsync(string folder, CancellationToken ct) => throw new NotImplementedException("P8");
}
