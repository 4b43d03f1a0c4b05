/*
 * Tests of the external-inversion and audit machinery. An inversion tool runs as a hashed,
 * approved executable and over a loopback HTTP endpoint. Other tests cover canonical JSON hashing,
 * the manifest of original Bruker inputs, and the station orchestrator's write-once audit store.
 * The station is planned with PrepareAsync, which writes nothing yet, and ExecuteAsync then writes
 * evidence files with .sha256 sidecars, a hash-linked audit.jsonl and a receipt. CheckStore holds
 * the shared checks for a completed run and for one whose engine throws.
 */
using System.Text.Json;
using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class EngineTests
{
    /// <summary>Two components at D[6] and D[14] for the first ppm, one at D[10] for the second.</summary>
    static InversionRequest Request()
    {
        // 20 D values log-spaced from 1e-10 to 1e-8 m²/s, and 12 b values rising quadratically to
        // 2e9·(11.2/12.2)² ≈ 1.69e9 s/m².
        double[] d = [.. Enumerable.Range(0, 20).Select(k => Math.Pow(10, -10 + 2.0 * k / 19))];
        double[] b = [.. Enumerable.Range(0, 12).Select(i => 2e9 * Math.Pow((i + .2) / 12.2, 2))];
        // Signals has one row per b and one column per ppm. The first column mixes 0.7 at D[6]
        // with 0.3 at D[14], and the second is pure D[10].
        return new InversionRequest { B = b, D = d, Ppm = [1.3, 3.5], Signals = [.. b.Select(x => new[] { .7 * Math.Exp(-x * d[6]) + .3 * Math.Exp(-x * d[14]), Math.Exp(-x * d[10]) })] };
    }

    [Fact]
    public async Task StandInEngineInvertsAsAFileToolAndOverLoopbackAndUnapprovedToolsAreRefused()
    {
        var jobs = Directory.CreateTempSubdirectory("jobs-").FullName;
        try
        {
            var request = Request();
            string tool = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "InversionEngine.exe" : "InversionEngine");
            // Running needs both a matching file hash and the approval flag, as the refusals at
            // the end show.
            var config = new ExternalAlgorithm { Executable = tool, Arguments = ["{input}", "{output}"], ExpectedSha256 = TraceabilityService.ComputeFileSha256(tool), ExecutionApproved = true, TimeoutSeconds = 60 };
            var local = await ExternalRunner.RunAsync(config, request, jobs, null, CancellationToken.None);
            Assert.Equal(InversionEngine.Engine.Version, local.AlgorithmVersion);
            Assert.True(local.Converged);
            // Only bins 6 and 14 of the first ppm may carry weight above 0.01.
            Assert.Equal([6, 14], local.WeightsByPpm[0].Select((w, k) => (w, k)).Where(x => x.w > .01).Select(x => x.k));
            Assert.Equal(1, local.WeightsByPpm[1][10], 6);
            // Each run gets its own job directory, whose provenance.json must record the SHA-256
            // of the response actually written.
            var job = Directory.GetDirectories(jobs).Single();
            using var provenance = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(job, "provenance.json")));
            Assert.Equal(TraceabilityService.ComputeFileSha256(Path.Combine(job, "response.json")), provenance.RootElement.GetProperty("Sha256_Response").GetString());

            await using var server = await InversionEngine.Engine.StartAsync();
            // The same request over loopback must give weights identical to the file-based run.
            // With the boolean argument false the call must be refused.
            var remote = await ExternalRunner.RemoteAsync(new HttpClient(), new Uri(InversionEngine.Engine.Endpoint(server)), request, true, CancellationToken.None);
            Assert.Equal(local.WeightsByPpm, remote.WeightsByPpm);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalRunner.RemoteAsync(new HttpClient(), new Uri(InversionEngine.Engine.Endpoint(server)), request, false, CancellationToken.None));

            // Both refused runs must fail before creating a job directory, so only the first run's
            // folder remains.
            config.ExpectedSha256 = new string('0', 64);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalRunner.RunAsync(config, request, jobs, null, CancellationToken.None));
            config.ExpectedSha256 = TraceabilityService.ComputeFileSha256(tool); config.ExecutionApproved = false;
            await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalRunner.RunAsync(config, request, jobs, null, CancellationToken.None));
            Assert.Single(Directory.GetDirectories(jobs));
        }
        finally { Directory.Delete(jobs, true); }
    }

    [Fact]
    public void CanonicalHashIgnoresLayoutAndMemberOrderOnly()
    {
        string hash = BeatrixStationOrchestrator.CanonicalJsonHash("{\"b\":[1,2.50,\"é\"],\"a\":{\"y\":null,\"x\":true}}");
        Assert.Equal(hash, BeatrixStationOrchestrator.CanonicalJsonHash("{ \"a\" : { \"x\" : true, \"y\" : null },\n \"b\" : [ 1, 2.50, \"\\u00e9\" ] }"));
        Assert.NotEqual(hash, BeatrixStationOrchestrator.CanonicalJsonHash("{\"b\":[2.50,1,\"é\"],\"a\":{\"y\":null,\"x\":true}}"));
        Assert.ThrowsAny<JsonException>(() => BeatrixStationOrchestrator.CanonicalJsonHash("{\"a\":1,\"a\":2}"));
    }

    [Fact]
    public async Task RawManifestKeepsTheChosenProcessingAndLinksAreRefused()
    {
        var root = Directory.CreateTempSubdirectory("raw-").FullName;
        try
        {
            // Experiments 10–12 are written. The extra fid and the pdata/2 file check that raw
            // data enter the manifest while other processing numbers stay out.
            BrukerRamp.Write(root, first: 10, gradients: BrukerRamp.Gradients(3));
            await File.WriteAllTextAsync(Path.Combine(root, "10", "fid"), "raw");
            Directory.CreateDirectory(Path.Combine(root, "10", "pdata", "2"));
            await File.WriteAllTextAsync(Path.Combine(root, "10", "pdata", "2", "1r"), "other processing");
            // The experiment list is unordered and repeats 10. Paths come back ordinally sorted
            // with forward slashes, and asking for the absent experiment 13 throws.
            var manifest = await BeatrixStationOrchestrator.CaptureOriginalInputManifestAsync(root, [12, 10, 11, 10], 1);
            var paths = manifest.Files.Select(f => f.RelativePath).ToArray();
            Assert.Contains("10/fid", paths);
            Assert.Contains("12/pdata/1/1r", paths);
            Assert.DoesNotContain(paths, p => p.Contains("pdata/2"));
            Assert.Equal(paths.Order(StringComparer.Ordinal), paths);
            Assert.Equal(TraceabilityService.ComputeFileSha256(Path.Combine(root, "11", "acqus")), manifest.Files.Single(f => f.RelativePath == "11/acqus").Sha256);
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => BeatrixStationOrchestrator.CaptureOriginalInputManifestAsync(root, [10, 13], 1));

            var link = Path.Combine(root, "link");
            Directory.CreateSymbolicLink(link, Path.Combine(root, "11"));
            // A path not yet created is accepted under a real directory but refused through a
            // linked ancestor. A file link inside a processing folder makes the whole capture
            // fail.
            BeatrixStationOrchestrator.RequireUnlinkedPath(Path.Combine(root, "11", "not-yet"));
            Assert.Throws<IOException>(() => BeatrixStationOrchestrator.RequireUnlinkedPath(Path.Combine(link, "not-yet", "x")));
            File.CreateSymbolicLink(Path.Combine(root, "10", "pdata", "1", "extra"), Path.Combine(root, "11", "acqus"));
            await Assert.ThrowsAsync<IOException>(() => BeatrixStationOrchestrator.CaptureOriginalInputManifestAsync(root, [10], 1));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task StationPlansAndRunsTheDemoIntoAWriteOnceAuditStore()
    {
        var output = Directory.CreateTempSubdirectory("station-").FullName;
        try
        {
            var study = PrimeImport.Demo(); var options = new PrimeMapOptions();
            var station = new BeatrixPrimeStationOrchestrator();
            // The audit directory must not exist until ExecuteAsync runs.
            var plan = await station.PrepareAsync(study, options, output);
            Assert.True(plan.CanExecute, string.Join("; ", plan.ValidationIssues));
            Assert.False(Directory.Exists(plan.AuditDirectory));
            Assert.Equal("completed-software-run", (await station.ExecuteAsync(plan, study, options)).Status);
            // A completed run also seals its output list and saved session.
            CheckStore(plan, "completed-software-run", "", "analysis_outputs.json", "analysis/session.prime.json");
        }
        finally { Directory.Delete(output, true); }
    }

    [Fact]
    public async Task AFailedEngineRunStillClosesTheAuditChainAndWritesItsReceipt()
    {
        var output = Directory.CreateTempSubdirectory("station-").FullName;
        try
        {
            var study = PrimeImport.Demo(); var options = new PrimeMapOptions();
            // The injected engine throws, and the second delegate does nothing.
            var station = new BeatrixPrimeStationOrchestrator((_, _, _, _) => throw new InvalidOperationException("stand-in engine stopped"), (_, _, _) => { });
            var plan = await station.PrepareAsync(study, options, output);
            Assert.True(plan.CanExecute, string.Join("; ", plan.ValidationIssues));
            await Assert.ThrowsAsync<InvalidOperationException>(() => station.ExecuteAsync(plan, study, options));
            // The failed run still writes a receipt carrying status failed and the exception
            // message, and creates no output directory.
            CheckStore(plan, "failed", "stand-in engine stopped");
            Assert.False(Directory.Exists(plan.OutputDirectory));
            // A second ExecuteAsync on the same plan must throw IOException, and the
            // execution.lock checked in CheckStore stays after the first run.
            await Assert.ThrowsAsync<IOException>(() => station.ExecuteAsync(plan, study, options));
        }
        finally { Directory.Delete(output, true); }
    }

    /// <summary>Every evidence file matches its sidecar; each audit line links to the hash of the one before; the receipt closes the chain.</summary>
    static void CheckStore(BeatrixPrimeStationPlan plan, string status, string error, params string[] more)
    {
        // Each evidence file, plus any extra names, must have a .sha256 sidecar holding its
        // SHA-256.
        foreach (var name in new[] { "plan.json", "study_snapshot.json", "options_snapshot.json", "original_inputs.json", "engine_dependencies.json", "execution_receipt.json" }.Concat(more))
            Assert.Equal(TraceabilityService.ComputeFileSha256(Path.Combine(plan.AuditDirectory, name)), File.ReadAllText(Path.Combine(plan.AuditDirectory, name + ".sha256")).Trim());
        Assert.True(File.Exists(Path.Combine(plan.AuditDirectory, "execution.lock")));
        // There are exactly two audit records. The first has an empty previousSha256, the second
        // carries the first's recordHash, and each recordHash is the canonical hash of its record.
        var lines = File.ReadAllLines(Path.Combine(plan.AuditDirectory, "audit.jsonl")).Select(l => JsonDocument.Parse(l).RootElement).ToArray();
        Assert.Equal(["execution.started", "execution.finished"], lines.Select(l => l.GetProperty("record").GetProperty("action").GetString()));
        Assert.Equal("", lines[0].GetProperty("record").GetProperty("previousSha256").GetString());
        Assert.Equal(lines[0].GetProperty("recordHash").GetString(), lines[1].GetProperty("record").GetProperty("previousSha256").GetString());
        Assert.All(lines, l => Assert.Equal(l.GetProperty("recordHash").GetString(), BeatrixStationOrchestrator.CanonicalJsonHash(l.GetProperty("record").GetRawText())));
        var receipt = JsonDocument.Parse(File.ReadAllText(Path.Combine(plan.AuditDirectory, "execution_receipt.json"))).RootElement;
        // The receipt repeats the status and error, and its auditHead is the last record's hash,
        // closing the chain.
        Assert.Equal((status, error, lines[1].GetProperty("recordHash").GetString()), (receipt.GetProperty("status").GetString(), receipt.GetProperty("error").GetString(), receipt.GetProperty("auditHead").GetString()));
        using var engine = JsonDocument.Parse(File.ReadAllText(Path.Combine(plan.AuditDirectory, "engine_dependencies.json")));
        // The plan's engine hash is the canonical JSON hash of the dependency file.
        Assert.Equal(plan.EngineAssemblySha256, BeatrixStationOrchestrator.CanonicalJsonHash(engine.RootElement.GetRawText()));
    }
}
