/*
 * Binds an automatic-convection assessment to one selected-point fit result and checks that a
 * saved envelope still matches the study it came from. Validate first compares the cheap identity
 * fields and the full input manifest. It then delegates to the optional original-point extraction,
 * the current-curve review, the assessment itself and the selected-source check, and last compares
 * a recomputed convection input key. The review record is rebuilt from b values, observations and
 * prediction and compared by record equality, so any stored metric that differs from a fresh
 * computation fails.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>Study-bound protocol envelope linking an ordinary observed/fitted point to its automatic-convection assessment.</summary>
public sealed record PrimeAutomaticConvectionBinding(string Schema, string StudyFingerprint, double Ppm, double HalfWidth, string ResultKind, string ResultSha256, InputFile[] Sources, PrimeCurrentAttenuationReview CurrentCurve, AutomaticConvectionAssessment Assessment)
{
    /// <summary>
    /// Omitted from JSON when null; Validate requires its presence to match whether the caller
    /// supplies an original point.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeOriginalPointExtraction? OriginalPointExtraction { get; init; }
    /// <summary>
    /// Passing null means a binding that carries an OriginalPointExtraction fails this overload.
    /// </summary>
    public void Validate(PrimeStudy study, string kind, double ppm, double halfWidth, string resultHash, double[] observed, double[] prediction)
        => Validate(study, kind, ppm, halfWidth, resultHash, observed, prediction, null);

    public void Validate(PrimeStudy study, string kind, double ppm, double halfWidth, string resultHash, double[] observed, double[] prediction, PrimeOriginalPointExtraction? originalPoint)
    {
        // Ppm and HalfWidth use exact double equality, so a window that differs only by rounding
        // is rejected; the source manifest is compared through the hashes of both arrays.
        if (Schema != "pelbetor.prime.automatic-convection-binding.v1" || StudyFingerprint != study.Fingerprint || Ppm != ppm || HalfWidth != halfWidth || ResultKind != kind || ResultSha256 != resultHash || Sources is null || Assessment is null || PrimeJson.Hash(Sources) != PrimeJson.Hash(study.Inputs) || CurrentCurve is null)
            throw new InvalidDataException("The automatic convection assessment is not bound to this selected-point result.");
        // Both sides must be null, or both present with equal JSON hashes.
        if ((OriginalPointExtraction is null) != (originalPoint is null) || originalPoint is not null && PrimeJson.Hash(OriginalPointExtraction) != PrimeJson.Hash(originalPoint))
            throw new InvalidDataException("The current-curve assessment has another original-point observable or normalization.");
        originalPoint?.Validate(study, ppm, halfWidth);
        CurrentCurve.Validate(study.BSi, observed, prediction, kind);
        Assessment.Validate();
        ValidateSources(study);
        // The expected input is rebuilt with the assessment's own measured extraction protocol, so
        // only acquisitions and extraction region decide the key comparison.
        var expected = PrimeAutomaticConvection.Input(study, ppm, halfWidth, Assessment.Input.MeasuredExtractionProtocol);
        if (ConvectionDataService.Key(Assessment.Input) != ConvectionDataService.Key(expected))
            throw new InvalidDataException("The automatic convection assessment uses other acquisitions or another extraction region.");
    }
    internal void ValidateSources(PrimeStudy study)
    {
        if (StudyFingerprint != study.Fingerprint || Sources is null || Assessment is null || PrimeJson.Hash(Sources) != PrimeJson.Hash(study.Inputs))
            throw new InvalidDataException("The automatic convection full source manifest differs from the retained study.");
        var selected = PrimeAutomaticConvection.SelectedSources(study);
        // Counts must match, and every selected study row must appear with the same full path,
        // compared case-insensitively, and the same Sha256.
        if (Assessment.Sources.Length != selected.Length || selected.Any(f => !Assessment.Sources.Any(s => string.Equals(Path.GetFullPath(s.Path), Path.GetFullPath(f.Path), StringComparison.OrdinalIgnoreCase) && s.Sha256 == f.Sha256)))
            throw new InvalidDataException("The automatic convection acquisition manifest differs from the explicitly selected study rows.");
    }
    /// <summary>
    /// The extraction description is appended only when an extraction is present.
    /// </summary>
    public string Text(string language) => CurrentCurve.Text(language) + "\n" + Assessment.Text(language) + (OriginalPointExtraction is null ? "" : "\n" + OriginalPointExtraction.Describe(language));
    public string Summary(string language) => Assessment.Summary(language);
}

/// <summary>Model-derived heuristics evaluated from the already calculated selected-point fit.</summary>
public sealed record PrimeCurrentAttenuationReview(int ObservationCount, int DistinctEncodingCount, int NegativeObservations,
    double RelativeResidual, double MaximumRelativeResidual, double ResidualLagOneCorrelation, string PredictionKind)
{
    /// <summary>
    /// Requires at least three points, equal lengths and finite values throughout. Both series are
    /// divided by the largest absolute observation. Example: observed [2,-4,1] and prediction
    /// [2,-3,1] give scale 4, residuals [0,-0.25,0] and energy 1.3125. The relative residual is
    /// sqrt(0.0625/1.3125) ≈ 0.218, the maximum is 0.25, lag-one correlation is -0.667, and there
    /// is one negative.
    /// </summary>
    public static PrimeCurrentAttenuationReview From(double[] b, double[] observed, double[] prediction, string kind)
    {
        if (b is null || observed is null || prediction is null || b.Length < 3 || observed.Length != b.Length || prediction.Length != b.Length || new[] { b, observed, prediction }.SelectMany(v => v).Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("Incomplete current-curve screening observations.");
        var scale = observed.Max(Math.Abs);
        // A positive scale guarantees one normalized value of magnitude 1, so energy below is
        // never zero.
        if (scale <= 0) throw new InvalidDataException("Current-curve screening requires finite nonzero observed signal.");
        var y = observed.Select(v => v / scale).ToArray();
        var r = y.Zip(prediction, (v, f) => v - f / scale).ToArray();
        var energy = y.Sum(v => v * v);
        var mean = r.Average();
        var denom = r.Sum(v => (v - mean) * (v - mean));
        // Lag-one autocorrelation of the centred residuals; it is reported as 0 when all residuals
        // are equal.
        var rho = denom > 0 ? Enumerable.Zip(r, r.Skip(1), (a, c) => (a - mean) * (c - mean)).Sum() / denom : 0;
        return new(b.Length, b.Distinct().Count(), observed.Count(v => v < 0), Math.Sqrt(r.Sum(v => v * v) / energy), r.Max(Math.Abs), rho, kind);
    }
    public void Validate(double[] b, double[] observed, double[] prediction, string kind)
    {
        // Record equality compares every double exactly, together with the kind string.
        if (this != From(b, observed, prediction, kind)) throw new InvalidDataException("Current-curve diagnostic metrics differ from the saved observations and prediction.");
    }
    public string Text(string language)
    {
        // Only "es" selects Spanish formatting; every other language falls back to en-GB.
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        var pct = RelativeResidual.ToString("P2", c);
        var max = MaximumRelativeResidual.ToString("P2", c);
        var rho = ResidualLagOneCorrelation.ToString("F3", c);
        return language == "es"
            ? $"Cribado de la curva actual · {ObservationCount} observaciones; {DistinctEncodingCount} valores b distintos; {NegativeObservations} intensidades negativas. Residuo relativo {pct}; residuo máximo / señal máxima {max}; correlación residual adyacente {rho}. Métricas del ajuste ya calculado, no un nuevo ajuste. Los negativos no tienen significación estadística asignada sin ruido verificado. Un residuo o una señal con signo no identifican por sí solos convección; fase, solapamiento, distribución y deriva son explicaciones alternativas."
            : $"Current-curve screening · {ObservationCount} observations; {DistinctEncodingCount} distinct b values; {NegativeObservations} negative intensities. Relative residual {pct}; maximum residual / maximum signal {max}; adjacent residual correlation {rho}. Metrics of the already calculated fit, not a new fit. Negatives have no assigned statistical significance without verified noise. Residuals or signed signal alone do not identify convection; phase, overlap, distribution and drift are competing explanations.";
    }
}
