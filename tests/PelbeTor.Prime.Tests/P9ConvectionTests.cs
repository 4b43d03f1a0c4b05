using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class P9ConvectionTests
{
    [Fact]
    public void AutomaticAssessmentOfTheDemoIsInconclusiveWithItsScope()
    {
        var assessment = PrimeAutomaticConvection.AssessSelection(PrimeImport.Demo(), 3.5, 0.05);
        Assert.Equal("synthetic_current_selection", assessment.Scope);
        Assert.All(assessment.Diagnoses, d => Assert.Equal("inconclusive", d.Detection!.State));
        Assert.Contains("synthetic demonstration data", assessment.Summary("en"));
        Assert.Contains("INCONCLUSIVE", FlowConclusion.From(assessment.Diagnoses[0]).Text("en"));
    }

    static FlowSignal Signal(double[] deltas, double spread)
    {
        int e = 1;
        return new("s", 1, false, [.. deltas.SelectMany(delta => Enumerable.Range(0, 8).Select(k =>
        {
            double b = 2.5e9 * Math.Pow((k + 0.3) / 7.3, 2), a = Math.Exp(-b * 1e-9 - b * delta * spread) * (1 + 0.002 * Math.Sin(7.1 * e));
            return new FlowObservation(e++, delta, b, a * Math.Cos(0.3), a * Math.Sin(0.3));
        }))]);
    }

    [Fact]
    public void DiagnosisStaysInconclusiveWithoutThreeDiffusionTimesOrWhenDFallsWithDelta()
    {
        var two = ConvectionDiagnostics.Analyze(Signal([0.05, 0.1], 4e-10), true, default);
        Assert.Equal("inconclusive", two.Detection!.State);
        Assert.False(two.CanReviewInversion);
        var restricted = ConvectionDiagnostics.Analyze(Signal([0.05, 0.1, 0.2], -3e-10), true, default);
        Assert.Equal("inconclusive", restricted.Detection!.State);
        Assert.Contains(restricted.Reasons, r => r.Contains("falls with Δ"));
        var flow = ConvectionDiagnostics.Analyze(Signal([0.05, 0.1, 0.2], 4e-10), false, default);
        Assert.Equal(("convection_supported", false), (flow.Detection!.State, flow.CanReviewInversion));
    }

    [Fact]
    public void RevisionFolderMustMatchItsManifestAndReceipt()
    {
        string folder = Directory.CreateTempSubdirectory("p9rev").FullName;
        try
        {
            foreach (var name in new[] { "flow_review.json", "calibracion_difusion.csv", "distribuciones.csv" }) File.WriteAllText(Path.Combine(folder, name), name);
            void Seal()
            {
                var files = Directory.GetFiles(folder).Where(f => Path.GetFileName(f) is not ("manifest.json" or "COMPLETED.json"))
                    .Select(f => new FlowFile(Path.GetFileName(f), TraceabilityService.ComputeFileSha256(f))).ToArray();
                File.WriteAllText(Path.Combine(folder, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(files, PrimeJson.Options));
                File.WriteAllText(Path.Combine(folder, "COMPLETED.json"), $"{{\"manifestSha256\":\"{TraceabilityService.ComputeFileSha256(Path.Combine(folder, "manifest.json"))}\"}}");
            }
            Seal();
            ConvectionInversionService.VerifyRevision(folder);
            File.AppendAllText(Path.Combine(folder, "distribuciones.csv"), "x");
            Assert.Throws<InvalidDataException>(() => ConvectionInversionService.VerifyRevision(folder));
            Seal();
            File.WriteAllText(Path.Combine(folder, "extra.txt"), "unlisted");
            Assert.Throws<InvalidDataException>(() => ConvectionInversionService.VerifyRevision(folder));
            File.Delete(Path.Combine(folder, "extra.txt"));
            File.AppendAllText(Path.Combine(folder, "manifest.json"), " ");
            Assert.Throws<InvalidDataException>(() => ConvectionInversionService.VerifyRevision(folder));
        }
        finally { Directory.Delete(folder, true); }
    }
}
