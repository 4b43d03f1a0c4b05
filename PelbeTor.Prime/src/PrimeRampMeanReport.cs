/*
 * Checks and prepares a mean report over several ramps of one sample. SampleKey hashes the
 * identity of the source preparation, so ramps from different preparations cannot be averaged
 * together. RampId and RampDisplayLabel name each ramp by its experiment numbers. PrepareAsync
 * clones the sessions and validates them. It checks the requested ramp selection against the ramps
 * it found, then asks an optional figure provider for a map. Every binding the provider returns is
 * cross-checked before use: key, label, ids, mode, language, fingerprints and a recomputed mass
 * axis. MassForMode picks the calibration used for that recomputed axis.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelbeTor.Core;
using static PelbeTor.Prime.PrimeJson;

namespace PelbeTor.Prime;

/// <summary>Creates the single report of an explicit mean/D<sub>B</sub> ramp sample.</summary>
public static class PrimeRampMeanReport
{
    /// <summary>A binding critical report becomes another sample when its real source preparation changes.</summary>
    public static string SampleKey(PrimeStudy study)
    {
        // A blank root becomes null; otherwise a trailing separator is trimmed, so "C:\data\" and
        // "C:\data" give the same key.
        var root = string.IsNullOrWhiteSpace(study.Root) ? null : Path.GetFullPath(study.Root).TrimEnd(Path.DirectorySeparatorChar);
        // Only synthetic studies may omit the root.
        if (root is null && !study.Synthetic)
            throw new InvalidDataException("An experimental report needs an explicit preparation root.");
        // The root is upper-cased so case alone never splits a sample. The fingerprint is hashed
        // only for synthetic studies whose root is null or missing on disk, so those are told
        // apart by content and real ones by location.
        return PrimeJson.Hash(new
        {
            SourceRoot = root?.ToUpperInvariant(),
            study.SourceProcessNumber,
            study.Kind,
            study.Synthetic,
            SyntheticSource = study.Synthetic && (root is null || !Directory.Exists(root)) ? study.Fingerprint : null
        });
    }

    /// <summary>Identity of one complete, internally consecutive ramp inside a sample.</summary>
    public static string RampId(PrimeStudy study)
        => string.Join(',', study.Rows.Select(r => r.Experiment));

    /// <summary>Localized label of one ramp inside its sample report.</summary>
    public static string RampDisplayLabel(PrimeStudy study, string language)
    {
        // Only "es" and "en" are accepted; there is no fallback language.
        if (language is not ("es" or "en"))
            throw new ArgumentException("An explicit report language is required.", nameof(language));
        var numbers = study.Rows.Select(r => r.Experiment).ToArray();
        if (numbers.Length == 0)
            throw new ArgumentException("A report ramp has no acquired experiments.", nameof(study));
        // Experiments 10, 11, 12 give "10–12"; 10, 12 give "10, 12"; a single 7 gives "7", because
        // a range needs more than one number rising by exactly one.
        var span = numbers.Length > 1 && numbers.Zip(numbers.Skip(1)).All(pair => pair.Second == pair.First + 1)
            ? $"{numbers[0]}–{numbers[^1]}" : string.Join(", ", numbers);
        // Three rows in English give "10–12 (3 experiments)".
        var count = language == "es" ? numbers.Length == 1 ? "1 experimento" : $"{numbers.Length} experimentos"
            : numbers.Length == 1 ? "1 experiment" : $"{numbers.Length} experiments";
        return $"{span} ({count})";
    }

    /// <summary>
    /// Study warnings come first, then map warnings; a null map adds none, and duplicates are
    /// removed with ordinal comparison.
    /// </summary>
    internal static IEnumerable<string> ReportWarnings(PrimeSession session)
        => session.Study.Warnings.Concat(session.Map?.Warnings ?? []).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Each session's warnings are already distinct, so a group count above one means more than one
    /// ramp raised the message.
    /// </summary>
    internal static (string Warning, PrimeSession[] Sessions)[] SharedReportWarnings(IReadOnlyList<PrimeSession> sessions)
        => sessions.SelectMany(s => ReportWarnings(s).Select(w => (Message: w, Ramp: s)))
            .GroupBy(item => item.Message, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            // Preserve the physical ramp order for every critical.
            .Select(group => (group.Key, group.Select(item => item.Ramp).ToArray()))
            .ToArray();

    /// <summary>
    /// Format is "name [first 12 key characters] · label", tying the visible ramp to its sample
    /// hash.
    /// </summary>
    internal static string ReportRampIdentity(PrimeSession session, string language)
        => $"{session.Study.Name} [{SampleKey(session.Study)[..12]}] · {RampDisplayLabel(session.Study, language)}";

    public static async Task<ReportMapPreparation> PrepareAsync(IReadOnlyList<PrimeSession> sessions,
        string folder,
        ReportMapOptions options,
        IPrimeRampMeanReportFigureProvider? provider,
        IProgress<string>? progress,
        CancellationToken ct,
        IReadOnlyList<string>? expectedRampIds = null)
    {
        // Options are rejected before any file access.
        options.Validate();
        ct.ThrowIfCancellationRequested();
        if (sessions.Count == 0)
            throw new ArgumentException("A report sample has no ramps.");
        // The sample may be evaluated after its live UI state changes; score and originals
        // must both come from an unchanging snapshot of the exact accepted ramps.
        var frozen = sessions.Select(PrimeJson.Clone).ToArray();
        // Every clone is archive-validated and has its originals verified before keys are
        // compared.
        foreach (var session in frozen)
        {
            PrimeArchiveValidation.ValidateArchive(session);
            await session.Study.VerifyOriginalsAsync(ct);
        }
        // The first ramp defines the key and label that every other ramp must match.
        var key = SampleKey(frozen[0].Study);
        var label = frozen[0].Study.Name;
        // The same RampId appearing twice is rejected as well as a mixed preparation.
        if (frozen.Any(s => SampleKey(s.Study) != key)
            || frozen.Select(s => RampId(s.Study)).Distinct().Count() != frozen.Length)
            throw new InvalidDataException("A report mean cannot mix preparations or duplicate a ramp.");
        var discoveredRampIds = frozen.Select(s => RampId(s.Study)).ToArray();
        // Re-evaluate canonical selections directly from the sample being served; a
        // separate observation file is never allowed to widen the scientific average.
        var ids = expectedRampIds?.ToArray() ?? discoveredRampIds;
        // The selection must be non-empty and free of duplicates, and must include every
        // discovered ramp; extra ids are allowed. Each id must equal its own parsed experiments
        // joined by commas.
        if (ids.Length == 0 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length
            || discoveredRampIds.Any(id => !ids.Contains(id, StringComparer.Ordinal))
            || ids.Any(id => string.Join(',', ExperimentExpression.Parse(id)) != id))
            throw new InvalidDataException("The explicit report ramp selection is missing, duplicated or noncanonical.");
        // Experiments from all ids are flattened, so a number shared by two ramps is rejected.
        var experimentNumbers = ids.SelectMany(ExperimentExpression.Parse).ToArray();
        if (experimentNumbers.Distinct().Count() != experimentNumbers.Length)
            throw new InvalidDataException("Report ramps overlap acquired experiments; observations cannot be counted twice.");
        // Mode "none" returns no figure and no message, only after all checks above have passed.
        if (options.Mode == "none")
            return new ReportMapPreparation(null, null, key, label, ids);
        // A missing provider yields a bilingual message instead of an exception.
        if (provider is null)
            return new ReportMapPreparation(null, "The selected report map renderer is unavailable / El renderizador del mapa seleccionado no está disponible.", key, label, ids);
        // The provider gets fresh clones, so nothing it changes reaches the frozen sessions.
        var prepared = await provider.PrepareAsync(frozen.Select(PrimeJson.Clone).ToArray(), folder, options, progress, ct);
        ct.ThrowIfCancellationRequested();
        // The provider must echo the key, the label and the ids in the same order.
        if (prepared.SampleKey != key || prepared.SampleLabel != label || !prepared.SourceIds.SequenceEqual(ids))
            throw new InvalidDataException("Report map is bound to another preparation or omits a requested ramp.");
        if (prepared.Figure is { } figure)
        {
            // Metadata must also match the current UI language; source ids are compared only when
            // the source is not "frozen-average".
            ReportMapFigures.Verify(figure);
            if (figure.Metadata.SampleKey != key || figure.Metadata.SampleLabel != label
                || figure.Metadata.Mode != options.Mode || figure.Metadata.Language != UiText.Language
                || (options.Source is not "frozen-average" && !figure.Metadata.SourceIds.SequenceEqual(prepared.SourceIds)))
                throw new InvalidDataException("Report figure and its source selection disagree.");
            // For a frozen average, the stored average is bound to every session and the ids,
            // originals are rechecked, and the method returns without reading sources.json.
            if (options.Source == "frozen-average")
            {
                // The immutable archive is the scientific input. Binding it to the source root
                // is intentionally not required when the complete ZIP is reopened elsewhere.
                var stored = await ReportMapCapturedAverage.ReadAverageAsync(figure.Folder, ct);
                foreach (var session in frozen)
                    PrimeCapturedAverageReportBinding.Verify(stored, session.Study, ids);
                foreach (var session in frozen)
                    await session.Study.VerifyOriginalsAsync(ct);
                return prepared;
            }
            // A null deserialization result throws; a file that is present but wrong fails in the
            // checks below.
            var sourceFile = Path.Combine(figure.Folder, "sources.json");
            var snapshots = JsonSerializer.Deserialize<RampMapSource[]>(await File.ReadAllTextAsync(sourceFile, ct), JsonDefaults.Options)
                ?? throw new InvalidDataException("Report map source snapshots are missing.");
            // The reviewed inversion remains the source. Report modes only change the axis
            // calibration, and their critical map is derived from that same map snapshot.
            foreach (var session in frozen)
            {
                // Single throws when a ramp has no snapshot or more than one.
                var source = snapshots.Single(s => s.Id == RampId(session.Study));
                // The snapshot's input manifest hash must equal the study fingerprint.
                if (source.Map.InputManifestSha256 != session.Study.Fingerprint)
                    throw new InvalidDataException("Report map is not bound to the requested acquired ramp.");
                // Sessions without a map skip the inversion and axis checks.
                if (session.Map is { } map)
                {
                    if (source.SourceFingerprint != FamilyMapCalibration.SourceFingerprint(map.Raw))
                        throw new InvalidDataException("Report view changed an accepted inversion or correction.");
                    // The axis is recomputed with the mass settings that MassForMode gives for the
                    // report mode.
                    var calculated = MassAxis.Calculate(map.Raw, session.Study, map.Calibration, MassForMode(session, options.Mode));
                    // NaN must match NaN; otherwise the stored value must be finite and within a
                    // relative 1e-10. A computed 500 accepts 500.0000000001 but rejects 500.00001.
                    if (calculated.Length != source.Axis.Length
                        || calculated.Where((x, i) => double.IsNaN(x) ? !double.IsNaN(source.Axis[i]) : !double.IsFinite(source.Axis[i]) || Math.Abs(source.Axis[i] / x - 1d) > 1e-10).Any())
                        throw new InvalidDataException("Report view changed the reviewed output-axis calibration.");
                }
            }
        }
        // Originals are checked again after the provider and file reads, so changes during
        // preparation fail.
        foreach (var session in frozen)
            await session.Study.VerifyOriginalsAsync(ct);
        return prepared;
    }


    /// <summary>Returns the reviewed calibration, refusing MW/SE requests without evidence.</summary>
    public static MassSettings MassForMode(PrimeSession session, string mode)
    {
        // The map's mass settings are used unless the map is absent or its model is DOSY; the
        // clone keeps the session untouched.
        var mass = PrimeJson.Clone(session.Map is { } map && map.Options.Mass.Model != "DOSY"
            ? map.Options.Mass : session.Options.Mass);
        // Any mode other than DOSY or ZenteTix throws, and ZenteTix needs a non-DOSY reviewed model with
        // at least 10 characters of evidence.
        if (mode == "DOSY") mass.Model = "DOSY";
        else if (mode != "ZenteTix" || mass.Model == "DOSY"
            || !mass.ApplicabilityReviewed || mass.Evidence.Trim().Length < 10)
            throw new InvalidOperationException("ZenteTix requires the sample's reviewed molecular calibration; no PS calibration is assumed / ZenteTix requiere la calibración molecular revisada de la muestra; no se presupone PS.");
        // In DOSY mode only the returned copy has its model overwritten.
        return mass;
    }
}
