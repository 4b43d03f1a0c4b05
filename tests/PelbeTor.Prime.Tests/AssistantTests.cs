using System.Security.Cryptography;
using PelbeTor.Core;
using PelbeTor.Prime.LocalAI;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class AssistantTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task RulesAnswerTheDemoStudyWithItsOwnFactsAndRefuseOneCharacter()
    {
        var context = Beatrix.Context(PrimeImport.Demo(), null, null, null);
        // Default settings take the rule-based path, so the answer is not generated and must quote
        // the selection and every warning of the context it was given.
        var answer = await Beatrix.AskAsync(context, "¿Qué muestra el estudio?", new AssistantSettings(), new HttpClient(), None);
        Assert.False(answer.Generated);
        Assert.Equal(context.Fingerprint, answer.ContextFingerprint);
        Assert.Contains(context.Selection, answer.Text);
        Assert.All(context.Warnings, w => Assert.Contains(w, answer.Text));
        // A question of blanks around one character is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Beatrix.AskAsync(context, " ? ", new AssistantSettings(), new HttpClient(), None));
    }

    [Fact]
    public async Task CompatibleProviderReturnsTheLoopbackStandInAnswer()
    {
        await using var server = await CompatibleChat.ChatServer.StartAsync();
        var settings = new AssistantSettings { Provider = "compatible", Model = "stand-in-7b", Endpoint = CompatibleChat.ChatServer.Endpoint(server) };
        var answer = await Beatrix.AskAsync(Beatrix.Context(PrimeImport.Demo(), null, null, null), "¿Qué difusión tiene la banda lenta?", settings, new HttpClient(), None);
        Assert.True(answer.Generated);
        Assert.Equal(("compatible", "stand-in-7b"), (answer.Provider, answer.Model));
        // The loopback server echoes the model, the message count and the last line it received,
        // so the prompt can be checked end to end.
        Assert.StartsWith("Stand-in reply from stand-in-7b: 2 messages", answer.Text);
        Assert.EndsWith("Last line: ¿Qué difusión tiene la banda lenta?", answer.Text);
        // Plain HTTP leaves the machine only to loopback.
        settings.Endpoint = "http://192.0.2.1:1234/v1/chat/completions";
        await Assert.ThrowsAsync<InvalidOperationException>(() => Beatrix.AskAsync(Beatrix.Context(null, null, null, null), "hola", settings, new HttpClient(), None));
    }

    [Fact]
    public async Task WithoutModelTheEvidenceAssistantGivesTheDocumentaryGuidanceAndItsReason()
    {
        // A fresh GUID name gives a model folder that does not exist, and the fallback reason must
        // name that path.
        var missing = Path.Combine(Path.GetTempPath(), "no-model-" + Guid.NewGuid().ToString("N"));
        var result = await EvidenceAssistant.AskAsync(Beatrix.Context(PrimeImport.Demo(), null, null, null), "¿Cómo se leen las bandas de la proyección?", "es", false, None, missing);
        Assert.False(result.Availability.Ready);
        Assert.Null(result.Inference);
        Assert.Contains(missing, result.FallbackReason);
        Assert.Equal("Guía documental · sin inferencia", result.Answer.Provider);
        // The documentary answer cites guidance by its bracketed id and carries the current
        // inversion default.
        Assert.Contains("[HELP_PROJECTION_BANDS] Proyección lateral y bandas", result.Answer.Text);
        Assert.Contains("train-per-bin", result.Answer.Text);
    }

    [Theory]
    [InlineData("¿Qué significa la señal sin asignar en la proyección?", "HELP_PROJECTION_BANDS,HELP_PROJECTION_UNASSIGNED")]
    [InlineData("Is there convection in this flow?", "HELP_CONVECTION_CHECK,HELP_CONVECTION_CORRECTION")]
    [InlineData("¿Qué ventana ppm usa el mapa?", "HELP_WINDOW_PPM")]
    [InlineData("How is the DOSY map inverted?", "HELP_DOSY_INVERSION")]
    [InlineData("Stejskal Tanner spin echoes", "HELP_DOSY_ENCODING")]
    [InlineData("Lawson Hanson least squares", "DOC_NNLS1995")]
    [InlineData("hola", "")]
    public void RetrievalTakesTheFirstGuidanceThatAnswersThenTheCorpus(string question, string ids)
    {
        // A question with '¿', or "hola", is asked in Spanish; "hola" matches no guidance and no
        // corpus entry.
        var input = BeatrixEvidence.Build(question, question.Contains('¿') || question == "hola" ? "es" : "en");
        Assert.Equal(ids, string.Join(",", input.Evidence.Select(d => d.Id)));
    }

    [Fact]
    public void CorpusIdsAreUniqueAndOnlySettingTopicsGetTheCurrentDefaults()
    {
        foreach (var language in new[] { "es", "en" })
        {
            var documents = LocalAssistantContract.Documents(language).ToArray();
            // Ids must be unique in each language, with exactly one DOC_ entry per research
            // reference.
            Assert.Equal(documents.Length, documents.Select(d => d.Id).Distinct().Count());
            Assert.Equal(ResearchLibrary.References.Length, documents.Count(d => d.Id.StartsWith("DOC_")));
            var inversion = documents.Single(d => d.Id == "HELP_DOSY_INVERSION");
            var applied = CurrentDosyGuidance.Apply(inversion, language);
            Assert.Contains("lateral-modes-v2-audited", applied.Text);
            // Applying the current defaults twice gives the same document, so Apply can run on
            // already updated guidance.
            Assert.Equal(applied, CurrentDosyGuidance.Apply(applied, language));
            // A topic without settings comes back as the very same instance, not a copy.
            Assert.Same(documents[0], CurrentDosyGuidance.Apply(documents[0], language));
        }
    }

    [Fact]
    public async Task LocalModelsRefuseMissingFilesAndWrongHashesAndTheEvidenceAssistantFallsBack()
    {
        var dir = Directory.CreateTempSubdirectory("gguf-").FullName;
        try
        {
            var context = Beatrix.Context(PrimeImport.Demo(), null, null, null);
            var model = Path.Combine(dir, "tiny.gguf");
            var settings = new AssistantSettings { Provider = "gguf-cpu", Model = model, ModelSha256 = new string('0', 64) };
            // Before the file exists the refusal is InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => CpuAssistant.AskAsync(context, "¿Qué muestra el estudio?", settings, null, None));
            // Not a usable model: the checks before loading are what runs here.
            await File.WriteAllBytesAsync(model, [.. "GGUF"u8, 3, 0, 0, 0]);
            // ToHexString gives upper-case hex; the sidecar below is written in lower case in
            // "hash  name" form and still has to match.
            string sha = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(model)));
            // Once the file exists the refusal becomes InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => CpuAssistant.AskAsync(context, "¿Qué muestra el estudio?", settings, null, None));

            const string question = "¿Cómo se leen las bandas de la proyección?";
            // The evidence assistant reads the model's ".sha256" sidecar; a digest of a different
            // file keeps it not ready, with this exact reason.
            await File.WriteAllTextAsync(model + ".sha256", new string('A', 64));
            var refused = await EvidenceAssistant.AskAsync(context, question, "es", false, None, dir);
            Assert.Equal((false, "La huella del modelo GGUF no coincide."), (refused.Availability.Ready, refused.FallbackReason));
            // A verified file that the runtime cannot run still ends in the documentary answer, with the reason.
            await File.WriteAllTextAsync(model + ".sha256", sha.ToLowerInvariant() + "  tiny.gguf\n");
            var failed = await EvidenceAssistant.AskAsync(context, question, "es", false, None, dir);
            Assert.True(failed.Availability.Ready);
            // The availability reason quotes the first 12 hex digits of the verified hash.
            Assert.Contains(sha[..12], failed.Availability.Reason);
            Assert.Null(failed.Inference);
            Assert.False(string.IsNullOrEmpty(failed.FallbackReason));
            Assert.Equal("Guía documental · sin inferencia", failed.Answer.Provider);
        }
        finally { Directory.Delete(dir, true); }
    }
}
