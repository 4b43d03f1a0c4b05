using System.Security.Cryptography;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>File and content hashes: 64 upper-case hexadecimal characters.</summary>
public sealed class TraceabilityService
{
    public static string ComputeFileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Hash of the entries only, so the same files give the same fingerprint wherever and whenever listed.</summary>
    public static string ContentFingerprint(DatasetManifest manifest) => PrimeJson.Hash(manifest.Files);

    /// <summary>Every file under the directory, in ordinal order of its relative path.</summary>
    public async Task<DatasetManifest> CreateDirectoryManifestAsync(string directory, CancellationToken token = default)
    {
        var root = Path.GetFullPath(directory); var files = new List<DatasetFile>();
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => Path.GetRelativePath(root, p), StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            await using var stream = File.OpenRead(path);
            files.Add(new(Path.GetRelativePath(root, path).Replace('\\', '/'), stream.Length, Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false))));
        }
        return new() { Root = root, CreatedUtc = DateTimeOffset.UtcNow, Files = [.. files] };
    }
}

/// <summary>Listing of a folder's files with their sizes and hashes.</summary>
public sealed class DatasetManifest
{
    public string Schema { get; set; } = "pelbetor.dataset-manifest.v1";
    public string Root { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public DatasetFile[] Files { get; set; } = [];
}

public sealed record DatasetFile(string RelativePath, long Length, string Sha256);

/// <summary>Stable hash of a scientific value, shared with <see cref="PrimeJson.Hash"/>.</summary>
public static class ScientificReliability
{
    public static string Hash<T>(T value) => PrimeJson.Hash(value);
}

/// <summary>A reviewed input file named by path and upper-case SHA-256.</summary>
public sealed record ReferenceInputHash(string Path, string Sha256);

/// <summary>Assignment evidence attached to the assistant context.</summary>
public sealed record AssignmentEvidenceCard;
