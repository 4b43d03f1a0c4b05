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
    public static RegionCorpus? Corpus => throw new NotImplementedException("P9");
    public static string LoadError { get; private set; } = "";

    public static RegionScan Scan(SpectrumData spectrum, NumericExperimentInfo experiment, string fingerprint, bool includeLaboratory)
        => throw new NotImplementedException("P9");

    /// <summary>"1H", "13C"…: mass number first, element symbol with its usual case.</summary>
    public static string NucleusKey(string? nucleus)
    {
        string s = new((nucleus ?? "").Where(char.IsLetterOrDigit).ToArray());
        string digits = new(s.Where(char.IsDigit).ToArray()), letters = new(s.Where(char.IsLetter).ToArray());
        if (letters.Length == 0) return digits;
        return digits + char.ToUpperInvariant(letters[0]) + letters[1..].ToLowerInvariant();
    }

    /// <summary>Case- and space-insensitive solvent key; deuterated and protonated names stay distinct.</summary>
    public static string SolventKey(string? solvent)
        => new string((solvent ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}

/// <summary>Documentary assignment hints for one shift of a scanned spectrum.</summary>
public static class SpectralAssignmentAdvice
{
    public static IEnumerable<RegionMatch> Matches(RegionScan scan, double ppm) => throw new NotImplementedException("P9");
}
