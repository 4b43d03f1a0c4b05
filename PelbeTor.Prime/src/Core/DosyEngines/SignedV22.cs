/*
 * Turns a DOSY map into a signed factorisation fit and reports on it. Prepare marks each spectral
 * column as "masked" or "continuous" and describes the noise evidence. Calculate takes that
 * preparation, which must come from the same map, and sends only the continuous columns to
 * TrainMfV22Solver.Solve. It then writes the weights and fit back onto the map. ExportAsync and
 * Describe read the stored SignedV22Fit, so both need Calculate to have run first.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Signed TRAIn-MF v2.2: explicit port with predictive shared rank, independent σ and signal masks.</summary>
public static class DosySignedV22
{
    /// <summary>Column preparation without screening: routes "masked" (MfV22SignalMask) or "continuous", plus the noise evidence.</summary>
    public static DosyAttenuationReport Prepare(DosyMapResult map, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var o = map.Options; var mask = o.MfV22SignalMask;
        // A null mask is allowed, and then only user exclusions mask columns. A non-null mask must
        // match the bin count exactly, or the routes below would index past its end.
        if (mask is not null && mask.Length != map.Ppm.Length) throw new InvalidOperationException("MfV22SignalMask necesita un valor por bin espectral. / MfV22SignalMask needs one entry per spectral bin.");
        // The route is "masked" when the user excluded the bin or the mask holds false there. With
        // a null mask, mask?[j] is null, never false, so the column stays continuous. The
        // user_mask reason takes precedence over the mask reason.
        var columns = map.Ppm.Select((ppm, j) => new DosyAttenuationColumn
        {
            Index = j, Ppm = ppm, Route = map.Excluded[j] || mask?[j] == false ? "masked" : "continuous",
            Reason = map.Excluded[j] ? "user_mask" : mask?[j] == false ? "Fuera de la máscara de señal v2.2 / outside the v2.2 signal mask" : ""
        }).ToArray();
        // Sigma is printed with invariant G5 so the text does not change with the machine culture.
        // An empty source string is reported as "no source".
        string evidence = o.MfV22.Sigma is { } sigma
            ? $"σ {sigma.ToString("G5", CultureInfo.InvariantCulture)} in final Y units ({(o.MfV22SigmaSource.Length == 0 ? "no source" : o.MfV22SigmaSource)}; {(o.MfV22SigmaIndependentReviewed ? "independently reviewed" : "not independently reviewed")}); noise model {o.MfV22NoiseModel}."
            : $"σ not supplied: no χ² test; noise model {o.MfV22NoiseModel}.";
        return new DosyAttenuationReport { Columns = columns, NoiseEvidence = evidence };
    }

    /// <summary>Runs the solver on the prepared columns; sets Weights, SignedV22Fit, Attenuation, SolverStatus and RelativeResidual.</summary>
    public static void Calculate(DosyMapResult map, DosyAttenuationReport preparation, IProgress<string>? progress, CancellationToken ct)
    {
        // Only the column count is compared, so a preparation from another map with the same bin
        // count would pass.
        if (preparation.Columns.Length != map.Ppm.Length) throw new ArgumentException("The preparation does not belong to this map.");
        // These are the original bin indices of the continuous columns, in ascending order. Column
        // k of y and of the solver weights maps back through this array.
        var columns = preparation.Columns.Where(c => c.Route == "continuous").Select(c => c.Index).ToArray();
        if (columns.Length == 0) throw new InvalidOperationException("TRAIn-MF v2.2: ninguna columna tras máscara y patrones. / TRAIn-MF v2.2: no column left after the mask and references.");
        int rows = map.Spectra.Length, bins = map.MeasuredD.Length;
        // Row i of y is spectrum i, and it must line up with BValuesSi[i], which the solver pairs
        // with it.
        var y = Matrix<double>.Build.Dense(rows, columns.Length, (i, k) => map.Spectra[i][columns[k]]);
        // MeasuredD is scaled by 1e-9 before it is passed as the solver's dSi grid.
        var (weights, fit) = TrainMfV22Solver.Solve(y, map.BValuesSi, map.MeasuredD.Select(d => d * 1e-9).ToArray(), map.Options, progress, ct);
        // The solver never sees masked columns, so their count is filled in here from the
        // preparation.
        fit.MaskedColumns = preparation.Columns.Count(c => c.Route == "masked");
        // The weights are flattened column-major per bin, at index column × bins + g. For example,
        // with bins = 4, bin 2 and grid point 1 land at index 9. Masked bins keep zeros.
        map.Weights = new double[map.Ppm.Length * bins];
        for (int k = 0; k < columns.Length; k++) for (int g = 0; g < bins; g++) map.Weights[columns[k] * bins + g] = weights[g, k];
        // Excluded is overwritten from the preparation's Included flag, so it mirrors this run's
        // routing afterwards.
        for (int j = 0; j < map.Ppm.Length; j++) map.Excluded[j] = !preparation.Columns[j].Included;
        map.Attenuation = preparation;
        map.SignedV22Fit = fit;
        map.RelativeResidual = fit.RelativeResidual;
        map.SolverStatus = fit.Status;
        map.SolverDetails = JsonSerializer.Serialize(new { fit.EngineVersion, fit.Status, fit.SelectedRank, fit.CandidateRanks, fit.ValidationError, Columns = columns.Length }, PrimeJson.Options);
    }

    /// <summary>Writes the fit, its rank search and its review into folder (report folder "trainmf_signed_v22").</summary>
    public static async Task ExportAsync(DosyMapResult map, string folder, CancellationToken ct)
    {
        // It throws before creating the folder, so a map without a fit leaves nothing on disk.
        var fit = map.SignedV22Fit ?? throw new InvalidOperationException("El mapa no tiene ajuste TRAIn-MF v2.2. / The map has no signed TRAIn-MF v2.2 fit.");
        Directory.CreateDirectory(folder);
        await PrimeJson.SaveAsync(Path.Combine(folder, "trainmf_signed_v22.json"), new
        {
            format = "pelbetor.prime.trainmf-signed-v22.v1", fit, options = map.Options.MfV22, map.Options.MfV22SignalMask, map.Options.MfV22SigmaSource,
            map.Options.MfV22SigmaIndependentReviewed, map.Options.MfV22NoiseModel, map.MeasuredD, map.Ppm, columns = map.Attenuation?.Columns, map.SolverStatus, map.RelativeResidual
        }, ct);
        // Each CSV row has one candidate rank and its validation error, in round-trip R format. A
        // rank with no matching error gets an empty cell.
        var csv = new StringBuilder("rank,validation_error\n");
        for (int i = 0; i < fit.CandidateRanks.Length; i++)
            csv.Append(fit.CandidateRanks[i]).Append(',').Append(i < fit.ValidationError.Length ? fit.ValidationError[i].ToString("R", CultureInfo.InvariantCulture) : "").Append('\n');
        await File.WriteAllTextAsync(Path.Combine(folder, "rank_search.csv"), csv.ToString(), ct);
    }
}

/// <summary>Archived outcome of a signed TRAIn-MF v2.2 fit (DosyMapResult.SignedV22Fit).</summary>
public sealed class DosySignedV22Fit
{
    public string EngineVersion { get; set; } = TrainMfV22Solver.EngineVersion;
    public string Status { get; set; } = "";
    /// <summary>Shared rank chosen by prediction of the validation rows; not a species count.</summary>
    public int SelectedRank { get; set; }
    public int[] CandidateRanks { get; set; } = [];
    /// <summary>Validation prediction error per candidate rank, in final Y units.</summary>
    public double[] ValidationError { get; set; } = [];
    public int[] ValidationRows { get; set; } = [];
    /// <summary>
    /// This is null when no σ was supplied, and then ReducedChiSquare stays null too.
    /// </summary>
    public double? Sigma { get; set; }
    public string SigmaSource { get; set; } = "";
    public string NoiseModel { get; set; } = "unknown";
    public int MaskedColumns { get; set; }
    /// <summary>
    /// This is the Frobenius norm of y − K·W divided by the norm of y, in original units.
    /// </summary>
    public double RelativeResidual { get; set; }
    /// <summary>Residual χ²/dof against the independent σ, when σ was supplied.</summary>
    public double? ReducedChiSquare { get; set; }
    /// <summary>
    /// Calculate and Describe use these to flag the fit for review.
    /// </summary>
    public string[] ReviewReasons { get; set; } = [];
}

/// <summary>Holder of the signed v2.2 solver; its assembly is hashed as the engine of signed maps.</summary>
/// <remarks>
/// Signed TRAIn-MF (MF core with its final TRAIn distribution step, S signed). Candidate shared ranks 1..Rank are each fitted on the training
/// rows and scored by the RMS prediction error of the validation rows (final Y units); the lowest error wins (ties: lower rank), then
/// the chosen rank is refitted on every row. Default validation rows: every third row in b order from the second, never the last.
/// </remarks>
public static class TrainMfV22Solver
{
    public const string EngineVersion = "native-csharp-trainmf-v22-1.0.0";
    /// <summary>Reduced χ² outside [0.5, 2] is flagged for review.</summary>
    public const double LowChiSquare = .5, HighChiSquare = 2;

    /// <summary>
    /// Candidate ranks are scored on held-out rows, and then the winning rank is refitted on all
    /// rows. It returns the weights in y units, grid points by columns, together with the fit
    /// record.
    /// </summary>
    public static (Matrix<double> Weights, DosySignedV22Fit Fit) Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions o, IProgress<string>? progress, CancellationToken ct)
    {
        int rows = y.RowCount;
        // These are the row indices sorted by ascending b. OrderBy is stable, so equal b values
        // keep their index order.
        var byB = Enumerable.Range(0, rows).OrderBy(i => bSi[i]).ToArray();
        bool chosen = o.MfV22.ValidationRows is null;
        // The default takes b-order positions 1, 4, 7 and so on, but never the last position, and
        // then sorts them by row index. For example, 8 rows give positions 1 and 4 (position 7 is
        // last) and leave 6 training rows. With 4 rows only position 1 is taken, which leaves 3
        // training rows, and the check below throws.
        var validation = o.MfV22.ValidationRows ?? byB.Where((_, p) => p % 3 == 1 && p < rows - 1).Order().ToArray();
        var training = Enumerable.Range(0, rows).Except(validation).ToArray();
        if (validation.Any(r => r >= rows) || validation.Length == 0 || training.Length < 4)
            throw new InvalidOperationException($"TRAIn-MF v2.2 necesita ≥1 fila de validación válida y ≥4 de ajuste ({rows} filas). / TRAIn-MF v2.2 needs ≥1 valid validation row and ≥4 training rows ({rows} rows).");
        // The returned scale is multiplied back in below, so errors, weights and the residual are
        // in units of y.
        var (ys, scale) = DosyMath.Normalise(y);
        var k = DosyMath.Kernel(bSi, dSi); var settings = DosyMath.TrainSettings(dSi, o);
        // The rows are taken in the order of the index array, so the kernel and data slices stay
        // aligned.
        Matrix<double> Rows(Matrix<double> m, int[] r) => Matrix<double>.Build.DenseOfRowVectors(r.Select(m.Row));
        MfCore.Result Fit(int[] r, int rank) => MfCore.Fit(Rows(k, r), Rows(ys, r), rank, o.Starts, o.MaxIterations, o.LambdaS, true, true,
            MfCore.TrainStep(settings), progress, ct);
        var ranks = Enumerable.Range(1, o.Rank).ToArray();
        var errors = ranks.Select(rank =>
        {
            progress?.Report($"TRAIn-MF v2.2 · rango {rank}/{o.Rank}");
            var f = Fit(training, rank);
            // This is the RMS prediction error over the validation entries. For example, a norm of
            // 0.3 with scale 10, 2 rows and 50 columns gives 0.3 × 10 / √100 = 0.3.
            return (Rows(ys, validation) - Rows(k, validation) * f.A * f.S).FrobeniusNorm() * scale / Math.Sqrt(validation.Length * ys.ColumnCount);
        }).ToArray();
        // IndexOf returns the first minimum, so ties pick the lower rank. For example, errors
        // [0.5, 0.2, 0.2] select rank 2.
        int selected = ranks[Array.IndexOf(errors, errors.Min())];
        var final = Fit(Enumerable.Range(0, rows).ToArray(), selected);
        var weights = final.A * final.S * scale;
        var residual = y - k * weights;
        double relative = residual.FrobeniusNorm() / y.FrobeniusNorm();
        double? chi = null;
        if (o.MfV22.Sigma is { } sigma)
        {
            // The parameter count is the number of positive entries of A plus one S entry per rank
            // and column. The degrees of freedom are floored at 1. For example, 10 × 20 data, 8
            // positive A entries and rank 2 give 48 parameters and 152 dof. A residual norm of 2
            // with σ 0.1 then gives 400/152 ≈ 2.63, which is flagged as above 2.
            int parameters = final.A.Enumerate().Count(v => v > 0) + selected * y.ColumnCount;
            chi = Math.Pow(residual.FrobeniusNorm() / sigma, 2) / Math.Max(1, rows * y.ColumnCount - parameters);
        }
        string N(double v) => v.ToString("G4", CultureInfo.InvariantCulture);
        var reasons = new List<string>();
        if (chosen) reasons.Add("Validation rows chosen by the default rule (every third row in b order).");
        if (chi is null) reasons.Add("σ not supplied: reduced χ² not computed.");
        else
        {
            if (!o.MfV22SigmaIndependentReviewed) reasons.Add("σ has not been independently reviewed.");
            if (chi > HighChiSquare) reasons.Add($"Reduced χ² {N(chi.Value)} > {N(HighChiSquare)}: model or σ inadequate.");
            if (chi < LowChiSquare) reasons.Add($"Reduced χ² {N(chi.Value)} < {N(LowChiSquare)}: σ may be overstated.");
        }
        // This note is only added when the candidate list stops below 16.
        if (selected == o.Rank && o.Rank < 16) reasons.Add($"Selected rank {selected} is the largest candidate; larger ranks were not tested.");
        if (!final.Converged) reasons.Add($"The factorisation did not settle within {o.MaxIterations} iterations.");
        return (weights, new DosySignedV22Fit
        {
            Status = final.Converged ? "converged" : "max_iterations", SelectedRank = selected, CandidateRanks = ranks, ValidationError = errors, ValidationRows = validation,
            Sigma = o.MfV22.Sigma, SigmaSource = o.MfV22SigmaSource, NoiseModel = o.MfV22NoiseModel, RelativeResidual = relative, ReducedChiSquare = chi, ReviewReasons = [.. reasons]
        });
    }
}

/// <summary>Text summary of a signed v2.2 fit; "" for every other map.</summary>
public static class TrainMfV22Presentation
{
    public static string Describe(DosyMapResult map, string language)
    {
        // Any map that is not signed v2.2, or that has no stored fit, gets an empty string.
        if (!map.Options.IsSignedV22Mf || map.SignedV22Fit is not { } f) return "";
        // Every language other than "es" gets English text.
        bool es = language == "es";
        string N(double? v) => v is { } x ? x.ToString("G5", CultureInfo.InvariantCulture) : "—";
        // A rank with no matching error shows a dash, since N maps null to "—".
        var ranks = string.Join(", ", f.CandidateRanks.Select((r, i) => $"{r}: {N(i < f.ValidationError.Length ? f.ValidationError[i] : null)}"));
        var text = es
            ? $"TRAIn-MF firmado v2.2 ({f.EngineVersion}) · estado {f.Status}\nRango compartido predictivo {f.SelectedRank} (error de validación por rango: {ranks}; {f.ValidationRows.Length} filas de validación). No es un número de especies.\nσ {N(f.Sigma)} ({(f.SigmaSource.Length == 0 ? "sin fuente" : f.SigmaSource)}); modelo de ruido {f.NoiseModel}; χ² reducido {N(f.ReducedChiSquare)}; residuo relativo {f.RelativeResidual:P2}; columnas enmascaradas {f.MaskedColumns}."
            : $"Signed TRAIn-MF v2.2 ({f.EngineVersion}) · status {f.Status}\nPredictive shared rank {f.SelectedRank} (validation error per rank: {ranks}; {f.ValidationRows.Length} validation rows). Not a species count.\nσ {N(f.Sigma)} ({(f.SigmaSource.Length == 0 ? "no source" : f.SigmaSource)}); noise model {f.NoiseModel}; reduced χ² {N(f.ReducedChiSquare)}; relative residual {f.RelativeResidual.ToString("P2", CultureInfo.InvariantCulture)}; masked columns {f.MaskedColumns}.";
        // The review line is only appended when the fit recorded reasons, joined with " · ".
        return f.ReviewReasons.Length == 0 ? text : text + "\n" + (es ? "Revisar: " : "Review: ") + string.Join(" · ", f.ReviewReasons);
    }
}
