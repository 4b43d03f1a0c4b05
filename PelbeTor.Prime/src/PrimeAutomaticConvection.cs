/*
 * Runs a monoexponential fit or a 1D distribution for a selected ppm window, then attaches a
 * convection binding. The binding ties the result's hash, the study fingerprint, every study
 * input, a review of the current attenuation curve and an assessment together. AssessSelection
 * only ever produces an inconclusive assessment: it picks a scope reason from the study and lists
 * the ramp source files accepted by SelectedSources. Assessments collects the bindings from a
 * saved session. ReportText validates them and re-verifies their source checksums before rendering
 * English or Spanish report text.
 */
using System.Text.Json;
using PelbeTor.Core;
namespace PelbeTor.Prime;

/// <summary>Bound computational per-point check shared by the GUI, saved sessions and reports.</summary>
public static class PrimeAutomaticConvection
{
    /// <summary>
    /// Stored as the protocol field of every binding that Bind creates.
    /// </summary>
    public const string Protocol = "pelbetor.prime.automatic-convection-binding.v1";
    public static PeakResult CalculatePeak(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings calibration, IProgress<string>? progress = null, CancellationToken ct = default)
        => CalculatePeak(study, ppm, halfWidth, calibration, progress, ct, null);
    public static PeakResult CalculatePeak(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings calibration, IProgress<string>? progress, CancellationToken ct, PrimeOriginalPointExtraction? originalPoint)
    {
        // The fit runs before the assessment, and cancellation is checked again once both finish,
        // so a cancelled run returns no bound result.
        var result = Signals.Fit(study, ppm, halfWidth, calibration, ct, originalPoint);
        var assessment = AssessSelection(study, ppm, halfWidth, progress, ct);
        ct.ThrowIfCancellationRequested();
        // The result is hashed before the binding is attached; Hash clears ConvectionAssessment
        // anyway, so rehashing the returned record reproduces the stored hash.
        return result with { ConvectionAssessment = Bind(study, ppm, halfWidth, "monoexponential", Hash(result), result.Signal, result.Prediction, assessment, originalPoint) };
    }
    public static RegionDistribution CalculateDistribution(PrimeStudy study, double ppm, double halfWidth, AnalysisSettings settings, CalibrationSettings calibration, MassSettings mass, IProgress<string>? progress, CancellationToken ct)
        => CalculateDistribution(study, ppm, halfWidth, settings, calibration, mass, progress, ct, null);
    public static RegionDistribution CalculateDistribution(PrimeStudy study, double ppm, double halfWidth, AnalysisSettings settings, CalibrationSettings calibration, MassSettings mass, IProgress<string>? progress, CancellationToken ct, PrimeOriginalPointExtraction? originalPoint)
    {
        var result = DistributionAnalysis.Calculate(study, ppm, halfWidth, settings, calibration, mass, progress, ct, originalPoint);
        var assessment = AssessSelection(study, ppm, halfWidth, progress, ct);
        ct.ThrowIfCancellationRequested();
        // The distribution is a mutable object, so the binding is written into it and the whole
        // result is validated against the study afterwards.
        result.ConvectionAssessment = Bind(study, ppm, halfWidth, "distribution", Hash(result), result.Observed, result.Prediction, assessment, originalPoint);
        result.Validate(study);
        return result;
    }
    public static AutomaticConvectionAssessment AssessSelection(PrimeStudy study, double ppm, double halfWidth,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested(); study.Validate(true);
        progress?.Report(UiText.Language == "es" ? "Convección · comprobando la selección explícita; no se aplica una corrección…" : "Convection · checking the explicit selection; no correction is applied…");
        // Diffusion times are rounded to six decimals before counting. For example, 0.05,
        // 0.0500000001 and 0.1 s collapse to two distinct values, which selects the
        // fewer-than-three reason. Synthetic studies take precedence over both checks.
        var scope = study.Synthetic ? "synthetic_current_selection"
            : study.Rows.Select(r => Math.Round(r.DeltaSeconds, 6)).Distinct().Count() < 3
            ? "fewer_than_three_explicit_diffusion_times" : "explicit_joint_flow_context_missing";
        // Only ramp files returned by SelectedSources become assessment sources; a retained
        // out-of-ramp title is left out here.
        var assessment = AutomaticConvectionAssessmentService.CreateInconclusive(
            Input(study, ppm, halfWidth, "measured-diagnostic-per-ramp-v1"), scope,
            SelectedSources(study).Select(f => new FlowFile(f.Path, f.Sha256)).ToArray());
        ct.ThrowIfCancellationRequested();
        return assessment;
    }
    /// <summary>
    /// Temperature correction is disabled, and the peak's spectrum index is the nearest grid point
    /// to ppm. With Ppm [1.0, 2.0, 3.0] and ppm 2.4, the distances are 1.4, 0.4 and 0.6, so the
    /// index is 1. On a tie MinBy keeps the first index.
    /// </summary>
    internal static FlowInput Input(PrimeStudy study, double ppm, double halfWidth,
        string? measuredExtractionProtocol = null) => new(study.Root, new AnalysisSettings { CorrectTemperature = false, ComponentSeparationProtocol = null },
        [new SampleConfiguration { DataRoot = study.Root, ProcessNumber = study.SourceProcessNumber,
            PreviewExperiment = study.Rows[0].Experiment,
            ExperimentExpression = string.Join(',', study.Rows.Select(r => r.Experiment)),
            Peaks = [new PeakSelection { Id = study.Id, Ppm = ppm, Label = "Selected point", Enabled = true,
                ResponseBasis = "unknown", SpectrumIndex = Enumerable.Range(0, study.Ppm.Length)
                .MinBy(i => Math.Abs(study.Ppm[i] - ppm)) }] }], halfWidth)
    { MeasuredExtractionProtocol = measuredExtractionProtocol };
    internal static InputFile[] SelectedSources(PrimeStudy study)
    {
        // With no inputs the duplicate check below is never reached.
        if (study.Inputs.Length == 0) return [];
        var root = Path.GetFullPath(study.Root);
        var rampExperiments = study.Rows.Select(row => row.Experiment).ToHashSet();
        var selected = new List<InputFile>();
        foreach (var file in study.Inputs)
        {
            // Each input needs a fully qualified path and a 64-character hexadecimal SHA-256.
            if (file is null || !Path.IsPathFullyQualified(file.Path) || file.Sha256?.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid selected-point source identity.");
            var relative = Path.GetRelativePath(root, Path.GetFullPath(file.Path));
            // Both separator kinds are split so that a mix of forward and back slashes yields the
            // same components.
            var parts = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
            // The first component must be a plain positive integer experiment number;
            // NumberStyles.None rejects signs and spaces, and a ".." component fails to parse. For
            // example, root/12/fid gives experiment 12. A relative path that is still fully
            // qualified means the file is on another root.
            if (Path.IsPathFullyQualified(relative) || parts.Length < 2 || !int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var experiment) || experiment < 1)
                throw new InvalidDataException("Selected-point provenance contains a source outside this preparation.");
            // Files of the ramp's own experiments are kept for the assessment.
            if (rampExperiments.Contains(experiment)) { selected.Add(file); continue; }
            // Any other experiment is accepted only as exactly expno/pdata/procno/title. The
            // procno must match the invariant text of SourceProcessNumber, so "01" fails for 1.
            // Accepted titles are checked but not returned.
            if (parts.Length != 4 || !parts[1].Equals("pdata", StringComparison.OrdinalIgnoreCase) ||
                parts[2] != study.SourceProcessNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
                !parts[3].Equals("title", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Only a descriptive title from the same preparation and processing number may be retained as out-of-ramp context.");
        }
        // Duplicates are detected across all inputs, titles included, by full path ignoring case.
        if (study.Inputs.Select(f => Path.GetFullPath(f.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != study.Inputs.Length)
            throw new InvalidDataException("Duplicate selected-point provenance sources are not allowed.");
        return [.. selected];
    }
    static PrimeAutomaticConvectionBinding Bind(PrimeStudy study, double ppm, double halfWidth, string kind, string hash, double[] observed, double[] prediction, AutomaticConvectionAssessment assessment, PrimeOriginalPointExtraction? originalPoint = null)
    {
        // The binding keeps all study inputs, while the assessment keeps only ramp files. That
        // size difference is how ReportText detects a retained title.
        return new PrimeAutomaticConvectionBinding(Protocol, study.Fingerprint, ppm, halfWidth, kind, hash, [.. study.Inputs], PrimeCurrentAttenuationReview.From(study.BSi, observed, prediction, kind), assessment)
        { OriginalPointExtraction = originalPoint is null ? null : PrimeJson.Clone(originalPoint) };
    }
    /// <summary>
    /// Clearing the assessment keeps the hash independent of the binding it is stored in.
    /// </summary>
    public static string Hash(PeakResult result) => PrimeJson.Hash(result with { ConvectionAssessment = null });
    public static string Hash(RegionDistribution result)
    {
        // Only the listed fields are hashed; ConvectionAssessment is not among them, so attaching
        // a binding leaves the hash unchanged.
        var before = PrimeJson.Hash(new
        {
            result.Id, result.StudyFingerprint, result.Ppm, result.HalfWidth, result.MeasuredD, result.CalibratedD,
            result.MassAxis, result.Weights, result.BSi, result.Observed, result.Prediction, result.Residual,
            result.Calibration, result.CalibrationSettings, result.Settings, result.MassSettings, result.Engine,
            result.Status, result.Converged, result.SelectedParameter, result.ParameterName, result.Iterations,
            result.SolverDiagnostics, result.RelativeResidual, result.EdgeFraction, result.LagOneResidualCorrelation,
            result.AlphaSearch, result.Components, result.MomentRelativeThreshold, result.DistributionContract,
            result.MolecularDistributionContract, result.ForwardModel, result.ForwardDiagnostics, result.SupportPreflight
        });
        // The original-point extraction is folded in only when present, so results without it keep
        // the plain field hash.
        return result.OriginalPointExtraction is null ? before
            : PrimeJson.Hash(new { before, result.OriginalPointExtraction });
    }
    /// <summary>
    /// Peaks and the single Peak are gathered before distributions, nulls are dropped, and for a
    /// repeated assessment Id the first binding wins.
    /// </summary>
    public static PrimeAutomaticConvectionBinding[] Assessments(PrimeSession session) =>
        session.Peaks.Concat(session.Peak is null ? Array.Empty<PeakResult>() : [session.Peak])
            .Select(p => p.ConvectionAssessment).Concat(session.Distributions.Select(d => d.ConvectionAssessment))
            .Where(a => a is not null).Cast<PrimeAutomaticConvectionBinding>().DistinctBy(a => a.Assessment.Id).ToArray();
    public static string ReportText(PrimeSession session, string language)
    {
        var assessments = Assessments(session);
        foreach (var outer in assessments)
        {
            // Every binding is validated before any text is built; a missing study throws only
            // when at least one binding exists.
            outer.Assessment.Validate();
            outer.ValidateSources(session.Study ?? throw new InvalidDataException("The retained study is missing."));
        }
        // Files are re-verified once per uppercase full path and checksum pair, which also covers
        // titles kept only in the binding sources.
        ConvectionDataService.VerifyFiles(assessments.SelectMany(a => a.Sources.Select(f =>
            new FlowFile(f.Path, f.Sha256))).DistinctBy(f =>
            (Path.GetFullPath(f.Path).ToUpperInvariant(), f.Sha256)));
        if (assessments.Length == 0) return "";
        // Any language other than "es" is rendered in English with en-GB formatting.
        var culture = System.Globalization.CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        var list = new List<string>();
        var titleMentioned = false;
        foreach (var outer in assessments)
        {
            list.Add(ResultHeading(outer, language));
            // The title note appears at most once, for the first binding whose sources exceed its
            // assessment's sources.
            if (!titleMentioned && outer.Sources.Length > outer.Assessment.Sources.Length)
            {
                list.Add(language == "es"
                    ? "El título descriptivo de la preparación se conserva y verifica como procedencia. No añade adquisiciones, tiempos de difusión ni observaciones al diagnóstico de esta rampa."
                    : "The preparation's descriptive title is retained and verified as provenance. It adds no acquisitions, diffusion times or observations to this ramp's diagnostic.");
                titleMentioned = true;
            }
            var curve = outer.CurrentCurve;
            // The P2 format renders 0.0123 as 1.23 percent using the culture's decimal separator.
            var relative = curve.RelativeResidual.ToString("P2", culture);
            var maximum = curve.MaximumRelativeResidual.ToString("P2", culture);
            var lag = curve.ResidualLagOneCorrelation.ToString("F3", culture);
            list.Add(language == "es"
                ? $"Curva actual: {curve.ObservationCount} observaciones, {curve.DistinctEncodingCount} valores b distintos y {curve.NegativeObservations} intensidades negativas. Ajuste registrado: residuo relativo {relative}; máximo / señal máxima {maximum}; correlación residual adyacente {lag}. No se ha vuelto a ajustar."
                : $"Current curve: {curve.ObservationCount} observations, {curve.DistinctEncodingCount} distinct b values and {curve.NegativeObservations} negative intensities. Recorded fit: relative residual {relative}; maximum / maximum signal {maximum}; adjacent residual correlation {lag}. No refitting was performed.");
            list.Add(outer.Summary(language));
            foreach (var item in outer.Assessment.Signals)
            {
                var text = item.Text(language);
                // Signal texts come in English; for Spanish only the leading "Selected point"
                // phrase is replaced.
                if (language == "es" && text.StartsWith("Selected point", StringComparison.Ordinal))
                    text = "Punto elegido" + text["Selected point".Length..];
                list.Add(text);
            }
            foreach (var diagnosis in outer.Assessment.Diagnoses) list.Add(FlowConclusion.From(diagnosis).Text(language));
            list.AddRange(outer.Assessment.Warnings);
        }
        // The interpretation and scope paragraphs are added once, after all bindings.
        list.Add(language == "es"
            ? "Interpretación: estas métricas describen las observaciones y el ajuste ya guardados; no identifican por sí solas convección. Los negativos no tienen significación estadística asignada sin ruido verificado. Fase, solapamiento, distribución y deriva son explicaciones alternativas. La comparación física conjunta requiere al menos tres tiempos de difusión explícitos, señal compleja y controles de ruido y codificación compatibles."
            : "Interpretation: these metrics describe the saved observations and fit; they do not identify convection by themselves. Negatives have no assigned statistical significance without verified noise. Phase, overlap, distribution and drift are competing explanations. Joint physical comparison requires at least three explicit diffusion times, complex signal, and compatible noise and encoding controls.");
        list.Add(language == "es"
            ? "Alcance: no se ha aplicado una corrección de flujo ni se han cambiado D, factores, masas o momentos. La falta de indicios no prueba ausencia absoluta; el límite de detección no está cuantificado. Esta comprobación no valida Mn, Mw, especies ni la masa molecular experimental."
            : "Scope: no flow correction was applied and D, factors, masses and moments were not changed. Lack of evidence does not prove absolute absence; the detection limit is not quantified. This check validates neither Mn, Mw, species nor experimental molecular mass.");
        // Paragraphs are separated by blank lines.
        return string.Join("\n\n", list);
    }
    public static string ResultHeading(PrimeAutomaticConvectionBinding assessment, string language)
    {
        // Unrecognised result kinds fall back to the generic "local result" label.
        var kind = assessment.ResultKind switch { "monoexponential" => language == "es" ? "ajuste monoexponencial" : "monoexponential fit",
            "distribution" => language == "es" ? "distribución 1D" : "1D distribution", _ => language == "es" ? "resultado local" : "local result" };
        var culture = System.Globalization.CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        // For example, ppm 3.5 and half-width 0.02 give "Selected point δ 3.5000 ± 0.0200 ppm ·
        // monoexponential fit"; Spanish uses comma decimals.
        return (language == "es" ? "Punto seleccionado δ " : "Selected point δ ") + assessment.Ppm.ToString("F4", culture) + " ± " + assessment.HalfWidth.ToString("F4", culture) + " ppm · " + kind;
    }

    public static string ManualStatus(PrimeSession session, string language)
    {
        // The status depends only on whether a binding exists; the bindings are not validated
        // here.
        if (Assessments(session).Length > 0)
            return language == "es"
                ? "Comprobación automática por punto incluida a continuación. El diagnóstico físico conjunto manual es independiente; no se ha aplicado una corrección de flujo."
                : "Automatic per-point assessment is included below. The manual joint physical diagnosis remains separate; no flow correction has been applied.";
        return language == "es"
            ? "Convección no evaluada. No se ha aplicado una corrección de flujo."
            : "Convection has not been assessed. No flow correction has been applied.";
    }
}
