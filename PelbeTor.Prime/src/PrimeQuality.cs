/*
 * Builds a session's list of quality findings and checks stored linear attenuation fits against
 * the study they came from. Inspect validates the archive first, then runs a fixed series of
 * checks: origin, b encoding, alignment, temperature spread, calibration, map, distributions,
 * linear fits, convection, control and warnings. Each check adds a finding with a level code and
 * translated text. LinearAttenuationResult keeps one log-attenuation fit together with its
 * calibration, derives a final D from the selected slope, and renders text summaries. Its Validate
 * method recomputes the signal, the fit and the calibration from the study and throws
 * InvalidDataException on any mismatch; Calculate calls it before returning.
 */
using PelbeTor.Core;
using static PelbeTor.Prime.ProductMethodSelection;

namespace PelbeTor.Prime;

public static class PrimeQuality
{
    /// <summary>
    /// Findings appear in the order of the add calls below. An archive that fails ValidateArchive
    /// throws before any finding is built.
    /// </summary>
    public static QualityFinding[] Inspect(PrimeSession session)
    {
        PrimeArchiveValidation.ValidateArchive(session);
        var study = session.Study;
        var list = new List<QualityFinding>();
        // Subject, evidence and action pass through UiText.TranslateDisplay, but the level is
        // stored as given, so the level codes stay in Spanish in every language.
        void add(string level, string subject, string evidence, string action) => list.Add(new(level, UiText.TranslateDisplay(subject), UiText.TranslateDisplay(evidence), UiText.TranslateDisplay(action)));
        add(study.Synthetic ? "AVISO" : "INFO", "Origen", study.Synthetic ? "Demostración sintética" : "Originales experimentales", study.Synthetic ? "No presentar como medida real" : "Verificar hashes antes de exportar");
        // An empty BSi array means there is no b encoding at all, which blocks the analysis.
        add(study.BSi.Length == 0 ? "BLOQUEO" : "INFO", "Codificación b", study.EncodingEvidence, study.BSi.Length == 0 ? "Importar b SI revisada con evidencia de secuencia" : "Conservar calibración y unidades");
        var alignment = study.Alignment;
        // An applied alignment takes precedence. The alignment audit is only reported when no
        // alignment has been applied.
        if (alignment is not null)
            add("AVISO", "Alineamiento espectral aplicado", alignment.Summary, "Recalcular ajustes en esta copia y contrastar atenuaciones; los originales están archivados."); else
        {
            var audit = session.AlignmentAudit;
            // The audit needs review when it proposes shifts or leaves signals unresolved.
            // Otherwise it is informational.
            if (audit is not null) add(audit.Proposed > 0 || audit.Unresolved > 0 ? "REVISAR" : "INFO", "Desalineamiento espectral", audit.Summary, audit.Recommendation);
        }
        // Spread of row temperatures. For example, rows at 298.1 K and 299.3 K give 1.2 K, which
        // exceeds 1 K and blocks fitting.
        var temperatureRange = study.Rows.Max(r => r.TemperatureK) - study.Rows.Min(r => r.TemperatureK);
        add(temperatureRange > 1 ? "BLOQUEO" : "INFO", "Temperatura", UiText.F($"Media {study.TemperatureK:F3} K; amplitud {temperatureRange:F3} K"), temperatureRange > 1 ? "Separar condiciones térmicas antes del ajuste" : "Revisar normalización y viscosidad del medio");
        // The calibration is taken from the map first, then from the last distribution, then from
        // the peak. The first one that is not null wins.
        var calibration = session.Map?.Calibration ?? session.Distributions.LastOrDefault()?.Calibration ?? session.Peak?.Calibration;
        // INFO only when a calibration exists and lists at least one reference.
        add(calibration is not null && calibration.References.Length > 0 ? "INFO" : "AVISO", "Referencia interna", calibration?.ReferenceStatus ?? "Sin calibración calculada", "Los valores sin referencia son utilizables como D medida, pero deben declararse sin patrón");
        if (session.Map is { } map)
        {
            // A map finding is always REVISAR, because a good residual alone does not validate the
            // distribution.
            add("REVISAR", "Convergencia del mapa", UiText.F($"{map.Raw.SolverStatus}; residuo {map.Raw.RelativeResidual:P2}"), "Comparar residuos, cobertura de atenuación y estabilidad; buen residuo no valida distribución");
            // Different option hashes mean the user has edited parameters that the stored map was
            // not computed with.
            if (PrimeJson.Hash(session.Options) != PrimeJson.Hash(map.Options))
                add("AVISO", "Edición frente a resultado", "Hay parámetros editados distintos del cálculo guardado", "Recalcular para aplicarlos o volver a los parámetros del resultado; el informe usa el resultado guardado");
            // INFO only when the projection is current, its status is target_reached or
            // discrete_only, and no modes are unresolved. Any other case needs review.
            if (map.Projection is { } projection)
                add(!projection.IsCurrent || projection.Status is not ("target_reached" or "discrete_only") || projection.UnresolvedModes > 0 ? "REVISAR" : "INFO", "Descomposición", projection.Summary(UiText.Language), "La señal sin asignar se conserva; no añadir bandas sólo para bajar el error. No interpretar componentes como especies ni áreas como fracciones molares");
        }
        foreach (var region in session.Distributions)
        {
            // INFO needs convergence and an edge fraction below 5%. An edge fraction of 0.04
            // passes; 0.05 does not.
            add(region.Converged && region.EdgeFraction < .05 ? "INFO" : "REVISAR",
                UiText.F($"Distribución δ {region.Ppm:F4}"),
                UiText.F($"{region.Status}; residuo {region.RelativeResidual:P2}; bordes {region.EdgeFraction:P1}"),
                "Comprobar rango D, estabilidad frente a regularización y residuos");
            // Descriptive components need review when any mode is unresolved or any component sits
            // on a boundary.
            if (region.Components is { } descriptive)
                add(descriptive.Separation.Unresolved > 0 || descriptive.Separation.Components.Any(c => c.Boundary) ? "REVISAR" : "INFO",
                    UiText.F($"Componentes δ {region.Ppm:F4}"),
                    UiText.F($"{descriptive.Separation.Components.Length} componentes descriptivos; {descriptive.Separation.Unresolved} modos no resueltos; error gaussiano {descriptive.Separation.Error:P2}"),
                    "Los momentos conservan señal original asignada. Revise extremos, valles y regularización; componentes no equivale a especies");
        }
        // A null LinearFits is treated as empty. Every fit is flagged for review because its
        // points may have been hand-excluded.
        foreach (var fit in session.LinearFits ?? [])
            add("REVISAR", UiText.F($"Ajuste lineal δ {fit.Ppm:F4}"), UiText.F($"R² completo {fit.Data.Baseline?.R2:G7}; seleccionado {fit.Data.Selected?.R2:G7}; {fit.Data.Points.Count(p => !p.Included)} puntos excluidos. {fit.Data.Mode}"), "Compare ambos ajustes y los residuos en intensidad original. Maximizar R² seleccionando datos no valida D ni altera la inversión ILT.");
        // The assessments are computed even when Flow exists, but they are only reported when Flow
        // is null.
        var assessments = PrimeAutomaticConvection.Assessments(session);
        // Three cases: a flow diagnosis is present, automatic assessments exist, or neither. With
        // Flow or nothing, the level depends on whether a final correction exists.
        if (session.Flow is not null)
            add(session.FinalCorrection is null ? "AVISO" : "INFO", "Convección", string.Join("\n", session.Flow.Diagnoses.Select(d => PrimeConvection.Explain(d, session.FinalCorrection?.Signal == d.Input.Label))), "Detectar no equivale a corregir. La revisión física requiere cálculo; la alternativa control es una medición distinta, identificada aparte");
        else if (assessments.Length > 0)
            add("REVISAR", "Convección",
                string.Join("\n\n", assessments.Select(a =>
                    PrimeAutomaticConvection.ResultHeading(a, UiText.Language) + "\n" +
                    a.Summary(UiText.Language))),
                UiText.Language == "es"
                    ? "Comprobación automática de la selección realizada; revise sus motivos no concluyentes. No se ha ejecutado ni aprobado una corrección física de flujo. La comparación conjunta requiere su propio contexto revisado."
                    : "Automatic assessment of the selection completed; review its inconclusive reasons. No physical flow correction has been calculated or approved. Joint comparison requires its own reviewed context.");
        else add(session.FinalCorrection is null ? "AVISO" : "INFO", "Convección", "No evaluada", "Detectar no equivale a corregir. La revisión física requiere cálculo; la alternativa control es una medición distinta, identificada aparte");
        // A null Control, or one that is not active, adds nothing.
        if (session.Control?.Active == true)
            add("INFO", "D final desde control", UiText.F($"δ {session.Control.AffectedPpm:F4} ppm; D {session.Control.Result.FinalD:G6} ×10⁻⁹ m²/s a {session.Control.Result.Calibration.OutputTemperatureK:G6} K"), session.Control.Notice);
        // Study and map warnings are merged and duplicate strings are reported once.
        foreach (var warning in study.Warnings.Concat(session.Map?.Warnings ?? []).Distinct())
            add("AVISO", "Límite", warning, "Conservar esta advertencia en el informe");
        return [.. list];
    }
}

public sealed class LinearAttenuationResult
{
    /// <summary>
    /// Each new instance gets a fresh identifier.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Validate compares this fingerprint with the study's and rejects the result on any
    /// difference.
    /// </summary>
    public string StudyFingerprint { get; set; } = "";
    public double Ppm { get; set; }
    public double HalfWidth { get; set; }
    public CalibrationResult Calibration { get; set; } = null!;
    public Core.LogFitResult Data { get; set; } = new();
    public CalibrationSettings CalibrationSettings { get; set; } = new();
    /// <summary>
    /// Only a negative selected slope gives a physical D. For example, a measured D of 0.5 with a
    /// total factor of 1.1 gives 0.55; a slope of zero or more gives null.
    /// </summary>
    public double? FinalD => Data.Selected is { Slope: < 0 } regression ? regression.MeasuredD * Calibration.TotalFactor : null;
    public string Summary
    {
        get
        {
            // Results selected by noise use the Spanish noise summary instead of the plain
            // regression text.
            if (Data.NoiseSelection is { } selection) return NoiseSummary(selection);
            // The standard error shown is the slope's OLS error scaled by the same total factor as
            // D. Rh is shown only when FinalD exists and the calibration returns a radius.
            return $"""
            δ {Ppm:F4} ± {HalfWidth:F4} ppm · ln(I/I₀) · {Data.Mode}
            {(Data.Selected is { } s ? $"ln(I/I₀) = {s.Intercept:G7} {s.Slope:+0.0000000;-0.0000000} × (b−b₀)/10⁹. R² = {s.R2:G9}; {s.Count} puntos.\nD medida = {s.MeasuredD:G7}; D final = {FinalD?.ToString("G7") ?? "no física: pendiente ≥ 0"} ± {s.SlopeStandardError * Calibration.TotalFactor:G4} ×10⁻⁹ m²/s (error OLS condicional).\nRh efectivo = {(FinalD is { } d ? Calibration.RadiusAngstrom(d)?.ToString("G6") : null) ?? "no disponible"} Å (no es Rh promedio de una distribución).\n" : "Faltan al menos tres puntos válidos con b distintos y variación de señal.\n")}Todos los válidos: n={Data.Baseline?.Count}, R²={Data.Baseline?.R2:G9}, D={Data.Baseline?.MeasuredD:G7} ×10⁻⁹ m²/s.
            I₀={Data.I0:G7} en b₀={Data.B0Si:G7} s/m². Excluidos: {Data.Points.Count(p => !p.Included)}. {Data.Search}.
            fRef={Calibration.ReferenceFactor:G7}; fT={Calibration.TemperatureFactor:G7}; total={Calibration.TotalFactor:G7} (una vez). {Calibration.ReferenceStatus}.
            {Data.Notice}
            """;
        }
    }

    private string NoiseSummary(LogNoiseSelection n) => DescribeNoiseSelection(n, "es");

    /// <summary>
    /// L returns English only for "en". Any other language code falls back to Spanish.
    /// </summary>
    public string DescribeNoiseSelection(LogNoiseSelection n, string language)
    {
        string L(string es, string en) => language == "en" ? en : es;
        return $"""
            δ {Ppm:F4} ± {HalfWidth:F4} ppm · ln(I/I₀) · {L("S/R", "S/N")} ≥ {n.MinimumSnr:G}
            {(Data.Selected is { } s
                ? $"{L("D medida", "Measured D")} = {s.MeasuredD:G8} ± {s.SlopeStandardError:G4}; {L("D corregida", "Corrected D")} = {FinalD:G8} ×10⁻⁹ m²/s · R² = {s.R2:G8} · n = {s.Count}. {L("Error estándar OLS condicional.", "Conditional OLS standard error.")}"
                : L("Sin D seleccionada.", "No selected D."))}
            {L("Comparación sin filtro S/R (positivos): ", "Comparison without S/N filtering (positive rows): ")}{(Data.Baseline is { } all ? $"n = {all.Count}, R² = {all.R2:G8}, D = {all.MeasuredD:G8} ×10⁻⁹ m²/s." : "—")}
            {L("σ estimada por adquisición mediante MAD de medias de ventanas fuera del pico; el fondo sólo se usa para S/R. El ajuste conserva la intensidad firmada original y no selecciona por R².", "Per-acquisition σ from the MAD of off-peak equal-window means; background is used only for S/N. The fit uses original signed intensity and does not select by R².")}
            fRef={Calibration.ReferenceFactor:G7}; fT={Calibration.TemperatureFactor:G7}; total={Calibration.TotalFactor:G7}.
            """;
    }

    /// <summary>
    /// Same as the overload below, without the option to cancel.
    /// </summary>
    public static LinearAttenuationResult Calculate(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings settings, Core.LogFitResult data) => Calculate(study, ppm, halfWidth, settings, data, CancellationToken.None);

    public static LinearAttenuationResult Calculate(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings settings, Core.LogFitResult data, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Signals.EnsureConventional(study);
        // The calibration is computed from the study and settings here. Validate later recomputes
        // it and must produce an equal hash.
        var result = new LinearAttenuationResult { StudyFingerprint = study.Fingerprint, Ppm = ppm, HalfWidth = halfWidth, Calibration = Prime.Calibration.Apply(study, settings, ct), CalibrationSettings = PrimeJson.Clone(settings), Data = data };
        // Validating right away makes a new result pass the same checks as one loaded from
        // storage.
        result.Validate(study, ct);
        return result;
    }

    public void Validate(PrimeStudy study) => Validate(study, CancellationToken.None);

    public void Validate(PrimeStudy study, CancellationToken ct)
    {
        // The recorded calibration is checked against the reference-factor transfers before any
        // other check.
        if (Calibration is not null) PrimeReferenceFactorTransfers.ValidateRecordedCalibration(study, Calibration, CalibrationSettings);
        ct.ThrowIfCancellationRequested();
        Signals.EnsureConventional(study);
        // Only the two listed fit versions are accepted. A fingerprint from another acquisition
        // also rejects the result.
        if (StudyFingerprint != study.Fingerprint || (Data.Version != "log-attenuation-ols-selection-v1" && Data.Version != "prime-peak-log-snr-v1")) throw new InvalidDataException("Ajuste lineal de otra adquisición o versión.");
        var y = Signals.Extract(study, Ppm, HalfWidth);
        PeakLogNoise.Verify(this, study, y);
        // The fit is recomputed from the study's b values and the freshly extracted signal, using
        // the stored excluded indices, so the stored exclusions define the selection.
        var recomputed = Core.LogAttenuation.Fit(study.BSi, y, study.Rows.Select(r => r.Experiment).ToArray(), Data.Points.Where(p => !p.Included).Select(p => p.Index).ToHashSet());
        if (Data.NoiseSelection is not null)
        {
            // For noise-selected fits, the recomputed selection is cleared when the support is
            // invalid or the slope is not negative. This lets its hash match a stored null
            // selection.
            if (!PeakLogNoise.ValidSupport(Data) || recomputed.Selected is not { Slope: < 0 }) recomputed.Selected = null;
        }
        // The point count and the hashes of both baseline and selected regressions must match
        // before points are compared one by one.
        if (Data.Points.Length != recomputed.Points.Length || PrimeJson.Hash(Data.Baseline) != PrimeJson.Hash(recomputed.Baseline) || PrimeJson.Hash(Data.Selected) != PrimeJson.Hash(recomputed.Selected))
            throw new InvalidDataException("Estadísticos lineales incompatibles con la selección guardada.");
        for (int i = 0; i < Data.Points.Length; i++)
        {
            var a = Data.Points[i];
            var b = recomputed.Points[i];
            // Points are compared with exact equality and no tolerance, so any change to an index,
            // intensity, log ratio or inclusion flag rejects the result.
            if (a.Index != b.Index || a.Experiment != b.Experiment || a.BSi != b.BSi || a.Intensity != b.Intensity || a.X != b.X || a.LogRatio != b.LogRatio || a.Included != b.Included) throw new InvalidDataException("Puntos del ajuste lineal alterados.");
        }
        // The anchor I0 and b₀ must match exactly, and the calibration recomputed from the stored
        // settings must hash the same as the recorded one.
        if (Data.I0 != recomputed.I0 || Data.B0Si != recomputed.B0Si || PrimeJson.Hash(Calibration) != PrimeJson.Hash(Prime.Calibration.Apply(study, CalibrationSettings, ct))) throw new InvalidDataException("Ancla o factores del ajuste lineal incompatibles.");
    }
}
