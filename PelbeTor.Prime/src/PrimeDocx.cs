/*
 * Builds NMR diffusion reports as WordprocessingML (.docx) packages, using LINQ to XML for the
 * parts and writing them straight into a ZIP archive. Write lays out one ramp's session as a body
 * of styled paragraphs and tables. It then runs the shared document passes and writes the content
 * types, relationships, XML parts and PNG media. WriteBatch first calls Write to get those package
 * parts, then reopens the archive and replaces the body with a multi-ramp layout. Each image is
 * linked through one id that must match in the drawing, the relationship and the media entry name.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using PelbeTor.Core;

namespace PelbeTor.Prime;

public static class PrimeDocx
{
    /// <summary>
    /// Namespaces for the main document vocabulary, relationship ids, package relationship parts,
    /// DrawingML, inline drawing placement and pictures. Every element built by El and every
    /// attribute built by Val uses W.
    /// </summary>
    private static readonly XNamespace W="http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel="http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace A="http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace Wp="http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    private static readonly XNamespace Pic="http://schemas.openxmlformats.org/drawingml/2006/picture";
    /// <summary>
    /// Builds an element in the W namespace. Null items in content are ignored by LINQ to XML, so
    /// the ternaries elsewhere that yield null simply leave a property out.
    /// </summary>
    private static XElement El(string name,params object[] content)=>new(W+name,content);
    /// <summary>
    /// Builds the w:val attribute that most WordprocessingML properties use for their value.
    /// </summary>
    private static XAttribute Val(object value)=>new(W+"val",value);
    /// <summary>
    /// The run always has an rPr. When bold is false the rPr is left empty, because the null child
    /// is dropped. xml:space="preserve" keeps leading and trailing spaces in the text. With
    /// translate set, the text goes through UiText.TranslateDisplay before it is stored.
    /// </summary>
    private static XElement Run(string text,bool bold=false,bool translate=true)=>El("r",new XElement(W+"rPr",bold?El("b"):null),El("t",new XAttribute(XNamespace.Xml+"space","preserve"),translate?UiText.TranslateDisplay(text):text));
    /// <summary>
    /// One paragraph holding one run, with its style id written as pStyle. Text already chosen per
    /// language with L is passed with translate:false, so TranslateDisplay is skipped for it.
    /// </summary>
    private static XElement P(string text,string style="Normal",bool translate=true)=>El("p",new XElement(W+"pPr",El("pStyle",Val(style))),Run(text,translate:translate));
    /// <summary>
    /// A Heading1 paragraph whose text still goes through display translation, unlike the many
    /// headings built with P(...,"Heading1",false).
    /// </summary>
    private static XElement Heading(string title)=>P(title,"Heading1");
    /// <summary>
    /// Returns es only when UiText.Language is exactly "es". Every other language value gets the
    /// English text.
    /// </summary>
    private static string L(string es,string en)=>UiText.Language=="es"?es:en;
    /// <summary>
    /// Formats with six significant digits in UiText.Culture. For example, 2.3456789 becomes
    /// "2.34568", using the culture's decimal separator.
    /// </summary>
    private static string N(double value)=>value.ToString("G6",UiText.Culture);
    /// <summary>
    /// Builds an ordinary table, then adds a tblCaption with the language-specific calibration
    /// title. The null-forgiving access is sound because Table always creates tblPr as the table's
    /// first child.
    /// </summary>
    private static XElement CalibrationTable(string[] headers,IEnumerable<string[]> rows,int[] widths)
    {var table=Table(headers,rows,widths);table.Element(W+"tblPr")!.Add(El("tblCaption",Val(PrimeReportDocument.CalibrationTableTitle(UiText.Language))));return table;}
    /// <summary>
    /// The table has a fixed layout and a total width of 10080 dxa (twentieths of a point, so 7
    /// inches), with thin borders on every side and between cells, and 100 dxa cell margins. widths
    /// gives one grid column per entry, and each cell takes widths[i] by position. A row with more
    /// cells than widths therefore throws IndexOutOfRangeException. The literal width arrays in
    /// this file each add up to 10080. The header row comes first, then one row per entry of rows.
    /// </summary>
    private static XElement Table(string[] headers,IEnumerable<string[]> rows,int[] widths,bool translate=true)
    {return El("tbl",new XElement(W+"tblPr",
        El("tblW",new XAttribute(W+"w",10080),new XAttribute(W+"type","dxa")),
        El("tblBorders",new[]{"top","left","bottom","right","insideH","insideV"}.Select(side=>El(side,Val("single"),new XAttribute(W+"sz",4),new XAttribute(W+"color","D9D9D9")))),
        El("tblLayout",new XAttribute(W+"type","fixed")),
        El("tblCellMar",new[]{"top","left","bottom","right"}.Select(side=>El(side,new XAttribute(W+"w",100),new XAttribute(W+"type","dxa"))))),
        El("tblGrid",widths.Select(w=>El("gridCol",new XAttribute(W+"w",w)))),Row(headers,true),rows.Select(r=>Row(r,false)));
        // Every row gets cantSplit, so a row is never broken across a page. The header row is also
        // marked tblHeader so it repeats on each page, gets a shaded fill, and sets keepNext on
        // its paragraphs so it is not left alone at the bottom of a page. Header text is bold, and
        // translate applies to every cell.
        XElement Row(string[] cells,bool header)=>El("tr",new XElement(W+"trPr",header?El("tblHeader"):null,El("cantSplit")),
            cells.Select((t,i)=>El("tc",
                new XElement(W+"tcPr",El("tcW",new XAttribute(W+"w",widths[i]),new XAttribute(W+"type","dxa")),header?El("shd",Val("clear"),new XAttribute(W+"fill","E9EDF2")):null,El("vAlign",Val("center"))),
                El("p",new XElement(W+"pPr",header?El("keepNext"):null,El("spacing",new XAttribute(W+"after",80),new XAttribute(W+"before",60))),Run(t,header,translate)))));
    }

    /// <summary>
    /// Writes a single-ramp report to path. The body sections are added in a fixed order: title
    /// block, exchanges and reviews, results and convection, peaks, calibration, distributions,
    /// linear fits, map, projection, ZenteTix, checks and limits, traceability. The package is then
    /// assembled. Map and ZenteTix images are included only when their PNG files exist.
    /// reportFigures switches on batch mode, in which the ZenteTix section is dropped and the batch
    /// figures are inserted after the first table.
    /// </summary>
    public static void Write(
        PrimeSession session,
        string path,
        string? mapPng=null,
        string? zentetixPng=null,
        PrimeZentetixReportMetadata? zentetix=null,
        string? zentetixUnavailableReason=null,
        IReadOnlyList<ReportMapPreparation>? reportFigures=null,
        ReportMapOptions? projectionOptions=null)
    {
        // Validation runs before anything is written, so an inconsistent session throws without
        // creating the output file.
        PrimeArchiveValidation.ValidateArchive(session);session.FinalCorrection?.Verify();var s=session.Study;
        // Body children are added in order. The element at index 5 and the first tbl element are
        // located again later, so the positions of these first additions matter.
        var body=El("body");
        // These six paragraphs are the fixed title block. Rows[0] supplies the nucleus and
        // solvent, so a study with no rows throws IndexOutOfRangeException here, before the file
        // is created. The synthetic/experimental line is written in Spanish and relies on display
        // translation. The lines built with L skip it.
        body.Add(P(L("Análisis de difusión por RMN","NMR diffusion analysis"),"Title",false),
            P("PelbeTor Prime","Subtitle",false),P(s.Name,"Heading1",false),
            P(L("Este informe reúne los resultados de difusión de esta rampa y, cuando existe una calibración molecular revisada, las masas aparentes correspondientes. Las tablas conservan los valores calculados y las figuras permiten revisar su distribución y soporte.","This report presents the diffusion results for this ramp and, when a reviewed molecular calibration is available, the corresponding apparent masses. Tables retain the calculated values; figures show their distributions and support."),translate:false),
            P(s.Synthetic?"DATOS SINTÉTICOS · comprobación de software, no medida experimental":"Datos experimentales originales conservados"),
            P(L($"{s.Rows.Length} experimentos · {s.Rows[0].Nucleus} · {s.Rows[0].Solvent} · temperatura {s.TemperatureK:F3} K",$"{s.Rows.Length} experiments · {s.Rows[0].Nucleus} · {s.Rows[0].Solvent} · temperature {s.TemperatureK:F3} K"),translate:false),
            P(L("Codificación: ","Encoding: ")+s.EncodingEvidence,translate:false));
        // Each exchange gets its own heading and description, so the heading repeats once per
        // exchange.
        foreach(var exchange in session.ScientificExchanges)
            body.Add(
                P(UiText.Language=="es"?"Historial de intercambio independiente":"Standalone exchange history","Heading1",false),
                P(exchange.Describe(UiText.Language),translate:false));
        // A null FamilyMapRevisions list is treated as empty.
        foreach(var revision in session.FamilyMapRevisions??new())
            body.Add(
                P(UiText.Language=="es"?"Mapa global por familia · revisión separada":"Global family map · separate revision","Heading1",false),
                P(FamilyMapCalibration.Describe(revision,UiText.Language),translate:false));
        // The active supplements are described only when at least one application exists. The
        // fingerprint and the study's original content hash are passed so the description refers
        // to this acquisition.
        if(session.ScientificReviewApplications.Count>0)
            body.Add(
                P(UiText.Language=="es"
                    ?"Aplicación explícita de suplementos científicos"
                    :"Explicit scientific supplement application","Heading1",false),
                P(ScientificWorkflowPresentation.DescribeActive(
                    session.ScientificReviews,
                    session.ScientificReviewApplications,
                    s.Fingerprint,
                    UiText.Language,
                    PrimeScientificReviewSource.OriginalContentHash(s)),
                    translate:false));
        // The heading is added once, before the loop below writes one paragraph per accepted
        // review.
        if(session.ScientificReviews.Any(r=>r.IsAccepted))
            body.Add(Heading("Revisiones científicas aceptadas"));
        // Accepted reviews are described against this study's fingerprint and original content
        // hash. Independent ones further down pass an empty fingerprint instead.
        foreach(var review in session.ScientificReviews.Where(r=>r.IsAccepted))
            body.Add(P(ScientificReviewReporting.Describe(
                review,
                s.Fingerprint,
                UiText.Language,
                PrimeScientificReviewSource.OriginalContentHash(s)),translate:false));
        // This heading and the following loop cover only reviews flagged as independent design
        // simulations. Both stay absent when none exist.
        if(session.ScientificReviews.Any(r=>r.IsIndependentDesignSimulation))
            body.Add(P(UiText.Language=="es"
                ?"Propuestas y simulaciones independientes · no adquiridas"
                :"Independent proposals and simulations · not acquired","Heading1",false));
        // Independent simulations are described without a fingerprint (empty string), as they are
        // not tied to this acquisition.
        foreach(var review in session.ScientificReviews.Where(r=>r.IsIndependentDesignSimulation)) body.Add(P(ScientificReviewReporting.Describe(review,"",UiText.Language),translate:false));
        // Same pattern for independent sample studies: the heading appears only when one exists,
        // then each is described without a fingerprint.
        if(session.ScientificReviews.Any(r=>r.IsIndependentSampleStudy))
            body.Add(P(UiText.Language=="es"
                ?"Comparación y cinética independientes · límites de interpretación"
                :"Independent comparison and kinetics · interpretation limits","Heading1",false));
        foreach(var review in session.ScientificReviews.Where(r=>r.IsIndependentSampleStudy))
            body.Add(P(ScientificReviewReporting.Describe(review,"",UiText.Language),translate:false));
        // This heading is always written, even when none of the control, correction or convection
        // content below applies.
        body.Add(Heading("Resultado y convección"));
        // The control block appears only when Control is present and Active is true. A null
        // Control makes the comparison false.
        if(session.Control?.Active==true)
        {
            var control=session.Control;
            // The control is validated again against this study. If the check throws, the export
            // stops before the ZIP is created further down.
            PrimeArchiveValidation.ValidateArchive(control,s,true);
            var calibration=control.Result.Calibration;
            // The control result is stated with its affected window, final D, output temperature
            // and the control study's centre. The Spanish text here and in the next three
            // paragraphs goes through display translation.
            body.Add(P($"D final desde medida control para δ {control.AffectedPpm:F4} ±{control.AffectedHalfWidth:F4} ppm: {N(control.Result.FinalD)} ×10⁻⁹ m²/s a {N(calibration.OutputTemperatureK)} K. Control {control.ControlStudy.Name}, δ {control.Result.CenterPpm:F4} ppm."),
                P($"Calibración del control: fReferencia {N(calibration.ReferenceFactor)}, fTemperatura {N(calibration.TemperatureFactor)}, total {N(calibration.TotalFactor)} una sola vez. {calibration.ReferenceStatus}."),
                P(control.Notice),
                P("Evidencia del control: "+control.Evidence));
        }
        // correction was already verified at the start of Write, so only its stored values are
        // reported here.
        var correction=session.FinalCorrection;
        if(correction is not null)
            body.Add(P($"Revisión física condicional activa para {correction.Signal}, δ {correction.Ppm:F4} ppm. D media corregida {N(correction.MeanD)} ×10⁻⁹ m²/s; Rh medio {correction.MeanRhAngstrom:G5} Å. Modelo {correction.Model}."),
                P(correction.Notice),
                P("Las demás señales y el mapa convencional no se consideran corregidos por flujo. Revisión: "+correction.RevisionFolder));
        // With no flow diagnosis, the text depends on whether the automatic convection check
        // produced any assessments. With none, the report states that convection was not
        // evaluated. Otherwise it shows the manual status. With a Flow, every diagnosis gets a
        // Heading2 with its label and an explanation. The flag passed to Explain is true only for
        // the signal that the final correction targets.
        if(session.Flow is null)
            body.Add(PrimeAutomaticConvection.Assessments(session).Length==0
                ?P("Convección no evaluada. Esto no equivale a ausencia de convección. No se ha aplicado una corrección de flujo.")
                :P(PrimeAutomaticConvection.ManualStatus(session,UiText.Language),translate:false));
        else foreach(var diagnosis in session.Flow.Diagnoses)body.Add(P(diagnosis.Input.Label,"Heading2"),
            P(PrimeConvection.Explain(diagnosis,session.FinalCorrection?.Signal==diagnosis.Input.Label)));
        // An empty string means there is no automatic convection text, and then no heading is
        // written.
        var convectionBlock=PrimeAutomaticConvection.ReportText(session,UiText.Language);
        if(convectionBlock.Length>0)
        {
            // Heading2 keeps this block under the results-and-convection section.
            body.Add(P(L("Convección · comprobación automática de los puntos elegidos",
                "Convection · automatic selected-point assessment"),"Heading2",false));
            // Paragraphs are separated by blank lines. RemoveEmptyEntries drops the empty pieces,
            // for example after a trailing "\n\n".
            foreach(var paragraph in convectionBlock.Split("\n\n",StringSplitOptions.RemoveEmptyEntries))
                body.Add(P(paragraph,translate:false));
        }
        // Prefers the multi-peak list; a lone legacy Peak is wrapped into a single-element list;
        // otherwise the list is empty.
        var peaks=session.Peaks.Count>0?session.Peaks:session.Peak is null?[]:[session.Peak];
        // The whole peak section, including the notes, is skipped when there are no peaks.
        if(peaks.Count>0)
        {
            // One row per peak: window, measured D, calibrated D with its fit standard error,
            // effective Rh and R². When RadiusAngstrom returns null, the Rh cell shows a text
            // saying the viscosity is not reviewed instead of a number.
            body.Add(Heading("Ajustes de regiones seleccionadas"),Table(
                ["δ ppm","D medida","D calibrada","Rh efectivo Å","R²"],
                peaks.Select(p=>new[]{$"{p.CenterPpm:F4} ± {p.HalfWidthPpm:F4}",N(p.MeasuredD),N(p.FinalD)+" ± "+N(p.FinalStandardError),p.Calibration.RadiusAngstrom(p.FinalD)?.ToString("G5")??"η no revisada",p.R2.ToString("F5")}),[2300,1900,2700,1680,1500]),
                P("D en 10⁻⁹ m²/s. Error del ajuste, no incertidumbre total. Rh efectivo del ajuste monoexponencial, no promedio de una distribución; no demuestra monodispersidad ni corrige convección."));
            // Only peaks that carry original point-extraction evidence get the extra description.
            foreach(var peak in peaks.Where(p=>p.OriginalPointExtraction!=null))
                body.Add(P(peak.OriginalPointExtraction!.Describe(UiText.Language),translate:false));
            // Peaks that share an identical calibration (same JSON hash) are reported in a single
            // paragraph, so each distinct factor set is listed once.
            foreach(var bin in peaks.GroupBy(p=>PrimeJson.Hash(p.Calibration)))
            {
                // Every peak in a group has the same calibration hash, so the first one's
                // calibration stands for the group. For example, peaks at 3.2100 and 4.0500 ppm
                // sharing one calibration give the single line "Regions 3.2100, 4.0500 ppm: ...".
                var cal=bin.First().Calibration;body.Add(P(UiText.Language=="es"
                    ?$"Regiones {string.Join(", ",bin.Select(p=>p.CenterPpm.ToString("F4")))} ppm: fReferencia {N(cal.ReferenceFactor)}, fTemperatura {N(cal.TemperatureFactor)}, total {N(cal.TotalFactor)}; T salida {N(cal.OutputTemperatureK)} K. {cal.ReferenceStatus}."
                    :$"Regions {string.Join(", ",bin.Select(p=>p.CenterPpm.ToString("F4")))} ppm: fReference {N(cal.ReferenceFactor)}, fTemperature {N(cal.TemperatureFactor)}, total {N(cal.TotalFactor)}; output T {N(cal.OutputTemperatureK)} K. {cal.ReferenceStatus}.",translate:false));
            }
        }
        // The calibration shown in the general section is taken from the first available source,
        // in this order: map, latest distribution, single peak, latest linear fit.
        var reportCalibration=session.Map?.Calibration??session.Distributions.LastOrDefault()?.Calibration??session.Peak?.Calibration??session.LinearFits?.LastOrDefault()?.Calibration;
        // Transfer descriptions come from the session and are written even when reportCalibration
        // is null.
        foreach(var line in PrimeReferenceFactorTransfers.ReportDescriptions(session,UiText.Language))body.Add(P(line,translate:false));
        // The calibration section and the reference table appear only when one of the four sources
        // supplied a calibration.
        if(reportCalibration is not null)
        {
            // The viscosity provenance line appears only when a viscosity source is recorded.
            if(reportCalibration.ViscositySource is {}viscositySource)
                body.Add(P(L("Viscosidad y procedencia: ","Viscosity and provenance: ")+viscositySource,translate:false));
            // Reference evidence is printed only when the factor was not transferred, because
            // transferred factors are described by the transfer lines above.
            if(reportCalibration.ReferenceEvidence is {}refs&&reportCalibration.ReferenceFactorTransfer is null)
                body.Add(P(L("Revisión de patrones: ","Reference review: ")+refs,translate:false));
            // The factors go into the captioned calibration table. The closing paragraph then says
            // whether Rh can be computed: it names the reviewed viscosity when OutputViscosityPas
            // is set and otherwise states that Rh is unavailable.
            body.Add(Heading("Calibración y condiciones"),
                P(reportCalibration.ReferenceStatus),
                P(reportCalibration.TemperatureStatus),
                CalibrationTable([L("fReferencia","fReference"),L("fTemperatura","fTemperature"),"Factor total","T salida K"],
                    [[
                        N(reportCalibration.ReferenceFactor),
                        N(reportCalibration.TemperatureFactor),
                        N(reportCalibration.TotalFactor),
                        N(reportCalibration.OutputTemperatureK)
                    ]],
                    [2520,2520,2520,2520]),
                P(L("El factor total se aplica una sola vez al eje completo. ","The total factor is applied once to the entire axis. ")+
                  (reportCalibration.OutputViscosityPas is {}viscosity
                    ? L($"Rh usa viscosidad revisada {N(viscosity)} Pa·s y la temperatura de salida.",
                        $"Rh uses reviewed viscosity {N(viscosity)} Pa·s and the output temperature.")
                    : L("Rh no disponible: falta viscosidad revisada del medio.",
                        "Rh unavailable: reviewed medium viscosity is missing.")),translate:false));
            // One row per reference. The final D is the measured D times the total factor, so 1.2
            // with a total factor of 1.05 gives 1.26. Rh is computed from that final D and shows
            // "—" when RadiusAngstrom returns null.
            if(reportCalibration.References.Length>0)body.Add(Table(
                ["Patrón","δ ppm","D medida","D esperada","D final","Rh final Å","fRef"],
                reportCalibration.References.Select(r=>new[]
                {r.Name,r.Ppm.ToString("F4"),N(r.MeasuredD),N(r.ExpectedD),N(
                    r.MeasuredD*reportCalibration.TotalFactor),
                    reportCalibration.RadiusAngstrom(r.MeasuredD*reportCalibration.TotalFactor)?.ToString("G5")??"—",N(r.Factor)}),
                [2280,1000,1360,1360,1360,1360,1360]),
                P("D en 10⁻⁹ m²/s; D esperada a T de adquisición, D final a T de salida. Los patrones se ajustan a sus atenuaciones originales. No son bandas de muestra ni reciben una masa de polímero. Varios patrones deben concordar antes de combinar sus factores. Su Rh calculado no es una validación independiente del radio supuesto."));
        }
        // Only references whose extraction evidence records a point selection are described. The
        // boolean argument is true for English.
        if(reportCalibration is not null)
            foreach(var reference in reportCalibration.References.Where(r=>r.ExtractionEvidence?.PointSelection is not null))
                body.Add(P(reference.Name+": "+ReferencePointSelectionReporting.Describe(
                    reference.ExtractionEvidence!.PointSelection!,UiText.Language=="en"),translate:false));
        // References with an archived manual selection get two paragraphs: the evidence, then the
        // confirmation note with its UTC time.
        if(reportCalibration is not null)
            foreach(var reference in reportCalibration.References.Where(r=>r.ExtractionEvidence?.Spec.ManualSelection!=null))
            {
                // The null-forgiving operators rely on the Where filter above, which admits only
                // references whose ExtractionEvidence and ManualSelection are not null.
                var manual=reference.ExtractionEvidence!.Spec.ManualSelection!;
                // ConfirmedUtc is converted to UTC and printed in the round-trip "O" format, so
                // the stored instant is shown unchanged and unambiguous.
                body.Add(P(reference.Name+": "+L("Selección manual archivada de esta rampa. ","Archived manual point choice for this ramp. ")+manual.Evidence.Describe(UiText.Language),translate:false),
                    P(L("Nota de confirmación de puntos: ","Point-confirmation note: ")+manual.Note+"\n"+L("Fecha UTC: ","UTC date: ")+manual.ConfirmedUtc.ToUniversalTime().ToString("O")+". "+L("La SE y el ajuste están condicionados a esta máscara; no son incertidumbre total ni validación independiente de identidad/Rh. Se conservan las observaciones rechazadas y no se ajusta ni aplica ningún factor nuevo al exportar.","Fit and SE are conditional on this mask, not total uncertainty or independent identity/Rh validation. Rejected observations are retained; export does not refit or apply a new factor."),translate:false));
            }
        // The distribution section, including the component subsection, is written only when at
        // least one distribution exists.
        if(session.Distributions.Count>0)
        {
            body.Add(Heading("Distribuciones de señales"));
            // For each distribution: a heading with its ppm, a settings paragraph, a moments
            // table, grid-edge and residual diagnostics, and the calibration that this
            // distribution carries.
            foreach(var d in session.Distributions)
            {
                // When SelectedParameter is null, the text says "not applicable or not recorded"
                // instead of a number. A null MeanRhAngstrom shows "No disponible" in the table.
                // The residual is formatted as a percentage with two decimals.
                body.Add(
                    P($"Región {d.Ppm:F4} ppm","Heading2"),
                    P($"Semianchura {d.HalfWidth:F4} ppm. {d.Engine}; método {d.Settings.InversionMethod}, rejilla {d.MeasuredD.Length}. Parámetro utilizado: {d.ParameterName} = {(d.SelectedParameter is {}parameter?N(parameter):"no aplicable o no registrado")}; modo {d.Settings.AlphaMode}; {d.Iterations} iteraciones. Estado {d.Status}."),
                    Table(
                        ["D pico","D media","Rh medio Å","Residuo"],
                        [[N(d.DiffusionMoments.Peak),N(d.DiffusionMoments.Mean),d.DiffusionMoments.MeanRhAngstrom is {}meanRh?N(meanRh):"No disponible",d.RelativeResidual.ToString("P2")]],
                        [2520,2520,2520,2520]),
                    P($"Señal en extremos de rejilla {d.EdgeFraction:P2}; correlación residual adyacente {d.LagOneResidualCorrelation:F3}. {d.Calibration.ReferenceStatus}."),
                    P($"Calibración de esta distribución: fReferencia {N(d.Calibration.ReferenceFactor)}, fTemperatura {N(d.Calibration.TemperatureFactor)}, total {N(d.Calibration.TotalFactor)}, T salida {N(d.Calibration.OutputTemperatureK)} K."));
                // The archived region description is added after the generic paragraphs for each
                // distribution.
                body.Add(P(PrimeArchivedResults.RegionDescription(d,s,UiText.Language),translate:false));
                // The concentration description is added only for the "empirical" mass model.
                if(d.MassSettings.Model=="empirical")
                    body.Add(P(PrimeReportDocument.ConcentrationDescription(d.MassSettings,UiText.Language),translate:false));
            }
            // One shared note closes the list of distributions.
            body.Add(P("Momentos ponderados por amplitud de señal. Un índice aparente no demuestra dispersidad molecular: requiere que la respuesta sea proporcional a masa. No se atribuyen incertidumbres a la anchura de una inversión regularizada."));
            // ComponentSection can return null, and then no component heading, tables or charts
            // are written.
            if(PrimeArchivedResults.ComponentSection([session],UiText.Language) is {}components)
            {
                body.Add(P(components.Title,"Heading1",false));
                foreach(var paragraph in components.Paragraphs)body.Add(P(paragraph,translate:false));
                // Each component table gets its own Heading2 title, and its cells are not
                // translated.
                foreach(var table in components.Tables)
                    body.Add(P(table.Title,"Heading2",false),Table(table.Headers,table.Rows,table.Widths,translate:false));
                // Adds the chart elements for every component of every distribution that has
                // components. The same session-list helper is used by WriteBatch.
                body.Add(ComponentFigureElements([session]));
            }
        }
        // A null LinearFits is skipped. Each fit repeats the "Ajuste lineal" heading.
        if(session.LinearFits is not null)foreach(var fit in session.LinearFits)
        {
            body.Add(Heading("Ajuste lineal ln(I/I₀)"));
            // Each line of the summary becomes its own paragraph.
            foreach(var line in fit.Summary.Split('\n'))body.Add(P(line));
            // The b column is scaled by 1e-9 to match the "b / 10⁹" header, so 2.5e9 prints as
            // 2.5. Points with no LogRatio show "No definido". Excluded points show their reason
            // instead of "Sí".
            body.Add(Table(["Exp.","b / 10⁹","I original","ln(I/I₀)","Usado / motivo"],
                fit.Data.Points.Select(p=>new[]{p.Experiment.ToString(),N(p.BSi*1e-9),N(p.Intensity),p.LogRatio is {}y?N(y):"No definido",p.Included?"Sí":p.Reason}),
                [750,1350,1600,1600,4780]));
        }
        // hasMap controls three things together: the image element, the "map" relationship and the
        // media entry. If it were computed separately for each, they could disagree when the file
        // appears or disappears between steps.
        bool hasMap=mapPng is not null&&File.Exists(mapPng);
        // The map section is written only when the session holds a map. hasMap alone only controls
        // whether the image is embedded.
        if(session.Map is {} map)
        {
            body.Add(Heading("Mapa DOSY o ZenteTix"),
                P($"Método {map.Raw.Options.Algorithm} · estado {map.Raw.SolverStatus} · residuo {map.Raw.RelativeResidual:P2}. Escala {map.Options.Mass.Model}; representación {map.Representation}."));
            // The extra presentation text is added only when IsSignedV22Mf is set on the map's
            // options.
            if(map.Raw.Options.IsSignedV22Mf)body.Add(P(TrainMfV22Presentation.Describe(map.Raw,UiText.Language),translate:false));
            // Same empirical-model concentration note as for distributions, using the map's mass
            // settings.
            if(map.Options.Mass.Model=="empirical")body.Add(P(PrimeReportDocument.ConcentrationDescription(map.Options.Mass,UiText.Language),translate:false));
            // hasMap is true only when mapPng was given and the file existed when checked above.
            if(hasMap)
            {
                // The caption names DOSY only for the "DOSY" mass model. Every other model is
                // labelled ZenteTix.
                var caption=L("Mapa ","Map ")+(map.Options.Mass.Model=="DOSY"?"DOSY":"ZenteTix")+L(" de la rampa calculada."," for the calculated ramp.");
                // Image uses the default id "map", which matches the relationship and the
                // media/map.png entry written further down.
                body.Add(Image(File.ReadAllBytes(mapPng!),description:caption),P(caption,"Caption",false));
            }
            else if(zentetix is null&&reportFigures==null)body.Add(P("Figura no incluida en esta exportación. Abra proyecto.json en Prime para visualizar el mapa calculado."));
            // This interpretation note follows every map section, with or without an image.
            body.Add(P("Mapa y proyección corresponden a la misma representación. El modelado gaussiano es descriptivo y conserva la señal positiva no ajustada; no cambia la inversión original. Las bandas no equivalen al número de especies. Los valores Mw son aparentes y requieren una calibración aplicable."));
            // The projection contract is described only when the map has a DistributionContract.
            if(map.DistributionContract!=null)body.Add(
                P(L("Contrato de la proyección cuantitativa original","Original quantitative projection contract"),"Heading2"),
                P(PrimeArchivedResults.ProjectionDescription(map,s,UiText.Language),translate:false));
            // Map exclusions, if any, are listed with their label and ppm bounds.
            if(map.Raw.Options.Exclusions.Length>0)body.Add(P("Regiones excluidas del mapa","Heading2"),
                Table(["Región","Mínimo ppm","Máximo ppm"],map.Raw.Options.Exclusions.Select(x=>new[]{x.Label,N(x.MinimumPpm),N(x.MaximumPpm)}),[5000,2540,2540]),
                P("Exclusiones del mapa calculado, no de los espectros originales. Los ajustes locales de patrones y regiones son independientes de esta máscara."));
        }
        // The projection section is appended whether or not the session has a map. Its content
        // comes from PrimeProjectionReportSection.Create.
        AppendProjectionSection(body,PrimeProjectionReportSection.Create(session,projectionOptions,UiText.Language));

        // When reportFigures is given, the single ZenteTix figure and its heading are left out
        // entirely. The batch figures replace them.
        bool hasZentetix=reportFigures==null&&zentetix is not null&&zentetixPng is not null&&File.Exists(zentetixPng);
        // In single-ramp mode this heading is always written. Either the figure or an
        // "unavailable" reason follows it.
        if(reportFigures==null)body.Add(P(UiText.Language=="es"?"Figura ZenteTix de esta rampa":"ZenteTix figure for this ramp","Heading1",false));
        // hasZentetix needs single-ramp mode, metadata, a path and an existing file, all checked
        // once above.
        if(hasZentetix)
        {
            // PngDimensions is called only for its checking of the bytes. Its result is discarded,
            // and Image reads the size itself.
            var bytes=File.ReadAllBytes(zentetixPng!);ZentetixReportFigures.PngDimensions(bytes);
            // The image must be bound to this ramp by both the study fingerprint and the SHA-256
            // of the file on disk. A stale or swapped PNG aborts the export instead of being
            // embedded.
            if(zentetix!.StudyFingerprint!=s.Fingerprint||
               zentetix.PngSha256!=TraceabilityService.ComputeFileSha256(zentetixPng!))
                throw new InvalidDataException("ZenteTix image is not bound to this ramp report.");
            // The caption is chosen per language, so the image description and the caption
            // paragraph share the same text.
            var caption=L("Mapa ZenteTix de esta rampa con la calibración molecular revisada. La escala de masa es aparente.",
                "ZenteTix map for this ramp using the reviewed molecular calibration. The mass scale is apparent.");
            // The "zentetix" id gives drawing id 2 in Image. It must match the relationship and
            // the media/zentetix.png entry written below.
            body.Add(Image(bytes,"zentetix",caption),
                P(caption,"Caption",false));
            // The metadata caption is split into lines, and each line becomes its own paragraph.
            foreach(var line in zentetix!.Caption(UiText.Language).Split('\n'))
                body.Add(P(line,translate:false));
        }
        else if(reportFigures==null)
            body.Add(P((UiText.Language=="es"?"ZenteTix no disponible: ":"ZenteTix unavailable: ")+
                (zentetixUnavailableReason??(UiText.Language=="es"?"No se ha preparado una figura vinculada.":"No bound figure has been prepared.")),translate:false));
        // The checks heading is always written. Its contents come from PrimeQuality.Inspect.
        body.Add(Heading("Comprobaciones y límites"));
        // limitSubject is compared against Subject texts that have already been translated, so it
        // has to pass through the same translation to match in either language.
        var quality=PrimeQuality.Inspect(session);string limitSubject=UiText.TranslateDisplay("Límite");
        // Findings at level INFO, and those whose subject is the translated limit label, are left
        // out here. Each remaining finding gives a subject heading, an evidence paragraph and a
        // translated next-step line.
        foreach(var finding in quality.Where(f=>f.Level!="INFO"&&f.Subject!=limitSubject))
            body.Add(P(finding.Subject,"Heading2"),P(finding.Evidence),P(L("Siguiente paso: ","Next step: ")+UiText.TranslateDisplay(finding.Action),translate:false));
        // Limits already shown as the calibration's reference or temperature status are dropped
        // here to avoid printing them twice, and repeated limits appear only once.
        var limits=quality.Where(f=>f.Subject==limitSubject&&f.Evidence!=reportCalibration?.ReferenceStatus&&f.Evidence!=reportCalibration?.TemperatureStatus)
            .Select(f=>f.Evidence).Distinct().ToArray();
        // The limits subsection appears only when at least one limit is left after filtering and
        // deduplication.
        if(limits.Length>0)
        {
            // The limits heading is Heading2, and its text goes through display translation.
            body.Add(P("Límites del cálculo","Heading2"));
            // Limit evidence texts are written one per paragraph and also go through display
            // translation.
            foreach(var limit in limits)body.Add(P(limit));
        }
        // The traceability block splits the fingerprint into eight groups of eight characters. A
        // 64-character fingerprint prints as eight space-separated blocks, and a shorter one makes
        // Substring throw.
        body.Add(P(PrimeArchivedResults.CoverageNotice([session],UiText.Language),translate:false),
            Heading("Trazabilidad"),
            P("Estado de entrada SHA-256"),P(string.Join(" ",Enumerable.Range(0,8).Select(i=>s.Fingerprint.Substring(i*8,8)))),
            P(L("El informe acompaña proyecto.json, resultados.json, datos de distribución y manifest.json con huellas de integridad. Las notas de procedencia conservan su idioma original. Las hipótesis y Beatrix no cambian las cifras calculadas.","The report accompanies proyecto.json, resultados.json, distribution data and manifest.json with integrity hashes. Provenance notes retain their original language. Hypotheses and Beatrix do not change calculated values."),translate:false));
        // reportFigures is only set by batch export; there the media entries reportmap_i are
        // written below, and the relationships are added in rels using the same index i.
        if(reportFigures?.Count>0)
        {
            // Figures are placed right after the first table in the body, so that they come near
            // the top of the report rather than after the traceability section.
            var firstTable=body.Elements(W+"tbl").FirstOrDefault();
            // Without any table in the body, a sample/ramp summary table is created so the figures
            // have an anchor.
            if(firstTable is null)
            {
                firstTable=Table(UiText.Language=="es"?["Muestra","Rampa"]:["Sample","Ramp"],[[s.Name,PrimeRampMeanReport.RampDisplayLabel(s,UiText.Language)]],[5000,5080]);
                // Inserts the summary table after the sixth body element, which assumes the title
                // block written at the start of Write (title, subtitle, name, intro, data-type and
                // experiment paragraphs) is still in place. If fewer than six elements exist,
                // ElementAt throws.
                body.Elements().ElementAt(5).AddAfterSelf(firstTable);
            }
            // AddAfterSelf enumerates ReportFigureElements, which is lazy; the figures are read at
            // this point, in list order.
            firstTable.AddAfterSelf(ReportFigureElements(reportFigures));
        }
        // sectPr has to be the body's last child. The footer reference uses the relationship Id
        // "footer", which is declared in rels below. The page is 12240×15840 dxa (8.5×11 in), with
        // 1080 dxa margins (0.75 in) and header and footer distances of 540 dxa.
        body.Add(El("sectPr",El("footerReference",new XAttribute(W+"type","default"),new XAttribute(R+"id","footer")),
            El("pgSz",new XAttribute(W+"w",12240),new XAttribute(W+"h",15840)),
            El("pgMar",new XAttribute(W+"top",1080),new XAttribute(W+"bottom",1080),new XAttribute(W+"left",1080),
                new XAttribute(W+"right",1080),new XAttribute(W+"header",540),new XAttribute(W+"footer",540))));
        // The w and r prefixes are declared on the root so that the serialized XML uses them
        // instead of generated prefixes.
        var document=new XDocument(new XElement(W+"document",new XAttribute(XNamespace.Xmlns+"w",W),new XAttribute(XNamespace.Xmlns+"r",R),body));
        // These must run in this order, after the whole body is built and before serialization.
        // WriteBatch repeats the same sequence on its rebuilt body.
        PrimeReportDocument.Prepare(document,UiText.Language);
        ScientificReportDocument.Apply(document,UiText.Language);
        PrimeReportDocument.Finish(document);
        // GetFullPath lets a relative file name still yield a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Create mode fails if the file already exists, so an existing report is not overwritten.
        using var archive=ZipFile.Open(path,ZipArchiveMode.Create);
        // The content-types part, in the OPC content-types namespace.
        var types=new XElement(XName.Get("Types","http://schemas.openxmlformats.org/package/2006/content-types"));
        // Every Default and Override element must be in the same namespace as Types.
        XNamespace types_ns=types.Name.Namespace;
        // Default content types cover .rels, .xml and .png. Override entries are still needed for
        // every Word part that has a specific content type.
        types.Add(new XElement(types_ns+"Default",new XAttribute("Extension","rels"),new XAttribute("ContentType","application/vnd.openxmlformats-package.relationships+xml")),new XElement(types_ns+"Default",new XAttribute("Extension","xml"),new XAttribute("ContentType","application/xml")),new XElement(types_ns+"Default",new XAttribute("Extension","png"),new XAttribute("ContentType","image/png")));
        // One Override per fixed Word part. For example, "footer1" with "footer" gives PartName
        // /word/footer1.xml with the footer+xml content type.
        foreach(var (file,type) in new[]{
                ("document","document.main"),
                ("styles","styles"),
                ("footer1","footer"),
                ("settings","settings")})
            types.Add(new XElement(
                types_ns+"Override",
                new XAttribute("PartName","/word/"+file+".xml"),
                new XAttribute(
                    "ContentType",
                    "application/vnd.openxmlformats-officedocument.wordprocessingml."+
                    type+"+xml")));
        // Write here is the local function at the end of this method. The package-level
        // relationship points the officeDocument to word/document.xml.
        Write("_rels/.rels",new XElement(Rel+"Relationships",Relationship("document","officeDocument","word/document.xml")));
        // Relationship targets are relative to the word folder. Null items are dropped, so the
        // map, ZenteTix and per-figure relationships appear only when their media is written. A
        // null Figure at index i leaves reportmap_i out, and the remaining indices keep their
        // positions in the list.
        var rels=new XElement(Rel+"Relationships",Relationship("styles","styles","styles.xml"),
            Relationship("footer","footer","footer1.xml"),Relationship("settings","settings","settings.xml"),
            hasMap?Relationship("map","image","media/map.png"):null,
            hasZentetix?Relationship("zentetix","image","media/zentetix.png"):null,
            reportFigures==null?null:reportFigures.Select((f,i)=>f.Figure==null?null:
                Relationship("reportmap_"+i,"image","media/reportmap_"+i+".png")));
        // Both are wrapped as documents so the header and chart steps can add to them before they
        // are saved.
        var typesDocument=new XDocument(types);
        var relsDocument=new XDocument(rels);
        // The header and component charts can add parts, content types and relationships, so both
        // documents must be serialized only after these calls.
        PrimeReportDocument.AddHeader(archive,typesDocument,relsDocument,UiText.Language);
        // Called after AddHeader and before types and rels are written, so anything it registers
        // is included.
        ArchivedComponentCharts.Materialize(
            document,archive,typesDocument,relsDocument);
        // The parts are written only now. Each call creates a new entry, so no entry name may be
        // repeated.
        Write("[Content_Types].xml",typesDocument.Root!);
        Write("word/_rels/document.xml.rels",relsDocument.Root!);
        // The styles come from PrimeReportDocument in the report language, so the style ids used
        // by P calls resolve against that part.
        Write("word/document.xml",document.Root!);Write("word/styles.xml",PrimeReportDocument.Styles(UiText.Language));
        // The footer part is the target of the "footer" relationship used in sectPr.
        Write("word/footer1.xml",ScientificReportDocument.FooterRoot(UiText.Language,PrimeReportAppIdentity.Label()));
        // updateFields asks Word to refresh fields when the file is opened, and
        // doNotAutoCompressPictures keeps the embedded PNGs from being recompressed.
        Write("word/settings.xml",El("settings",El("updateFields",Val("true")),El("doNotAutoCompressPictures",Val("true"))));
        // The PNG is read again from disk when the media entry is written. The same hasMap flag
        // was used for the drawing and the relationship.
        if(hasMap)using(var stream=archive.CreateEntry("word/media/map.png").Open())stream.Write(File.ReadAllBytes(mapPng!));
        // Same pattern as the map, keyed on hasZentetix.
        if(hasZentetix)using(var stream=archive.CreateEntry("word/media/zentetix.png").Open())stream.Write(File.ReadAllBytes(zentetixPng!));
        // The media index i must be the same index used for the relationship Id and the drawing
        // id. Entries with a null Figure are skipped in all three places.
        if(reportFigures!=null)for(int i=0;i<reportFigures.Count;i++)
        {
            // A null Figure is skipped here, just as it was in the relationships and the drawings.
            var figure=reportFigures[i].Figure;if(figure==null)continue;
            // The entry name uses the position in the list, the same value used for the
            // relationship Id and the drawing id.
            using var stream=archive.CreateEntry("word/media/reportmap_"+i+".png").Open();
            // The bytes come from the prepared figure in memory, not from a file path.
            stream.Write(figure.PngBytes);
        }

        // Each part is written with a UTF-8 XML declaration into a new archive entry. Writing the
        // same entry name twice would create duplicates.
        void Write(string file,XElement xml){using var stream=archive.CreateEntry(file).Open();new XDocument(new XDeclaration("1.0","UTF-8","yes"),xml).Save(stream);}
    }

    /// <summary>
    /// A lazy iterator. For each figure it yields a heading, then either an image with a caption or
    /// an "unavailable" paragraph. After all figures, a provenance section repeats the details of
    /// each figure that has an image. UiText.Language is read when the sequence is enumerated, not
    /// when the method is called.
    /// </summary>
    private static IEnumerable<XElement> ReportFigureElements(IReadOnlyList<ReportMapPreparation> figures)
    {
        // Explanations are collected during the first pass so that the provenance section can
        // follow all the figures without reading each explanation a second time.
        var explanations=new Dictionary<int,ReportMapFigureExplanation>();
        // Index i is kept and passed to Image as "reportmap_"+i. It must match the media and
        // relationship names Write creates for the same list.
        for(int i=0;i<figures.Count;i++)
        {
            var prepared=figures[i];
            // The sample key is shortened to at most 12 characters, so shorter keys do not throw.
            yield return P(prepared.SampleLabel+" · "+prepared.SampleKey[..Math.Min(12,prepared.SampleKey.Length)]+" · "+(prepared.Figure?.Metadata.Mode??"DOSY / ZenteTix"),"Heading2",false);
            // A null Figure means this sample has no map. Its reason is printed and nothing is
            // recorded in explanations.
            var figure=prepared.Figure;
            if(figure!=null)
            {
                // Read once per figure. Its caption suffix is used here, and its provenance lines
                // are used in the second loop.
                var explanation=ReportMapFigureExplanation.Read(figure,UiText.Language);
                explanations[i]=explanation;
                string caption=FigureCaption(prepared);
                // Gives drawing id 3+i. The caption is also used as the image description.
                yield return Image(figure.PngBytes,"reportmap_"+i,caption);
                yield return P(caption+" "+explanation.CaptionSuffix,"Caption",false);
            }
            else yield return P((UiText.Language=="es"?"Figura no disponible; no se usa un promedio parcial: ":"Figure unavailable; no partial mean is used: ")+prepared.UnavailableReason,translate:false);
        }
        // The provenance section is written only when at least one figure exists.
        if(figures.Any(f=>f.Figure!=null))
        {
            yield return P(L("Procedencia y diagnósticos de los mapas","Map provenance and diagnostics"),"Heading1",false);
            yield return P(L("Los detalles siguientes conservan el soporte, las correcciones y los controles de cada figura. Los estados que requieren revisión no se interpretan como resultados validados.","The following details retain the support, corrections and controls for each figure. States requiring review are not interpreted as validated results."),translate:false);
            // Each explanation is stored under the list index of its figure, so figures[i] below
            // always has a non-null Figure.
            foreach(var (i,explanation) in explanations)
            {
                var prepared=figures[i];
                // DisplaySampleKey shortens the key for display with a limit of 12. Its exact
                // behaviour is defined outside this class.
                yield return P(prepared.SampleLabel+" · "+ReportMapFigures.DisplaySampleKey(prepared.SampleKey,12)+" · "+prepared.Figure!.Metadata.Mode,"Heading2",false);
                foreach(var line in explanation.Provenance)yield return P(line,translate:false);
                // The metadata caption is split into lines, one paragraph each, after the
                // explanation's provenance lines.
                foreach(var line in prepared.Figure!.Metadata.Caption(UiText.Language).Split('\n'))yield return P(line,translate:false);
            }
        }
    }
    /// <summary>
    /// Builds the caption for a prepared figure from its mode (falling back to "DOSY / ZenteTix"
    /// when Figure is null), its sample label and the number of source ids. For example, three
    /// source ids give "Average ... map for X. Arithmetic mean of 3 ramps ...".
    /// </summary>
    internal static string FigureCaption(ReportMapPreparation prepared)
    {
        var mode=prepared.Figure?.Metadata.Mode??"DOSY / ZenteTix";
        // A single source (or none) is described as a one-ramp map. Two or more sources are
        // described as an arithmetic mean.
        return prepared.SourceIds.Length<=1
            ?L($"Mapa {mode} de {prepared.SampleLabel}. Una rampa, sin promedio entre rampas.",mode+" map for "+prepared.SampleLabel+". One ramp, without averaging ramp maps.")
            :L($"Mapa {mode} promedio de {prepared.SampleLabel}. Media aritmética de {prepared.SourceIds.Length} rampas, con sus correcciones individuales conservadas.",$"Average {mode} map for {prepared.SampleLabel}. Arithmetic mean of {prepared.SourceIds.Length} ramps, retaining their individual corrections.");
    }

    /// <summary>
    /// Yields, for each section that PrimeArchivedResults creates for these sessions, a Heading1,
    /// its paragraphs, then each table under a Heading2 title. Because it is lazy, the sections are
    /// created only when the body adds them.
    /// </summary>
    private static IEnumerable<XElement> ArchivedResultElements(IReadOnlyList<PrimeSession> sessions)
    {
        foreach(var section in PrimeArchivedResults.Create(sessions,UiText.Language).Sections)
        {
            yield return P(section.Title,"Heading1",false);
            foreach(var paragraph in section.Paragraphs)yield return P(paragraph,translate:false);
            foreach(var table in section.Tables)
            {
                yield return P(table.Title,"Heading2",false);
                yield return Table(table.Headers,table.Rows,table.Widths,translate:false);
            }
        }
    }

    /// <summary>
    /// Yields chart elements for every component of every distribution that has components, session
    /// by session. Each chart is labelled with the study name, the ramp label, the ppm with four
    /// decimals, the first eight characters of the distribution Id in "N" format, and a one-based
    /// component number. An example label is "S · ramp · δ 3.2100 ppm · 1a2b3c4d / C2".
    /// </summary>
    private static IEnumerable<XElement> ComponentFigureElements(IReadOnlyList<PrimeSession> sessions)
    {
        foreach(var session in sessions)
            foreach(var distribution in session.Distributions.Where(
                d=>d.Components!=null))
            {
                // Components are validated against their distribution before any chart is created,
                // so a mismatch throws instead of drawing charts.
                distribution.Components!.Validate(distribution);
                // c is zero-based in the loop, and the label adds 1 so the first component reads
                // C1.
                for(int c=0;c<distribution.Components.Separation.Components.Length;c++)
                {
                    var component=distribution.Components.Separation.Components[c];
                    string id=session.Study.Name+" · "+
                        PrimeRampMeanReport.RampDisplayLabel(session.Study,UiText.Language)+
                        " · δ "+distribution.Ppm.ToString("F4",UiText.Culture)+
                        " ppm · "+distribution.Id.ToString("N")[..8]+" / C"+(c+1);
                    // The elements from ArchivedComponentCharts.Create are passed through
                    // unchanged, in order. Materialize later receives the whole document and the
                    // archive.
                    foreach(var element in ArchivedComponentCharts.Create(
                        id,distribution.MeasuredD,distribution.CalibratedD,
                        component.Assigned,RegionComponents.AssignedMolecular(distribution,component.Assigned),
                        UiText.Language))
                        yield return element;
                }
            }
    }
    /// <summary>
    /// Adds the projection title and source, then for each block a Heading3, its description and
    /// its tables, all without translation. Write and WriteBatch both use it, once per session.
    /// </summary>
    private static void AppendProjectionSection(XElement body,PrimeProjectionReportSection section)
    {
        body.Add(P(section.Title,"Heading2",false),P(section.Source,translate:false));
        foreach(var block in section.Blocks)
        {
            body.Add(P(block.Title,"Heading3",false),P(block.Description,translate:false));
            foreach(var table in block.Tables)
                body.Add(Table(table.Headers,table.Rows,table.Widths,translate:false));
        }
    }

    /// <summary>
    /// Writes a multi-ramp report. All sessions are validated first. Write then produces the
    /// package from the first session with the batch figures. The archive is reopened, the body is
    /// rebuilt for every session, and document.xml, the content types and the relationships are
    /// replaced. The reportmap_i media and relationships from Write stay in place and match the
    /// figure order rebuilt here.
    /// </summary>
    public static void WriteBatch(
        IReadOnlyList<PrimeSession> sessions,
        string path,
        IReadOnlyList<ReportMapPreparation> figures,
        ReportMapOptions? projectionOptions=null)
    {
        // An empty list is rejected before anything is written.
        if(sessions.Count==0)throw new ArgumentException("A batch report has no completed ramps.");
        // Every session, its final correction and any control are validated before the file is
        // created. A failure leaves no report behind.
        foreach(var session in sessions)
        {
            PrimeArchiveValidation.ValidateArchive(session);
            session.FinalCorrection?.Verify();
            if(session.Control is {} control)
                PrimeArchiveValidation.ValidateArchive(control,session.Study,true);
        }
        // The single-ramp writer is reused to produce the package parts (styles, footer, settings,
        // figure media and relationships) from the first session. Its body is then replaced below.
        Write(sessions[0],path,null,null,null,null,figures);
        // Update mode allows reading, deleting and creating entries in the file Write has just
        // closed.
        using var archive=ZipFile.Open(path,ZipArchiveMode.Update);
        var entry=archive.GetEntry("word/document.xml")!;
        // The body built by Write is read back only to recover its sectPr.
        XDocument document;using(var stream=entry.Open())document=XDocument.Load(stream);
        // sectPr is detached first and appended again at the end, since it must stay the last
        // child of the body.
        var body=document.Root!.Element(W+"body")!;var sectPr=body.Element(W+"sectPr")!;sectPr.Remove();
        // Every child is removed, including the single-ramp content from Write.
        body.RemoveNodes();
        // Batch title block and a summary table with one row per session. The sample key is sliced
        // to its first 12 characters, so this needs a key of at least 12 characters. "not
        // calculated" is shown when a session has no map.
        body.Add(P(L("Análisis de difusión del lote","Batch diffusion analysis"),"Title",false),
            P("PelbeTor Prime","Subtitle",false),
            P(L("Este informe compara las rampas completadas y presenta un mapa descriptivo para cada muestra. Cada rampa conserva su inversión y sus factores de corrección. Las preparaciones diferentes se mantienen separadas.","This report compares completed ramps and presents a descriptive map for each sample. Each ramp retains its inversion and correction factors. Different preparations remain separate."),translate:false),
            Table(UiText.Language=="es"?["Muestra / preparación","Rampa","Estado del solver"]:["Sample / preparation","Ramp","Solver status"],
                sessions.Select(s=>new[]{s.Study.Name+" · "+PrimeRampMeanReport.SampleKey(s.Study)[..12],PrimeRampMeanReport.RampDisplayLabel(s.Study,UiText.Language),s.Map?.Raw.SolverStatus??"not calculated"}),
                [4600,3000,2480]));
        // The figures come right after the summary table, before the archived results and
        // component charts.
        body.Add(ReportFigureElements(figures));
        // Archived result sections for all sessions together.
        body.Add(ArchivedResultElements(sessions));
        // Component charts for every session, in session order.
        body.Add(ComponentFigureElements(sessions));
        // Computed once, so each ramp's own warnings below can leave these out and the shared
        // section can list them.
        var sharedWarnings=PrimeRampMeanReport.SharedReportWarnings(sessions);
        body.Add(P(L("Resultados y condiciones de cada rampa","Results and conditions for each ramp"),"Heading1"));
        foreach(var session in sessions)
        {
            var map=session.Map;
            // Unlike Write, the calibration fallback here does not consult linear fits. The order
            // is map, latest distribution, then single peak.
            var calibration=map?.Calibration??session.Distributions.LastOrDefault()?.Calibration??session.Peak?.Calibration;
            body.Add(P(session.Study.Name+" · "+PrimeRampMeanReport.RampDisplayLabel(session.Study,UiText.Language),"Heading2",false));
            // Each ramp gets its own projection section under its heading.
            AppendProjectionSection(body,PrimeProjectionReportSection.Create(session,projectionOptions,UiText.Language));
            foreach(var line in PrimeReferenceFactorTransfers.ReportDescriptions(session,UiText.Language))
                body.Add(P(line,translate:false));
            // The batch calibration table uses full factor names, split on '|' into four headers,
            // followed by the reference and temperature status.
            if(calibration is not null)
                body.Add(CalibrationTable(L("Factor de referencia|Factor térmico|Factor total|Temperatura de salida K",
                    "Reference factor|Thermal factor|Total factor|Output temperature K").Split('|'),
                    [[N(calibration.ReferenceFactor),N(calibration.TemperatureFactor),N(calibration.TotalFactor),N(calibration.OutputTemperatureK)]],
                    [2520,2520,2520,2520]),
                    P(calibration.ReferenceStatus),P(calibration.TemperatureStatus),
                    P(L("El factor total se aplica una sola vez al eje completo. Los factores no se promedian entre rampas.",
                        "The total factor is applied once to the complete axis. Factors are not averaged across ramps."),translate:false));
            // Solver method, status and residual are reported only for sessions with a map.
            if(map is not null)body.Add(P(L($"Método {map.Raw.Options.Algorithm}. Estado registrado del solver: {map.Raw.SolverStatus}. Residuo relativo: {map.Raw.RelativeResidual:P2}.",
                $"Method {map.Raw.Options.Algorithm}. Recorded solver status: {map.Raw.SolverStatus}. Relative residual: {map.Raw.RelativeResidual:P2}."),translate:false));
            // The final correction was verified during the validation loop at the start of this
            // method.
            if(session.FinalCorrection is {} sessionCorrection)
                body.Add(P(L($"La revisión física condicional activa corresponde a {sessionCorrection.Signal}, δ {sessionCorrection.Ppm:F4} ppm. D media corregida: {N(sessionCorrection.MeanD)} ×10⁻⁹ m²/s; Rh medio: {sessionCorrection.MeanRhAngstrom:G5} Å. Modelo {sessionCorrection.Model}.",
                    $"The active conditional physical revision applies to {sessionCorrection.Signal}, δ {sessionCorrection.Ppm:F4} ppm. Corrected mean D: {N(sessionCorrection.MeanD)} ×10⁻⁹ m²/s; mean Rh: {sessionCorrection.MeanRhAngstrom:G5} Å. Model {sessionCorrection.Model}."),translate:false),
                    P(sessionCorrection.Notice));
            // Control results are listed only when the control is active, matching the condition
            // in Write.
            if(session.Control?.Active==true)body.Add(
                P(L($"Resultado desde control {session.Control.ControlStudy.Name}, δ {session.Control.AffectedPpm:F4} ppm: D final {N(session.Control.Result.FinalD)} ×10⁻⁹ m²/s a {N(session.Control.Result.Calibration.OutputTemperatureK)} K.",
                    $"Result from control {session.Control.ControlStudy.Name}, δ {session.Control.AffectedPpm:F4} ppm: final D {N(session.Control.Result.FinalD)} ×10⁻⁹ m²/s at {N(session.Control.Result.Calibration.OutputTemperatureK)} K."),translate:false),
                P(session.Control.Notice));
            // Unlike Write, a missing Flow always leads to the manual convection status here, with
            // no separate "not evaluated" text.
            if(session.Flow is null)body.Add(P(PrimeAutomaticConvection.ManualStatus(session,UiText.Language),translate:false));
            else foreach(var diagnosis in session.Flow.Diagnoses)
                body.Add(P(PrimeConvection.Explain(diagnosis,session.FinalCorrection?.Signal==diagnosis.Input.Label),translate:false));
            // Same blank-line splitting as in Write, with a Heading3 because each ramp already
            // uses Heading2.
            var convectionBlock=PrimeAutomaticConvection.ReportText(session,UiText.Language);
            if(convectionBlock.Length>0)
            {
                body.Add(P(L("Convección · comprobación automática de los puntos elegidos",
                    "Convection · automatic selected-point assessment"),"Heading3",false));
                foreach(var paragraph in convectionBlock.Split("\n\n",StringSplitOptions.RemoveEmptyEntries))
                    body.Add(P(paragraph,translate:false));
            }
            // Warnings shared by several ramps are left out of the individual ramp entries and
            // printed once in the shared-notice section.
            foreach(var warning in PrimeRampMeanReport.ReportWarnings(session).Where(
                w=>!sharedWarnings.Any(shared=>shared.Warning==w)))
                body.Add(P(warning,translate:false));
        }
        // Shared notices are numbered from 1 and list the affected ramps before the warning text
        // itself.
        if(sharedWarnings.Length>0)
        {
            body.Add(P(L("Avisos compartidos de las fuentes","Shared source notices"),"Heading1",false),
                P(L("Cada aviso se conserva íntegro una sola vez, junto con las rampas a las que corresponde. El texto mantiene su idioma de origen; las notas en inglés son citas literales de procedencia.",
                    "Each notice is retained in full once, with the ramps to which it applies. Original wording and source language are preserved; these are literal provenance notes."),translate:false));
            for(int index=0;index<sharedWarnings.Length;index++)
            {
                // Each shared entry carries its warning text and the sessions it applies to.
                var shared=sharedWarnings[index];
                body.Add(
                    P((UiText.Language=="es"?"Aviso de fuente ":"Source notice ")+
                        (index+1).ToString(),"Heading2",false),
                    P((UiText.Language=="es"
                        ?"Rampas afectadas: "
                        :"Affected ramps: ")+
                        string.Join("; ",shared.Sessions.Select(
                            s=>PrimeRampMeanReport.ReportRampIdentity(
                                s,UiText.Language))),translate:false),
                    P(shared.Warning,translate:false));
            }
        }
        // The batch traceability prints each study's full fingerprint on one line, not split into
        // blocks.
        body.Add(P(UiText.Language=="es"?"Trazabilidad y límites":"Provenance and limitations","Heading1",false));
        // One heading and fingerprint line per session, in list order.
        foreach(var session in sessions)body.Add(P(session.Study.Name+" · "+PrimeRampMeanReport.RampDisplayLabel(session.Study,UiText.Language),"Heading2",false),P("SHA-256 "+session.Study.Fingerprint,translate:false));
        // sectPr is appended here, so it is again the last child of the body.
        body.Add(P(UiText.Language=="es"?"Cada muestra se promedia por separado. No se combinan preparaciones distintas. Las gaussianas son descriptivas; los originales y las correcciones individuales se conservan. No es validación experimental.":"Each sample is averaged separately. Distinct preparations are never pooled. Gaussians are descriptive; original results and individual corrections are preserved. This is not experimental validation.",translate:false),sectPr);
        // The same three passes that Write runs on its body, in the same order.
        PrimeReportDocument.Prepare(document,UiText.Language);
        ScientificReportDocument.Apply(document,UiText.Language);
        PrimeReportDocument.Finish(document);
        // The content types and relationships that Write saved are loaded so that Materialize can
        // add to them.
        var typesEntry=archive.GetEntry("[Content_Types].xml")!;
        XDocument types;using(var stream=typesEntry.Open())types=XDocument.Load(stream);
        var relsEntry=archive.GetEntry("word/_rels/document.xml.rels")!;
        XDocument rels;using(var stream=relsEntry.Open())rels=XDocument.Load(stream);
        // The charts may add parts and relationships, so types and rels are saved only after this
        // call.
        ArchivedComponentCharts.Materialize(document,archive,types,rels);
        // A ZIP entry cannot be replaced in place, so each part is deleted and then recreated with
        // the updated content.
        typesEntry.Delete();using(var stream=archive.CreateEntry("[Content_Types].xml").Open())types.Save(stream);
        // The relationships part is replaced the same way as the content types.
        relsEntry.Delete();using(var stream=archive.CreateEntry("word/_rels/document.xml.rels").Open())rels.Save(stream);
        // document.xml is rewritten last, after Materialize has changed the document.
        entry.Delete();using(var stream=archive.CreateEntry("word/document.xml").Open())document.Save(stream);
    }

    /// <summary>
    /// Returns a paragraph holding one inline picture. id names the relationship, the drawing and
    /// the picture name. description becomes the figure description, with a default text when null.
    /// </summary>
    private static XElement Image(byte[] png,string id="map",string? description=null)
    {
        // PNG layout: 8-byte signature, then the IHDR chunk's length and type (8 bytes), so width
        // sits at byte offset 16 and height at 20, both big-endian. A buffer shorter than 24 bytes
        // throws here. A zero width yields a division by zero in the double arithmetic below,
        // producing infinity rather than an exception.
        int width=BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16,4)),height=BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20,4));
        // Sizes are in EMU (914400 per inch). The width is fixed at 6400800 EMU (7 inches) and the
        // height follows the aspect ratio; when that exceeds 4500000 EMU both sides are scaled
        // down together. Example: a 1000×1000 image gives cy=6400800, which exceeds the cap, so cx
        // becomes 4500000 and cy becomes 4500000.
        long cx=6400800,cy=(long)((double)cx*height/width);if(cy>4500000){cx=(long)(cx*(4500000.0/cy));cy=4500000;}
        // The picture locks its aspect ratio and stretches the blip over its frame. The frame size
        // is the same cx and cy as the inline extent.
        var picture=new XElement(Pic+"pic",new XElement(Pic+"nvPicPr",new XElement(Pic+"cNvPr",new XAttribute("id",0),new XAttribute("name",id+".png")),new XElement(Pic+"cNvPicPr",new XElement(A+"picLocks",new XAttribute("noChangeAspect",1)))),new XElement(Pic+"blipFill",new XElement(A+"blip",new XAttribute(R+"embed",id)),new XElement(A+"stretch",new XElement(A+"fillRect"))),
            new XElement(Pic+"spPr",new XElement(A+"xfrm",new XElement(A+"off",new XAttribute("x",0),new XAttribute("y",0)),new XElement(A+"ext",new XAttribute("cx",cx),new XAttribute("cy",cy))),new XElement(A+"prstGeom",new XAttribute("prst","rect"),new XElement(A+"avLst"))));
        // docPr ids must be distinct within the document: the main map takes 1, the ZenteTix figure
        // 2, and each report map 3+i. Any other id must have the form "reportmap_<n>", or the
        // substring or the parse throws.
        int drawingId=id=="map"?1:id=="zentetix"?2:3+int.Parse(id["reportmap_".Length..],CultureInfo.InvariantCulture);
        // The embed attribute in the picture refers to a relationship Id equal to id, so the
        // caller must add a relationship with that same Id ("map", "zentetix", "reportmap_i") to
        // document.xml.rels.
        var drawing=new XElement(Wp+"inline",new XElement(Wp+"extent",new XAttribute("cx",cx),new XAttribute("cy",cy)),new XElement(Wp+"docPr",new XAttribute("id",drawingId),new XAttribute("name",id=="map"?"Mapa DOSY ZenteTix":id)),new XElement(Wp+"cNvGraphicFramePr",new XElement(A+"graphicFrameLocks",new XAttribute("noChangeAspect",1))),new XElement(A+"graphic",new XElement(A+"graphicData",new XAttribute("uri",Pic.NamespaceName),picture)));
        // The drawing sits in its own run and paragraph, so each image is a separate body element.
        var paragraph=El("p",El("r",El("drawing",drawing)));
        // The description is attached to the paragraph by ScientificReportDocument. A null
        // description falls back to the generic diffusion-map text.
        ScientificReportDocument.SetFigureDescription(paragraph,
            description??L("Mapa de difusión de la revisión calculada",
                "Diffusion map of the calculated revision"));
        return paragraph;
    }
    /// <summary>
    /// Builds one relationship whose Type is the officeDocument relationships namespace followed by
    /// "/" and type, so "image" gives ".../relationships/image". Target is resolved relative to the
    /// folder of the part that owns the relationships part.
    /// </summary>
    internal static XElement Relationship(string id,string type,string target)=>new(Rel+"Relationship",new XAttribute("Id",id),new XAttribute("Type",R.NamespaceName+"/"+type),new XAttribute("Target",target));
}
