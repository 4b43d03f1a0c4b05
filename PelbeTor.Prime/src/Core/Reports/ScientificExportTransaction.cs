using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>
/// Stages an export in a sibling folder and moves it into the target only when complete: the target must be
/// absent or empty, the completion marker moves last, and an uncommitted stage is deleted on Dispose.
/// </summary>
public sealed class ScientificExportTransaction : IDisposable
{
    readonly string target;
    bool committed;

    /// <summary>Refuses a target that exists and is not empty, then creates the staging folder.</summary>
    public ScientificExportTransaction(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        target = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() || File.Exists(target))
            throw new IOException("Use una carpeta nueva o vacía: no se sobrescribe una exportación existente.");
        // A sibling on the same volume, so Commit only renames.
        StageFolder = Path.Combine(Path.GetDirectoryName(target) ?? throw new IOException("An export needs a parent folder."),
            "." + Path.GetFileName(target) + ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(StageFolder);
    }

    /// <summary>Where the exporters write.</summary>
    public string StageFolder { get; }

    /// <summary>Checks the marker exists and moves the staged content into the target, marker last.</summary>
    public void Commit(string markerFileName, CancellationToken ct, IProgress<string>? progress)
    {
        if (committed) throw new InvalidOperationException("The export was already committed.");
        ct.ThrowIfCancellationRequested();
        var marker = Path.Combine(StageFolder, markerFileName);
        if (!File.Exists(marker)) throw new InvalidDataException("The export is incomplete: its completion marker is missing.");
        Directory.CreateDirectory(target);
        if (Directory.EnumerateFileSystemEntries(target).Any())
            throw new IOException("The export folder was filled by another process; nothing was overwritten.");
        var entries = Directory.EnumerateFileSystemEntries(StageFolder).Where(e => e != marker).Order(StringComparer.Ordinal).Append(marker).ToArray();
        var moved = new List<(string From, string To)>();
        try
        {
            foreach (var entry in entries)
            {
                var destination = Path.Combine(target, Path.GetFileName(entry));
                if (Directory.Exists(entry)) Directory.Move(entry, destination); else File.Move(entry, destination);
                moved.Add((entry, destination));
            }
        }
        catch
        {
            // Put back what was moved so the target is left empty and nothing partial remains.
            foreach (var (from, to) in Enumerable.Reverse(moved))
                try { if (Directory.Exists(to)) Directory.Move(to, from); else File.Move(to, from); } catch (IOException) { }
            throw;
        }
        committed = true;
        try { Directory.Delete(StageFolder, true); } catch (IOException) { }
        progress?.Report(UiText.Language == "es" ? "Exportación completada: " + target : "Export completed: " + target);
    }

    /// <summary>Writes the completion receipt: format, operation id, UTC time and the hashed file list.</summary>
    public async Task WriteReceiptAsync(string fileName, string format, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var receipt = Path.Combine(StageFolder, fileName);
        var files = Directory.GetFiles(StageFolder, "*", SearchOption.AllDirectories).Where(f => f != receipt).Order(StringComparer.Ordinal)
            .Select(f => new InputFile(Path.GetRelativePath(StageFolder, f), TraceabilityService.ComputeFileSha256(f))).ToArray();
        await PrimeJson.SaveAsync(receipt, new { format, operationId = Guid.NewGuid(), completedUtc = DateTimeOffset.UtcNow, files }, ct);
    }

    public void Dispose()
    {
        if (committed || !Directory.Exists(StageFolder)) return;
        try { Directory.Delete(StageFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
