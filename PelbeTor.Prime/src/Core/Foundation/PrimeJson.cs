using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Prime;

/// <summary>The one JSON contract of Prime archives: PascalCase names, NaN allowed, deterministic output.</summary>
public static class PrimeJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>Options for provider-written files; the same object as <see cref="PrimeJson.Options"/>.</summary>
    public static class JsonDefaults
    {
        public static JsonSerializerOptions Options => PrimeJson.Options;
    }

    /// <summary>Deep copy through the archive contract, so a clone is what a saved and reopened value would be.</summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;

    /// <summary>Upper-case SHA-256 of the canonical JSON of the value.</summary>
    public static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Options)));

    public static async Task<T> ReadAsync<T>(string path, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("Archivo JSON vacío: " + path);
    }

    /// <summary>Writes beside the target first and then replaces it, so a failed write never leaves half a file.</summary>
    public static async Task SaveAsync<T>(string path, T value, CancellationToken ct = default)
    {
        string full = Path.GetFullPath(path), temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                await JsonSerializer.SerializeAsync(stream, value, Options, ct).ConfigureAwait(false);
            File.Move(temporary, full, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
