/*
 * Runs the shared reference-attenuation fit or inspection on the raw Bruker spectra of one study.
 * Both public methods pass a delegate to ReadRaw. ReadRaw requires a real, unaligned study with
 * stored input hashes, captures fresh hashes from disk, and matches each one to a stored hash. It
 * then loads one spectrum per row and verifies the inputs and originals again after evaluating.
 */
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>
/// Executes the shared, raw-input reference-attenuation algorithm on one Prime ramp.
/// </summary>
public static class RawReferenceExtraction
{
    public static ReferenceExtractionEvidence Fit(
        PrimeStudy study,
        ReferenceExtractionSpec spec,
        CancellationToken ct = default)
        => ReadRaw(study, spec, (frames, inputs) => SharedReferenceAttenuation.Fit(
            spec,
            frames,
            study.BSi,
            inputs,
            ct), ct);

    public static ReferenceAttenuationReviewData Inspect(
        PrimeStudy study,
        ReferenceExtractionSpec spec,
        CancellationToken ct = default)
        => ReadRaw(study, spec, (frames, inputs) => SharedReferenceAttenuation.Inspect(
            spec,
            frames,
            study.BSi,
            inputs,
            ct), ct);

    private static T ReadRaw<T>(
        PrimeStudy study,
        ReferenceExtractionSpec spec,
        Func<IReadOnlyList<SpectrumData>, IReadOnlyList<ReferenceInputHash>, T> evaluate,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        spec.Validate();
        Signals.EnsureConventional(study);
        // Synthetic or aligned studies, or studies without input hashes, are rejected.
        if (study.Synthetic || study.Alignment is not null || study.AlignmentShiftsPpm is not null || study.Inputs.Length == 0)
            throw new InvalidOperationException("The raw shared-reference protocol requires an unaligned real Bruker acquisition with preserved input hashes.");
        study.Validate(true);
        study.VerifyOriginals(ct);
        ct.ThrowIfCancellationRequested();
        // Hashes are read fresh from the raw files, not taken from the study.
        var hashes = SharedReferenceAttenuation.CaptureRawInputs(
            study.Root,
            study.Rows.Select(r => r.Experiment).ToArray(),
            study.SourceProcessNumber,
            ct);
        foreach (var input in hashes)
        {
            // Paths compare case-insensitively after full-path expansion; the hash must match
            // exactly.
            if (!study.Inputs.Any(i => Path.GetFullPath(i.Path).Equals(input.Path, StringComparison.OrdinalIgnoreCase)
                && i.Sha256 == input.Sha256))
                throw new InvalidDataException("The shared raw reference needs an exact original hash retained by this Prime study: " + input.Path);
        }

        var service = new BrukerSpectrumService();
        var frames = new List<SpectrumData>();
        foreach (var row in study.Rows)
        {
            ct.ThrowIfCancellationRequested();
            // Frames follow row order, matching the experiment order used for the hashes.
            frames.Add(service.Load(study.Root, row.Experiment, study.SourceProcessNumber));
        }

        // Verifying before and after the evaluation makes a file changed during the fit throw
        // instead of returning a result.
        SharedReferenceAttenuation.VerifyInputs(hashes, ct);
        var result = evaluate(frames, hashes);
        SharedReferenceAttenuation.VerifyInputs(hashes, ct);
        study.VerifyOriginals(ct);
        ct.ThrowIfCancellationRequested();
        return result;
    }
}
