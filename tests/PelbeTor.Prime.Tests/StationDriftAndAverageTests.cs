/*
 * Covers three separate areas. The first is routing the demo through
 * BeatrixPrimeStationOrchestrator, with a success, an engine failure and a blocked plan. The
 * second is drift analysis and alignment into a derived copy, with peak finding unchanged when BSi
 * is empty. The third is RampMapAverage, which averages compatible ramp maps and refuses
 * mismatched ones.
 */
using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class StationDriftAndAverageTests
{
    [Fact]
    public async Task RoutingTheDemoRunsTheStationAndOffersItsSessionToTheWorkspace()
    {
        var output = Directory.CreateTempSubdirectory("route-").FullName;
        try
        {
            var study = PrimeImport.Demo(); var options = new PrimeMapOptions();
            // The orchestrator takes a factory that returns the study and options. A successful
            // route writes an audit directory with an execution receipt and offers a saved session
            // to the map module.
            var routed = await new BeatrixPrimeStationOrchestrator(() => (study, options)).RouteAsync("map the demo", study.Rows, new DirectoryInfo(output), null, CancellationToken.None);
            Assert.True(routed.Approval.AdvisoryComplete, routed.Approval.Reason);
            Assert.Equal(BeatrixPrimeStationOrchestrator.ContextHash(study, options), routed.Context!.Sha256);
            Assert.Equal(Path.Combine(routed.AuditDirectory, "execution_receipt.json"), routed.StationPacket);
            string file = Path.Combine(routed.OutputDirectory, "session.prime.json");
            // The first next-module entry is "map:" followed by the offered session path.
            Assert.Equal("map:" + file, routed.NextModules[0]);
            var offered = await PrimeJson.ReadAsync<PrimeSession>(file);
            PrimeArchiveValidation.ValidateArchive(offered);
            // The offered file carries the same study fingerprint and solver status as the
            // in-memory embedding.
            Assert.Equal((study.Fingerprint, routed.Embedding!.Map!.Raw.SolverStatus), (offered.Study.Fingerprint, offered.Map!.Raw.SolverStatus));
        }
        finally { Directory.Delete(output, true); }
    }

    [Fact]
    public async Task RoutingTheDemoGivesANoGoWithItsReasonForABlockedPlanAndForAFailedRun()
    {
        var output = Directory.CreateTempSubdirectory("route-").FullName;
        try
        {
            var study = PrimeImport.Demo(); var options = new PrimeMapOptions();
            // The injected engine delegate throws. Routing still returns, with the exception
            // message as the no-go reason and the audit receipt still written.
            var failing = new BeatrixPrimeStationOrchestrator(() => (study, options), (_, _, _, _) => throw new InvalidOperationException("stand-in engine stopped"), (_, _, _) => { });
            var failed = await failing.RouteAsync("map the demo", study.Rows, new DirectoryInfo(output), null, CancellationToken.None);
            Assert.Equal((false, "stand-in engine stopped"), (failed.Approval.AdvisoryComplete, failed.Approval.Reason));
            Assert.Equal(BeatrixPrimeStationOrchestrator.ContextHash(study, options), failed.Context!.Sha256);
            Assert.Equal(Path.Combine(failed.AuditDirectory, "execution_receipt.json"), failed.StationPacket);
            Assert.True(failed.Embedding is null && failed.NextModules.Count == 0);

            // Works on a clone with another engine, so the shared options stay unchanged. This
            // plan is blocked before it runs, leaving no packet and no audit directory.
            var python = PrimeJson.Clone(options); python.Solver.Engine = "python";
            var blocked = await new BeatrixPrimeStationOrchestrator(() => (study, python)).RouteAsync("map the demo", study.Rows, new DirectoryInfo(output), null, CancellationToken.None);
            Assert.False(blocked.Approval.AdvisoryComplete);
            Assert.Contains("native", blocked.Approval.Reason);
            Assert.True(blocked.StationPacket is null && !Directory.Exists(blocked.AuditDirectory));

            // Passing the rows without the first one makes RouteAsync throw instead of returning a
            // no-go result.
            await Assert.ThrowsAsync<InvalidOperationException>(() => failing.RouteAsync("map the demo", study.Rows[1..], new DirectoryInfo(output), null, CancellationToken.None));
        }
        finally { Directory.Delete(output, true); }
    }

    [Fact]
    public void TheDemoDriftIsAuditedAndAlignedIntoADerivedCopyAndMaximaNeedNoEncoding()
    {
        var demo = PrimeImport.Demo();
        var audit = SpectralAlignment.Analyze(demo);
        Assert.True(audit.Proposed > 0);
        // Only regions with at least one applicable estimate are applied. The result records the
        // source fingerprint as DerivedFrom.
        var aligned = SpectralAlignment.Apply(demo, audit, [.. audit.Regions.Where(r => r.Estimates.Any(e => e.CanApply)).Select(r => r.Id)], true, "before and after compared", CancellationToken.None);
        Assert.Equal(demo.Fingerprint, aligned.DerivedFrom);
        // Clearing BSi on a clone must not change the detected peak positions or the local maximum
        // near 7.15 ppm.
        var unencoded = PrimeJson.Clone(demo); unencoded.BSi = [];
        Assert.Equal(Signals.Detect(demo).Select(p => p.Ppm), Signals.Detect(unencoded).Select(p => p.Ppm));
        Assert.Equal(Signals.LocalMaximum(demo, 7.15, .05).Ppm, Signals.LocalMaximum(unencoded, 7.15, .05).Ppm);
    }

    /// <summary>
    /// Two ppm columns, one spectrum row and two D values. The four weights fill the 2 × 2 grid
    /// that is averaged below.
    /// </summary>
    static RampMapSource Ramp(string id, string key, double[] axis, params double[] weights) => new()
    {
        Id = id, CompatibilityKey = key, Axis = axis,
        Map = new DosyMapResult { Ppm = [1.0, 2.0], WidthPpm = [.1, .1], Excluded = [false, false], BValuesSi = [0], Spectra = [[1, 1]], MeasuredD = [.5, 1.5], Weights = weights }
    };

    [Fact]
    public void RampAverageIsTheMeanOfCompatibleMapsAndRefusesAnotherScaleOrAxis()
    {
        double[] axis = [.5, 1.5];
        // The element-wise mean of 1, 2, 3, 4 and 3, 2, 1, 0 is 2 everywhere, and each of the two
        // maps gets weight 0.5.
        var average = RampMapAverage.Calculate([Ramp("1,2,3", "K", axis, 1, 2, 3, 4), Ramp("4,5,6", "K", axis, 3, 2, 1, 0)]);
        Assert.Equal([[2.0, 2.0], [2.0, 2.0]], average.Grid);
        Assert.Equal([.5, .5], average.Weights);
        // Each of these is refused: a different compatibility key, an axis that differs in one
        // value (1.6 against 1.5), a repeated source id, and a single map, which throws
        // ArgumentException.
        Assert.Throws<InvalidDataException>(() => RampMapAverage.Calculate([Ramp("1,2,3", "K", axis, 1, 2, 3, 4), Ramp("4,5,6", "other", axis, 1, 2, 3, 4)]));
        Assert.Throws<InvalidDataException>(() => RampMapAverage.Calculate([Ramp("1,2,3", "K", axis, 1, 2, 3, 4), Ramp("4,5,6", "K", [.5, 1.6], 1, 2, 3, 4)]));
        Assert.Throws<InvalidDataException>(() => RampMapAverage.Calculate([Ramp("1,2,3", "K", axis, 1, 2, 3, 4), Ramp("1,2,3", "K", axis, 1, 2, 3, 4)]));
        Assert.Throws<ArgumentException>(() => RampMapAverage.Calculate([Ramp("1,2,3", "K", axis, 1, 2, 3, 4)]));
    }
}
