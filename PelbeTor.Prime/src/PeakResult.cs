/*
 * Holds one fitted peak from a study: its ppm center and half-width, measured D with standard
 * error and R², per-row signal and prediction, and the calibration used. Validate checks the
 * record against its study, then re-extracts the signal and refits it, so every stored figure must
 * be reproducible. FinalD and FinalStandardError apply the calibration's total factor.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace PelbeTor.Prime;

public sealed record SelectedMaximum(
    int Index,
    int SpectrumIndex,
    double Ppm,
    double Height,
    double Snr,
    double RequestedPpm,
    double SearchRadiusPpm,
    string StudyFingerprint);

public sealed record PeakResult(
    double CenterPpm,
    double HalfWidthPpm,
    double MeasuredD,
    double DStandardError,
    double R2,
    double[] Signal,
    double[] Prediction,
    CalibrationResult Calibration,
    string StudyFingerprint,
    string Note)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PrimeOriginalPointExtraction? OriginalPointExtraction { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PrimeAutomaticConvectionBinding? ConvectionAssessment { get; init; }

    /// <summary>
    /// Both final figures share one factor, so a total factor of 1.2 turns D 2e-9 and error 1e-11
    /// into 2.4e-9 and 1.2e-11.
    /// </summary>
    public double FinalD => MeasuredD * Calibration.TotalFactor;
    public double FinalStandardError => DStandardError * Calibration.TotalFactor;

    public void Validate(PrimeStudy study)
    {
        study.Validate(true);
        Signals.EnsureConventional(study);
        // These cheap structural checks run first, so the calibration checks and the refit only
        // see finite numbers and arrays whose length matches the study's rows.
        if (StudyFingerprint != study.Fingerprint || Calibration is null ||
            !double.IsFinite(CenterPpm) || !double.IsFinite(HalfWidthPpm) || HalfWidthPpm <= 0 ||
            !double.IsFinite(MeasuredD) || MeasuredD <= 0 || !double.IsFinite(DStandardError) ||
            DStandardError < 0 || !double.IsFinite(R2) || Signal is null || Prediction is null ||
            Signal.Length != study.Rows.Length || Prediction.Length != Signal.Length ||
            Signal.Concat(Prediction).Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("Resultado de pico incompatible con la adquisición o con cifras no finitas.");
        Calibration.Validate();
        PrimeReferenceFactorTransfers.ValidateRecordedCalibration(study, Calibration, null);
        ConvectionAssessment?.Validate(study, "monoexponential", CenterPpm, HalfWidthPpm, PrimeAutomaticConvection.Hash(this), Signal, Prediction, OriginalPointExtraction);
        var replaySignal = Signals.Extract(study, CenterPpm, HalfWidthPpm, OriginalPointExtraction);
        var replay = Core.NativeScience.Fit(study.BSi.Select(b => b * 1e-9).ToArray(), replaySignal, true);
        // The tolerance is 1e-8 of the largest absolute re-extracted value, with a floor of 1e-25
        // so an all-zero signal still compares; a peak of 5e4 allows 5e-4 per point.
        double tolerance = Math.Max(1e-25, replaySignal.Max(Math.Abs) * 1e-8);
        // Every point of the signal and prediction must match. D and its error use a relative 1e-8
        // bound with a floor of 1e-12, while R² uses an absolute 1e-8.
        if (replaySignal.Where((value, i) => Math.Abs(value - Signal[i]) > tolerance || Math.Abs(replay.Prediction[i] - Prediction[i]) > tolerance).Any() ||
            Math.Abs(MeasuredD - replay.Decay) > Math.Max(1e-12, Math.Abs(replay.Decay) * 1e-8) ||
            Math.Abs(DStandardError - replay.DecaySE) > Math.Max(1e-12, Math.Abs(replay.DecaySE) * 1e-8) ||
            Math.Abs(R2 - replay.R2) > 1e-8) throw new InvalidDataException("D, precisión, R² o predicción del pico no reproducen su atenuación original.");
    }
}
