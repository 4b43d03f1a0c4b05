/*
 * Runs a regularised linear inversion on a kernel and observations supplied by the caller, and
 * refuses to run unless every field passes a fixed set of checks. Solve checks the schema, the
 * review flag, minimum text lengths, hash length, array shapes and finiteness. It then copies the
 * arrays into dense matrices, fits them with the flint_fista engine, and returns an anonymous
 * object with one distribution per observation column plus convergence data. Cancellation is
 * checked only before and after the fit.
 */
using System;
using System.Linq;
using System.Threading;

namespace PelbeTor.Prime;

/// <summary>
/// Reconstrucción espectral de kernel SUMINISTRADO. No deduce un kernel SPEN/ultrafast desde un RF.
/// </summary>
public sealed class ResearchKernel
{
    /// <summary>
    /// Solve rejects any other schema value, so a change here also needs the check in Solve to
    /// change.
    /// </summary>
    public string Schema { get; set; } = "pelbetor.prime.research-kernel.v1";
    public AcquisitionKind Kind { get; set; } = AcquisitionKind.ExperimentalUltrafastDosy;
    public string SequenceSource { get; set; } = "";
    public string DataSourceSha256 { get; set; } = "";
    public string CoherencePathway { get; set; } = "";
    public string AxisUnits { get; set; } = "";
    public double[] Axis { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Kernel row i pairs with observation row i, and every kernel row must have one value per Axis
    /// point.
    /// </summary>
    public double[][] Kernel { get; set; } = Array.Empty<double[]>();
    public double[][] Observations { get; set; } = Array.Empty<double[]>();
    public string WhiteningEvidence { get; set; } = "";
    public bool ExpertReviewed { get; set; }

    public object Solve(CancellationToken ct)
    {
        // The short-circuit order matters here. Kernel.Length ≥ 3 and the equal row counts ensure
        // Observations[0] exists before it is indexed. Text minima count trimmed characters, and
        // the hash is checked only for length 64, not content.
        if (Schema != "pelbetor.prime.research-kernel.v1" ||
            !ExpertReviewed ||
            SequenceSource.Trim().Length < 15 ||
            CoherencePathway.Trim().Length < 10 ||
            WhiteningEvidence.Trim().Length < 10 ||
            DataSourceSha256.Length != 64 ||
            string.IsNullOrWhiteSpace(AxisUnits) ||
            Axis.Length < 2 ||
            Axis.Any(v => !double.IsFinite(v)) ||
            Kernel.Length < 3 ||
            Observations.Length != Kernel.Length ||
            Kernel.Any(r => r.Length != Axis.Length) ||
            Observations.Any(r => r.Length != Observations[0].Length) ||
            Observations[0].Length < 1 ||
            Kernel.SelectMany(r => r).Concat(Observations.SelectMany(r => r)).Any(v => !double.IsFinite(v)))
            throw new System.IO.InvalidDataException("I+D: requiere kernel REAL revisado, datos, unidades, secuencia, coherencia RF, huella y tratamiento explícito del ruido. No se inventa una reconstrucción ultrafast.");
        ct.ThrowIfCancellationRequested();
        // K has Kernel.Length × Axis.Length entries and Y has row count × column count, so 16 rows
        // with a 40-point axis and 3 columns give 16×40 and 16×3.
        MathNet.Numerics.LinearAlgebra.Double.DenseMatrix K =
            MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(Kernel.Length, Axis.Length, (i, j) => Kernel[i][j]),
            Y = MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(Observations.Length, Observations[0].Length, (i, j) => Observations[i][j]);
        var fit = DiffusionInversion.LinearEngines.Fit(K.ToArray(), Y.ToArray(), new DiffusionInversion.LinearOptions("flint_fista", 1e-3, 500, 1e-8, 1, 8, 15, 0, null, true, 1, 1e-5));
        // The fit does not receive the token, so it runs to completion, and a cancellation seen
        // here discards its result.
        ct.ThrowIfCancellationRequested();
        // Distributions transposes the coefficients: for each column j of Y it gathers
        // fit.Coefficients[i, j] across the Axis points, so each array lines up with Axis.
        return new
        {
            Schema = "pelbetor.prime.research-result.v1", Kind, SequenceSource, DataSourceSha256, AxisUnits, Axis,
            Distributions = Enumerable.Range(0, Y.ColumnCount).Select(j => Enumerable.Range(0, Axis.Length).Select(i => fit.Coefficients[i, j]).ToArray()).ToArray(),
            fit.Converged, fit.Iterations, fit.Objective,
            Caveat = "Inversión de un kernel suministrado. NO valida la secuencia ni implementa por sí sola reconstrucción SPEN/ultrafast."
        };
    }
}
