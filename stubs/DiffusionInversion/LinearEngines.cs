// A small working replacement for the outside DiffusionInversion library (DiffusionInversion.dll),
// which no package registry serves. It holds only the members Prime calls (ResearchKernel.cs):
// LinearEngines.Fit with LinearOptions, engine "flint_fista" (non-negative FISTA with Tikhonov).
// The original parameter names of LinearOptions are not known; the names below describe the values Prime passes.
using MathNet.Numerics.LinearAlgebra;

namespace DiffusionInversion;

/// <summary>Options of a linear inversion Y ≈ K·X (X ≥ 0 when <see cref="NonNegative"/>).</summary>
public sealed record LinearOptions(
    string Engine,
    double Alpha,
    int MaxIterations,
    double Tolerance,
    int RegularizationOrder,
    int Restarts,
    int MinimumIterations,
    int Seed,
    double[,]? InitialCoefficients,
    bool NonNegative,
    double Scale,
    double StepTolerance);

/// <summary>Result of <see cref="LinearEngines.Fit"/>: coefficients are axis × observation column.</summary>
public sealed record LinearFitResult(double[,] Coefficients, bool Converged, int Iterations, double Objective);

public static class LinearEngines
{
    /// <summary>Solves every column of <paramref name="y"/> (rows × columns) against kernel <paramref name="k"/> (rows × axis).</summary>
    /// <remarks>
    /// "flint_fista": FISTA (Beck &amp; Teboulle 2009) on ½‖KX − Y/Scale‖² + ½·Alpha·‖LX‖² with L the difference operator of
    /// RegularizationOrder (0–2), projected onto X ≥ 0 when NonNegative; step 1/Lipschitz from the largest eigenvalue of KᵀK + Alpha·LᵀL.
    /// The momentum restarts (at most Restarts times) when the objective rises; at MinimumIterations it stops when the relative
    /// projected-gradient (KKT) residual ≤ Tolerance or the relative step ≤ StepTolerance. FISTA on a near-flat exp(−b·D) kernel is
    /// ill-conditioned (thousands of iterations), so from there on each iteration is one step of the primal active-set method for
    /// this convex quadratic (Nocedal &amp; Wright, Numerical Optimization, 2006, §16.5) per column, from FISTA's support: the exact
    /// minimiser on the free set, cut back where a coefficient would turn negative (it leaves the set), else the coordinate with the
    /// most negative gradient joins; it has converged when no gradient outside the set is below −Tolerance·‖Kᵀy‖. Deterministic: Seed draws nothing.
    /// </remarks>
    public static LinearFitResult Fit(double[,] k, double[,] y, LinearOptions options)
    {
        int rows = k.GetLength(0), n = k.GetLength(1), columns = y.GetLength(1), order = options.RegularizationOrder;
        if (options.Engine != "flint_fista") throw new NotSupportedException("Motor lineal no disponible: " + options.Engine);
        if (rows < 1 || n < 1 || columns < 1 || y.GetLength(0) != rows || k.Cast<double>().Concat(y.Cast<double>()).Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Kernel y observaciones incompatibles o no finitos.");
        if (!double.IsFinite(options.Alpha) || options.Alpha < 0 || order is < 0 or > 2 || order >= n || options.MaxIterations < 1 || options.MinimumIterations < 0
            || options.Restarts < 0 || !(options.Tolerance >= 0) || !(options.StepTolerance >= 0) || !double.IsFinite(options.Scale) || options.Scale <= 0
            || options.InitialCoefficients is { } start && (start.GetLength(0) != n || start.GetLength(1) != columns))
            throw new ArgumentException("Opciones de inversión lineal no válidas.");
        var kk = Matrix<double>.Build.DenseOfArray(k); var yy = Matrix<double>.Build.DenseOfArray(y) / options.Scale;
        var l = Matrix<double>.Build.Dense(n - order, n, (i, j) => j < i || j > i + order ? 0 : order switch { 0 => 1, 1 => j == i ? -1 : 1, _ => j == i + 1 ? -2 : 1 });
        var hessian = kk.TransposeThisAndMultiply(kk) + l.TransposeThisAndMultiply(l) * options.Alpha;
        double lipschitz = hessian.Evd(Symmetricity.Symmetric).EigenValues.Max(v => v.Real);
        var kty = kk.TransposeThisAndMultiply(yy);
        Matrix<double> Project(Matrix<double> m) => options.NonNegative ? m.Map(v => Math.Max(0, v)) : m;
        Matrix<double> Gradient(Matrix<double> x) => hessian * x - kty;
        double Objective(Matrix<double> x) => .5 * Math.Pow((kk * x - yy).FrobeniusNorm(), 2) + .5 * options.Alpha * Math.Pow((l * x).FrobeniusNorm(), 2);
        // KKT residual: the projected-gradient map ‖x − P(x − ∇f)‖, relative to ‖Kᵀy‖.
        double Kkt(Matrix<double> x) => (x - Project(x - Gradient(x))).FrobeniusNorm() / Math.Max(1e-300, kty.FrobeniusNorm());
        var x = options.InitialCoefficients is { } initial ? Project(Matrix<double>.Build.DenseOfArray(initial) / options.Scale) : Matrix<double>.Build.Dense(n, columns);
        if (!(lipschitz > 0)) return new LinearFitResult((x * options.Scale).ToArray(), true, 0, Objective(x));
        var z = x; double t = 1, objective = Objective(x); int restarts = 0, iteration = 0; bool converged = false;
        bool[,]? free = null; var finished = new bool[columns];
        bool ActiveSetStep(int c)
        {
            int[] set = Enumerable.Range(0, n).Where(i => free![i, c]).ToArray();
            var face = new double[n];
            if (set.Length > 0)
            {
                var solved = Matrix<double>.Build.Dense(set.Length, set.Length, (a, b) => hessian[set[a], set[b]]).Svd().Solve(Vector<double>.Build.Dense(set.Length, a => kty[set[a], c]));
                for (int a = 0; a < set.Length; a++) face[set[a]] = solved[a];
            }
            int[] blocked = options.NonNegative ? set.Where(i => face[i] <= 0).ToArray() : [];
            if (blocked.Length > 0)
            {
                int leaving = blocked.MinBy(i => x[i, c] / (x[i, c] - face[i]));
                double s = x[leaving, c] / (x[leaving, c] - face[leaving]);
                for (int i = 0; i < n; i++) x[i, c] = Math.Max(0, x[i, c] + s * (face[i] - x[i, c]));
                x[leaving, c] = 0;
                for (int i = 0; i < n; i++) free![i, c] = x[i, c] > 0;
                return false;
            }
            for (int i = 0; i < n; i++) x[i, c] = face[i];
            var gradient = hessian * x.Column(c) - kty.Column(c);
            int entering = -1;
            for (int i = 0; i < n; i++) if (!free![i, c] && (entering < 0 || gradient[i] < gradient[entering])) entering = i;
            if (entering < 0 || gradient[entering] >= -options.Tolerance * kty.FrobeniusNorm()) return true;
            free![entering, c] = true;
            return false;
        }
        while (iteration < options.MaxIterations)
        {
            iteration++;
            if (iteration > Math.Max(1, options.MinimumIterations))
            {
                if (free is null) { free = new bool[n, columns]; for (int i = 0; i < n; i++) for (int c = 0; c < columns; c++) free[i, c] = !options.NonNegative || x[i, c] > 0; }
                for (int c = 0; c < columns; c++) if (!finished[c]) finished[c] = ActiveSetStep(c);
                objective = Objective(x);
                if (finished.All(f => f)) { converged = true; break; }
                continue;
            }
            var next = Project(z - Gradient(z) / lipschitz);
            double value = Objective(next), step = (next - x).FrobeniusNorm() / Math.Max(1, next.FrobeniusNorm());
            if (value > objective && restarts < options.Restarts) { restarts++; t = 1; z = x; continue; }
            double tNext = (1 + Math.Sqrt(1 + 4 * t * t)) / 2;
            z = next + (next - x) * ((t - 1) / tNext);
            x = next; t = tNext; objective = value;
            if (iteration >= options.MinimumIterations && (Kkt(x) <= options.Tolerance || step <= options.StepTolerance)) { converged = true; break; }
        }
        return new LinearFitResult((x * options.Scale).ToArray(), converged, iteration, objective * options.Scale * options.Scale);
    }
}
