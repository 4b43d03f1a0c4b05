/*
 * Builds one report row per component from a D distribution, its per-bin amplitudes and an
 * optional molecular bin contract, and records each unmet condition of a complete-moment gate as a
 * gap code, in a fixed order. Create computes amplitude-weighted mode and mean D over the bins
 * above a threshold, the share of positive amplitude inside the molecular domain, and moments from
 * PrimeDistributionContracts. It places the moments in the complete fields only when no gap
 * remains, and otherwise in the conditional fields. The row's text methods turn the gaps into
 * localized reasons and advice and throw unless the language is "es" or "en".
 * DescribeStoredMeasure uses the row as a gate for the text about a stored measure.
 */
using System.Globalization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>One archived component (or whole-region gate) as reported: D descriptors and gated Mn/Mw/Đ.</summary>
public sealed record ComponentReportRow
{
    public string Sample { get; init; } = "";
    public string Ramp { get; init; } = "";
    public string Signal { get; init; } = "";
    public string Component { get; init; } = "";
    public double? SignalFraction { get; init; }
    /// <summary>
    /// The calibrated D of the used bin with the largest amplitude; null when the row is not bound
    /// or converged or when no bin is used.
    /// </summary>
    public double? ModeD { get; init; }
    public double? MeanD { get; init; }
    /// <summary>
    /// The share of positive amplitude whose molecular centre is valid; null without an aligned
    /// contract or without positive bins.
    /// </summary>
    public double? DomainFraction { get; init; }
    public double? MomentThreshold { get; init; }
    /// <summary>
    /// Taken from the explicit argument, otherwise from the molecular contract, otherwise
    /// "unknown".
    /// </summary>
    public string ResponseBasis { get; init; } = "";
    /// <summary>Complete moments: set only when every support, convergence, domain and response condition holds.</summary>
    public double? Mn { get; init; }
    public double? Mw { get; init; }
    public double? Pdi { get; init; }
    /// <summary>Moments over the admitted bins only; never complete.</summary>
    public double? ConditionalMn { get; init; }
    public double? ConditionalMw { get; init; }
    public double? ConditionalPdi { get; init; }

    /// <summary>Codes of the unmet gate conditions, in gate order; empty when the moments are complete.</summary>
    public string[] Gaps { get; init; } = [];
    /// <summary>Whether a molecular contract was available to the gate.</summary>
    public bool HasMolecularContract { get; init; }

    /// <summary>
    /// For rows built by Create this is true exactly when Gaps is empty, since all three values are
    /// set together.
    /// </summary>
    public bool HasCompleteMoments => Mn is not null && Mw is not null && Pdi is not null;

    /// <summary>
    /// Reasons and DiagnosticAdvice index this table directly, so any gap code without an entry
    /// throws KeyNotFoundException; it has one entry for each code Create emits.
    /// </summary>
    static readonly Dictionary<string, (string Es, string En, string AdviceEs, string AdviceEn)> GapTexts = new(StringComparer.Ordinal)
    {
        ["unbound"] = ("fuente no vinculada a esta adquisición", "source not bound to this acquisition", "Recalcular la distribución sobre esta adquisición.", "Recalculate the distribution on this acquisition."),
        ["not-converged"] = ("inversión no convergida", "inversion not converged", "Revisar regularización, rejilla D y residuos antes de recalcular.", "Review regularisation, D grid and residuals before recalculating."),
        ["ineligible"] = ("componente no admisible al umbral guardado", "component not eligible at the saved threshold", "Comparar la amplitud de la componente con el umbral guardado.", "Compare the component amplitude with the saved threshold."),
        ["boundary"] = ("soporte abierto en un extremo de la rejilla D", "support open at an edge of the D grid", "Ampliar el rango D y recalcular para cerrar el soporte.", "Widen the D range and recalculate to close the support."),
        ["unresolved"] = ("modos no resueltos en la separación", "unresolved modes in the separation", "Revisar valles, regularización y número máximo de componentes.", "Review valleys, regularisation and the maximum number of components."),
        ["no-molecular"] = ("sin contrato molecular", "no molecular contract", "Preparar y revisar una calibración molecular aplicable.", "Prepare and review an applicable molecular calibration."),
        ["domain"] = ("dominio molecular incompleto en los bins positivos", "molecular domain incomplete on the positive bins", "Ampliar el dominio de la calibración molecular o revisar el rango D.", "Widen the molecular calibration domain or review the D range."),
        ["response"] = ("base de respuesta no declarada", "response basis not declared", "Declarar la base de respuesta (número o masa) de la calibración.", "Declare the response basis (number or mass) of the calibration."),
        ["moments"] = ("momentos no calculables con los bins admitidos", "moments not computable from the admitted bins", "Revisar el umbral y la amplitud asignada.", "Review the threshold and the assigned amplitude."),
    };

    /// <summary>
    /// Any language other than "es" or "en" throws, so every text method below needs an explicit
    /// language.
    /// </summary>
    static string L(string language, string es, string en) => language switch { "es" => es, "en" => en, _ => throw new ArgumentException("An explicit report language is required.", nameof(language)) };
    string Reasons(string language) => string.Join("; ", Gaps.Select(g => L(language, GapTexts[g].Es, GapTexts[g].En)));

    /// <summary>
    /// A row counts as having conditional moments when either the conditional Mn or the conditional
    /// Mw is present.
    /// </summary>
    public string Availability(string language) => HasCompleteMoments ? L(language, "Mn/Mw/Đ completos", "Complete Mn/Mw/Đ")
        : ConditionalMn is not null || ConditionalMw is not null ? L(language, "Sólo momentos condicionados", "Conditional moments only")
        : L(language, "Mn/Mw/Đ no disponibles", "Mn/Mw/Đ unavailable");

    public string State(string language) => Gaps.Length == 0
        ? L(language, $"Soporte cerrado, convergido y resuelto; dominio molecular completo; respuesta declarada {ResponseBasis}", $"Closed, converged and resolved support; complete molecular domain; declared response {ResponseBasis}")
        : L(language, "Momentos completos no admitidos: ", "Complete moments not admitted: ") + Reasons(language);

    public string MissingMomentsReason(string language) => Gaps.Length == 0
        ? L(language, "Aparentes; dependen de la calibración y de la respuesta declaradas.", "Apparent; they depend on the declared calibration and response.")
        : Reasons(language) + ".";

    /// <summary>
    /// Percent with one decimal in the report culture; for example, 0.875 gives "87.5%" in en-GB,
    /// and Spanish uses a decimal comma. The dash appears when a contract exists but no fraction
    /// was computed.
    /// </summary>
    public string DomainCoverageText(string language) => !HasMolecularContract ? L(language, "Sin contrato molecular", "No molecular contract")
        : DomainFraction is { } fraction ? fraction.ToString("P1", CultureInfo.GetCultureInfo(L(language, "es-ES", "en-GB"))) : "—";

    /// <summary>
    /// The advice follows gap order and is joined by spaces.
    /// </summary>
    public string DiagnosticAdvice(string language) => Gaps.Length == 0
        ? L(language, "Sin revisión pendiente para los momentos.", "No pending review for the moments.")
        : string.Join(" ", Gaps.Select(g => L(language, GapTexts[g].AdviceEs, GapTexts[g].AdviceEn)).Distinct());
}

/// <summary>Builds component report rows and applies the complete-moment gate.</summary>
public static class ComponentReportPresentation
{
    /// <summary>
    /// Mode and mean D weighted by amplitude. Mn, Mw and Đ are complete only when bound, converged, eligible,
    /// off the boundary, resolved, with a valid molecular domain on all positive bins and a declared response basis;
    /// otherwise only conditional moments are given.
    /// </summary>
    public static ComponentReportRow Create(string sample, string ramp, string signal, string component,
        double? signalFraction, double[] measuredD, double[] calibratedD, double[] amplitudes,
        DistributionMeasure? molecular, double momentThreshold, bool bound, bool converged, bool eligible,
        bool boundary, bool resolved, string? responseBasis = null)
    {
        // Negative amplitudes and non-finite calibrated D values pass this check; the bin filters
        // below exclude them.
        if (amplitudes.Length != calibratedD.Length || measuredD.Length != amplitudes.Length || amplitudes.Any(v => !double.IsFinite(v)) || !double.IsFinite(momentThreshold) || momentThreshold is < 0 or >= 1)
            throw new InvalidDataException("A component row needs one finite amplitude per D bin and a threshold in [0, 1).");
        var basis = responseBasis ?? molecular?.ResponseBasis ?? "unknown";
        var gaps = new List<string>();
        // Gap codes are added in a fixed order, which the row texts preserve.
        if (!bound) gaps.Add("unbound");
        if (!converged) gaps.Add("not-converged");
        if (!eligible) gaps.Add("ineligible");
        if (boundary) gaps.Add("boundary");
        if (!resolved) gaps.Add("unresolved");
        // D descriptors: amplitude-weighted over the bins at or above threshold × maximum with a valid D.
        double max = amplitudes.DefaultIfEmpty().Max();
        // For example, with amplitudes [0.1, 0.5, 1.0, 0.04] and a threshold of 0.05, the cutoff
        // is 0.05, so bins 0 to 2 are used if their D is finite and positive.
        var used = Enumerable.Range(0, amplitudes.Length).Where(i => amplitudes[i] > 0 && amplitudes[i] >= momentThreshold * max && double.IsFinite(calibratedD[i]) && calibratedD[i] > 0).ToArray();
        // Eligibility, boundary and resolution do not affect the D descriptors; only binding,
        // convergence and at least one used bin do.
        bool accepted = bound && converged && used.Length > 0;
        // MaxBy returns the first index on equal amplitudes.
        double? modeD = accepted ? calibratedD[used.MaxBy(i => amplitudes[i])] : null;
        // For example, amplitudes 0.5 and 1.0 at D values 2 and 4 give (1 + 4) / 1.5 ≈ 3.333.
        double? meanD = accepted ? used.Sum(i => amplitudes[i] * calibratedD[i]) / used.Sum(i => amplitudes[i]) : null;
        // The molecular domain must cover every positive bin, including those below the threshold.
        var positive = Enumerable.Range(0, amplitudes.Length).Where(i => amplitudes[i] > 0).ToArray();
        // The contract must have one centre per amplitude bin; otherwise no domain fraction or
        // moments are computed.
        bool aligned = molecular is not null && molecular.Centers.Length == amplitudes.Length;
        bool Valid(int i) => molecular!.Centers[i] is { } m && double.IsFinite(m) && m > 0;
        // For example, positive amplitudes of 0.2 (invalid centre) and 0.8 (valid centre) give a
        // domain fraction of 0.8.
        double? domain = aligned && positive.Length > 0 ? positive.Where(Valid).Sum(i => amplitudes[i]) / positive.Sum(i => amplitudes[i]) : null;
        // "no-molecular" and "domain" exclude each other.
        if (molecular is null) gaps.Add("no-molecular");
        else if (!aligned || positive.Length == 0 || !positive.All(Valid)) gaps.Add("domain");
        // Without a contract, any explicit basis other than empty or "unknown" counts as declared;
        // with a contract, the basis must equal the contract's.
        bool declared = basis is not ("" or "unknown") && (molecular is null || molecular.ResponseBasis == basis);
        if (!declared) gaps.Add("response");
        // Moments are also computed when other gaps exist, as long as the row is bound, aligned,
        // declared and has at least one valid centre; these feed the conditional fields.
        DistributionMomentSummary? moments = bound && aligned && declared && positive.Any(Valid)
            ? PrimeDistributionContracts.AssignedMoments(molecular!, amplitudes, momentThreshold) : null;
        // "moments" is added only when every other gate passes, so it never appears with other
        // codes.
        if (gaps.Count == 0 && moments is not { Mn: not null, Mw: not null }) gaps.Add("moments");
        bool complete = gaps.Count == 0;
        // When the row is complete, Pdi falls back to Mw / Mn and the conditional fields are null;
        // otherwise the same moments go to the conditional fields.
        return new ComponentReportRow
        {
            Sample = sample, Ramp = ramp, Signal = signal, Component = component, SignalFraction = signalFraction,
            ModeD = modeD, MeanD = meanD, DomainFraction = domain, MomentThreshold = momentThreshold, ResponseBasis = basis,
            Mn = complete ? moments!.Mn : null, Mw = complete ? moments!.Mw : null, Pdi = complete ? moments!.Pdi ?? moments.Mw / moments.Mn : null,
            ConditionalMn = complete ? null : moments?.Mn, ConditionalMw = complete ? null : moments?.Mw,
            ConditionalPdi = complete ? null : moments?.Pdi ?? (moments is { Mn: { } n, Mw: { } w } ? w / n : null),
            Gaps = [.. gaps], HasMolecularContract = molecular is not null
        };
    }

    /// <summary>Describes a stored bin contract under the gate of its row.</summary>
    public static string DescribeStoredMeasure(DistributionMeasure measure, ComponentReportRow gate, string language)
    {
        // Any value other than "es" selects English text and the en-GB culture here, although the
        // row methods called below still require "es" or "en".
        var es = language == "es";
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        string N(double? value, string format = "G6") => value?.ToString(format, culture) ?? "—";
        var text = measure.Describe(language);
        // For molecular-mass measures, Mn, Mw and Đ are taken from the stored measure's own
        // moments and are shown only when the row's gate is complete.
        if (measure.Quantity == "M")
            return text + "\n" + (gate.HasCompleteMoments && measure.Moments() is { Mn: not null, Mw: not null } m
                ? (es ? $"Mn {N(m.Mn)} Da · Mw {N(m.Mw)} Da · Đ {N(m.Pdi ?? m.Mw / m.Mn, "G4")}: aparentes, al umbral guardado." : $"Mn {N(m.Mn)} Da · Mw {N(m.Mw)} Da · Đ {N(m.Pdi ?? m.Mw / m.Mn, "G4")}: apparent, at the saved threshold.")
                : (es ? "Mn, Mw y Đ completos no presentados: " : "Complete Mn, Mw and Đ not presented: ") + gate.MissingMomentsReason(language));
        // Matches Create, where an unbound or unconverged row has no D descriptors.
        if (gate.Gaps.Contains("unbound") || gate.Gaps.Contains("not-converged"))
            return text + "\n" + (es ? "Descriptores de D no aceptados: " : "D descriptors not accepted: ") + gate.MissingMomentsReason(language);
        // Peak and mean D, and the domain and used amplitude fractions, come from the stored
        // measure, not from the row.
        var d = measure.Moments();
        return text + "\n" + (es
            ? $"D pico {N(d.Peak)} · D media {N(d.Mean)} ×10⁻⁹ m²/s; dominio {N(d.DomainAmplitudeFraction, "P1")}, usada {N(d.MomentAmplitudeFraction, "P1")} de la amplitud."
            : $"Peak D {N(d.Peak)} · mean D {N(d.Mean)} ×10⁻⁹ m²/s; domain {N(d.DomainAmplitudeFraction, "P1")}, used {N(d.MomentAmplitudeFraction, "P1")} of the amplitude.");
    }

    /// <summary>The general notice of the component section.</summary>
    public static string Notice(string language) => language switch
    {
        "es" => "Las componentes son una separación descriptiva de la distribución original: la amplitud de cada bin se reparte sin pérdida entre ellas. No demuestran especies. Mn, Mw y Đ completos sólo se presentan con fuente vinculada, inversión convergida, componente admisible, soporte cerrado fuera de los extremos de la rejilla, modos resueltos, dominio molecular válido en todos los bins positivos y base de respuesta declarada; en otro caso sólo se dan momentos condicionados a los bins y al dominio admitidos.",
        "en" => "Components are a descriptive separation of the original distribution: each bin's amplitude is shared among them without loss. They do not establish species. Complete Mn, Mw and Đ are presented only with a bound source, a converged inversion, an eligible component, closed support away from the grid edges, resolved modes, a valid molecular domain on all positive bins and a declared response basis; otherwise only moments conditional on the admitted bins and domain are given.",
        _ => throw new ArgumentException("An explicit report language is required.", nameof(language))
    };
}
