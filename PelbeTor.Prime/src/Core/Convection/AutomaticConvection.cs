/*
 * Builds and checks a convection assessment in which every signal is always judged inconclusive,
 * with a scope code that says why no real test could run. CreateInconclusive turns each enabled
 * peak of the input into a signal with no observations. It gives each signal an inconclusive
 * diagnosis whose reason is the English scope text. It then runs Validate on the finished record
 * before returning it. Summary and Text render the outcome with the localized scope wording from
 * ScopeText.
 */
namespace PelbeTor.Core;

/// <summary>Automatic per-point convection check; always inconclusive, with the scope that keeps it so.</summary>
public sealed record AutomaticConvectionAssessment(string Schema, Guid Id, DateTimeOffset Created, string Scope,
    FlowInput Input, FlowFile[] Sources, FlowSignal[] Signals, FlowDiagnosis[] Diagnoses, string[] Warnings)
{
    public const string CurrentSchema = "pelbetor.prime.automatic-convection.v1";
    /// <summary>
    /// These are the only scope codes that Validate and CreateInconclusive accept. ScopeText has no
    /// explicit arm for the third code; it reaches it through its fallback arms.
    /// </summary>
    public static readonly string[] Scopes = ["synthetic_current_selection", "fewer_than_three_explicit_diffusion_times", "explicit_joint_flow_context_missing"];

    public void Validate()
    {
        // Validate requires at least one signal. It needs exactly one diagnosis per signal, each
        // with state "inconclusive" and no inversion review. Each source needs an absolute path
        // and a 64-character hex hash. Observations may be empty but not null.
        if (Schema != CurrentSchema || Id == Guid.Empty || !Scopes.Contains(Scope) || Input?.Samples is not { Length: > 0 }
            || Sources is null || Sources.Any(f => f is null || !Path.IsPathFullyQualified(f.Path) || f.Sha256 is not { Length: 64 } || !f.Sha256.All(Uri.IsHexDigit))
            || Signals is not { Length: > 0 } || Signals.Any(s => s is null || string.IsNullOrWhiteSpace(s.Label) || !double.IsFinite(s.Ppm) || s.Observations is null)
            || Diagnoses is null || Diagnoses.Length != Signals.Length || Warnings is null
            || Diagnoses.Any(d => d?.Detection?.State != "inconclusive" || d.CanReviewInversion || d.Reasons is null || d.Input is null))
            throw new InvalidDataException("Invalid automatic convection assessment.");
    }

    public string Summary(string language) => (language == "es"
        ? "Convección automática · NO CONCLUYENTE · "
        : "Automatic convection · INCONCLUSIVE · ") + AutomaticConvectionAssessmentService.ScopeText(Scope, language);

    public string Text(string language) => Summary(language) + "\n" + (language == "es"
        ? $"{Sources.Length} archivos de rampa verificados; no se ha aplicado una corrección de flujo."
        : $"{Sources.Length} ramp files verified; no flow correction has been applied.");
}

/// <summary>Creates the automatic per-point assessment.</summary>
public static class AutomaticConvectionAssessmentService
{
    public static AutomaticConvectionAssessment CreateInconclusive(FlowInput input, string scope, FlowFile[] sources)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!AutomaticConvectionAssessment.Scopes.Contains(scope)) throw new ArgumentException("Unknown automatic convection scope.", nameof(scope));
        // Enabled peaks are gathered across all samples in sample order, and peaks with repeated
        // labels are kept as separate signals. If no peak is enabled, the array is empty and
        // Validate below throws.
        FlowSignal[] signals = [.. (input.Samples ?? []).SelectMany(s => s.Peaks ?? []).Where(p => p.Enabled).Select(p => new FlowSignal(p.Label, p.Ppm, false, []))];
        var assessment = new AutomaticConvectionAssessment(AutomaticConvectionAssessment.CurrentSchema, Guid.NewGuid(), DateTimeOffset.UtcNow, scope,
            input, [.. sources], signals,
            [.. signals.Select(s => new FlowDiagnosis(s, new FlowDetection("inconclusive", ScopeText(scope, "en")), false, [ScopeText(scope, "en")]))], []);
        assessment.Validate();
        return assessment;
    }

    /// <summary>
    /// Spanish wording is used only when language is exactly "es"; any other value gets English. An
    /// unrecognised scope also falls through to the missing-joint-context text.
    /// </summary>
    internal static string ScopeText(string scope, string language) => (scope, language == "es") switch
    {
        ("synthetic_current_selection", true) => "datos sintéticos de demostración; no hay señal compleja adquirida",
        ("synthetic_current_selection", false) => "synthetic demonstration data; no acquired complex signal",
        ("fewer_than_three_explicit_diffusion_times", true) => "menos de tres tiempos de difusión explícitos en esta selección",
        ("fewer_than_three_explicit_diffusion_times", false) => "fewer than three explicit diffusion times in this selection",
        (_, true) => "falta el contexto explícito de flujo conjunto (varias rampas y señal compleja)",
        _ => "the explicit joint flow context (several ramps and complex signal) is missing"
    };
}
