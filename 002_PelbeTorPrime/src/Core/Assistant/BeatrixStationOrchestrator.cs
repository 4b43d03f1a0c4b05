namespace PelbeTor.Core;

/// <summary>Custody helpers of the Beatrix station: canonical hashes, engine fingerprint, raw-input manifest and link checks.</summary>
public static class BeatrixStationOrchestrator
{
    /// <summary>Upper-case SHA-256 of the canonical form of a JSON text.</summary>
    public static string CanonicalJsonHash(string json) => throw new NotImplementedException("P10");

    /// <summary>JSON manifest (path, size, SHA-256) of the engine assemblies.</summary>
    public static string EngineDependencyManifestJson(params string[] assemblyPaths) => throw new NotImplementedException("P10");

    /// <summary>The hash of <see cref="EngineDependencyManifestJson"/>, so a plan's fingerprint and the stored manifest agree.</summary>
    public static string EngineDependencyFingerprint(params string[] assemblyPaths) => CanonicalJsonHash(EngineDependencyManifestJson(assemblyPaths));

    /// <summary>Manifest of the raw files of the given experiments (and processing number) under a Bruker root.</summary>
    public static Task<DatasetManifest> CaptureOriginalInputManifestAsync(string root, int[] experiments, int processNumber, CancellationToken ct = default) => throw new NotImplementedException("P10");

    /// <summary>Throws when the path or one of its parents is a symbolic link or reparse point.</summary>
    public static void RequireUnlinkedPath(string path) => throw new NotImplementedException("P10");
}
