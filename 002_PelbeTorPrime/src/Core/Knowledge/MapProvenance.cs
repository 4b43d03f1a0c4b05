using System.Globalization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Frozen snapshot of one ramp's accepted map, with its output axis and how it was built.</summary>
public sealed class RampMapSource
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public DosyMapResult Map { get; set; } = null!;
    public double[] Axis { get; set; } = [];
    /// <summary>"DOSY" or the molecular mass model of the axis.</summary>
    public string AxisMode { get; set; } = "DOSY";
    public string CompatibilityKey { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
    public string AxisSupportPolicy { get; set; } = "";
    public Dictionary<string, string> AxisRecipe { get; set; } = new(StringComparer.Ordinal);
    public double[]? AxisLowerEdges { get; set; }
    public double[]? AxisUpperEdges { get; set; }
}

/// <summary>Average of compatible ramp maps on a common axis, with the snapshots it was built from.</summary>
public sealed class Average2D
{
    public string Schema { get; set; } = "pelbetor.ramp-map-average.v1";
    public string CompatibilityKey { get; set; } = "";
    public string AxisMode { get; set; } = "DOSY";
    public double[] Ppm { get; set; } = [];
    public double[] Axis { get; set; } = [];
    /// <summary>Averaged intensities, one row per ppm bin over <see cref="Axis"/>.</summary>
    public double[][] Grid { get; set; } = [];
    /// <summary>Weight of each source snapshot, in the order of <see cref="SourceSnapshots"/>.</summary>
    public double[] Weights { get; set; } = [];
    public RampMapSource[] SourceSnapshots { get; set; } = [];

    /// <summary>Equal-weight mean of compatible ramp maps (same compatibility key, ppm bins and output axis); nothing is resampled.</summary>
    public static Average2D From(IReadOnlyList<RampMapSource> sources)
    {
        if (sources is not { Count: >= 2 } || sources.Any(s => s?.Map is null)) throw new InvalidDataException("An inter-ramp average needs at least two captured ramp maps.");
        var first = sources[0];
        if (sources.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != sources.Count) throw new InvalidDataException("A ramp enters the average only once.");
        foreach (var s in sources)
        {
            s.Map.Validate();
            if (s.CompatibilityKey != first.CompatibilityKey || s.AxisMode != first.AxisMode || s.SourceFingerprint != FamilyMapCalibration.SourceFingerprint(s.Map))
                throw new InvalidDataException("Ramp maps with another acquisition scale, calibration or changed inversion cannot be averaged.");
            if (!s.Map.Ppm.SequenceEqual(first.Map.Ppm) || s.Axis.Length != first.Axis.Length || s.Map.MeasuredD.Length != s.Axis.Length
                || s.Axis.Where((x, i) => double.IsNaN(x) ? !double.IsNaN(first.Axis[i]) : !(Math.Abs(x / first.Axis[i] - 1) <= 1e-10)).Any())
                throw new InvalidDataException("Ramp maps must share ppm bins and the output axis; no axis is resampled.");
        }
        int bins = first.Map.Ppm.Length, n = first.Axis.Length; double weight = 1d / sources.Count;
        var grid = new double[bins][];
        for (int bin = 0; bin < bins; bin++)
        {
            grid[bin] = new double[n];
            foreach (var s in sources) for (int g = 0; g < n; g++) grid[bin][g] += weight * s.Map.Weights[bin * n + g];
        }
        return new Average2D
        {
            CompatibilityKey = first.CompatibilityKey, AxisMode = first.AxisMode, Ppm = [.. first.Map.Ppm], Axis = [.. first.Axis], Grid = grid,
            Weights = [.. sources.Select(_ => weight)], SourceSnapshots = [.. sources.Select(PrimeJson.Clone)]
        };
    }
}

/// <summary>A reviewed family calibration of the global map axis (log10 M = Intercept + Slope·log10 D), kept apart from the map.</summary>
public sealed class FamilyMapCalibrationRevision
{
    public const string CurrentSchema = "pelbetor.prime.family-map-calibration.v1";
    public string Schema { get; set; } = CurrentSchema;
    public Guid Id { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public string Family { get; set; } = "";
    public string StudyFingerprint { get; set; } = "";
    /// <summary><see cref="FamilyMapCalibration.SourceFingerprint"/> of the map it was reviewed on.</summary>
    public string SourceFingerprint { get; set; } = "";
    public double Slope { get; set; }
    public double Intercept { get; set; }
    public double MinimumMassDa { get; set; }
    public double MaximumMassDa { get; set; }
    public string Evidence { get; set; } = "";
}

/// <summary>Validation, description and source fingerprint of family map revisions.</summary>
public static class FamilyMapCalibration
{
    public static void ValidateCollection(IEnumerable<FamilyMapCalibrationRevision>? revisions)
    {
        if (revisions is null) return;
        var ids = new HashSet<Guid>();
        foreach (var r in revisions)
        {
            if (r is null || r.Schema != FamilyMapCalibrationRevision.CurrentSchema || r.Id == Guid.Empty || !ids.Add(r.Id)
                || string.IsNullOrWhiteSpace(r.Family) || string.IsNullOrWhiteSpace(r.Evidence)
                || !IsHash(r.StudyFingerprint) || !IsHash(r.SourceFingerprint)
                || !double.IsFinite(r.Slope) || r.Slope == 0 || !double.IsFinite(r.Intercept)
                || !double.IsFinite(r.MinimumMassDa) || !double.IsFinite(r.MaximumMassDa) || r.MinimumMassDa <= 0 || r.MaximumMassDa <= r.MinimumMassDa)
                throw new InvalidDataException("Invalid family map calibration revision.");
        }
    }

    public static string Describe(FamilyMapCalibrationRevision revision, string language)
    {
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        string law = $"log10 M = {revision.Intercept.ToString("G6", c)} + {revision.Slope.ToString("G6", c)} · log10 D";
        string range = $"{revision.MinimumMassDa.ToString("G4", c)}–{revision.MaximumMassDa.ToString("G4", c)} Da";
        return language == "es"
            ? $"Familia {revision.Family} · {law} · dominio {range}\nRevisión {revision.Id} ({revision.CreatedUtc:u}) sobre el mapa {revision.SourceFingerprint}; no modifica el mapa aceptado.\nEvidencia: {revision.Evidence}"
            : $"Family {revision.Family} · {law} · domain {range}\nRevision {revision.Id} ({revision.CreatedUtc:u}) on map {revision.SourceFingerprint}; the accepted map is not changed.\nEvidence: {revision.Evidence}";
    }

    /// <summary>Deterministic hash of the accepted inversion and correction of a map.</summary>
    /// <remarks>Leaves out run time, solver log text and review reports, which a recomputation or a report view may rewrite.</remarks>
    public static string SourceFingerprint(DosyMapResult map)
    {
        ArgumentNullException.ThrowIfNull(map);
        return PrimeJson.Hash(new
        {
            map.InputManifestSha256, map.Options, map.Ppm, map.WidthPpm, map.BValuesSi, map.MeasuredD, map.Excluded, map.Weights, map.SourceSpectralBinPoints,
            map.SolverStatus, map.RelativeResidual, map.SignedV22Fit, map.ForwardModel,
            Correction = new { map.ReferenceFactor, map.TemperatureFactor, map.OutputTemperatureK, Calibration = map.Calibration.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray(), map.ReferenceExtractions }
        });
    }

    static bool IsHash(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
}
