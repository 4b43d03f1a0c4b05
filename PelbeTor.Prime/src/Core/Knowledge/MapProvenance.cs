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
