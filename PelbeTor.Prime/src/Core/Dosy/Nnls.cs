using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// Non-negative least squares, min ‖A·x − b‖ with x ≥ 0, by the active-set method of Lawson and Hanson
/// (Solving Least Squares Problems, 1974, ch. 23). Deterministic: ties go to the lowest index.
/// </summary>
public static class Nnls
{
    public static double[] Solve(Matrix<double> a, Vector<double> b, int maxIterations = 0, double tolerance = 1e-10)
    {
        int n = a.ColumnCount; var x = Vector<double>.Build.Dense(n); var passive = new bool[n]; var rejected = new bool[n];
        var at = a.Transpose(); double scale = Math.Max(1, a.Enumerate().Max(Math.Abs) * b.Enumerate().Max(Math.Abs));
        if (maxIterations <= 0) maxIterations = 3 * n + 30;
        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            var w = at * (b - a * x); int best = -1;
            for (int j = 0; j < n; j++) if (!passive[j] && !rejected[j] && w[j] > tolerance * scale && (best < 0 || w[j] > w[best])) best = j;
            if (best < 0) break;
            passive[best] = true;
            for (bool entering = true; ; entering = false)
            {
                var set = Enumerable.Range(0, n).Where(j => passive[j]).ToArray();
                var z = Vector<double>.Build.Dense(n);
                var solved = Matrix<double>.Build.DenseOfColumnVectors(set.Select(a.Column)).Solve(b);
                for (int k = 0; k < set.Length; k++) z[set[k]] = solved[k];
                // An entering column whose own value is not positive is set aside until x moves (their Fortran NNLS does the same),
                // otherwise a degenerate column re-enters forever.
                if (entering && z[best] <= 0) { passive[best] = false; rejected[best] = true; break; }
                Array.Clear(rejected);
                if (set.All(j => z[j] > 0)) { x = z; break; }
                double step = set.Where(j => z[j] <= 0).Min(j => x[j] - z[j] > 0 ? x[j] / (x[j] - z[j]) : 0);
                x += step * (z - x);
                foreach (var j in set) if (x[j] <= tolerance * Math.Max(1, x.AbsoluteMaximum())) { x[j] = 0; passive[j] = false; }
            }
        }
        return x.ToArray();
    }
}
