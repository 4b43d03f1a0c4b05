/*
 * Records an interval-based spectral alignment diagnosis and, separately, the record of applying
 * it. AlignmentAudit counts candidate and unresolved shifts across its regions, builds summary and
 * recommendation text, and Validate checks it against a PrimeStudy before use. AlignmentRecord
 * pairs an audit with the interval ids the user selected and describes the applied result. The
 * computed properties are marked JsonIgnore, so they are left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Prime;

/// <summary>Auditoría inmutable de un alineamiento guiado por intervalos (sin aplicar aún).</summary>
public sealed record AlignmentAudit(string Version, string SourceFingerprint, int ReferenceExperiment,
    double StepPpm, AlignmentOptions Options, AlignmentRegion[] Regions)
{
    [JsonIgnore]
    public int Proposed => Regions.Sum(r => r.Estimates.Count(e => e.CanApply));
    [JsonIgnore]
    public int Unresolved => Regions.Sum(r => r.Estimates.Count(e => e.State == "unresolved"));
    [JsonIgnore]
    public string Summary
        => SpectralAlignment.DisplayName(Version) + "\n" + (Regions.Length == 0
            ? "Desalineamiento no evaluable: no hay intervalos con señal suficiente."
            : $"{Regions.Length} intervalos · {Proposed} desplazamientos candidatos · {Unresolved} casos no resueltos · " +
              $"ancla exp. {ReferenceExperiment} · resolución {StepPpm:G4} ppm.");
    [JsonIgnore]
    public string Recommendation => Proposed > 0 ?
        "Se detectan desplazamientos compatibles con desalineamiento. Abra Revisar / alinear, compare antes y después y seleccione los intervalos. Sólo se creará una copia si lo confirma; los casos no resueltos no se mueven." :
        Unresolved > 0 || Regions.Length == 0 ?
        "No hay un alineamiento aprobable con estos criterios. Hay zonas sin evidencia suficiente: revise SNR, intervalos y límite de búsqueda. Esto no demuestra ausencia de deriva." :
        "No se recomienda alinear con los umbrales y resolución actuales. No hay desplazamientos significativos en los intervalos evaluados.";

    /// <summary>
    /// Throws InvalidDataException when any check fails. The checks are a known version, a matching
    /// fingerprint, a reference experiment present in the study, and a step equal to Ppm[0] minus
    /// Ppm[1] within 1e-10. Region ids must be unique and each region must lie inside the ppm axis
    /// with Last greater than First. Each region needs one estimate per study row, in the same
    /// experiment order. Ppm must have at least two points.
    /// </summary>
    public void Validate(PrimeStudy study)
    {
        Options.Validate();
        if (!SpectralAlignment.KnownVersion(Version) || SourceFingerprint != study.Fingerprint ||
            !study.Rows.Any(r => r.Experiment == ReferenceExperiment) ||
            Math.Abs(StepPpm - (study.Ppm[0] - study.Ppm[1])) > 1e-10 ||
            Regions.Select(r => r.Id).Distinct().Count() != Regions.Length ||
            Regions.Any(r => r.First < 0 || r.Last >= study.Ppm.Length || r.Last <= r.First ||
                r.Estimates.Length != study.Rows.Length ||
                r.Estimates.Where((e, i) => e.Experiment != study.Rows[i].Experiment).Any()))
            throw new InvalidDataException("Diagnóstico de alineamiento desfasado o incompleto.");
    }
}

public sealed record AlignmentRecord(AlignmentAudit Audit, int[] SelectedIntervals, string ReviewNote,
    string OutputSpectraSha256, DateTimeOffset AppliedUtc)
{
    [JsonIgnore]
    public string Summary => $"Alineamiento por intervalos {SpectralAlignment.DisplayName(Audit.Version)}, solicitado por el usuario. " +
        $"{Audit.Regions.Where(r => SelectedIntervals.Contains(r.Id)).Sum(r => r.Estimates.Count(e => e.CanApply))} desplazamientos aplicados; " +
        $"{Audit.Unresolved} casos no resueltos permanecen sin desplazar. Puntos enteros, sin normalizar amplitudes ni interpolar; " +
        $"bordes prolongados con el extremo y control de área ≤{Audit.Options.MaximumAreaChange:P1}. No corrige convección. " +
        $"Fuente: Savorani, Tomasi, Engelsen (2010), DOI 10.1016/j.jmr.2009.11.012; mfitzp/icoshift, commit 1b820a0f6124d9637695ce234f56e1a54f05a379. " +
        (Audit.Version == "icoshift-prime-modified-v2"
            ? "Versión propia modificada; contrastada con el ZIP MATLAB 3.0, SHA-256 6953FEAD9D6CA84F2E9EF6C41D09BF67ABC1ECB194F8D45C21403245A690336B. No es la versión oficial."
            : "Adaptación histórica v1; no se recalifica con las pruebas de v2.");
}
