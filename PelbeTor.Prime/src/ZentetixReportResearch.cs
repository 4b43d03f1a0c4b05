/*
 * Builds a high-resolution report figure and binds it by SHA-256 hashes to the session, map and
 * PNG it came from. It also captures one original spectral point as a hashed, replayable
 * observable. PrepareAsync has a provider stage a map and PNG, checks them with ValidateSource,
 * and writes zentetix_map.json and then zentetix_report.json into the folder. VerifyAsync later
 * reads those files and the PNG back and throws on any mismatch against freshly recomputed values.
 * Both paths compare through ScientificHash, so its serializer options decide what counts as a
 * change. PrimeOriginalPointExtraction.Create captures one column across all rows, and Validate
 * and Replay recheck it against the study and, for non-synthetic studies, against the acquisition
 * files on disk.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>
/// Static entry points for staging and re-verifying the figure; they share no mutable state beyond
/// the files they write to and read from the export folder.
/// </summary>
public static class PrimeZentetixReportFigures
{
    /// <summary>
    /// Read-only properties are left out of serialization, so only writable state takes part in a
    /// digest; a computed getter cannot alter a hash by itself.
    /// </summary>
    static readonly JsonSerializerOptions ScientificOptions = new(PrimeJson.Options) { IgnoreReadOnlyProperties = true };

    /// <summary>
    /// Serializes with ScientificOptions, hashes the UTF-8 bytes and returns uppercase hex. Two
    /// values match only when their serialized writable properties are byte-identical, so
    /// serializer formatting and property order are part of every comparison below.
    /// </summary>
    public static string ScientificHash<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, ScientificOptions)));

    /// <summary>
    /// Returns metadata with a null reason on success, or null metadata with a localized reason on
    /// a soft failure; binding failures throw InvalidDataException instead.
    /// </summary>
    public static async Task<(PrimeZentetixReportMetadata? Metadata, string? Unavailable)> PrepareAsync(
        PrimeSession session,
        string folder,
        IPrimeZentetixReportFigureProvider? provider,
        string language,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // A missing provider is reported as a message, not an exception. Any language other than
        // "es" gets the English text.
        if (provider is null) return (null, language == "es" ? "Renderizador ZenteTix no disponible en esta exportación portable." : "ZenteTix renderer is unavailable in this portable export.");
        // The session is hashed before the provider runs, and the provider only receives a clone,
        // so SourceSessionSha256 describes the session as passed in even if the provider mutates
        // its copy.
        var sourceHash = ScientificHash(session);
        var prepared = await provider.PrepareAsync(PrimeJson.Clone(session)!, folder, progress, ct);
        ct.ThrowIfCancellationRequested();
        // Uses the provider's own reason when it is non-blank, otherwise a generic localized one.
        if (prepared.Map is null || prepared.PngPath is null)
            return (null, string.IsNullOrWhiteSpace(prepared.UnavailableReason) ? language == "es" ? "Falta un mapa o calibración molecular aplicable." : "An applicable map or molecular calibration is missing." : prepared.UnavailableReason);
        var map = prepared.Map;
        // The source check runs before either JSON file is written, so a map that fails it leaves
        // no zentetix_map.json or zentetix_report.json from this call.
        ValidateSource(session, map, prepared.SourceKind, ct);
        // Spectral annotations are accepted only when they belong to this study's fingerprint.
        prepared.SpectrumAnnotations?.Validate([session.Study.Fingerprint]);
        var pngPath = Path.GetFullPath(Path.Combine(folder, "zentetix.png"));
        // The figure must sit at folder/zentetix.png; a provider that wrote it elsewhere would break
        // the hash binding, since verification reads only that fixed path. The path comparison
        // ignores case.
        if (!string.Equals(pngPath, Path.GetFullPath(prepared.PngPath), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Report figure must be staged with this export.");
        // The PNG is read from the fixed path already compared above, so the measured size and the
        // hash recorded below refer to the same file.
        var dimensions = ZentetixReportFigures.PngDimensions(await File.ReadAllBytesAsync(pngPath, ct));
        // Only width has a minimum; height is recorded but not bounded. VerifyAsync repeats the
        // same 2400-pixel rule.
        if (dimensions.Width < 2400)
            throw new InvalidDataException("Report figure is not high resolution.");
        // Every field set here is later compared by VerifyAsync. Schema, HashContract,
        // Representation, FullRange and VisualRelativeThreshold are not assigned, so the values
        // the record gives them must be the ones VerifyAsync demands. SourceMapSha256 is "" when
        // the session has no saved map, the same rule VerifyAsync recomputes. ComputationCulture
        // stores the culture active now, so verification can repeat the source check under it.
        var metadata = new PrimeZentetixReportMetadata
        {
            StudyFingerprint = session.Study.Fingerprint,
            SourceSessionSha256 = sourceHash,
            PresentationRevision = prepared.PresentationRevision,
            SpectrumAnnotations = prepared.SpectrumAnnotations is null ? null : AnalysisRunner.Clone(prepared.SpectrumAnnotations),
            SpectrumAnnotationsSha256 = prepared.SpectrumAnnotations?.Sha256(),
            SourceMapSha256 = session.Map is null ? "" : ScientificHash(session.Map),
            MapSha256 = ScientificHash(map),
            RawMapSha256 = ScientificHash(map.Raw),
            PngSha256 = TraceabilityService.ComputeFileSha256(pngPath),
            Language = language,
            ComputationCulture = System.Globalization.CultureInfo.CurrentCulture.Name,
            SourceKind = prepared.SourceKind,
            Experiments = session.Study.Rows.Select(r => r.Experiment).ToArray(),
            MolecularModel = map.Options.Mass.Model,
            MolecularEvidence = map.Options.Mass.Evidence,
            SolverStatus = map.Raw.SolverStatus,
            ReferenceFactor = map.Calibration.ReferenceFactor,
            TemperatureFactor = map.Calibration.TemperatureFactor,
            OutputTemperatureK = map.Calibration.OutputTemperatureK,
            PixelWidth = dimensions.Width,
            PixelHeight = dimensions.Height
        };
        // The map is saved before the metadata that hashes it, so zentetix_report.json is written
        // only after its map file.
        await PrimeJson.SaveAsync(Path.Combine(folder, "zentetix_map.json"), map, ct);
        await PrimeJson.SaveAsync(Path.Combine(folder, "zentetix_report.json"), metadata, ct);
        return (metadata, null);
    }

    /// <summary>
    /// Re-derives every binding from the folder and the live session and returns the stored
    /// metadata only when all of them hold. The archive and the original files are checked first,
    /// so a changed source fails before any report file is read.
    /// </summary>
    public static async Task<PrimeZentetixReportMetadata> VerifyAsync(PrimeSession session, string folder, CancellationToken ct = default)
    {
        PrimeArchiveValidation.ValidateArchive(session);
        await session.Study.VerifyOriginalsAsync(ct);
        var metadata = await PrimeJson.ReadAsync<PrimeZentetixReportMetadata>(Path.Combine(folder, "zentetix_report.json"), ct);
        metadata.SpectrumAnnotations?.Validate([session.Study.Fingerprint]);
        // Annotations and their hash must be both absent or both present, and when present the
        // recomputed hash must equal the stored one. For example, annotations with a null hash
        // make the first clause true and throw.
        if ((metadata.SpectrumAnnotations is null) != (metadata.SpectrumAnnotationsSha256 is null) ||
            metadata.SpectrumAnnotations?.Sha256() != metadata.SpectrumAnnotationsSha256)
            throw new InvalidDataException("ZenteTix report spectral annotations changed or belong to another source.");
        var map = await PrimeJson.ReadAsync<PrimeMap>(Path.Combine(folder, "zentetix_map.json"), ct);
        // The recorded culture is applied only around ValidateSource and restored in finally, even
        // when validation or the culture lookup throws.
        var interpretedCulture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo(metadata.ComputationCulture);
            ValidateSource(session, map, metadata.SourceKind, ct);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = interpretedCulture; }
        // Fixed name under the folder; its hash and pixel size must match what PrepareAsync
        // recorded.
        var pngPath = Path.Combine(folder, "zentetix.png");
        var dimensions = ZentetixReportFigures.PngDimensions(await File.ReadAllBytesAsync(pngPath, ct));
        // Any single mismatch throws the same error. The session hash is recomputed over the
        // current session, so any writable change to it after export invalidates the report.
        if (metadata.Schema != "pelbetor.prime.report-zentetix.v1" ||
            metadata.HashContract != "prime-report-scientific-writable-v1" ||
            metadata.StudyFingerprint != session.Study.Fingerprint ||
            metadata.SourceSessionSha256 != ScientificHash(session) ||
            metadata.MapSha256 != ScientificHash(map) ||
            metadata.RawMapSha256 != ScientificHash(map.Raw) ||
            metadata.PngSha256 != TraceabilityService.ComputeFileSha256(pngPath) ||
            dimensions.Width < 2400 ||
            metadata.PixelWidth != dimensions.Width ||
            metadata.PixelHeight != dimensions.Height ||
            metadata.Representation != "original" ||
            metadata.MolecularModel != map.Options.Mass.Model ||
            metadata.MolecularEvidence != map.Options.Mass.Evidence ||
            !metadata.Experiments.SequenceEqual(session.Study.Rows.Select(r => r.Experiment)) ||
            metadata.ReferenceFactor != map.Calibration.ReferenceFactor ||
            metadata.TemperatureFactor != map.Calibration.TemperatureFactor ||
            metadata.OutputTemperatureK != map.Calibration.OutputTemperatureK ||
            metadata.SolverStatus != map.Raw.SolverStatus ||
            !metadata.FullRange ||
            metadata.VisualRelativeThreshold != 0.02 ||
            metadata.Language is not ("es" or "en") ||
            metadata.SourceKind is not ("reused-map" or "automatic-map") ||
            metadata.SourceMapSha256 != (session.Map is null ? "" : ScientificHash(session.Map)))
            throw new InvalidDataException("ZenteTix report revision is corrupt, stale or bound to another source.");
        return metadata;
    }

    /// <summary>
    /// Shared by prepare and verify. The map must be original, not DOSY, have at least two finite
    /// positive axis values, and have at least one non-excluded ppm column with a positive weight
    /// at a finite positive axis position. Weights are laid out per ppm column: with 4 axis values,
    /// column 2 and axis position 1 read index 2*4+1 = 9.
    /// </summary>
    static void ValidateSource(PrimeSession session, PrimeMap map, string sourceKind, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var study = session.Study;
        map.ValidateArchive(study);
        if (map.Options.Mass.Model == "DOSY" || map.Representation != "original" ||
            map.Axis.Count(d => double.IsFinite(d) && d > 0) < 2 ||
            !Enumerable.Range(0, map.Raw.Ppm.Length).Where(j => !map.Raw.Excluded[j])
                .Any(j => Enumerable.Range(0, map.Axis.Length).Any(i => double.IsFinite(map.Axis[i]) && map.Axis[i] > 0 && map.Raw.Weights[j * map.Axis.Length + i] > 0)))
            throw new InvalidDataException("Automatic report requires an original molecular map with positive fitted support.");
        // The mass settings to match come from the saved map when it exists and is not DOSY,
        // otherwise from the session options. They are cloned so that defaulting ResponseBasis
        // below leaves the session untouched.
        var requestedMass = PrimeJson.Clone((session.Map is not null && session.Map.Options.Mass.Model != "DOSY" ? session.Map.Options : session.Options).Mass)!;
        if (session.Map is not null)
        {
            // A supplied saved map is never reinterpreted. Its raw DOSY grid and
            // its exact immutable calibration recipe must remain byte-identical.
            if (sourceKind != "reused-map" ||
                ScientificHash(map.Raw) != ScientificHash(session.Map.Raw) ||
                ScientificHash(map.Calibration) != ScientificHash(session.Map.Calibration))
                throw new InvalidDataException("Report view changed the saved inverse map or its calibration.");
        }
        else
        {
            // Rebuild the prospective recipe with the configured molecular model.
            var recipe = PrimeJson.Clone(session.Options)!;
            // The recipe is put into the exact form the automatic map's options must equal: native
            // engine, no model field, a resolved calibration, and the screening and attenuation
            // copies the solver flags call for.
            recipe.Solver.Engine = "native";
            recipe.ModelField = false;
            // Both sides default a null basis to "unknown", so an unset basis and an explicit
            // "unknown" compare equal in the hashes below.
            recipe.Mass.ResponseBasis ??= "unknown";
            requestedMass.ResponseBasis ??= "unknown";
            // The calibration is resolved from the study before the comparisons that follow.
            recipe.Calibration = SolventViscosity.Resolve(study, recipe.Calibration);
            if (recipe.Solver.IsSupport) recipe.Screening.LimitedMethod = recipe.Solver.Algorithm;
            if (recipe.Solver.IsSignedV22Mf) recipe.Solver.Attenuation = PrimeJson.Clone(recipe.Screening)!;
            // The map's stored calibration must match the recipe's resolved calibration before the
            // whole options object is compared.
            PrimeArchiveValidation.ValidateCalibrationRecipeArchive(study, map.Calibration, recipe.Calibration);
            // A single hash over all options means any solver, screening or calibration difference
            // rejects the map.
            if (sourceKind != "automatic-map" || ScientificHash(map.Options) != ScientificHash(recipe))
                throw new InvalidDataException("Automatic report map does not reproduce the requested solver and calibration recipe.");
        }
        // Applies to both the saved-map and the automatic branches.
        if (ScientificHash(map.Options.Mass) != ScientificHash(requestedMass))
            throw new InvalidDataException("Report view changed the reviewed molecular calibration.");
    }
}

/// <summary>One original spectral point, its original half-width and the
/// complete original ordered signal of that addressed column. Both index and
/// half-width are explicit; regional extraction is never a fallback.</summary>
public sealed record PrimeOriginalPointExtraction
{
    public string Schema { get; init; } = "pelbetor.prime.original-point-extraction.v1";
    public string Protocol { get; init; } = "original-point-v1";
    /// <summary>
    /// Every row's value is divided by the largest absolute value across all rows of this one
    /// column.
    /// </summary>
    public string NormalizationProtocol { get; init; } = "all-row-maxabs-v1";
    public string StudyFingerprint { get; init; } = "";
    public bool Synthetic { get; init; }
    /// <summary>
    /// Zero-based position in study.Ppm; Describe prints it one-based.
    /// </summary>
    public int IndexZeroBased { get; init; }
    public double Ppm { get; init; }
    /// <summary>A single bin footprint, not a regional mean or integral.</summary>
    public double FootprintHalfWidthPpm { get; init; }
    public string InputsSha256 { get; init; } = "";
    public string BSiSha256 { get; init; } = "";
    /// <summary>Complete, unchanged signed source signal; negative recorded data is retained.</summary>
    public double[] RawSignal { get; init; } = [];
    /// <summary>
    /// Hash of RawSignal as stored; Validate recomputes it along with the normalized-signal hash.
    /// </summary>
    public string RawSignalSha256 { get; init; } = "";
    /// <summary>Exact source maximum absolute magnitude.</summary>
    public double NormalizationScale { get; init; }
    public string NormalizedSignalSha256 { get; init; } = "";

    /// <summary>
    /// Takes column indexZeroBased from every spectrum row and keeps signs. For example, raw [-3,
    /// 2, 1.5] gives scale 3 and normalized [-1, 0.667, 0.5].
    /// </summary>
    public static PrimeOriginalPointExtraction Create(PrimeStudy study, int indexZeroBased, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        study.Validate(true);
        Signals.EnsureConventional(study);
        RequireOriginalGrid(study, indexZeroBased);
        var raw = study.Spectra.Select(row => row[indexZeroBased]).ToArray();
        var scale = raw.Max(Math.Abs);
        // An all-zero column, or a scale that is not finite, has no usable normalization and is
        // rejected.
        if (!double.IsFinite(scale) || scale <= 0)
            throw new InvalidDataException("The original point has no finite nonzero all-row maxabs normalization scale.");
        var point = new PrimeOriginalPointExtraction
        {
            StudyFingerprint = study.Fingerprint,
            Synthetic = study.Synthetic,
            IndexZeroBased = indexZeroBased,
            Ppm = study.Ppm[indexZeroBased],
            FootprintHalfWidthPpm = (study.Ppm[0] - study.Ppm[1]) / 2,
            InputsSha256 = PrimeJson.Hash(study.Inputs),
            BSiSha256 = PrimeJson.Hash(study.BSi),
            RawSignal = raw,
            RawSignalSha256 = PrimeJson.Hash(raw),
            NormalizationScale = scale,
            NormalizedSignalSha256 = PrimeJson.Hash(raw.Select(v => v / scale).ToArray())
        };
        // A new point goes through the full Validate, including re-reading the originals for
        // non-synthetic studies, before it is returned.
        point.Validate(study, point.Ppm, point.FootprintHalfWidthPpm, ct);
        return point;
    }

    /// <summary>
    /// The caller's ppm and half-width must equal the stored values exactly; no tolerance is
    /// applied anywhere in the comparison.
    /// </summary>
    public void Validate(PrimeStudy study, double ppm, double halfWidth, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        study.Validate(true);
        Signals.EnsureConventional(study);
        RequireOriginalGrid(study, IndexZeroBased);
        if (Schema != "pelbetor.prime.original-point-extraction.v1" ||
            Protocol != "original-point-v1" ||
            NormalizationProtocol != "all-row-maxabs-v1" ||
            StudyFingerprint != study.Fingerprint ||
            Synthetic != study.Synthetic ||
            Ppm != ppm || Ppm != study.Ppm[IndexZeroBased] ||
            !double.IsFinite(halfWidth) || halfWidth <= 0 ||
            halfWidth != FootprintHalfWidthPpm ||
            FootprintHalfWidthPpm != (study.Ppm[0] - study.Ppm[1]) / 2 ||
            InputsSha256 != PrimeJson.Hash(study.Inputs) || BSiSha256 != PrimeJson.Hash(study.BSi) ||
            RawSignal is null || RawSignal.Length != study.Rows.Length || RawSignal.Any(v => !double.IsFinite(v)) ||
            !RawSignal.SequenceEqual(study.Spectra.Select(row => row[IndexZeroBased])) || RawSignalSha256 != PrimeJson.Hash(RawSignal) ||
            !double.IsFinite(NormalizationScale) || NormalizationScale <= 0 ||
            NormalizationScale != RawSignal.Max(Math.Abs) ||
            NormalizedSignalSha256 != PrimeJson.Hash(RawSignal.Select(v => v / NormalizationScale).ToArray()))
            throw new InvalidDataException("The explicit original-point observable, normalization or source binding changed. Regional extraction is not a fallback.");
        // The footprint must cover exactly one grid index, this one. With a 0.01 step and a
        // half-width of 0.005, the neighbours lie 0.01 away and fall outside.
        var addressed = Enumerable.Range(0, study.Ppm.Length).Where(i => Math.Abs(study.Ppm[i] - ppm) <= halfWidth).ToArray();
        if (addressed.Length != 1 || addressed[0] != IndexZeroBased)
            throw new InvalidDataException("The explicit point footprint must contain exactly its own original spectral index.");
        // Synthetic studies have no acquisition files, so only the in-memory checks apply to them.
        if (!study.Synthetic)
        {
            // Originals are verified both before and after the per-row reloads.
            study.VerifyOriginals(ct);
            var loader = new BrukerSpectrumService();
            for (int row = 0; row < study.Rows.Length; row++)
            {
                ct.ThrowIfCancellationRequested();
                // Each retained row needs exactly one pinned input for each of these three paths
                // under its experiment folder, compared as full paths ignoring case.
                foreach (var relative in new[] { "acqus", $"pdata/{study.SourceProcessNumber}/procs", $"pdata/{study.SourceProcessNumber}/1r" })
                {
                    var full = Path.GetFullPath(Path.Combine(study.Root, study.Rows[row].Experiment.ToString(System.Globalization.CultureInfo.InvariantCulture), relative));
                    if (study.Inputs.Count(f => string.Equals(Path.GetFullPath(f.Path), full, StringComparison.OrdinalIgnoreCase)) != 1)
                        throw new InvalidDataException("Original-point extraction requires the exact own acquisition/procs/1r source pins for every retained row.");
                }
                var spectrum = loader.Load(study.Root, study.Rows[row].Experiment, study.SourceProcessNumber);
                // The reloaded value times ProcessedIntensityScale must equal the stored raw value
                // exactly, and the ppm at the same index must match exactly too.
                if (IndexZeroBased >= spectrum.Ppm.Length || spectrum.Ppm[IndexZeroBased] != Ppm ||
                    spectrum.Intensity[IndexZeroBased] * spectrum.ProcessedIntensityScale != RawSignal[row])
                    throw new InvalidDataException("The retained point does not reproduce its original NC_PROC-restored processed acquisition.");
            }
            study.VerifyOriginals(ct);
        }
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>Validates exactly the requested index and returns a distinct,
    /// exactly normalized copy. The source point itself is never changed.</summary>
    public double[] Replay(PrimeStudy study, double ppm, double halfWidth, CancellationToken ct = default)
    {
        Validate(study, ppm, halfWidth, ct);
        // A new array is built on every call, so callers cannot alter RawSignal through the
        // result.
        return RawSignal.Select(v => v / NormalizationScale).ToArray();
    }

    public string Describe(string language = "es")
    {
        // Any language other than "es" is formatted with en-GB and English text.
        var culture = System.Globalization.CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        // G17 prints enough digits to round-trip the double, so the printed ppm identifies the
        // exact stored value.
        var ppm = Ppm.ToString("G17", culture);
        var scale = NormalizationScale.ToString("G9", culture);
        return language == "es"
            ? $"Un punto espectral original fijo: índice {IndexZeroBased + 1} (base 1), δ {ppm} ppm; {RawSignal.Length} observaciones firmadas. Normalización explícita all-row-maxabs-v1: cada intensidad original / {scale}. La semianchura es sólo la huella de un bin; no es una media regional. Se conservan los datos originales y los negativos. El monoajuste de Prime sigue siendo no lineal sobre señal firmada, no el OLS logarítmico histórico de ResinAtOnce. No valida identidad, ruido ni masa molecular." + (Synthetic ? " Fuente sintética de demostración, no adquisición experimental." : "")
            : $"One fixed original spectral point: index {IndexZeroBased + 1} (one based), δ {ppm} ppm; {RawSignal.Length} signed observations. Explicit all-row-maxabs-v1 normalization: each original intensity / {scale}. Half-width is a one-bin footprint only, not a regional mean. Original data and negatives are retained. Prime's monoexponential fit remains signed nonlinear, not ResinAtOnce's historical log OLS. It validates no identity, noise or molecular mass." + (Synthetic ? " Synthetic demonstration source, not an experimental acquisition." : "");
    }

    /// <summary>
    /// Rejects binned or aligned grids and any index outside study.Ppm; callers rely on it before
    /// indexing the spectra.
    /// </summary>
    static void RequireOriginalGrid(PrimeStudy study, int index)
    {
        if (study.SpectralBinPoints != 1 || study.Alignment is not null || study.AlignmentShiftsPpm is not null ||
            index < 0 || index >= study.Ppm.Length)
            throw new InvalidDataException("An original point requires an ungrouped, unaligned source grid and an explicit valid index. No nearest point, interpolation or duplicated column is used.");
    }
}
