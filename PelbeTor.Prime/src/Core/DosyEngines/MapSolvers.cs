using System.Runtime.InteropServices;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Providers.LinearAlgebra;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>
/// One map fit: Weights is D-bins × selected columns in absolute signal units (prediction Σ W[g,k]·exp(−b·D_g)),
/// Status is "converged" or a review status, Diagnostics is serialised into the map's SolverDetails.
/// </summary>
public sealed record DosyNativeFit(Matrix<double> Weights, string Status, object Diagnostics);

/// <summary>Native engine runtime; evaluated once before timing so that provider selection is not timed.</summary>
public static class DosyNativeRunner
{
    static readonly Lazy<string> runtime = new(() =>
    {
        // The managed provider on one thread keeps the arithmetic identical on every machine (archived maps are replayed by hash).
        Control.UseManaged();
        Control.UseSingleThread();
        return $"{RuntimeInformation.FrameworkDescription}; {RuntimeInformation.ProcessArchitecture}; MathNet {LinearAlgebraControl.Provider}";
    });

    public static string Runtime => runtime.Value;
}

/// <summary>"train-per-bin": TRAIn (Xu &amp; Zhang 2014) non-negative inversion of each column with shared signed max-abs scaling.</summary>
public static class DosyNativeTrain
{
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
    {
        // "shared-signed-maxabs-v1": one scale for every column; any other protocol scales each column by its own max-abs.
        bool shared = solver.TrainProtocol == "shared-signed-maxabs-v1";
        progress?.Report($"TRAIn · {y.ColumnCount} columnas");
        var fit = DosyMath.InvertColumns(y, bSi, dSi, DosyMath.TrainSettings(dSi, solver), shared, null, ct);
        return fit with { Diagnostics = new { Method = "train-per-bin", solver.TrainProtocol, Columns = fit.Diagnostics } };
    }
}

/// <summary>"mf-nnls256": joint matrix factorisation Y ≈ K·A·S over the selected columns (A ≥ 0), seeded restarts.</summary>
public static class DosyNativeMf
{
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
    {
        var (ys, scale) = DosyMath.Normalise(y);
        var r = MfCore.Fit(DosyMath.Kernel(bSi, dSi), ys, solver.Rank, solver.Starts, solver.MaxIterations, solver.LambdaS, solver.MfProtocol != DiffusionAlgorithmCatalogue.LegacyMfProtocol,
            solver.FastNnls, null, progress, ct);
        return new DosyNativeFit(r.A * r.S * scale, r.Converged ? "converged" : "max_iterations",
            new { Method = "mf-nnls", solver.MfProtocol, solver.Rank, solver.Starts, BestStart = r.Start, r.Iterations, RelativeMisfit = Math.Sqrt(r.Misfit), Scale = scale, solver.LambdaS, Compressed = solver.FastNnls });
    }
}

/// <summary>"train-mf-historical": historical TRAIn-MF protocol on the MF core.</summary>
public static class DosyNativeHistorical
{
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
    {
        var (ys, scale) = DosyMath.Normalise(y);
        var r = MfCore.Fit(DosyMath.Kernel(bSi, dSi), ys, solver.Rank, solver.Starts, solver.MaxIterations, solver.LambdaS, solver.MfProtocol != DiffusionAlgorithmCatalogue.LegacyMfProtocol,
            true, MfCore.TrainStep(DosyMath.TrainSettings(dSi, solver)), progress, ct);
        return new DosyNativeFit(r.A * r.S * scale, r.Converged ? "converged" : "max_iterations",
            new { Method = "train-mf-historical", solver.MfProtocol, solver.Rank, solver.Starts, BestStart = r.Start, r.Iterations, RelativeMisfit = Math.Sqrt(r.Misfit), Scale = scale, solver.TermFac, solver.MaxIterations });
    }
}

/// <summary>"silt-dosy" / "silt-original": joint inversion of at least two columns.</summary>
/// <remarks>
/// Sparse inverse Laplace transform (ℓ1 penalty as ITAMeD, Urbańczyk et al. 2013) of the whole block in one FISTA run (Beck &amp; Teboulle
/// 2009) with function-value restart, on the shared signed max-abs scaled block with W ≥ 0 in each column's orientation:
/// min ½‖K·W − Y‖² + Σ_k λ_k·Σ_g W[g,k]. "silt-original" uses one λ for the block, LambdaS·max(KᵀY); "silt-dosy" scales λ_k by each
/// column's own max(Kᵀy_k), so weak columns are not penalised harder than strong ones.
/// </remarks>
public static class DosyNativeSilt
{
    public const double Tolerance = 1e-6;

    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
    {
        if (y.ColumnCount < 2) throw new InvalidOperationException("SILT necesita al menos dos columnas. / SILT needs at least two columns.");
        var (ys, scale) = DosyMath.Normalise(y);
        var sign = DosyMath.Orientations(ys);
        var target = ys * Matrix<double>.Build.DenseOfDiagonalArray(sign);
        var k = DosyMath.Kernel(bSi, dSi); var kt = k.Transpose();
        double lipschitz = Math.Pow(k.L2Norm(), 2);
        var g0 = kt * target;
        var lambda = Enumerable.Range(0, ys.ColumnCount).Select(c => solver.LambdaS * Math.Max(0, solver.Algorithm == "silt-dosy" ? g0.Column(c).Maximum() : g0.Enumerate().Max())).ToArray();
        double Objective(Matrix<double> w) => .5 * Math.Pow((k * w - target).FrobeniusNorm(), 2) + Enumerable.Range(0, w.ColumnCount).Sum(c => lambda[c] * w.Column(c).Sum());
        var x = Matrix<double>.Build.Dense(dSi.Length, ys.ColumnCount); var z = x.Clone();
        double t = 1, f = Objective(x); int iteration = 0, restarts = 0; bool converged = false;
        progress?.Report($"{solver.Algorithm} · FISTA · {ys.ColumnCount} columnas");
        for (; iteration < solver.MaxIterations && !converged; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            var next = z - kt * (k * z - target) / lipschitz;
            next.MapIndexedInplace((g, c, v) => Math.Max(v - lambda[c] / lipschitz, 0));
            double fn = Objective(next);
            if (fn > f) { t = 1; z = x; restarts++; continue; }
            double tn = (1 + Math.Sqrt(1 + 4 * t * t)) / 2, change = (next - x).FrobeniusNorm();
            converged = change <= Tolerance * Math.Max(next.FrobeniusNorm(), 1e-300);
            z = next + (next - x) * ((t - 1) / tn);
            x = next; t = tn; f = fn;
        }
        var weights = x * Matrix<double>.Build.DenseOfDiagonalArray(sign) * scale;
        return new DosyNativeFit(weights, converged ? "converged" : "max_iterations",
            new { Method = solver.Algorithm, Penalty = "l1", Lambda = lambda, solver.LambdaS, Iterations = iteration, Restarts = restarts, Objective = f, Scale = scale });
    }
}

/// <summary>"rai-s" / "dome-s": discrete multi-exponential support fit of a block of limited-attenuation columns.</summary>
/// <remarks>
/// Up to Rank rates shared by the block, fitted by variable projection (Golub &amp; Pereyra 1973) with Levenberg–Marquardt on ln D;
/// amplitudes per column are signed least squares ("rai-s") or non-negative in each column's orientation ("dome-s", Lawson–Hanson).
/// The order is the lowest BIC (Schwarz 1978). A column is accepted when the search is stationary, its relative residual is at
/// most <see cref="MaximumRelativeResidual"/>, its prediction keeps the column's sign at the lowest b, and no rate it uses lies
/// outside the axis with a negative amplitude (positive ones are refused by the caller).
/// </remarks>
public static class DosyNativeSupport
{
    /// <summary>Fit on the map axis; Accepted per column; Rates in m²/s shared by the block; Amplitudes[rate][column].</summary>
    public sealed record Output(DosyNativeFit Fit, bool[] Accepted, double[] Rates, double[][] Amplitudes);

    public const double MaximumRelativeResidual = .1;

    public static Output Solve(Matrix<double> y, double[] bSi, double[] ppm, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
    {
        if (!solver.IsSupport) throw new ArgumentException("Support solver needs rai-s or dome-s.");
        bool nonNegative = solver.Algorithm == "dome-s";
        var (ys, scale) = DosyMath.Normalise(y);
        var sign = DosyMath.Orientations(ys);
        int rows = ys.RowCount, cols = ys.ColumnCount;
        double lo = Math.Log(dSi[0] / 10), hi = Math.Log(dSi[^1] * 10);
        // Decays exp(−b·D) of the log-rates θ; built once per evaluation and shared by amplitudes and residual.
        Matrix<double> Basis(double[] theta) => DosyMath.Kernel(bSi, [.. theta.Select(Math.Exp)]);
        Matrix<double> Amplitudes(Matrix<double> e)
        {
            if (!nonNegative) return e.Solve(ys);
            var a = Matrix<double>.Build.Dense(e.ColumnCount, cols);
            for (int c = 0; c < cols; c++) a.SetColumn(c, Vector<double>.Build.DenseOfArray(Nnls.Solve(e, ys.Column(c) * sign[c])) * sign[c]);
            return a;
        }
        double[] Residual(double[] theta)
        {
            var e = Basis(theta);
            return (ys - e * Amplitudes(e)).Enumerate().ToArray();
        }
        double Rss(double[] theta) => Residual(theta).Sum(v => v * v);
        var grid = dSi.Select(d => Math.Log(d)).ToArray();
        double[] theta = [], best = [];
        double bestBic = double.PositiveInfinity; bool stationary = false; var orders = new List<object>();
        int n = rows * cols;
        for (int order = 1; order <= Math.Min(solver.Rank, 3); order++)
        {
            ct.ThrowIfCancellationRequested();
            var start = theta;
            // New rate: the grid value that best extends the previous order.
            theta = [.. start, grid.Where(g => start.All(p => Math.Abs(p - g) > 1e-9)).MinBy(g => Rss([.. start, g]))];
            var (fitted, ok) = LevenbergMarquardt(Residual, theta, lo, hi, solver.MaxIterations, ct);
            theta = fitted;
            double rss = Rss(theta), bic = n * Math.Log(Math.Max(rss, 1e-300) / n) + (order + order * cols) * Math.Log(n);
            orders.Add(new { Order = order, Rss = rss, Bic = bic, Stationary = ok });
            if (bic < bestBic) { bestBic = bic; best = theta.ToArray(); stationary = ok; }
        }
        Array.Sort(best);
        var amp = Amplitudes(Basis(best)) * scale;
        var rates = best.Select(v => Math.Exp(v)).ToArray();
        var weights = Matrix<double>.Build.Dense(dSi.Length, cols);
        var accepted = new bool[cols]; var relative = new double[cols];
        int firstRow = Enumerable.Range(0, rows).MinBy(i => bSi[i]);
        for (int c = 0; c < cols; c++)
        {
            double norm = 0, err = 0, first = 0;
            for (int i = 0; i < rows; i++)
            {
                double p = 0;
                for (int t = 0; t < rates.Length; t++) p += amp[t, c] * Math.Exp(-bSi[i] * rates[t]);
                if (i == firstRow) first = p;
                err += Math.Pow(y[i, c] - p, 2); norm += y[i, c] * y[i, c];
            }
            relative[c] = Math.Sqrt(err / Math.Max(norm, 1e-300));
            bool inside(double r) => r >= dSi[0] && r <= dSi[^1];
            accepted[c] = stationary && relative[c] <= MaximumRelativeResidual && first * sign[c] > 0 && rates.Where((r, t) => amp[t, c] < 0).All(inside);
            for (int t = 0; t < rates.Length; t++)
                if (inside(rates[t])) weights[DosyMath.Nearest(dSi, rates[t]), c] += amp[t, c];
        }
        progress?.Report($"{solver.Algorithm} · {rates.Length} tasas · {accepted.Count(a => a)}/{cols} columnas aceptadas");
        var fit = new DosyNativeFit(weights, stationary ? "converged" : "support_not_stationary",
            new { Method = solver.Algorithm, Ppm = ppm, RatesSi = rates, Orders = orders, RelativeResidual = relative, Accepted = accepted });
        return new Output(fit, accepted, rates, Enumerable.Range(0, rates.Length).Select(t => amp.Row(t).ToArray()).ToArray());
    }

    /// <summary>Bounded Levenberg–Marquardt with a central-difference Jacobian; true when a step stops changing the parameters.</summary>
    static (double[] Theta, bool Stationary) LevenbergMarquardt(Func<double[], double[]> residual, double[] theta, double lo, double hi, int maxIterations, CancellationToken ct)
    {
        var x = theta.Select(v => Math.Clamp(v, lo, hi)).ToArray(); var r = residual(x); double f = r.Sum(v => v * v), mu = 1e-3;
        for (int it = 0; it < maxIterations; it++)
        {
            ct.ThrowIfCancellationRequested();
            var j = Matrix<double>.Build.Dense(r.Length, x.Length);
            for (int p = 0; p < x.Length; p++)
            {
                double h = 1e-6 * Math.Max(1, Math.Abs(x[p]));
                var up = x.ToArray(); up[p] += h; var down = x.ToArray(); down[p] -= h;
                var ru = residual(up); var rd = residual(down);
                for (int i = 0; i < r.Length; i++) j[i, p] = (ru[i] - rd[i]) / (2 * h);
            }
            var jtj = j.TransposeThisAndMultiply(j); var g = j.TransposeThisAndMultiply(Vector<double>.Build.DenseOfArray(r));
            bool improved = false;
            while (mu < 1e12)
            {
                var damped = jtj + Matrix<double>.Build.DenseOfDiagonalVector(jtj.Diagonal().Map(d => mu * Math.Max(d, 1e-12)));
                var step = damped.Solve(-g);
                var trial = x.Select((v, p) => Math.Clamp(v + step[p], lo, hi)).ToArray();
                var rt = residual(trial); double ft = rt.Sum(v => v * v);
                if (ft < f)
                {
                    bool small = trial.Zip(x, (a, b) => Math.Abs(a - b)).Max() < 1e-8 || f - ft <= 1e-12 * f;
                    x = trial; r = rt; f = ft; mu = Math.Max(mu / 10, 1e-12); improved = true;
                    if (small) return (x, true);
                    break;
                }
                mu *= 10;
            }
            if (!improved) return (x, true);
        }
        return (x, false);
    }
}

/// <summary>Explicit grid recipe (DosyOptions.ApiGridSettings) run per column through NativeInversion ("shared-signed-grid-map-v1").</summary>
public static class DosyGridApiAdapter
{
    /// <param name="kernelRows">Forward-model kernel on dSi (rows × bins), or null for exp(−b·D).</param>
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct, double[][]? kernelRows)
    {
        var settings = PrimeJson.Clone(solver.ApiGridSettings ?? throw new ArgumentException("The grid route needs ApiGridSettings."));
        // The recipe runs on the map axis it is given (the automatic planner may have widened it).
        settings.MinimumDiffusion = dSi[0] * 1e9; settings.MaximumDiffusion = dSi[^1] * 1e9; settings.GridSize = dSi.Length;
        progress?.Report($"Rejilla explícita · {settings.InversionMethod} · {y.ColumnCount} columnas");
        var fit = DosyMath.InvertColumns(y, bSi, dSi, settings, true, kernelRows, ct);
        return fit with { Status = fit.Status == "converged" ? "converged" : "grid_requires_review", Diagnostics = new { Method = "grid:" + settings.InversionMethod, Settings = settings, Columns = fit.Diagnostics } };
    }
}

/// <summary>Numerics shared by the map solvers.</summary>
internal static class DosyMath
{
    public static Matrix<double> Kernel(double[] bSi, double[] dSi) => Matrix<double>.Build.Dense(bSi.Length, dSi.Length, (i, g) => Math.Exp(-bSi[i] * dSi[g]));

    /// <summary>Y divided by its largest absolute value (the shared signed max-abs scale).</summary>
    public static (Matrix<double> Y, double Scale) Normalise(Matrix<double> y)
    {
        double scale = y.Enumerate().Max(Math.Abs);
        if (!double.IsFinite(scale) || scale <= 0) throw new InvalidOperationException("Las columnas seleccionadas no contienen señal finita no nula. / The selected columns hold no finite non-zero signal.");
        return (y / scale, scale);
    }

    /// <summary>Sign of each column's largest-magnitude point (+1 for an all-zero column).</summary>
    public static double[] Orientations(Matrix<double> y) =>
        Enumerable.Range(0, y.ColumnCount).Select(c => y.Column(c).Enumerate().MaxBy(Math.Abs) < 0 ? -1.0 : 1.0).ToArray();

    public static int Nearest(double[] axis, double value) => Enumerable.Range(0, axis.Length).MinBy(g => Math.Abs(Math.Log(axis[g] / value)));

    /// <summary>TRAIn recipe on this axis from the map solver's settings.</summary>
    public static AnalysisSettings TrainSettings(double[] dSi, DosyOptions o)
    {
        var s = DistributionAnalysis.Defaults();
        s.MinimumDiffusion = dSi[0] * 1e9; s.MaximumDiffusion = dSi[^1] * 1e9; s.GridSize = dSi.Length;
        s.GridSpacing = o.TrainGridSpacing; s.MaxIterations = o.MaxIterations; s.TrainTerminationFactor = o.TermFac;
        return s;
    }

    /// <summary>
    /// One NativeInversion per column on its orientation-corrected, max-abs scaled signal (shared scale or per column),
    /// rescaled back with its sign: the weights keep the column's phase.
    /// </summary>
    public static DosyNativeFit InvertColumns(Matrix<double> y, double[] bSi, double[] dSi, AnalysisSettings settings, bool shared, double[][]? kernelRows, CancellationToken ct)
    {
        var (_, all) = Normalise(y);
        var sign = Orientations(y);
        var scales = Enumerable.Range(0, y.ColumnCount).Select(c => shared ? all : Math.Max(y.Column(c).AbsoluteMaximum(), 1e-300)).ToArray();
        var signals = Enumerable.Range(0, y.ColumnCount).Select(c => y.Column(c).Select(v => v * sign[c] / scales[c]).ToArray()).ToArray();
        var result = NativeInversion.Solve(dSi.Select(d => d * 1e9).ToArray(), bSi.Select(b => b * 1e-9).ToArray(), signals, 1, settings, ct, bSi, kernelRows);
        var w = Matrix<double>.Build.Dense(dSi.Length, y.ColumnCount);
        for (int c = 0; c < y.ColumnCount; c++) w.SetColumn(c, result.Fits[c].Distribution.Select(v => v * sign[c] * scales[c]).ToArray());
        bool converged = result.Fits.All(f => f.Converged);
        return new DosyNativeFit(w, converged ? "converged" : "train_requires_review",
            result.Fits.Select((f, c) => new { Column = c, Sign = sign[c], Scale = scales[c], f.Converged, f.ExitReason, f.Iterations, Alpha = double.IsFinite(f.Alpha) ? f.Alpha : (double?)null }).ToArray());
    }
}

/// <summary>
/// Alternating factorisation Y ≈ K·A·S (A ≥ 0, D bins × rank, columns normalised to unit sum; S rank × columns, signed or ≥ 0 with a
/// ridge LambdaS on each change of S). The A step solves the Kronecker system vec(K·A·S) = (Sᵀ⊗K)·vec(A), compressed onto the row space of S when
/// <c>compress</c> (same minimiser), by Lawson–Hanson NNLS until the misfit settles; a supplied solver (TRAIn for TRAIn-MF) then
/// re-solves the distributions once and S follows. Start 0 is deterministic (columns of Y chosen by successive projections), further
/// starts use <see cref="Random"/> with fixed seeds; the start with the lowest misfit + λ‖S‖²/‖Y‖² wins (mixtures of the components
/// fit as well as the components themselves, with larger spectra).
/// </summary>
internal static class MfCore
{
    public const double Tolerance = 1e-8;

    /// <param name="Misfit">‖Y − K·A·S‖²/‖Y‖².</param>
    public sealed record Result(Matrix<double> A, Matrix<double> S, double Misfit, int Iterations, bool Converged, int Start);

    public static Result Fit(Matrix<double> k, Matrix<double> y, int rank, int starts, int maxIterations, double lambdaS, bool signed, bool compress,
        Func<Matrix<double>, Vector<double>, CancellationToken, double[]>? aStep, IProgress<string>? progress, CancellationToken ct)
    {
        Result? best = null;
        double Objective(Result r) => r.Misfit + lambdaS * Math.Pow(r.S.FrobeniusNorm() / y.FrobeniusNorm(), 2);
        for (int start = 0; start < starts; start++)
        {
            progress?.Report($"MF · rango {rank} · inicio {start + 1}/{starts}");
            var r = Run(k, y, rank, Initial(k, y, rank, start), maxIterations, lambdaS, signed, compress, aStep, ct) with { Start = start };
            if (best is null || Objective(r) < Objective(best)) best = r;
        }
        return best!;
    }

    /// <summary>
    /// Start 0: successive projections (Araújo et al. 2001; Gillis &amp; Vavasis 2014), the rank columns of Y each furthest from the span of
    /// those chosen before, each inverted alone (NNLS in its orientation) as one distribution; others: seeded uniform A.
    /// </summary>
    static Matrix<double> Initial(Matrix<double> k, Matrix<double> y, int rank, int start)
    {
        Matrix<double> a;
        if (start == 0)
        {
            var sign = DosyMath.Orientations(y); var r = y.Clone();
            a = Matrix<double>.Build.Dense(k.ColumnCount, rank);
            for (int p = 0; p < Math.Min(rank, y.ColumnCount); p++)
            {
                int j = Enumerable.Range(0, y.ColumnCount).MaxBy(c => r.Column(c).L2Norm());
                if (!(r.Column(j).L2Norm() > 0)) break;
                var u = r.Column(j).Normalize(2);
                r -= u.OuterProduct(u * r);
                a.SetColumn(p, Nnls.Solve(k, y.Column(j) * sign[j]));
            }
            // Components the start leaves empty get a flat distribution.
            for (int p = 0; p < rank; p++) if (!(a.Column(p).Sum() > 0)) a.SetColumn(p, Vector<double>.Build.Dense(k.ColumnCount, 1));
        }
        else { var random = new Random(start); a = Matrix<double>.Build.Dense(k.ColumnCount, rank, (_, _) => random.NextDouble()); }
        return a.NormalizeColumns(1);
    }

    static Result Run(Matrix<double> k, Matrix<double> y, int rank, Matrix<double> a, int maxIterations, double lambdaS, bool signed, bool compress,
        Func<Matrix<double>, Vector<double>, CancellationToken, double[]>? aStep, CancellationToken ct)
    {
        double norm = Math.Max(Math.Pow(y.FrobeniusNorm(), 2), 1e-300), previous = double.PositiveInfinity, misfit = 1;
        var s = Matrix<double>.Build.Dense(rank, y.ColumnCount);
        int iteration = 0; bool converged = false;
        void Step(Func<Matrix<double>, Vector<double>, CancellationToken, double[]>? solve)
        {
            ct.ThrowIfCancellationRequested();
            s = SpectraStep(k * a, y, s, lambdaS, signed);
            a = DistributionStep(k, y, s, compress, solve, ct);
            // Each distribution is normalised to unit sum; its scale moves into S.
            for (int p = 0; p < rank; p++)
            {
                double sum = a.Column(p).Sum();
                if (sum > 0) { a.SetColumn(p, a.Column(p) / sum); s.SetRow(p, s.Row(p) * sum); }
            }
            misfit = Math.Pow((y - k * a * s).FrobeniusNorm(), 2) / norm;
        }
        for (; iteration < maxIterations && !converged; iteration++)
        {
            Step(null);
            converged = Math.Abs(previous - misfit) <= Tolerance * Math.Max(misfit, 1e-12);
            previous = misfit;
        }
        // TRAIn-MF: the converged factorisation's distributions are re-solved once by the regularising step, then S follows them.
        if (aStep is not null) { Step(aStep); s = SpectraStep(k * a, y, s, lambdaS, signed); misfit = Math.Pow((y - k * a * s).FrobeniusNorm(), 2) / norm; }
        return new Result(a, s, misfit, iteration, converged, 0);
    }

    /// <summary>
    /// S column by column: the components are chosen by forward selection with BIC (Schwarz 1978), a further one only when it lowers
    /// n·ln(RSS) + k·ln(n) (n rows); each subset is fitted as argmin ‖y − B·s‖² + λ‖s − s₀‖² on the max-abs scaled block, s₀ the previous S
    /// (regularised ALS, Navasca, De Lathauwer &amp; Kindermann 2008: the ridge damps each step but vanishes at a fixed point), λ = LambdaS
    /// (as the α of the Tikhonov bridge), by NNLS when S must be non-negative. Exponentials of near D are nearly collinear, so without the
    /// selection a column of one species takes noise-fitting shares of the others and the shared distributions drift off its D.
    /// </summary>
    static Matrix<double> SpectraStep(Matrix<double> b, Matrix<double> y, Matrix<double> s0, double lambdaS, bool signed)
    {
        int n = y.RowCount, rank = b.ColumnCount;
        double lambda = Math.Max(lambdaS, 1e-14 * Math.Max(b.TransposeThisAndMultiply(b).Trace(), 1e-300));
        var s = Matrix<double>.Build.Dense(rank, y.ColumnCount);
        for (int c = 0; c < y.ColumnCount; c++)
        {
            var column = y.Column(c);
            (double Rss, double[] Coefficients) Fit(List<int> set)
            {
                var bs = Matrix<double>.Build.DenseOfColumnVectors(set.Select(b.Column));
                var start = Vector<double>.Build.DenseOfEnumerable(set.Select(p => s0[p, c]));
                double[] coefficients = signed
                    ? (bs.TransposeThisAndMultiply(bs) + Matrix<double>.Build.DenseIdentity(set.Count) * lambda).Solve(bs.TransposeThisAndMultiply(column) + start * lambda).ToArray()
                    : Nnls.Solve(bs.Stack(Matrix<double>.Build.DenseIdentity(set.Count) * Math.Sqrt(lambda)), Vector<double>.Build.DenseOfEnumerable(column.Concat(start * Math.Sqrt(lambda))));
                return (Math.Pow((column - bs * Vector<double>.Build.DenseOfArray(coefficients)).L2Norm(), 2), coefficients);
            }
            var chosen = new List<int>(); (double Rss, double[] Coefficients) best = (double.PositiveInfinity, []);
            while (chosen.Count < rank)
            {
                var trial = Enumerable.Range(0, rank).Where(p => !chosen.Contains(p)).Select(p => (p, fit: Fit([.. chosen, p]))).MinBy(t => t.fit.Rss);
                if (chosen.Count > 0 && !(n * Math.Log(trial.fit.Rss / best.Rss) + Math.Log(n) < 0)) break;
                chosen.Add(trial.p); best = trial.fit;
            }
            for (int i = 0; i < chosen.Count; i++) s[chosen[i], c] = best.Coefficients[i];
        }
        return s;
    }

    /// <summary>A = argmin ‖Y − K·A·S‖² with A ≥ 0, as NNLS on vec(A); compressed to ‖Y·V − K·A·U·Σ‖² with S = U·Σ·Vᵀ.</summary>
    static Matrix<double> DistributionStep(Matrix<double> k, Matrix<double> y, Matrix<double> s, bool compress, Func<Matrix<double>, Vector<double>, CancellationToken, double[]>? solve, CancellationToken ct)
    {
        Matrix<double> z = y, t = s;
        if (compress)
        {
            var svd = s.Svd(true); int q = Math.Min(s.RowCount, s.ColumnCount);
            var v = svd.VT.SubMatrix(0, q, 0, s.ColumnCount).Transpose();
            z = y * v; t = svd.U.SubMatrix(0, s.RowCount, 0, q) * Matrix<double>.Build.DenseOfDiagonalVector(svd.S.SubVector(0, q));
        }
        int rows = k.RowCount, bins = k.ColumnCount, rank = s.RowCount, q2 = t.ColumnCount;
        var m = Matrix<double>.Build.Dense(rows * q2, bins * rank, (row, col) => t[col / bins, row / rows] * k[row % rows, col % bins]);
        var target = Vector<double>.Build.DenseOfEnumerable(Enumerable.Range(0, q2).SelectMany(c => z.Column(c)));
        var x = solve is null ? Nnls.Solve(m, target) : solve(m, target, ct);
        return Matrix<double>.Build.Dense(bins, rank, (g, p) => x[p * bins + g]);
    }

    /// <summary>TRAIn-MF A step: TRAIn (NativeInversion, the map's recipe) on the Kronecker system given as its kernel rows.</summary>
    public static Func<Matrix<double>, Vector<double>, CancellationToken, double[]> TrainStep(AnalysisSettings settings) => (m, target, ct) =>
    {
        double scale = target.AbsoluteMaximum();
        if (!(scale > 0)) return new double[m.ColumnCount];
        var rows = Enumerable.Range(0, m.RowCount).Select(i => m.Row(i).ToArray()).ToArray();
        // With kernel rows the axis and b only label the fit; the operator is the Kronecker system.
        var fit = NativeInversion.Solve(Enumerable.Repeat(1.0, m.ColumnCount).ToArray(), new double[m.RowCount], [(target / scale).ToArray()], 1, settings, ct, new double[m.RowCount], rows).Fits[0];
        return [.. fit.Distribution.Select(v => v * scale)];
    };
}

/// <summary>One candidate of a regularisation-parameter search (NativeInversion.Solve result, RegionDistribution.AlphaSearch).</summary>
public sealed record AlphaCandidate(double Alpha, double ResidualNorm, double SolutionNorm, double Criterion, bool Selected);
