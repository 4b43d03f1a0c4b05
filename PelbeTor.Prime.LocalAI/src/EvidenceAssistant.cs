/*
 * Produces an evidence report for a question, using the packaged local model only when it reports
 * ready and its call succeeds; otherwise the same report is rendered without a model selection and
 * the reason is recorded. The result carries the built input, the availability check and, when
 * used, the inference output.
 */
using System.Reflection;
using PelbeTor.Core;
using ResinAtOnce.LocalAI;

namespace PelbeTor.Prime.LocalAI;

public sealed record EvidenceAssistantResult(AssistantAnswer Answer, AssistantInput Input,
    LocalAssistantAvailability Availability, LocalAssistantAnswer? Inference, string? FallbackReason);

public static class EvidenceAssistant
{
    /// <summary>
    /// Resolved beside the loaded assembly's file, so the model folder must ship with the binaries.
    /// </summary>
    public static string PackagedModelDirectory => Path.Combine(
        Path.GetDirectoryName(typeof(EvidenceAssistant).Assembly.Location)!, "Models", "beatrix-qwen3-0.6b-v8-q8");

    /// <summary>
    /// Always builds a focused evidence report. If the packaged local model
    /// is available, its validated selection may phrase the report.
    /// </summary>
    public static async Task<EvidenceAssistantResult> AskAsync(AssistantContext context, string question, string language,
        bool advanced, CancellationToken ct, string? modelDirectory = null)
    {
        ct.ThrowIfCancellationRequested();
        var input = BeatrixEvidence.Build(question, language);
        // Disposed asynchronously when AskAsync returns, on both the assisted and the fallback
        // paths.
        await using var assistant = new NativeAssistant(modelDirectory ?? PackagedModelDirectory, true);
        var availability = await assistant.InspectAvailabilityAsync(input, ct).ConfigureAwait(false);
        EvidenceAssistantResult result;
        if(!availability.Ready)
            result = Fallback(availability.Reason);
        else
        {
            try
            {
                var assisted = await assistant.AskAsync(input, advanced, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                var answer = BeatrixEvidence.Render(context, input, assisted.Selection);
                result = new(new(context.Fingerprint, language == "es" ? "IA local · selección documental verificada" : "Local AI · verified documentary selection", assisted.ModelId, answer, false), input, availability, assisted, null);
            }
            catch(Exception exception) when(exception is InvalidDataException or IOException or ArgumentException or NotSupportedException)
            {
                // If cancellation was requested while the call failed, cancellation wins over a
                // fallback answer.
                ct.ThrowIfCancellationRequested();
                result = Fallback(exception.Message);
            }
        }
        return result;

        // The fallback leaves the model id empty and Inference null, and renders with a null
        // selection.
        EvidenceAssistantResult Fallback(string reason) => new(new AssistantAnswer(
            context.Fingerprint,
            language == "es" ? "Guía documental · sin inferencia" : "Documentary guidance · no inference",
            "", BeatrixEvidence.Render(context, input, null), false), input, availability, null, reason);
    }
}
