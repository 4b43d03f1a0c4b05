using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Decomposition of the ppm-integrated lateral projection into bands plus an unassigned remainder.</summary>
public sealed class DosyProjectionModel
{
    public const string LegacyProtocol = "legacy-v1", DictionaryMarginalProtocol = "dictionary-marginal-v1",
        FreeGaussianProtocol = "ppm-block-gaussian-1se-v1", LateralModesProtocol = "lateral-modes-v2-audited";

    public DosyProjectionOptions Options { get; set; } = new();
    /// <summary>The decomposition actually run: the options' protocol, LegacyProtocol or DictionaryMarginalProtocol.</summary>
    public string Protocol { get; set; } = LegacyProtocol;
    public double[] Axis { get; set; } = [];
    /// <summary>The mass model of the axis ("DOSY", "ps", ...).</summary>
    public string AxisMode { get; set; } = "";
    public string SourceRepresentation { get; set; } = "original";
    /// <summary>DosyGaussianField.Fingerprint of the map and axis.</summary>
    public string InputSha256 { get; set; } = "";
    /// <summary>PrimeJson.Hash of the field in a model view; empty (or InputSha256) for the original view.</summary>
    public string SourceSha256 { get; set; } = "";
    public string Status { get; set; } = "";
    public int UnresolvedModes { get; set; }
    public double RelativeError { get; set; }
    public DosyProjectionBand[] Bands { get; set; } = [];
    /// <summary>Observed projection, density per log10 coordinate (DosyFieldDisplay.Projection of the source representation).</summary>
    public double[] Observed { get; set; } = [];
    /// <summary>Band density curves [band][bin], same units as Observed.</summary>
    public double[][] Profiles { get; set; } = [];
    public double[] Unassigned { get; set; } = [];
    public double UnassignedAreaFraction { get; set; }
    public DosyProjectionSupportAudit? SupportAudit { get; set; }

    [JsonIgnore] public bool IsFreeGaussianOrder => Protocol == FreeGaussianProtocol;
    [JsonIgnore] public bool IsMixtureLobes => Protocol == LateralModesProtocol;
    [JsonIgnore] public bool IsDictionaryMarginal => Protocol == DictionaryMarginalProtocol;
    /// <summary>The saved fit follows the recipe its options name.</summary>
    [JsonIgnore] public bool IsRecipeCompatible => Options is not null && (Options.DecompositionProtocol is { } p
        ? Protocol == p : Protocol is LegacyProtocol or DictionaryMarginalProtocol);
    /// <summary>A current (non-legacy) recipe was run.</summary>
    [JsonIgnore] public bool IsCurrent => IsRecipeCompatible && Options.DecompositionProtocol is not null;

    public double[] MomentProfile(int band)
    {
        if (band < 0 || band >= Bands.Length || band >= Profiles.Length) throw new ArgumentOutOfRangeException(nameof(band));
        return (double[])Profiles[band].Clone();
    }

    public string Summary(string lang)
    {
        bool es = lang == "es"; var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        return string.Format(c, es
            ? "Proyección ({0}, {1}): {2} bandas; estado {3}; modos no resueltos {4}; sin asignar {5:P1}; residuo relativo {6:P2}. Las bandas son descriptivas, no especies."
            : "Projection ({0}, {1}): {2} bands; status {3}; unresolved modes {4}; unassigned {5:P1}; relative residual {6:P2}. Bands are descriptive, not species.",
            Protocol, SourceRepresentation, Bands.Length, Status, UnresolvedModes, UnassignedAreaFraction, RelativeError);
    }

    public string BandEvidenceDescription(int band, string lang)
    {
        if (band < 0 || band >= Bands.Length) throw new ArgumentOutOfRangeException(nameof(band));
        var b = Bands[band]; bool es = lang == "es"; var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        string what = b.IsCensoredContinuous ? es ? "banda continua censurada en el borde del eje: su centro y anchura no son identificables" : "continuous band censored at the axis edge: its centre and width are not identifiable"
            : b.IsMixture ? es ? "mezcla de lóbulos no separables" : "mixture of unresolved lobes"
            : b.Kind == "discrete" ? es ? "componente discreto" : "discrete component"
            : es ? "gaussiana en log10" : "log10 Gaussian";
        return string.Format(c, es ? "{0}; centro {1:G4}, σ {2:G3} décadas, área {3:P1}, {4} picos cruzados." : "{0}; centre {1:G4}, σ {2:G3} decades, area {3:P1}, {4} cross peaks.",
            what, b.Center, b.SigmaLog, b.AreaFraction, b.Peaks.Length);
    }

    public void Validate(DosyMapResult raw, double[] axis, string massModel, DosyGaussianField? field, string representation)
    {
        static bool Fine(double[]? v, int n) => v is not null && v.Length == n && v.All(x => double.IsFinite(x) && x >= 0);
        int n = axis.Length;
        if (Options is null || string.IsNullOrWhiteSpace(Protocol) || string.IsNullOrWhiteSpace(Status) || AxisMode != massModel
            || SourceRepresentation != representation || InputSha256 != DosyGaussianField.Fingerprint(raw, axis)
            || Axis is null || !Axis.AsSpan().SequenceEqual(axis) || Bands is null || Profiles is null || Profiles.Length != Bands.Length
            || !Fine(Observed, n) || !Fine(Unassigned, n) || Profiles.Any(p => !Fine(p, n)) || UnresolvedModes < 0
            || !double.IsFinite(RelativeError) || RelativeError < 0 || !double.IsFinite(UnassignedAreaFraction) || UnassignedAreaFraction is < 0 or > 1
            || (representation == "model" ? field is null || SourceSha256 != PrimeJson.Hash(field) : SourceSha256.Length != 0 && SourceSha256 != InputSha256)
            || IsDictionaryMarginal && (field is null || representation != "model" || Bands.Length > field.Components.Length))
            throw new InvalidDataException("La proyección guardada no corresponde a este mapa, eje o representación.");
        Options.Validate();
        if (Bands.Any(b => b is null || string.IsNullOrWhiteSpace(b.Id) || string.IsNullOrWhiteSpace(b.Kind) || b.Peaks is null
                || !double.IsFinite(b.Center) || !double.IsFinite(b.LogCenter) || !double.IsFinite(b.SigmaLog) || b.SigmaLog < 0
                || !double.IsFinite(b.AreaFraction) || b.AreaFraction is < 0 or > 1 || b.Peaks.Any(p => p is null || !double.IsFinite(p.Ppm) || !double.IsFinite(p.Q)))
            || Bands.Select(b => b.Id).Distinct().Count() != Bands.Length
            || Observed.Sum() > 0 && Math.Abs(Bands.Sum(b => b.AreaFraction) + UnassignedAreaFraction - 1) > 1e-6)
            throw new InvalidDataException("Bandas de la proyección no válidas o áreas que no suman uno con la parte sin asignar.");
        // The observed curve must replay the display projection of the same representation.
        double[] expected = new DosyFieldDisplay(raw, axis, field, representation).Projection;
        double tolerance = Math.Max(1e-300, expected.Select(Math.Abs).DefaultIfEmpty(0).Max()) * 1e-9;
        if (expected.Where((v, i) => Math.Abs(v - Observed[i]) > tolerance).Any())
            throw new InvalidDataException("La proyección observada no reproduce el mapa guardado.");
    }

    /// <param name="band">-1 = all bands.</param>
    public Task ExportAsync(DosyMapResult raw, string folder, AnalysisSettings settings, int band, string? fileStem,
        DosyGaussianField? field, bool writeComponentCsvs, CancellationToken ct = default) => throw new NotImplementedException("P6");
}

/// <summary>One band of the lateral projection; Center = 10^LogCenter on the map axis.</summary>
public sealed class DosyProjectionBand
{
    public string Id { get; set; } = "";
    /// <summary>"gaussian", "discrete", "censored-continuous" or "mixture".</summary>
    public string Kind { get; set; } = "gaussian";
    public double Center { get; set; }
    public double LogCenter { get; set; }
    public double SigmaLog { get; set; }
    public double AreaFraction { get; set; }
    public DosyCrossPeak[] Peaks { get; set; } = [];
    [JsonIgnore] public bool IsCensoredContinuous => Kind == "censored-continuous";
    [JsonIgnore] public bool IsMixture => Kind == "mixture";
}

/// <summary>A 2-D cross peak of a band: spectral position and axis coordinate.</summary>
public sealed class DosyCrossPeak
{
    public double Ppm { get; set; }
    public double Q { get; set; }
}

/// <summary>Binds an audited projection to the forward operator (b values, D grid, exclusions) it was fitted against.</summary>
public sealed class DosyProjectionSupportAudit
{
    public string OperatorSha256 { get; set; } = "";

    public bool OperatorMatches(DosyMapResult raw)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var v in new[] { raw.BValuesSi, raw.MeasuredD })
        { hash.AppendData(BitConverter.GetBytes(v.Length)); hash.AppendData(MemoryMarshal.AsBytes(v.AsSpan())); }
        hash.AppendData(raw.Excluded.Select(x => x ? (byte)1 : (byte)0).ToArray());
        return string.Equals(OperatorSha256, Convert.ToHexString(hash.GetHashAndReset()), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Decomposes the projection into bands; model order by DosyProjectionOptions.DecompositionProtocol, deterministic.</summary>
public static class DosyProjectionFitter
{
    public static DosyProjectionModel Fit(DosyMapResult raw, double[] axis, string massModel, DosyProjectionOptions options,
        IProgress<string>? progress, CancellationToken ct, DosyGaussianField? field, string representation) => throw new NotImplementedException("P6");
}

/// <summary>Report table of a saved projection: row 0 is global, then one row per band; at least 7 columns.</summary>
public sealed record ProjectionComponentSummary(string[] Headers, string[][] Rows, string Note)
{
    /// <summary>Also a validator: throws when a review is not bound to this projection.</summary>
    public static ProjectionComponentSummary From(DosyProjectionModel p, string projectionHash, string language, ProjectionPopulationEvidence[] reviews)
    {
        ArgumentNullException.ThrowIfNull(p); ArgumentNullException.ThrowIfNull(reviews);
        if (reviews.Any(r => r is null || !string.Equals(r.ProjectionSha256, projectionHash, StringComparison.OrdinalIgnoreCase)
                || !p.Bands.Any(b => b.Id == r.BandId) || string.IsNullOrWhiteSpace(r.Assessment))
            || reviews.Select(r => r.BandId).Distinct().Count() != reviews.Length)
            throw new InvalidDataException("A population review does not belong to this projection.");
        throw new NotImplementedException("P6");
    }

    /// <param name="response">ReportMapOptions.IllustrativeProjectionResponse: the assumed signal response of the illustrative scenario.</param>
    public static ProjectionComponentSummary Scenario(DosyProjectionModel p, string projectionHash, string language, string response) =>
        throw new NotImplementedException("P6");
}

/// <summary>A reviewer's population assessment of one band, bound to the projection hash.</summary>
public sealed class ProjectionPopulationEvidence
{
    public string ProjectionSha256 { get; set; } = "";
    public string BandId { get; set; } = "";
    public string Assessment { get; set; } = "";
    public string Evidence { get; set; } = "";
}
