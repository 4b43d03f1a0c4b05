/*
 * Turns a per-column attenuation report in which no column was accepted into a diagnostic for
 * users and logs. Reasons groups the column rejections by reason code, taking a description from
 * DosyAttenuationScreen.Explain and advice from Next. Summary renders a header and those groups as
 * Spanish text. MapScreeningException carries the whole record and uses Summary as its message.
 */
using System;
using System.Linq;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>
/// One grouped rejection cause: the raw reason code, its readable description, how many columns
/// share it, and the advice shown to the user.
/// </summary>
public sealed record ScreeningReason(
    string Reason,
    string Description,
    int Columns,
    string NextStep);

/// <summary>
/// “No se ha creado un mapa” structured for both UIs and logs. It carries the complete per-column
/// Stage-1 report rather than a single vague reason.
/// </summary>
public sealed record MapScreeningFailure(
    string StudyFingerprint,
    string Algorithm,
    double MinimumPpm,
    double MaximumPpm,
    int DistinctB,
    DosyAttenuationReport Report,
    double[]? BValuesSi = null,
    double[][]? ObservedByExperiment = null)
{
    /// <summary>
    /// Recomputed on every access. Columns are grouped by reason code and sorted largest group
    /// first; OrderByDescending is stable, so tied groups keep the order in which their reason
    /// first appears. For example, low_snr, few_points, low_snr yields low_snr with 2 columns, then
    /// few_points with 1.
    /// </summary>
    public ScreeningReason[] Reasons =>
        [.. Report.Columns.GroupBy(c => c.Reason).OrderByDescending(g => g.Count()).Select(g =>
            new ScreeningReason(g.Key, DosyAttenuationScreen.Explain(g.Key), g.Count(), Next(g.Key)))];

    /// <summary>
    /// A header plus two lines per reason group. G5 keeps five significant digits, so 3.14159 ppm
    /// prints as 3.1416. The total comes from the report's column count, not from the number of
    /// groups.
    /// </summary>
    public string Summary =>
        $"No se ha creado un mapa nuevo: 0 de {Report.Columns.Length} columnas aceptadas en " +
        $"{MinimumPpm:G5}–{MaximumPpm:G5} ppm; {DistinctB} valores b distintos. Se conserva el último resultado completo.\n" +
        string.Join("\n", Reasons.Select(r => $"{r.Columns} columnas · {r.Description}\n→ {r.NextStep}"));

    /// <summary>
    /// Several reason codes share one message, and any code not listed falls through to the generic
    /// advice to inspect a column's attenuation.
    /// </summary>
    private static string Next(string reason) => reason switch
    {
        "noise_unavailable" =>
            "No hay base suficiente para estimar σ. Revise una zona sin señal en el espectro completo; si usa ruido manual, introduzca σ medido / intensidad máxima del rango. No use cero.",
        "low_snr" =>
            "Compare el pico con una zona de ruido y revise la fase. Compruebe la agrupación de puntos; no reduzca el umbral para forzar un mapa.",
        "few_points" or "late_start" or "few_transitions" =>
            "Mire la atenuación original: faltan gradientes útiles. Una distribución no es fiable; revise un ajuste discreto sólo si su cobertura lo permite, o repita la adquisición.",
        "limited_omitted" or "little_decay" =>
            "Revise el intervalo de b. Si la señal apenas decae, la anchura de una distribución no queda resuelta.",
        "signed_or_nonmonotone" =>
            "Revise fase, línea base, solapamientos y desplazamiento entre espectros. No recorte negativos ni quite puntos sin justificarlo.",
        "user_mask" =>
            "El rango solicitado está excluido. Revise los intervalos de exclusión; no retire automáticamente la máscara de disolvente.",
        "reference_separate" =>
            "Sólo quedan patrones separados. Para su D y Rh abra el pico del patrón; para el mapa seleccione también señales de muestra.",
        "low_precision" =>
            "Revise la cobertura b y el ruido; la estimación de D es inestable en esta región.",
        "main_unavailable" =>
            "El motor conjunto necesita más columnas. Amplíe el rango o calcule el pico con TRAIn local.",
        "region_limit" =>
            "Revise las regiones candidatas antes de aumentar el límite de regiones discretas en Parámetros avanzados.",
        "discrete_b_coverage" =>
            "La señal no tiene cobertura para una distribución continua y el método discreto exige ≥12 b distintos. No cuente las réplicas como nuevos gradientes; revise el ajuste local y planifique mayor cobertura.",
        _ =>
            "Abra la atenuación de una columna y compruebe residuos, dominio D y cobertura. El rechazo no demuestra ausencia de moléculas.",
    };
}

/// <summary>Typed failure for callers that must not display a legacy map as the new ledger result.</summary>
public sealed class MapScreeningException(MapScreeningFailure diagnostic)
    : InvalidOperationException(diagnostic.Summary)
{
    /// <summary>
    /// The message is fixed from Summary at construction; this property keeps the structured report
    /// for callers that catch the exception.
    /// </summary>
    public MapScreeningFailure Diagnostic { get; } = diagnostic;
}
