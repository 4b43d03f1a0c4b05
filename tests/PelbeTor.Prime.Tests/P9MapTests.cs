using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class P9MapTests
{
    [Fact]
    public void SourceFingerprintFollowsTheInversionAndCorrectionOnlyAndBindsFamilyRevisions()
    {
        var map = new DosyMapResult { Ppm = [1, 2], WidthPpm = [1, 1], BValuesSi = [0, 1e9], MeasuredD = [0.5, 1], Weights = [1, 2, 3, 4],
            Excluded = [false, false], InputManifestSha256 = new string('A', 64), SolverStatus = "converged", ElapsedSeconds = 1 };
        string fingerprint = FamilyMapCalibration.SourceFingerprint(map);
        var copy = PrimeJson.Clone(map); copy.ElapsedSeconds = 9; copy.SolverDetails = "{\"log\":1}";
        Assert.Equal(fingerprint, FamilyMapCalibration.SourceFingerprint(copy));
        copy.ReferenceFactor = 1.1;
        Assert.NotEqual(fingerprint, FamilyMapCalibration.SourceFingerprint(copy));
        copy = PrimeJson.Clone(map); copy.Weights[3] = 5;
        Assert.NotEqual(fingerprint, FamilyMapCalibration.SourceFingerprint(copy));
        var revision = new FamilyMapCalibrationRevision { Id = Guid.NewGuid(), Family = "PS", StudyFingerprint = new string('B', 64), SourceFingerprint = fingerprint,
            Slope = -1.8, Intercept = 9, MinimumMassDa = 500, MaximumMassDa = 1e6, Evidence = "Reviewed PS standards" };
        FamilyMapCalibration.ValidateCollection([PrimeJson.Clone(revision)]);
        Assert.Contains(fingerprint, FamilyMapCalibration.Describe(revision, "en"));
    }
}
