using System.Globalization;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>Immutable origin of a Prime map: the acquired specimens and the configuration frozen
/// when its lineage was created, independently of which histogram a report chose to export.</summary>
public static class PrimeMapAcquisitionIdentity
{
    /// <summary>
    /// This string is stored inside every identity, and ValidateRecorded rejects identities with a
    /// different protocol.
    /// </summary>
    public const string CurrentProtocol = "prime-map-acquisition-identity-v1";
    private const string Key = "PrimeMapAcquisitionIdentity";

    private sealed record Evidence(string Protocol, string Kind, string StudyFingerprint, string Root,
        int ProcessNumber, int[] Experiments);

    /// <summary>
    /// Synthetic studies record an empty root, so they never compare equal to an acquired path.
    /// </summary>
    private static Evidence Capture(PrimeStudy study) => new(
        CurrentProtocol, study.Synthetic ? "synthetic" : "acquired", study.Fingerprint,
        study.Synthetic ? "" : study.Root, study.SourceProcessNumber,
        [.. study.Rows.Select(r => r.Experiment)]);

    /// <summary>
    /// Experiments form an "a:b" range when they are contiguous and positive, otherwise a sorted
    /// comma list. For example, [5,3,4] gives "3:5" and [1,3] gives "1,3". Duplicates break
    /// contiguity, so [2,2] gives "2,2". An empty array throws.
    /// </summary>
    private static string Expression(int[] experiments)
    {
        var sorted = experiments.Order().ToArray();
        // The long cast keeps the span computation from overflowing with extreme int values.
        if (sorted[0] > 0 && (long)sorted[^1] - sorted[0] + 1 == sorted.Length)
            return sorted[0].ToString(CultureInfo.InvariantCulture) + ":" + sorted[^1].ToString(CultureInfo.InvariantCulture);
        return string.Join(',', sorted.Select(n => n.ToString(CultureInfo.InvariantCulture)));
    }

    public static AnalysisProject CreateProject(PrimeStudy study)
    {
        ArgumentNullException.ThrowIfNull(study);
        study.Validate(true);
        var identity = Capture(study);
        return new AnalysisProject
        {
            Name = study.Name,
            SampleName = study.Name,
            Sample = new SampleConfiguration
            {
                DataRoot = identity.Root, ExperimentExpression = Expression(identity.Experiments),
                ProcessNumber = identity.ProcessNumber, PreviewExperiment = identity.Experiments[0],
            },
        };
    }

    /// <summary>Store or revalidate the exact identity once. Field, solver, projection and even the
    /// complete molecular preset are deliberately excluded: they are studies on this same acquisition.</summary>
    public static void Attach(DosyMapResult map, PrimeStudy study)
    {
        // Stores the identity only when none is recorded, then checks the recorded one against this
        // study and the map's project sample.
        map.Calibration.TryAdd(Key, JsonSerializer.Serialize(Capture(study), PrimeJson.Options));
        ValidateRecorded(map, study);
    }

    public static void ValidateRecorded(DosyMapResult map, PrimeStudy study)
    {
        // A map without a recorded identity is accepted unchanged.
        if (!map.Calibration.TryGetValue(Key, out var raw))
            return;
        var saved = JsonSerializer.Deserialize<Evidence>(raw, PrimeJson.Options)
                    ?? throw new InvalidDataException("Empty Prime acquisition identity.");
        var now = Capture(study);
        var project = map.Project.Sample;
        // Both the saved evidence and the project sample fields must match the current study
        // exactly.
        if (saved.Protocol != CurrentProtocol || PrimeJson.Hash(saved) != PrimeJson.Hash(now) ||
            project.DataRoot != now.Root || project.ProcessNumber != now.ProcessNumber ||
            project.ExperimentExpression != Expression(now.Experiments) || project.PreviewExperiment != now.Experiments[0])
        {
            throw new InvalidDataException("La identidad del mapa no corresponde a sus adquisiciones originales; no se cambia una revisión guardada. / The map identity does not match its original acquisitions; no saved revision is rewritten.");
        }
    }
}
