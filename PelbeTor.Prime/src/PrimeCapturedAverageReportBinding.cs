/*
 * Derives an acquisition identity (absolute data root, process number, canonical experiment
 * expression and input fingerprint) for each source snapshot of a captured average, and checks
 * that the average fits a given Prime study. Acquisition prefers explicit acquisition keys in the
 * snapshot's axis recipe and falls back to the project's sample configuration only when none of
 * those keys exist. RampIds and Verify pass every snapshot through Acquisition, so one snapshot
 * without valid provenance makes them throw InvalidDataException.
 */
using System.Globalization;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>Backend-neutral exact provenance and Prime-study coverage proof for captured averages.</summary>
public static class PrimeCapturedAverageReportBinding
{
    public const string AcquisitionSchema = "pelbetor.prime-ramp-acquisition.v1";

    /// <summary>
    /// Joins the parsed parts with commas, so a stored expression counts as canonical only when it
    /// equals its own re-rendering; Acquisition rejects recipe expressions in any other form.
    /// </summary>
    public static string Canonical(string expression)
        => string.Join(',', ExperimentExpression.Parse(expression));

    public static AcquisitionIdentity Acquisition(RampMapSource source)
    {
        IReadOnlyDictionary<string, string> recipe = source.AxisRecipe;
        string? fp = source.Map.InputManifestSha256;
        // A SHA-256 digest in hex is exactly 64 hex digits; anything else, null included, is
        // rejected before either provenance path is tried.
        if (fp is not { Length: 64 } || !fp.All(Uri.IsHexDigit))
            throw new InvalidDataException("The captured Prime input fingerprint is missing or invalid / Falta la huella válida de la entrada capturada de Prime.");

        // A single acquisition key commits the snapshot to the explicit path, so a partly written
        // recipe fails instead of falling back to the sample configuration.
        if (new[] { "acquisitionSchema", "acquisitionRoot", "acquisitionProcessNumber", "acquisitionExperiments" }.Any(recipe.ContainsKey))
        {
            // NumberStyles.None rejects signs and whitespace, so "+3" or " 3" fail and only plain
            // digits parse; the process number must also be above zero, and the recorded
            // studyFingerprint must equal the manifest hash.
            if (recipe.GetValueOrDefault("acquisitionSchema") != AcquisitionSchema
                || !recipe.TryGetValue("acquisitionRoot", out var rootValue)
                || string.IsNullOrWhiteSpace(rootValue)
                || !Path.IsPathFullyQualified(rootValue)
                || !int.TryParse(recipe.GetValueOrDefault("acquisitionProcessNumber"), NumberStyles.None, CultureInfo.InvariantCulture, out int process)
                || process <= 0
                || !recipe.TryGetValue("acquisitionExperiments", out string? expressionValue)
                || string.IsNullOrWhiteSpace(expressionValue) || Canonical(expressionValue) != expressionValue
                || !recipe.TryGetValue("studyFingerprint", out string? studyFingerprint)
                || studyFingerprint != source.Map.InputManifestSha256)
                throw new InvalidDataException("The captured Prime acquisition identity is incomplete or inconsistent / La identidad de adquisición capturada de Prime está incompleta o es incoherente.");
            // Roots are made absolute and lose trailing slashes or backslashes, so C:\data\ and
            // C:\data compare equal in Verify.
            return new(Path.GetFullPath(rootValue).TrimEnd('\\', '/'), process, expressionValue, fp);
        }

        SampleConfiguration sample = source.Map.Project.Sample;
        // Historical snapshots need a fully qualified root, a positive process number and a
        // non-blank expression; a studyFingerprint in the recipe is optional here but must match
        // the manifest hash when present.
        if (string.IsNullOrWhiteSpace(sample.DataRoot) || !Path.IsPathFullyQualified(sample.DataRoot)
            || sample.ProcessNumber <= 0 || string.IsNullOrWhiteSpace(sample.ExperimentExpression)
            || (recipe.TryGetValue("studyFingerprint", out string? historicFingerprint) && historicFingerprint != source.Map.InputManifestSha256))
            throw new InvalidDataException("This historical average lacks verified acquisition provenance. It is retained unchanged; create a new reviewed average revision before attaching it to a report / Este promedio histórico carece de procedencia de adquisición verificable. Se conserva intacto; cree una nueva revisión del promedio revisada antes de añadirla al informe.");
        return new(Path.GetFullPath(sample.DataRoot).TrimEnd('\\', '/'), sample.ProcessNumber, Canonical(sample.ExperimentExpression), source.Map.InputManifestSha256);
    }

    public static string[] RampIds(Average2D average)
        => average.SourceSnapshots.Select(Acquisition).Select(static source => source.Experiments).ToArray();

    public static void Verify(Average2D average, PrimeStudy study, IReadOnlyList<string>? expectedIds = null)
    {
        string root = Path.GetFullPath(study.Root).TrimEnd('\\', '/');
        AcquisitionIdentity[] sources = average.SourceSnapshots.Select(Acquisition).ToArray();
        if (sources.Any(source => !string.Equals(source.Root, root, StringComparison.OrdinalIgnoreCase)
            || source.ProcessNumber != study.SourceProcessNumber))
            throw new InvalidDataException("The captured average belongs to another acquired sample / El promedio capturado pertenece a otra muestra adquirida.");
        string[] ids = sources.Select(static source => source.Experiments).ToArray();
        // SetEquals ignores order and duplicates in expectedIds, while duplicates among the
        // sources are rejected by the Distinct count.
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length
            || !ids.Contains(PrimeRampMeanReport.RampId(study), StringComparer.Ordinal)
            || (expectedIds is not null && !ids.ToHashSet(StringComparer.Ordinal).SetEquals(expectedIds.Select(Canonical))))
            throw new InvalidDataException("The captured average does not cover exactly the requested ramps / El promedio capturado no contiene exactamente las rampas solicitadas.");
        // Single cannot fail here, because the previous check ensures the study's ramp id appears
        // exactly once among distinct ids.
        if (sources.Single(source => source.Experiments == PrimeRampMeanReport.RampId(study)).Fingerprint != study.Fingerprint)
            throw new InvalidDataException("The captured average uses another revision of the acquired input / El promedio capturado usa otra revisión de la entrada adquirida.");
    }


public sealed record AcquisitionIdentity(string Root, int ProcessNumber, string Experiments, string Fingerprint);
}
