/*
 * Re-checks an archived Prime session against its acquisition study and throws
 * InvalidDataException at the first inconsistency it finds. The session entry point hands each
 * stored component (peaks, linear fits, control measurement, calibration recipe) to a validator
 * here or elsewhere. The peak and linear-fit validators re-extract the signal from the study and
 * compare it with the archived numbers, and CheckLinear recomputes least-squares statistics from
 * the archived points. The calibration check recomputes the temperature and viscosity factors and
 * the reference expectations. No state is shared between calls.
 */
using PelbeTor.Core;
namespace PelbeTor.Prime;
/// <summary>Auditable archive validation that must not depend on the desktop UI assembly.</summary>
public static class PrimeArchiveValidation
{
    public static void ValidateArchive(this PrimeSession session)
    {
        // The schema must match exactly and a study must be present; that study is then the
        // reference for every later check.
        if (session.Schema != "pelbetor.prime.session.v1" || session.Study is not { } study) throw new InvalidDataException("No es un proyecto de Prime.");
        PrimeTtmsReferenceArchives.ValidateLinks(session.ReferenceSourceArchives); study.Validate(false); session.Options.ValidateArchive();
        session.Map?.ValidateArchive(study);
        session.AlignmentAudit?.Validate(study);
        ScientificReviewReporting.Validate(session.ScientificReviews);
        ScientificReviewApplications.Validate(session.ScientificReviewApplications, session.ScientificReviews);
        ScientificExchangeReference.ValidateCollection(session.ScientificExchanges);
        FamilyMapCalibration.ValidateCollection(session.FamilyMapRevisions);
        // The selected peak is checked on its own, separately from the stored peak list, and a
        // null LinearFits collection counts as empty.
        if (session.Peak is { } selectedPeak) selectedPeak.ValidateArchive(study);
        foreach (var stored in session.Peaks) stored.ValidateArchive(study);
        foreach (var d in session.Distributions) d.ValidateArchive(study);
        foreach (var fit in session.LinearFits ?? []) fit.ValidateArchive(study);
        if (session.Control is { } control) control.ValidateArchive(study);
        // An active control measurement and a final correction are mutually exclusive. An inactive
        // control may coexist with a final correction.
        if (session.Control?.Active == true && session.FinalCorrection is not null) throw new InvalidDataException("Seleccione una única fuente final: revisión física o medida control.");
        session.FinalCorrection?.ValidateForStudy(study);
    }
    public static void ValidateArchive(this PeakResult peak, PrimeStudy study)
    {
        study.Validate(true); Signals.EnsureConventional(study);
        // Signal and prediction must each have one finite value per acquisition row, and the
        // width, D and its error must be finite with the stated signs.
        if (peak.StudyFingerprint != study.Fingerprint || peak.Calibration is null || !double.IsFinite(peak.CenterPpm) || !double.IsFinite(peak.HalfWidthPpm) || peak.HalfWidthPpm <= 0 || !double.IsFinite(peak.MeasuredD) || peak.MeasuredD <= 0 || !double.IsFinite(peak.DStandardError) || peak.DStandardError < 0 || !double.IsFinite(peak.R2) || peak.Signal is null || peak.Prediction is null || peak.Signal.Length != study.Rows.Length || peak.Prediction.Length != peak.Signal.Length || peak.Signal.Concat(peak.Prediction).Any(v => !double.IsFinite(v))) throw new InvalidDataException("Resultado de pico incompatible con la adquisición o con cifras no finitas.");
        peak.Calibration.ValidateArchive();
        PrimeReferenceFactorTransfers.ValidateRecordedCalibrationArchive(study, peak.Calibration, null);
        peak.ConvectionAssessment?.Validate(study, "monoexponential", peak.CenterPpm, peak.HalfWidthPpm, PrimeAutomaticConvection.Hash(peak), peak.Signal, peak.Prediction, peak.OriginalPointExtraction);
        double[] observed = Signals.Extract(study, peak.CenterPpm, peak.HalfWidthPpm, peak.OriginalPointExtraction);
        // The tolerance is relative, with a tiny absolute floor: a maximum absolute observation of
        // 2e6 gives 2e6 × 1e-8 = 0.02.
        double tolerance = Math.Max(1e-25, observed.Max(Math.Abs) * 1e-8);
        if (observed.Where((value, i) => Math.Abs(value - peak.Signal[i]) > tolerance).Any()) throw new InvalidDataException("Archived peak observations differ from the original selected signal.");
        // The fit is re-checked over every row index, because a peak fit uses all points.
        ArchivedFitIntegrity.Check(study.BSi, observed, peak.Prediction, [.. Enumerable.Range(0, observed.Length)], peak.MeasuredD, peak.DStandardError, peak.R2, 0, 1);
    }
    public static void ValidateArchive(this LinearAttenuationResult fit, PrimeStudy study)
    {
        study.Validate(true); Signals.EnsureConventional(study);
        // Only the two listed data versions are accepted.
        if (fit.StudyFingerprint != study.Fingerprint || fit.Data is null || fit.Data.Version is not ("log-attenuation-ols-selection-v1" or "prime-peak-log-snr-v1") || fit.Calibration is null || fit.CalibrationSettings is null) throw new InvalidDataException("Ajuste lineal de otra adquisición o versión.");
        ValidateCalibrationRecipeArchive(study, fit.Calibration, fit.CalibrationSettings);
        // This extraction passes no original-point argument, unlike the peak path.
        double[] signal = Signals.Extract(study, fit.Ppm, fit.HalfWidth); LogFitResult data = fit.Data;
        if (data.Points.Length != signal.Length) throw new InvalidDataException("Archived linear-fit row count changed.");
        // A row is usable only with a finite, non-negative b-value and a positive finite
        // intensity, since the log of the intensity is taken below.
        int[] support = [.. Enumerable.Range(0, signal.Length).Where(i => double.IsFinite(study.BSi[i]) && study.BSi[i] >= 0 && double.IsFinite(signal[i]) && signal[i] > 0)];
        // The anchor is the usable row with the smallest b-value, or -1 when there is none; in
        // that case both I0 and B0Si must be null.
        int reference = support.Length == 0 ? -1 : support.MinBy(i => study.BSi[i]);
        if (data.I0 != (reference < 0 ? null : signal[reference]) || data.B0Si != (reference < 0 ? null : study.BSi[reference])) throw new InvalidDataException("Archived linear-fit anchor changed.");
        for (int i = 0; i < signal.Length; i++)
        {
            var p = data.Points[i]; bool supported = support.Contains(i);
            // With BSi = 3e9 and an anchor at 1e9, x = 2; a row at half the anchor intensity gives
            // y = ln 0.5 ≈ -0.693. The anchor itself gives (0, 0). When there is no anchor, no row
            // is supported, so the -1 index is never used.
            double? x = supported ? (study.BSi[i] - study.BSi[reference]) * 1e-9 : null;
            double? y = supported ? Math.Log(signal[i]) - Math.Log(signal[reference]) : null;
            // Unsupported rows must carry null X and LogRatio and must not be marked as included.
            if (p.Index != i || p.Experiment != study.Rows[i].Experiment || p.BSi != study.BSi[i] || p.Intensity != signal[i] || p.X != x || p.LogRatio != y || (p.Included && !supported)) throw new InvalidDataException("Puntos del ajuste lineal alterados.");
        }
        PeakLogNoise.Verify(fit, study, signal);
        // The baseline is checked against every supported row, not only the selected ones.
        CheckLinear(data.Baseline, [.. data.Points.Where(p => p.LogRatio.HasValue)]);
        var selected = data.Points.Where(p => p.Included).ToArray();
        if (data.NoiseSelection is not null)
        {
            // The sum of the products of the centred values has the sign of the OLS slope. If the
            // noise support is invalid or the selected points show no decay (sum ≥ 0), the archive
            // must not contain a selected fit, and validation stops here.
            if (!PeakLogNoise.ValidSupport(data) || selected.Sum(p => (p.X!.Value - selected.Average(q => q.X!.Value)) * (p.LogRatio!.Value - selected.Average(q => q.LogRatio!.Value))) >= 0)
            {
                if (data.Selected is not null) throw new InvalidDataException("An unsupported S/N fit cannot be archived.");
                return;
            }
        }
        // Otherwise the selected statistics are recomputed from exactly the included points.
        CheckLinear(data.Selected, selected);
    }
    private static void CheckLinear(LogFitStatistics? statistics, LogFitPoint[] points)
    {
        // A fit needs at least three points with at least three distinct X values.
        bool support = points.Length >= 3 && points.Select(p => p.X).Distinct().Count() >= 3;
        double meanX = support ? points.Average(p => p.X!.Value) : 0, meanY = support ? points.Average(p => p.LogRatio!.Value) : 0, xxA = support ? points.Sum(p => Math.Pow(p.X!.Value - meanX, 2)) : 0, yyA = support ? points.Sum(p => Math.Pow(p.LogRatio!.Value - meanY, 2)) : 0;
        // X must spread and Y must vary beyond 1e-28, so a perfectly flat log ratio counts as
        // unsupported.
        support = support && double.IsFinite(xxA + yyA) && xxA > 0 && yyA > 1e-28;
        // Without support, any archived statistics are rejected; having none is valid.
        if (!support) { if (statistics is not null) throw new InvalidDataException("Archived linear statistics lack sufficient original support."); return; }
        if (statistics is null || statistics.Count != points.Length || new[] { statistics.Intercept, statistics.Slope, statistics.SlopeStandardError, statistics.R2, statistics.ResidualSumSquares, statistics.BSpan }.Any(v => !double.IsFinite(v)) || statistics.SlopeStandardError < 0) throw new InvalidDataException("Archived linear statistics are missing or nonfinite.");
        // Residuals come from the archived intercept and slope. The orthogonality tolerance scales
        // with the spread of Y, but never below 1e-10.
        double[] residual = [.. points.Select(p => p.LogRatio!.Value - statistics.Intercept - statistics.Slope * p.X!.Value)]; double ss = residual.Sum(r => r * r); double infer = 1e-10 * Math.Max(1, Math.Sqrt(yyA));
        // Recomputes the residual sum of squares, R² = 1 − ss/Syy and SE = sqrt(ss/(n−2)/Sxx): n =
        // 5, ss = 0.03 and Sxx = 2 give sqrt(0.005) ≈ 0.0707. The OLS normal equations must also
        // hold, meaning the residuals sum to about zero and are orthogonal to the centred X. The
        // b-span must match exactly.
        if (!ArchivedFitIntegrity.Near(statistics.ResidualSumSquares, ss, 1e-12, 1e-10) || !ArchivedFitIntegrity.Near(statistics.R2, 1 - ss / yyA, 1e-12, 1e-10) || !ArchivedFitIntegrity.Near(statistics.SlopeStandardError, Math.Sqrt(ss / (points.Length - 2) / xxA), 1e-12, 1e-10) || statistics.BSpan != points.Max(p => p.X!.Value) - points.Min(p => p.X!.Value) || Math.Abs(residual.Sum()) > infer * points.Length || Math.Abs(points.Select((p, i) => (p.X!.Value - meanX) * residual[i]).Sum()) > infer * Math.Sqrt(xxA))
            throw new InvalidDataException("Archived linear coefficients, residuals or precision are inconsistent with their original points.");
    }
    public static void ValidateArchive(this ControlMeasurement control, PrimeStudy affected, bool verifyFiles = false)
    {
        control.Validate(affected, false);
        // The control result is checked against the control's own study, not the affected one.
        control.Result.ValidateArchive(control.ControlStudy);
        ValidateCalibrationRecipeArchive(control.ControlStudy, control.Result.Calibration, control.CalibrationSettings);
        // Checking the original files is opt-in, and it covers both studies.
        if (verifyFiles)
        {
            control.ControlStudy.VerifyOriginals();
            affected.VerifyOriginals();
        }
    }
    internal static void ValidateCalibrationRecipeArchive(PrimeStudy study, CalibrationResult result, CalibrationSettings settings)
    {
        result.ValidateArchive(); PrimeReferenceFactorTransfers.ValidateRecordedCalibrationArchive(study, result, settings);
        // All later checks use the resolved settings rather than the raw settings argument.
        CalibrationSettings computationSettings = PrimeReferenceFactorTransfers.ResolveTargetMediumBindingArchive(study, settings);
        // The disagreement limit must lie in (0, 0.5], and the acquisition rows may span at most 1
        // K in temperature.
        if (!double.IsFinite(computationSettings.TargetTemperatureK + computationSettings.MaximumReferenceDisagreement) || computationSettings.TargetTemperatureK <= 0 || computationSettings.MaximumReferenceDisagreement is <= 0 or > .5 || study.Rows.Max(r => r.TemperatureK) - study.Rows.Min(r => r.TemperatureK) > 1) throw new InvalidDataException("Archived calibration recipe has invalid temperature or reference-disagreement limits.");
        double viscosityRow = computationSettings.ViscosityAtAcquisitionPas, viscosityTarget = computationSettings.ViscosityAtTargetPas;
        // A viscosity curve must be reviewed against this study's fingerprint. The row viscosity
        // is taken at the reference temperature if one is set, otherwise at the study temperature.
        // The target equals the row value when a reference temperature is fixed, and is taken at
        // the target temperature only when correcting. Without a curve, a reviewed reference
        // temperature also pins the target to the row value.
        if (computationSettings.ViscosityModel is { } curveId) { if (!computationSettings.ViscosityReviewed || computationSettings.ViscosityReviewFingerprint != study.Fingerprint) throw new InvalidDataException("Archived medium review is not bound to this study."); var curve = SolventViscosity.Get(curveId); viscosityRow = curve.At(computationSettings.ViscosityReferenceTemperatureK ?? study.TemperatureK); viscosityTarget = computationSettings.ViscosityReferenceTemperatureK.HasValue ? viscosityRow : computationSettings.CorrectTemperature ? curve.At(computationSettings.TargetTemperatureK) : viscosityRow; } else if (computationSettings.ViscosityReferenceTemperatureK.HasValue && computationSettings.ViscosityReviewed) viscosityTarget = viscosityRow;
        // With a target of 310 K and a study at 300 K, the ratio is 1.0333. Under Stokes–Einstein
        // with 1.0e-3 and 0.8e-3 Pa·s this becomes 1.0333 × 1.25 ≈ 1.292. Without correction the
        // factor is 1 and the law is ignored.
        double expectedT = !computationSettings.CorrectTemperature ? 1 : computationSettings.TargetTemperatureK / study.TemperatureK;
        if (computationSettings.CorrectTemperature && computationSettings.TemperatureLaw == "stokes-einstein-viscosity") expectedT *= viscosityRow / viscosityTarget;
        else if (computationSettings.CorrectTemperature && computationSettings.TemperatureLaw != "empirical-T-ratio") throw new InvalidDataException("Archived temperature law is unknown.");
        // The output viscosity is null unless the medium was reviewed.
        if (!ArchivedFitIntegrity.Near(result.TemperatureFactor, expectedT) || !ArchivedFitIntegrity.Near(result.OutputTemperatureK, computationSettings.CorrectTemperature ? computationSettings.TargetTemperatureK : study.TemperatureK) || result.OutputViscosityPas != (computationSettings.ViscosityReviewed ? computationSettings.CorrectTemperature ? viscosityTarget : viscosityRow : null)) throw new InvalidDataException("Archived thermal/medium factors differ from their retained recipe.");
        // Recipes that use a reference-factor transfer skip the local-reference checks below.
        if (computationSettings.ReferenceFactorTransfer is not null) return;
        var enabled = computationSettings.References.Where(r => r.Enabled).ToArray();
        if (!computationSettings.UseInternalReferences)
        {
            // A reference-free recipe must have no fitted references and a factor of exactly 1.
            if (result.References.Length > 0 || result.ReferenceFactor != 1) throw new InvalidDataException("Reference-free recipe contains a reference factor.");
            return;
        }
        // Enabled recipe references are paired with the result references by position.
        if (enabled.Length != result.References.Length) throw new InvalidDataException("Archived local references differ from their retained recipe.");
        // The relative spread max/min − 1 must stay within the limit: factors 1.00 and 1.08 give
        // 0.08. A recipe with no enabled references is rejected here.
        if (enabled.Length == 0 || result.References.Max(r => r.Factor) / result.References.Min(r => r.Factor) - 1 > computationSettings.MaximumReferenceDisagreement) throw new InvalidDataException("Archived local reference count or mutual agreement is not admissible.");
        for (int i = 0; i < enabled.Length; i++)
        {
            var r = enabled[i]; var fit = result.References[i];
            // When a radius is given, the expected D is recomputed at the study temperature with
            // the row viscosity; otherwise the stored value is used.
            double expectedD = r.RadiusAngstrom is { } radius ? Calibration.ExpectedDiffusion(radius, study.TemperatureK, viscosityRow) : r.ExpectedDAtAcquisition;
            // The source fingerprint may be null. Without an extraction, the fit must reach R² ≥
            // 0.98; with one, both the review hash and the hash of the evidence spec must match
            // the extraction.
            if (!r.Reviewed || r.SourceFingerprint != null && r.SourceFingerprint != study.Fingerprint || r.Name != fit.Name || r.Extraction is null && fit.R2 < .98 || !ArchivedFitIntegrity.Near(fit.ExpectedD, expectedD) || r.Extraction is not null && (r.ExtractionReviewSha256 != ScientificReliability.Hash(r.Extraction) || fit.ExtractionEvidence is null || PrimeJson.Hash(r.Extraction) != PrimeJson.Hash(fit.ExtractionEvidence.Spec)))
                throw new InvalidDataException("Archived reference identity, extraction or expected diffusion changed.");
        }
    }
}
