using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public class P3ImportTests
{
    [Fact]
    public void Bruker_import_returns_the_rows_b_values_and_spectra_written()
    {
        string root = BrukerRamp.Write(BrukerRamp.TempRoot());
        var study = PrimeImport.Bruker(root, "10:25", 1, 1, null, CancellationToken.None);
        var g = BrukerRamp.Gradients();
        Assert.Equal(Enumerable.Range(10, 16), study.Rows.Select(r => r.Experiment));
        Assert.Equal(g.Select(BrukerRamp.TboB), study.BSi);
        Assert.All(study.Rows, r => Assert.Equal(("stebpgp1s1d", "1H", "CDCl3", .1, 298.0), (r.Sequence, r.Nucleus, r.Solvent, r.DeltaSeconds, r.TemperatureK)));
        Assert.Contains(NmrConstants.TboCalibrationId, study.EncodingEvidence);
        Assert.Equal(2048, study.Ppm.Length);
        Assert.Equal(10, study.Ppm[0]);
        Assert.Equal(10 - 12.0 * 2047 / 2048, study.Ppm[^1], 12);
        Assert.Equal(64, study.Inputs.Length);
        // NC_proc = 3: the stored integers times 8 give back the written amplitude, decaying as exp(−b·D).
        int tt = Array.IndexOf(study.Ppm, study.Ppm.MinBy(Math.Abs));
        for (int row = 0; row < 16; row++) Assert.Equal(1e6 * Math.Exp(-.5 * Math.Pow(study.Ppm[tt] / .01, 2) - study.BSi[row] * 1e-9), study.Spectra[row][tt], 4.0);
        Assert.Equal(1.0, Signals.Fit(study, 0, .03, new()).MeasuredD, 3);
    }
}
