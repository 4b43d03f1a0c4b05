using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.Prime;

namespace PelbeTor.DesktopUi;

/// <summary>A probe library as its server delivers it: identity, revision and the reviewed gradient profiles.</summary>
public sealed class ProbeLibraryDocument
{
    public const string CurrentSchema = "pelbetor.probe-library.v1";
    public string Schema { get; set; } = CurrentSchema;
    public string Id { get; set; } = "";
    public string Revision { get; set; } = "";
    public CalibrationProfile[] Profiles { get; set; } = [];
}

/// <summary>Where the library is fetched from: https, or http on this machine (loopback). Empty: no synchronisation.</summary>
public sealed class ProbeLibrarySettings
{
    public string Address { get; set; } = "";
}

/// <summary>The last library fetched, kept byte for byte so its SHA-256 can be recomputed offline.</summary>
public sealed class ProbeLibraryCache
{
    public string Source { get; set; } = "";
    public DateTimeOffset RetrievedUtc { get; set; }
    public string Content { get; set; } = "";
}

/// <summary>
/// Keeps the probe library for ProbeLibraryCalibration. At start-up it fetches the library from the address in
/// probe-library-settings.json, checks it, stamps every profile with the library entry (id, revision, address, SHA-256 of
/// the file) and caches it; when the server cannot be reached, the last cached copy is kept. Status tells which.
/// </summary>
public sealed class ProbeLibraryRuntime(string folder)
{
    const int MaximumBytes = 1_000_000;

    public static ProbeLibraryRuntime Shared { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeTor Prime"));

    public string SettingsPath => Path.Combine(folder, "probe-library-settings.json");
    public string CachePath => Path.Combine(folder, "probe-library.json");
    /// <summary>Reviewed profiles ready for ProbeLibraryCalibration.Apply; empty until a library is fetched or cached.</summary>
    public IReadOnlyList<CalibrationProfile> Profiles { get; private set; } = [];
    public string Status { get; private set; } = "Probe library not synchronised yet / Biblioteca de sondas aún sin sincronizar.";

    public async Task AutoSynchronizeAsync()
    {
        try
        {
            string address = File.Exists(SettingsPath) ? (JsonSerializer.Deserialize<ProbeLibrarySettings>(await File.ReadAllTextAsync(SettingsPath), PrimeJson.Options)?.Address ?? "").Trim() : "";
            if (address.Length == 0)
            {
                KeepCached("No probe-library address in " + SettingsPath + " / Sin dirección de biblioteca de sondas en " + SettingsPath);
                return;
            }
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) || uri.UserInfo.Length > 0)
                throw new InvalidDataException("The probe-library address must be https, or http on loopback, without credentials / La dirección debe ser https, o http en loopback, sin credenciales.");
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Probe library: HTTP {(int)response.StatusCode}");
            await response.Content.LoadIntoBufferAsync(MaximumBytes);
            string content = await response.Content.ReadAsStringAsync();
            var profiles = Read(content, address);
            Directory.CreateDirectory(folder);
            await PrimeJson.SaveAsync(CachePath, new ProbeLibraryCache { Source = address, RetrievedUtc = DateTimeOffset.UtcNow, Content = content });
            Profiles = profiles;
            Status = $"Probe library synchronised / Biblioteca de sondas sincronizada: {profiles[0].ProbeLibrary!.Describe()} · {profiles.Length} profiles";
        }
        catch (Exception failure) when (failure is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            KeepCached("Probe library not reached / Biblioteca de sondas no alcanzada: " + failure.Message);
        }
    }

    /// <summary>Checks a library file and returns its profiles, each stamped with the library entry it comes from.</summary>
    public static CalibrationProfile[] Read(string content, string source)
    {
        var document = JsonSerializer.Deserialize<ProbeLibraryDocument>(content, PrimeJson.Options) ?? throw new InvalidDataException("Empty probe library / Biblioteca vacía.");
        if (document.Schema != ProbeLibraryDocument.CurrentSchema || string.IsNullOrWhiteSpace(document.Id) || string.IsNullOrWhiteSpace(document.Revision)
            || document.Profiles is not { Length: > 0 } || document.Profiles.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != document.Profiles.Length)
            throw new InvalidDataException("Not a probe library: schema, id, revision and uniquely named profiles are required / No es una biblioteca de sondas válida.");
        string sha = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content)));
        foreach (var profile in document.Profiles)
        {
            profile.ProbeLibrary = new ProbeLibraryEntry { Id = document.Id, Revision = document.Revision, Source = source, Sha256 = sha };
            profile.Validate();
        }
        return document.Profiles;
    }

    void KeepCached(string reason)
    {
        try
        {
            var cache = File.Exists(CachePath) ? JsonSerializer.Deserialize<ProbeLibraryCache>(File.ReadAllText(CachePath), PrimeJson.Options) : null;
            Profiles = cache is null ? [] : Read(cache.Content, cache.Source);
            Status = reason + (cache is null ? "" : $"\nCached copy of {cache.RetrievedUtc:u} in use / Copia guardada en uso: {Profiles[0].ProbeLibrary!.Describe()}");
        }
        catch (Exception failure) when (failure is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            Profiles = [];
            Status = reason + "\nCached copy unusable / Copia guardada inutilizable: " + failure.Message;
        }
    }
}
