/*
 * Builds the metadata and bilingual caption for a global apparent-mass map report, and gathers the
 * spectrum annotations that such a report can carry. Capture turns calibration references into
 * annotations and, when given a session of the same study, also that session's monitored peaks,
 * distributions and linear fits. It then passes the list through ReportSpectrumAnnotations.Create
 * and validates it against the one source id. The metadata record can hold the result, and Caption
 * appends the annotations' own caption, keyed by study fingerprint to the experiment list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PelbeTor.Core;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace PelbeTor.Prime;

public sealed record PrimeZentetixReportMetadata
{
    public string Schema { get; init; } = "pelbetor.prime.report-zentetix.v1";
    public string HashContract { get; init; } = "prime-report-scientific-writable-v1";
    /// <summary>
    /// With WhenWritingNull, these three members are left out of the JSON when null, so reports
    /// without annotations carry no keys for them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PresentationRevision { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportSpectrumAnnotations? SpectrumAnnotations { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SpectrumAnnotationsSha256 { get; init; }
    /// <summary>
    /// Each construction draws a new RevisionId and CreatedUtc unless an initializer sets them, so
    /// two records built from the same data differ here.
    /// </summary>
    public Guid RevisionId { get; init; } = Guid.NewGuid();
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string StudyFingerprint { get; init; } = "";
    public string SourceSessionSha256 { get; init; } = "";
    public string SourceMapSha256 { get; init; } = "";
    public string MapSha256 { get; init; } = "";
    public string RawMapSha256 { get; init; } = "";
    public string PngSha256 { get; init; } = "";
    public string Language { get; init; } = "";
    public string ComputationCulture { get; init; } = "";
    public string SourceKind { get; init; } = "";
    /// <summary>
    /// Caption joins these with ", ", for example [3, 5] gives "3, 5". An empty array leaves the
    /// list text empty.
    /// </summary>
    public int[] Experiments { get; init; } = [];
    public string MolecularModel { get; init; } = "";
    public string MolecularEvidence { get; init; } = "";
    public string Representation { get; init; } = "original";
    public string SolverStatus { get; init; } = "";
    public double ReferenceFactor { get; init; }
    public double TemperatureFactor { get; init; }
    public double OutputTemperatureK { get; init; }
    public bool FullRange { get; init; } = true;
    /// <summary>
    /// Caption multiplies by 100 and formats with G4, so .02 prints as "2%" and 0.125 as "12.5%".
    /// </summary>
    public double VisualRelativeThreshold { get; init; } = .02;
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }

    public string Caption(string language)
    {
        // Only the exact string "es" selects Spanish. Values such as "ES" or "es-ES" fall back to
        // English.
        var es = language == "es";
        var experiments = string.Join(", ", Experiments);
        // Representation, range and visual threshold are stated from Representation, FullRange and
        // VisualRelativeThreshold, so the caption describes the map it accompanies.
        return $"{(es ? $"Experimentos de esta rampa: {experiments}. Modelo molecular {MolecularModel}. " : $"Experiments in this ramp: {experiments}. Molecular model {MolecularModel}. ")}" +
            $"{(es ? $"Mapa global en masa aparente derivado del eje D completo; factores aplicados una sola vez. Representación {(Representation == "original" ? "original" : "modelada")}, {(FullRange ? "rango completo" : "rango parcial")}, umbral visual {VisualRelativeThreshold * 100:G4} %. No es la distribución de una única señal. " : $"Global apparent-mass map derived from the complete D axis; factors applied once. {(Representation == "original" ? "Original" : "Model")} representation, {(FullRange ? "full range" : "partial range")}, {VisualRelativeThreshold * 100:G4}% visual threshold. This is not a single-signal distribution. ")}" +
            $"{(es ? $"Origen {SourceKind}; estado del solver {SolverStatus}. " : $"Source {SourceKind}; solver status {SolverStatus}. ")}" +
            $"fRef={ReferenceFactor:G9}; fT={TemperatureFactor:G9}; T={OutputTemperatureK:G9} K. " +
            $"{(es ? "Calibración revisada: " : "Reviewed calibration: ")}{MolecularEvidence}\n" +
            $"{(es ? "No valida masas absolutas, especies ni ausencia de convección. " : "It does not validate absolute masses, species or absence of convection. ")}" +
            $"Revision {RevisionId:N}. Map SHA-256 {MapSha256}. PNG SHA-256 {PngSha256}." +
            (SpectrumAnnotations is null ? "" : "\n" + SpectrumAnnotations.Caption(
                language,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [StudyFingerprint] = experiments
                }));
    }
}

public static class PrimeReportSpectrumAnnotations
{
    public static ReportSpectrumAnnotations? Capture(
        PrimeSession? session,
        CalibrationResult calibration,
        string sourceId,
        string studyFingerprint)
    {
        // Calibration and a non-blank fingerprint are required. Session may be null, and then only
        // reference annotations are produced.
        ArgumentNullException.ThrowIfNull(calibration);
        ArgumentException.ThrowIfNullOrWhiteSpace(studyFingerprint);
        // A session whose Study is null has a null fingerprint, which never equals the validated
        // non-blank one, so it throws here too.
        if (session is not null && session.Study?.Fingerprint != studyFingerprint)
            throw new InvalidDataException("Report monitored selections belong to another acquired study.");
        var annotations = new List<ReportSpectrumAnnotation>();
        // Reference ids hash only the name and ppm, so two references with equal name and ppm get
        // the same id.
        annotations.AddRange(calibration.References.Select(reference => new ReportSpectrumAnnotation
        {
            SourceId = sourceId,
            Id = $"reference:{PrimeJson.Hash(new { reference.Name, reference.Ppm })}",
            Kind = "reference",
            Ppm = reference.Ppm,
            Label = reference.Name
        }));
        // After the throw above, this test reduces to session being non-null. The repeated
        // fingerprint check keeps the branch self-contained.
        if (session is not null && session.Study?.Fingerprint == studyFingerprint)
        {
            // The current Peak is appended to the saved list. If it is also in Peaks, the
            // DistinctBy below keeps only the first copy.
            var peaks = session.Peaks.Concat(session.Peak is null ? [] : [session.Peak]);
            // Peaks are filtered on their own fingerprint, then deduplicated on center, half-width
            // and the hash of the original-point extraction. An empty string stands in for a
            // missing extraction. Labels read UiText.Language at capture time, not the language
            // later passed to Caption.
            annotations.AddRange(peaks
                .Where(peak => peak.StudyFingerprint == studyFingerprint)
                .DistinctBy(peak => (
                    peak.CenterPpm,
                    peak.HalfWidthPpm,
                    OriginalPoint: peak.OriginalPointExtraction is null
                        ? "" : PrimeJson.Hash(peak.OriginalPointExtraction)))
                .Select(peak => new ReportSpectrumAnnotation
                {
                    SourceId = sourceId,
                    Id = "mono:" + (peak.OriginalPointExtraction is null
                        ? PrimeJson.Hash(new { peak.CenterPpm, peak.HalfWidthPpm, studyFingerprint })
                        : PrimeJson.Hash(new { peak.CenterPpm, peak.HalfWidthPpm, studyFingerprint, peak.OriginalPointExtraction })),
                    Kind = "monitored",
                    Ppm = peak.CenterPpm,
                    HalfWidthPpm = peak.HalfWidthPpm,
                    Label = "δ " + peak.CenterPpm.ToString("G8", CultureInfo.InvariantCulture)
                        + " ppm" + (peak.OriginalPointExtraction is null
                            ? ""
                            : UiText.Language == "es"
                                ? " · punto original normalizado"
                                : " · normalized original point")
                }));
            // Distributions are not deduplicated. Each id comes from its Guid in "N" format, so
            // ids are distinct when the Guids are.
            annotations.AddRange(session.Distributions
                .Where(result => result.StudyFingerprint == studyFingerprint)
                .Select(result => new ReportSpectrumAnnotation
                {
                    SourceId = sourceId,
                    Id = "distribution:" + result.Id.ToString("N"),
                    Kind = "monitored",
                    Ppm = result.Ppm,
                    HalfWidthPpm = result.HalfWidth,
                    Label = "δ " + result.Ppm.ToString("G8", CultureInfo.InvariantCulture)
                        + " ppm" + (result.OriginalPointExtraction is null
                            ? ""
                            : UiText.Language == "es"
                                ? " · punto original normalizado"
                                : " · normalized original point")
                }));
            // A null LinearFits list counts as empty. These labels never get the original-point
            // suffix.
            annotations.AddRange((session.LinearFits ?? [])
                .Where(result => result.StudyFingerprint == studyFingerprint)
                .Select(result => new ReportSpectrumAnnotation
                {
                    SourceId = sourceId,
                    Id = "linear:" + result.Id.ToString("N"),
                    Kind = "monitored",
                    Ppm = result.Ppm,
                    HalfWidthPpm = result.HalfWidth,
                    Label = "δ " + result.Ppm.ToString("G8", CultureInfo.InvariantCulture) + " ppm"
                }));
        }
        // Normalization runs over the combined list, and validation is given a list holding only
        // this sourceId, which every annotation above uses. The shown code never returns null
        // despite the nullable return type.
        var normalized = ReportSpectrumAnnotations.Create(annotations);
        normalized.Validate([sourceId]);
        return normalized;
    }
}
