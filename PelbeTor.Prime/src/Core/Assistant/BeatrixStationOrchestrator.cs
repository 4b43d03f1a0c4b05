using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Custody helpers of the Beatrix station: canonical hashes, engine fingerprint, raw-input manifest and link checks.</summary>
public static class BeatrixStationOrchestrator
{
    /// <summary>Upper-case SHA-256 of the canonical form of a JSON text: no whitespace, object members in ordinal key order, strings escaped one way, numbers as written; duplicate keys are refused.</summary>
    public static string CanonicalJsonHash(string json)
    {
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowDuplicateProperties = false });
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            Write(writer, document.RootElement);
        return Convert.ToHexString(SHA256.HashData(buffer.ToArray()));

        static void Write(Utf8JsonWriter w, JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    w.WriteStartObject();
                    foreach (var p in e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)) { w.WritePropertyName(p.Name); Write(w, p.Value); }
                    w.WriteEndObject(); break;
                case JsonValueKind.Array:
                    w.WriteStartArray(); foreach (var item in e.EnumerateArray()) Write(w, item); w.WriteEndArray(); break;
                case JsonValueKind.String: w.WriteStringValue(e.GetString()); break;
                default: w.WriteRawValue(e.GetRawText(), skipInputValidation: true); break;
            }
        }
    }

    /// <summary>JSON manifest (path, size, SHA-256) of the engine assemblies.</summary>
    public static string EngineDependencyManifestJson(params string[] assemblyPaths)
    {
        if (assemblyPaths.Length == 0 || assemblyPaths.Any(p => string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p)))
            throw new ArgumentException("Engine assemblies need absolute paths / Los ensamblados del motor necesitan rutas absolutas.");
        var assemblies = assemblyPaths.Select(Path.GetFullPath).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .Select(p => new { Path = p, Length = new FileInfo(p).Length, Sha256 = TraceabilityService.ComputeFileSha256(p) }).ToArray();
        return JsonSerializer.Serialize(new { Schema = "pelbetor.beatrix-station.engine-dependencies.v1", Assemblies = assemblies });
    }

    /// <summary>The hash of <see cref="EngineDependencyManifestJson"/>, so a plan's fingerprint and the stored manifest agree.</summary>
    public static string EngineDependencyFingerprint(params string[] assemblyPaths) => CanonicalJsonHash(EngineDependencyManifestJson(assemblyPaths));

    /// <summary>
    /// Manifest of the raw files of the given experiments (and processing number) under a Bruker root:
    /// every file of each experiment folder except the other processings under pdata; no links.
    /// </summary>
    public static async Task<DatasetManifest> CaptureOriginalInputManifestAsync(string root, int[] experiments, int processNumber, CancellationToken ct = default)
    {
        if (experiments.Length == 0 || experiments.Any(e => e < 1) || processNumber < 1) throw new ArgumentException("Experiments and processing number must be positive / Experimentos y pdata deben ser positivos.");
        root = Path.GetFullPath(root); RequireUnlinkedPath(root);
        var files = new List<DatasetFile>();
        foreach (int experiment in experiments.Distinct().Order())
        {
            string folder = Path.Combine(root, experiment.ToString(System.Globalization.CultureInfo.InvariantCulture)), processing = Path.Combine(folder, "pdata", processNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!Directory.Exists(folder) || !Directory.Exists(processing)) throw new DirectoryNotFoundException($"Missing raw data / Faltan datos originales: {processing}");
            foreach (var path in Directory.EnumerateFileSystemEntries(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
            {
                ct.ThrowIfCancellationRequested();
                var info = new FileInfo(path);
                if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException($"Linked entry in raw data / Enlace en datos originales: {path}");
                string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                string inFolder = Path.GetRelativePath(folder, path).Replace('\\', '/');
                if (info.Attributes.HasFlag(FileAttributes.Directory) || inFolder.StartsWith("pdata/", StringComparison.Ordinal) && !(inFolder + "/").StartsWith($"pdata/{processNumber}/", StringComparison.Ordinal)) continue;
                await using var stream = File.OpenRead(path);
                files.Add(new(relative, stream.Length, Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false))));
            }
        }
        return new() { Root = root, CreatedUtc = DateTimeOffset.UtcNow, Files = [.. files.OrderBy(f => f.RelativePath, StringComparer.Ordinal)] };
    }

    /// <summary>Throws when the path or one of its parents is a symbolic link or reparse point; parts that do not exist yet are skipped.</summary>
    public static void RequireUnlinkedPath(string path)
    {
        for (string? current = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (info.Exists && (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                throw new IOException($"Symbolic link or reparse point refused / Se rechaza un enlace simbólico: {current}");
        }
    }
}
