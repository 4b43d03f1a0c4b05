using MathNet.Numerics.LinearAlgebra;
using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class NnlsTests
{
    [Fact]
    public void ActiveSetSolutionIsNonNegativeAndOptimal()
    {
        // Least squares alone would give x = (2, -1); with x ≥ 0 the optimum is x = (0.5, 0) here.
        var a = Matrix<double>.Build.DenseOfArray(new double[,] { { 1, 1 }, { 0, 1 }, { 1, 2 } });
        var x = Nnls.Solve(a, Vector<double>.Build.Dense([1, -1, 0]));
        Assert.Equal(0.5, x[0], 10); Assert.Equal(0, x[1], 10);
        var exact = Nnls.Solve(a, a * Vector<double>.Build.Dense([0.3, 0.7]));
        Assert.Equal(0.3, exact[0], 10); Assert.Equal(0.7, exact[1], 10);
    }
}
