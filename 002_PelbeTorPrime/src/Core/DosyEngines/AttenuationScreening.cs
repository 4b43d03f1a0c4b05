using System.Text.Json.Serialization;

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
    public static DosyAttenuationReport Analyze(DosyMapResult map, DosyAttenuationOptions options, CancellationToken ct, DosyMapResult? noise)
        => throw new NotImplementedException("P5");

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
