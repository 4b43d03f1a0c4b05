/*
 * Turns archived Prime sessions into HTML reports and into staged export folders of JSON, CSV,
 * HTML and Word files. Html writes a single-session report whose fixed text is mostly Spanish,
 * then passes it through NumberFigures, LocalizeHtml and PrimeReportDocument.NumberTables in that
 * order. ExportBatchAsync builds a multi-ramp report and runs it through the same three steps.
 * ExportAsync clones the session, verifies the original files and lets ExportContentsAsync write
 * everything into a ScientificExportTransaction stage folder. It then rechecks the language and
 * the originals before it commits. Nearly every text helper reads UiText.Language afresh, so each
 * export captures it once and aborts if it changes before commit.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>
/// The class keeps no mutable fields; its only constant is the batch stylesheet. Every report
/// string therefore depends on the session passed in and on UiText.Language at the moment each
/// piece of text is produced.
/// </summary>
public static class PrimeReports
{

    /// <summary>
    /// Any language other than "es" falls back to the English text.
    /// </summary>
    static string L(string es, string en) => UiText.Language == "es" ? es : en;
    /// <summary>
    /// This is the batch report's stylesheet. The single-ramp report repeats the same rules inline.
    /// </summary>
    const string ReportCss =
        "body{font:16px/1.45 'Segoe UI',Arial,sans-serif;color:#111;margin:32px auto;max-width:1400px;padding:0 32px}" +
        "h1,h2,h3{color:#000;line-height:1.2;break-after:avoid}h1{font-size:30px;margin:0 0 12px}h2{font-size:23px;margin:28px 0 10px}h3{font-size:19px;margin:20px 0 8px}" +
        "p,li{text-align:justify}p{margin:0 0 10px}" +
        ".report-brand{display:flex;gap:12px;align-items:center;margin-bottom:24px;font-size:17px;font-weight:600;color:#000}.report-brand img{height:38px;width:38px;margin:0}" +
        ".badge{margin:12px 0;padding:0;border:0;background:none}" +
        "table{border-collapse:collapse;width:100%;margin:8px 0 18px;font-size:14px;line-height:1.35}" +
        "caption{text-align:left;font-weight:600;color:#000;padding:5px 0 8px}" +
        "th,td{text-align:left;vertical-align:middle;padding:8px 11px;border:1px solid #d9d9d9;overflow-wrap:anywhere}" +
        "th{background:#e7edf3;color:#000}td.numeric{ text-align:center }" +
        "tr:nth-child(even) td{background:#f5f7fa}small{color:#455262}" +
        "pre{font:inherit;white-space:pre-wrap;overflow-wrap:anywhere;text-align:justify;margin:0 0 10px}" +
        "img{display:block;max-width:100%;height:auto;margin:0 auto}" +
        "figure{margin:16px 0 18px}figcaption{font-size:14px;line-height:1.35;text-align:left;margin-top:8px}" +
        ".figure-reference,.table-reference{margin:12px 0 8px}" +
        ".figure-evidence{font-size:14px;line-height:1.4}.figure-evidence pre{margin-top:10px}" +
        "a{color:#173f68}" +
        "section{margin:22px 0}" +
        "@media print{" +
        "@page{size:A4 landscape;margin:16mm}" +
        "body{margin:0;padding:0;max-width:none;font-size:11pt}.report-brand{margin-bottom:12px}.report-brand img{height:0.32in;width:0.32in}" +
        "h1,h2,h3,.figure-reference,.table-reference,caption{break-after:avoid}" +
        "thead{display:table-header-group}tr,figure{break-inside:avoid}" +
        "figcaption,.figure-evidence{font-size:9.5pt}" +
        "a{color:inherit;text-decoration:none}}";
    /// <summary>
    /// Builds an unnumbered figure. NumberFigures later adds the id, the label and the reference
    /// paragraph. Both the caption and the evidence block carry data-original, so LocalizeHtml
    /// returns their text as passed, and callers must supply it already in the report language.
    /// </summary>
    static string FigureHtml(string image, string alternate, string caption, string evidence = "")
    {
        // Null becomes an empty string, so absent captions or evidence encode without error.
        static string E(string? value) => WebUtility.HtmlEncode(value ?? "");
        // The evidence block is appended only when non-empty, and it sits outside the figure
        // element.
        return $"<figure><img src='{E(image)}' alt='{E(alternate)}'><figcaption data-original='true'>{E(caption)}</figcaption></figure>" + (string.IsNullOrEmpty(evidence) ? "" : $"<div class='figure-evidence'><pre data-original='true'>{E(evidence)}</pre></div>");
    }

    /// <summary>
    /// The pattern needs a bare "&lt;figure&gt;" opening tag, as FigureHtml emits. A figure tag
    /// that already carries attributes, including the id this method adds, does not match, so a
    /// figure is not wrapped twice.
    /// </summary>
    static string NumberFigures(string html)
    {
        // The match evaluator below captures this counter, and Regex.Replace invokes it once per
        // match from left to right.
        var number = 0;
        // Singleline lets a figure span line breaks. The lazy body stops at the first closing tag,
        // so figures must not be nested.
        return Regex.Replace(
        html,
        "<figure>(?<body>.*?)</figure>",
        match =>
        {
            // The counter is local to each call, so figures are numbered 1, 2, 3… in document
            // order. Numbering restarts for every report.
            var order = ++number;
            // This anchor is the target of the href in the reference paragraph built below, so the
            // link jumps to the figure it names.
            var identifier = $"figure-{order}";
            // The label is fixed at numbering time in the current language; with order 3 it reads
            // "Figura 3" in Spanish and "Figure 3" otherwise.
            var label = L($"Figura {order}", $"Figure {order}");
            // The "Figure n. " label is inserted right after the opening figcaption tag, so it
            // precedes the encoded caption text.
            var body = Regex.Replace(
            match.Groups["body"].Value,
            @"(<figcaption\b[^>]*>)",
            m => m.Value + WebUtility.HtmlEncode(label + ". "),
            RegexOptions.None,
            TimeSpan.FromSeconds(2));
            // The reference paragraph is marked data-original because its wording is already
            // chosen through L. LocalizeHtml must not translate it a second time.
            return $"<p class='figure-reference' data-original='true'>{L("Véase la ", "See ")}<a href='#{identifier}'>{WebUtility.HtmlEncode(label)}</a>{L(" para revisar el mapa correspondiente y sus espectros conservados.", " to review the corresponding map and retained spectra.")}</p><figure id='{identifier}'>{body}</figure>";
        },
        RegexOptions.Singleline,
        TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// The HTML is written with Spanish fixed strings. Translation runs only when the UI language
    /// is "en", and it also flips the lang attribute. For any other language the markup is returned
    /// unchanged.
    /// </summary>
    static string LocalizeHtml(string html) => UiText.Language != "en" ? html :
    Regex.Replace(html, @"(?<=>)[^<>]+(?=<)", match =>
    {
        // The lookbehind guarantees a '>' right before the text run, so match.Index is at least 1
        // and the backward search start is valid. The slice from the found '<' to the run covers
        // exactly the tag that closes just before the text.
        var opening = html.LastIndexOf('<', match.Index - 1);
        // Only the tag immediately before a text run decides whether it is kept verbatim. A
        // data-original attribute on an outer element does not protect text that follows a nested
        // closing tag.
        if (opening >= 0 && html[opening..match.Index].Contains("data-original='true'", StringComparison.Ordinal)) return match.Value;
        // Text runs are decoded first, so TranslateDisplay compares plain characters rather than
        // entities such as &amp;.
        var decoded = WebUtility.HtmlDecode(match.Value);
        // Every text run outside a data-original tag is offered for translation, including the
        // title and the style block; whether a run changes is decided entirely by
        // TranslateDisplay.
        var translated = UiText.TranslateDisplay(decoded);
        // Unchanged text keeps its original encoded form, so entities are not re-encoded
        // differently. Only translated text is encoded afresh.
        return translated == decoded ? match.Value : WebUtility.HtmlEncode(translated);
    }).Replace("<html lang='es'>", "<html lang='en'>", StringComparison.Ordinal);

    /// <summary>
    /// reportFigures has three cases. With null, the single-ramp ZenteTix block is written. An
    /// empty list suppresses both that block and the report maps. A non-empty list inserts map
    /// sections after the first table. Images are referenced by relative paths such as map.png,
    /// zentetix.png or report_maps/000/…, so the HTML is only complete beside the files that
    /// ExportContentsAsync writes.
    /// </summary>
    public static string Html(PrimeSession session, bool includeMapFigure = false,
    PrimeZentetixReportMetadata? zentetix = null, string? zentetixUnavailableReason = null,
    IReadOnlyList<ReportMapPreparation>? reportFigures = null,
    ReportMapOptions? projectionOptions = null)
    {
        // Validation runs before any field is read, so an invalid archive throws here and no
        // partial HTML is produced.
        PrimeArchiveValidation.ValidateArchive(session);
        var s = session.Study;
        // The opening tag must stay exactly "<html lang='es'>" because LocalizeHtml flips the
        // language with an ordinal replace of that literal. The heading and the intro choose their
        // wording through L and are marked data-original. The emitter paragraph is marked
        // data-emitter instead, so in English mode its text still goes through TranslateDisplay.
        var html = new System.Text.StringBuilder("<!doctype html><html lang='es'><meta charset='utf-8'><title>PelbeTor Prime</title><style>body{font:16px/1.45 'Segoe UI',Arial,sans-serif;color:#111;margin:32px auto;max-width:1400px;padding:0 32px}" +
        "h1,h2,h3{color:#000;line-height:1.2;break-after:avoid}h1{font-size:30px;margin:0 0 12px}h2{font-size:23px;margin:28px 0 10px}h3{font-size:19px;margin:20px 0 8px}" +
        "p,li{text-align:justify}p{margin:0 0 10px}.report-brand{display:flex;gap:12px;align-items:center;margin-bottom:24px;font-size:17px;font-weight:600;color:#000}.report-brand img{height:38px;width:38px;margin:0}" +
        ".badge{margin:12px 0;padding:0;border:0;background:none}" +
        "table{border-collapse:collapse;width:100%;margin:8px 0 18px;font-size:14px;line-height:1.35}caption{text-align:left;font-weight:600;color:#000;padding:5px 0 8px}" +
        "th,td{text-align:left;vertical-align:middle;padding:8px 11px;border:1px solid #d9d9d9;overflow-wrap:anywhere}" +
        "th{background:#e7edf3;color:#000}td.numeric{ text-align:center }" +
        "tr:nth-child(even) td{background:#f5f7fa}small{color:#455262}" +
        "pre{font:inherit;white-space:pre-wrap;overflow-wrap:anywhere;text-align:justify;margin:0 0 10px}" +
        "img{display:block;max-width:100%;height:auto;margin:0 auto}" +
        "figure{margin:16px 0 18px}figcaption{font-size:14px;line-height:1.35;text-align:left;margin-top:8px}" +
        ".figure-reference,.table-reference{margin:12px 0 8px}" +
        ".figure-evidence{font-size:14px;line-height:1.4}.figure-evidence pre{margin-top:10px}" +
        "a{color:#173f68}" +
        "section{margin:22px 0}" +
        "@media print{" +
        "@page{size:A4 landscape;margin:16mm}" +
        "body{margin:0;padding:0;max-width:none;font-size:11pt}.report-brand{margin-bottom:12px}.report-brand img{height:0.32in;width:0.32in}" +
        "h1,h2,h3,.figure-reference,.table-reference,caption{break-after:avoid}" +
        "thead{display:table-header-group}tr,figure{break-inside:avoid}" +
        "figcaption,.figure-evidence{font-size:9.5pt}" +
        "a{color:inherit;text-decoration:none}}" +
        "</style>" + PrimeReportDocument.HtmlHeader() + $"<h1 data-original='true'>{L("Análisis de difusión por RMN","NMR diffusion analysis")}</h1><p data-emitter='true'>{Encode(PrimeReportAppIdentity.Label())}</p><p data-original='true'>{L("Este informe reúne los resultados de difusión de esta rampa y, cuando existe una calibración molecular revisada, las masas aparentes correspondientes. Las tablas conservan los valores calculados y las figuras permiten revisar su distribución y soporte.", "This report presents the diffusion results for this ramp and, when a reviewed molecular calibration is available, the corresponding apparent masses. Tables retain the calculated values; figures show their distributions and support.")}</p>");
        // This note is the reason many later blocks carry data-original: quoted provenance text
        // must reach the report unchanged.
        html.Append($"<p data-original='true'>{L("Las notas originales de procedencia se conservan literalmente en su idioma de origen.","Original provenance notes are retained verbatim in their source language.")}</p>");
        // Each attribution line from the reference-factor transfers becomes its own paragraph. The
        // lines are requested in the current language and protected from a second translation.
        foreach (var attribution in PrimeReferenceFactorTransfers.ReportDescriptions(session, UiText.Language))
            html.Append($"<p data-original='true'>{Encode(attribution)}</p>");
        // Nucleus and solvent are taken from the first row, so the study must have at least one
        // row.
        html.Append($"<h2 data-original='true'>{Encode(s.Name)}</h2><p><span data-original='true'>{Encode(s.Kind)}</span> · {s.Rows.Length} {L("adquisiciones","acquisitions")} · <span data-original='true'>{Encode(s.Rows[0].Nucleus)} / {Encode(s.Rows[0].Solvent)}</span></p>" +
        $"<div class='badge'>{(s.Synthetic ? "DATOS SINTÉTICOS — no son una medida experimental" : "Datos experimentales; originales intactos")}</div>");
        // The temperature is printed to three decimals, so 298.15 K appears as 298.150 K. The
        // encoding evidence is protected while its label is translated.
        html.Append($"<p>{L("Codificación: ","Encoding: ")}<span data-original='true'>{Encode(s.EncodingEvidence)}</span><br>{L("Temperatura de adquisición: ","Acquisition temperature: ")}{s.TemperatureK:F3} K</p>");
    // An applied alignment takes precedence. The audit text is shown only when no alignment was
    // applied.
    if (s.Alignment is { } a) html.Append($"<h2>Alineamiento espectral aplicado</h2><p>{Encode(a.Summary)}</p><p>Revisión del usuario: {Encode(a.ReviewNote)}</p><p>Los desplazamientos y casos no resueltos se conservan en alineamiento.json y alineamiento.csv. No es una corrección de difusión o convección.</p>");
    else if (session.AlignmentAudit is { } aa) html.Append($"<h2>Desalineamiento espectral</h2><p>{Encode(aa.Summary)}</p><p>{Encode(aa.Recommendation)} No se ha aplicado alineamiento.</p>");
    // The final correction comes first because it is the conditional result that the later
    // conventional fits are only compared against.
    if (session.FinalCorrection is { } final)
    {
        // Verify runs before any of the final-correction values are printed.
        final.Verify();
        // Mean D is printed to six significant digits in units of 10⁻⁹ m²/s. The two factors are
        // shown only as already applied to the axis, so readers must not multiply them in again.
        html.Append($"<h2>Resultado final · revisión convectiva condicional</h2><div class='badge'><b>{Encode(final.Signal)} · δ {final.Ppm:F4} ppm</b><p>D corregida media = <b>{final.MeanD:G6} ×10⁻⁹ m²/s</b>; Rh medio equivalente = {final.MeanRhAngstrom:F3} Å.</p><p>Modelo físico: {Encode(final.Model)}. fReferencia={final.ReferenceFactor:G8}; fTemperatura={final.TemperatureFactor:G8}; ya aplicados una vez al eje.</p><p>{Encode(final.Notice)}</p></div><p>Los ajustes convencionales que siguen son comparaciones, no sustituyen esta revisión para la misma señal. Las otras señales no se consideran corregidas.</p>");
    }
        // The "== true" test skips a null Control as well as an inactive one.
        if (session.Control?.Active == true)
        {
            var c = session.Control;
            // The control archive is validated against this study before its values are printed,
            // as ExportContentsAsync also does before and after writing.
            PrimeArchiveValidation.ValidateArchive(c, s, true);
            // The final D and the temperature come from the control acquisition's own calibration,
            // which is printed in full by the next line.
            html.Append($"<h2>D final desde medida control</h2><p>Región afectada δ {c.AffectedPpm:F4} ±{c.AffectedHalfWidth:F4} ppm; control {Encode(c.ControlStudy.Name)}, región {c.Result.CenterPpm:F4} ppm. D final = {c.Result.FinalD:G6} ×10⁻⁹ m²/s a {c.Result.Calibration.OutputTemperatureK:G6} K.</p><p>{Encode(c.Notice)}</p><p>Evidencia: {Encode(c.Evidence)}</p>");
            // The control result gets its own calibration table, separate from those of the peaks
            // and the map.
            html.Append(CalibrationTable(c.Result.Calibration));
        }
        // Sessions with an empty Peaks list fall back to the single legacy Peak. With neither, no
        // peak section is written.
        var peaks = session.Peaks.Count > 0 ? session.Peaks : session.Peak is { } legacy ? [legacy] : new List<PeakResult>();
        // Each peak prints its own identity table. The first of these tables is where report
        // figures are inserted later.
        foreach (var p in peaks)
        {
            // When the viscosity has not been reviewed, RadiusAngstrom yields null and the cell
            // shows a note instead of a radius.
            html.Append($"<h2>{(p.OriginalPointExtraction is null ? $"Región seleccionada · δ {p.CenterPpm:F4} ± {p.HalfWidthPpm:F4} ppm" : L($"Punto original normalizado · δ {p.CenterPpm:F4} ppm", $"Normalized original point · δ {p.CenterPpm:F4} ppm"))}</h2><table><tr><th>D medida (10⁻⁹ m²/s)</th><th>D calibrada (10⁻⁹ m²/s)</th><th>Rh efectivo (Å)</th><th>R²</th></tr><tr><td>{p.MeasuredD:G6}</td><td>{p.FinalD:G6} ± {p.FinalStandardError:G3} (ajuste)</td><td>{p.Calibration.RadiusAngstrom(p.FinalD)?.ToString("G6") ?? "η no revisada"}</td><td>{p.R2:F6}</td></tr></table><p>{Encode(p.Note)}</p>");
            // Only peaks taken from an original normalized point add this description, written in
            // the current language and protected from translation.
            if (p.OriginalPointExtraction is { } selectedPoint)
                html.Append($"<p data-original='true'>{Encode(selectedPoint.Describe(UiText.Language))}</p>");
            // Each peak carries its own calibration, so a report with several peaks shows one
            // calibration table per peak.
            html.Append(CalibrationTable(p.Calibration));
        }
        var m = session.Map;
        // Without a map, the DOSY/ZenteTix block is skipped entirely, including the map figure and
        // its disclaimer.
        if (m is not null)
        {
            // The method label is the Tikhonov library name when that option is set; otherwise it
            // is the raw algorithm name. The size is written as ppm points × D points, for example
            // 512 ppm × 64 D.
            html.Append($"<h2>DOSY / ZenteTix</h2><p><span data-original='true'>{Encode(m.Options.UseDiffusionInversionLibrary ? "Diffusion-Inversion · Tikhonov" : m.Raw.Options.Algorithm)}</span> · C# · {m.Raw.Ppm.Length} ppm × {m.Raw.MeasuredD.Length} D<br>{L("Estado: ", "Status: ")}<span data-original='true'>{Encode(m.Raw.SolverStatus)}</span> · {L("residuo relativo ", "relative residual ")}{m.Raw.RelativeResidual:P2}</p><p>{L("Escala: ", "Scale: ")}<span data-original='true'>{Encode(m.Options.Mass.Model)}</span> · {L("representación: ", "representation: ")}<span data-original='true'>{Encode(m.Representation)}</span>. {L("Proyección derivada de esa misma representación.", "Projection derived from that same representation.")}</p>");
            // Only the empirical mass model adds a concentration description; other models print
            // the scale name alone.
            if (m.Options.Mass.Model == "empirical")
                html.Append($"<p data-original='true'>{Encode(PrimeReportDocument.ConcentrationDescription(m.Options.Mass, UiText.Language))}</p>");
            // The signed v22 description goes in a pre block, so its line breaks are kept.
            if (m.Raw.Options.IsSignedV22Mf)
                html.Append($"<pre data-original='true'>{Encode(TrainMfV22Presentation.Describe(m.Raw, UiText.Language))}</pre>");
            // The map's calibration is listed separately from the peak calibrations above, even
            // when both were set up with the same settings.
            html.Append(CalibrationTable(m.Calibration));
            // includeMapFigure adds map.png with a caption that names DOSY or ZenteTix according
            // to the mass model. Without it, a note is written only when no ZenteTix or report-map
            // figure will appear elsewhere. ExportContentsAsync does not set this flag.
            html.Append(includeMapFigure
            ? FigureHtml("map.png", L("Mapa DOSY o ZenteTix de esta revisión", "DOSY or ZenteTix map of this revision"), L("Mapa ", "Map ") + (m.Options.Mass.Model == "DOSY" ? "DOSY" : "ZenteTix") + L(" de la rampa calculada.", " for the calculated ramp."))
            : zentetix is null && reportFigures is null ? "<p>Figura no incluida: abra proyecto.json en Prime para visualizar el mapa.</p>" : "");
            // This fixed disclaimer is Spanish and is translated by LocalizeHtml in English mode,
            // since it carries no data-original.
            html.Append("<p>Las gaussianas son descriptivas, conservan señal no ajustada y no sustituyen los valores cuantitativos originales. Las bandas no demuestran especies. Mw es aparente y depende de la calibración y de su aplicabilidad.</p>");
            // The contract object is only tested for presence. The text itself comes from
            // ProjectionDescription, computed from the map and the study.
            if (m.DistributionContract is { } distributionContract)
                html.Append($"<h3 data-original='true'>{L("Contrato de la proyección cuantitativa original", "Original quantitative projection contract")}</h3><pre>{Encode(PrimeArchivedResults.ProjectionDescription(m, s, UiText.Language))}</pre>");
        }
        // The projection section is appended in every report; what it contains is decided by
        // PrimeProjectionReportSection from the session and the map options.
        html.Append(PrimeProjectionReportSection.Create(session, projectionOptions, UiText.Language).Html());
        // Historical family ZenteTix/DOSY maps are global contexts, not calibrations
        // of this acquisition. Export selected ramp-mean maps instead.
        if (reportFigures is null)
        {
            // The heading is chosen by language here rather than through L, and data-original
            // keeps LocalizeHtml from touching it.
            html.Append(UiText.Language == "es" ? "<h2 data-original='true'>Figura ZenteTix de esta rampa</h2>" : "<h2 data-original='true'>ZenteTix figure for this ramp</h2>");
            // The ZenteTix figure carries the metadata caption as evidence beneath it; without
            // metadata, the reason passed in or a default sentence is printed instead.
            if (zentetix is not null)
                html.Append(FigureHtml("zentetix.png", "ZenteTix", L("Mapa ZenteTix de esta rampa con la calibración molecular revisada. La escala de masa es aparente.", "ZenteTix map for this ramp using the reviewed molecular calibration. The mass scale is apparent."), zentetix.Caption(UiText.Language)));
            else html.Append($"<p data-original='true'>{Encode((UiText.Language == "es" ? "ZenteTix no disponible: " : "ZenteTix unavailable: ") + (zentetixUnavailableReason ?? (UiText.Language == "es" ? "No se ha preparado una figura vinculada." : "No bound figure has been prepared.")))}</p>");
        }
        // An empty list writes no distribution heading at all.
        if (session.Distributions.Count > 0)
        {
            html.Append("<h2>Distribuciones de regiones</h2>");
            foreach (var d in session.Distributions)
            {
                // Each region description is in a pre block without data-original, so in English
                // mode it is still offered to TranslateDisplay.
                html.Append($"<pre>{Encode(PrimeArchivedResults.RegionDescription(d, s, UiText.Language))}</pre>");
                // Empirical mass settings add the same concentration description as the map, but
                // taken from this distribution's own settings.
                if (d.MassSettings.Model == "empirical")
                    html.Append($"<p data-original='true'>{Encode(PrimeReportDocument.ConcentrationDescription(d.MassSettings, UiText.Language))}</p>");
                // Components are described against their own distribution, because their values
                // are indexed by that distribution's bins.
                if (d.Components is { } components) html.Append($"<h3>Componentes de la distribución</h3><pre>{Encode(components.Describe(d))}</pre>");
            }
        }
        // ComponentSection returns null when there is nothing to report, and the pattern then
        // skips the section.
        if (PrimeArchivedResults.ComponentSection(new[] { session }, UiText.Language) is { } archivedComponents)
            html.Append(ArchivedSectionHtml(archivedComponents));
        // A null LinearFits list is treated as empty.
        foreach (var f in session.LinearFits ?? new())
        {
            // The table opened here is closed after the point rows. Its Spanish headers are
            // translated later, outside this method.
            html.Append($"<h2>Ajuste lineal ln(I/I₀) · selección exploratoria</h2><pre>{Encode(f.Summary)}</pre><table><tr><th>Experimento</th><th>b (s/m²)</th><th>I original</th><th>ln(I/I₀)</th><th>Usado</th><th>Motivo</th></tr>");
            // Every point is listed, including excluded ones. The Reason column explains why a
            // point was used or left out.
            foreach (var p in f.Data.Points)
                html.Append($"<tr><td>{p.Experiment}</td><td>{p.BSi:G8}</td><td>{p.Intensity:G8}</td><td>{p.LogRatio:G8}</td><td>{(p.Included ? "Sí" : "No")}</td><td>{Encode(p.Reason)}</td></tr>");
            html.Append("</table>");
        }
        // The pattern both binds the map and requires at least one exclusion, so an empty
        // exclusion list writes nothing.
        if (session.Map is { } excluded && excluded.Raw.Options.Exclusions.Length > 0)
        {
            html.Append("<h2>Regiones excluidas del mapa</h2><p>Los espectros originales y los ajustes locales se conservan.</p><ul>");
            // Each excluded range is shown as minimum to maximum ppm in six significant digits.
            foreach (var e in excluded.Raw.Options.Exclusions) html.Append($"<li>{Encode(e.Label)} · {e.MinimumPpm:G6} a {e.MaximumPpm:G6} ppm</li>");
            html.Append("</ul>");
        }
        // Each exchange reference repeats the same heading, so two references produce two
        // identical h2 titles.
        foreach (var reference in session.ScientificExchanges)
            html.Append($"<h2>{(UiText.Language=="es" ? "Historial de intercambio independiente" : "Standalone exchange history")}</h2><pre data-original='true'>{Encode(reference.Describe(UiText.Language))}</pre>");
        // A null revision list is treated as empty; each family map revision is described on its
        // own.
        foreach (var revision in session.FamilyMapRevisions ?? new())
            html.Append($"<h2 data-original='true'>{(UiText.Language=="es" ? "Mapa global por familia · revisión separada" : "Global family map · separate revision")}</h2><pre data-original='true'>{Encode(FamilyMapCalibration.Describe(revision, UiText.Language))}</pre>");
        // DescribeActive receives the reviews, the applications and the study fingerprint with its
        // original content hash, so the text can tie each application to this study.
        if (session.ScientificReviewApplications.Count > 0)
            html.Append($"<h2 data-original='true'>{(UiText.Language=="es" ? "Aplicación explícita de suplementos científicos" : "Explicit scientific supplement application")}</h2><pre data-original='true'>{Encode(ScientificWorkflowPresentation.DescribeActive(session.ScientificReviews, session.ScientificReviewApplications, s.Fingerprint, UiText.Language, PrimeScientificReviewSource.OriginalContentHash(s)))}</pre>");
        // Only accepted reviews are listed here. Proposals and sample studies follow in their own
        // sections.
        if (session.ScientificReviews.Any(r => r.IsAccepted))
        {
            html.Append("<h2>Revisiones científicas aceptadas</h2>");
            // Accepted reviews are described with this study's fingerprint and original content
            // hash.
            foreach (var review in session.ScientificReviews.Where(r => r.IsAccepted)) html.Append($"<pre data-original='true'>{Encode(ScientificReviewReporting.Describe(review, s.Fingerprint, UiText.Language, PrimeScientificReviewSource.OriginalContentHash(s)))}</pre>");
        }
        // Design simulations are described without a fingerprint or content hash, matching their
        // export as not bound to the acquisition.
        if (session.ScientificReviews.Any(r => r.IsIndependentDesignSimulation))
        {
            html.Append($"<h2 data-original='true'>{(UiText.Language=="es" ? "Propuestas y simulaciones independientes · no adquiridas" : "Independent proposals and simulations · not acquired")}</h2>");
            // Each proposal is described with an empty fingerprint and a null content hash.
            foreach (var proposal in session.ScientificReviews.Where(r => r.IsIndependentDesignSimulation))
                html.Append($"<pre data-original='true'>{Encode(ScientificReviewReporting.Describe(proposal, "", UiText.Language, null))}</pre>");
        }
        // Independent sample studies are kept apart from accepted reviews, as they are in
        // scientific-sample-studies.json.
        if (session.ScientificReviews.Any(r => r.IsIndependentSampleStudy))
        {
            html.Append($"<h2 data-original='true'>{(UiText.Language=="es" ? "Comparación y cinética independientes · límites de interpretación" : "Independent comparison and kinetics · interpretation limits")}</h2>");
            // These studies are also described with an empty fingerprint and a null content hash.
            foreach (var study in session.ScientificReviews.Where(r => r.IsIndependentSampleStudy))
                html.Append($"<pre data-original='true'>{Encode(ScientificReviewReporting.Describe(study, "", UiText.Language, null))}</pre>");
        }
        // This heading is written in every report, so even an unevaluated session states its
        // convection status.
        html.Append("<h2>Convección y corrección</h2>");
        // There are three outcomes. Manual flow diagnoses are explained first; otherwise automatic
        // assessments give a manual-status line; with neither, the report states that convection
        // was not evaluated.
        if (session.Flow is { } flow)
        {
            // Only the diagnosis whose label matches the active final-correction signal is
            // explained as the corrected one.
            foreach (var d in flow.Diagnoses) html.Append($"<div class='badge'><b>{Encode(d.Input.Label)}</b><pre>{Encode(PrimeConvection.Explain(d, session.FinalCorrection?.Signal == d.Input.Label))}</pre></div>");
            // A non-empty FlowCorrectionReport names the exported physical report. The following
            // sentence depends on whether a final correction has been activated from it.
            if (session.FlowCorrectionReport.Length > 0)
                html.Append($"<p>Informe físico completo: {Encode(session.FlowCorrectionReport)}. {(session.FinalCorrection is null ? "La revisión está exportada pero aún no activada como resultado final." : "La D media revisada está activa en la sección de resultado final.")} NO se ha usado un simple reescalado del mapa convencional.</p>");
            else
                html.Append("<p><b>NO se ha aplicado una corrección convectiva a esta adquisición.</b> Sus valores son medidos/calibrados, no corregidos por flujo. Si se detecta convección, no deben presentarse como D difusiva definitiva. Una D activada desde control procede de otra adquisición y se identifica separadamente arriba.</p>");
        }
        else if (PrimeAutomaticConvection.Assessments(session).Length > 0)
            html.Append($"<p data-original='true'>{Encode(PrimeAutomaticConvection.ManualStatus(session, UiText.Language))}</p>");
        else html.Append("<p>Convección no evaluada. No equivale a ausencia de convección. No se ha aplicado corrección de flujo.</p>");
        // The automatic-convection text is produced even when manual flow diagnoses exist, so both
        // can appear.
        var automaticConvection = PrimeAutomaticConvection.ReportText(session, UiText.Language);
        // An empty text means there is nothing to add, and no heading is written.
        if (automaticConvection.Length > 0)
            html.Append($"<h2 data-original='true'>{L("Convección · comprobación automática de los puntos elegidos", "Convection · automatic selected-point assessment")}</h2><pre data-original='true'>{Encode(automaticConvection)}</pre>");
        // The coverage notice receives a one-element array, the same shape that batch reports use.
        html.Append($"<p data-original='true'>{Encode(PrimeArchivedResults.CoverageNotice(new[] { session }, UiText.Language))}</p>");
        // The fingerprint identifies the input state whose files are verified during export. The
        // list opened here is closed in the final append.
        html.Append($"<h2>Trazabilidad y límites</h2><p>SHA-256 del estado de entrada: <small>{Encode(s.Fingerprint)}</small></p><ul>");
        // Study and map warnings are merged. Exact duplicates are printed once.
        foreach (var warning in s.Warnings.Concat(session.Map?.Warnings ?? Array.Empty<string>()).Distinct()) html.Append($"<li>{Encode(warning)}</li>");
        // The closing html tag is written before the figure insertion below. The insertion
        // positions therefore refer to content that already exists, and the figures land before
        // this closing text.
        html.Append("</ul><p>Resultados.json y proyecto.json acompañan al informe. Los datos, parámetros y versiones permanecen separados del texto generado por Beatrix. Ninguna recomendación de IA modifica resultados.</p></html>");
        // Null and empty lists both skip the insertion.
        if (reportFigures is { Count: > 0 })
        {
            // Report figures go right after the first table in the document, which is normally the
            // identity table of the first result section.
            var marker = html.ToString().IndexOf("</table>", StringComparison.Ordinal);
            // With no table present, a sample/ramp identity table is built and placed before the
            // first h2. Then marker is set so that marker + "</table>".Length points just past it.
            // For example, inserting a 90-character table at 100 gives marker 182, and the figures
            // go in at 190.
            if (marker < 0)
            {
                // The sample name is protected from translation, while the ramp label is built in
                // the current language.
                var identityTable = $"<table><tr><th>{(UiText.Language == "es" ? "Muestra" : "Sample")}</th><th>{(UiText.Language == "es" ? "Rampa" : "Ramp")}</th></tr><tr><td data-original='true'>{Encode(s.Name)}</td><td>{Encode(PrimeRampMeanReport.RampDisplayLabel(s, UiText.Language))}</td></tr></table>";
                // This assumes the document has at least one h2. The trazabilidad h2 is always
                // appended above, so one is present.
                var insertion = html.ToString().IndexOf("<h2", StringComparison.Ordinal);
                // Inserting before the first h2 places the identity table ahead of the sample
                // heading and after the introduction.
                html.Insert(insertion, identityTable);
                // marker is rewound to the table's closing tag so that the shared insert below
                // lands just after the new table.
                marker = insertion + identityTable.Length - "</table>".Length;
            }
            // This runs only for a non-empty list. Mode "none" passes an empty array, which also
            // suppresses the ZenteTix block further up, so no map is shown at all.
            html.Insert(marker + "</table>".Length, ReportFiguresHtml(reportFigures));
        }
        // Order matters. Figures are numbered first so their captions and reference paragraphs
        // exist. LocalizeHtml then skips them because they carry data-original. Tables are
        // numbered last, on the final-language text.
        return PrimeReportDocument.NumberTables(LocalizeHtml(NumberFigures(html.ToString())), UiText.Language);
    }

    /// <summary>
    /// Writes one section per figure, then, if any figure was prepared, one provenance section. The
    /// index written into each image path must match the folder the figure was prepared in: Html
    /// prepares one figure in report_maps/000, and ExportBatchAsync prepares figure n in
    /// report_maps/n written as three digits.
    /// </summary>
    internal static string ReportFiguresHtml(IReadOnlyList<ReportMapPreparation> figures, string prefix = "report_maps")
    {
        // Null encodes as an empty string, so a missing label or reason does not throw.
        static string E(string? value) => WebUtility.HtmlEncode(value ?? "");
        // This local L mirrors the class helper and reads UiText.Language at each call.
        string L(string es, string en) => UiText.Language == "es" ? es : en;
        var builder = new StringBuilder();
        // Only prepared figures get an entry, so the provenance loop never sees an unavailable
        // figure.
        var explanations = new Dictionary<int, ReportMapFigureExplanation>();
        // The loop index is used both for the image folder and as the key into explanations.
        for (var index = 0; index < figures.Count; index++)
        {
            // A null Figure falls back to the label "DOSY / ZenteTix" in the heading and to the
            // unavailable paragraph below.
            var figure = figures[index];
            // The visible sample key is cut to at most 12 characters. Math.Min keeps shorter keys
            // whole.
            builder.Append($"<section class='report-ramp-mean' data-sample='{E(figure.SampleKey)}'><h2 data-original='true'>{E(figure.SampleLabel)} · {E(figure.SampleKey[..Math.Min(12, figure.SampleKey.Length)])} · {figure.Figure?.Metadata.Mode ?? "DOSY / ZenteTix"}</h2>");
            if (figure.Figure is { } prepared)
            {
                // The explanation is read once and used twice: for the caption suffix here and for
                // the provenance list later.
                var explanation = ReportMapFigureExplanation.Read(prepared, UiText.Language);
                explanations[index] = explanation;
                // Figures carrying a captured-average hash are stored per language as
                // map-{language}.png. Others use plain map.png.
                var fileName = prepared.Metadata.CapturedAverageSha256 is not null
                    ? $"map-{prepared.Metadata.Language}.png" : "map.png";
                // Image paths are relative to the report: prefix/index/file, with the index
                // written as three digits, for example report_maps/001/map.png.
                builder.Append(FigureHtml(
                    $"{prefix}/{index:D3}/{fileName}",
                    $"{prepared.Metadata.Mode} · {figure.SampleLabel}",
                    PrimeDocx.FigureCaption(figure) + " " + explanation.CaptionSuffix));
            }
            else builder.Append($"<p data-original='true'>{E((UiText.Language == "es" ? "Figura no disponible; no se usa un promedio parcial: " : "Figure unavailable; no partial mean is used: ") + figure.UnavailableReason)}</p>");
            // Every figure, prepared or not, closes its own section, so there is one section per
            // list entry.
            builder.Append("</section>");
        }
        // The provenance section appears only when at least one figure was prepared. Unavailable
        // entries have no explanation entry.
        if (figures.Any(figure => figure.Figure is not null))
        {
            // The introductory text is chosen through L and protected, so it is not translated a
            // second time.
            builder.Append($"<section class='map-provenance'><h2 data-original='true'>{L("Procedencia y diagnósticos de los mapas", "Map provenance and diagnostics")}</h2><p data-original='true'>{L("Los detalles siguientes conservan el soporte, las correcciones y los controles de cada figura. Los estados que requieren revisión no se interpretan como resultados validados.", "The following details retain the support, corrections and controls for each figure. States requiring review are not interpreted as validated results.")}</p>");
            // Figure! is non-null here because only prepared figures were stored. DisplaySampleKey
            // with 12 shortens the key for the heading.
            foreach (var (index, explanation) in explanations)
                builder.Append($"<h3 data-original='true'>{E(figures[index].SampleLabel + " · " + ReportMapFigures.DisplaySampleKey(figures[index].SampleKey, 12) + " · " + figures[index].Figure!.Metadata.Mode)}</h3><pre data-original='true'>{E(string.Join("\n", explanation.Provenance) + "\n" + figures[index].Figure!.Metadata.Caption(UiText.Language))}</pre>");
            builder.Append("</section>");
        }
        // The fragment has no html or body wrapper. Callers insert it into their own document
        // before numbering and localization.
        return builder.ToString();
    }

    /// <summary>
    /// All archived sections for the given sessions are rendered in the order that
    /// PrimeArchivedResults.Create returns them.
    /// </summary>
    internal static string ArchivedResultsHtml(IReadOnlyList<PrimeSession> sessions)
    {
        var html = new StringBuilder();
        foreach (var section in PrimeArchivedResults.Create(sessions, UiText.Language).Sections)
            html.Append(ArchivedSectionHtml(section));
        return html.ToString();
    }

    /// <summary>
    /// Every title, paragraph, header and cell is marked data-original, because
    /// PrimeArchivedResults already produced the text in the current language.
    /// </summary>
    private static string ArchivedSectionHtml(PrimeArchivedSection section)
    {
        static string E(string? value) => WebUtility.HtmlEncode(value ?? "");
        var html = new StringBuilder();
        // The section title is an h2, and each of its tables gets an h3 title.
        html.Append($"<h2 data-original='true'>{E(section.Title)}</h2>");
        foreach (var paragraph in section.Paragraphs) html.Append($"<p data-original='true'>{E(paragraph)}</p>");
        // Each table writes a header row, then one row per value array, in the order given.
        foreach (var table in section.Tables)
        {
            // The table starts without a caption; NumberTables later works on the final HTML.
            html.Append($"<h3 data-original='true'>{E(table.Title)}</h3><table><tr>");
            foreach (var header in table.Headers) html.Append($"<th data-original='true'>{E(header)}</th>");
            html.Append("</tr>");
            foreach (var row in table.Rows)
            {
                html.Append("<tr>");
                // Each cell is encoded separately, so a value containing markup characters shows
                // as text.
                foreach (var value in row) html.Append($"<td data-original='true'>{E(value)}</td>");
                html.Append("</tr>");
            }
            html.Append("</table>");
        }
        return html.ToString();
    }

    /// <summary>
    /// For each reference, final D is measured D × TotalFactor, for example 2.0 × 0.95 = 1.9. Rh is
    /// derived from that same product.
    /// </summary>
    static string CalibrationTable(CalibrationResult c) => $"<p>{WebUtility.HtmlEncode(c.ReferenceStatus)}<br>{WebUtility.HtmlEncode(c.TemperatureStatus)}</p><table data-prime-kind='reference-temperature-calibration'><tr><th>{L("fReferencia","fReference")}</th><th>{L("fTemperatura","fTemperature")}</th><th>Total (una sola vez)</th><th>T salida</th></tr><tr><td>{c.ReferenceFactor:G8}</td><td>{c.TemperatureFactor:G8}</td><td>{c.TotalFactor:G8}</td><td>{c.OutputTemperatureK:G6} K</td></tr></table>" +
    $"{(c.OutputViscosityPas is { } viscosity ? $"<p>{L("Viscosidad de salida: ", "Output viscosity: ")}{viscosity:G9} Pa·s. <span data-original='true'>{WebUtility.HtmlEncode(c.ViscositySource)}</span></p>" : "<p>Sin viscosidad revisada: Rh no disponible.</p>")}" +
    (c.References.Length == 0 ? "" : "<table><tr><th>Patrón</th><th>ppm</th><th>D medida</th><th>D esperada a T adquirida</th><th>D final</th><th>Rh final (Å)</th></tr>" + string.Join("", c.References.Select(r => $"<tr><td data-original='true'>{WebUtility.HtmlEncode(r.Name)}</td><td>{r.Ppm:F4}</td><td>{r.MeasuredD:G6}</td><td>{r.ExpectedD:G6}</td><td>{r.MeasuredD * c.TotalFactor:G6}</td><td>{c.RadiusAngstrom(r.MeasuredD * c.TotalFactor):G6}</td></tr>")) + "</table><p data-original='true'>" + WebUtility.HtmlEncode(c.ReferenceEvidence) + "</p>") +
    string.Join("", c.References.Where(r => r.ExtractionEvidence?.PointSelection is not null).Select(r => "<p data-original='true'>" + WebUtility.HtmlEncode(r.Name + ": " + ReferencePointSelectionReporting.Describe(r.ExtractionEvidence!.PointSelection!, UiText.Language == "en")) + "</p>")) +
    string.Join("", c.References.Where(r => r.ExtractionEvidence?.Spec.ManualSelection is not null).Select(r =>
    {
        // The manual selection is non-null here because the filter above keeps only references
        // that have one.
        var selection = r.ExtractionEvidence!.Spec.ManualSelection!;
        // The confirmation time is converted to UTC and written in round-trip "O" format.
        var note = r.Name + ": " + L("Selección manual archivada de esta rampa. ", "Archived manual point choice for this ramp. ") + selection.Evidence.Describe(UiText.Language) + "\n" + L("Nota de confirmación de puntos: ", "Point-confirmation note: ") + selection.Note + "\n" + L("Fecha UTC: ", "UTC date: ") + selection.ConfirmedUtc.ToUniversalTime().ToString("O") + ". " + L("La SE y el ajuste están condicionados a esta máscara; no son incertidumbre total ni validación independiente de identidad/Rh. Se conservan las observaciones rechazadas y no se ajusta ni aplica ningún factor nuevo al exportar.", "Fit and SE are conditional on this mask, not total uncertainty or independent identity/Rh validation. Rejected observations are retained; export does not refit or apply a new factor.");
        // The note contains newline characters. Inside a paragraph they render as spaces, unlike
        // the pre blocks used elsewhere.
        return "<p data-original='true'>" + WebUtility.HtmlEncode(note) + "</p>";
    }));

    /// <summary>
    /// This is the single-session export. It validates a cloned snapshot, verifies the originals,
    /// writes everything into the transaction's stage folder, checks the language, verifies the
    /// originals again and commits. A failure at any step before Commit leaves the target folder
    /// without a committed export.
    /// </summary>
    public static async Task ExportAsync(PrimeSession session, string folder, CancellationToken ct,
    IPrimeZentetixReportFigureProvider? provider = null, IProgress<string>? progress = null,
    ReportMapOptions? reportMapOptions = null, IPrimeRampMeanReportFigureProvider? rampMeanProvider = null,
    IReadOnlyList<string>? reportRampIds = null)
    {
        // Cancellation is checked before the clone, so a cancelled request does no work at all.
        ct.ThrowIfCancellationRequested();
        // The export works on a clone, so edits to the live session during the awaits cannot
        // change what gets written.
        var snapshot = PrimeJson.Clone(session);
        // Distribution ids name the per-distribution files (distribucion_, atenuacion_, bins_ …).
        // Duplicates would make one revision overwrite another.
        if (snapshot.Distributions.Select(d => d.Id).Distinct().Count() != snapshot.Distributions.Count)
            throw new InvalidDataException("Duplicate distribution revision identifiers would overwrite scientific exports. Keep separate identified revisions.");
        // Validation runs on the snapshot, the same object that is written out.
        PrimeArchiveValidation.ValidateArchive(snapshot);
        // The originals are checked before any staging begins, so a mismatch fails before the
        // transaction exists.
        await snapshot.Study.VerifyOriginalsAsync(ct);
        // Every text and file name reads UiText.Language when it is produced. Capturing it here
        // lets a switch during the export be detected before commit.
        var expectedLanguage = UiText.Language;
        // ExportContentsAsync writes only into StageFolder. The target folder receives content
        // through Commit.
        using var transaction = new ScientificExportTransaction(folder);
        await ExportContentsAsync(snapshot, transaction.StageFolder, ct, provider, progress, reportMapOptions, rampMeanProvider, reportRampIds);
        // This check comes before the second original-file verification and before commit, so a
        // mixed-language staging folder is never committed.
        if (UiText.Language != expectedLanguage) throw new InvalidOperationException("Report language changed during export. Repeat the export with the selected language.");
        // Originals are verified again after writing, so data that changed during the export is
        // not committed under the earlier fingerprint.
        await snapshot.Study.VerifyOriginalsAsync(ct);
        // COMPLETED.json is written by ExportContentsAsync inside the stage folder. Commit
        // receives its name as the completion marker.
        transaction.Commit("COMPLETED.json", ct, progress);
    }

    /// <summary>
    /// Writes a complete export into folder. It writes project and review JSON, the alignment and
    /// linear-fit CSVs and the report figures, then informe.html and informe.docx, then
    /// per-distribution and map files, and last manifest.json and COMPLETED.json. Later steps
    /// depend on earlier files: the HTML and Word reports reference zentetix.png or report_maps,
    /// and the manifest hashes everything written before it.
    /// </summary>
    static async Task ExportContentsAsync(PrimeSession session, string folder, CancellationToken ct,
    IPrimeZentetixReportFigureProvider? provider, IProgress<string>? progress,
    ReportMapOptions? reportMapOptions, IPrimeRampMeanReportFigureProvider? rampMeanProvider,
    IReadOnlyList<string>? reportRampIds)
    {
        // Cancellation is checked before any file is touched.
        ct.ThrowIfCancellationRequested();
        // The contents are cloned again, so this method never mutates the snapshot owned by its
        // caller.
        session = PrimeJson.Clone(session);
        // The export refuses any folder that already holds a report output or COMPLETED.json. This
        // covers both finished exports and partial ones.
        if (Directory.Exists(folder) && ("proyecto.json resultados.json informe.docx informe.html manifest.json COMPLETED.json".Split(' ').Any(name => File.Exists(System.IO.Path.Combine(folder, name)))))
            throw new IOException("Use una carpeta nueva: no se sobrescribe un informe completo ni una exportación parcial.");
        // The same validations as in ExportAsync run again on this second clone, so the method can
        // be called with any session.
        PrimeArchiveValidation.ValidateArchive(session);
        // This is the synchronous verification of the originals; ExportAsync uses the async form
        // around this call.
        session.Study.VerifyOriginals();
        // Verify on the final correction runs before any file is written, as well as after.
        session.FinalCorrection?.Verify();
        // A control archive is validated against this study before it is serialized into
        // proyecto.json.
        if (session.Control is { } controlArchive)
            PrimeArchiveValidation.ValidateArchive(controlArchive, session.Study, true);
    // proyecto.json is the first file written; it holds the entire cloned session.
    Directory.CreateDirectory(folder); await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, "proyecto.json"), session, ct);
        // Only accepted reviews go to this file; proposals and sample studies get their own files
        // below.
        await PrimeJson.SaveAsync(
            System.IO.Path.Combine(folder, "scientific-reviews.json"),
            session.ScientificReviews.Where(r => r.IsAccepted).ToArray(),
            ct);
        // A null revision list is saved as an empty array, so the file exists in every export.
        await PrimeJson.SaveAsync(
            System.IO.Path.Combine(folder, "family-map-revisions.json"),
            session.FamilyMapRevisions ?? new List<FamilyMapCalibrationRevision>(),
            ct);
        // Each of these JSON files wraps its content with a format tag and a limitation sentence
        // that travels with the data.
        await PrimeJson.SaveAsync(
            System.IO.Path.Combine(folder, "scientific-design-proposals.json"),
            new { format = "pelbetor.independent-design-proposals.v1",
                  proposals = session.ScientificReviews.Where(r => r.IsIndependentDesignSimulation).ToArray(),
                  limitation = "Independent synthetic proposal/simulation history; not acquired, accepted or bound to the exported experiment; no instrument control." },
            ct);
        // Sample studies are filtered with the same predicate that Html uses for its
        // independent-comparison section.
        await PrimeJson.SaveAsync(
            System.IO.Path.Combine(folder, "scientific-sample-studies.json"),
            new { format = "pelbetor.independent-sample-studies.v1",
                  studies = session.ScientificReviews.Where(r => r.IsIndependentSampleStudy).ToArray(),
                  limitation = "Independent multi-acquisition comparisons and kinetics; retained conditions, covariance and orthogonal evidence; not accepted or applied to the open diffusion result." },
            ct);
        // Applications are saved in full, not filtered by acceptance.
        await PrimeJson.SaveAsync(
            System.IO.Path.Combine(folder, "scientific-review-applications.json"),
            new { format = "pelbetor.scientific-review-application.v1",
                  applications = session.ScientificReviewApplications,
                  limitation = "Explicit accepted-evidence supplements; local uses do not replace global maps, bins or accepted experimental results." },
            ct);
        // Exchange references are saved as recorded in the session.
        await PrimeJson.SaveAsync(
            System.IO.Path.Combine(folder, "scientific-exchange-references.json"),
            new { format = "pelbetor.scientific-exchange-reference.v1",
                  references = session.ScientificExchanges,
                  limitation = "Standalone project history; not an accepted calculation or experimental validation; verify archives on opening." },
            ct);
        // The full solvent viscosity table is saved, not just the solvents a calibration used.
        await PrimeJson.SaveAsync(
            System.IO.Path.Combine(folder, "viscosidades_fuentes.json"),
            new { format = "handbook-user-pdfs-2026-09-28.v1",
                  solvents = SolventViscosity.All,
                  limitation = "Coeficientes de los diez PDF aportados; disolventes puros NO deuterados, no propiedades medidas de la solución. Las fuentes efectivamente usadas constan en cada CalibrationResult." },
            ct);
        // The audit stored with an applied alignment takes precedence over the session-level
        // audit. With neither, no alignment files are written.
        if ((session.Study.Alignment?.Audit ?? session.AlignmentAudit) is { } audit)
        {
            // The alignment object may be null here when only an audit exists, and it is saved as
            // such.
            await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, "alineamiento.json"), new { audit, session.Study.Alignment }, ct);
            await using var csv = new StreamWriter(System.IO.Path.Combine(folder, "alineamiento.csv"));
            // The header names 18 columns, and each row below must supply them in the same order.
            await csv.WriteLineAsync("interval,ppm_min,ppm_max,experiment,displacement_ppm,source_offset_points,correlation_before,correlation_after,snr,relative_area_change,state,applied,algorithm_version,shape_relative_residual,shape_limit,lost_area_fraction,filled_area_fraction,reason");
            // One row is written per estimate of each region. The applied column is true only when
            // the region is among the selected intervals and the estimate can be applied. Only the
            // reason is quoted, with its quotes doubled; missing optional numbers become empty
            // cells.
            foreach (var region in audit.Regions)
                foreach (var evidence in region.Estimates)
                    await csv.WriteLineAsync(string.Join(',', region.Id, region.MinimumPpm.ToString("R", System.Globalization.CultureInfo.InvariantCulture), region.MaximumPpm.ToString("R", System.Globalization.CultureInfo.InvariantCulture), evidence.Experiment, evidence.DisplacementPpm?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "", evidence.SourceOffsetPoints?.ToString() ?? "", evidence.BeforeCorrelation.ToString("R", System.Globalization.CultureInfo.InvariantCulture), evidence.AfterCorrelation.ToString("R", System.Globalization.CultureInfo.InvariantCulture), evidence.Snr.ToString("R", System.Globalization.CultureInfo.InvariantCulture), evidence.AreaChange.ToString("R", System.Globalization.CultureInfo.InvariantCulture), evidence.State, session.Study.Alignment?.SelectedIntervals.Contains(region.Id) == true && evidence.CanApply, audit.Version, evidence.Shape?.RelativeResidual.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "", evidence.Shape?.AllowedResidual.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "", evidence.Shape?.LostAreaFraction.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "", evidence.Shape?.FilledAreaFraction.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "", '"' + evidence.Reason.Replace("\"", "\"\"") + '"'));
        }
        // resultados.json collects every result kind in one object. Quality is computed from the
        // session at export time, and each flow diagnosis is stored as its explanation text.
        await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, "resultados.json"), new { session.Peak, session.Peaks, session.Distributions, session.LinearFits, session.Map, session.Control, Quality = PrimeQuality.Inspect(session), Flow = session.Flow?.Diagnoses.Select(PrimeConvection.Explain), session.FinalCorrection, session.FlowCorrectionReport }, ct);
        foreach (var fit in session.LinearFits ?? new())
        {
            // Each fit gets its own file named by its id in N format, so two fits with distinct
            // ids never share a file.
            await using var csv = new StreamWriter(System.IO.Path.Combine(folder, $"lineal_{fit.Id:N}.csv"));
            // The included column is written as the bool's default text, and the reason is quoted
            // with doubled quotes.
            await csv.WriteLineAsync("experiment,b_s_m2,original_intensity,ln_I_I0,included,reason");
            // A missing log ratio leaves its column empty.
            foreach (var p in fit.Data.Points) { ct.ThrowIfCancellationRequested(); await csv.WriteLineAsync($"{p.Experiment},{p.BSi.ToString("R",System.Globalization.CultureInfo.InvariantCulture)},{p.Intensity.ToString("R",System.Globalization.CultureInfo.InvariantCulture)},{p.LogRatio?.ToString("R",System.Globalization.CultureInfo.InvariantCulture)},{p.Included},\"{p.Reason.Replace("\"", "\"\"")}\""); }
        }
    await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, "bibliografia.json"), new { format = "pelbetor.prime.bibliography.v1", reviewedUtc = "2026-09-30", description = "Fuentes primarias, conjuntos abiertos y ejemplos locales aportados por el usuario, diferenciados por procedencia y licencia. No es una revisión exhaustiva. Datos reales no equivalen a reconstrucción validada en Prime. No se ejecuta código de los paquetes al abrir un ejemplo.", references = ResearchLibrary.References, examples = ResearchLibrary.Examples, embeddedKnowledgeSha256 = PrimeKnowledge.Corpus.Sha256, embeddedSources = PrimeKnowledge.Corpus.Sources, exportBoundary = "Biblioteca disponible; no implica que todas estas fuentes se hayan usado para calcular esta muestra. Las candidatas de Beatrix conservan su fuente específica." }, ct);
        // Materializa el mismo informe curado en Word.
        // El informe describe zentetix.png. También debe mostrar la misma figura.
        PrimeZentetixReportMetadata reportZentetix = null;
        // These stay null on the path that is not taken and are passed to Html, PrimeDocx and the
        // receipt as they are.
        string zentetixUnavailable = null;
        ReportMapPreparation[] reportFigures = null;
        // There are two figure paths. With no map options, the single ZenteTix figure is prepared,
        // and its absence is recorded in zentetix_unavailable.json. With options, ramp-mean figures
        // are prepared under report_maps/000.
        if (reportMapOptions is null)
        {
            // PrepareAsync writes the ZenteTix image into the folder and returns either metadata
            // or a reason it is unavailable.
            var prepared = await PrimeZentetixReportFigures.PrepareAsync(session, folder, provider, UiText.Language, progress, ct);
            reportZentetix = prepared.Metadata;
            zentetixUnavailable = prepared.Unavailable;
            // Null metadata means no figure, so the reason is recorded against the study
            // fingerprint in its own file.
            if (reportZentetix is null)
                await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, "zentetix_unavailable.json"), new { format="pelbetor.prime.report-zentetix-unavailable.v1", study=session.Study.Fingerprint, reason=zentetixUnavailable }, ct);
        }
        else
        {
            // The options are validated before anything is prepared, so invalid options fail
            // before report_maps is created.
            reportMapOptions.Validate();
            // Mode "none" yields an empty list rather than null. Html then shows neither the ZenteTix
            // block nor any report maps.
            reportFigures = reportMapOptions.Mode == "none"
                ? Array.Empty<ReportMapPreparation>()
                : [await PrimeRampMeanReport.PrepareAsync(
                    new[] { session }, Path.Combine(folder, "report_maps", "000"), reportMapOptions,
                    rampMeanProvider, progress, ct, reportRampIds)];
            // The selection file lists every figure entry, including unavailable ones, with the
            // contract revision id where a figure exists.
            await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, "report_map_selection.json"), new { format="pelbetor.prime.report-map-selection.v1", options=reportMapOptions, figures=reportFigures.Select(f=>new { f.SampleKey,f.SampleLabel,f.SourceIds,f.UnavailableReason,contractId=f.Figure?.Metadata.RevisionId }) }, ct);
        }
        // Html is called without includeMapFigure, so map.png is not referenced; the map appears
        // only through zentetix.png or report_maps.
        await File.WriteAllTextAsync(System.IO.Path.Combine(folder, "informe.html"), Html(session, zentetix: reportZentetix, zentetixUnavailableReason: zentetixUnavailable, reportFigures: reportFigures, projectionOptions: reportMapOptions), ct);
        // The check between the two report formats stops a cancelled export before the Word file
        // is written.
        ct.ThrowIfCancellationRequested();
        // The Word report gets the same figure inputs as informe.html, so both formats describe
        // the same maps.
        PrimeDocx.Write(session, System.IO.Path.Combine(folder, "informe.docx"), zentetix: reportZentetix, zentetixPng: reportZentetix is null ? null : System.IO.Path.Combine(folder, "zentetix.png"), zentetixUnavailableReason: zentetixUnavailable, reportFigures: reportFigures, projectionOptions: reportMapOptions);
        // Every distribution writes its own set of files, with cancellation checked once per
        // distribution and once per row.
        foreach (var d in session.Distributions)
        {
            ct.ThrowIfCancellationRequested();
            // The files below are keyed by the distribution id in N format (32 hex digits, no
            // hyphens). That is why ids are checked for uniqueness at the start of the export.
            if (d.ForwardModel is not null)
                await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, $"modelo_directo_ruido_{d.Id:N}.json"), new {
                    format = "pelbetor.prime.forward-noise.v1", distributionId = d.Id,
                    model = d.ForwardModel, supportDiagnostics = d.ForwardDiagnostics,
                    interpretation = "Measured kernel; corrections are output-axis factors once. Noise compatibility, identifiability and experimental validation are separate."
                }, ct);
            // The contract JSON stores full moments next to the zero-order moments of the D
            // contract and of the molecular contract when that exists.
            if (d.DistributionContract is not null)
            {
                await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, $"contrato_distribucion_{d.Id:N}.json"), new { format = "pelbetor.prime.distribution-contract.v1", d.Id, contract = d.DistributionContract, molecularContract = d.MolecularDistributionContract,
                    contractMoments = d.DistributionContract.Moments(), dBins = d.DistributionContract.Moments(0),
                    massBins = d.MolecularMomentSummary, molecularBins = d.MolecularDistributionContract?.Moments(0) }, ct);
                // The D-axis bins are written first; the mass-axis bins follow only when a
                // molecular contract exists.
                await ExportContractCsv(d.DistributionContract, System.IO.Path.Combine(folder, $"bins_D_{d.Id:N}.csv"), ct);
                if (d.MolecularDistributionContract is not null)
                    await ExportContractCsv(d.MolecularDistributionContract, System.IO.Path.Combine(folder, $"bins_M_{d.Id:N}.csv"), ct);
            }
            // The distribution CSV has one row per weight bin. MeasuredD and CalibratedD are
            // indexed by the same bin.
            await using var csv = new StreamWriter(System.IO.Path.Combine(folder, $"distribucion_{d.Id:N}.csv"));
            await csv.WriteLineAsync("measured_D_1e9m2s,calibrated_D_1e9m2s,amplitude_per_bin,apparent_M_Da");
            for (var i = 0; i < d.Weights.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                // The mass column is left empty when MassAxis is empty. Otherwise it is indexed in
                // step with the Weights bins.
                await csv.WriteLineAsync(string.Join(',', new[] { d.MeasuredD[i], d.CalibratedD[i], d.Weights[i] }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture))) + "," + (d.MassAxis.Length == 0 ? "" : d.MassAxis[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            }

            // The attenuation CSV has one row per observed point, pairing each b value with its
            // observed value, prediction and residual at the same index.
            await using var att = new StreamWriter(System.IO.Path.Combine(folder, $"atenuacion_{d.Id:N}.csv"));
            await att.WriteLineAsync("b_s_m2,observed,prediction,residual");
            for (var i = 0; i < d.Observed.Length; i++) { ct.ThrowIfCancellationRequested(); await att.WriteLineAsync(string.Join(',', new[] { d.BSi[i], d.Observed[i], d.Prediction[i], d.Residual[i] }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))); }
            // Components are written only when present; each row pairs a calibrated D bin with
            // that component's assigned and Gaussian amplitudes.
            if (d.Components is { } cm)
            {
                await using var comp = new StreamWriter(System.IO.Path.Combine(folder, $"componentes_{d.Id:N}.csv"));
                // The assigned column holds original amplitude given to the component; the
                // Gaussian column is the descriptive envelope.
                await comp.WriteLineAsync("component,calibrated_D_1e9m2s,assigned_original_amplitude,descriptive_gaussian_amplitude");
                // One row is written per component per bin. For example, 2 components × 50 bins
                // gives 100 rows, labelled C1 and C2.
                for (var c = 0; c < cm.Separation.Components.Length; c++)
                    for (var i = 0; i < d.Weights.Length; i++)
                    { ct.ThrowIfCancellationRequested(); var component = cm.Separation.Components[c]; await comp.WriteLineAsync($"C{c+1}," + string.Join(',', new[] { d.CalibratedD[i], component.Assigned[i], component.Gaussian[i] }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))); }
            }
        }
        // Map exports are skipped entirely for sessions without a map.
        if (session.Map is { } exportedMap)
        {
            // The original projection contract and its bin CSVs come before the display
            // projection, with moments computed at export time.
            if (exportedMap.DistributionContract is not null)
            {
                await PrimeJson.SaveAsync(Path.Combine(folder, "contrato_proyeccion_original.json"), new {
                    format = "pelbetor.prime.projection-contract.v1",
                    note = "Original inverse-map projection, integrated over ppm; not the descriptive Gaussian display envelope.",
                    contract = exportedMap.DistributionContract,
                    molecularContract = exportedMap.MolecularDistributionContract,
                    contractMoments = exportedMap.DistributionContract.Moments(),
                    dMoments = exportedMap.DistributionContract.Moments(0),
                    massMoments = exportedMap.MolecularDistributionContract?.Moments(),
                    molecularMoments = exportedMap.MolecularDistributionContract?.Moments(0)}, ct);
                // The file names for the map contract are fixed, since a session has at most one
                // map.
                await ExportContractCsv(exportedMap.DistributionContract, Path.Combine(folder, "proyeccion_original_bins_D.csv"), ct);
                if (exportedMap.MolecularDistributionContract is not null)
                    await ExportContractCsv(exportedMap.MolecularDistributionContract, Path.Combine(folder, "proyeccion_original_bins_M.csv"), ct);
            }
            // Only signed v22 runs export the extra folder through DosySignedV22.
            if (exportedMap.Raw.Options.IsSignedV22Mf)
                await PelbeTor.Core.DosySignedV22.ExportAsync(exportedMap.Raw, Path.Combine(folder, "trainmf_signed_v22"), ct);
            // proyeccion.csv writes the display projection against the map axis, one value per
            // axis point.
            await using var proj = new StreamWriter(System.IO.Path.Combine(folder, "proyeccion.csv"));
            await proj.WriteLineAsync("coordinate,active_density_per_log10_coordinate");
            // Display.Projection is read once and indexed in step with Axis below.
            var projection = exportedMap.Display.Projection;
            // Each row pairs Axis[i] with the display projection at the same index, so both arrays
            // are read with the same length.
            for (var i = 0; i < exportedMap.Axis.Length; i++)
            { ct.ThrowIfCancellationRequested(); await proj.WriteLineAsync(exportedMap.Axis[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + projection[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture)); }
            // The band projection is exported with the raw project settings and the map's field
            // passed along.
            if (exportedMap.Projection is not null)
                await exportedMap.Projection.ExportAsync(exportedMap.Raw, System.IO.Path.Combine(folder, "proyeccion_bandas"), exportedMap.Raw.Project.Settings, -1, null, exportedMap.Field, true);
            // The field view is exported under campo_gaussiano, with a JSON that records Prime's
            // mass and calibration recipe next to the raw project settings.
            if (exportedMap.Field is { } exportedField)
            {
                var fieldFolder = System.IO.Path.Combine(folder, "campo_gaussiano");
                Directory.CreateDirectory(fieldFolder);
                await PrimeJson.SaveAsync(System.IO.Path.Combine(fieldFolder, "prime_field_view.json"), new {
                    format = "pelbetor.prime.gaussian-view.v1",
                    mass = exportedMap.Options.Mass,
                    calibration = exportedMap.Calibration,
                    mode = exportedMap.Options.Mass.Model,
                    isPrimeFieldView = true,
                    originalProjectSettings = exportedMap.Raw.Project.Settings,
                    disclaimer = "Prime's mass/calibration recipe defines this view; original project settings are provenance, not a replacement recipe." }, ct);
                // Recalibration is requested only for the empirical mass model.
                await exportedField.ExportAsync(exportedMap.Raw, fieldFolder, exportedMap.Raw.Project.Settings, recalibrate: exportedMap.Options.Mass.Model == "empirical", writeComponentCsvs: true, ct: ct);
            }
        }
        // Checks repeat after all files are written, so the manifest is only built when originals
        // and archives still match.
        ct.ThrowIfCancellationRequested();
        // The originals are verified again after all writing, so changes made during the export
        // fail before the manifest is written.
        session.Study.VerifyOriginals();
        session.FinalCorrection?.Verify();
        if (session.Control is { } controlArchiveAfterExport)
            PrimeArchiveValidation.ValidateArchive(controlArchiveAfterExport, session.Study, true);
        // The manifest lists every staged file except itself. COMPLETED.json does not exist yet,
        // so it is not listed either. Instead it records the manifest's own SHA-256.
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => f != System.IO.Path.Combine(folder, "manifest.json")).Select(f => new InputFile(System.IO.Path.GetRelativePath(folder, f), TraceabilityService.ComputeFileSha256(f))).ToArray();
        // manifest.json is saved after every other content file, so its list covers all of them
        // except COMPLETED.json.
        await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, "manifest.json"), files, ct);
    // operationId is new per export. completedUtc is the write time of this receipt.
    await PrimeJson.SaveAsync(System.IO.Path.Combine(folder, "COMPLETED.json"), new { format = "pelbetor.prime.export.v2", operationId = Guid.NewGuid(), sessionFingerprint = session.Study.Fingerprint, manifestSha256 = TraceabilityService.ComputeFileSha256(System.IO.Path.Combine(folder, "manifest.json")), reportModelRevisionId = reportZentetix?.RevisionId, zentetixUnavailableReason = zentetixUnavailable, reportMapOptions, reportMapContractIds = reportFigures?.Select(f => f.Figure?.Metadata.RevisionId).ToArray(), completedUtc = DateTimeOffset.UtcNow }, ct);
    }

    /// <summary>
    /// Writes one CSV row per bin of the measure: centre, edges, integrated amplitude and the
    /// measure's descriptive fields repeated on every row.
    /// </summary>
    static async Task ExportContractCsv(DistributionMeasure measure, string path, CancellationToken ct)
    {
        // Validate runs first, so an inconsistent measure throws before the file is created.
        measure.Validate();
        // The arrays are cloned, so the rows come from a fixed copy of centres and edges taken
        // after Validate.
        var centers = (double?[])measure.Centers.Clone();
        var lower = (double?[])measure.LowerEdges.Clone();
        var upper = (double?[])measure.UpperEdges.Clone();
        // The integrated weights decide the row count; centres and edges are read at the same
        // index.
        var weights = measure.GetIntegratedWeights();
        await using var writer = new StreamWriter(path);
        // The header names 13 columns, matching the 13 values joined for each row.
        await writer.WriteLineAsync("bin,center,lower_bound,upper_bound,integrated_bin_amplitude,quantity,axis_unit,amplitude_unit,response_basis,orientation,moment_relative_threshold,coordinate_supported,revision");
        for (var i = 0; i < weights.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            // A bin without a centre gets empty centre cells and coordinate_supported "0"; with a
            // centre of 1.5 the row reads "…,1.5,…,1". Text fields are always quoted.
            await writer.WriteLineAsync(string.Join(',',
                i.ToString(CultureInfo.InvariantCulture), Csv(centers[i]), Csv(lower[i]), Csv(upper[i]),
                Csv(weights[i]), Text(measure.Quantity), Text(measure.AxisUnit), Text(measure.AmplitudeUnit),
                Text(measure.ResponseBasis), Text(measure.Orientation),
                Csv(measure.MomentRelativeThreshold), centers[i].HasValue ? "1" : "0",
                Text(measure.Revision)));
        }
    }

    /// <summary>
    /// The batch export freezes and validates every session, prepares one ramp-mean figure per
    /// sample group into the stage folder and builds a comparison report. It then writes HTML,
    /// Word, the selection JSON and the frozen sessions, checks the language and the originals
    /// again, writes the receipt and commits.
    /// </summary>
    public static async Task ExportBatchAsync(IReadOnlyList<PrimeSession> sessions, string folder,
    CancellationToken ct, ReportMapOptions reportMapOptions,
    IPrimeRampMeanReportFigureProvider provider, IProgress<string>? progress = null,
    IReadOnlyList<string>? missingSelectedRamps = null, IReadOnlyList<string>? reportRampIds = null)
    {
        // Cancellation and option validation both happen before the empty-list check, so invalid
        // options fail first.
        ct.ThrowIfCancellationRequested();
        reportMapOptions.Validate();
        // An empty batch is rejected before any clone or transaction is created.
        if (sessions.Count == 0) throw new ArgumentException("There are no completed ramps for the batch report.");
        // Each session is cloned once. All text, figures and report_sessions.json then come from
        // these frozen copies.
        var frozen = sessions.Select(PrimeJson.Clone).ToArray();
        // Every frozen session is validated and its originals verified before the transaction
        // opens, so one bad ramp stops the whole batch.
        foreach (var s in frozen)
        {
            PrimeArchiveValidation.ValidateArchive(s);
            s.FinalCorrection?.Verify();
            if (s.Control is { } controlArchive)
                PrimeArchiveValidation.ValidateArchive(controlArchive, s.Study, true);
            await s.Study.VerifyOriginalsAsync(ct);
        }
        // The language is captured before any text is produced, and it is passed explicitly to
        // several helpers below.
        var expectedLanguage = UiText.Language;
        using var transaction = new ScientificExportTransaction(folder);
    // The list index of each figure equals the report_maps folder number it was prepared in,
    // because the folder is named from figures.Count before Add.
    var figures = new List<ReportMapPreparation>();
    // GroupBy keeps the order in which sample keys first appear, so figures follow the order of
    // the sessions.
    foreach (var group in frozen.GroupBy(s => PrimeRampMeanReport.SampleKey(s.Study)))
    {
        // Cancellation is checked once per sample group, before any figure is prepared.
        ct.ThrowIfCancellationRequested();
        // In mode "none" no group produces a figure, so the figures list stays empty.
        if (reportMapOptions.Mode == "none") continue;
        // If any selected ramp is missing, every sample group gets an unavailable figure with the
        // missing list. A partial mean is never computed.
        figures.Add(missingSelectedRamps is { Count: > 0 }
            ? new ReportMapPreparation(null, (UiText.Language == "es"
                ? "Faltan rampas seleccionadas; no se presenta un promedio parcial. "
                : "Selected ramps are missing; no partial mean is presented. ")
                + string.Join("; ", missingSelectedRamps), group.Key, group.First().Study.Name,
                [.. group.Select(s => PrimeRampMeanReport.RampId(s.Study))])
            // reportRampIds names every ramp of a captured average (Source "frozen-average") of one sample.
            : await PrimeRampMeanReport.PrepareAsync([.. group], Path.Combine(transaction.StageFolder,
                "report_maps", figures.Count.ToString("D3")), reportMapOptions, provider, progress, ct, reportRampIds));
    }
        // The title is chosen by language directly, because the batch document does not start in
        // Spanish.
        var title = UiText.Language == "es" ? "Análisis de difusión del lote" : "Batch diffusion analysis";
        // The opening tag uses the current language, so LocalizeHtml's lang replacement has
        // nothing to change; text runs without data-original are still offered for translation in
        // English mode.
        var html = new StringBuilder($"<!doctype html><html lang='{UiText.Language}'><meta charset='utf-8'><title>{EncodeText(title)}</title><style>{ReportCss}</style>{PrimeReportDocument.HtmlHeader()}<h1>{EncodeText(title)}</h1><p data-emitter='true'>{EncodeText(PrimeReportAppIdentity.Label(expectedLanguage))}</p><p>{L("Este informe compara las rampas completadas y presenta un mapa descriptivo para cada muestra. Cada rampa conserva su inversión y sus factores de corrección. Las preparaciones diferentes se mantienen separadas.", "This report compares completed ramps and presents a descriptive map for each sample. Each ramp retains its inversion and correction factors. Different preparations remain separate.")}</p><table><tr><th>{(UiText.Language=="es"?"Muestra":"Sample")}</th><th>{(UiText.Language=="es"?"Rampa":"Ramp")}</th><th>Solver</th></tr>");
        // The range [..12] requires a sample key of at least 12 characters. ReportFiguresHtml uses
        // Math.Min to tolerate shorter keys.
        foreach (var s in frozen)
            html.Append($"<tr><td>{EncodeText(s.Study.Name + " · " + PrimeRampMeanReport.SampleKey(s.Study)[..12])}</td><td>{EncodeText(PrimeRampMeanReport.RampDisplayLabel(s.Study, UiText.Language))}</td><td>{EncodeText(s.Map?.Raw.SolverStatus ?? "not calculated")}</td></tr>");
        // This closes the overview table; it is the first table of the batch document.
        html.Append("</table>");
        // Figures come before the archived result tables, so they follow the overview table.
        html.Append(ReportFiguresHtml(figures)).Append(ArchivedResultsHtml(frozen));
        // The heading is chosen through L; the per-ramp details follow below it.
        html.Append(L("<h2>Resultados y condiciones de cada rampa</h2>",
            "<h2>Results and conditions for each ramp</h2>"));
        // Warnings shared by several ramps are printed once in their own section. The per-ramp
        // loop below skips them.
        var sharedWarnings = PrimeRampMeanReport.SharedReportWarnings(frozen);
        foreach (var s in frozen)
        {
            // m may be null; the map-dependent lines below are then skipped.
            var m = s.Map;
            // The calibration comes from the map first, then the last distribution, then the
            // legacy peak. Without any of these, no calibration table is shown.
            var c = m?.Calibration ?? s.Distributions.LastOrDefault()?.Calibration ?? s.Peak?.Calibration;
            html.Append($"<h3>{EncodeText(s.Study.Name + " · " + PrimeRampMeanReport.RampDisplayLabel(s.Study, UiText.Language))}</h3>");
            // The projection section is built for each ramp with the batch map options.
            html.Append(PrimeProjectionReportSection.Create(s, reportMapOptions, expectedLanguage).Html());
            foreach (var attribution in PrimeReferenceFactorTransfers.ReportDescriptions(s, UiText.Language))
                html.Append($"<p data-original='true'>{EncodeText(attribution)}</p>");
            // A ramp without map, distribution or peak calibration shows no calibration table.
            if (c is not null) html.Append(CalibrationTable(c));
            // The method text is built through L and encoded as one paragraph.
            if (m is not null) html.Append($"<p>{EncodeText(L($"Método {m.Raw.Options.Algorithm}. Estado registrado del solver: {m.Raw.SolverStatus}. Residuo relativo: {m.Raw.RelativeResidual:P2}.", $"Method {m.Raw.Options.Algorithm}. Recorded solver status: {m.Raw.SolverStatus}. Relative residual: {m.Raw.RelativeResidual:P2}."))}</p>");
            // The active final correction's mean Rh is shown in five significant digits.
            if (s.FinalCorrection is { } finalCorrection)
                html.Append($"<p>{EncodeText(L($"La revisión física condicional activa corresponde a {finalCorrection.Signal}, δ {finalCorrection.Ppm:F4} ppm. D media corregida: {finalCorrection.MeanD:G6} ×10⁻⁹ m²/s; Rh medio: {finalCorrection.MeanRhAngstrom:G5} Å. Modelo {finalCorrection.Model}.", $"The active conditional physical revision applies to {finalCorrection.Signal}, δ {finalCorrection.Ppm:F4} ppm. Corrected mean D: {finalCorrection.MeanD:G6} ×10⁻⁹ m²/s; mean Rh: {finalCorrection.MeanRhAngstrom:G5} Å. Model {finalCorrection.Model}."))}</p><p>{EncodeText(finalCorrection.Notice)}</p>");
            // A control result is shown only when the control is active, with its own notice.
            if (s.Control?.Active == true)
                html.Append($"<p>{EncodeText(L($"Resultado desde control {s.Control.ControlStudy.Name}, δ {s.Control.AffectedPpm:F4} ppm: D final {s.Control.Result.FinalD:G6} ×10⁻⁹ m²/s a {s.Control.Result.Calibration.OutputTemperatureK:G6} K.", $"Result from control {s.Control.ControlStudy.Name}, δ {s.Control.AffectedPpm:F4} ppm: final D {s.Control.Result.FinalD:G6} ×10⁻⁹ m²/s at {s.Control.Result.Calibration.OutputTemperatureK:G6} K."))}</p><p>{EncodeText(s.Control.Notice)}</p>");
            // Without manual flow diagnoses, the manual status line for the ramp is printed; with
            // them, every diagnosis is explained and joined with newlines.
            html.Append($"<p data-original='true'>{EncodeText(s.Flow is null ? PrimeAutomaticConvection.ManualStatus(s, expectedLanguage) : string.Join("\n", s.Flow.Diagnoses.Select(d => PrimeConvection.Explain(d, s.FinalCorrection?.Signal == d.Input.Label))))}</p>");
            // Automatic convection text is written under an h4, one level below the ramp heading.
            var automaticConvection = PrimeAutomaticConvection.ReportText(s, expectedLanguage);
            if (automaticConvection.Length > 0)
                html.Append($"<h4 data-original='true'>{L("Convección · comprobación automática de los puntos elegidos", "Convection · automatic selected-point assessment")}</h4><pre data-original='true'>{EncodeText(automaticConvection)}</pre>");
            // A warning is skipped when it equals the text of a shared warning, so each shared
            // text appears only once, in the section below.
            foreach (var warning in PrimeRampMeanReport.ReportWarnings(s).Where(w=>!sharedWarnings.Any(shared=>shared.Warning==w)))
                html.Append($"<pre data-original='true'>{EncodeText(warning)}</pre>");
        }
        // The shared section is written only when at least one warning is shared.
        if (sharedWarnings.Length > 0)
        {
            html.Append(L("<h2>Avisos compartidos de las fuentes</h2>",
                "<h2>Shared source notices</h2>"));
            // The explanatory sentence has no data-original, so it may be translated again in
            // English mode.
            html.Append("<p>" + L("Cada aviso se conserva íntegro una sola vez, junto con las rampas a las que corresponde. El texto mantiene su idioma de origen; las notas en inglés son citas literales de procedencia.",
                    "Each notice is retained in full once, with the ramps to which it applies. Original wording and source language are preserved; these are literal provenance notes.") + "</p>");
            // Notices are numbered from 1 in the order that SharedReportWarnings returns them.
            for (var index = 0; index < sharedWarnings.Length; index++)
            {
                var notice = sharedWarnings[index];
                // Each notice lists its affected ramps, joined with semicolons, and then the full
                // warning text.
                html.Append($"<h3>{L("Aviso de fuente ", "Source notice ")}{index + 1}</h3><p data-original='true'>{EncodeText(L("Rampas afectadas: ", "Affected ramps: ") + string.Join("; ", notice.Sessions.Select(s => PrimeRampMeanReport.ReportRampIdentity(s, UiText.Language))))}</p><pre data-original='true'>{EncodeText(notice.Warning)}</pre>");
            }
        }
        // The provenance heading is chosen directly by language.
        html.Append(UiText.Language == "es" ? "<h2>Trazabilidad</h2>" : "<h2>Provenance</h2>");
        // Each ramp is listed with the fingerprint of its input state, in the same order as the
        // overview table.
        foreach (var s in frozen) html.Append($"<p>{EncodeText(s.Study.Name + " · " + PrimeRampMeanReport.RampDisplayLabel(s.Study, UiText.Language))}<br>SHA-256 {EncodeText(s.Study.Fingerprint)}</p>");
        // Unlike Html, the batch document gets no figure insertion after the closing tag.
        html.Append("</html>");
    // The same pipeline as Html is used: figures are numbered, then localized, then tables are
    // numbered in the captured language.
    await File.WriteAllTextAsync(System.IO.Path.Combine(transaction.StageFolder, "informe.html"), PrimeReportDocument.NumberTables(LocalizeHtml(NumberFigures(html.ToString())), expectedLanguage), ct);
        // Cancellation is checked between the HTML and Word outputs.
        ct.ThrowIfCancellationRequested();
    // The Word report uses the same frozen sessions and figure list, so both formats show the same
    // maps.
    PrimeDocx.WriteBatch(frozen, System.IO.Path.Combine(transaction.StageFolder, "informe.docx"), figures, projectionOptions: reportMapOptions);
    // The folder for each entry is rebuilt from its list index, matching the folder it was
    // prepared in.
    await PrimeJson.SaveAsync(System.IO.Path.Combine(transaction.StageFolder, "report_map_selection.json"), new {
        format="pelbetor.prime.batch-report-map-selection.v1", options=reportMapOptions,
        missingSelectedRamps, figures=figures.Select((f,i)=>new{f.SampleKey,f.SampleLabel,f.SourceIds,f.UnavailableReason,folder=$"report_maps/{i:D3}",contractId=f.Figure?.Metadata.RevisionId })}, ct);
        // The frozen copies are saved in full, so the report can be traced back to the exact
        // sessions it used.
        await PrimeJson.SaveAsync(System.IO.Path.Combine(transaction.StageFolder, "report_sessions.json"), frozen, ct);
        // This check comes before re-verification and the receipt, so a language switch during the
        // batch aborts before commit.
        if (UiText.Language != expectedLanguage) throw new InvalidOperationException("Report language changed during export.");
        // Corrections, controls and originals are checked again after writing, so a change during
        // the export fails before the receipt.
        foreach (var s in frozen)
        {
            s.FinalCorrection?.Verify();
            if (s.Control is { } controlArchiveAfterExport)
                PrimeArchiveValidation.ValidateArchive(controlArchiveAfterExport, s.Study, true);
            // The async verification reads the original files a second time for each ramp.
            await s.Study.VerifyOriginalsAsync(ct);
        }
    // The receipt is written into staging first. Commit then uses it as the completion marker.
    await transaction.WriteReceiptAsync("COMPLETED.json", "pelbetor.prime.batch-report.v1", ct);
        // Commit uses the receipt name as its completion marker, as ExportAsync does.
        transaction.Commit("COMPLETED.json", ct, progress);
    }

    /// <summary>
    /// The invariant culture keeps numbers embedded in HTML independent of the machine's locale.
    /// </summary>
    internal static string Encode(object? x) => WebUtility.HtmlEncode(Convert.ToString(x, CultureInfo.InvariantCulture) ?? "");

    /// <summary>
    /// Null gives an empty CSV cell. Values use the "R" round-trip format.
    /// </summary>
    static string Csv(double? value) => value?.ToString("R", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Values are always quoted, with quotes doubled and null written as "". For example, a"b
    /// becomes "a""b".
    /// </summary>
    static string Text(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Unlike Encode, this takes only strings and applies no culture conversion.
    /// </summary>
    static string EncodeText(string s) => WebUtility.HtmlEncode(s);
}
