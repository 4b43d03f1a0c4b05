using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Checks of a 1-D inversion recipe and its D axis.</summary>
public static class InversionSettings
{
    public static void Validate(AnalysisSettings s)
    {
        static void Check(bool ok, string message) { if (!ok) throw new ArgumentException("Ajustes de inversión no válidos: " + message); }
        Check(s != null, "faltan ajustes");
        Check(s!.InversionEngine is "native" or "api", "InversionEngine (native | api)");
        Check(s.InversionMethod is "train" or "tikhonov", "InversionMethod (train | tikhonov)");
        Check(s.InversionAxisMode == "diffusion", "InversionAxisMode (diffusion)");
        Check(double.IsFinite(s.MinimumDiffusion) && double.IsFinite(s.MaximumDiffusion) && s.MinimumDiffusion > 0 && s.MinimumDiffusion < s.MaximumDiffusion, "rango D (0 < mínimo < máximo)");
        Check(s.GridSize is >= 8 and <= 4096, "GridSize (8–4096)");
        Check(s.GridSpacing is "log" or "linear", "GridSpacing (log | linear)");
        Check(s.MaxIterations is >= 1 and <= 1_000_000, "MaxIterations");
        Check(double.IsFinite(s.TrainTerminationFactor) && s.TrainTerminationFactor >= 1, "TrainTerminationFactor (≥ 1)");
        Check(double.IsFinite(s.RegularizationAlpha) && s.RegularizationAlpha >= 0, "RegularizationAlpha (≥ 0)");
        Check(s.RegularizationOrder is >= 0 and <= 2, "RegularizationOrder (0–2)");
        Check(s.AlphaMode is "manual" or "gcv" or "lcurve", "AlphaMode (manual | gcv | lcurve)");
    }

    /// <summary>GridSize points from MinimumDiffusion to MaximumDiffusion (log or linear), times <paramref name="scale"/>.</summary>
    public static double[] Axis(AnalysisSettings s, double scale)
    {
        var axis = Grid(s.MinimumDiffusion, s.MaximumDiffusion, s.GridSize, s.GridSpacing);
        return scale == 1 ? axis : axis.Select(v => v * scale).ToArray();
    }

    /// <summary>n points from min to max with exact ends; "linear" spacing or logarithmic otherwise.</summary>
    internal static double[] Grid(double min, double max, int n, string spacing)
    {
        if (n < 2 || !double.IsFinite(min) || !double.IsFinite(max) || min <= 0 || max <= min) throw new ArgumentException("Eje D: se necesitan 0 < mínimo < máximo y al menos dos puntos.");
        var axis = new double[n];
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / (n - 1);
            axis[i] = spacing == "linear" ? min + (max - min) * t : min * Math.Pow(max / min, t);
        }
        axis[0] = min; axis[^1] = max;
        return axis;
    }
}

/// <summary>One non-negative distribution per signal with kernel exp(−b·D) ("train" or "tikhonov").</summary>
public static class NativeInversion
{
    /// <param name="axis">D axis (units such that bScaled·D is dimensionless).</param>
    /// <param name="bScaled">b in the axis' reciprocal units.</param>
    /// <param name="signals">Normalised signals, one per fit.</param>
    /// <param name="parallelism">Signals solved at once.</param>
    /// <param name="bSi">b in s/m², recorded with the fit.</param>
    /// <param name="kernelRows">Optional measured kernel rows replacing exp(−b·D).</param>
    public static Result Solve(double[] axis, double[] bScaled, double[][] signals, int parallelism, AnalysisSettings settings,
        CancellationToken ct, double[] bSi, double[][]? kernelRows = null)
    {
        InversionSettings.Validate(settings);
        int m = bScaled.Length, n = axis.Length;
        if (n < 2 || m < 3 || bSi.Length != m || axis.Any(v => !double.IsFinite(v) || v <= 0) || bScaled.Any(v => !double.IsFinite(v) || v < 0)
            || signals.Length == 0 || signals.Any(y => y.Length != m || y.Any(v => !double.IsFinite(v)))
            || kernelRows is not null && (kernelRows.Length != m || kernelRows.Any(r => r.Length != n || r.Any(v => !double.IsFinite(v)))))
            throw new ArgumentException("Inversión 1D: eje D, valores b, señales o kernel incompatibles.");
        var a = Matrix<double>.Build.Dense(m, n, (i, j) => kernelRows?[i][j] ?? Math.Exp(-bScaled[i] * axis[j]));
        var fits = new SignalFit[signals.Length]; var search = new AlphaCandidate[signals.Length][];
        // Each signal is solved on its own and written to its own slot, so the result does not depend on the schedule.
        Parallel.For(0, signals.Length, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism), CancellationToken = ct }, k =>
        {
            var y = Vector<double>.Build.DenseOfArray(signals[k]);
            (fits[k], search[k]) = settings.InversionMethod == "train" ? (Train(a, y, settings, ct), []) : Tikhonov(a, y, settings, ct);
        });
        return new Result { Engine = settings.InversionEngine + ":" + (settings.InversionMethod == "train" ? TrainProtocol : $"tikhonov-nnls-order{settings.RegularizationOrder}"), Fits = fits, Search = search };
    }

    public const string TrainProtocol = "train-xu-zhang-2014";
    /// <summary>Residual floor relative to ‖y‖ for TRAIn's target (the accuracy of the NNLS reference on noiseless data).</summary>
    public const double ResidualFloor = 1e-8;
    /// <summary>α candidates of the GCV / L-curve searches: 10^-8 … 10^2 in half decades (signals normalised to max |y| = 1).</summary>
    public static readonly double[] AlphaGrid = [.. Enumerable.Range(0, 21).Select(k => Math.Pow(10, -8 + k / 2.0))];

    /// <summary>
    /// TRAIn (Xu &amp; Zhang, Anal. Chem. 2014): trust-region iterations on min ‖Kx − y‖², x ≥ 0, from a flat start, regularised by stopping
    /// as soon as ‖Kx − y‖ ≤ TrainTerminationFactor × the non-negative least-squares minimum (Lawson–Hanson). The trust-region subproblem
    /// on the free variables F is solved in its Levenberg–Marquardt form, s = −K_Fᵀ(K_F K_Fᵀ + μI)⁻¹ r, and projected onto x ≥ 0;
    /// μ shrinks (region grows) on good agreement with the model and grows on poor agreement or a rejected step.
    /// </summary>
    static SignalFit Train(Matrix<double> a, Vector<double> y, AnalysisSettings s, CancellationToken ct)
    {
        int m = a.RowCount, n = a.ColumnCount;
        var best = Vector<double>.Build.DenseOfArray(Nnls.Solve(a, y));
        double bestResidual = (a * best - y).L2Norm(), target = s.TrainTerminationFactor * Math.Max(bestResidual, ResidualFloor * y.L2Norm());
        var cols = Enumerable.Range(0, n).Select(j => a.Column(j).ToArray()).ToArray();
        double[] Residual(double[] v) { var r = new double[m]; for (int i = 0; i < m; i++) r[i] = -y[i]; for (int j = 0; j < n; j++) if (v[j] != 0) for (int i = 0; i < m; i++) r[i] += cols[j][i] * v[j]; return r; }
        static double Dot(double[] u, double[] v) { double d = 0; for (int i = 0; i < u.Length; i++) d += u[i] * v[i]; return d; }
        var x = Enumerable.Repeat(Math.Max(0, y.Maximum()) / n, n).ToArray();
        var res = Residual(x); double f = Dot(res, res), mu = Math.Pow(a.FrobeniusNorm(), 2);
        int iterations = 0; string exit = "max_iterations";
        while (true)
        {
            if (Math.Sqrt(f) <= target) { exit = "converged"; break; }
            if (iterations >= s.MaxIterations) break;
            if (!(mu < 1e300)) { exit = "stalled"; break; }
            ct.ThrowIfCancellationRequested(); iterations++;
            var g = cols.Select(c => Dot(c, res)).ToArray();
            int[] free = [.. Enumerable.Range(0, n).Where(j => x[j] > 0 || g[j] < 0)];
            if (free.Length == 0) { exit = "stationary"; break; }
            var gram = new double[m * m];
            for (int p = 0; p < m; p++) gram[p * m + p] = mu;
            foreach (int j in free) { var c = cols[j]; for (int q = 0; q < m; q++) { double cq = c[q]; for (int p = 0; p < m; p++) gram[q * m + p] += c[p] * cq; } }
            var z = Matrix<double>.Build.Dense(m, m, gram).Cholesky().Solve(Vector<double>.Build.DenseOfArray(res)).ToArray();
            var step = new double[n]; var change = new double[m]; double gs = 0;
            foreach (int j in free) { step[j] = -Dot(cols[j], z); gs += g[j] * step[j]; for (int i = 0; i < m; i++) change[i] += cols[j][i] * step[j]; }
            double predicted = -(2 * gs + Dot(change, change));
            var trial = x.Select((v, j) => Math.Max(0, v + step[j])).ToArray();
            var rt = Residual(trial); double ft = Dot(rt, rt), rho = predicted > 0 ? (f - ft) / predicted : -1;
            if (!(ft < f))
            {
                // The projection spoilt the step: take it only up to the first bound instead, where f still falls (the model is exact).
                double t = free.Where(j => step[j] < 0).Select(j => -x[j] / step[j]).DefaultIfEmpty(1).Min();
                trial = x.Select((v, j) => Math.Max(0, v + t * step[j])).ToArray();
                rt = Residual(trial); ft = Dot(rt, rt);
            }
            if (ft < f) { x = trial; res = rt; f = ft; }
            mu = rho > .75 ? mu / 3 : rho > .25 ? mu : mu * 4;
        }
        var fit = Vector<double>.Build.DenseOfArray(x);
        return new SignalFit
        {
            Distribution = x, Prediction = (a * fit).ToArray(), Converged = exit == "converged", ExitReason = exit,
            Alpha = s.TrainTerminationFactor, ParameterName = "Factor de terminación TRAIn", Iterations = iterations,
            ApiDiagnostics = Diagnostics(s, new { targetResidual = target, residual = Math.Sqrt(f), nnlsResidual = bestResidual })
        };
    }

    /// <summary>min ‖Kx − y‖² + α‖Lx‖², x ≥ 0 (L: identity, first or second differences), as NNLS of [K; √α L] against [y; 0].</summary>
    static (SignalFit, AlphaCandidate[]) Tikhonov(Matrix<double> a, Vector<double> y, AnalysisSettings s, CancellationToken ct)
    {
        int m = a.RowCount, n = a.ColumnCount, order = s.RegularizationOrder;
        var l = Matrix<double>.Build.Dense(n - order, n, (i, j) => j < i || j > i + order ? 0 : order switch { 0 => 1, 1 => j == i ? -1 : 1, _ => j == i + 1 ? -2 : 1 });
        (Vector<double> X, double Residual, double Norm, double Kkt) Fit(double alpha)
        {
            ct.ThrowIfCancellationRequested();
            var aug = a.Stack(l * Math.Sqrt(alpha)); var rhs = Vector<double>.Build.Dense(aug.RowCount, i => i < m ? y[i] : 0);
            var x = Vector<double>.Build.DenseOfArray(Nnls.Solve(aug, rhs, s.MaxIterations));
            var w = aug.TransposeThisAndMultiply(rhs - aug * x);
            double kkt = Enumerable.Range(0, n).Max(j => x[j] > 0 ? Math.Abs(w[j]) : Math.Max(0, w[j])) / Math.Max(1e-300, aug.FrobeniusNorm() * rhs.L2Norm());
            return (x, (a * x - y).L2Norm(), (l * x).L2Norm(), kkt);
        }
        double[] alphas = s.AlphaMode == "manual" ? [s.RegularizationAlpha] : AlphaGrid;
        var fits = alphas.Select(Fit).ToArray();
        double[] criterion = s.AlphaMode switch { "gcv" => [.. fits.Select((f, k) => Gcv(a, l, f.X, f.Residual, alphas[k]))], "lcurve" => Curvature(fits.Select(f => (f.Residual, f.Norm)).ToArray()), _ => [double.NaN] };
        int chosen = s.AlphaMode switch
        {
            "gcv" => Enumerable.Range(0, alphas.Length).Where(k => double.IsFinite(criterion[k])).DefaultIfEmpty(0).MinBy(k => criterion[k]),
            "lcurve" => Enumerable.Range(0, alphas.Length).Where(k => double.IsFinite(criterion[k])).DefaultIfEmpty(0).MaxBy(k => criterion[k]),
            _ => 0
        };
        var (x, residual, norm, kkt) = fits[chosen];
        bool converged = kkt <= KktTolerance;
        return (new SignalFit
        {
            Distribution = x.ToArray(), Prediction = (a * x).ToArray(), Converged = converged, ExitReason = converged ? "converged" : "kkt_not_met",
            Alpha = alphas[chosen], ParameterName = $"α Tikhonov (orden {order}, {s.AlphaMode})", Iterations = alphas.Length,
            ApiDiagnostics = Diagnostics(s, new { alpha = alphas[chosen], order, residual, seminorm = norm, kkt })
        }, s.AlphaMode == "manual" ? [] : [.. alphas.Select((v, k) => new AlphaCandidate(v, fits[k].Residual, fits[k].Norm, criterion[k], k == chosen))]);
    }

    /// <summary>Relative KKT violation (‖·‖ of [K; √α L] and [y; 0]) under which a Tikhonov solve counts as converged.</summary>
    public const double KktTolerance = 1e-8;

    /// <summary>GCV(α) = m‖r‖² / (m − tr H)², H = K_P (K_PᵀK_P + α L_PᵀL_P)⁺ K_Pᵀ on the positive set P.</summary>
    static double Gcv(Matrix<double> a, Matrix<double> l, Vector<double> x, double residual, double alpha)
    {
        int[] p = [.. Enumerable.Range(0, x.Count).Where(j => x[j] > 0)];
        double trace = 0;
        if (p.Length > 0)
        {
            var ap = Matrix<double>.Build.DenseOfColumnVectors(p.Select(a.Column)); var lp = Matrix<double>.Build.DenseOfColumnVectors(p.Select(l.Column));
            var gram = ap.TransposeThisAndMultiply(ap);
            trace = ((gram + lp.TransposeThisAndMultiply(lp) * alpha).PseudoInverse() * gram).Trace();
        }
        double dof = a.RowCount - trace;
        return dof > 1e-12 ? a.RowCount * residual * residual / (dof * dof) : double.NaN;
    }

    /// <summary>
    /// L-curve corner criterion: with ln ‖r‖ and ln ‖Lx‖ each scaled to [0, 1] over the candidates, the distance of each point below
    /// the chord joining the first and last candidates (towards the origin); the corner is the maximum. Unlike a local curvature it
    /// is not dominated by nearly coincident points at the flat ends.
    /// </summary>
    static double[] Curvature((double Residual, double Norm)[] points)
    {
        double[] x = [.. points.Select(v => Math.Log(Math.Max(v.Residual, 1e-300)))], y = [.. points.Select(v => Math.Log(Math.Max(v.Norm, 1e-300)))];
        static double[] Unit(double[] v) { double lo = v.Min(), span = v.Max() - lo; return [.. v.Select(e => span > 0 ? (e - lo) / span : 0)]; }
        x = Unit(x); y = Unit(y);
        double dx = x[^1] - x[0], dy = y[^1] - y[0], length = Math.Sqrt(dx * dx + dy * dy);
        return [.. x.Select((_, k) => length > 0 ? ((x[k] - x[0]) * dy - (y[k] - y[0]) * dx) / length : double.NaN)];
    }

    /// <summary>Solver figures recorded for the "api" engine; null for "native".</summary>
    static JsonElement? Diagnostics(AnalysisSettings s, object figures) => s.InversionEngine == "api"
        ? JsonSerializer.SerializeToElement(new { engine = s.InversionEngine, method = s.InversionMethod, figures }, PrimeJson.Options) : null;

    public sealed class Result
    {
        public string Engine { get; init; } = "";
        public IReadOnlyList<SignalFit> Fits { get; init; } = [];
        /// <summary>α candidates per signal (empty when AlphaMode is "manual").</summary>
        public IReadOnlyList<AlphaCandidate[]> Search { get; init; } = [];
    }

    public sealed class SignalFit
    {
        public double[] Distribution { get; init; } = [];
        public double[] Prediction { get; init; } = [];
        public bool Converged { get; init; }
        public string ExitReason { get; init; } = "";
        /// <summary>Selected regularisation parameter; NaN when not applicable.</summary>
        public double Alpha { get; init; } = double.NaN;
        public string ParameterName { get; init; } = "";
        public int Iterations { get; init; }
        public JsonElement? ApiDiagnostics { get; init; }
    }
}
