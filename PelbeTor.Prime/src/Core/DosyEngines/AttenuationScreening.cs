using System.Globalization;
using System.Text.Json.Serialization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Stage-1 attenuation screening of every spectral column of a map (one column per bin, Columns[i].Index == i).</summary>
public sealed class DosyAttenuationReport
{
    public DosyAttenuationColumn[] Columns { get; set; } = [];
    public string NoiseEvidence { get; set; } = "";
}

/// <summary>Screening decision of one spectral column; Route is "continuous", "discrete_candidate", "discrete", "omitted" or "reference".</summary>
public sealed class DosyAttenuationColumn
{
    public int Index { get; set; }
    public double Ppm { get; set; }
    public string Route { get; set; } = "omitted";
    /// <summary>A reason key of <see cref="DosyAttenuationScreen.Explain"/>, or a literal message set by the map pipeline.</summary>
    public string Reason { get; set; } = "";
    public double[]? DiscreteD { get; set; }
    public double[]? DiscreteAmplitudes { get; set; }
    /// <summary>Only fitted columns enter the map; references, candidates left unfitted and omitted columns do not.</summary>
    [JsonIgnore] public bool Included => Route is "continuous" or "discrete";
    [JsonIgnore] public string Decision => Reason.Length == 0 ? Route : $"{Route} · {DosyAttenuationScreen.Explain(Reason)}";
}

/// <summary>Classifies the columns of a binned map before inversion (S/N, useful gradient levels, decay, sign, precision, user mask).</summary>
public static class DosyAttenuationScreen
{
    // Thresholds chosen for this screen (reported on the issue): S/N gate 5 and ≥5 useful levels as the peak log-noise protocol,
    // 3σ for a useful level, 2σ for a useful step, 4σ for a rise or a sign change, ≥30 % total decay, relative SE of the scalar D ≤ 0.5
    // as the support preflight, ≥16 signal-free windows for σ.
    public const double MinimumSnr = 5, UsefulSnr = 3, TransitionSnr = 2, RiseSnr = 4, MinimumDecay = .3, MaximumRelativeSe = .5;
    public const int MinimumUsefulLevels = 5, MinimumTransitions = 3, MinimumNoiseBins = 16, DiscreteMinimumB = 12;

    /// <param name="noise">Equal-width full-spectrum bins of the same rows (automatic σ); null with manual noise.</param>
    public static DosyAttenuationReport Analyze(DosyMapResult map, DosyAttenuationOptions options, CancellationToken ct, DosyMapResult? noise)
    {
        options.Validate();
        var (sigma, evidence) = Sigma(map, options, noise);
        // Rows are screened as b levels (means of the rows sharing a b), in increasing b.
        var levels = map.BValuesSi.Select((b, i) => (b, i)).GroupBy(x => x.b).OrderBy(g => g.Key).Select(g => g.Select(x => x.i).ToArray()).ToArray();
        var b = levels.Select(g => map.BValuesSi[g[0]]).ToArray();
        var columns = new DosyAttenuationColumn[map.Ppm.Length];
        for (int j = 0; j < columns.Length; j++)
        {
            ct.ThrowIfCancellationRequested();
            var (route, reason) = map.Excluded[j] ? ("omitted", "user_mask") : sigma is not { } s ? ("omitted", "noise_unavailable")
                : Classify(b, levels.Select(g => g.Average(i => map.Spectra[i][j])).ToArray(), s);
            columns[j] = new DosyAttenuationColumn { Index = j, Ppm = map.Ppm[j], Route = route, Reason = reason };
        }
        // Limited columns: omitted by choice, by b coverage, or past the region limit (runs of adjacent candidates, as the map fits them).
        var candidates = columns.Where(c => c.Route == "discrete_candidate").Select(c => c.Index).ToArray();
        for (int n = 0, region = 0; n < candidates.Length; n++)
        {
            if (n > 0 && candidates[n - 1] + 1 != candidates[n]) region++;
            string? omitted = options.LimitedMethod == "omit" ? "limited_omitted" : b.Length < DiscreteMinimumB ? "discrete_b_coverage"
                : region >= options.MaximumDiscreteRegions ? "region_limit" : null;
            if (omitted != null) { columns[candidates[n]].Route = "omitted"; columns[candidates[n]].Reason = omitted; }
        }
        return new DosyAttenuationReport { Columns = columns, NoiseEvidence = evidence };
    }

    /// <summary>Route and reason of one attenuation (b increasing) against σ.</summary>
    static (string Route, string Reason) Classify(double[] b, double[] y, double sigma)
    {
        double sign = y.MaxBy(Math.Abs) < 0 ? -1 : 1;
        var a = y.Select(v => v * sign / sigma).ToArray();
        double leading = a.Take(2).Max();
        if (leading < MinimumSnr) return a.Max() >= MinimumSnr ? ("discrete_candidate", "late_start") : ("omitted", "low_snr");
        if (a.Any(v => v < -RiseSnr) || a.Zip(a.Skip(1), (p, q) => q - p).Any(d => d > RiseSnr)) return ("omitted", "signed_or_nonmonotone");
        var useful = Enumerable.Range(0, a.Length).Where(k => a[k] >= UsefulSnr).ToArray();
        if (useful.Length < MinimumUsefulLevels) return ("discrete_candidate", "few_points");
        if (useful.Zip(useful.Skip(1)).Count(p => p.Second == p.First + 1 && a[p.First] - a[p.Second] >= TransitionSnr) < MinimumTransitions) return ("discrete_candidate", "few_transitions");
        if (1 - a[^1] / leading < MinimumDecay) return ("discrete_candidate", "little_decay");
        var fit = StejskalTanner.Fit(useful.Select(k => b[k]).ToArray(), useful.Select(k => a[k]).ToArray());
        if (fit is not { } f || f.D <= 0 || f.StandardError / f.D > MaximumRelativeSe) return ("omitted", "low_precision");
        return ("continuous", "");
    }

    /// <summary>σ of one row of binned spectra: automatic from the noise map (median over rows of the MAD of first differences of its non-excluded bins), or manual.</summary>
    static (double? Sigma, string Evidence) Sigma(DosyMapResult map, DosyAttenuationOptions options, DosyMapResult? noise)
    {
        string N(double v) => v.ToString("G4", CultureInfo.InvariantCulture);
        if (options.NoiseMode == "manual")
        {
            double max = map.Spectra.SelectMany(r => r.Where((_, j) => !map.Excluded[j])).Select(Math.Abs).DefaultIfEmpty(0).Max(), sigma = options.ManualRelativeNoise!.Value * max;
            return sigma > 0 ? (sigma, $"σ manual {N(sigma)} = {N(options.ManualRelativeNoise.Value)} × intensidad máxima {N(max)}.") : (null, "σ manual no utilizable: intensidad máxima nula.");
        }
        if (noise is null || noise.Spectra.Length != map.Spectra.Length) return (null, "σ automático no disponible: falta el mapa de ruido del espectro completo.");
        var bins = Enumerable.Range(0, noise.Ppm.Length).Where(k => !noise.Excluded[k]).ToArray();
        if (bins.Length < MinimumNoiseBins) return (null, $"σ automático no disponible: {bins.Length} ventanas no excluidas (< {MinimumNoiseBins}).");
        var perRow = noise.Spectra.Select(r => Signals.Median(bins.Zip(bins.Skip(1), (p, q) => Math.Abs(r[q] - r[p]))) / .9538725524).ToArray();
        double s = Signals.Median(perRow);
        return double.IsFinite(s) && s > 0
            ? (s, $"σ automático {N(s)}: mediana por filas de la MAD de diferencias entre {bins.Length} ventanas de {noise.Spectra.Length} filas (espectro completo).")
            : (null, "σ automático no disponible: las ventanas no muestran ruido medible.");
    }

    /// <summary>Description of a reason key (same keys as MapScreeningFailure.Next); any other text is returned as written.</summary>
    public static string Explain(string reason) => reason switch
    {
        "noise_unavailable" => "No se pudo estimar el ruido σ: no hay zona sin señal suficiente o el σ manual no es válido.",
        "low_snr" => "Relación señal/ruido de los primeros puntos por debajo del umbral.",
        "few_points" => "Muy pocos niveles de gradiente con señal útil sobre el ruido.",
        "late_start" => "La señal útil empieza tarde: faltan los primeros gradientes o están por debajo del ruido.",
        "few_transitions" => "La atenuación tiene muy pocas transiciones útiles entre niveles de gradiente.",
        "little_decay" => "La señal apenas decae en el intervalo de b medido.",
        "limited_omitted" => "Atenuación limitada omitida: el método discreto está desactivado (omit).",
        "signed_or_nonmonotone" => "Atenuación con cambio de signo o no monótona más allá del ruido.",
        "user_mask" => "Columna dentro de un intervalo de exclusión del usuario.",
        "reference_separate" => "Columna de un patrón interno tratada por separado; no entra en el mapa.",
        "low_precision" => "La D escalar de la columna tiene una precisión relativa insuficiente.",
        "main_unavailable" => "El motor conjunto no tenía columnas suficientes para ajustarse.",
        "region_limit" => "Se alcanzó el límite de regiones discretas.",
        "discrete_b_coverage" => "Cobertura insuficiente para una distribución continua y menos de 12 valores b distintos para el ajuste discreto.",
        _ => reason
    };
}
