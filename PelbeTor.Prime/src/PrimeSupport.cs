/*
 * Holds the solute and total weighings behind the empirical concentration ratio C, reads them from
 * the first experiment's title, and checks that stored weighings and C agree with each other and
 * with the study. Propose fills weighings only when none exist, Require enforces consistency, and
 * Describe renders them as text. ControlMeasurement.Validate checks a control acquisition's
 * pairing, spectral independence, fit quality and temperature, and can refit it from its files to
 * confirm the archived result.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>Non-repeating concentration controls obtained before Diff.</summary>
public sealed class ConcentrationPreparation
{
    public double? SoluteMg { get; set; }
    public double? TotalMg { get; set; }
    public int? SourceExperiment { get; set; }
    public string SourcePath { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string OriginalTitle { get; set; } = "";
    public string Origin { get; set; } = "missing";
    /// <summary>
    /// Solvent mass exists only when both masses are positive, their sum is finite and total
    /// exceeds solute; solute 5 mg and total 505 mg give 500 mg, making Ratio 0.01.
    /// </summary>
    [JsonIgnore] public double? SolventMg => SoluteMg is > 0 && TotalMg is > 0 && double.IsFinite(SoluteMg.Value + TotalMg.Value) && TotalMg > SoluteMg ? TotalMg - SoluteMg : null;
    [JsonIgnore] public double? Ratio => SolventMg is > 0 and var solvent ? SoluteMg / solvent : null;

    public static ConcentrationPreparation ReadFirstTitle(PrimeStudy study)
    {
        AcquisitionRow? first = study.Rows.OrderBy(static r => r.Experiment).FirstOrDefault();
        if (first is null) return new();
        string path = Path.Combine(study.Root, first.Experiment.ToString(), "pdata", study.SourceProcessNumber.ToString(), "title");
        var observed = TitleWeighings.Parse(first.Title, path);
        // Uses the lowest-numbered experiment, and returns an empty preparation when there are no
        // rows. The title's hash is looked up among inputs by case-insensitive path and is empty
        // when none matches; Origin stays "missing" when the title yields no weighings.
        return new()
        {
            SoluteMg = observed?.SoluteMg,
            TotalMg = observed?.TotalMg,
            SourceExperiment = first.Experiment,
            SourcePath = path,
            SourceSha256 = study.Inputs.FirstOrDefault(input => string.Equals(input.Path, path, StringComparison.OrdinalIgnoreCase))?.Sha256 ?? "",
            OriginalTitle = first.Title,
            Origin = observed is null ? "missing" : "first-ramp-title"
        };
    }

    public static MassSettings Propose(PrimeStudy study, MassSettings current)
    {
        MassSettings proposed = PrimeJson.Clone(current);
        if (proposed.Weighings != null || proposed.ConcentrationMassRatio != 0)
            return proposed; // Never silently replace decisions/previously imported values.
        proposed.Weighings = ReadFirstTitle(study);
        // When the title gives no usable pair, C becomes 0, which Require rejects for the
        // empirical model.
        proposed.ConcentrationMassRatio = proposed.Weighings.Ratio ?? 0;
        return proposed;
    }

    public static void Require(MassSettings settings, PrimeStudy? study = null)
    {
        if (settings.Model != "empirical") return;
        if (!double.IsFinite(settings.ConcentrationMassRatio) || settings.ConcentrationMassRatio <= 0)
            throw new InvalidOperationException("Faltan las pesadas para el modelo de concentración. Abra Preparar DOSY / ZenteTix → 3 · DOSY / ZenteTix: indique soluto y soluto + disolvente, en mg. C = soluto / (total − soluto). D, PS y PPG no requieren estas pesadas.");
        // Unless C was entered as a manual ratio, it must equal the ratio from the weighings
        // within 1e-10 relative, floored at 1e-10 absolute; for C = 0.01 any difference above
        // 1e-10 fails, and weighings with no ratio always fail.
        if (settings.Weighings is { Origin: not "manual-ratio" } observed &&
            (observed.Ratio is not { } observedRatio || Math.Abs(observedRatio - settings.ConcentrationMassRatio) > 1e-10 * Math.Max(1, observedRatio)))
            throw new InvalidOperationException("Las pesadas no coinciden con C. Revise las dos cantidades y vuelva a calcular la concentración; no se usará una C anterior.");
        // With a study given, weighings tied to a source experiment must still name this study's
        // first experiment and title path, compared as full paths ignoring case; values read
        // automatically must also match a fresh read exactly.
        if (study != null && settings.Weighings != null && settings.Weighings.SourceExperiment != null)
        {
            ConcentrationPreparation currentFirst = ConcentrationPreparation.ReadFirstTitle(study);
            if (settings.Weighings.SourceExperiment != currentFirst.SourceExperiment ||
                !string.Equals(Path.GetFullPath(settings.Weighings.SourcePath), Path.GetFullPath(currentFirst.SourcePath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Las pesadas/C proceden de otra rampa. Lea el title del primer experimento de esta rampa o vuelva a introducir sus cantidades; no se transfieren automáticamente.");
            if (settings.Weighings.Origin == "first-ramp-title" && (
                settings.Weighings.OriginalTitle != currentFirst.OriginalTitle ||
                settings.Weighings.SoluteMg != currentFirst.SoluteMg || settings.Weighings.TotalMg != currentFirst.TotalMg))
                throw new InvalidOperationException("Las pesadas automáticas ya no coinciden con el title de entrada. Vuelva a leer o marque las cantidades como entrada manual revisada.");
        }
    }

    /// <summary>
    /// Shows the weighings only when a ratio can be derived and C was not entered manually;
    /// otherwise it reports C alone, and non-empirical models give an empty string.
    /// </summary>
    public static string Describe(MassSettings s)
        => s.Model != "empirical" ? "" :
           s.Weighings is { } w && w.Ratio is { } ratio && w.Origin != "manual-ratio"
             ? $"Pesadas: soluto {w.SoluteMg:G8} mg; soluto + disolvente {w.TotalMg:G8} mg; disolvente {w.SolventMg:G8} mg. C={ratio:G8} mg/mg. Origen: {w.Origin}; title exp. {w.SourceExperiment}. {w.SourcePath}"
             : $"C={s.ConcentrationMassRatio:G8} mg/mg · entrada directa/histórica; sin pareja de pesadas asociada.";
}

/// <summary>Evidence from a non-repeating technical control of the same preparation.</summary>
public sealed class ControlMeasurement
{
    public string AffectedStudyFingerprint { get; set; } = "";
    public double AffectedPpm { get; set; }
    public double AffectedHalfWidth { get; set; }
    public PrimeStudy ControlStudy { get; set; } = new();
    public CalibrationSettings CalibrationSettings { get; set; } = new();
    public PeakResult? Result { get; set; }
    public bool SamePreparationReviewed { get; set; }
    public bool ConvectionFreeControlReviewed { get; set; }
    public string Evidence { get; set; } = "";
    public bool Active { get; set; }
    public string Notice => "D obtenida de otra adquisición control de la misma preparación, no corrección matemática de la señal convectiva. " +
        "La ausencia de convección del control está declarada y documentada por el usuario; no la demuestra un ajuste monoexponencial. " +
        "Sólo sustituye la región indicada. No se escala el mapa ni se recalculan otras señales.";

    /// <summary>
    /// The control study and any stored point extraction are validated first, so their structural
    /// errors surface before the pairing checks.
    /// </summary>
    public void Validate(PrimeStudy affected, bool verifyFiles = false)
    {
        ControlStudy.Validate(true);
        PrimeOriginalPointExtraction? providedExtraction = Result?.OriginalPointExtraction;
        if (providedExtraction is not null)
            providedExtraction.Validate(ControlStudy, Result!.CenterPpm, Result.HalfWidthPpm, default);
        // Evidence needs at least 30 characters after trimming, the half-width must be positive
        // and the ppm pair finite; the two review flags are user declarations the code only
        // requires to be set.
        if (AffectedStudyFingerprint != affected.Fingerprint || ControlStudy.Fingerprint == affected.Fingerprint
            || Result is null || Result.StudyFingerprint != ControlStudy.Fingerprint
            || !SamePreparationReviewed || !ConvectionFreeControlReviewed || Evidence.Trim().Length < 30
            || !double.IsFinite(AffectedPpm + AffectedHalfWidth) || AffectedHalfWidth <= 0)
            throw new InvalidDataException("Falta correspondencia, revisión del control o justificación documentada.");
        if (affected.Synthetic != ControlStudy.Synthetic)
            throw new InvalidDataException("No se sustituye una medición con datos sintéticos.");
        if (!affected.Synthetic)
        {
            // For real data, independence rests on hashes of files named 1r: each side needs at
            // least one, and no control hash may appear among the affected ones, ignoring case, so
            // re-importing the same spectra fails.
            HashSet<string> affectedOriginals = affected.Inputs.Where(static f => Path.GetFileName(f.Path) == "1r")
                .Select(static f => f.Sha256).ToHashSet(StringComparer.OrdinalIgnoreCase);
            string[] controlOriginals = ControlStudy.Inputs.Where(static f => Path.GetFileName(f.Path) == "1r")
                .Select(static f => f.Sha256).ToArray();
            if (affectedOriginals.Count == 0 || controlOriginals.Length == 0 || controlOriginals.Any(affectedOriginals.Contains))
                throw new InvalidDataException("El control debe proceder de adquisiciones independientes: faltan originales trazables o comparte espectros con la medida afectada. Reimportar o renombrar el mismo estudio no crea un control.");
        }
        // Only the first row of each study is compared, with solvents reduced to a key by
        // StructuralRegions.SolventKey.
        if (affected.Rows[0].Nucleus != ControlStudy.Rows[0].Nucleus ||
            StructuralRegions.SolventKey(affected.Rows[0].Solvent) != StructuralRegions.SolventKey(ControlStudy.Rows[0].Solvent))
            throw new InvalidDataException("Núcleo o disolvente distintos: el control no es intercambiable.");
        // The fit needs R² of at least 0.98 and a relative standard error of at most 20%; D = 1e-9
        // with an error of 2.5e-10 gives 0.25 and is rejected.
        if (!double.IsFinite(Result.R2 + Result.DStandardError + Result.MeasuredD + Result.FinalD)
            || Result.MeasuredD <= 0 || Result.FinalD <= 0 || Result.DStandardError < 0
            || Result.R2 < .98 || Result.DStandardError / Result.MeasuredD > .2)
            throw new InvalidDataException("La D del control no supera los controles del ajuste.");
        // Without temperature correction the two acquisitions must lie within 0.5 K of each other.
        if (!CalibrationSettings.CorrectTemperature && Math.Abs(ControlStudy.TemperatureK - affected.TemperatureK) > .5)
            throw new InvalidDataException("Temperaturas diferentes: revise la normalización térmica del control antes de usarlo.");
        // Runs VerifyOriginals on both studies, refits the control with its archived region,
        // settings and extraction, and requires FinalD to agree within 1e-8 relative and the
        // calibration hashes to match.
        if (verifyFiles)
        {
            ControlStudy.VerifyOriginals();
            affected.VerifyOriginals();
            PeakResult recomputed = Signals.Fit(ControlStudy, Result.CenterPpm, Result.HalfWidthPpm, CalibrationSettings, CancellationToken.None, Result.OriginalPointExtraction);
            if (Math.Abs(recomputed.FinalD / Result.FinalD - 1) > 1e-8 || PrimeJson.Hash(recomputed.Calibration) != PrimeJson.Hash(Result.Calibration))
                throw new InvalidDataException("Resultado del control no coincide con sus datos y calibración archivados.");
        }
    }
}
