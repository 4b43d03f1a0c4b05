using System.Text.Json;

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
        CancellationToken ct, double[] bSi, double[][]? kernelRows = null) => throw new NotImplementedException("P4");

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
