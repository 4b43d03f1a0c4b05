using System.Numerics;
using System.Text.Json.Serialization;
using PelbeTor.Core;

namespace PelbeTor.Prime;

public sealed class ReferenceRegion
{
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "Patrón";
    public double Ppm { get; set; }
    public double HalfWidthPpm { get; set; } = 0.04;
    public double ExpectedDAtAcquisition { get; set; } = 1.0;
    public string Evidence { get; set; } = "";
    /// <summary>Set only by a reviewed reference catalogue/extraction workflow.</summary>
    public bool Reviewed { get; set; }
    /// <summary>
    /// The summary is below this attribute and so is not attached to the property as documentation.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    /// <summary>
    /// Optional per-reference cylinder radius from a reviewed molecular/concentration
    /// approximation. Prime stores it only as provenance/radius metadata; it is not
    /// passed to NMR_inv's dimensionless singlet diffusion-bin kernel.
    /// </summary>
    public double? RadiusAngstrom { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceExtractionSpec? Extraction { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    /// <summary>Reviewed catalogue version supplying the default/radius metadata.</summary>
    public string? CatalogueId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    /// <summary>Non-cryptographic source provenance; raw ReferenceRows always remain a fingerprint.</summary>
    public string? SourceFingerprint { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExtractionReviewSha256 { get; set; }
}
