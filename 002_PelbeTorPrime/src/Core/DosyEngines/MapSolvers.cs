using System.Runtime.InteropServices;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Providers.LinearAlgebra;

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
        // The managed provider keeps the arithmetic identical on every machine (archived maps are replayed by hash).
        Control.UseManaged();
        return $"{RuntimeInformation.FrameworkDescription}; {RuntimeInformation.ProcessArchitecture}; MathNet {LinearAlgebraControl.Provider}";
    });

    public static string Runtime => runtime.Value;
}

/// <summary>"train-per-bin": TRAIn (Xu &amp; Zhang 2014) non-negative inversion of each column with shared signed max-abs scaling.</summary>
public static class DosyNativeTrain
{
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException("P5");
}

/// <summary>"mf-nnls256": joint matrix factorisation Y ≈ K·A·S over the selected columns (A ≥ 0), seeded restarts.</summary>
public static class DosyNativeMf
{
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException("P5");
}

/// <summary>"train-mf-historical": historical TRAIn-MF protocol on the MF core.</summary>
public static class DosyNativeHistorical
{
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException("P5");
}

/// <summary>"silt-dosy" / "silt-original": joint inversion of at least two columns.</summary>
public static class DosyNativeSilt
{
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException("P5");
}

/// <summary>"rai-s" / "dome-s": discrete multi-exponential support fit of a block of limited-attenuation columns.</summary>
public static class DosyNativeSupport
{
    /// <summary>Fit on the map axis; Accepted per column; Rates in m²/s shared by the block; Amplitudes[rate][column].</summary>
    public sealed record Output(DosyNativeFit Fit, bool[] Accepted, double[] Rates, double[][] Amplitudes);

    public static Output Solve(Matrix<double> y, double[] bSi, double[] ppm, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException("P5");
}

/// <summary>Explicit grid recipe (DosyOptions.ApiGridSettings) run per column through NativeInversion ("shared-signed-grid-map-v1").</summary>
public static class DosyGridApiAdapter
{
    /// <param name="kernelRows">Forward-model kernel on dSi (rows × bins), or null for exp(−b·D).</param>
    public static DosyNativeFit Solve(Matrix<double> y, double[] bSi, double[] dSi, DosyOptions solver, IProgress<string>? progress, CancellationToken ct, double[][]? kernelRows)
        => throw new NotImplementedException("P5");
}

/// <summary>One candidate of a regularisation-parameter search (NativeInversion.Solve result, RegionDistribution.AlphaSearch).</summary>
public sealed record AlphaCandidate(double Alpha, double ResidualNorm, double SolutionNorm, double Criterion, bool Selected);
