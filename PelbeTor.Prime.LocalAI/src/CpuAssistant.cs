/*
 * Answers a question offline with a local GGUF model run on the CPU. AskAsync checks the settings,
 * takes the shared gate, verifies the model's SHA-256, maps the profile to a token limit and hands
 * the rendered text to Generate. Generate loads the weights, size-checks the prompt, feeds it in
 * 64-token batches, then samples one token at a time until an end-of-generation token or the
 * limit.
 */
using System.Security.Cryptography;
using PelbeTor.Core;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;
using Microsoft.Extensions.Logging;

namespace PelbeTor.Prime.LocalAI;

/// <summary>Explicit, auditable GGUF CPU assist with no background download.</summary>
public static class CpuAssistant
{
    /// <summary>
    /// A single permit, so AskAsync calls run one at a time; Generate expects its caller to already
    /// hold it.
    /// </summary>
    internal static readonly SemaphoreSlim gate = new(1, 1);

    public static async Task<AssistantAnswer> AskAsync(AssistantContext context,string question,AssistantSettings supplied,IProgress<string>? progress,CancellationToken ct)
    {
        var language = UiText.Language;
        string Text(string es, string en) => language == "es" ? es : en;
        var userData = Beatrix.LocalUserData(context, question); var instructions = Beatrix.Instructions;
        var settings = supplied.Resolve();
        // These checks run before the gate is taken, so bad settings fail at once: provider
        // "gguf-cpu", an existing absolute model path, and exactly 64 hex digits of checksum.
        if(settings.Provider is not "gguf-cpu" || !Path.IsPathFullyQualified(settings.Model) || !File.Exists(settings.Model) || settings.ModelSha256.Length != 64 || !settings.ModelSha256.All(Uri.IsHexDigit)) throw new InvalidOperationException(Text("LLM CPU: seleccione un modelo GGUF local y su SHA-256. No se descarga ni se confunde un modelo de resinas con validación general.", "CPU LLM: select a local GGUF model and its SHA-256. No download occurs; a resin-specific model is not general scientific validation."));
        await gate.WaitAsync(ct);
        // The finally releases the gate whether the work succeeds, throws or is cancelled.
        try { return await Task.Run(async () =>
        {
            progress?.Report(Text("Beatrix CPU · verificando modelo local…", "Beatrix CPU · verifying the local model…"));
            // The whole file is hashed before loading, so a mismatched file never reaches the
            // native library; case is ignored because ToHexString yields uppercase.
            await using(var file = File.OpenRead(settings.Model))
            {
                var digest = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
                if(!string.Equals(digest, settings.ModelSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(Text("La huella del modelo GGUF no coincide.", "The GGUF model checksum does not match."));
            }
            // For example, "medium" allows 512 answer tokens; any other value, including empty,
            // throws.
            var generate = settings.Profile switch
            {
                "small" => 256, "medium" => 512, "large" => 1024, _ => throw new ArgumentException(Text("Perfil desconocido", "Unknown profile")),
            };
            var (answer, completed) = await Generate(settings.Model, instructions, userData, generate, null, Text,
                () => new InvalidOperationException(Text("Contexto demasiado largo para este modelo local. Reduzca la pregunta o seleccione una región. No se elimina evidencia silenciosamente.", "Context is too long for this local model. Shorten the question or select a region. Evidence is not silently removed.")),
                () => progress?.Report(Text("Beatrix CPU · generando respuesta de sólo lectura…", "Beatrix CPU · generating a read-only answer…")), null, ct);
            // An empty answer is rejected even when the model ended normally.
            if(answer.Length == 0) throw new InvalidDataException(Text("El modelo no generó respuesta.", "The model did not produce an answer."));
            ct.ThrowIfCancellationRequested();
            return new AssistantAnswer(context.Fingerprint, Text("GGUF CPU · sin red", "GGUF CPU · offline"), Path.GetFileName(settings.Model), Beatrix.CompletedLocalAnswer(answer, completed), true);
        }, ct); } finally { gate.Release(); }
    }

    /// <summary>
    /// Loads the GGUF on the CPU, renders the chat template for the system and user text, refuses a prompt that
    /// leaves no room for the answer, and decodes greedily with a fixed seed (and an optional grammar). Returns the
    /// text and whether an end-of-generation token closed it. Callers hold <see cref="gate"/>; loadFailure maps a
    /// failure to load the weights to the caller's own exception (null keeps it).
    /// </summary>
    internal static async Task<(string Text, bool Completed)> Generate(string model, string system, string user, int generate, Grammar? grammar,
        Func<string, string, string> Text, Func<Exception> tooLong, Action? started, Func<Exception, Exception?>? loadFailure, CancellationToken ct)
    {
        ModelParams parameters; LLamaWeights weights;
        // ModelParams already calls the native library, so both steps count as loading.
        try
        {
            // With 8 logical processors, 8/2 = 4 threads; with 1, 1/2 = 0 is clamped to 1.
            parameters = new ModelParams(model)
            {
                ContextSize = 4096, GpuLayerCount = 0, LoadMode = LLamaLoadMode.MemoryMap,
                Threads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                BatchThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                BatchSize = 256, UBatchSize = 64,
            };
            weights = await LLamaWeights.LoadFromFileAsync(parameters, ct);
        }
        catch (Exception e) when (loadFailure?.Invoke(e) is { } failure) { throw failure; }
        using var _ = weights;
        // AddAssistant appends the assistant turn header, so decoding starts the reply.
        var template = new LLamaTemplate(weights, true) { AddAssistant = true };
        template.Add("system", system);
        template.Add("user", user);
        var prompt = System.Text.Encoding.UTF8.GetString(template.Apply());
        var tokens = weights.Tokenize(prompt, false, true, System.Text.Encoding.UTF8);
        // The limit sits below the 4096 context: a 3500-token prompt plus 512 gives 4012 and is
        // refused, not trimmed.
        if(tokens.Length + generate > 4000) throw tooLong();
        using var decoding = weights.CreateContext(parameters);
        var batch = new LLamaBatch();
        // A 130-token prompt goes in as 64, 64 and 2; only the final prompt token requests logits.
        for(var index = 0;index < tokens.Length;index += 64)
        {
            ct.ThrowIfCancellationRequested(); batch.Clear();
            for(var item = index; item < Math.Min(index + 64, tokens.Length); item++) batch.Add(tokens[item], item, LLamaSeqId.Zero, item == tokens.Length - 1);
            if(await decoding.DecodeAsync(batch, ct) != DecodeResult.Ok) throw new InvalidDataException(Text("No se pudo leer el contexto GGUF.", "Could not read the GGUF context."));
        }
        using var sampler = new DefaultSamplingPipeline { Temperature = 0, Seed = 1729, Grammar = grammar };
        var decoder = new StreamingTokenDecoder(decoding) { DecodeSpecialTokens = false };
        var answer = new System.Text.StringBuilder();
        started?.Invoke();
        var completed = false;
        for(var produced = 0;produced < generate;produced++)
        {
            ct.ThrowIfCancellationRequested();
            // batch.TokenCount - 1 is the last entry of the latest batch, the only one with
            // logits.
            var token = sampler.Sample(decoding.NativeHandle, batch.TokenCount - 1);
            // The end token is not appended; stopping at the limit leaves completed false.
            if(token.IsEndOfGeneration(weights.Vocab)) { completed = true; break; }
            // The streaming decoder holds back incomplete UTF-8 bytes so split characters come out
            // whole.
            decoder.Add(token); answer.Append(decoder.Read());
            // Each new token takes the next position after the prompt in sequence zero.
            batch.Clear(); batch.Add(token, tokens.Length + produced, LLamaSeqId.Zero, true);
            if(await decoding.DecodeAsync(batch, ct) != DecodeResult.Ok) throw new InvalidDataException(Text("Falló la generación local.", "Local generation failed."));
        }
        return (answer.ToString(), completed);
    }
}
