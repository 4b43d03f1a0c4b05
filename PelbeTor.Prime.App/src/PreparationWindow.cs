/*
 * A three-tab dialog that edits private clones of the map options and instrument settings,
 * pre-filled in the constructor from the saved calibration, mass settings and the study itself.
 * Every button runs through Try, which writes either the result text or the exception message into
 * the text block under it, so a failing step leaves the window open. Calibration, Gradient and
 * Mass read the controls back into fresh objects each time they are called, and Accept combines
 * them, runs the concentration, viscosity and option checks, and only then sets Result. Reference
 * window edits go into a local list that Calibration copies into the settings it builds. Applying
 * a gradient calibration takes a separate path: it sets CalibratedStudy and DialogResult directly
 * instead of going through Accept.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

/// <summary>
/// «Preparar DOSY / ZenteTix»: 1 · medium, temperature and gradient encoding, 2 · reference point review,
/// 3 · DOSY / ZenteTix mass model. OK returns the options for the next calculation; a gradient calibration instead
/// returns a derived study (CalibratedStudy). The rules are PelbeTor.Prime's: SolventViscosity, RawReferenceExtraction,
/// ReferenceManualPointSelection, ReferenceEditing, ConcentrationPreparation and InstrumentConfiguration.
/// </summary>
internal sealed class PreparationWindow : Window
{
    /// <summary>
    /// The loaded study is only read here; its Fingerprint ties viscosity reviews and stored
    /// reference windows to this particular ramp.
    /// </summary>
    readonly PrimeStudy study;
    /// <summary>
    /// A clone made in the constructor, so nothing the user types reaches the caller's options
    /// before OK; Calibration and Mass clone again from it on each call.
    /// </summary>
    readonly PrimeMapOptions options;
    /// <summary>
    /// Working copy of the reference regions; Store replaces entries in place by index, and
    /// Calibration copies the whole list into each settings object it builds.
    /// </summary>
    readonly List<ReferenceRegion> references;
    // 1 · common conditions
    readonly ComboBox viscosityModel = new(), temperatureLaw = new(), gradientMode = new(), gradientUnit = new();
    /// <summary>
    /// Assigned in the constructor because their initial text comes from the saved options, the
    /// instrument settings and the study.
    /// </summary>
    readonly TextBox referenceK, viscosity, reviewNote, viscosityEvidence, targetK, probeNotes, gmax, previousGmax, smallDelta, bigDelta, solutePpm, soluteWidth, soluteD, soluteK, gradientEvidence;
    readonly CheckBox viscosityReviewed = new(), correctTemperature = new(), gradientReviewed = new();
    /// <summary>
    /// Output areas for the medium and gradient preview buttons, filled through Try with either the
    /// result or the error message.
    /// </summary>
    readonly TextBlock mediumPreview = StudioUi.Text("", 11, false), gradientPreview = StudioUi.Text("", 11, false);
    // 2 · point review
    readonly ListBox referenceList = new() { MaxHeight = 140 }, points = new() { SelectionMode = SelectionMode.Multiple, MaxHeight = 220 };
    readonly TextBox pointNote = Forms.Box("", true);
    readonly TextBlock pointReview = StudioUi.Text("", 11, false);
    /// <summary>
    /// Data from the last successful «Read original points»; null until then, and Confirm refuses
    /// to run while it is null.
    /// </summary>
    ReferenceAttenuationReviewData? inspected;
    // 3 · mass model
    readonly ComboBox massModel = new(), responseBasis = new();
    readonly TextBox soluteMg, totalMg, massEvidence, slope, intercept, minimumMass, maximumMass;
    readonly CheckBox applicability = new(), reviewedMedium = new();
    readonly TextBlock concentration = StudioUi.Text("", 11, false);
    /// <summary>
    /// Weighings known to come from the first experiment's title, either read by the button or
    /// saved earlier with that origin; Mass compares the boxes against them.
    /// </summary>
    ConcentrationPreparation? titleWeighings;

    public PreparationWindow(Window owner, PrimeStudy study, PrimeMapOptions options, InstrumentSettings instrument, int step)
    {
        // Both the options and the instrument settings are cloned, so Instrument.ProbeNotes can be
        // written on OK or Apply without touching the caller's object.
        this.study = study; this.options = PrimeJson.Clone(options); Instrument = PrimeJson.Clone(instrument);
        // A separate list, so Store's replacements never alter options.Calibration.References
        // itself.
        references = [.. this.options.Calibration.References];
        var c = this.options.Calibration; var m = this.options.Mass;
        referenceK = Forms.Box(Forms.Number(c.ViscosityReferenceTemperatureK)); viscosity = Forms.Box(Forms.Number(c.ViscosityAtAcquisitionPas));
        // The manual η source is shown only when no curve is selected, because for a reviewed
        // curve Calibration replaces the evidence with the curve's own source.
        reviewNote = Forms.Box(c.ViscosityReviewNote ?? "", true); viscosityEvidence = Forms.Box(c.ViscosityModel is null ? c.ViscosityEvidence : "", true);
        targetK = Forms.Box(Forms.Number(c.TargetTemperatureK)); probeNotes = Forms.Box(Instrument.ProbeNotes, true);
        // A default request supplies the starting gradient values; none of these fields are saved
        // in the options.
        var g = new GradientCalibrationRequest();
        gmax = Forms.Box(Forms.Number(g.Gmax)); previousGmax = Forms.Box(Forms.Number(g.PreviousGmax)); smallDelta = Forms.Box(Forms.Number(g.SmallDeltaMs));
        // Δ defaults to the first row's delay converted to ms, e.g. 0.05 s → 50 ms; a study
        // without rows falls back to the request's default.
        bigDelta = Forms.Box(Forms.Number(study.Rows.FirstOrDefault()?.DeltaSeconds * 1000 ?? g.DeltaMs)); solutePpm = Forms.Box(); soluteWidth = Forms.Box(Forms.Number(g.HalfWidthPpm));
        // The solute temperature starts at the study's temperature, or at the request's default
        // when the study has no rows.
        soluteD = Forms.Box(); soluteK = Forms.Box(Forms.Number(study.Rows.Length == 0 ? g.ReferenceTemperatureK : study.TemperatureK)); gradientEvidence = Forms.Box("", true);
        soluteMg = Forms.Box(Forms.Number(m.Weighings?.SoluteMg)); totalMg = Forms.Box(Forms.Number(m.Weighings?.TotalMg)); massEvidence = Forms.Box(m.Evidence, true);
        slope = Forms.Box(Forms.Number(m.CustomSlope)); intercept = Forms.Box(Forms.Number(m.CustomIntercept)); minimumMass = Forms.Box(Forms.Number(m.MinimumMass)); maximumMass = Forms.Box(Forms.Number(m.MaximumMass));
        // Only weighings saved with the title origin are treated as title-bound; manual ones are
        // compared against m.Weighings inside Mass instead.
        if (m.Weighings?.Origin == "first-ramp-title") titleWeighings = m.Weighings;

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = Forms.L("1 · Medio y temperatura", "1 · Medium and temperature"), Content = CommonConditions(c) });
        tabs.Items.Add(new TabItem { Header = Forms.L("2 · Revisión de puntos", "2 · Point review"), Content = PointReview() });
        tabs.Items.Add(new TabItem { Header = "3 · DOSY / ZenteTix", Content = MassModel(m) });
        // The requested step is clamped between the first and last wizard step constants and used
        // directly as the tab index.
        tabs.SelectedIndex = Math.Clamp(step, PrimeWizardStep.CommonConditions, PrimeWizardStep.MassModel);
        // Accept is handed over as the OK handler; Result is set only if it runs to the end
        // without throwing.
        Forms.Page(this, owner, Forms.L("Preparar DOSY / ZenteTix", "Prepare DOSY / ZenteTix"), tabs, Accept, 720);
    }

    /// <summary>The prepared options; null until OK.</summary>
    public PrimeMapOptions? Result { get; private set; }
    /// <summary>A derived copy of the study with a reviewed gradient calibration; set only when that calibration was applied.</summary>
    public PrimeStudy? CalibratedStudy { get; private set; }
    public InstrumentSettings Instrument { get; }

    /// <summary>
    /// Wraps tag/label pairs so the tag can be read back with Chosen; the item whose tag equals
    /// selected is chosen, or the first item when none matches (e.g. a gradient mode passed as null
    /// selects Gmax).
    /// </summary>
    static ComboBox Fill(ComboBox box, IEnumerable<(string? Tag, string Label)> items, string? selected)
    {
        var list = items.Select(i => new Forms.Labelled<string?>(i.Tag, i.Label)).ToArray();
        // list[0] needs at least one item; every caller here passes a non-empty list.
        box.ItemsSource = list; box.SelectedItem = list.FirstOrDefault(i => i.Item == selected) ?? list[0]; box.Margin = new Thickness(0, 1, 0, 6);
        return box;
    }

    /// <summary>
    /// Returns the selected tag, which is null both for the manual viscosity entry and for the «—»
    /// response basis.
    /// </summary>
    static string? Chosen(ComboBox box) => (box.SelectedItem as Forms.Labelled<string?>)?.Item;

    StackPanel CommonConditions(CalibrationSettings c)
    {
        var panel = new StackPanel { Margin = new Thickness(6) };
        // Detection results are only shown as text here; they do not set any control.
        var solvent = SolventViscosity.Detect(study); var probe = InstrumentConfiguration.Detect(study);
        panel.Children.Add(StudioUi.Text($"{Forms.L("Disolvente", "Solvent")}: {solvent.Header} → {solvent.CurveId ?? "?"}. {UiText.TranslateDisplay(solvent.Notice ?? "")}", 11, false));
        panel.Children.Add(StudioUi.Text($"{Forms.L("Sonda", "Probe")}: {probe.Label}. {UiText.TranslateDisplay(probe.Notice)}", 11, false));
        // A null-tagged manual entry is prepended so that choosing it yields ViscosityModel = null
        // in Calibration.
        Forms.Field(panel, Forms.L("Curva de viscosidad del disolvente", "Solvent viscosity curve"),
            Fill(viscosityModel, SolventViscosity.All.Select(v => ((string?)v.Id, $"{v.Name} · {v.MinimumK:G4}–{v.MaximumK:G4} K")).Prepend((null, Forms.L("Viscosidad medida (manual)", "Measured viscosity (manual)"))), c.ViscosityModel));
        Forms.Field(panel, Forms.L("η a T de adquisición, manual (Pa·s)", "η at acquired T, manual (Pa·s)"), viscosity);
        Forms.Field(panel, Forms.L("Tref fija de η (K, opcional)", "Fixed η Tref (K, optional)"), referenceK);
        Forms.Field(panel, Forms.L("Fuente de la η manual", "Source of the manual η"), viscosityEvidence);
        Forms.Field(panel, Forms.L("Nota de revisión (obligatoria si la curva no es la de la cabecera)", "Review note (required when the curve is not the header's)"), reviewNote);
        // Ticked only when the saved review was made for this same study fingerprint, so a review
        // recorded for another ramp appears unticked.
        viscosityReviewed.Content = Forms.L("He revisado la viscosidad para ESTA rampa", "I reviewed the viscosity for THIS ramp"); viscosityReviewed.IsChecked = c.ViscosityReviewed && c.ViscosityReviewFingerprint == study.Fingerprint;
        panel.Children.Add(viscosityReviewed);
        Forms.Field(panel, Forms.L("Temperatura de salida (K)", "Output temperature (K)"), targetK);
        correctTemperature.Content = Forms.L("Normalizar D a la temperatura de salida", "Normalise D to the output temperature"); correctTemperature.IsChecked = c.CorrectTemperature;
        panel.Children.Add(correctTemperature);
        Forms.Field(panel, Forms.L("Ley térmica", "Temperature law"), Fill(temperatureLaw, [("empirical-T-ratio", "Tsalida / Tadquirida"), ("stokes-einstein-viscosity", "Stokes–Einstein · η(T)")], c.TemperatureLaw));
        panel.Children.Add(Forms.Button(Forms.L("Comprobar medio", "Check medium"), (_, _) => Try(mediumPreview, () =>
        {
            // Resolves with the current, unsaved control values; any parse or resolution error is
            // shown in mediumPreview instead.
            var resolved = SolventViscosity.Resolve(study, Calibration());
            return string.Create(CultureInfo.InvariantCulture, $"η adq. {resolved.ViscosityAtAcquisitionPas:G6} Pa·s · η salida {resolved.ViscosityAtTargetPas:G6} Pa·s\n") + UiText.TranslateDisplay(resolved.ViscosityEvidence);
        })));
        panel.Children.Add(mediumPreview);
        Forms.Field(panel, Forms.L("Notas de la sonda", "Probe notes"), probeNotes);
        panel.Children.Add(StudioUi.Text(Forms.L("Calibración de gradiente (crea una copia derivada del estudio)", "Gradient calibration (creates a derived copy of the study)"), 13, true));
        // Tags are enum member names so Gradient can Enum.Parse them; with no preselection the
        // first entry (Gmax) is chosen.
        Forms.Field(panel, Forms.L("Método", "Method"), Fill(gradientMode, [(nameof(GradientCalibrationMode.GmaxRescale), "Gmax"), (nameof(GradientCalibrationMode.RectangularPgse), "PGSE rectangular"), (nameof(GradientCalibrationMode.KnownSolute), Forms.L("Soluto de D conocida", "Solute of known D"))], null));
        Forms.Field(panel, "Gmax", gmax); Forms.Field(panel, Forms.L("Gmax anterior", "Previous Gmax"), previousGmax);
        Forms.Field(panel, Forms.L("Unidad", "Unit"), Fill(gradientUnit, [("T/m", "T/m"), ("G/cm", "G/cm"), ("G/mm", "G/mm")], "T/m"));
        Forms.Field(panel, "δ (ms)", smallDelta); Forms.Field(panel, "Δ (ms)", bigDelta);
        Forms.Field(panel, Forms.L("Soluto: δ (ppm)", "Solute: δ (ppm)"), solutePpm); Forms.Field(panel, Forms.L("Soluto: semiancho (ppm)", "Solute: half-width (ppm)"), soluteWidth);
        Forms.Field(panel, Forms.L("Soluto: D (10⁻⁹ m²/s)", "Solute: D (10⁻⁹ m²/s)"), soluteD); Forms.Field(panel, Forms.L("Soluto: T de la D (K)", "Solute: T of the D (K)"), soluteK);
        Forms.Field(panel, Forms.L("Fuente y revisión (al menos 30 caracteres)", "Source and review (at least 30 characters)"), gradientEvidence);
        gradientReviewed.Content = Forms.L("He revisado secuencia, unidades y fuente", "I reviewed sequence, units and source"); panel.Children.Add(gradientReviewed);
        var row = new WrapPanel();
        row.Children.Add(Forms.Button(Forms.L("Previsualizar", "Preview"), (_, _) => Try(gradientPreview, () =>
        {
            // Builds a preview from the current fields without changing the study; an empty b list
            // makes Min throw inside Try, and that message is shown.
            var preview = InstrumentConfiguration.Preview(study, Gradient());
            return string.Create(CultureInfo.InvariantCulture, $"b: {study.BSi.Min():G4}–{study.BSi.Max():G4} → {preview.B.Min():G4}–{preview.B.Max():G4} s/m²\n") + preview.Record.Explanation;
        })));
        row.Children.Add(Forms.Button(Forms.L("Aplicar en una copia derivada", "Apply to a derived copy"), (_, _) => Try(gradientPreview, () =>
        {
            // Recomputes the preview from the current fields rather than reusing the one last
            // displayed, then applies it to produce a derived study.
            CalibratedStudy = InstrumentConfiguration.Apply(study, InstrumentConfiguration.Preview(study, Gradient()));
            Instrument.ProbeNotes = probeNotes.Text.Trim();
            // Closes the modal dialog through DialogResult; Accept does not run on this path, so
            // the caller recognises it by CalibratedStudy being set.
            DialogResult = true;
            return "";
        })));
        panel.Children.Add(row);
        panel.Children.Add(gradientPreview);
        return panel;
    }

    StackPanel PointReview()
    {
        var panel = new StackPanel { Margin = new Thickness(6) };
        panel.Children.Add(StudioUi.Text(Forms.L("Lea la ventana original de un patrón, revise sus puntos y elija la regla automática o confirme una selección manual de esta rampa.",
            "Read a standard's original window, review its points and choose the automatic rule or confirm a manual selection for this ramp."), 11, false));
        RefreshReferences();
        Forms.Field(panel, Forms.L("Patrones definidos", "Defined standards"), referenceList);
        var row = new WrapPanel();
        row.Children.Add(Forms.Button(Forms.L("Leer puntos originales", "Read original points"), async (_, _) =>
        {
            try
            {
                var region = SelectedReference();
                // Reuses the stored extraction window when there is one, otherwise the region's
                // own δ and half-width; a new PointSelection stands for the automatic rule.
                var spec = new ReferenceExtractionSpec { CenterPpm = region.Extraction?.CenterPpm ?? region.Ppm, HalfWidthPpm = region.Extraction?.HalfWidthPpm ?? region.HalfWidthPpm, PointSelection = new() };
                // The extraction runs off the UI thread; because the handler is async, its own
                // try/catch catches the failure instead of Try.
                var data = await Task.Run(() => RawReferenceExtraction.Inspect(study, spec));
                var proposal = ReferenceManualPointSelection.Propose(data);
                inspected = data;
                // Each row's tag is the experiment id as an invariant string, parsed back by
                // Confirm; the label shows b, S/N as intensity over noise, and the reason for
                // every point the proposal leaves out.
                var rows = data.Experiments.Select((e, i) => new Forms.Labelled<string?>(e.ToString(CultureInfo.InvariantCulture),
                    string.Create(CultureInfo.InvariantCulture, $"exp {e} · b {data.BSi[i]:G4} s/m² · S/N {data.Intensities[i] / data.Noise[i]:G3}") + (proposal.Used[i] ? "" : " · " + proposal.Reasons[i]))).ToArray();
                points.ItemsSource = rows;
                // The proposed points start out selected, so confirming without any change accepts
                // the proposal.
                foreach (var (item, used) in rows.Zip(proposal.Used)) if (used) points.SelectedItems.Add(item);
                // Describe receives a flag that is true when the interface language is English.
                pointReview.Text = ReferencePointSelectionReporting.Describe(proposal, UiText.Language == "en");
            }
            catch (Exception failure) { pointReview.Text = failure.Message; }
        }));
        row.Children.Add(Forms.Button(Forms.L("Usar la regla automática", "Use the automatic rule"), (_, _) => Try(pointReview, () =>
        {
            var region = SelectedReference();
            // Stores the region's current δ and half-width with a fresh automatic rule, dropping
            // any manual mask the region held before.
            return Store(region, new ReferenceExtractionSpec { CenterPpm = region.Ppm, HalfWidthPpm = region.HalfWidthPpm, PointSelection = new() });
        })));
        panel.Children.Add(row);
        Forms.Field(panel, Forms.L("Puntos (seleccionados = usados)", "Points (selected = used)"), points);
        Forms.Field(panel, Forms.L("Nota de la selección manual", "Manual selection note"), pointNote);
        panel.Children.Add(Forms.Button(Forms.L("Confirmar los puntos seleccionados", "Confirm the selected points"), (_, _) => Try(pointReview, () =>
        {
            // Confirm depends on a prior read, since the point ids and the window both come from
            // that data.
            var data = inspected ?? throw new InvalidOperationException(Forms.L("Lea primero los puntos originales.", "Read the original points first."));
            int[] chosen = [.. points.SelectedItems.Cast<Forms.Labelled<string?>>().Select(i => int.Parse(i.Item!, CultureInfo.InvariantCulture))];
            var evidence = ReferenceManualPointSelection.Assess(data, chosen, pointNote.Text.Trim());
            // A rejected assessment throws its own description, which Try shows, and nothing is
            // stored.
            if (!evidence.Accepted) throw new InvalidOperationException(evidence.Describe(UiText.Language));
            var mask = new ReferenceManualPointMask { SelectedExperimentIds = evidence.SelectedExperiments, Evidence = evidence, Note = pointNote.Text.Trim(), ConfirmedUtc = DateTimeOffset.UtcNow };
            // The stored window is the one the points were read with (data.Spec), not the region's
            // current δ.
            return Store(SelectedReference(), new ReferenceExtractionSpec { CenterPpm = data.Spec.CenterPpm, HalfWidthPpm = data.Spec.HalfWidthPpm, ManualSelection = mask }) + "\n" + evidence.Describe(UiText.Language);
        })));
        panel.Children.Add(pointReview);
        return panel;
    }

    /// <summary>
    /// Throws when nothing is selected; every caller runs inside a try, so the message is shown in
    /// the page.
    /// </summary>
    ReferenceRegion SelectedReference() => (referenceList.SelectedItem as Forms.Labelled<ReferenceRegion>)?.Item
        ?? throw new InvalidOperationException(Forms.L("Seleccione un patrón; añádalo antes con «Añadir referencia interna».", "Select a standard; add it first with “Add internal reference”."));

    void RefreshReferences()
    {
        var rows = references.Select(r => new Forms.Labelled<ReferenceRegion>(r, string.Create(CultureInfo.InvariantCulture, $"{r.Name} · δ {r.Ppm:F4} ± {r.HalfWidthPpm:G3} ppm · ")
            + (r.Extraction?.ManualSelection is not null ? Forms.L("selección manual confirmada", "confirmed manual selection") : r.Extraction?.PointSelection is not null ? Forms.L("regla automática", "automatic rule") : Forms.L("sin ventana original", "no original window"))
            + (r.Reviewed ? "" : Forms.L(" · sin confirmar", " · not confirmed")))).ToArray();
        referenceList.ItemsSource = rows;
        // Rebuilding the items resets the selection to the first standard; Store reselects the
        // replaced entry afterwards.
        if (rows.Length > 0) referenceList.SelectedIndex = 0;
    }

    /// <summary>Binds the window to the standard on this ramp; a confirmed standard is reviewed again so its extraction hash follows.</summary>
    string Store(ReferenceRegion region, ReferenceExtractionSpec spec)
    {
        // Works on a clone and swaps it into the list, so the region object from the list is never
        // mutated.
        var next = PrimeJson.Clone(region);
        // The window is bound to this ramp through SourceFingerprint, which is set on every store.
        next.Ppm = spec.CenterPpm; next.HalfWidthPpm = spec.HalfWidthPpm; next.Extraction = spec; next.SourceFingerprint = study.Fingerprint;
        // A confirmed standard is reviewed again with the current calibration so its hash matches
        // the new window; an unconfirmed one has its stale hash cleared.
        if (next.Reviewed) next = ReferenceEditing.Review(study, next, Calibration());
        else next.ExtractionReviewSha256 = null;
        // IndexOf locates the original region, which came from this list through
        // SelectedReference.
        references[references.IndexOf(region)] = next;
        RefreshReferences();
        referenceList.SelectedIndex = references.IndexOf(next);
        return Forms.L("Ventana guardada para el próximo cálculo: ", "Window kept for the next calculation: ") + next.Name;
    }

    StackPanel MassModel(MassSettings m)
    {
        var panel = new StackPanel { Margin = new Thickness(6) };
        // Tags are the values saved in MassSettings.Model; an unknown saved model falls back to
        // DOSY, the first entry.
        Forms.Field(panel, Forms.L("Modelo", "Model"), Fill(massModel, [("DOSY", "DOSY · D"), ("ps", "ZenteTix · PS"), ("ppg", "ZenteTix · PPG"), ("empirical", Forms.L("ZenteTix · empírica (concentración)", "ZenteTix · empirical (concentration)")), ("custom", Forms.L("ZenteTix · curva propia", "ZenteTix · custom curve"))], m.Model));
        Forms.Field(panel, Forms.L("Soluto (mg)", "Solute (mg)"), soluteMg);
        Forms.Field(panel, Forms.L("Soluto + disolvente (mg)", "Solute + solvent (mg)"), totalMg);
        panel.Children.Add(Forms.Button(Forms.L("Leer las pesadas del title del primer experimento", "Read the weighings from the first experiment's title"), (_, _) => Try(concentration, () =>
        {
            var read = ConcentrationPreparation.ReadFirstTitle(study);
            // A title without a readable pair leaves the boxes and titleWeighings as they were.
            if (read.Ratio is null) throw new InvalidOperationException(Forms.L("El title no contiene una pareja de pesadas legible.", "The title holds no readable pair of weighings."));
            // The boxes receive the read values, so Mass will later recognise them as still
            // title-bound.
            titleWeighings = read; soluteMg.Text = Forms.Number(read.SoluteMg); totalMg.Text = Forms.Number(read.TotalMg);
            return string.Create(CultureInfo.InvariantCulture, $"C = {read.Ratio:G8} mg/mg · {read.SourcePath}");
        })));
        panel.Children.Add(concentration);
        Forms.Field(panel, Forms.L("Base de respuesta de la señal", "Signal response basis"), Fill(responseBasis, [(null, "—"), ("unknown", "unknown"), ("number", "number"), ("mass", "mass"), ("mass_assumed", "mass_assumed")], m.ResponseBasis));
        // The checkbox maps onto a string convention, "reviewed-medium" when ticked and null
        // otherwise.
        reviewedMedium.Content = Forms.L("Reescalar con la η revisada del medio", "Rescale with the reviewed medium η"); reviewedMedium.IsChecked = m.ViscosityConvention == "reviewed-medium";
        panel.Children.Add(reviewedMedium);
        Forms.Field(panel, Forms.L("Curva propia: pendiente", "Custom curve: slope"), slope); Forms.Field(panel, Forms.L("Curva propia: ordenada", "Custom curve: intercept"), intercept);
        Forms.Field(panel, Forms.L("Masa mínima (Da)", "Minimum mass (Da)"), minimumMass); Forms.Field(panel, Forms.L("Masa máxima (Da)", "Maximum mass (Da)"), maximumMass);
        Forms.Field(panel, Forms.L("Evidencia de la calibración molecular (al menos 10 caracteres)", "Molecular calibration evidence (at least 10 characters)"), massEvidence);
        applicability.Content = Forms.L("Confirmo que la calibración es aplicable a esta muestra (Mw aparente)", "I confirm the calibration applies to this sample (apparent Mw)"); applicability.IsChecked = m.ApplicabilityReviewed;
        panel.Children.Add(applicability);
        return panel;
    }

    CalibrationSettings Calibration()
    {
        // Built from the saved calibration each time, so fields that this page does not edit keep
        // their saved values.
        var c = PrimeJson.Clone(options.Calibration);
        c.References = [.. references.Select(PrimeJson.Clone)];
        c.ViscosityModel = Chosen(viscosityModel)!;
        c.ViscosityReferenceTemperatureK = Forms.OptionalNumber(referenceK);
        // With the manual entry, η and its source come from the boxes; with a curve that is ticked
        // as reviewed, the curve's own source replaces the evidence, and with an unticked curve
        // the saved evidence stays.
        if (c.ViscosityModel is null) { c.ViscosityAtAcquisitionPas = Dialogs.Number(viscosity.Text); c.ViscosityEvidence = viscosityEvidence.Text.Trim(); }
        else if (viscosityReviewed.IsChecked == true) c.ViscosityEvidence = SolventViscosity.Get(c.ViscosityModel).Source;
        // An empty note is stored as null rather than as an empty string.
        c.ViscosityReviewNote = reviewNote.Text.Trim() is { Length: > 0 } note ? note : null!;
        c.ViscosityReviewed = viscosityReviewed.IsChecked == true;
        c.ViscosityReviewFingerprint = c.ViscosityReviewed ? study.Fingerprint : null!;
        c.TargetTemperatureK = Dialogs.Number(targetK.Text);
        c.CorrectTemperature = correctTemperature.IsChecked == true;
        c.TemperatureLaw = Chosen(temperatureLaw)!;
        return c;
    }

    /// <summary>
    /// The solute δ and D are optional and become 0 when left empty; the other numeric boxes go
    /// through Dialogs.Number.
    /// </summary>
    GradientCalibrationRequest Gradient() => new()
    {
        Mode = Enum.Parse<GradientCalibrationMode>(Chosen(gradientMode)!), Gmax = Dialogs.Number(gmax.Text), PreviousGmax = Dialogs.Number(previousGmax.Text),
        GradientUnit = Chosen(gradientUnit)!, SmallDeltaMs = Dialogs.Number(smallDelta.Text), DeltaMs = Dialogs.Number(bigDelta.Text),
        Ppm = Forms.OptionalNumber(solutePpm) ?? 0, HalfWidthPpm = Dialogs.Number(soluteWidth.Text), ExpectedD = Forms.OptionalNumber(soluteD) ?? 0,
        ReferenceTemperatureK = Dialogs.Number(soluteK.Text), Evidence = gradientEvidence.Text.Trim(), Reviewed = gradientReviewed.IsChecked == true
    };

    MassSettings Mass()
    {
        var m = PrimeJson.Clone(options.Mass);
        m.Model = Chosen(massModel)!;
        // Empty boxes give null, which matters for the comparisons that follow.
        double? solute = Forms.OptionalNumber(soluteMg), total = Forms.OptionalNumber(totalMg);
        // Weighings read from the title stay bound to it only while the boxes still hold its values; edited ones are manual
        // input. Untouched weighings (and a directly entered C) are kept as they were.
        ConcentrationPreparation? weighings = titleWeighings is { } read && read.SoluteMg == solute && read.TotalMg == total ? PrimeJson.Clone(read)
            : (solute, total) != (m.Weighings?.SoluteMg, m.Weighings?.TotalMg) ? new ConcentrationPreparation { SoluteMg = solute, TotalMg = total, Origin = "manual-weighings" } : null;
        // The ratio is replaced only together with new weighings, and a weighing pair that yields
        // no ratio stores 0.
        if (weighings is not null) { m.Weighings = weighings; m.ConcentrationMassRatio = weighings.Ratio ?? 0; }
        m.ResponseBasis = Chosen(responseBasis);
        m.ViscosityConvention = reviewedMedium.IsChecked == true ? "reviewed-medium" : null;
        m.CustomSlope = Dialogs.Number(slope.Text); m.CustomIntercept = Dialogs.Number(intercept.Text);
        m.MinimumMass = Dialogs.Number(minimumMass.Text); m.MaximumMass = Dialogs.Number(maximumMass.Text);
        m.Evidence = massEvidence.Text.Trim(); m.ApplicabilityReviewed = applicability.IsChecked == true;
        return m;
    }

    bool Accept()
    {
        // Edits a clone, so an exception in any check below leaves Result and the options
        // untouched.
        var next = PrimeJson.Clone(options);
        next.Calibration = Calibration();
        next.Mass = Mass();
        // The order matters: concentration and viscosity are checked against the study before the
        // options validate themselves.
        ConcentrationPreparation.Require(next.Mass, study);
        SolventViscosity.Resolve(study, next.Calibration);
        next.Validate();
        // Probe notes are written only after every check has passed.
        Instrument.ProbeNotes = probeNotes.Text.Trim();
        Result = next;
        return true;
    }

    /// <summary>
    /// Runs an action for a page button and shows its returned text, or the exception message when
    /// it throws.
    /// </summary>
    static void Try(TextBlock target, Func<string> action)
    {
        try { target.Text = action(); }
        catch (Exception failure) { target.Text = failure.Message; }
    }
}
