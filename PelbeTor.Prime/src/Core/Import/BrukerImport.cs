using System.Buffers.Binary;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>Acquisition parameters of one numbered Bruker experiment folder (acqus + pdata/&lt;p&gt;/title).</summary>
public sealed record NumericExperimentInfo
{
    public int Number { get; init; }
    /// <summary>Full path of the experiment folder.</summary>
    public string Directory { get; init; } = "";
    /// <summary>##$RG.</summary>
    public double? ReceiverGain { get; init; }
    /// <summary>##$NS.</summary>
    public int? ScanCount { get; init; }
    /// <summary>##$PULPROG.</summary>
    public string PulseProgram { get; init; } = "";
    /// <summary>##$NUC1, e.g. "1H".</summary>
    public string ObservedNucleus { get; init; } = "";
    /// <summary>##$SOLVENT.</summary>
    public string Solvent { get; init; } = "";
    /// <summary>Δ = D[20], in s.</summary>
    public double BigDeltaSeconds { get; init; }
    /// <summary>Gradient pulse length p30 (P[30]), in s; bipolar sequences use 2·p30 as δ.</summary>
    public double? GradientPulseSeconds { get; init; }
    /// <summary>Gradient recovery delay τ = D[16], in s.</summary>
    public double? GradientRecoverySeconds { get; init; }
    /// <summary>##$PROBHD.</summary>
    public string ProbeHeader { get; init; } = "";
    /// <summary>##$TE, in K.</summary>
    public double? TemperatureK { get; init; }
    /// <summary>GPZ[6], percent of Gmax (0–100).</summary>
    public double? GradientPercent { get; init; }
    /// <summary>GPNAM[6], e.g. "SMSQ10.100".</summary>
    public string GradientShape { get; init; } = "";
    /// <summary>Plain text of pdata/&lt;p&gt;/title.</summary>
    public string Title { get; init; } = "";
}

/// <summary>One processed real spectrum (pdata/&lt;p&gt;/1r) on its descending ppm axis.</summary>
public sealed record SpectrumData
{
    public int ExperimentNumber { get; init; }
    public double[] Ppm { get; init; } = [];
    /// <summary>Stored 1r values; multiply by ProcessedIntensityScale for absolute amplitude.</summary>
    public double[] Intensity { get; init; } = [];
    public string SourcePath { get; init; } = "";
    /// <summary>2^NC_proc.</summary>
    public double ProcessedIntensityScale { get; init; } = 1;
}

/// <summary>Reads Bruker 1D experiment folders: acqus, pdata/&lt;p&gt;/procs, 1r and title.</summary>
public sealed class BrukerSpectrumService
{
    /// <summary>Numeric sub-folders of root holding an acqus, sorted by number, with their acquisition parameters.
    /// Every timing is read whatever the profiles; callers validate a profile against the returned acquisitions.</summary>
    public IReadOnlyList<NumericExperimentInfo> Discover(string root, int process = 1, IReadOnlyList<CalibrationProfile>? profiles = null)
    {
        var result = new List<NumericExperimentInfo>();
        foreach (var dir in Directory.EnumerateDirectories(Path.GetFullPath(root)))
            if (int.TryParse(Path.GetFileName(dir), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0 && File.Exists(Path.Combine(dir, "acqus")))
                result.Add(Read(dir, n, process));
        return [.. result.OrderBy(e => e.Number)];
    }

    static NumericExperimentInfo Read(string dir, int number, int process)
    {
        var a = Jcamp.Read(Path.Combine(dir, "acqus"));
        string title = Path.Combine(dir, "pdata", process.ToString(CultureInfo.InvariantCulture), "title");
        return new()
        {
            Number = number, Directory = dir, ReceiverGain = Jcamp.Number(a, "RG"), ScanCount = Jcamp.Number(a, "NS") is { } ns ? (int)ns : null,
            PulseProgram = Jcamp.Text(a, "PULPROG"), ObservedNucleus = Jcamp.Text(a, "NUC1"), Solvent = Jcamp.Text(a, "SOLVENT"),
            BigDeltaSeconds = Jcamp.Number(a, "D", 20) ?? 0, GradientPulseSeconds = Jcamp.Number(a, "P", 30) * 1e-6, GradientRecoverySeconds = Jcamp.Number(a, "D", 16),
            ProbeHeader = Jcamp.Text(a, "PROBHD"), TemperatureK = Jcamp.Number(a, "TE"), GradientPercent = Jcamp.Number(a, "GPZ", 6),
            GradientShape = Jcamp.Text(a, "GPNAM", 6), Title = File.Exists(title) ? File.ReadAllText(title).Trim() : ""
        };
    }

    /// <summary>The processed 1r spectrum (or another processed file such as 1i) of one experiment, with the ppm axis OFFSET − i·SW_p/SF/SI.</summary>
    public SpectrumData Load(string root, int experiment, int process, string data = "1r")
    {
        string pdata = Path.Combine(Path.GetFullPath(root), experiment.ToString(CultureInfo.InvariantCulture), "pdata", process.ToString(CultureInfo.InvariantCulture));
        var p = Jcamp.Read(Path.Combine(pdata, "procs"));
        double Need(string key) => Jcamp.Number(p, key) ?? throw new InvalidDataException($"procs de exp. {experiment} sin ${key}.");
        int si = (int)Need("SI"), nc = (int)(Jcamp.Number(p, "NC_proc") ?? 0), dtype = (int)(Jcamp.Number(p, "DTYPP") ?? 0);
        double offset = Need("OFFSET"), swp = Need("SW_p"), sf = Need("SF");
        bool big = (Jcamp.Number(p, "BYTORDP") ?? 0) == 1;
        if (si < 2 || dtype is not (0 or 2) || !double.IsFinite(offset) || !(swp > 0) || !(sf > 0))
            throw new InvalidDataException($"procs de exp. {experiment}: SI, DTYPP, OFFSET, SW_p o SF no válidos.");
        string path = Path.Combine(pdata, data);
        byte[] bytes = File.ReadAllBytes(path);
        int size = dtype == 0 ? 4 : 8;
        if (bytes.Length < si * size) throw new InvalidDataException($"{data} de exp. {experiment} tiene {bytes.Length} bytes; SI={si} requiere {si * size}.");
        var values = new double[si];
        for (int i = 0; i < si; i++)
        {
            var span = bytes.AsSpan(i * size, size);
            values[i] = dtype == 0
                ? big ? BinaryPrimitives.ReadInt32BigEndian(span) : BinaryPrimitives.ReadInt32LittleEndian(span)
                : big ? BinaryPrimitives.ReadDoubleBigEndian(span) : BinaryPrimitives.ReadDoubleLittleEndian(span);
        }
        double step = swp / sf / si;
        return new() { ExperimentNumber = experiment, Ppm = [.. Enumerable.Range(0, si).Select(i => offset - i * step)], Intensity = values, SourcePath = path, ProcessedIntensityScale = Math.Pow(2, nc) };
    }
}

/// <summary>JCAMP-DX parameter files of Bruker (acqus, procs): ##$NAME= value, arrays as "(0..n)" followed by values.</summary>
static class Jcamp
{
    static readonly Regex Token = new(@"<[^>]*>|[^\s<]+", RegexOptions.Compiled);

    public static Dictionary<string, string[]> Read(string path)
    {
        var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in ("\n" + File.ReadAllText(path).Replace("\r", "")).Split("\n##").Skip(1))
        {
            int eq = record.IndexOf('=');
            if (eq < 0 || !record.StartsWith('$')) continue;
            string value = Regex.Replace(record[(eq + 1)..], @"\$\$[^\n]*", "").Trim();
            if (Regex.Match(value, @"^\(\d+\.\.\d+\)") is { Success: true } m) value = value[m.Length..];
            result[record[1..eq].Trim()] = [.. Token.Matches(value).Select(t => t.Value)];
        }
        return result;
    }

    static string? Raw(Dictionary<string, string[]> p, string key, int index) => p.TryGetValue(key, out var v) && index < v.Length ? v[index] : null;

    public static double? Number(Dictionary<string, string[]> p, string key, int index = 0)
        => double.TryParse(Raw(p, key, index), NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : null;

    public static string Text(Dictionary<string, string[]> p, string key, int index = 0) => Raw(p, key, index)?.Trim('<', '>').Trim() ?? "";
}

/// <summary>Refuses 2D experiments (acqu2s, ser, 2rr, PARMODE &gt; 0) and incomplete 1D folders before import.</summary>
public static class Bruker2DImportGuard
{
    public static void RequireOneDimensionalSeries(string root, int[] experiments, int process)
    {
        foreach (int n in experiments)
        {
            string dir = Path.Combine(Path.GetFullPath(root), n.ToString(CultureInfo.InvariantCulture)), pdata = Path.Combine(dir, "pdata", process.ToString(CultureInfo.InvariantCulture));
            if (!File.Exists(Path.Combine(dir, "acqus"))) throw new InvalidDataException($"El experimento {n} no existe o no tiene acqus.");
            if (File.Exists(Path.Combine(dir, "acqu2s")) || File.Exists(Path.Combine(dir, "ser")) || File.Exists(Path.Combine(pdata, "2rr"))
                || Jcamp.Number(Jcamp.Read(Path.Combine(dir, "acqus")), "PARMODE") > 0)
                throw new InvalidDataException($"El experimento {n} es 2D (acqu2s, ser, 2rr o PARMODE>0): importe una serie de experimentos 1D.");
            if (!File.Exists(Path.Combine(pdata, "1r")) || !File.Exists(Path.Combine(pdata, "procs")))
                throw new InvalidDataException($"Falta pdata/{process}/1r o procs en el experimento {n}: procese el espectro antes de importarlo.");
        }
    }
}

/// <summary>Splits discovered experiments into gradient ramps and tells complete ones.</summary>
public static class RampDetector
{
    /// <summary>Runs of experiments, in the given order, that share sequence, Δ, nucleus, solvent, probe, RG, NS and gradient
    /// shape with a non-decreasing gradient; a drop or a missing gradient starts a new ramp.</summary>
    public static IEnumerable<IReadOnlyList<NumericExperimentInfo>> Split(IReadOnlyList<NumericExperimentInfo> experiments)
    {
        var ramp = new List<NumericExperimentInfo>();
        foreach (var e in experiments)
        {
            if (ramp.Count > 0 && (e.GradientPercent is not { } g || ramp[^1].GradientPercent is not { } last || g < last || !SameRamp(ramp[0], e)))
            { yield return ramp; ramp = []; }
            ramp.Add(e);
        }
        if (ramp.Count > 0) yield return ramp;
    }

    static bool SameRamp(NumericExperimentInfo a, NumericExperimentInfo b)
        => a.PulseProgram == b.PulseProgram && a.BigDeltaSeconds == b.BigDeltaSeconds && a.ObservedNucleus == b.ObservedNucleus && a.Solvent == b.Solvent
           && a.ProbeHeader == b.ProbeHeader && a.ReceiverGain == b.ReceiverGain && a.ScanCount == b.ScanCount && a.GradientShape == b.GradientShape;

    /// <summary>At least three distinct gradients, all present, within 0–100 % and non-decreasing (the import's own minimum).</summary>
    public static bool IsComplete(IReadOnlyList<NumericExperimentInfo> ramp)
        => ramp.All(e => e.GradientPercent is >= 0 and <= 100) && ramp.Select(e => e.GradientPercent).Distinct().Count() >= 3
           && ramp.Zip(ramp.Skip(1)).All(p => p.First.GradientPercent <= p.Second.GradientPercent);
}

/// <summary>Solute and solute + solvent masses, in mg, written in a title file.</summary>
public sealed record TitleWeighing(double? SoluteMg, double? TotalMg);

/// <summary>Reads the weighings written in a Bruker title file.</summary>
public static class TitleWeighings
{
    const string Mass = @"(\d+(?:[.,]\d+)?)\s*mg\b";
    static readonly Regex Total = new(@"(?:total|soluto\s*\+\s*disolvente|solute\s*\+\s*solvent)\s*[:=]?\s*" + Mass, RegexOptions.IgnoreCase | RegexOptions.Compiled),
        Solvent = new(@"(?:disolvente|solvent)\s*[:=]?\s*" + Mass, RegexOptions.IgnoreCase | RegexOptions.Compiled),
        Solute = new(@"(?:soluto|solute|muestra|sample|pol[ií]mero|polymer|resina|resin)\s*[:=]?\s*" + Mass, RegexOptions.IgnoreCase | RegexOptions.Compiled),
        Any = new(Mass, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Labelled masses ("soluto 12 mg", "total 612 mg" or "soluto + disolvente 612 mg", "disolvente 600 mg"), else the
    /// first two unlabelled "x mg" as solute then total. Null when the title holds no weighings; path is provenance for messages only.</summary>
    public static TitleWeighing? Parse(string title, string path)
    {
        static double? Value(Match m) => m.Success ? double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : null;
        var total = Total.Match(title);
        // The total's own label contains the solute and solvent words, so it is blanked before they are looked for.
        string rest = total.Success ? title.Remove(total.Index, total.Length) : title;
        double? solute = Value(Solute.Match(rest)), sum = Value(total) ?? (Value(Solvent.Match(rest)) is { } solvent && solute is { } s ? s + solvent : null);
        if (solute is null && sum is null)
        {
            var plain = Any.Matches(title);
            if (plain.Count < 2) return null;
            (solute, sum) = (Value(plain[0]), Value(plain[1]));
        }
        return new(solute, sum);
    }
}

public static class PipeExtensions
{
    public static TResult Pipe<T, TResult>(this T value, Func<T, TResult> next) => next(value);
}
