/*
 * Loads the JSON catalogue of chemical-shift windows embedded in the assembly, once and on first
 * access, and flattens each group's windows into StructuralRegion entries carrying canonical
 * nucleus and solvent keys. Scan picks local maxima of an anchor spectrum that stand well above
 * the noise. It then keeps the catalogue regions whose nucleus and solvent keys equal the
 * experiment's, optionally dropping the laboratory family. Matches takes that scan and one shift
 * and ranks the regions holding the shift by how well their group is covered by detected peaks.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>One documented chemical-shift window of a structural group, solvent signal or impurity.</summary>
public sealed class StructuralRegion
{
    public string Group { get; set; } = "";
    public string Family { get; set; } = "";
    public string TitleEs { get; set; } = "";
    public string TitleEn { get; set; } = "";
    public string Nucleus { get; set; } = "";
    public string Solvent { get; set; } = "";
    public double MinPpm { get; set; }
    public double MaxPpm { get; set; }
    public double SearchPaddingPpm { get; set; }
    public bool RuntimeCandidate { get; set; } = true;
    public bool SourceConflict { get; set; }
    public string EvidenceEs { get; set; } = "";
    public string EvidenceEn { get; set; } = "";
    public string CheckEs { get; set; } = "";
    public string CheckEn { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string SourceLocator { get; set; } = "";

    /// <summary>
    /// A blank title in the requested language falls back to the group id; any language other than
    /// "es" reads the English title.
    /// </summary>
    public string Title(string language)
    {
        string title = language == "es" ? TitleEs : TitleEn;
        return string.IsNullOrWhiteSpace(title) ? Group : title;
    }
}

/// <summary>A published source of the catalogue's windows.</summary>
public sealed class RegionSource
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Year { get; set; }
    public string Doi { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>The embedded regions catalogue with the SHA-256 of its bytes.</summary>
public sealed class RegionCorpus
{
    public string Schema { get; set; } = "pelbetor.structural-regions.v1";
    /// <summary>
    /// Uppercase hex SHA-256 of the raw resource bytes, so it changes with any byte of the file,
    /// formatting included.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public RegionSource[] Sources { get; set; } = [];
    public StructuralRegion[] Regions { get; set; } = [];
}

/// <summary>Peaks of an anchor spectrum and the catalogue regions compatible with its nucleus and solvent.</summary>
public sealed class RegionScan
{
    public string Fingerprint { get; set; } = "";
    public int Experiment { get; set; }
    public string Nucleus { get; set; } = "";
    public string Solvent { get; set; } = "";
    public bool IncludeLaboratory { get; set; }
    public double[] PeakPpm { get; set; } = [];
    public StructuralRegion[] Regions { get; set; } = [];
}

/// <summary>One catalogue region containing a shift, with the windows of its group holding a peak.</summary>
public sealed record RegionMatch(StructuralRegion Region, int CompanionWindows, int TotalWindows);

/// <summary>Loads the embedded catalogue and scans a spectrum against it.</summary>
public static class StructuralRegions
{
    const string Resource = "PelbeTor.Core.structural_regions.json";
    /// <summary>Local maxima at least this many noise units above the median count as peaks (as Signals.Detect).</summary>
    const double MinimumSnr = 8;
    /// <summary>
    /// Load runs at most once; because it catches its own exceptions, a failed load is cached as
    /// null and is not retried for the life of the process.
    /// </summary>
    static readonly Lazy<RegionCorpus?> Loaded = new(Load);
    public static RegionCorpus? Corpus => Loaded.Value;
    /// <summary>
    /// Set only when loading fails; stays empty after a successful load.
    /// </summary>
    public static string LoadError { get; private set; } = "";

    public static RegionScan Scan(SpectrumData spectrum, NumericExperimentInfo experiment, string fingerprint, bool includeLaboratory)
    {
        // Touching Corpus triggers the one-time load, so the first scan also pays for parsing the
        // catalogue.
        var corpus = Corpus ?? throw new InvalidDataException("Regions catalogue unavailable: " + LoadError);
        double[] x = spectrum.Ppm, y = spectrum.Intensity;
        // At least five points are needed because the peak loop compares each point with
        // neighbours two positions away from the ends.
        if (x.Length != y.Length || x.Length < 5 || y.Any(v => !double.IsFinite(v))) throw new InvalidDataException("The anchor spectrum needs a finite intensity per ppm point.");
        // The baseline is the median intensity, and a peak's height is measured from it in units
        // of the noise estimate.
        double noise = Signals.Noise(y), baseline = Signals.Median(y);
        var peaks = new List<double>();
        // The first two and last two points are never tested. A point must be strictly above its
        // left neighbour and at least equal to its right one, so a two-point flat top counts once,
        // at its left point. Example: baseline 1, noise 0.5 and a point at 5 give (5 − 1) / 0.5 =
        // 8, which is just accepted.
        for (int i = 2; i < y.Length - 2; i++)
            if (y[i] > y[i - 1] && y[i] >= y[i + 1] && (y[i] - baseline) / noise >= MinimumSnr) peaks.Add(x[i]);
        // Both sides go through the same keys, so "1h" and "CDCL3" in the experiment header
        // compare equal to catalogue entries "1H" and "CDCl3".
        string nucleus = NucleusKey(experiment.ObservedNucleus), solvent = SolventKey(experiment.Solvent);
        return new RegionScan
        {
            Fingerprint = fingerprint, Experiment = experiment.Number, Nucleus = nucleus, Solvent = solvent, IncludeLaboratory = includeLaboratory,
            PeakPpm = [.. peaks],
            Regions = [.. corpus.Regions.Where(r => r.RuntimeCandidate && !r.SourceConflict && NucleusKey(r.Nucleus) == nucleus
                && SolventKey(r.Solvent) == solvent && (includeLaboratory || r.Family != "laboratory"))]
        };
    }

    static RegionCorpus? Load()
    {
        try
        {
            using var stream = typeof(StructuralRegions).Assembly.GetManifestResourceStream(Resource) ?? throw new InvalidDataException("Missing resource " + Resource);
            // The bytes are buffered whole so the same array feeds both the JSON parser and the
            // SHA-256 hash.
            using var buffer = new MemoryStream(); stream.CopyTo(buffer); byte[] bytes = buffer.ToArray();
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            string schema = root.GetProperty("schema").GetString()!;
            // A catalogue with any other schema string is rejected rather than read under a
            // different layout.
            if (schema != new RegionCorpus().Schema) throw new InvalidDataException("Unknown catalogue schema " + schema);
            var sources = root.GetProperty("sources").Deserialize<RegionSource[]>(Json)!;
            var defaults = root.GetProperty("defaults");
            var families = root.GetProperty("families");
            var regions = new List<StructuralRegion>();
            // Each group names a family (whose evidence and check texts are shared) and a source
            // that must be listed in "sources"; an unknown source fails the whole load.
            foreach (var g in root.GetProperty("groups").EnumerateArray())
            {
                string Text(string name) => g.GetProperty(name).GetString()!;
                string family = Text("family"), source = Text("source");
                if (!sources.Any(s => s.Id == source)) throw new InvalidDataException("Unknown source " + source);
                var texts = families.GetProperty(family);
                foreach (var set in g.GetProperty("windows").EnumerateObject())
                {
                    string[] key = set.Name.Split('/');
                    // Window keys have the form "nucleus/solvent"; a key without a slash, or whose
                    // solvent is not one NormalizeSolvent knows, yields an empty solvent and is
                    // refused. Catalogue solvents are therefore always canonical names.
                    string nucleus = NucleusKey(key[0]), solvent = key.Length == 2 ? InternalReferenceCatalogue.NormalizeSolvent(key[1]) : "";
                    if (solvent.Length == 0) throw new InvalidDataException("Bad window key " + set.Name);
                    // A nucleus missing from "defaults" makes GetProperty throw, and the catch
                    // below turns that into a failed load.
                    var d = defaults.GetProperty(nucleus);
                    // A group-level halfWidth overrides the nucleus default; the search padding
                    // below always comes from the nucleus default.
                    double half = g.TryGetProperty("halfWidth", out var h) ? h.GetDouble() : d.GetProperty("halfWidth").GetDouble();
                    foreach (var w in set.Value.EnumerateArray())
                    {
                        bool point = w.ValueKind == JsonValueKind.Number;
                        // A bare number is a centre widened by half on each side: 7.26 with half
                        // 0.05 gives 7.21–7.31. An array is read as [low, high].
                        double lo = point ? w.GetDouble() - half : w[0].GetDouble(), hi = point ? w.GetDouble() + half : w[1].GetDouble();
                        // Only array windows with a third element carry a label, which is prefixed
                        // to the evidence text.
                        string label = !point && w.GetArrayLength() > 2 ? w[2].GetString() + " " : "";
                        // The negated comparison also rejects a NaN upper bound, and a zero
                        // half-width, whose bounds coincide, counts as empty.
                        if (!double.IsFinite(lo) || !(hi > lo)) throw new InvalidDataException("Empty window in " + Text("group"));
                        // Point windows are quoted by their centre and ranges by both bounds, with
                        // two to four decimals in invariant culture.
                        string range = point ? w.GetDouble().ToString("0.00##", CultureInfo.InvariantCulture)
                            : lo.ToString("0.00##", CultureInfo.InvariantCulture) + "–" + hi.ToString("0.00##", CultureInfo.InvariantCulture);
                        string where = $"{label}δ {range} ppm ({nucleus}, {solvent}).";
                        regions.Add(new StructuralRegion
                        {
                            Group = Text("group"), Family = family, TitleEs = Text("es"), TitleEn = Text("en"), Nucleus = nucleus, Solvent = solvent,
                            MinPpm = lo, MaxPpm = hi, SearchPaddingPpm = d.GetProperty("padding").GetDouble(),
                            EvidenceEs = texts.GetProperty("evidenceEs").GetString() + ": " + where, EvidenceEn = texts.GetProperty("evidenceEn").GetString() + ": " + where,
                            CheckEs = texts.GetProperty("checkEs").GetString()!, CheckEn = texts.GetProperty("checkEn").GetString()!,
                            SourceId = source, SourceLocator = Text("locator")
                        });
                    }
                }
            }
            return new RegionCorpus { Schema = schema, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), Sources = sources, Regions = [.. regions] };
        }
        catch (Exception e)
        {
            // Every failure, including missing JSON properties and wrong value kinds, ends here,
            // and its message is what Scan reports.
            LoadError = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Declared after Loaded, but Load only runs on the first Corpus access, after the type
    /// initializer has set this field.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>"1H", "13C"…: mass number first, element symbol with its usual case.</summary>
    public static string NucleusKey(string? nucleus)
    {
        // Separators are dropped before splitting, so "13 C", "C13" and "13c" all become "13C";
        // null gives "".
        string s = new((nucleus ?? "").Where(char.IsLetterOrDigit).ToArray());
        string digits = new(s.Where(char.IsDigit).ToArray()), letters = new(s.Where(char.IsLetter).ToArray());
        if (letters.Length == 0) return digits;
        // Digits always go first, whatever the input order; a name with no letters stays only its
        // digits.
        return digits + char.ToUpperInvariant(letters[0]) + letters[1..].ToLowerInvariant();
    }

    /// <summary>The shared solvent name of <see cref="InternalReferenceCatalogue.NormalizeSolvent"/>; an unknown name keeps its own
    /// case- and space-insensitive key. Deuterated and protonated names stay distinct.</summary>
    public static string SolventKey(string? solvent) => InternalReferenceCatalogue.NormalizeSolvent(solvent) is { Length: > 0 } known ? known
        : new string((solvent ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}

/// <summary>Documentary assignment hints for one shift of a scanned spectrum.</summary>
public static class SpectralAssignmentAdvice
{
    /// <summary>Regions of the scan containing the shift; each with how many windows of its group hold a scanned peak. Best-covered groups first.</summary>
    public static IEnumerable<RegionMatch> Matches(RegionScan scan, double ppm)
    {
        ArgumentNullException.ThrowIfNull(scan);
        // A non-finite shift matches nothing rather than throwing.
        if (!double.IsFinite(ppm)) return [];
        // Ordering is by covered fraction, then by companion count, then narrower window first,
        // then group id. For example, a group with 2 of 3 windows hit (0.67) ranks above one with
        // 1 of 2 (0.5).
        return scan.Regions.GroupBy(r => r.Group).SelectMany(g =>
            {
                // Companions counts windows of the group that contain at least one scanned peak.
                // Total is every window of the group in the scan, whether or not it contains the
                // queried shift.
                int companions = g.Count(r => scan.PeakPpm.Any(p => PrimeKnowledge.Inside(r, p))), total = g.Count();
                // Only regions containing the queried shift are returned, but each one carries its
                // whole group's coverage.
                return g.Where(r => PrimeKnowledge.Inside(r, ppm)).Select(r => new RegionMatch(r, companions, total));
            })
            .OrderByDescending(m => (double)m.CompanionWindows / m.TotalWindows).ThenByDescending(m => m.CompanionWindows)
            .ThenBy(m => m.Region.MaxPpm - m.Region.MinPpm).ThenBy(m => m.Region.Group, StringComparer.Ordinal).ToArray();
    }
}
