namespace PelbeTor.Core;

/// <summary>Linear fit of ln(I/I₀) against X = (b − b₀)·1e-9: points, all-valid baseline and saved selection.</summary>
public sealed class LogFitResult
{
    /// <summary>"log-attenuation-ols-selection-v1" or "prime-peak-log-snr-v1".</summary>
    public string Version { get; set; } = "";
    /// <summary>"snr", "snr-manual" or a legacy OLS selection mode.</summary>
    public string Mode { get; set; } = "";
    public LogFitPoint[] Points { get; set; } = [];
    /// <summary>OLS over every point with a log ratio; null without support.</summary>
    public LogFitStatistics? Baseline { get; set; }
    /// <summary>OLS over the included points; null without support.</summary>
    public LogFitStatistics? Selected { get; set; }
    /// <summary>Anchor: intensity and b of the supported row with the smallest b.</summary>
    public double? I0 { get; set; }
    public double? B0Si { get; set; }
    public string Search { get; set; } = "";
    public string Notice { get; set; } = "";
    public LogNoiseSelection? NoiseSelection { get; set; }
}

/// <summary>One acquisition row of a log fit; X and LogRatio are null when ln is undefined.</summary>
public sealed class LogFitPoint
{
    public int Index { get; set; }
    public int Experiment { get; set; }
    public double BSi { get; set; }
    public double Intensity { get; set; }
    public double? X { get; set; }
    public double? LogRatio { get; set; }
    public bool Included { get; set; }
    /// <summary>"" when included; otherwise why the row is left out.</summary>
    public string Reason { get; set; } = "";
}

/// <summary>OLS statistics of ln(I/I₀) = Intercept + Slope·X; MeasuredD = −Slope (1e-9 m²/s).</summary>
public sealed class LogFitStatistics
{
    public int Count { get; set; }
    public double Intercept { get; set; }
    public double Slope { get; set; }
    public double SlopeStandardError { get; set; }
    public double R2 { get; set; }
    public double ResidualSumSquares { get; set; }
    /// <summary>Range of X over the fitted points.</summary>
    public double BSpan { get; set; }
    public double MeasuredD { get; set; }
}

/// <summary>Per-acquisition noise evidence (protocol "offpeak-equal-window-median-mad-v1") and the S/N gate.</summary>
public sealed class LogNoiseSelection
{
    public string Protocol { get; set; } = "offpeak-equal-window-median-mad-v1";
    public double MinimumSnr { get; set; } = 5;
    /// <summary>One per acquisition row, in row order.</summary>
    public Observation[]? Observations { get; set; }

    /// <summary>Noise and S/N of one row: σ from the MAD of off-peak equal-window means.</summary>
    public sealed class Observation
    {
        public int Index { get; set; }
        public int Windows { get; set; }
        public double? Sigma { get; set; }
        public double? Snr { get; set; }
    }
}

/// <summary>Linear ln(I/I₀) fit; arithmetic as re-checked by PrimeArchiveValidation.CheckLinear.</summary>
public static class LogAttenuation
{
    public static LogFitResult Fit(double[] bSi, double[] y, int[] experiments, IReadOnlySet<int> excluded) =>
        throw new NotImplementedException("P4");
}

/// <summary>S/N-gated row selection from off-peak spectral windows.</summary>
public static class SpectralWindowLogNoise
{
    public static LogNoiseSelection Measure(double[] ppm, double[][] spectra, double centrePpm, double halfWidthPpm, double[] signed, double threshold) =>
        throw new NotImplementedException("P4");

    public static LogFitResult Select(double[] bSi, double[] signed, int[] experiments, LogNoiseSelection evidence, IReadOnlySet<int>? extraExcluded) =>
        throw new NotImplementedException("P4");

    public static bool ValidSupport(LogFitResult result) => throw new NotImplementedException("P4");

    /// <summary>"" when the row passes the S/N gate, otherwise the exclusion reason.</summary>
    public static string GateReason(LogFitPoint point, LogNoiseSelection.Observation observation, double minimumSnr) =>
        throw new NotImplementedException("P4");
}
