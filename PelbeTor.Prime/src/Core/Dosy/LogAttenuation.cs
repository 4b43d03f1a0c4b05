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
    public const string Version = "log-attenuation-ols-selection-v1";

    /// <summary>Rows with finite b ≥ 0 and finite I &gt; 0 are supported; included = supported and not in <paramref name="excluded"/>.</summary>
    public static LogFitResult Fit(double[] bSi, double[] y, int[] experiments, IReadOnlySet<int> excluded)
    {
        if (bSi.Length != y.Length || experiments.Length != y.Length) throw new ArgumentException("b, intensidades y experimentos deben tener la misma longitud.");
        int[] support = [.. Enumerable.Range(0, y.Length).Where(i => Supported(bSi[i], y[i]))];
        int reference = support.Length == 0 ? -1 : support.MinBy(i => bSi[i]);
        var points = Enumerable.Range(0, y.Length).Select(i =>
        {
            bool supported = support.Contains(i), included = supported && !excluded.Contains(i);
            return new LogFitPoint
            {
                Index = i, Experiment = experiments[i], BSi = bSi[i], Intensity = y[i],
                X = supported ? (bSi[i] - bSi[reference]) * 1e-9 : null,
                LogRatio = supported ? Math.Log(y[i]) - Math.Log(y[reference]) : null,
                Included = included, Reason = included ? "" : supported ? "manual" : UnsupportedReason(bSi[i], y[i])
            };
        }).ToArray();
        bool manual = points.Any(p => p.Reason == "manual");
        return new LogFitResult
        {
            Version = Version, Mode = manual ? "manual" : "all-valid", Points = points,
            Baseline = Statistics([.. points.Where(p => p.LogRatio.HasValue)]), Selected = Statistics([.. points.Where(p => p.Included)]),
            I0 = reference < 0 ? null : y[reference], B0Si = reference < 0 ? null : bSi[reference],
            Search = "Sin búsqueda automática: exclusiones explícitas", Notice = "Excluir puntos para subir R² no valida D; compare con el ajuste de todos los válidos."
        };
    }

    internal static bool Supported(double b, double y) => double.IsFinite(b) && b >= 0 && double.IsFinite(y) && y > 0;

    /// <summary>Reasons in the order PeakLogNoise.Verify checks them.</summary>
    internal static string UnsupportedReason(double b, double y) => !double.IsFinite(b) || b < 0 ? "b no finito o negativo" : !double.IsFinite(y) ? "I no finita (NaN/Inf)" : "I ≤ 0: ln no definido";

    /// <summary>OLS of LogRatio on X; null without ≥3 points, ≥3 distinct X, Sxx &gt; 0 and Syy &gt; 1e-28.</summary>
    static LogFitStatistics? Statistics(LogFitPoint[] points)
    {
        if (points.Length < 3 || points.Select(p => p.X).Distinct().Count() < 3) return null;
        double meanX = points.Average(p => p.X!.Value), meanY = points.Average(p => p.LogRatio!.Value);
        double xx = points.Sum(p => Math.Pow(p.X!.Value - meanX, 2)), yy = points.Sum(p => Math.Pow(p.LogRatio!.Value - meanY, 2));
        if (!double.IsFinite(xx + yy) || xx <= 0 || yy <= 1e-28) return null;
        double xy = points.Sum(p => (p.X!.Value - meanX) * (p.LogRatio!.Value - meanY)), slope = xy / xx, intercept = meanY - slope * meanX;
        double ss = points.Sum(p => Math.Pow(p.LogRatio!.Value - intercept - slope * p.X!.Value, 2));
        return new LogFitStatistics
        {
            Count = points.Length, Intercept = intercept, Slope = slope, SlopeStandardError = Math.Sqrt(ss / (points.Length - 2) / xx),
            R2 = 1 - ss / yy, ResidualSumSquares = ss, BSpan = points.Max(p => p.X!.Value) - points.Min(p => p.X!.Value), MeasuredD = -slope
        };
    }
}

/// <summary>S/N-gated row selection from off-peak spectral windows.</summary>
public static class SpectralWindowLogNoise
{
    /// <summary>Normal-consistency factor of the MAD (σ = 1.4826·MAD for Gaussian noise; 1/Φ⁻¹(3/4)).</summary>
    public const double MadToSigma = 1.482602218505602;

    /// <summary>
    /// Per row: the points outside the region (|δ − centre| &gt; half) are cut, from one window away from the region outwards,
    /// into whole windows of as many points as the region; σ = 1.4826·MAD of the window means and S/N = signed / σ.
    /// </summary>
    public static LogNoiseSelection Measure(double[] ppm, double[][] spectra, double centrePpm, double halfWidthPpm, double[] signed, double threshold)
    {
        if (signed.Length != spectra.Length || spectra.Any(s => s.Length != ppm.Length) || !double.IsFinite(threshold) || threshold < 0)
            throw new ArgumentException("Espectros, señal y umbral S/R incompatibles.");
        int[] ids = [.. Enumerable.Range(0, ppm.Length).Where(j => Math.Abs(ppm[j] - centrePpm) <= halfWidthPpm)];
        if (ids.Length == 0) throw new ArgumentException("La región no contiene puntos espectrales.");
        int k = ids.Length, first = ids.Min(), last = ids.Max();
        var starts = new List<int>();
        for (int s = first - 2 * k; s >= 0; s -= k) starts.Add(s);
        for (int s = last + 1 + k; s + k <= ppm.Length; s += k) starts.Add(s);
        var observations = spectra.Select((row, i) =>
        {
            double[] means = [.. starts.Select(s => { double sum = 0; for (int j = s; j < s + k; j++) sum += row[j]; return sum / k; })];
            double? sigma = null;
            if (means.Length >= 2)
            {
                double median = Median(means), mad = MadToSigma * Median([.. means.Select(v => Math.Abs(v - median))]);
                if (double.IsFinite(mad) && mad > 0) sigma = mad;
            }
            return new LogNoiseSelection.Observation { Index = i, Windows = means.Length, Sigma = sigma, Snr = sigma is { } s ? signed[i] / s : null };
        }).ToArray();
        return new LogNoiseSelection { Protocol = PelbeTor.Prime.PeakLogNoise.Protocol, MinimumSnr = threshold, Observations = observations };
    }

    /// <summary>Rows failing the gate carry its reason; passing rows in <paramref name="extraExcluded"/> are "manual" (mode "snr-manual").</summary>
    public static LogFitResult Select(double[] bSi, double[] signed, int[] experiments, LogNoiseSelection evidence, IReadOnlySet<int>? extraExcluded)
    {
        if (evidence.Observations is not { } observations || observations.Length != signed.Length) throw new ArgumentException("Evidencia de ruido incompatible con la señal.");
        var gate = new string[signed.Length];
        for (int i = 0; i < signed.Length; i++)
            gate[i] = LogAttenuation.Supported(bSi[i], signed[i]) ? GateReason(new LogFitPoint { Index = i, BSi = bSi[i], Intensity = signed[i] }, observations[i], evidence.MinimumSnr) : "";
        var excluded = Enumerable.Range(0, signed.Length).Where(i => gate[i] != "" || extraExcluded?.Contains(i) == true).ToHashSet();
        var fit = LogAttenuation.Fit(bSi, signed, experiments, excluded);
        foreach (var p in fit.Points) if (p.Reason == "manual" && gate[p.Index] != "") p.Reason = gate[p.Index];
        fit.Version = PelbeTor.Prime.PeakLogNoise.Version;
        fit.Mode = fit.Points.Any(p => p.Reason == "manual") ? "snr-manual" : "snr";
        fit.NoiseSelection = evidence;
        fit.Search = $"S/R ≥ {evidence.MinimumSnr.ToString("G", System.Globalization.CultureInfo.InvariantCulture)} por adquisición; {evidence.Protocol}";
        fit.Notice = "Selección por S/R medida fuera del pico, no por R².";
        if (!ValidSupport(fit) || fit.Selected is not { Slope: < 0 }) fit.Selected = null;
        return fit;
    }

    /// <summary>Evidence for every row, ≥ MinimumLevels distinct b among the included rows, each with ≥ MinimumWindows windows and S/N at the gate.</summary>
    public static bool ValidSupport(LogFitResult result)
    {
        if (result.NoiseSelection is not { Observations: { } observations } selection || observations.Length != result.Points.Length) return false;
        var included = result.Points.Where(p => p.Included && p.X.HasValue).ToArray();
        return included.Select(p => p.X).Distinct().Count() >= PelbeTor.Prime.PeakLogNoise.MinimumLevels
            && included.All(p => GateReason(p, observations[p.Index], selection.MinimumSnr) == "");
    }

    /// <summary>"" when the row passes the S/N gate, otherwise the exclusion reason.</summary>
    public static string GateReason(LogFitPoint point, LogNoiseSelection.Observation observation, double minimumSnr)
    {
        if (observation.Index != point.Index) throw new ArgumentException("Observación de ruido de otra fila.");
        if (observation.Windows < PelbeTor.Prime.PeakLogNoise.MinimumWindows) return $"ruido: menos de {PelbeTor.Prime.PeakLogNoise.MinimumWindows} ventanas fuera del pico";
        if (observation.Snr is not { } snr) return "ruido: σ no disponible";
        return snr >= minimumSnr ? "" : "S/R < " + minimumSnr.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
    }

    static double Median(double[] values)
    {
        var a = values.Order().ToArray();
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2;
    }
}
