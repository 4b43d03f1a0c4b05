/*
 * Checks the provenance of DOSY maps. Maps from two synthetic Bruker ramps are averaged, with both
 * experiment lists recorded and each cell equal to the mean of the source weights. The source
 * fingerprint of a map must follow its weights and reference factor but not its run time or solver
 * log, and a family calibration revision binds to it.
 */
using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class MapProvenanceTests
{
    [Fact]
    public async Task BatchMapsOfTwoWrittenRampsAverageWithBothSourcesRecorded()
    {
        string root = BrukerRamp.TempRoot();
        try
        {
            // Two ramps of eight gradients each, written as experiments 10 to 17 and 20 to 27
            // under one root.
            BrukerRamp.Write(root, 10, BrukerRamp.Gradients(8), noise: .001);
            BrukerRamp.Write(root, 20, BrukerRamp.Gradients(8), noise: .001);
            // One template imported from the first ramp serves both batches; each batch call is
            // given its own experiment list.
            var template = PrimeImport.Bruker(root, "10:17", 1, 4, null, default);
            var options = new PrimeMapOptions();
            var first = await PrimeRampMapBatch.CalculateAsync(template, options, "10:17", true, null, default);
            var second = await PrimeRampMapBatch.CalculateAsync(template, options, "20:27", true, null, default);
            var average = RampMapAverage.Calculate([first, second]);
            // Each source ramp is recorded as its expanded, comma-separated experiment numbers.
            Assert.Equal(["10,11,12,13,14,15,16,17", "20,21,22,23,24,25,26,27"], PrimeCapturedAverageReportBinding.RampIds(average));
            PrimeCapturedAverageReportBinding.Verify(average, template, ["10:17", "20:27"]);
            int n = average.Axis.Length, bin = average.Ppm.Length / 2;
            // Weights are stored row by row per ppm bin, so cell (bin, 3) sits at bin * n + 3,
            // where n is the axis length; the averaged cell must equal the plain mean of the two
            // maps to 12 digits.
            Assert.Equal((first.Map.Weights[bin * n + 3] + second.Map.Weights[bin * n + 3]) / 2, average.Grid[bin][3], 12);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void SourceFingerprintFollowsTheInversionAndCorrectionOnlyAndBindsFamilyRevisions()
    {
        var map = new DosyMapResult { Ppm = [1, 2], WidthPpm = [1, 1], BValuesSi = [0, 1e9], MeasuredD = [0.5, 1], Weights = [1, 2, 3, 4],
            Excluded = [false, false], InputManifestSha256 = new string('A', 64), SolverStatus = "converged", ElapsedSeconds = 1 };
        string fingerprint = FamilyMapCalibration.SourceFingerprint(map);
        var copy = PrimeJson.Clone(map); copy.ElapsedSeconds = 9; copy.SolverDetails = "{\"log\":1}";
        // Changing the elapsed time and solver details leaves the fingerprint as it was, while the
        // reference factor and a single weight each change it.
        Assert.Equal(fingerprint, FamilyMapCalibration.SourceFingerprint(copy));
        copy.ReferenceFactor = 1.1;
        Assert.NotEqual(fingerprint, FamilyMapCalibration.SourceFingerprint(copy));
        copy = PrimeJson.Clone(map); copy.Weights[3] = 5;
        Assert.NotEqual(fingerprint, FamilyMapCalibration.SourceFingerprint(copy));
        // The revision refers to the map only through its source fingerprint; ValidateCollection
        // must accept it, and the English description must show that fingerprint.
        var revision = new FamilyMapCalibrationRevision { Id = Guid.NewGuid(), Family = "PS", StudyFingerprint = new string('B', 64), SourceFingerprint = fingerprint,
            Slope = -1.8, Intercept = 9, MinimumMassDa = 500, MaximumMassDa = 1e6, Evidence = "Reviewed PS standards" };
        FamilyMapCalibration.ValidateCollection([PrimeJson.Clone(revision)]);
        Assert.Contains(fingerprint, FamilyMapCalibration.Describe(revision, "en"));
    }
}
