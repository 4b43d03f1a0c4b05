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
    /// <summary>Numeric sub-folders of root, sorted by number, with their acquisition parameters.</summary>
    public IReadOnlyList<NumericExperimentInfo> Discover(string root, int process = 1, IReadOnlyList<CalibrationProfile>? profiles = null)
        => throw new NotImplementedException("P3");

    /// <summary>The processed 1r spectrum of one experiment, with the ppm axis OFFSET − i·SW_p/SF/SI.</summary>
    public SpectrumData Load(string root, int experiment, int process)
        => throw new NotImplementedException("P3");
}

/// <summary>Refuses 2D experiments (acqu2s, ser, 2rr, PARMODE &gt; 0) and incomplete 1D folders before import.</summary>
public static class Bruker2DImportGuard
{
    public static void RequireOneDimensionalSeries(string root, int[] experiments, int process)
        => throw new NotImplementedException("P3");
}

/// <summary>Splits discovered experiments into gradient ramps and tells complete ones.</summary>
public static class RampDetector
{
    public static IEnumerable<IReadOnlyList<NumericExperimentInfo>> Split(IReadOnlyList<NumericExperimentInfo> experiments)
        => throw new NotImplementedException("P3");

    public static bool IsComplete(IReadOnlyList<NumericExperimentInfo> ramp)
        => throw new NotImplementedException("P3");
}

/// <summary>Solute and solute + solvent masses, in mg, written in a title file.</summary>
public sealed record TitleWeighing(double? SoluteMg, double? TotalMg);

/// <summary>Reads the weighings written in a Bruker title file.</summary>
public static class TitleWeighings
{
    /// <summary>Null when the title holds no weighings; path is provenance for messages only.</summary>
    public static TitleWeighing? Parse(string title, string path)
        => throw new NotImplementedException("P3");
}

public static class PipeExtensions
{
    public static TResult Pipe<T, TResult>(this T value, Func<T, TResult> next) => next(value);
}
