using System.Globalization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>One marker on a report spectrum: a reference line or a monitored signal window.</summary>
public sealed record ReportSpectrumAnnotation
{
    public string SourceId { get; init; } = "";
    public string Id { get; init; } = "";
    /// <summary>"reference" or "monitored".</summary>
    public string Kind { get; init; } = "";
    public string Label { get; init; } = "";
    public double Ppm { get; init; }
    public double? HalfWidthPpm { get; init; }
}

/// <summary>The canonical (sorted, de-duplicated) set of spectrum markers of a report figure.</summary>
public sealed record ReportSpectrumAnnotations
{
    public const string CurrentSchema = "pelbetor.report-spectrum-annotations.v1";
    public string Schema { get; init; } = CurrentSchema;
    public ReportSpectrumAnnotation[] Items { get; init; } = [];

    /// <summary>Sorts the markers and drops exact duplicates; two different markers with one Id are refused.</summary>
    public static ReportSpectrumAnnotations Create(IEnumerable<ReportSpectrumAnnotation> annotations)
    {
        ArgumentNullException.ThrowIfNull(annotations);
        var items = annotations.Select(a => a ?? throw new InvalidDataException("A report spectrum annotation is missing.")).ToArray();
        var unique = items.GroupBy(a => a.Id, StringComparer.Ordinal).Select(group => group.Distinct().Count() == 1 ? group.First()
            : throw new InvalidDataException($"Report spectrum annotation '{group.Key}' has conflicting contents.")).ToArray();
        return new ReportSpectrumAnnotations { Items = Canonical(unique) };
    }

    static ReportSpectrumAnnotation[] Canonical(IEnumerable<ReportSpectrumAnnotation> items) =>
        items.OrderBy(a => a.SourceId, StringComparer.Ordinal).ThenBy(a => a.Kind, StringComparer.Ordinal)
            .ThenBy(a => a.Ppm).ThenBy(a => a.Id, StringComparer.Ordinal).ToArray();

    /// <summary>Refuses unknown schema, kinds, non-finite positions, duplicate ids, non-canonical order or foreign sources.</summary>
    public void Validate(string[] allowedSourceIds)
    {
        ArgumentNullException.ThrowIfNull(allowedSourceIds);
        if (Schema != CurrentSchema || Items is null || Items.Any(a => a is null))
            throw new InvalidDataException("Report spectrum annotations are missing or of another schema.");
        foreach (var a in Items)
            if (string.IsNullOrWhiteSpace(a.Id) || !allowedSourceIds.Contains(a.SourceId, StringComparer.Ordinal)
                || a.Kind is not ("reference" or "monitored") || a.Label is null || !double.IsFinite(a.Ppm)
                || a.HalfWidthPpm is { } half && (!double.IsFinite(half) || half <= 0))
                throw new InvalidDataException("A report spectrum annotation is invalid or belongs to another source.");
        if (Items.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count() != Items.Length || !Items.SequenceEqual(Canonical(Items)))
            throw new InvalidDataException("Report spectrum annotations are duplicated or not in canonical order.");
    }

    /// <summary>SHA-256 of the canonical JSON.</summary>
    public string Sha256() => PrimeJson.Hash(this);

    /// <summary>One caption line listing the markers, with each source shown by its label.</summary>
    public string Caption(string language, Dictionary<string, string> sourceLabels)
    {
        var es = language == "es";
        if (Items.Length == 0) return es ? "Sin marcadores espectrales." : "No spectrum markers.";
        string F(double value) => value.ToString("G6", CultureInfo.InvariantCulture);
        var markers = Items.Select(a =>
            $"{(a.Kind == "reference" ? es ? "referencia" : "reference" : es ? "monitorizada" : "monitored")} {a.Label} (δ {F(a.Ppm)}{(a.HalfWidthPpm is { } h ? " ± " + F(h) : "")} ppm; "
            + $"{(es ? "fuente" : "source")} {sourceLabels.GetValueOrDefault(a.SourceId, a.SourceId)})");
        return (es ? "Marcadores espectrales: " : "Spectrum markers: ") + string.Join("; ", markers) + ".";
    }
}
