namespace PelbeTor.Core;

/// <summary>
/// Stages an export in a sibling folder and moves it into the target only when complete: the target must be
/// absent or empty, the completion marker moves last, and an uncommitted stage is deleted on Dispose.
/// </summary>
public sealed class ScientificExportTransaction : IDisposable
{
    /// <summary>Refuses a target that exists and is not empty, then creates the staging folder.</summary>
    public ScientificExportTransaction(string folder) => throw new NotImplementedException("P8");

    /// <summary>Where the exporters write.</summary>
    public string StageFolder { get; } = "";

    /// <summary>Checks the marker exists and moves the staged content into the target, marker last.</summary>
    public void Commit(string markerFileName, CancellationToken ct, IProgress<string>? progress) => throw new NotImplementedException("P8");

    /// <summary>Writes the completion receipt: format, operation id, UTC time and the hashed file list.</summary>
    public Task WriteReceiptAsync(string fileName, string format, CancellationToken ct) => throw new NotImplementedException("P8");

    public void Dispose() => throw new NotImplementedException("P8");
}
