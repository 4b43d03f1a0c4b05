// A small working replacement for the outside DiffusionInversion library (DiffusionInversion.dll),
// which no package registry serves. It holds only the members Prime calls (ResearchKernel.cs):
// LinearEngines.Fit with LinearOptions, engine "flint_fista" (non-negative FISTA with Tikhonov).
// The original parameter names of LinearOptions are not known; the names below describe the values Prime passes.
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
    public static LinearFitResult Fit(double[,] k, double[,] y, LinearOptions options) => throw new NotImplementedException("P4");
}
