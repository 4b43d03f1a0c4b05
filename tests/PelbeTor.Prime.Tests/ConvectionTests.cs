/*
 * Tests of convection diagnosis on diffusion ramps. The demo study must come out inconclusive.
 * Synthetic Bruker ramps at three diffusion times must separate a flow-affected peak from pure
 * diffusion. ConvectionDiagnostics must withhold a verdict when there are too few diffusion times
 * or when D falls with Δ. A revision folder is sealed by hand with a manifest of SHA-256 hashes
 * and then a COMPLETED receipt holding the manifest's own hash, and it is read back or altered
 * step by step until VerifyRevision refuses it.
 */
using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class ConvectionTests
{
    [Fact]
    public void AutomaticAssessmentOfTheDemoIsInconclusiveWithItsScope()
    {
        // The demo data are synthetic, so the scope and summary must say so, and every diagnosis
        // must stay inconclusive rather than claim or deny flow.
        var assessment = PrimeAutomaticConvection.AssessSelection(PrimeImport.Demo(), 3.5, 0.05);
        Assert.Equal("synthetic_current_selection", assessment.Scope);
        Assert.All(assessment.Diagnoses, d => Assert.Equal("inconclusive", d.Detection!.State));
        Assert.Contains("synthetic demonstration data", assessment.Summary("en"));
        Assert.Contains("INCONCLUSIVE", FlowConclusion.From(assessment.Diagnoses[0]).Text("en"));
    }

    [Fact]
    public void JointDiagnosisOfThreeRampsFindsTheFlowTermAndNotThePureDiffusion()
    {
        string root = BrukerRamp.TempRoot();
        try
        {
            // 3.6 ppm: D = 2, ⟨v²⟩/2 = 1e-9 m²/s² and drift 20 µm/s; 1.3 ppm: pure diffusion, D = 1 (1e-9 m²/s).
            BrukerPeak[] peaks = [new(3.6, 2, 1, .01), new(1.3, 1, 1, .01)];
            // Each tuple is a first experiment number and a Δ in seconds. With eight gradients per
            // ramp this gives experiments 10–17, 20–27 and 30–37, 24 observations in all.
            foreach (var (first, delta) in new[] { (10, .05), (20, .1), (30, .2) })
                BrukerRamp.Write(root, first, BrukerRamp.Gradients(8), peaks, delta, noise: .002, complexDecay: (b, p) => p.Ppm == 3.6
                    ? System.Numerics.Complex.FromPolarCoordinates(Math.Exp(-b * p.D * 1e-9 - b * delta * 1e-9), .2 + 2e-5 * Math.Sqrt(b * delta))
                    : System.Numerics.Complex.FromPolarCoordinates(Math.Exp(-b * p.D * 1e-9), .2));
            var study = new PrimeStudy { Root = root };
            // The same study is prepared at each ppm with a 0.04 window, and only the flow peak
            // may be convection_supported and open to inversion review.
            var flow = PrimeConvection.Analyze(PrimeConvection.Prepare(study, 3.6, .04), null, default);
            var pure = PrimeConvection.Analyze(PrimeConvection.Prepare(study, 1.3, .04), null, default);
            Assert.Equal(("convection_supported", true), (flow.Diagnoses.Single().Detection!.State, flow.Diagnoses[0].CanReviewInversion));
            Assert.Equal("no_detectable_convection", pure.Diagnoses.Single().Detection!.State);
            Assert.Equal(24, flow.Study.Signals.Single().Observations.Length);
            Assert.Equal(96, flow.Study.Files.Length);
            Assert.Equal(BrukerRamp.TboB(95), flow.Study.Request.Encoding.Points.Max(p => p.BSecondsPerM2));
            Assert.Equal(ConvectionDataService.Key(flow.Study.Request), flow.Study.ConfigurationKey);
            Assert.Contains("CONVECCIÓN DETECTADA", PrimeConvection.Explain(flow.Diagnoses[0]));
            // A conditional inversion folder as the external review leaves it, bound to the flow signal and one ramp.
            var ramp = PrimeImport.Bruker(root, "10:17", 1, 1, null, default);
            string folder = Directory.CreateDirectory(Path.Combine(root, "revision")).FullName;
            var request = new FlowInversionRequest(flow.Diagnoses[0].Input.Label, "gaussian-velocity");
            File.WriteAllText(Path.Combine(folder, "flow_review.json"), System.Text.Json.JsonSerializer.Serialize(new { Audit = flow, Request = request }, PrimeJson.Options));
            // The total factor is the product 1.02 × 0.98 = 0.9996.
            File.WriteAllText(Path.Combine(folder, "calibracion_difusion.csv"), "InternalStandardFactor,TemperatureFactor,OutputTemperatureK,TotalCorrectionFactor\n1.02,0.98,293,0.9996\n");
            // Weights 1, 3, 1 at D = 1.5, 2, 2.5 give a mean of (1.5 + 6 + 2.5) / 5 = 2.0, which
            // MeanD must reproduce.
            File.WriteAllText(Path.Combine(folder, "distribuciones.csv"), "ObservedDiffusion_1e9m2s,TotalDistribution\n1.5,1\n2,3\n2.5,1\n");
            // The manifest lists the three files present at this point. The receipt written next
            // holds the manifest's hash, so the manifest must be final before it.
            var manifest = Directory.GetFiles(folder).Select(f => new FlowFile(Path.GetFileName(f), TraceabilityService.ComputeFileSha256(f))).ToArray();
            File.WriteAllText(Path.Combine(folder, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(manifest, PrimeJson.Options));
            File.WriteAllText(Path.Combine(folder, "COMPLETED.json"), $"{{\"manifestSha256\":\"{TraceabilityService.ComputeFileSha256(Path.Combine(folder, "manifest.json"))}\"}}");
            var result = ConditionalDiffusionResult.FromRevision(ramp, flow, request, folder);
            Assert.Equal(2.0, result.MeanD, 12);
            result.ValidateForStudy(ramp);
            // Experiment 21 belongs to the second ramp, and preparing the study again is expected
            // to need this file and fail without it.
            File.Delete(Path.Combine(root, "21", "pdata", "1", "1i"));
            Assert.Throws<FileNotFoundException>(() => PrimeConvection.Analyze(PrimeConvection.Prepare(study, 1.3, .04), null, default));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Builds eight b values per Δ, from 2.5e9·(0.3/7.3)² ≈ 4.2e6 up to 2.5e9 s/m², with an
    /// apparent D of 1e-9 + Δ·spread m²/s. With spread 4e-10, Δ = 0.05 gives 1.02e-9 and Δ = 0.2
    /// gives 1.08e-9, while a negative spread makes D fall with Δ. The counter e numbers
    /// observations from 1 across all Δ and keys a 0.2 % sine ripple, and the phase is fixed at 0.3
    /// rad.
    /// </summary>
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
        // With the third argument false, even a supported flow is not opened to inversion review.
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
            // Hashes every file except the manifest and receipt, then writes a receipt over the
            // new manifest, so each call reseals the folder as it stands.
            void Seal()
            {
                var files = Directory.GetFiles(folder).Where(f => Path.GetFileName(f) is not ("manifest.json" or "COMPLETED.json"))
                    .Select(f => new FlowFile(Path.GetFileName(f), TraceabilityService.ComputeFileSha256(f))).ToArray();
                File.WriteAllText(Path.Combine(folder, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(files, PrimeJson.Options));
                File.WriteAllText(Path.Combine(folder, "COMPLETED.json"), $"{{\"manifestSha256\":\"{TraceabilityService.ComputeFileSha256(Path.Combine(folder, "manifest.json"))}\"}}");
            }
            Seal();
            ConvectionInversionService.VerifyRevision(folder);
            // Each following step breaks one link: a changed listed file, an unlisted extra file,
            // and a manifest whose bytes no longer match the receipt.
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
