using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>
/// The projection and its geometry: log10 coordinates, log widths, observed density, the active rows' densities and the ppm blocks whose
/// spread gives the standard error of the one-standard-error rule (Breiman, Friedman, Olshen &amp; Stone 1984, Classification and
/// Regression Trees, §3.4.3; Hastie, Tibshirani &amp; Friedman 2009, The Elements of Statistical Learning, §7.10).
/// </summary>
internal sealed class ProjectionGrid
{
    /// <summary>Contiguous ppm blocks of the signal rows.</summary>
    public const int Blocks = 8;
    public readonly DosyMapResult Raw; public readonly DosyFieldDisplay Display;
    public readonly double[] L, W, O; public readonly int[] Bins, Rows; public readonly double[][] BlockCurves;
    public readonly int N; public readonly double Lmin, Lmax, SigmaMin, SigmaMax;

    public ProjectionGrid(DosyMapResult raw, double[] axis, DosyFieldDisplay display)
    {
        Raw = raw; Display = display; N = axis.Length;
        W = DosyGaussianField.LogWidths(axis); L = Array.ConvertAll(axis, q => double.IsFinite(q) && q > 0 ? Math.Log10(q) : double.NaN);
        Bins = [.. Enumerable.Range(0, N).Where(i => W[i] > 0)];
        O = Array.ConvertAll(display.Projection, v => Math.Max(0, v));
        Lmin = Bins.Length == 0 ? 0 : Bins.Min(i => L[i]); Lmax = Bins.Length == 0 ? 0 : Bins.Max(i => L[i]);
        SigmaMin = Bins.Length == 0 ? 1 : .25 * Bins.Min(i => W[i]); SigmaMax = Math.Max(SigmaMin * 4, Lmax - Lmin);
        Rows = [.. Enumerable.Range(0, raw.Ppm.Length).Where(r => !DosyGaussianField.Excluded(raw, r) && Bins.Sum(i => W[i] * display.Density[r * N + i]) > 0)];
        int k = Math.Min(Blocks, Rows.Length);
        BlockCurves = [.. Enumerable.Range(0, k).Select(b =>
        {
            var curve = new double[N];
            for (int j = b * Rows.Length / k; j < (b + 1) * Rows.Length / k; j++)
                foreach (int i in Bins) curve[i] += display.Density[Rows[j] * N + i] * raw.WidthPpm[Rows[j]];
            return curve;
        })];
    }

    public double Area(double[] curve) => Bins.Sum(i => W[i] * curve[i]);
    public int Nearest(double log) => Bins.OrderBy(i => Math.Abs(L[i] - log)).ThenBy(i => i).First();

    public double[] Curve(IEnumerable<Term> terms)
    {
        var c = new double[N];
        foreach (var t in terms) foreach (int i in Bins) c[i] += t.At(L[i]);
        return c;
    }

    /// <summary>Non-negative amplitudes of the shapes that best give target on bins (weights W), by Lawson–Hanson NNLS on scaled data.</summary>
    public double[] Amplitudes(double[][] shapes, Func<int, double> target, int[] bins)
    {
        double scale = bins.Max(i => Math.Abs(target(i)));
        if (!(scale > 0) || shapes.Length == 0) return new double[shapes.Length];
        var a = Matrix<double>.Build.Dense(bins.Length, shapes.Length, (r, j) => Math.Sqrt(W[bins[r]]) * shapes[j][bins[r]]);
        double top = a.Enumerate().Max(Math.Abs); if (!(top > 0)) return new double[shapes.Length];
        var x = Nnls.Solve(a / top, Vector<double>.Build.Dense(bins.Length, r => Math.Sqrt(W[bins[r]]) * target(bins[r]) / scale));
        return Array.ConvertAll(x, v => v * scale / top);
    }

    /// <summary>Mean and standard error over the ppm blocks of the relative squared error when each block is a non-negative mix of the shapes.</summary>
    public (double Mean, double Se) BlockError(double[][] shapes, int[] bins)
    {
        double norm = bins.Sum(i => W[i] * O[i] * O[i]);
        if (BlockCurves.Length == 0 || !(norm > 0)) return (0, 0);
        var e = BlockCurves.Select(b =>
        {
            var x = Amplitudes(shapes, i => b[i], bins);
            return bins.Sum(i => { double d = b[i] - shapes.Select((s, j) => x[j] * s[i]).Sum(); return W[i] * d * d; }) / norm;
        }).ToArray();
        double mean = e.Average(), sd = e.Length > 1 ? Math.Sqrt(e.Sum(v => (v - mean) * (v - mean)) / (e.Length - 1)) : 0;
        return (mean, sd / Math.Sqrt(e.Length));
    }

    /// <summary>A new term at the largest positive residual of target − model on bins; σ from its half width at half maximum.</summary>
    public Term? Seed(double[] target, double[] model, int[] bins)
    {
        double[] r = [.. bins.Select(i => target[i] - model[i])];
        int best = 0; for (int k = 1; k < r.Length; k++) if (r[k] > r[best]) best = k;
        if (r.Length == 0 || !(r[best] > 1e-9 * bins.Max(i => target[i]))) return null;
        int lo = best, hi = best;
        while (lo > 0 && r[lo - 1] >= r[best] / 2) lo--;
        while (hi + 1 < r.Length && r[hi + 1] >= r[best] / 2) hi++;
        double half = (Math.Abs(L[bins[hi]] - L[bins[lo]]) + W[bins[best]]) / 2;
        return new Term(r[best], L[bins[best]], Math.Clamp(half / Math.Sqrt(2 * Math.Log(2)), SigmaMin * 1.01, SigmaMax * .99));
    }

    /// <summary>Bounded Levenberg–Marquardt fit of a sum of log10 Gaussians to target on bins (weights W), from the given start.</summary>
    public Term[] Fit(double[] target, Term[] start, int[] bins)
    {
        double scale = bins.Max(i => target[i]); int m = start.Length;
        if (!(scale > 0) || m == 0) return start;
        var x = Vector<double>.Build.Dense([.. bins.Select(i => L[i])]);
        var y = Vector<double>.Build.Dense([.. bins.Select(i => target[i] / scale)]);
        var w = Vector<double>.Build.Dense([.. bins.Select(i => W[i])]);
        double margin = (Lmax - Lmin) / 2 + SigmaMin;
        var lower = Vector<double>.Build.Dense(3 * m, k => k % 3 == 0 ? 0 : k % 3 == 1 ? Lmin - margin : SigmaMin);
        var upper = Vector<double>.Build.Dense(3 * m, k => k % 3 == 0 ? 10 : k % 3 == 1 ? Lmax + margin : SigmaMax);
        var p0 = Vector<double>.Build.Dense(3 * m, k =>
        {
            var t = start[k / 3]; double v = k % 3 == 0 ? t.A / scale : k % 3 == 1 ? t.Mu : t.Sigma;
            double pad = (upper[k] - lower[k]) * 1e-3; return Math.Clamp(v, lower[k] + pad, upper[k] - pad);
        });
        var model = ObjectiveFunction.NonlinearModel(
            (p, q) => Vector<double>.Build.Dense(q.Count, i => Enumerable.Range(0, m).Sum(j => new Term(p[3 * j], p[3 * j + 1], p[3 * j + 2]).At(q[i]))),
            (p, q) => Matrix<double>.Build.Dense(q.Count, 3 * m, (i, k) =>
            {
                int j = k / 3; double s = p[3 * j + 2], z = (q[i] - p[3 * j + 1]) / s, g = Math.Exp(-.5 * z * z);
                return k % 3 == 0 ? g : k % 3 == 1 ? p[3 * j] * g * z / s : p[3 * j] * g * z * z / s;
            }), x, y, w);
        Vector<double> best;
        try { best = new LevenbergMarquardtMinimizer(maximumIterations: 400).FindMinimum(model, p0, lower, upper).MinimizingPoint; }
        catch (MathNet.Numerics.Optimization.MaximumIterationsException) { best = p0; }
        catch (MathNet.Numerics.NonConvergenceException) { best = p0; }
        return [.. Enumerable.Range(0, m).Select(j => new Term(best[3 * j] * scale, best[3 * j + 1], best[3 * j + 2]))];
    }

    /// <summary>Indices (into Bins) of the projection's maxima whose topographic prominence is at least fraction × maximum, with their prominence.</summary>
    public List<(int Peak, double Prominence)> Modes(double fraction)
    {
        double[] y = [.. Bins.Select(i => O[i])]; double top = y.DefaultIfEmpty(0).Max(); var found = new List<(int, double)>();
        for (int k = 0; k < y.Length; k++)
        {
            if (!(y[k] > 0) || k > 0 && y[k - 1] >= y[k] || k + 1 < y.Length && y[k + 1] > y[k]) continue;
            double left = y[k], right = y[k];
            int a = k - 1; for (; a >= 0 && y[a] <= y[k]; a--) left = Math.Min(left, y[a]);
            if (a < 0) left = Math.Min(left, 0);
            int b = k + 1; for (; b < y.Length && y[b] <= y[k]; b++) right = Math.Min(right, y[b]);
            if (b >= y.Length) right = Math.Min(right, 0);
            double prominence = y[k] - Math.Max(left, right);
            if (prominence >= fraction * top) found.Add((k, prominence));
        }
        return found;
    }
}

/// <summary>A · exp(−½((log10 q − Mu)/Sigma)²).</summary>
internal readonly record struct Term(double A, double Mu, double Sigma)
{
    public double At(double log) { double z = (log - Mu) / Sigma; return A * Math.Exp(-.5 * z * z); }
}
