/*
 * Defines the immutable results of the reference preflight: per-acquisition items, suggested
 * transfer sources, the report that combines them, and the exception raised when a report blocks
 * calculation. The report decides readiness from the items' own flags and ignores archived
 * results. The exception message joins the English summary with each blocked item's display text
 * and issues.
 */
using System.Security.Cryptography;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>Complete dry-run review of every local reference in a Prime set.</summary>
public sealed record PrimeReferencePreflightItem(
    string Id,
    string Sample,
    string Experiments,
    PrimeStudy Study,
    PrimeMapOptions Options,
    string Mode,
    bool CanCalculate,
    string[] Issues,
    ReferenceAttenuationReviewData? TtmsData,
    ReferenceManualPointSelectionEvidence? TtmsAssessment,
    SampleDiffusionSupportProposal? DiffusionProposal,
    double[] DiagnosticPpm,
    string DiagnosticScope,
    bool ArchivedResult = false)
{
    /// <summary>
    /// Shows the sample name followed by the comma-joined experiment list.
    /// </summary>
    public string Display => Sample + " · " + Experiments;
    /// <summary>
    /// Only "es" selects Spanish here. Any unlisted mode, including local-requires-review, falls to
    /// the review-required text.
    /// </summary>
    public string Status(string language) => Mode switch
    {
        "reference-free" => language == "es" ? "Sin patrón interno · fRef=1" : "Without internal standard · fRef=1",
        "transfer-prepared" => language == "es" ? "Transferencia explícita preparada · sin ajuste local" : "Explicit transfer prepared · no target-local fit",
        "local-ready" => language == "es" ? "Referencia local configurada; comprobación previa superada" : "Configured local reference passed preflight",
        "configuration-requires-review" => language == "es" ? "Configuración de mapa incompatible; revisar antes de calcular" : "Incompatible map settings; review before calculation",
        _ => language == "es" ? "Referencia local pendiente de revisión" : "Local reference requires review",
    };
}

/// <summary>A compatible archived local source suggested for an exact blocked reference.</summary>
public sealed record PrimeReferencePreflightSuggestion(
    string TargetId,
    ReferenceFactorTransferSource Source,
    string[] Differences);

/// <summary>Review report that contains only immutable public data carriers.</summary>
public sealed record PrimeReferencePreflightReport(
    PrimeReferencePreflightItem[] Items,
    ReferenceFactorTransferSource[] Sources,
    PrimeReferencePreflightSuggestion[] Suggestions,
    string[] Notices,
    string BindingSha256)
{
    /// <summary>
    /// Needs at least one non-archived item, and all of them calculable. A report with no items or
    /// only archived items is false.
    /// </summary>
    public bool CanCalculate => Items.Any(i => !i.ArchivedResult) && Items.Where(i => !i.ArchivedResult).All(i => i.CanCalculate);
    public string Summary(string language)
    {
        // Any language other than "en" gives Spanish here, unlike Status. The blocked count
        // includes archived items.
        var es = language != "en";
        var blocked = Items.Count(i => !i.CanCalculate);
        // Sources that share a ContextSha256 are counted once.
        var archived = Sources.Select(s => s.Context.ContextSha256).Distinct().Count();
        return es
            ? $"{Items.Length} rampa(s) revisadas · {blocked} pendientes · {archived} fuente(s) TTMS locales archivadas verificadas. No se ha aplicado ningún factor ni máscara."
            : $"{Items.Length} ramp(s) reviewed · {blocked} require review · {archived} verified archived local TTMS source(s). No factor or mask has been applied.";
    }
}

/// <summary>Explicit preflight that screens every ramp before map allocation or solver work.</summary>
public sealed class PrimeReferencePreflightException(PrimeReferencePreflightReport report) : InvalidOperationException(
    report.Summary("en") + Environment.NewLine + string.Join(Environment.NewLine,
        report.Items.Where(i => !i.CanCalculate).Select(i => i.Display + ": " + string.Join("; ", i.Issues))))
{
    /// <summary>
    /// Keeps the full report so callers can inspect items beyond the message text.
    /// </summary>
    public PrimeReferencePreflightReport Report { get; } = report;
}
