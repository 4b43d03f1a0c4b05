/*
 * Builds a diffusion map from a study by checking the study and a cloned copy of the options,
 * applying calibration, and picking the ppm points inside the solver range. It then groups spectra
 * into rows (one per b value, or one per spectrum for coherent protocols) and splits the points
 * into spectral columns of a DosyMapResult. The signed-v2.2 route hands the prepared map to
 * DosySignedV22 and returns early. Every other route screens the columns, fits the continuous set
 * jointly and the discrete candidates block by block, and records weights and residual sums
 * through the local functions FitNative and StoreFit. Both routes wrap the map in a PrimeMap,
 * rebuild its view, attach distribution contracts, check the originals again and validate.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using PelbeTor.Core;
using MathNet.Numerics.LinearAlgebra.Double;
namespace PelbeTor.Prime;

/// <summary>
/// Canonical calculation and review-view construction for an immutable Prime study.
/// </summary>
public static class MapPipeline
{
    /// <summary>
    /// Throws on cancellation, on invalid input, on incompatible option combinations and on a ppm
    /// range or binning that is too small. It returns a validated PrimeMap whose Options are the
    /// adjusted clone, not request.
    /// </summary>
    public static PrimeMap Calculate(PrimeStudy study, PrimeMapOptions request, IProgress<string>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The study and its originals are checked before any work, and the originals are checked
        // again just before each return.
        study.Validate(true);
        Signals.EnsureConventional(study);
        study.VerifyOriginals(ct);
        // All later writes go to options and o, the clone, and never to request. These writes are
        // Engine, ResponseBasis, LimitedMethod, Calibration and Attenuation.
        var options = PrimeJson.Clone(request);
        var o = options.Solver;
        if (o.AutomaticSupport != null) AdaptiveDiffusionSupportPlanner.RequireCompatible(o);
        // The engine is forced to native before validation, so Validate always sees the native
        // engine whatever the request held.
        o.Engine = "native";
        o.Validate();
        options.Screening.Validate();
        InversionSupportPreflight.RequireSupportedMapProtocol(o);
        // Compatibility for historical options that lack Mass.ResponseBasis.
        options.Mass.ResponseBasis ??= "unknown";
        options.Mass.ValidateResponseBasis();
        // These checks reject engine combinations that contradict each other before any
        // calibration or fitting runs.
        if (o.IsSignedV22Mf && options.UseDiffusionInversionLibrary)
            throw new InvalidOperationException("signed-v2.2 is the explicit TRAIn-MF port, not the external Diffusion-Inversion method. Choose one engine explicitly.");
        if (o.IsApiGrid && options.UseDiffusionInversionLibrary)
            throw new InvalidOperationException("The explicit grid recipe cannot also enable the historical Prime Tikhonov bridge.");
        if (o.AutomaticSupport != null && options.UseDiffusionInversionLibrary)
            throw new InvalidOperationException("El rango automático no sustituye el motor externo; use manual. / Automatic range cannot substitute the external engine; use manual.");
        // The external library path is capped at 512 diffusion bins. Other engines are not
        // redirected when this limit is hit.
        if (options.UseDiffusionInversionLibrary && o.Bins > 512)
            throw new InvalidOperationException("Diffusion-Inversion C#: límite de 512 bins D para matrices densas. Cambie Solver.Bins en opciones. TRAIn usa su propio límite; no se sustituye el motor solicitado.");
        ConcentrationPreparation.Require(options.Mass, study);
        // Support algorithms copy their algorithm into LimitedMethod, so any discrete blocks
        // fitted later use the same method.
        if (o.IsSupport) options.Screening.LimitedMethod = o.Algorithm;
        // The property is read only for the effect of evaluating it; the value is discarded.
        _ = DosyNativeRunner.Runtime;
        var stopwatch = Stopwatch.StartNew();
        // The resolved calibration is written back into options, so the returned Options record
        // what was actually applied.
        options.Calibration = SolventViscosity.Resolve(study, options.Calibration);
        var calibration = Calibration.Apply(study, options.Calibration, ct);
        // Both range limits are inclusive. With MinimumPpm 1, MaximumPpm 3 and ppm values
        // 4,3,2,1,0, the selected indices are 1,2,3. Three points are fewer than four, so the call
        // throws.
        var indices = Enumerable.Range(0, study.Ppm.Length).Where(j => study.Ppm[j] >= o.MinimumPpm && study.Ppm[j] <= o.MaximumPpm).ToArray();
        if (indices.Length < 4) throw new InvalidOperationException("El rango ppm no contiene puntos suficientes.");
        // Coherent protocols keep every measured spectrum as its own row; the
        // others average the spectra that share the same b value.
        var coherent = o.IsApiGrid || o.IsSignedV22Mf || (o.IsIndependentTrain &&
            o.TrainProtocol == "shared-signed-maxabs-v1" && !options.UseDiffusionInversionLibrary);
        // In the non-coherent case the groups are keyed and ordered by b. For b values
        // 100,200,100, the groups are b=100 {0,2} and b=200 {1}. In the coherent case the key is
        // the spectrum index, so acquisition order is kept.
        var groups = study.BSi.Select((b, i) => (b, i)).GroupBy(x => coherent ? x.i : x.b).OrderBy(g => g.Key).ToArray();
        // Chunk makes runs of SpectralBinPoints points, and the last run may be shorter. Ten
        // indices with 4 points per bin give bins of 4, 4 and 2 points.
        var spectral = indices.Chunk(o.SpectralBinPoints).ToArray();
        o.CheckMapSize(spectral.Length);
        if (spectral.Length < 2) throw new InvalidOperationException("El rango y agrupación ppm dejan menos de dos bins.");
        // The point spacing is taken from the first two ppm values, and each bin width is its
        // point count times this step.
        double step = Math.Abs(study.Ppm[0] - study.Ppm[1]);
        // Each bin's ppm is the mean of its points. Each row's b is its group's first b, and each
        // spectral value averages over the group's spectra and the bin's points. Weights is a flat
        // array of column count times Bins, read and written as index*Bins+g.
        var map = new DosyMapResult
        {
            Options = o,
            Project = PrimeMapAcquisitionIdentity.CreateProject(study),
            Ppm = spectral.Select(g => g.Average(j => study.Ppm[j])).ToArray(),
            WidthPpm = spectral.Select(g => g.Length * step).ToArray(),
            BValuesSi = groups.Select(g => g.First().b).ToArray(),
            Spectra = groups.Select(g => spectral.Select(bin => g.Average(x => bin.Average(j => study.Spectra[x.i][j]))).ToArray()).ToArray(),
            MeasuredD = o.DiffusionAxis(),
            Excluded = new bool[spectral.Length],
            Weights = new double[spectral.Length * o.Bins],
            ReferenceFactor = calibration.ReferenceFactor,
            TemperatureFactor = calibration.TemperatureFactor,
            OutputTemperatureK = calibration.OutputTemperatureK,
            InputManifestSha256 = study.Fingerprint
        };
        PrimeMapAcquisitionIdentity.Attach(map, study);
        // The forward model is built from every raw b value and then aggregated with the group
        // memberships, so its rows line up with map.Spectra. MeasuredD holds the axis in units of
        // 1e-9 of SI, and every use multiplies by 1e-9.
        var audit = PrimeAcquisitionAudit.Capture(study, ct);
        // Attach the canonical, typed forward model. The AggregateMeans call
        // supplies the spectrum membership of each averaged row.
        var forward = (ForwardObservationModel.FromMeasured(
                study.BSi, map.MeasuredD.Select(d => d * 1e-9).ToArray(),
                null, null, null, study.EncodingEvidence, ct) with { AcquisitionAudit = audit })
            .AggregateMeans(groups.Select(g => g.Select(x => x.i).ToArray()).ToArray(), ct);
        map.ForwardModel = forward;
        var references = calibration.References.Where(r => r.ExtractionEvidence != null)
            .Select(r => PrimeJson.Clone(r.ExtractionEvidence!)).ToArray();
        // Without extraction evidence the property keeps its default value.
        if (references.Length != 0) map.ReferenceExtractions = references;
        // A bin is excluded if any one of its points lies inside any exclusion window, with both
        // window limits inclusive.
        for (int bin = 0; bin < map.Ppm.Length; bin++) map.Excluded[bin] = spectral[bin].Any(k => o.Exclusions.Any(e => study.Ppm[k] >= e.MinimumPpm && study.Ppm[k] <= e.MaximumPpm));
        map.SourceSpectralBinPoints = study.SpectralBinPoints;
        // The calibration fields are stamped only when a support policy, a factor transfer or an
        // enabled reference with an extraction is present. The first row's solvent and nucleus
        // stand for the whole study.
        if (o.SupportPolicy != null || options.Calibration.ReferenceFactorTransfer != null || options.Calibration.References.Any(r => r.Enabled && r.Extraction != null))
        {
            InternalReferenceStatus.Stamp(map.Calibration, calibration.References.Length, calibration.ReferenceFactorTransfer);
            map.Calibration["Solvent"] = study.Rows[0].Solvent;
            map.Calibration["ObservedNucleus"] = study.Rows[0].Nucleus;
            map.Calibration["AcquisitionTemperatureK"] = study.TemperatureK.ToString("R", CultureInfo.InvariantCulture);
            map.Calibration["InternalStandardFactor"] = calibration.ReferenceFactor.ToString("R", CultureInfo.InvariantCulture);
            map.Calibration["TemperatureFactor"] = calibration.TemperatureFactor.ToString("R", CultureInfo.InvariantCulture);
            map.Calibration["TotalCorrectionFactor"] = calibration.TotalFactor.ToString("R", CultureInfo.InvariantCulture);
        }
        // This route may overwrite the same keys as the block above with identical values, then
        // adds the viscosity keys only when a viscosity was resolved.
        if (o.IsSignedV22Mf)
        {
            // The viscosity used by the signed estimate is stamped from the
            // acquisition and the resolved calibration.
            map.Calibration["Solvent"] = study.Rows[0].Solvent;
            map.Calibration["ObservedNucleus"] = study.Rows[0].Nucleus;
            map.Calibration["AcquisitionTemperatureK"] = study.TemperatureK.ToString("R", CultureInfo.InvariantCulture);
            if (calibration.OutputViscosityPas is { } viscosity) {
                map.Calibration["ViscosityPaS"] = viscosity.ToString("R", CultureInfo.InvariantCulture);
                map.Calibration["ViscosityTemperatureK"] = calibration.OutputTemperatureK.ToString("R", CultureInfo.InvariantCulture);
                map.Calibration["ViscositySource"] = calibration.ViscositySource ?? "";
            }
            // The signed engine reads the screening settings through o.Attenuation, so they are
            // cloned in before Prepare.
            o.Attenuation = PrimeJson.Clone(options.Screening);
            var signedPreparation = DosySignedV22.Prepare(map, ct);
            // Reference routes are set after Prepare and before Calculate, so Calculate sees them.
            // Masked columns keep their route.
            if (options.SeparateReferences && options.Calibration.UseInternalReferences)
                foreach (var c in signedPreparation.Columns.Where(c => c.Route != "masked" && options.Calibration.References.Any(r => r.Enabled && Math.Abs(c.Ppm - r.Ppm) <= r.HalfWidthPpm)))
                { c.Route = "reference"; c.Reason = "reference_separate"; }
            DosySignedV22.Calculate(map, signedPreparation, progress, ct);
            var signedWarnings = new List<string> { "Predictive shared rank is not a chemical species count; numerical checks are not experimental validation.", signedPreparation.NoiseEvidence, calibration.ReferenceStatus, calibration.TemperatureStatus };
            if (spectral.Select(g => g.Length).Distinct().Count() > 1) signedWarnings.Add("Spectral means have unequal bin sizes. Independently supplied sigma must refer to these final Y units; common iid noise cannot be inferred from raw spectra.");
            signedWarnings.AddRange(map.SignedV22Fit!.ReviewReasons);
            // EngineSha256 hashes the assembly file that contains TrainMfV22Solver.
            var result = new PrimeMap { StudyFingerprint = study.Fingerprint, Options = options, Raw = map, Calibration = calibration, Warnings = signedWarnings.ToArray(), EngineVersion = "native-csharp-trainmf-v22-1.0.0", EngineSha256 = TraceabilityService.ComputeFileSha256(typeof(TrainMfV22Solver).Assembly.Location) };
            result.RebuildView(study, options.Mass, options.ModelField, progress, ct);
            PrimeDistributionContracts.Attach(result, study, ct);
            study.VerifyOriginals(ct);
            result.Validate(study);
            return result;
        }
        progress?.Report("Cribado de atenuaciones: cobertura útil, SNR y límites");
        // The noise map stays null unless the noise mode is automatic, and Analyze then receives
        // null.
        DosyMapResult? noise = null;
        if (options.Screening.NoiseMode == "automatic")
        {
            // Noise is screened on full-range bins as wide as the narrowest
            // selected bin; excluded regions stay marked.
            int noiseBin = spectral.Min(g => g.Length);
            // The noise bins span the whole spectrum, not just the solver range, and a trailing
            // partial chunk is dropped. With 1000 points and a narrowest bin of 6, this gives 166
            // bins and leaves 4 points unused.
            var noiseBins = Enumerable.Range(0, study.Ppm.Length).Chunk(noiseBin).Where(g => g.Length == noiseBin).ToArray();
            noise = new DosyMapResult
            {
                Options = o,
                Ppm = noiseBins.Select(g => g.Average(j => study.Ppm[j])).ToArray(),
                BValuesSi = map.BValuesSi,
                Excluded = new bool[noiseBins.Length],
                Spectra = groups.Select(g => noiseBins.Select(bin => g.Average(x => bin.Average(j => study.Spectra[x.i][j]))).ToArray()).ToArray()
            };
            for (int k = 0; k < noiseBins.Length; k++) noise.Excluded[k] = noiseBins[k].Any(k => o.Exclusions.Any(e => study.Ppm[k] >= e.MinimumPpm && study.Ppm[k] <= e.MaximumPpm));
        }
        // Analyze gives each column its first route, such as continuous or discrete_candidate.
        // Everything after this step reads and rewrites these routes.
        var quality = DosyAttenuationScreen.Analyze(map, options.Screening, ct, noise);
        // Non-excluded columns inside an enabled reference window keep the
        // separate reference route.
        if (options.SeparateReferences && options.Calibration.UseInternalReferences)
            foreach (var c in quality.Columns.Where(c => !map.Excluded[c.Index] && options.Calibration.References.Any(r => r.Enabled && Math.Abs(c.Ppm - r.Ppm) <= r.HalfWidthPpm)))
            { c.Route = "reference"; c.Reason = "reference_separate"; }
        // Each enabled reference becomes a window at least 0.08 ppm wide on each side. A reference
        // at 2.50 with a half-width of 0.05 gives a window from 2.42 to 2.58.
        AdaptiveDiffusionSupportReview? automaticSupport = o.AutomaticSupport == null ? null
            : AdaptiveDiffusionSupportPlanner.Start(map, quality, null, ct,
                options.Calibration.References.Where(r => r.Enabled).Select(r =>
                    new DosyExclusion(r.Ppm - Math.Max(0.08, r.HalfWidthPpm), r.Ppm + Math.Max(0.08, r.HalfWidthPpm), "Solvent / disolvente")).ToArray());
        if (automaticSupport != null)
        {
            // The planner's range is applied to the map before the first fit.
            AdaptiveDiffusionSupportPlanner.Apply(map, automaticSupport, ct);
            progress?.Report(automaticSupport.Describe(UiText.Language));
        }
        if (o.SupportPolicy != null)
        {
            // The preflight is built from the screening result and passed to Require before any
            // fit runs.
            map.SupportPreflight = InversionSupportPreflight.FromScreening(map, quality, ct);
            InversionSupportPreflight.Require(map.SupportPreflight);
            progress?.Report(map.SupportPreflight.Describe(UiText.Language));
        }
        var continuous = quality.Columns.Where(c => c.Route == "continuous").Select(c => c.Index).ToArray();
        var warnings = new List<string>();
        // StoreFit adds to error and norm for every stored fit, joint and discrete alike. They end
        // up as RelativeResidual = sqrt(error/norm).
        double norm = 0, error = 0;
        var details = new List<object>();
        DosyNativeFit? joint = null;
        // SILT needs 2 columns, and the non-revised mf-nnls256 needs Rank columns. With Rank 3 and
        // only 2 continuous columns, nothing is fitted and both columns become omitted with the
        // reason main_unavailable.
        int jointMinimumColumns = o.IsSilt ? 2 : !o.IsRevisedMf && o.Algorithm == "mf-nnls256" ? o.Rank : 1;
        if (continuous.Length >= jointMinimumColumns)
        {
            progress?.Report($"{o.Algorithm} · {continuous.Length} columnas · C# nativo");
            // Each pass refits from scratch. StoreFit runs only on the pass the planner accepts,
            // so the weights and residual sums are counted once. The lambda reads joint.Weights as
            // [bin, column].
            for (; ; )
            {
                joint = FitNative(continuous, o, out var support);
                // Re-fit while the automatic support planner requests a corrected range.
                if (automaticSupport == null || !AdaptiveDiffusionSupportPlanner.ObserveMap(
                    automaticSupport, map, continuous, (k, i) => joint.Weights[i, k], joint.Status, ct))
                {
                    StoreFit(continuous, joint, support);
                    break;
                }
                AdaptiveDiffusionSupportPlanner.Apply(map, automaticSupport, ct);
                progress?.Report(automaticSupport.Describe(UiText.Language));
                // The preflight is rebuilt because the support range has just changed.
                if (o.SupportPolicy != null)
                {
                    map.SupportPreflight = InversionSupportPreflight.FromScreening(map, quality, ct);
                    InversionSupportPreflight.Require(map.SupportPreflight);
                }
            }
        }
        else foreach (int j in continuous) { quality.Columns[j].Route = "omitted"; quality.Columns[j].Reason = "main_unavailable"; }
        // Discrete candidates are merged into runs of consecutive indices. For example, 4,5,6,9,10
        // gives the blocks [4,5,6] and [9,10].
        var discrete = quality.Columns.Where(c => c.Route == "discrete_candidate").Select(c => c.Index).ToArray();
        var blocks = new List<List<int>>();
        foreach (int column in discrete)
        {
            if (blocks.Count > 0 && blocks[^1][^1] + 1 == column) blocks[^1].Add(column); else blocks.Add(new List<int> { column });
        }
        int fitted = 0;
        foreach (var block in blocks)
        {
            ct.ThrowIfCancellationRequested();
            // Short-circuit evaluation means fitted is incremented only when the first two tests
            // pass. With a maximum of 2, the third such block gets region_limit. Incrementing
            // before the fit makes the progress region number start at 1.
            if (options.Screening.LimitedMethod == "omit" || map.BValuesSi.Distinct().Count() < 12 || fitted++ >= options.Screening.MaximumDiscreteRegions)
            {
                foreach (int j in block) { quality.Columns[j].Route = "omitted"; quality.Columns[j].Reason = options.Screening.LimitedMethod == "omit" ? "limited_omitted" : map.BValuesSi.Distinct().Count() < 12 ? "discrete_b_coverage" : "region_limit"; }
                continue;
            }
            // Each block gets its own solver settings. The grid and automatic support are cleared,
            // D runs from 0.1 to 15 in MeasuredD units, Bins is clamped (128 becomes 256, 1024
            // becomes 512), iterations are capped at 1000 and rank at 3.
            var def = PrimeJson.Clone(o);
            def.ApiGridSettings = null;
            def.AutomaticSupport = null;
            def.Algorithm = options.Screening.LimitedMethod;
            def.MinimumD = .1;
            def.MaximumD = 15;
            def.Bins = Math.Clamp(def.Bins, 256, 512);
            def.MaxIterations = Math.Min(def.MaxIterations, 1000);
            def.Rank = Math.Min(3, def.Rank);
            def.Validate();
            progress?.Report($"Atenuación limitada · {def.Algorithm} · región {fitted}");
            DosyNativeFit fit;
            // Only InvalidOperationException is caught: the block is marked omitted with the
            // message, and the failure is kept in details. Other exceptions, including the
            // unknown-engine ArgumentException, propagate.
            try
            {
                fit = FitNative(block.ToArray(), def, out var support); StoreFit(block.ToArray(), fit, support);
                details.Add(new { region = block.Min(j => map.Ppm[j]), regionMax = block.Max(j => map.Ppm[j]), fit.Status, fit.Diagnostics });
            }
            catch (InvalidOperationException ex)
            {
                foreach (int j in block) { quality.Columns[j].Route = "omitted"; quality.Columns[j].Reason = "No se resolvió el ajuste discreto local: " + ex.Message; }
                details.Add(new { region = block.Min(j => map.Ppm[j]), regionMax = block.Max(j => map.Ppm[j]), error = ex.Message });
            }
        }
        // The final exclusions come from the screening outcome and replace the ppm-window flags
        // set earlier.
        foreach (var column in quality.Columns) map.Excluded[column.Index] = !column.Included;
        // When no column is included, the call throws, and the exception carries the screening
        // data for review.
        if (quality.Columns.All(c => !c.Included)) throw new MapScreeningException(new MapScreeningFailure(
            study.Fingerprint, o.Algorithm, map.Ppm.Min(), map.Ppm.Max(), map.BValuesSi.Distinct().Count(), quality, map.BValuesSi, map.Spectra));
        map.Attenuation = quality;
        // The 1e-300 floor keeps the division defined. When nothing was stored, error is 0 and the
        // residual is 0.
        map.RelativeResidual = Math.Sqrt(error / Math.Max(norm, 1e-300));
        // The fallback status is used when no joint fit ran, for example when too few continuous
        // columns were left.
        map.SolverStatus = joint?.Status ?? "discrete_support_review";
        map.SolverDetails = JsonSerializer.Serialize(new { joint = joint?.Diagnostics, details }, PrimeJson.Options);
        map.ElapsedSeconds = stopwatch.Elapsed.TotalSeconds;
        if (automaticSupport != null)
        {
            map.AutomaticSupportReview = automaticSupport;
            automaticSupport.BindMap(map); warnings.Add(automaticSupport.Describe(UiText.Language));
            progress?.Report(automaticSupport.Describe(UiText.Language));
        }
        map.Validate(); warnings.Add("Mapa exploratorio: un ajuste visual no valida especies, convección ni masa absoluta.");
        warnings.Add("Ruido de cribado estimado; revise residuos y sensibilidad. " + quality.NoiseEvidence);
        warnings.Add($"Cribado: {quality.Columns.Count(c => c.Route == "continuous")} columnas continuas, {quality.Columns.Count(c => c.Route == "discrete")} discretas, {quality.Columns.Count(c => c.Route == "omitted")} omitidas. Residuo sólo de columnas aceptadas; revisar la tabla de atenuaciones.");
        warnings.Add(calibration.ReferenceStatus); warnings.Add(calibration.TemperatureStatus);
        if (calibration.ViscositySource is { } viscositySource)
            warnings.Add("Viscosidad: " + viscositySource);
        // This warning is added only for non-DOSY mass models that have no viscosity convention.
        if (options.Mass.Model != "DOSY" && options.Mass.ViscosityConvention == null)
            warnings.Add("Conversión molecular histórica: η fija del protocolo a 293 K. Use Preparar DOSY / ZenteTix para seleccionar explícitamente viscosidad del medio; resultados históricos no se alteran al abrirlos.");
        // EngineVersion is set only for the API grid. Otherwise it keeps its default.
        var output = new PrimeMap { StudyFingerprint = study.Fingerprint, Options = options, Raw = map, Calibration = calibration, Warnings = warnings.ToArray(), EngineSha256 = TraceabilityService.ComputeFileSha256(typeof(DosyNativeMf).Assembly.Location) };
        if (o.IsApiGrid) output.EngineVersion = "shared-signed-grid-map-v1";
        output.RebuildView(study, options.Mass, options.ModelField, progress, ct);
        PrimeDistributionContracts.Attach(output, study, ct);
        study.VerifyOriginals(ct);
        output.Validate(study);
        return output;

        // Builds Y with one row per map row and one column per selected bin. The first matching
        // branch decides the solver: the external library for non-support solvers, then the API
        // grid, then support, then the algorithm switch. An unrecognised algorithm throws
        // ArgumentException.
        DosyNativeFit FitNative(int[] columns, DosyOptions solver, out DosyNativeSupport.Output? support)
        {
            support = null;
            ct.ThrowIfCancellationRequested();
            var y = DenseMatrix.Create(map.Spectra.Length, columns.Length, (i, j) => map.Spectra[i][columns[j]]);
            var axis = map.MeasuredD.Select(v => v * 1e-9).ToArray();
            if (options.UseDiffusionInversionLibrary && !solver.IsSupport)
                return InversionLibrary.Fit(map.BValuesSi, axis, Enumerable.Range(0, y.RowCount).Select(i => y.Row(i).ToArray()).ToArray(), solver.LambdaS, solver.MaxIterations, ct);
            // When a forward model exists, the grid solver gets its kernel rows regridded onto the
            // SI axis.
            if (solver.IsApiGrid)
                return DosyGridApiAdapter.Solve(y, map.BValuesSi, axis, solver, progress, ct, map.ForwardModel?.Regrid(axis, ct).KernelRows);
            if (solver.IsSupport)
            {
                support = DosyNativeSupport.Solve(y, map.BValuesSi, columns.Select(j => map.Ppm[j]).ToArray(), axis, solver, progress, ct);
                return support.Fit;
            }
            return solver.Algorithm switch
            {
                "mf-nnls256" => DosyNativeMf.Solve(y, map.BValuesSi, axis, solver, progress, ct),
                "train-mf-historical" => DosyNativeHistorical.Solve(y, map.BValuesSi, axis, solver, progress, ct),
                "train-per-bin" => DosyNativeTrain.Solve(y, map.BValuesSi, axis, solver, progress, ct),
                "silt-dosy" or "silt-original" => DosyNativeSilt.Solve(y, map.BValuesSi, axis, solver, progress, ct),
                _ => throw new ArgumentException("Motor no reconocido.")
            };
        }

        // Writes each column's route, its weights and its share of the residual sums. Columns that
        // support rejects, or whose positive-amplitude rates fall off the axis, are omitted
        // without adding weights or residual.
        void StoreFit(int[] columns, DosyNativeFit result, DosyNativeSupport.Output? support)
        {
            for (int k = 0; k < columns.Length; k++)
            {
                int index = columns[k];
                var entry = quality.Columns[index];
                if (support != null && !support.Accepted[k])
                {
                    entry.Route = "omitted";
                    entry.Reason = "Ajuste discreto no aceptado: revisar ruido, residuos, predicción y estacionariedad; diagnóstico regional archivado";
                    continue;
                }
                // Only rates with a positive amplitude in this column are checked, against the
                // first and last MeasuredD values taken as the axis ends.
                if (support != null && support.Rates.Where((v, t) => support.Amplitudes[t][k] > 0)
                        .Any(v => v < map.MeasuredD[0] * 1e-9 || v > map.MeasuredD[^1] * 1e-9))
                {
                    entry.Route = "omitted";
                    entry.Reason = "D discreta fuera del eje: amplíe el rango; no se recorta al borde";
                    continue;
                }
                if (support != null)
                {
                    entry.Route = "discrete";
                    entry.DiscreteD = support.Rates.Select(v => v * 1e9).ToArray();
                    entry.DiscreteAmplitudes = support.Amplitudes.Select(a => a[k]).ToArray();
                }
                else entry.Route = "continuous";
                for (int g = 0; g < o.Bins; g++) map.Weights[index * o.Bins + g] = result.Weights[g, k];
                for (int h = 0; h < map.Spectra.Length; h++)
                {
                    double predicted = 0;
                    // The prediction is the sum of w_j·exp(-b_h·D_j). For b = 1e9 s/m² and D = 1
                    // (1e-9 m²/s), exp(-1) ≈ 0.368, so a weight of 2 adds about 0.736.
                    for (int j = 0; j < o.Bins; j++) predicted += result.Weights[j, k] * Math.Exp(-map.BValuesSi[h] * map.MeasuredD[j] * 1e-9);
                    error += Math.Pow(predicted - map.Spectra[h][index], 2);
                    norm += Math.Pow(map.Spectra[h][index], 2);
                }
            }
        }
    }
}
