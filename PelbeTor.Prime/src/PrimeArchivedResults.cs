/*
 * Builds a read-only Spanish or English report of the result objects kept in archived Prime
 * sessions: maps, local mono-exponential fits, local distributions, exploratory linear fits and
 * stored component separations. Create walks each session once and fills parallel row and note
 * lists. It then emits a section only for each non-empty list, and ComponentSection supplies the
 * component part. Almost every figure is gated by Bound, which matches the result's stored
 * fingerprint against the session's study. Unbound, non-converged or otherwise ineligible values
 * are rendered as a dash, never as zero. Each public entry point calls CheckLanguage first, and
 * the language picks both the wording and the number culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelbeTor.Core;

namespace PelbeTor.Prime
{
    public static class PrimeArchivedResults
    {
        /// <summary>
        /// Identifier string exposed to callers; nothing in this class reads it.
        /// </summary>
        public const string Version = "prime-archived-results-readonly-v2";

        /// <summary>
        /// Only the exact value "es" selects Spanish; anything else falls back to English, though
        /// public methods reject other values before reaching this.
        /// </summary>
        static string L(string language, string es, string en) => language == "es" ? es : en;
        /// <summary>
        /// Null, NaN and infinite values become an em dash, so a missing figure can never be
        /// mistaken for zero. Finite values use es-ES or en-US separators; for example, 1.5 with
        /// "G7" gives "1,5" in Spanish and "1.5" in English.
        /// </summary>
        static string N(double? value, string language, string format = "G7")
        {
            if (value is not { } v || !double.IsFinite(v)) return "—";
            return v.ToString(format, CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-US"));
        }

        /// <summary>
        /// Keeps a value only when it is finite and strictly positive, so a stored D of 0 or a
        /// negative D is displayed as a dash.
        /// </summary>
        static double? Positive(double value) =>
            double.IsFinite(value) && value > 0 ? value : null;

        /// <summary>
        /// A result belongs to the study only if its stored fingerprint is non-blank and equal to
        /// the study's fingerprint. A null or whitespace fingerprint never binds, even when the
        /// study's own fingerprint is also blank.
        /// </summary>
        static bool Bound(string? fingerprint, PrimeStudy study) =>
            !string.IsNullOrWhiteSpace(fingerprint) && fingerprint == study.Fingerprint;

        /// <summary>
        /// Prefers the Peaks list and falls back to the single Peak only when that list is empty. A
        /// session holding both therefore counts just the list entries, and a session with neither
        /// yields an empty array.
        /// </summary>
        static PeakResult[] Peaks(PrimeSession session) =>
            session.Peaks.Count > 0 ? session.Peaks.ToArray() :
            session.Peak is { } peak ? [peak] : [];

        /// <summary>
        /// Label of sample and ramp that forms the first column of every table row and the prefix
        /// of every note line.
        /// </summary>
        static string Identity(PrimeStudy study, string language) =>
            $"{study.Name} · {PrimeRampMeanReport.RampDisplayLabel(study, language)}";

        /// <summary>
        /// Counts across all sessions without requiring a study. Maps counts sessions that have
        /// one, and local fits go through Peaks so a lone Peak counts as one. For example, one
        /// session with a map and 3 peaks plus another with a single Peak and 2 linear fits gives 2
        /// ramps, 1 map, 4 local fits, 0 distributions and 2 linear fits.
        /// </summary>
        public static string CoverageNotice(IReadOnlyList<PrimeSession> sessions, string language)
        {
            CheckLanguage(language);
            int maps = sessions.Count(s => s.Map is not null);
            int localFits = sessions.Sum(s => Peaks(s).Length);
            int distributions = sessions.Sum(s => s.Distributions.Count);
            int linear = sessions.Sum(s => s.LinearFits?.Count ?? 0);
            return L(language,
                $"Cobertura del archivo Prime: {sessions.Count} rampas; {maps} mapas conservados; {localFits} ajustes monoexponenciales locales; {distributions} distribuciones locales; {linear} ajustes lineales exploratorios. Un mapa no equivale a un ajuste local por señal. Los objetos ausentes no se reconstruyen ni se toman de otra aplicación.",
                $"Prime archive coverage: {sessions.Count} ramps; {maps} retained maps; {localFits} local mono-exponential fits; {distributions} local distributions; {linear} exploratory linear fits. A map is not a per-signal local fit. Missing result objects are neither reconstructed nor taken from another application.");
        }

        /// <summary>
        /// Rejects the whole input with InvalidDataException if any session lacks its study, so no
        /// partial view is ever built. Row order in every table follows session order, and within a
        /// session it follows stored result order.
        /// </summary>
        public static PrimeArchivedResultView Create(IReadOnlyList<PrimeSession> sessions, string language)
        {
            CheckLanguage(language);
            if (sessions.Any(s => s.Study is null))
                throw new System.IO.InvalidDataException(
                    "Archived result coverage needs the native Prime study.");

            // Accumulators shared across all sessions; each becomes one table or one list of
            // paragraphs after the loop.
            var coverage = new List<PrimeArchivedCoverage>();
            var sections = new List<PrimeArchivedSection>();
            var summaryRows = new List<string[]>();
            var mapRows = new List<string[]>();
            var localRows = new List<string[]>();
            var distributionRows = new List<string[]>();
            var moleculeRows = new List<string[]>();
            var linearRows = new List<string[]>();
            var quality = new List<string>();
            var distributionSummary = new List<string>();
            var linearNotes = new List<string>();

            foreach (var session in sessions)
            {
                // Non-null here because of the study check above.
                var study = session.Study!;
                string identity = Identity(study, language);
                var peaks = Peaks(session);
                // Only converged distributions that are also bound count here, so this can be
                // lower than the plain distribution count stored beside it.
                int converged = session.Distributions.Count(d =>
                    d.Converged && Bound(d.StudyFingerprint, study));
                // Maps is 0 or 1 per ramp. The converged count is kept in the coverage record but
                // not shown in the summary table.
                var ramp = new PrimeArchivedCoverage(study.Name,
                    PrimeRampMeanReport.RampDisplayLabel(study, language),
                    session.Map is null ? 0 : 1,
                    peaks.Length, session.Distributions.Count,
                    converged, session.LinearFits?.Count ?? 0);
                coverage.Add(ramp);
                // Counts use the invariant culture, unlike the measured values, so they read the
                // same in both languages.
                summaryRows.Add([identity, ramp.Maps.ToString(CultureInfo.InvariantCulture),
                    ramp.MonoexponentialFits.ToString(CultureInfo.InvariantCulture),
                    ramp.Distributions.ToString(CultureInfo.InvariantCulture),
                    ramp.ExploratoryLinearFits.ToString(CultureInfo.InvariantCulture)]);

                if (session.Map is { } map)
                {
                    var contract = map.DistributionContract;
                    // Map moments are computed only when the map is bound and its contract
                    // declares quantity "D" on the axis unit "1e-9 m2/s". Otherwise the mean and
                    // both fractions show a dash, while the threshold column still reads straight
                    // from the contract.
                    var mapMoments = Bound(map.StudyFingerprint, study) &&
                        contract?.Quantity == "D" && contract.AxisUnit == "1e-9 m2/s"
                        ? contract.Moments() : null;
                    // Any status other than exactly "converged" gets a diagnostic-only suffix, and
                    // an unbound map gets a second one. For example, an unbound map with status
                    // "max-iterations" reads "max-iterations · diagnostic only, not accepted ·
                    // source binding unverified".
                    string mapStatus = map.Raw.SolverStatus;
                    if (mapStatus != "converged") mapStatus += L(language,
                        " · sólo diagnóstico, no aceptado",
                        " · diagnostic only, not accepted");
                    if (!Bound(map.StudyFingerprint, study)) mapStatus +=
                        L(language, " · vínculo de fuente no verificado",
                          " · source binding unverified");
                    // Fractions and the threshold are scaled to percent; a null operand stays null
                    // through the multiplication and prints as a dash.
                    mapRows.Add([identity, N(mapMoments?.Mean, language, "G8"),
                        N(contract?.MomentRelativeThreshold * 100, language),
                        N(mapMoments?.DomainAmplitudeFraction * 100, language),
                        N(mapMoments?.MomentAmplitudeFraction * 100, language),
                        contract?.ResponseBasis ??
                            L(language, "no documentada", "not recorded"),
                        mapStatus]);
                }

                foreach (var peak in peaks)
                {
                    // A fit counts as bound only with both a matching fingerprint and a
                    // calibration. The centre ppm is always shown, but the D, SE and R² columns
                    // stay dashes when unbound. MeasuredD and FinalD also pass through Positive,
                    // while SE and R² do not.
                    bool fitBound = Bound(peak.StudyFingerprint, study) &&
                        peak.Calibration is not null;
                    localRows.Add([identity, N(peak.CenterPpm, language, "F4"),
                        N(fitBound ? Positive(peak.MeasuredD) : null, language),
                        N(fitBound ? Positive(peak.FinalD) : null, language),
                        N(fitBound ? peak.FinalStandardError : null, language),
                        N(fitBound ? peak.R2 : null, language)]);
                    // These quality lines become paragraphs of the local-fit section rather than
                    // table cells, in peak order.
                    if (!fitBound) quality.Add($"{identity}: {L(language,
                        "Fuente del ajuste no vinculada; sus cifras no están disponibles.",
                        "The fit is not bound to this source; its figures are unavailable.")}");
                    if (!string.IsNullOrWhiteSpace(peak.Note)) quality.Add($"{identity}: {L(language,
                        "Nota literal de la fuente: ", "Literal source note: ")}{peak.Note}");
                    if (peak.OriginalPointExtraction is { } extraction)
                        quality.Add($"{identity}: {extraction.Describe(language)}");
                }

                foreach (var distribution in session.Distributions)
                {
                    // Uses the same acceptance rule as the converged count above, so the two stay
                    // consistent.
                    bool accepted = distribution.Converged &&
                        Bound(distribution.StudyFingerprint, study);
                    var measure = accepted ? distribution.DiffusionMoments : null;
                    // The literal stored status is always shown, with a suffix when moments are
                    // withheld. The threshold, residual and edge diagnostics are filled regardless
                    // of acceptance.
                    string state = distribution.Status + (accepted ? "" :
                        L(language, " · momentos no disponibles",
                          " · moments unavailable"));
                    distributionRows.Add([identity, N(distribution.Ppm, language, "F4"), state,
                        N(measure?.Mean, language), N(measure?.Peak, language),
                        $"{N(distribution.MomentRelativeThreshold * 100, language)} %",
                        $"{N(distribution.RelativeResidual * 100, language)} %",
                        $"{N(distribution.EdgeFraction * 100, language)} %"]);

                    // Molecular moments are shown only when the complete-support gate produced
                    // both Mn and Mw and a molecular contract exists. The gate's values decide
                    // admission, but the displayed numbers come from the contract's own Moments().
                    var molecular = distribution.MolecularDistributionContract;
                    var support = RegionCompleteMomentGate(distribution, study);
                    var moments = support.Mn is not null && support.Mw is not null &&
                                  molecular is not null
                        ? molecular.Moments() : null;
                    // A molecule row is added whenever a molecular contract or a non-empty mass
                    // axis exists, even if all its moments end up as dashes.
                    if (molecular is not null || distribution.MassAxis.Length > 0)
                        moleculeRows.Add([identity, N(distribution.Ppm, language, "F4"),
                            molecular?.ResponseBasis ??
                                L(language, "no documentada", "not recorded"),
                            N(moments?.Mn, language), N(moments?.Mw, language),
                            N(moments?.Pdi, language)]);

                    // One summary paragraph per distribution records engine, inversion method,
                    // literal status, iteration count and the lag-one residual correlation. Its
                    // closing sentence depends on acceptance.
                    distributionSummary.Add($"{identity}: {L(language, "Región ", "Region ")}{N(distribution.Ppm, language, "F4")} ppm; {L(language, "motor y método guardados: ", "saved engine and method: ")}{distribution.Engine} / {distribution.Settings.InversionMethod}; {L(language, "estado literal: ", "literal status: ")}{distribution.Status}; {L(language, "iteraciones ", "iterations ")}{distribution.Iterations}; {L(language, "correlación residual adyacente ", "adjacent residual correlation ")}{N(distribution.LagOneResidualCorrelation, language)}. {(accepted ? L(language, "Descriptores de las amplitudes guardadas; no validación experimental.", "Descriptors of retained amplitudes; not experimental validation.") : L(language, "La falta de convergencia o de vínculo impide presentar los momentos como un resultado cuantitativo aceptado. Se conservan los diagnósticos.", "Missing convergence or source binding prevents presenting moments as an accepted quantitative result. Diagnostics are retained."))}");
                    if (distribution.ForwardDiagnostics is { } replay)
                        distributionSummary.Add($"{identity}: {replay.Describe(language)}");
                    distributionSummary.Add($"{identity}: {L(language, "Estado del soporte completo: ", "Complete support status: ")}{support.State(language)}");
                    if (distribution.OriginalPointExtraction is { } original)
                        distributionSummary.Add($"{identity}: {original.Describe(language)}");
                }

                // A null linear-fit list is treated as empty.
                foreach (var fit in session.LinearFits ?? [])
                {
                    // Besides fingerprint and calibration, binding requires the stored data
                    // Version to be one of the two listed identifiers. Any other version shows
                    // counts but no figures.
                    bool fitBound = Bound(fit.StudyFingerprint, study) &&
                        fit.Calibration is not null && fit.Data.Version is
                            "log-attenuation-ols-selection-v1" or "prime-peak-log-snr-v1";
                    // Writes one row for a point set. D is shown only when the fit is bound and
                    // the slope is strictly negative, so a slope of 0 gives a dash. Corrected D
                    // appears only on the selected row, while R² depends on binding alone. A null
                    // statistics object leaves every numeric cell as a dash.
                    void AddLinearRow(LogFitStatistics? statistics, bool selected)
                    {
                        bool acceptedDiffusivity = fitBound && statistics is not null
                            && statistics.Slope < 0d;
                        linearRows.Add([identity, N(fit.Ppm, language, "F4"),
                            selected ? L(language, "Selección guardada", "Saved selection") :
                                L(language, "Todos los válidos", "All valid points"),
                            statistics?.Count.ToString(CultureInfo.InvariantCulture) ?? "—",
                            N(acceptedDiffusivity ? statistics!.MeasuredD : null, language),
                            N(selected && acceptedDiffusivity ? fit.FinalD : null, language),
                            N(fitBound ? statistics?.R2 : null, language)]);
                    }
                    // Baseline first, then selection, so each linear fit always contributes
                    // exactly two rows in that order.
                    AddLinearRow(fit.Data.Baseline, false);
                    AddLinearRow(fit.Data.Selected, true);
                    // Points are split by their Included flag, so used plus excluded equals the
                    // stored point count.
                    int included = fit.Data.Points.Count(p => p.Included);
                    int candidates = fit.Data.Points.Count(p => !p.Included);
                    // The non-negative-slope warning is driven by the selected statistics only; a
                    // null selection produces no warning. The noise-threshold text appears only
                    // when a noise selection rule was stored.
                    linearNotes.Add($"{identity}: δ {N(fit.Ppm, language, "F4")} ± {N(fit.HalfWidth, language, "F4")} ppm; {L(language, "modo literal ", "literal mode ")}{fit.Data.Mode}; {L(language, "usados ", "used ")}{included}; {L(language, "excluidos ", "excluded ")}{candidates}. {L(language, "Todos los válidos y selección son conjuntos distintos; D corregida se muestra sólo cuando consta para la selección guardada. ", "All-valid and selected points are distinct sets; corrected D is shown only where it exists for the saved selection. ")}{(fit.Data.Selected is { Slope: >= 0 } ? L(language, "Pendiente seleccionada no negativa: D física no disponible. ", "Selected slope is non-negative: physical D is unavailable. ") : "")}{(!fitBound ? L(language, "Ajuste sin vínculo a esta adquisición: cifras no disponibles. ", "Fit not bound to this acquisition: figures unavailable. ") : "")}{(fit.Data.NoiseSelection is { } rule ? L(language, "Filtro S/R por adquisición: ", "Per-acquisition S/N threshold: ") + N(rule.MinimumSnr, language, "G4") + "; " + rule.Protocol + ". " : "")}{L(language, "Búsqueda literal de la fuente: ", "Literal source search: ")}{fit.Data.Search}");
                }
            }

            // This section is always added, even for an empty session list, and its summary table
            // has one width per header column.
            sections.Add(new PrimeArchivedSection(L(language,
                "Resultados conservados en el archivo Prime",
                "Results retained in the Prime archive"), [CoverageNotice(sessions, language),
                L(language,
                    "Cero significa que ese tipo de resultado no consta en el archivo, no que la señal sea nula ni haya fallado por respuesta desconocida. Los tipos se cuentan por separado; un ajuste exploratorio no se convierte en ajuste monoexponencial ni distribución.",
                    "Zero means that result type is absent from the archive, not that the signal is null or failed because response is unknown. Types are counted separately; an exploratory fit is not relabeled as a mono-exponential fit or distribution.")],
                [new(L(language, "Cobertura por rampa", "Coverage by ramp"),
                    L(language, "Muestra y rampa|Mapas|Mono locales|Distribuciones|Lineales exploratorios",
                      "Sample and ramp|Maps|Local mono fits|Distributions|Exploratory linear fits")
                        .Split('|'), summaryRows, [3680,1000,1600,1600,2200])]));
            // The map section exists only when at least one session kept a map.
            if (mapRows.Count > 0)
                sections.Add(new PrimeArchivedSection(L(language,
                    "Descriptores de los mapas archivados", "Descriptors of archived maps"), [
                    L(language,
                        "Estos son descriptores de la proyección cuantitativa original de cada mapa, no de señales locales ni de las gaussianas visuales. D media corregida está ponderada por la amplitud de señal y usa exactamente el contrato guardado. No se promedian las medias de las rampas para crear un resultado global. Si falta el contrato, la cifra permanece no disponible.",
                        "These are descriptors of each map's original quantitative projection, not local signals or visual Gaussians. Corrected mean D is signal-amplitude weighted and uses the exact retained contract. Ramp means are not averaged to create a global result. If the contract is absent, the figure remains unavailable."),
                    L(language,
                        "D en 10⁻⁹ m²/s; umbral numérico en % del máximo por bin. Dominio es la fracción de amplitud con centro admitido antes del umbral; usada es la fracción que entra en los momentos. La respuesta desconocida no impide esta media de coordenada, pero no aporta Mn, Mw ni PDI. La convergencia registrada no acredita compatibilidad con ruido ni validación experimental; sin modelo adecuado, la compatibilidad permanece desconocida. Los estados distintos de converged conservan sólo un descriptor diagnóstico, no un resultado cuantitativo aceptado.",
                        "D in 10⁻⁹ m²/s; numerical threshold in % of the per-bin maximum. Domain is the amplitude fraction with a supported center before threshold; used is the fraction entering moments. Unknown response does not prevent this coordinate mean but supplies no Mn, Mw or PDI. Recorded convergence does not establish noise compatibility or experimental validation; without an adequate model, compatibility remains unknown. States other than converged retain a diagnostic descriptor only, not an accepted quantitative result.")],
                    [new(L(language, "Proyección cuantitativa de cada mapa no señales locales",
                        "Each map quantitative projection not local signals"),
                        L(language, "Muestra y rampa|D media corregida|Umbral %|Dominio %|Usada %|Respuesta|Estado literal del solver",
                          "Sample and ramp|Corrected mean D|Threshold %|Domain %|Used %|Response|Literal solver status")
                            .Split('|'), mapRows, [2780,1500,900,900,900,1000,2100])]));
            // The fixed explanatory paragraph comes first, followed by the collected quality notes
            // in order.
            if (localRows.Count > 0) sections.Add(new PrimeArchivedSection(L(language,
                "Ajustes monoexponenciales locales archivados", "Archived local mono exponential fits"),
                [L(language,
                    "D en 10⁻⁹ m²/s. SE es el error del ajuste guardado, no incertidumbre total. D medida y corregida pertenecen a este estimador, no a los momentos de una distribución. No se calcula ni se atribuye Mn o Mw a partir de estos ajustes.",
                    "D in 10⁻⁹ m²/s. SE is the saved fit error, not total uncertainty. Measured and corrected D belong to this estimator, not distribution moments. Mn or Mw is neither calculated nor attributed from these fits."),
                    .. quality],
                [new(L(language, "Estimaciones monoexponenciales guardadas", "Saved mono exponential estimates"),
                    L(language, "Muestra y rampa|δ ppm|D medida|D corregida|SE corregida|R²",
                      "Sample and ramp|δ ppm|Measured D|Corrected D|Corrected SE|R²")
                        .Split('|'), localRows, [2880,1100,1700,1700,1600,1100])]));
            // The distribution table is always part of this section, and the molecular table is
            // added only when molecule rows exist.
            if (distributionRows.Count > 0)
            {
                var distributionTables = new List<PrimeArchivedTable>
                {
                    new(L(language, "Distribuciones locales guardadas", "Saved local distributions"),
                        L(language, "Muestra y rampa|δ ppm|Estado guardado|D media|D pico|Umbral %|Residuo %|Extremos %",
                          "Sample and ramp|δ ppm|Saved status|Mean D|Peak D|Threshold %|Residual %|Edges %")
                            .Split('|'), distributionRows, [3450,1100,2450,1650,1650,1300,1500,1898])
                };
                if (moleculeRows.Count > 0) distributionTables.Add(new PrimeArchivedTable(L(language,
                     "Momentos moleculares con soporte completo admisible, al umbral guardado",
                     "Molecular moments with eligible complete support, at the saved threshold"),
                     L(language, "Muestra y rampa|δ ppm|Respuesta declarada|Mn Da|Mw Da|PDI",
                       "Sample and ramp|δ ppm|Declared response|Mn Da|Mw Da|PDI").Split('|'),
                     moleculeRows, [2880,1000,2300,1400,1400,1100]));
                sections.Add(new PrimeArchivedSection(L(language,
                    "Distribuciones locales archivadas", "Archived local distributions"),
                    [L(language,
                        "D en 10⁻⁹ m²/s; descriptores condicionados a los bins y al dominio guardados, no una distribución completa ni el resultado principal. El umbral numérico guardado es distinto del visual. Mn/Mw/PDI sólo se muestran con soporte cerrado, cobertura de todo el dominio antes del umbral, convergencia y respuesta documentadas. — no se reemplaza por cero ni por una masa derivada de D central.",
                        "D in 10⁻⁹ m²/s; descriptors conditional on stored bins and domain, not a complete distribution or the primary result. The saved numerical threshold differs from the visual threshold. Mn/Mw/PDI require closed support, complete domain coverage before threshold, recorded convergence and response. — is not replaced by zero or a mass mapped from central D."),
                        .. distributionSummary],
                    distributionTables));
            }
            // Component rows are gathered by a separate pass over the sessions. Their section sits
            // between distributions and linear fits, which fixes the report order: summary, maps,
            // local fits, distributions, components, linear fits.
            var componentSection = ComponentSection(sessions, language);
            if (componentSection is not null) sections.Add(componentSection);
            if (linearRows.Count > 0) sections.Add(new PrimeArchivedSection(L(language,
                "Ajustes lineales exploratorios archivados", "Archived exploratory linear fits"),
                [L(language,
                    "OLS de ln(I/I₀) con intercepto libre. La selección por R² es exploratoria y puede sesgar D. Se conservan por separado el ajuste de todos los puntos válidos y el subconjunto elegido. R² no demuestra compatibilidad con ruido, identificabilidad ni ausencia de convección. No se calcula Mn ni Mw. Los puntos y motivos completos se conservan en el archivo de sesión; esta tabla no duplica cada adquisición.",
                    "OLS of ln(I/I₀) with a free intercept. R²-based selection is exploratory and can bias D. The all-valid fit and selected subset remain separate. R² does not establish noise compatibility, identifiability or absence of convection. Mn and Mw are not calculated. Complete points and reasons remain in the session archive; this table does not duplicate every acquisition."),
                    .. linearNotes],
                [new(L(language, "Comparación de todos los válidos y selección", "All valid points and selected subset comparison"),
                    L(language, "Muestra y rampa|δ ppm|Conjunto|n|D medida|D corregida seleccionada|R²",
                      "Sample and ramp|δ ppm|Point set|n|Measured D|Selected corrected D|R²")
                        .Split('|'), linearRows, [2400,900,1600,600,1600,1700,1280])]));
            // Returns the per-ramp coverage records together with the ordered sections.
            return new PrimeArchivedResultView(coverage, sections);
        }

        /// <summary>
        /// Builds a whole-region gate row labelled "global", with no signal fraction, a threshold
        /// argument of 0, the stored weights and the response basis from the D contract. The fixed
        /// booleans sit where ComponentRows passes eligibility, boundary and the all-resolved
        /// check. The ppm label is formatted invariantly here, unlike the language-formatted label
        /// in ComponentRows.
        /// </summary>
        public static ComponentReportRow RegionCompleteMomentGate(
            RegionDistribution d, PrimeStudy study) => ComponentReportPresentation.Create(
            study.Name, "", "δ " + d.Ppm.ToString("G8", CultureInfo.InvariantCulture), "global", null,
            d.MeasuredD, d.CalibratedD, d.Weights, d.MolecularDistributionContract,
            0, Bound(d.StudyFingerprint, study), d.Converged, true, false,
            true, d.DistributionContract?.ResponseBasis);

        /// <summary>
        /// Returns multi-line text: a heading line, a description of each stored contract, an
        /// optional modal-mass line, the gate state, and optional replay and acquisition-audit
        /// lines.
        /// </summary>
        public static string RegionDescription(RegionDistribution d,
            PrimeStudy study, string language)
        {
            CheckLanguage(language);
            var gate = RegionCompleteMomentGate(d, study);
            string result = L(language,
                "Región archivada δ ", "Archived region δ ") + N(d.Ppm, language, "F4") +
                " ppm · " + d.Engine + " / " + d.Settings.InversionMethod + " · " + d.Status + ".";
            // Describes the D contract and then the molecular contract, skipping whichever is
            // null, both against the same gate.
            foreach (var measure in new[] { d.DistributionContract,
                d.MolecularDistributionContract }.Where(m => m is not null))
                result += "\n" + ComponentReportPresentation.DescribeStoredMeasure(measure!, gate, language);
            var contract = d.DistributionContract;
            if (contract is not null && d.MolecularDistributionContract is not null)
            {
                // Finds the first calibrated D exactly equal to the contract's peak D, so a peak
                // that is not a stored bin value adds nothing. The same index must fall inside
                // MassAxis and give a finite positive mass. For example, a peak D equal to
                // CalibratedD[3] with MassAxis[3] = 1200 adds "M(D bin peak) = 1200 apparent Da".
                double? modalD = contract.Moments().Peak;
                int selected = modalD is { } peakD
                    ? Array.FindIndex(d.CalibratedD, value => value == peakD) : -1;
                if (selected >= 0 && selected < d.MassAxis.Length &&
                    double.IsFinite(d.MassAxis[selected]) && d.MassAxis[selected] > 0)
                    result += "\n" + L(language, "M(D pico de bin) = ",
                        "M(D bin peak) = ") + N(d.MassAxis[selected], language, "G6") +
                        L(language, " Da aparente: coordenada modal guardada, NO Mn ni Mw ni una distribución completa.",
                          " apparent Da: stored modal coordinate, NOT Mn or Mw or a complete distribution.");
            }
            // Without a bin contract, this explains why no complete moments appear. The gate state
            // below is still reported.
            if (d.DistributionContract is null)
                result += "\n" + L(language,
                    "Contrato de bins no archivado; no se presentan momentos completos.",
                    "Bin contract not archived; complete moments are not presented.");
            result += "\n" + gate.State(language);
            if (d.ForwardDiagnostics is { } replay) result += "\n" + replay.Describe(language);
            if (d.ForwardModel?.AcquisitionAudit is { } audit) result += "\n" + audit.Describe(language);
            return result;
        }

        /// <summary>
        /// Returns only a short note when no projection contract is stored. Otherwise it builds a
        /// gate from the contract's centres, with missing centres turned into NaN, and from its
        /// integrated weights. The gate counts as converged only when the raw solver status is
        /// exactly "converged".
        /// </summary>
        public static string ProjectionDescription(PrimeMap map, PrimeStudy study, string language)
        {
            CheckLanguage(language);
            var contract = map.DistributionContract;
            if (contract is null) return L(language,
                "Contrato de proyección no archivado.", "Projection contract not archived.");
            var gate = ComponentReportPresentation.Create(
                study.Name, "", "projection", "global", null, map.Raw.MeasuredD,
                contract.Centers.Select(v => v ?? double.NaN).ToArray(), contract.GetIntegratedWeights(),
                map.MolecularDistributionContract, 0, Bound(map.StudyFingerprint, study),
                map.Raw.SolverStatus == "converged", true, false,
                true, contract.ResponseBasis);
            string result = ComponentReportPresentation.DescribeStoredMeasure(contract, gate, language);
            if (map.MolecularDistributionContract is { } molecular)
                result += "\n" + ComponentReportPresentation.DescribeStoredMeasure(molecular, gate, language);
            return result + "\n" + gate.State(language);
        }

        /// <summary>
        /// Returns an empty array when the region has no stored separation. Validate runs against
        /// the distribution before any row is built. The study may be null here; the labels then
        /// say unbound and binding is false.
        /// </summary>
        public static ComponentReportRow[] ComponentRows(
            RegionDistribution distribution, PrimeStudy study, string language)
        {
            CheckLanguage(language);
            var separation = distribution.Components;
            if (separation is null) return [];
            separation.Validate(distribution);
            // Components are numbered C1, C2… in stored order within this region only. The signal
            // label combines the ppm and the first 8 hex digits of the region Id.
            return separation.Separation.Components.Select((c, i) => ComponentReportPresentation.Create(
                study?.Name ?? L(language, "Muestra no vinculada", "Unbound sample"),
                study is null ? L(language, "Rampa no vinculada", "Unbound ramp")
                    : PrimeRampMeanReport.RampDisplayLabel(study, language),
                "δ " + N(distribution.Ppm, language, "F4") + " ppm · " +
                    distribution.Id.ToString("N").Substring(0, 8),
                "C" + (i + 1),
                c.Assigned.Sum() / distribution.Weights.Sum(),
                distribution.MeasuredD, distribution.CalibratedD, c.Assigned,
                RegionComponents.AssignedMolecular(distribution, c.Assigned),
                distribution.MomentRelativeThreshold,
                study is not null && Bound(distribution.StudyFingerprint, study),
                distribution.Converged, c.Eligible, c.Boundary,
                separation.Separation.Unresolved == 0, null)).ToArray();
        }

        /// <summary>
        /// Returns null when no session holds a stored separation, so Create then adds no component
        /// section. A session without its study throws rather than producing unbound rows.
        /// </summary>
        public static PrimeArchivedSection? ComponentSection(
            IReadOnlyList<PrimeSession> sessions, string language)
        {
            CheckLanguage(language);
            var rows = new List<ComponentReportRow>();
            foreach (var session in sessions)
            {
                var study = session.Study ?? throw new System.IO.InvalidDataException(
                    "An archived component needs its retained study.");
                foreach (var distribution in session.Distributions.Where(
                    d => d.Components is not null))
                    rows.AddRange(ComponentRows(distribution, study, language));
            }
            if (rows.Count == 0) return null;

            // Null becomes a dash; other values are scaled by 100 with a percent sign.
            string Percent(double? value) =>
                value is null ? "—" : N(value * 100, language) + " %";

            // The overview and complete-moment tables are always present once there are rows. The
            // conditional and unavailable tables are added only when needed.
            var tables = new List<PrimeArchivedTable>
            {
                new(L(language,
                        "Componentes conservadas y estado del soporte",
                        "Retained components and support state"),
                    L(language, "Muestra / rampa / señal / Cn|Señal %|D modo|D media|Dominio M %|Umbral %|Estado",
                      "Sample / ramp / signal / Cn|Signal %|Mode D|Mean D|M domain %|Threshold %|State")
                        .Split('|'),
                    rows.Select(c => new[]
                    {
                        Key(c),
                        Percent(c.SignalFraction),
                        N(c.ModeD, language),
                        N(c.MeanD, language),
                        Percent(c.DomainFraction),
                        Percent(c.MomentThreshold),
                        c.Availability(language) + ". " + c.State(language)
                    }).ToArray(), [2580, 800, 1000, 1000, 900, 900, 2900]),
                new(L(language,
                        "Momentos moleculares completos por componente aparente",
                        "Complete molecular moments by apparent component"),
                    L(language, "Muestra / rampa / señal / Cn|Respuesta|Mn completo* Da|Mw completo* Da|Đ completo*|Motivo / límite",
                      "Sample / ramp / signal / Cn|Response|Complete Mn* Da|Complete Mw* Da|Complete Đ*|Reason / limitation")
                        .Split('|'),
                    rows.Select(c => new[]
                    {
                        Key(c), c.ResponseBasis, N(c.Mn, language), N(c.Mw, language),
                        N(c.Pdi, language), c.MissingMomentsReason(language)
                    }).ToArray(), [1714,1310,1210,1210,1008,3628])
            };
            // Keeps rows with at least one conditional moment, even if the other one is missing.
            var conditional = rows.Where(c => c.ConditionalMn is not null ||
                c.ConditionalMw is not null).ToArray();
            if (conditional.Length > 0) tables.Add(new PrimeArchivedTable(
                L(language, "Momentos condicionados a los bins y dominio admitidos — no completos",
                  "Moments conditional on admitted bins and domain — not complete"),
                L(language, "Muestra / rampa / señal / Cn|Mn condicionado Da|Mw condicionado Da|Đ condicionado|Límite",
                  "Sample / ramp / signal / Cn|Conditional Mn Da|Conditional Mw Da|Conditional Đ|Limitation").Split('|'),
                conditional.Select(c => new[]{Key(c), N(c.ConditionalMn, language), N(c.ConditionalMw, language),
                    N(c.ConditionalPdi, language), c.State(language)}).ToArray(),
                [2880,1500,1500,1300,2900]));
            // Lists every row lacking complete moments, with its reason and a suggested next
            // check.
            var unavailable = rows.Where(c => !c.HasCompleteMoments).ToArray();
            if (unavailable.Length > 0) tables.Add(new PrimeArchivedTable(
                L(language, "Por qué faltan valores y qué revisar — sin recalcular",
                  "Why values are unavailable and what to review — no recalculation"),
                L(language, "Muestra / rampa / señal / Cn|Disponibilidad|Dominio molecular|Motivo / límite|Siguiente revisión propuesta",
                  "Sample / ramp / signal / Cn|Availability|Molecular domain|Reason / limitation|Suggested next review").Split('|'),
                unavailable.Select(c => new[]{Key(c), c.Availability(language), c.DomainCoverageText(language),
                    c.MissingMomentsReason(language), c.DiagnosticAdvice(language)}).ToArray(),
                [2280,1600,1000,2400,2800]));
            // The section title and paragraphs state that components are apparent, are numbered
            // per signal, and that dashes mean unavailable.
            return new PrimeArchivedSection(
                L(language, "Componentes locales archivadas, no especies",
                  "Archived local components, not species"),
                [ComponentReportPresentation.Notice(language),
                 L(language,
                    "Una fila de muestra, rampa o protocolo no es una componente física. C1, C2… se numeran dentro de cada señal y rampa, no entre grupos del resumen. El estado de ejecución completado tampoco significa que haya momentos moleculares admisibles.",
                    "A sample, ramp or protocol row is not a physical component. C1, C2… are numbered within each signal and ramp, not across summary groups. Completed execution does not imply eligible molecular moments."),
                 L(language,
                    "Los valores numéricos usan el umbral guardado indicado en la tabla. Para admitirlos como momentos completos se exige además soporte observado cerrado y dominio molecular válido en todos los bins positivos guardados, incluso los situados por debajo de ese umbral. El umbral y los criterios no cambian al exportar; los guiones se explican en Motivo y no representan cero.",
                    "Numerical values use the saved threshold shown in the table. Admitting them as complete moments additionally requires closed observed support and a valid molecular domain for all positive stored bins, including those below that threshold. Export changes neither the threshold nor the criteria; dashes are explained under Reason and do not mean zero."),
                 L(language,
                    "D en 10⁻⁹ m²/s. *Mn/Mw/Đ aparentes, dependientes de la calibración y la respuesta declaradas. — significa no disponible, no cero. La ausencia de una separación guardada no genera componentes durante el informe.",
                    "D in 10^-9 m²/s. *Apparent Mn/Mw/Đ depend on the declared calibration and response. — means unavailable, not zero. Missing retained separation never creates components during reporting.")],
                tables);
        }

        /// <summary>
        /// The match is exact and case-sensitive, so values such as "ES" or "en-US" throw
        /// ArgumentException.
        /// </summary>
        static void CheckLanguage(string language)
        {
            if (language is not ("es" or "en"))
                throw new ArgumentException("An explicit report language is required.", nameof(language));
        }

        /// <summary>
        /// Joins sample, ramp, signal and component into the first column of every component table,
        /// so rows for the same component can be matched across tables.
        /// </summary>
        internal static string Key(ComponentReportRow c) =>
            c.Sample + " · " + c.Ramp + " · " + c.Signal + " / " + c.Component;

    }
}
