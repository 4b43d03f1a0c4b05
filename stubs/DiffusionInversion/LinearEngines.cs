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
    /// The momentum restarts (at most Restarts times) when the objective rises; after MinimumIterations it stops when the relative
    /// projected-gradient (KKT) residual ≤ Tolerance or the relative step ≤ StepTolerance. Deterministic: Seed draws nothing.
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
        while (iteration < options.MaxIterations)
        {
            iteration++;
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
