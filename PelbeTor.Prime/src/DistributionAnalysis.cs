/*
 * Turns one chemical-shift region of a validated study into a 1D diffusion distribution. A scalar
 * screening fit supplies the region's signal, which is divided by its largest absolute value and
 * inverted by NativeInversion on a diffusion axis. The result is then rescaled, and calibration,
 * mass projection, forward-model diagnostics and components are attached. With automatic support,
 * the planner resets the axis bounds and bins, and the inversion is re-solved until the planner
 * stops widening, with a support preflight before each solve. Moments and BandMoments reduce axis
 * weights to a mean, a harmonic mean, a dispersity ratio and an optional radius.
 */
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>Región manual → eje Di en m²/s → inversión nativa → función log-Gaussiana local.</summary>
public static class DistributionAnalysis
{
    /// <summary>
    /// Checks enabled references and their extraction windows, and also checks the reference factor
    /// transfer source, which is tested regardless of any Enabled flag.
    /// </summary>
    public static bool ReferenceOverlaps(CalibrationSettings calibration, double ppm, double halfWidth)
    {
        // Each target half width is raised to at least 0.08 ppm before the region half width is
        // added. For example, a reference at 3.30 ± 0.02 and a region at 3.40 ± 0.05 overlap
        // because 0.10 ≤ 0.13, while a region at 3.45 (distance 0.15) does not.
        bool Near(double center, double width) => Math.Abs(center - ppm) <= Math.Max(.08, width) + halfWidth;
        return calibration.References.Any(r => r.Enabled && (Near(r.Ppm, r.HalfWidthPpm)
            || r.Extraction is not null && Near(r.Extraction.CenterPpm, r.Extraction.HalfWidthPpm)))
            || calibration.ReferenceFactorTransfer is { } t && Near(t.Source.Evidence.Spec.CenterPpm, t.Source.Evidence.Spec.HalfWidthPpm);
    }

    /// <summary>
    /// ForDosy overrides only the range, bins, spacing, iterations and termination factor, so alpha
    /// and regularization order stay as set here.
    /// </summary>
    public static AnalysisSettings Defaults() => new()
    {
        InversionEngine = "native", InversionMethod = "train", InversionAxisMode = "diffusion",
        MinimumDiffusion = .05, MaximumDiffusion = 5, GridSize = 256, GridSpacing = "log",
        MaxIterations = 700, TrainTerminationFactor = 1.05, RegularizationAlpha = 1e-3,
        RegularizationOrder = 2, AlphaMode = "manual"
    };

    /// <summary>
    /// Both paths call Validate, but the non-API path first rejects any configuration that is not
    /// independent TRAIn on the native engine.
    /// </summary>
    public static AnalysisSettings ForDosy(DosyOptions options)
    {
        // The API-grid path returns a validated copy of the stored settings and skips the engine
        // check and all overrides below.
        if (options.IsApiGrid)
        {
            options.Validate();
            return PrimeJson.Clone(options.ApiGridSettings!);
        }
        if (!options.IsIndependentTrain || options.Engine != "native") throw new InvalidOperationException("La configuración DOSY no es TRAIn independiente C#. MF/SILT no equivalen al cálculo local TRAIn.");
        options.Validate();
        var settings = Defaults();
        settings.SupportPolicy = options.SupportPolicy is null ? null : PrimeJson.Clone(options.SupportPolicy);
        settings.AutomaticSupport = options.AutomaticSupport is null ? null : PrimeJson.Clone(options.AutomaticSupport);
        settings.MinimumDiffusion = options.MinimumD;
        settings.MaximumDiffusion = options.MaximumD;
        settings.GridSize = options.Bins;
        settings.GridSpacing = options.TrainGridSpacing;
        settings.MaxIterations = options.MaxIterations;
        settings.TrainTerminationFactor = options.TermFac;
        return settings;
    }

    public static RegionDistribution Calculate(PrimeStudy study, double ppm, double width, AnalysisSettings settings,
        CalibrationSettings calibration, MassSettings mass, IProgress<string>? progress, CancellationToken ct) =>
        Calculate(study, ppm, width, settings, calibration, mass, progress, ct, originalPoint: null);

    /// <summary>
    /// Steps run in this order: validate, screen, optional automatic support, preflight, invert,
    /// then build and validate the result.
    /// </summary>
    public static RegionDistribution Calculate(PrimeStudy study, double ppm, double width, AnalysisSettings settings,
        CalibrationSettings calibration, MassSettings mass, IProgress<string>? progress, CancellationToken ct,
        PrimeOriginalPointExtraction? originalPoint)
    {
        ct.ThrowIfCancellationRequested();
        study.Validate(true);
        Signals.EnsureConventional(study);
        InversionSettings.Validate(settings);
        // Cloned because automatic support overwrites the range and bins on this object.
        settings = PrimeJson.Clone(settings);
        // Snapshot of the requested settings before the planner changes them, kept only when
        // automatic support was asked for.
        var requestedAutomaticSupport = settings.AutomaticSupport is null ? null : PrimeJson.Clone(settings);
        mass = PrimeJson.Clone(mass);
        mass.ResponseBasis ??= "unknown";
        mass.ValidateResponseBasis();
        ConcentrationPreparation.Require(mass, study);
        // Empty calibration settings leave the screening D and its precision uncalibrated;
        // calibration is applied separately later.
        var screen = Signals.Fit(study, ppm, width, new CalibrationSettings(), ct, originalPoint);
        ct.ThrowIfCancellationRequested();
        var y = screen.Signal;
        // The inversion sees the signal divided by this value, so its distribution and prediction
        // are multiplied back by it before use.
        double signalScale = y.Max(Math.Abs);
        var axis = InversionSettings.Axis(settings, scale: 1);
        SupportPreflightAudit? supportPreflight = null;
        // Reads the current settings and axis, so each call reviews the bounds in force at that
        // moment; without a support policy it checks nothing.
        void RequireSupportPreflight()
        {
            if (settings.SupportPolicy is not { } supportPolicy) return;
            supportPolicy.Proposal?.VerifyInputs(study.BSi, new[] { y }, new[] { ppm });
            supportPolicy.LinearProposal?.VerifyInputs(study.BSi, new[] { y }, new[] { ppm });
            // A DOSY row is a proportional mixture of diffusive signals, not an independent exp(-bD)
            // series. This relative residual gates an explicit support proposal; it is not evidence about
            // unknown row noise/covariance or a reason to silently change the parameter-extraction model.
            double rowRelative = Math.Sqrt(y.Zip(screen.Prediction, (a, p) => Math.Pow((a - p) / signalScale, 2)).Sum() / y.Sum(v => Math.Pow(v / signalScale, 2)));
            // All three limits must hold. For example, R² 0.9, residual 0.1 and relative error 0.2
            // pass, while R² 0.75 alone sends a null D marked unassessed.
            bool usable = screen.R2 >= .8 && rowRelative <= .25 && screen.DStandardError / screen.MeasuredD <= .5;
            // The estimate covers one row (index 0) with every b-value index, hashed together with
            // the signal to tie it to these exact inputs.
            supportPreflight = InversionSupportPreflight.Review(supportPolicy, axis.Min(), axis.Max(), new[]
            {
                new SupportPreflightEstimate(0, ppm, usable ? screen.MeasuredD : null, usable ? "usable" :
                    "unassessed", "Existing Prime signed nonlinear scalar: R²≥0.8, relative residual≤0.25 and relative precision proxy≤0.5 required; not a distribution or noise-compatibility approval.",
                    Enumerable.Range(0, study.BSi.Length).ToArray(), PrimeJson.Hash(new { study.BSi, y })) with
                {
                    ExploratoryRSquared = screen.R2, ExploratoryRelativeResidual = rowRelative,
                    ExploratoryRelativePrecisionProxy = screen.DStandardError / screen.MeasuredD
                }
            }, ct);
            InversionSupportPreflight.Require(supportPreflight);
        }
        AdaptiveDiffusionSupportReview? supportReview = null;
        var autoSupport = settings.AutomaticSupport;
        if (autoSupport is not null)
        {
            AdaptiveDiffusionSupportPlanner.RequireCompatible(settings);
            if (ReferenceOverlaps(calibration, ppm, width))
                throw new InvalidOperationException("La región coincide con un patrón interno: use rango manual para su distribución. El patrón no determina automáticamente el soporte del analito. / This region overlaps an internal standard: use manual bounds for its distribution. The standard does not automatically set analyte support.");
            supportReview = AdaptiveDiffusionSupportPlanner.StartSignals(study.BSi, new[] { y }, new[] { ppm },
                settings.MinimumDiffusion, settings.MaximumDiffusion, settings.GridSize, autoSupport, study.Fingerprint, 1, ct, true);
            // The planner's effective bounds and bins replace the requested ones before the first
            // solve.
            settings.MinimumDiffusion = supportReview.EffectiveMinimumD;
            settings.MaximumDiffusion = supportReview.EffectiveMaximumD;
            settings.GridSize = supportReview.EffectiveBins;
            axis = InversionSettings.Axis(settings, scale: 1);
        }
        RequireSupportPreflight();
        progress?.Report($"Distribución 1D · {settings.InversionMethod} · {axis.Length} bins");
        // The b-values are scaled by 1e-9 to match an axis in 10⁻⁹ m²/s; the forward model later
        // applies the same factor to the axis.
        var result = NativeInversion.Solve(axis, study.BSi.Select(b => b * 1e-9).ToArray(),
            new[] { y.Select(v => v / signalScale).ToArray() }, 1, settings, ct, study.BSi);
        // Runs only with automatic support. Each widening reported by Observe rebuilds the axis,
        // reruns the preflight and re-solves; the first false return ends the loop.
        while (supportReview is not null)
        {
            var fit = result.Fits.Single();
            bool widened = AdaptiveDiffusionSupportPlanner.Observe(supportReview, axis,
                fit.Distribution.Select(v => v * signalScale).ToArray(), fit.Converged ? "converged" : fit.ExitReason, ct);
            progress?.Report(supportReview.Describe(UiText.Language));
            if (!widened) break;
            settings.MinimumDiffusion = supportReview.EffectiveMinimumD;
            settings.MaximumDiffusion = supportReview.EffectiveMaximumD;
            settings.GridSize = supportReview.EffectiveBins;
            axis = InversionSettings.Axis(settings, scale: 1);
            RequireSupportPreflight();
            result = NativeInversion.Solve(axis, study.BSi.Select(b => b * 1e-9).ToArray(),
                new[] { y.Select(v => v / signalScale).ToArray() }, 1, settings, ct, study.BSi);
        }
        ct.ThrowIfCancellationRequested();
        var fitResult = result.Fits.Single();
        var cal = Calibration.Apply(study, calibration, ct);
        var weights = fitResult.Distribution.Select(v => v * signalScale).ToArray();
        var prediction = fitResult.Prediction.Select(v => v * signalScale).ToArray();
        var residual = y.Zip(prediction, (a, b) => a - b).ToArray();
        // Also keeps the EdgeFraction division below away from zero or negative totals.
        if (weights.Sum() <= 0) throw new InvalidOperationException("La inversión no ha resuelto señal positiva.");
        double mean = residual.Average();
        // This is zero when all residuals are equal, and the lag-one correlation is then reported
        // as 0.
        double lagDenominator = residual.Sum(r => (r - mean) * (r - mean));
        // EdgeFraction is the share of weight in the three lowest and three highest bins, e.g. (2
        // + 3) / 100 = 0.05. A non-finite alpha is stored as null.
        var distribution = new RegionDistribution
        {
            StudyFingerprint = study.Fingerprint, Ppm = ppm, HalfWidth = width,
            MeasuredD = axis, CalibratedD = axis.Select(d => d * cal.TotalFactor).ToArray(),
            Weights = weights, BSi = study.BSi.ToArray(), Observed = y, Prediction = prediction, Residual = residual,
            Calibration = cal, CalibrationSettings = PrimeJson.Clone(calibration),
            OriginalPointExtraction = originalPoint is null ? null : PrimeJson.Clone(originalPoint),
            Settings = PrimeJson.Clone(settings), MassSettings = PrimeJson.Clone(mass),
            SupportPreflight = supportPreflight, AutomaticSupportReview = supportReview,
            AutomaticSupportRequestedSettings = requestedAutomaticSupport,
            MomentRelativeThreshold = .01,
            Engine = result.Engine, Status = fitResult.ExitReason, Converged = fitResult.Converged,
            SelectedParameter = double.IsFinite(fitResult.Alpha) ? fitResult.Alpha : null,
            ParameterName = fitResult.ParameterName, Iterations = fitResult.Iterations,
            SolverDiagnostics = fitResult.ApiDiagnostics,
            RelativeResidual = Math.Sqrt(residual.Sum(r => r * r) / y.Sum(v => v * v)),
            EdgeFraction = (weights.Take(3).Sum() + weights.TakeLast(3).Sum()) / weights.Sum(),
            LagOneResidualCorrelation = lagDenominator > 0 ? residual.Zip(residual.Skip(1), (a, b) => (a - mean) * (b - mean)).Sum() / lagDenominator : 0,
            AlphaSearch = result.Search.Single()
        };
        // Mass is a projection of the independently calculated distribution.
        if (mass.Model != "DOSY") distribution.MassAxis = MassAxis.Calculate(new DosyMapResult { MeasuredD = axis }, study, cal, mass);
        PrimeDistributionContracts.Attach(distribution, study, ct);
        // A noise model is recorded only for original-point extractions; otherwise null is passed.
        var noiseModel = originalPoint is null ? null
            : ForwardNoiseModel.Unknown("One original processed point divided by observed all-row maxabs; denominator variance/shared normalization covariance are unknown.", "normalized-response") with { NormalizationProvenance = "Explicit original-point-v1 / all-row-maxabs-v1; source scale and signed raw rows are bound to the result." };
        // Here the axis is converted to m²/s and paired with the unscaled b-values and the
        // unnormalized signal.
        distribution.ForwardModel = ForwardObservationModel.FromMeasured(study.BSi, axis.Select(d => d * 1e-9).ToArray(), y,
            noiseModel, null, study.EncodingEvidence, ct) with
        {
            AcquisitionAudit = PrimeAcquisitionAudit.Capture(study, ct)
        };
        distribution.ForwardDiagnostics = ForwardModelDiagnostics.Analyze(distribution.ForwardModel, weights, prediction,
            fitResult.Converged, ct);
        // Components are fitted only after the forward model exists. The whole result is then
        // validated and the study's originals are re-verified.
        distribution.Components = RegionComponents.Calculate(distribution, settings.MaximumGaussianComponents, ct,
            settings.ComponentSeparationProtocol);
        distribution.Validate(study);
        study.VerifyOriginals(ct);
        return distribution;
    }

    /// <summary>
    /// Molecular axes report a dispersity ratio and no radius; diffusion axes add a radius when an
    /// output viscosity is known.
    /// </summary>
    public static SignalMoments Moments(double[] axis, double[] weights, CalibrationResult calibration, bool molecular,
        double relativeThreshold = 0)
    {
        // Weights must match the axis in length and be finite and nonnegative.
        if (axis.Length != weights.Length || weights.Any(w => !double.IsFinite(w) || w < 0))
            throw new ArgumentException("Eje y pesos incompatibles.");
        var moments = SignalDistributionMoments.Calculate(axis, weights, relativeThreshold);
        // harmonic is the reciprocal of the harmonic mean, so mean * harmonic is the mean divided
        // by the harmonic mean. Equal weights at 1 and 4 give 2.5 / 1.6 = 1.5625.
        double mean = moments.Mean, harmonic = 1 / moments.HarmonicMean;
        // Because radius is proportional to 1/D, the radius of the harmonic-mean D equals the
        // weighted mean of the per-bin radii.
        double? radius = molecular ? null : calibration.OutputViscosityPas is double eta ? Calibration.Radius(1 / harmonic, calibration.OutputTemperatureK, eta) : null;
        return new SignalMoments(moments.Peak, mean, 1 / harmonic, molecular ? mean * harmonic : null, radius,
            moments.RetainedFraction, molecular ? "Da aparente" : "10⁻⁹ m²/s",
            $"Momentos ponderados por señal; soporte ≥ {relativeThreshold:P0} del máximo, no umbral visual. El índice aparente requiere señal proporcional a masa para interpretarse como dispersidad. Rh es la media de los radios, no el radio de D media. El pico es el bin de máxima amplitud; en proyecciones se informa además el máximo de densidad logarítmica.");
    }

    /// <summary>Moments of one Gaussian in log D without a diffusivity threshold.</summary>
    public static SignalMoments BandMoments(PrimeMap map, int index)
    {
        var projection = map.Projection ?? throw new InvalidOperationException("Falta descomposición.");
        if (index < 0 || index >= projection.Bands.Length) throw new ArgumentOutOfRangeException(nameof(index));
        var dens = projection.MomentProfile(index);
        // Multiplying each density by its per-bin log width turns density heights into per-bin
        // areas that Moments can weight.
        var lnWeights = dens.Zip(DosyGaussianField.LogWidths(projection.Axis), (v, d) => v * d).ToArray();
        // A threshold of 0 keeps every bin, and the peak becomes the band's fitted center.
        var moments = Moments(projection.Axis, lnWeights, map.Calibration, map.Options.Mass.Model != "DOSY", relativeThreshold: 0) with { Peak = projection.Bands[index].Center };
        if (map.MolecularDistributionContract is not null)
        {
            // A molecular contract supplies the dispersity and notice instead.
            var assigned = PrimeDistributionContracts.AssignedMoments(map.MolecularDistributionContract, lnWeights, 0);
            moments = moments with { ApparentPdi = assigned.Pdi, Notice = assigned.Notice };
        }
        // Discrete bands never report a dispersity, even one supplied by the contract.
        return moments with { ApparentPdi = projection.Bands[index].Kind == "discrete" ? null : moments.ApparentPdi };
    }
}
