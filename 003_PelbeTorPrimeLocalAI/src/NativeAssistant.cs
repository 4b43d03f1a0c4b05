using PelbeTor.Core;

namespace ResinAtOnce.LocalAI;

/// <summary>Whether the packaged local model can answer, and why not.</summary>
public sealed record LocalAssistantAvailability(bool Ready, string Reason);

/// <summary>A validated evidence selection and the id of the model that made it.</summary>
public sealed record LocalAssistantAnswer(AssistantSelection Selection, string ModelId);

/// <summary>The packaged GGUF model of a folder, asked on the CPU (LLamaSharp) to select evidence ids, checked by <see cref="LocalAssistantContract.Validate"/>.</summary>
public sealed class NativeAssistant : IAsyncDisposable
{
    private readonly string modelDirectory;
    private readonly bool requireChecksum;

    public NativeAssistant(string modelDirectory, bool requireChecksum)
    {
        this.modelDirectory = modelDirectory;
        this.requireChecksum = requireChecksum;
    }

    /// <summary>Not ready, with its reason, when the folder, the GGUF or its checksum is missing or wrong.</summary>
    public Task<LocalAssistantAvailability> InspectAvailabilityAsync(AssistantInput input, CancellationToken ct) => throw new NotImplementedException("P10");

    /// <summary>Throws InvalidDataException, IOException, ArgumentException or NotSupportedException so the caller can fall back.</summary>
    public Task<LocalAssistantAnswer> AskAsync(AssistantInput input, bool advanced, CancellationToken ct) => throw new NotImplementedException("P10");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
