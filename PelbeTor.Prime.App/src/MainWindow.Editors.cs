/*
 * Adds the solver, support, averaging, calibration and acquisition tools to the main window at run
 * time: each initializer places a control in an existing panel and wires its click to a handler.
 * The handlers read the current options and the open session, run long work through Work with a
 * cancellation token, and write results back into session, apiGridDraft or the options before
 * refreshing the display. Most handlers return at once while busy is set or no study is open.
 * RefreshResultScope both fills the scope line and sets which of these tools are enabled, so it
 * has to run again after the busy state, the study or the map changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>Solver editors, visual threshold, result scope and Bruker folder review, all-ramps average and family calibration.</summary>
public partial class MainWindow
{
    /// <summary>
    /// The Name values are registered in the initializers, so FindName can reach these buttons by
    /// name.
    /// </summary>
    readonly Button familyMapButton = new() { Name = "FamilyMapCalibration" }, bruker2rrButton = new() { Name = "ReviewBrukerFolder" }, probeLibraryButton = new() { Name = "ApplyProbeLibrary" };
    /// <summary>
    /// Built in the current language through BatchL, so InitializeResultScope takes it out of
    /// automatic localization.
    /// </summary>
    readonly TextBlock resultScope = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };

    /// <summary>
    /// Shared spacing for every tool button added beside an existing control.
    /// </summary>
    static void Tool(Button button) { button.Margin = new Thickness(0, 4, 4, 0); button.Padding = new Thickness(6, 2, 6, 2); }

    // ---- Visual threshold ----
    /// <summary>The plot starts at the slider's value, so the label, the slider and the drawn cut agree before the first move.</summary>
    void InitializeVisualThreshold()
    {
        // Single throws unless the label's parent panel holds exactly one Slider.
        var slider = ((Panel)ThresholdLabel.Parent).Children.OfType<Slider>().Single();
        Plot.Threshold = slider.Value;
        // P1 shows the fraction as a percentage with one decimal in the UI culture, so a slider
        // value of 0.125 reads as 12.5 percent.
        ThresholdLabel.Text = BatchL("Umbral visual", "Visual threshold") + " · " + slider.Value.ToString("P1", UiText.Culture);
    }

    // ---- Method list, grid recipe and assistant review ----
    DiffusionAlgorithmDescriptor? SelectedAlgorithm => DiffusionAlgorithmCatalogue.All.FirstOrDefault(IsSelectedMethod);

    /// <summary>Every catalogue method is offered; the grid button edits the explicit grid's 1-D recipe; the review button asks the assistant about the chosen method.</summary>
    void InitializeDiffusionAlgorithms()
    {
        // Entries are added only when no existing item carries the same Id in its Tag, so no
        // duplicates appear if items were already declared; every existing Tag must be a string or
        // the cast throws.
        foreach (var entry in DiffusionAlgorithmCatalogue.All)
            if (!Method.Items.Cast<ComboBoxItem>().Any(i => (string)i.Tag == entry.Id)) Method.Items.Add(new ComboBoxItem { Tag = entry.Id, Content = entry.Label(UiText.Language) });
        gridParametersButton.Content = "Parámetros de la rejilla…";
        neuralReviewButton.Content = "Revisión con el asistente…";
        foreach (var button in new[] { gridParametersButton, neuralReviewButton })
        {
            // RegisterName throws if the name is already registered in the window's scope, so this
            // initializer can run only once.
            RegisterName(button.Name, button); Tool(button);
            ((Panel)Method.Parent).Children.Add(button);
        }
        gridParametersButton.Click += (_, _) => Safe(EditGridRecipe);
        neuralReviewButton.Click += async (_, _) => await AskAssistantAsync(BatchL(
            "Revise si el método y los parámetros elegidos son adecuados para este estudio y qué debo comprobar antes de calcular.",
            "Review whether the chosen method and settings suit this study and what I should check before calculating."));
        // The grid button is usable only for catalogue entries that define a GridMethod.
        Method.SelectionChanged += (_, _) => gridParametersButton.IsEnabled = SelectedAlgorithm?.GridMethod is not null;
        // It starts disabled and is updated only when the selection changes.
        gridParametersButton.IsEnabled = false;
    }

    /// <summary>The explicit grid's recipe as JSON; its D range always follows the map's and its method the chosen entry.</summary>
    void EditGridRecipe()
    {
        // With no selection or a method without a grid, the exception carries the message to the
        // caller and nothing is edited.
        var method = SelectedAlgorithm?.GridMethod ?? throw new InvalidOperationException(BatchL("Elija un método de rejilla explícita.", "Choose an explicit-grid method."));
        // A clone is edited, so the stored draft stays untouched until the edited recipe has
        // passed validation below.
        var draft = apiGridDraft is null ? DistributionAnalysis.Defaults() : PrimeJson.Clone(apiGridDraft);
        // The method is set before NumericalSettings so the derived settings match that method.
        draft.InversionMethod = method;
        draft = DiffusionAlgorithmCatalogue.NumericalSettings(draft);
        var edited = Dialogs.Json(this, BatchL("Rejilla explícita · receta 1D", "Explicit grid · 1-D recipe"), draft, BatchL(
            "Receta de inversión 1D aplicada a cada columna. El rango D lo fija el mapa (D mín./máx.); aquí se eligen GridSize, GridSpacing (log | linear), iteraciones, TrainTerminationFactor y regularización.",
            "1-D inversion recipe applied to every column. The map fixes the D range (D min/max); choose GridSize, GridSpacing (log | linear), iterations, TrainTerminationFactor and regularisation here."));
        // Null means the dialog was cancelled; the previous recipe is kept.
        if (edited is null) return;
        // The method is forced again, so a change typed into the JSON cannot replace the selected
        // entry.
        edited.InversionMethod = method;
        var recipe = DiffusionAlgorithmCatalogue.NumericalSettings(edited);
        // If validation throws, apiGridDraft still holds the previous recipe.
        InversionSettings.Validate(recipe);
        apiGridDraft = recipe;
        UpdateAlgorithmRecipeInfo();
        Status.Text = BatchL("Receta de la rejilla guardada para el próximo cálculo.", "Grid recipe kept for the next calculation.");
    }

    /// <summary>The signed v2.2 editor sits under the MF protocol list and shows only for that protocol.</summary>
    void InitializeMfProtocols()
    {
        var panel = (Panel)MfProtocol.Parent;
        // Places the editor directly after the protocol list in the same panel.
        panel.Children.Insert(panel.Children.IndexOf(MfProtocol) + 1, mfV22Editor);
        mfV22Editor.Width = MfProtocol.Width;
        // The snapshot is restored before the handlers below are attached, so restoring raises no
        // recipe refresh.
        mfV22Editor.Restore(mfV22OptionSnapshot);
        // These are routed handlers, so text changes and clicks from any child of the editor
        // refresh the recipe summary.
        mfV22Editor.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => UpdateAlgorithmRecipeInfo()));
        mfV22Editor.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => UpdateAlgorithmRecipeInfo()));
        // The last protocol is selected first; RefreshMfProtocolControls then shows or hides the
        // editor for that selection.
        SelectMfProtocol(lastMfProtocolId);
        RefreshMfProtocolControls();
    }

    /// <summary>The automatic D-axis choice, its review and proposal lines, and the preview of the D support of the detected signals.</summary>
    void InitializeAutomaticSupport()
    {
        automaticSupportPreview.Content = "Vista previa del soporte D…";
        automaticSupportPreview.HorizontalAlignment = HorizontalAlignment.Left;
        automaticSupportChoice.Control.Click += (_, _) => UpdateAlgorithmRecipeInfo();
        automaticSupportPreview.Click += async (_, _) => await PreviewSupportAsync();
        var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 4), Children = { automaticSupportChoice.Control, automaticSupportReview, automaticSupportProposal, automaticSupportPreview } };
        // The panel goes directly under SupportPreflight in the inspector.
        InspectorPanel.Children.Insert(InspectorPanel.Children.IndexOf(SupportPreflight) + 1, panel);
        RefreshAutomaticSupportDisplay();
    }

    /// <summary>
    /// Linear (Stejskal–Tanner) diagnostic of whether the D range covers the strongest detected signals in the ppm range;
    /// the user may bind the proposal to the support review of the next calculation.
    /// </summary>
    async Task PreviewSupportAsync()
    {
        // Returns silently while busy or with no study.
        if (busy || session.Study is null) return;
        PrimeMapOptions options; double half;
        // Bad options or an unparsable half width are reported in the status line, and no work
        // starts.
        try { options = ReadOptions(true); half = Dialogs.Number(HalfWidth.Text); }
        catch (Exception failure) { Status.Text = failure.Message; return; }
        SampleDiffusionSupportProposal? proposal = null;
        await Work(BatchL("Revisando el soporte D de las señales detectadas…", "Reviewing the D support of the detected signals…"), async (ct, _) =>
        {
            var study = Study;
            // Keeps peaks inside the solver's ppm range (bounds included), takes the 24 with the
            // highest SNR, then orders them by ppm descending. With 30 peaks in range, only the 24
            // strongest are kept, and they are listed from high to low ppm.
            var strongest = peaks.Where(p => p.Ppm >= options.Solver.MinimumPpm && p.Ppm <= options.Solver.MaximumPpm).OrderByDescending(p => p.Snr).Take(24).OrderByDescending(p => p.Ppm).ToArray();
            if (strongest.Length == 0) throw new InvalidOperationException(BatchL("Detecte máximos dentro del rango ppm primero.", "Detect maxima inside the ppm range first."));
            // One decay is extracted per kept peak at the given half width, in the same order as
            // the ppm list passed below.
            double[][] signals = [.. strongest.Select(p => Signals.Extract(study, p.Ppm, half))];
            // The diagnostic runs on the thread pool with the same token, so cancelling stops it
            // as well.
            proposal = await Task.Run(() => SampleDiffusionLinearDiagnostic.Suggest(study.BSi, signals, options.Solver.MinimumD, options.Solver.MaximumD, [.. strongest.Select(p => p.Ppm)], ct), ct);
        }, false);
        // Stays null if the work body ended before the assignment, for example on an error or a
        // cancellation.
        if (proposal is null) return;
        // Each signal line shows its ppm, status, linear D and R², with a dash where the
        // diagnostic gives no value.
        string text = UiText.TranslateDisplay(proposal.Notice) + "\n" + BatchL("Estado: ", "Status: ") + proposal.Status
            + (proposal.SuggestedMinimumD is { } low && proposal.SuggestedMaximumD is { } high ? $"\n{BatchL("Rango sugerido", "Suggested range")}: {low:G4}–{high:G4} ×10⁻⁹ m²/s" : "")
            + "\n\n" + string.Join("\n", proposal.Signals.Select(s => $"δ {s.Ppm:F4} · {s.Status} · D {s.LinearD?.ToString("G4") ?? "—"} · R² {s.RSquared?.ToString("F4") ?? "—"}"))
            + "\n\n" + BatchL("¿Ligar esta propuesta a la revisión previa de soporte del próximo cálculo?", "Bind this proposal to the support review of the next calculation?");
        // Only a Yes answer binds the proposal; any other answer leaves the options unchanged.
        if (Dialogs.Message(this, text, BatchL("Soporte D · vista previa", "D support · preview"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Replaces the whole support policy with one that carries only this proposal.
        options.Solver.SupportPolicy = new InversionSupportPolicy { Proposal = proposal };
        UpdateEditableOptions(options, BatchL("Propuesta de soporte ligada a la revisión previa del próximo cálculo.", "Support proposal bound to the review of the next calculation."));
    }

    // ---- All-ramps average ----
    void InitializeRampMapAverage()
    {
        allRampsAverage.Content = "Promedio de todas las rampas…";
        RegisterName(allRampsAverage.Name, allRampsAverage); Tool(allRampsAverage);
        MapActionsPanel.Children.Add(allRampsAverage);
        allRampsAverage.Click += async (_, _) => await CalculateAllRampsAverageAsync();
    }

    /// <summary>
    /// One map per complete ramp of the acquisition folder, calculated with the current configuration after the user
    /// confirms the review, then their mean on the shared axis, frozen in the results folder and bound to this sample.
    /// </summary>
    async Task CalculateAllRampsAverageAsync()
    {
        if (busy) return;
        // Needs a non-synthetic study whose acquisition folder still exists on disk.
        if (session.Study is not { } study || study.Synthetic || !Directory.Exists(study.Root))
        { Status.Text = BatchL("El promedio necesita una adquisición Bruker real con varias rampas.", "The average needs a real Bruker acquisition with several ramps."); return; }
        PrimeMapOptions options; string[] ramps;
        try
        {
            options = ReadOptions(true);
            // Each discovered ramp is represented by its Experiments text, which the confirmation
            // dialog lists as well.
            ramps = [.. PrimeBatch.Discover(study.Root, study.SourceProcessNumber).Select(r => r.Experiments)];
            // Throws inside the try, so the message goes to the status line.
            if (ramps.Length < 2) throw new InvalidOperationException(BatchL("La carpeta sólo tiene una rampa completa.", "The folder holds only one complete ramp."));
            // A declined configuration review ends the run without a message.
            if (!ReviewScientificConfigurationBeforeCalculation(options)) return;
        }
        catch (Exception failure) { Status.Text = failure.Message; return; }
        if (Dialogs.Message(this, BatchL("Se calculará un mapa por rampa con la configuración actual y se promediarán:\n", "One map per ramp will be calculated with the current configuration and averaged:\n")
                + string.Join("\n", ramps) + BatchL("\n\n¿Ha revisado las rampas, las regiones de referencia y las calibraciones?", "\n\nHave you reviewed the ramps, reference regions and calibrations?"),
                BatchL("Promedio de todas las rampas", "All-ramps average"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Average2D? average = null; string folder = "";
        await Work(BatchL("Calculando el mapa de cada rampa…", "Calculating every ramp's map…"), async (ct, p) =>
        {
            var sources = new List<RampMapSource>();
            // Ramps are calculated one after another, and progress is 1-based, for example "Ramp
            // 2/3 · exp. …".
            foreach (var (ramp, k) in ramps.Select((r, k) => (r, k)))
            {
                p.Report($"{BatchL("Rampa", "Ramp")} {k + 1}/{ramps.Length} · exp. {ramp}");
                sources.Add(await PrimeRampMapBatch.CalculateAsync(study, options, ramp, true, p, ct));
            }
            // Averages the per-ramp maps gathered above.
            var mean = RampMapAverage.Calculate(sources);
            string key = PrimeRampMeanReport.SampleKey(study);
            // The folder name uses the first 12 characters of the sample key plus a UTC timestamp,
            // so the key must be at least 12 characters long.
            folder = Path.Combine(resultsRoot, "Promedios de rampas", $"{key[..12]} {DateTime.UtcNow:yyyyMMdd-HHmmss}");
            // The folder is created and the JSON is written off the UI thread.
            await Task.Run(async () => { Directory.CreateDirectory(folder); await PrimeJson.SaveAsync(Path.Combine(folder, ReportMapFigures.AverageFile), mean, ct); }, ct);
            // Keyed by sample, so a later average of the same sample replaces the recorded folder.
            session.CapturedAverageReports[key] = folder;
            average = mean;
        }, false);
        // Null unless the work completed; nothing is marked for recovery in that case.
        if (average is null) return;
        MarkRecoveryDirty();
        // Sums column i over every grid row for each axis point. A grid [[1,2],[3,4]] gives the
        // profile [4,6].
        double[] profile = [.. average.Axis.Select((_, i) => average.Grid.Sum(row => row[i]))];
        // Array.IndexOf returns the first maximum, so on a tie the lower axis index wins.
        int top = Array.IndexOf(profile, profile.Max());
        // The unit shown follows the axis mode: 10⁻⁹ m²/s for DOSY, Da otherwise.
        Dialogs.Text(this, BatchL("Promedio de todas las rampas", "All-ramps average"), string.Join("\n", [
            $"{average.SourceSnapshots.Length} {BatchL("rampas, peso 1/n cada una", "ramps, weight 1/n each")} · {average.AxisMode} · {BatchL("clave", "key")} {average.CompatibilityKey[..12]}",
            .. average.SourceSnapshots.Select(s => $"exp. {s.Id} · {s.Map.SolverStatus} · {BatchL("residuo", "residual")} {s.Map.RelativeResidual:P2}"),
            $"{BatchL("Máximo de la proyección media", "Maximum of the mean projection")}: {average.Axis[top]:G5} {(average.AxisMode == "DOSY" ? "×10⁻⁹ m²/s" : "Da")}",
            BatchL("Promedio congelado en ", "Average frozen in ") + folder,
            BatchL("Media explícita de mapas compatibles; no remuestrea ni reescala, y no valida especies.", "Explicit mean of compatible maps; nothing is resampled or rescaled, and no species is validated.")]));
    }

    // ---- Family map calibration ----
    void InitializeFamilyMapCalibration()
    {
        familyMapButton.Content = "Calibración del mapa por familia…";
        RegisterName(familyMapButton.Name, familyMapButton); Tool(familyMapButton);
        MapActionsPanel.Children.Add(familyMapButton);
        familyMapButton.Click += (_, _) => Safe(CalibrateFamilyMap);
    }

    /// <summary>A reviewed log10 M = a + s·log10 D law for one family, kept as a separate revision of the accepted DOSY map, with the bands it maps.</summary>
    void CalibrateFamilyMap()
    {
        // Needs an accepted map whose mass model is DOSY.
        var map = session.Map ?? throw new InvalidOperationException(BatchL("Calcule el mapa primero.", "Calculate the map first."));
        if (map.Options.Mass.Model != "DOSY") throw new InvalidOperationException(BatchL("La calibración por familia se revisa sobre el mapa DOSY (eje D).", "The family calibration is reviewed on the DOSY map (D axis)."));
        var f = Dialogs.Fields(this, BatchL("Calibración del mapa por familia", "Family map calibration"),
            BatchL("log10 M = a + s·log10 D, con D en 10⁻⁹ m²/s. Se guarda como revisión aparte; el mapa aceptado no cambia.", "log10 M = a + s·log10 D, D in 10⁻⁹ m²/s. It is kept as a separate revision; the accepted map is not changed."),
            ("family", BatchL("Familia (p. ej. poliestireno lineal en CDCl3)", "Family (e.g. linear polystyrene in CDCl3)"), ""), ("slope", BatchL("Pendiente s", "Slope s"), ""),
            ("intercept", BatchL("Ordenada a", "Intercept a"), ""), ("min", BatchL("M mínima del dominio (Da)", "Lowest M of the domain (Da)"), ""),
            ("max", BatchL("M máxima del dominio (Da)", "Highest M of the domain (Da)"), ""), ("evidence", BatchL("Evidencia (patrones, fuente, condiciones)", "Evidence (standards, source, conditions)"), ""));
        // Null means the dialog was cancelled; no revision is added.
        if (f is null) return;
        // The revision is tied to the study's fingerprint and to a fingerprint of the map's raw
        // data. An unparsable number throws before the session changes.
        var revision = new FamilyMapCalibrationRevision
        {
            Id = Guid.NewGuid(), CreatedUtc = DateTimeOffset.UtcNow, Family = f["family"], StudyFingerprint = Study.Fingerprint, SourceFingerprint = FamilyMapCalibration.SourceFingerprint(map.Raw),
            Slope = Dialogs.Number(f["slope"]), Intercept = Dialogs.Number(f["intercept"]), MinimumMassDa = Dialogs.Number(f["min"]), MaximumMassDa = Dialogs.Number(f["max"]), Evidence = f["evidence"]
        };
        // Builds a new list from the existing revisions (none if null) plus the new one, and
        // validates it before it replaces the session's list.
        List<FamilyMapCalibrationRevision> revisions = [.. session.FamilyMapRevisions ?? [], revision];
        FamilyMapCalibration.ValidateCollection(revisions);
        session.FamilyMapRevisions = revisions;
        MarkRecoveryDirty();
        // Maps each projection band's centre D through log10 M = a + s·log10 D. With a = 5, s = −2
        // and D = 10, log10 M = 3, so M = 1000 Da. The band is flagged when M falls outside [min,
        // max].
        var bands = (map.Projection?.Bands ?? []).Select(b =>
        {
            double m = Math.Pow(10, revision.Intercept + revision.Slope * Math.Log10(b.Center));
            return $"{b.Id}: D {b.Center:G4} → M {m:G4} Da" + (m < revision.MinimumMassDa || m > revision.MaximumMassDa ? BatchL(" (fuera del dominio)", " (outside the domain)") : "");
        });
        Dialogs.Text(this, BatchL("Calibración del mapa por familia", "Family map calibration"), FamilyMapCalibration.Describe(revision, UiText.Language) + "\n\n" + string.Join("\n", bands));
        Status.Text = BatchL("Revisión por familia añadida; el mapa aceptado no cambia.", "Family revision added; the accepted map is not changed.");
    }

    // ---- Result scope and Bruker folder review ----
    void InitializeResultScope()
    {
        DesktopUiLocalization.SetSkip(resultScope, true);
        WorkspaceBar.Children.Add(resultScope);
        RefreshResultScope();
    }

    /// <summary>What the shown result covers: study, ramp, origin, and the map's method, representation and axis.</summary>
    void RefreshResultScope()
    {
        // The family calibration needs a DOSY map, and the average needs a real study folder; both
        // tools stay disabled while busy.
        familyMapButton.IsEnabled = !busy && session.Map is { Options.Mass.Model: "DOSY" };
        allRampsAverage.IsEnabled = !busy && session.Study is { Synthetic: false } s0 && Directory.Exists(s0.Root);
        // With no study, or a study with no rows, only the placeholder scope is shown.
        if (session.Study is not { Rows.Length: > 0 } s) { resultScope.Text = BatchL("Alcance: sin estudio abierto.", "Scope: no study open."); return; }
        // A map whose study fingerprint differs from the open study is described as belonging to
        // another revision rather than by its method.
        string map = session.Map is not { } m ? BatchL("sin mapa", "no map")
            : m.StudyFingerprint != s.Fingerprint ? BatchL("mapa de otra revisión de la adquisición", "map of another revision of the acquisition")
            : $"{CurrentMapAlgorithmLabel} · {m.Representation} · {m.Options.Mass.Model}";
        resultScope.Text = BatchL("Alcance: ", "Scope: ") + $"{s.Name} · {PrimeRampMeanReport.RampDisplayLabel(s, UiText.Language)}"
            + (s.Synthetic ? BatchL(" · sintético", " · synthetic") : "") + (s.Alignment is null ? "" : BatchL(" · copia alineada", " · aligned copy")) + " · " + map;
    }

    /// <summary>The acquisition tools under the technique: the Bruker folder review and the probe-library calibration.</summary>
    void InitializeBruker2rr()
    {
        bruker2rrButton.Content = "Revisar carpeta Bruker (1D / 2D 2rr)…";
        probeLibraryButton.Content = "Calibración de la biblioteca de sondas…";
        // Both buttons are inserted at the same index, so the Bruker review ends up directly under
        // Technique and the probe library just below it.
        int at = ExplorerPanel.Children.IndexOf(Technique) + 1;
        ExplorerPanel.Children.Insert(at, probeLibraryButton); ExplorerPanel.Children.Insert(at, bruker2rrButton);
        bruker2rrButton.Margin = new Thickness(0, 0, 0, 2); probeLibraryButton.Margin = new Thickness(0, 0, 0, 6);
        bruker2rrButton.Click += (_, _) => Safe(ReviewBrukerFolder);
        probeLibraryButton.Click += async (_, _) => await ApplyProbeLibraryAsync();
        // These buttons are added after the window's localization pass, so they are localized
        // here.
        DesktopUiLocalization.Apply(bruker2rrButton, UiText.Language); DesktopUiLocalization.Apply(probeLibraryButton, UiText.Language);
    }

    /// <summary>Applies a reviewed profile of the synchronised probe library: a derived acquisition revision with its b axis recalculated, which becomes the open study.</summary>
    async Task ApplyProbeLibraryAsync()
    {
        if (busy || session.Study is not { } study) return;
        var library = ProbeLibraryRuntime.Shared;
        // With no profiles, the library status is shown and nothing is applied.
        if (library.Profiles.Count == 0) { Dialogs.Message(this, library.Status, BatchL("Biblioteca de sondas", "Probe library")); return; }
        var f = Dialogs.Fields(this, BatchL("Biblioteca de sondas", "Probe library"), library.Status + "\n" + string.Join("\n", library.Profiles.Select((p, i) =>
                $"{i + 1} · {p.Name} · {p.ProbeHeader} · {p.PulseProgram} · {p.GradientShape} · {p.Nucleus} · Gmax {p.GmaxTeslaPerMeter:G4} T/m")),
            ("profile", BatchL("Perfil (número)", "Profile (number)"), "1"),
            ("evidence", BatchL("Revisión de la aplicación (≥ 20 caracteres: sonda, secuencia y tiempos comprobados)", "Application review (≥ 20 characters: probe, sequence and timings checked)"), ""));
        // The profile number is 1-based. A cancel or an out-of-range or non-numeric entry ends the
        // method silently.
        if (f is null || !int.TryParse(f["profile"], out int k) || k < 1 || k > library.Profiles.Count) return;
        var profile = library.Profiles[k - 1];
        // Declining the recovery replacement leaves the current study open.
        if (!await ConfirmRecoveryReplacementAsync()) return;
        // Apply runs on the thread pool, and its derived study replaces the open one through
        // SetStudy.
        await Work(BatchL("Aplicando la biblioteca de sondas a una revisión derivada…", "Applying the probe library to a derived revision…"), async (ct, _) =>
            SetStudy(await Task.Run(() => ProbeLibraryCalibration.Apply(study, profile, f["evidence"], ct), ct)));
    }

    /// <summary>Lists each experiment of a folder as importable 1D or refused 2D (ser, acqu2s, 2rr), and the complete ramps of the 1D ones; reads only.</summary>
    void ReviewBrukerFolder()
    {
        var dialog = new OpenFolderDialog { Title = BatchL("Carpeta Bruker a revisar", "Bruker folder to review") };
        if (Dialogs.Show(dialog, this) != true) return;
        // Only reads the chosen folder; nothing is imported or opened.
        var experiments = new BrukerSpectrumService().Discover(dialog.FolderName);
        var oneD = new List<NumericExperimentInfo>(); var lines = new List<string>();
        foreach (var e in experiments)
        {
            // Each experiment is checked on its own. If the guard passes, it is listed as 1D with
            // its gradient in invariant format. An InvalidDataException lists it with the
            // translated reason, while other exceptions end the review.
            try { Bruker2DImportGuard.RequireOneDimensionalSeries(dialog.FolderName, [e.Number], 1); oneD.Add(e); lines.Add($"{e.Number} · 1D · {e.PulseProgram} · {e.GradientPercent?.ToString("G4", CultureInfo.InvariantCulture) ?? "—"} %"); }
            catch (InvalidDataException refused) { lines.Add($"{e.Number} · {UiText.TranslateDisplay(refused.Message)}"); }
        }
        // Only the accepted 1D experiments are split into ramps, and incomplete ramps are dropped.
        // Each ramp reads as first:last (count), for example "10:25 (16)".
        var ramps = RampDetector.Split(oneD).Where(RampDetector.IsComplete).Select(r => $"{r[0].Number}:{r[^1].Number} ({r.Count})").ToArray();
        Dialogs.Text(this, BatchL("Carpeta Bruker", "Bruker folder"), string.Join("\n", [
            dialog.FolderName, .. lines, "",
            BatchL("Rampas 1D completas: ", "Complete 1D ramps: ") + (ramps.Length == 0 ? "—" : string.Join(", ", ramps)),
            BatchL("Un 2rr es un DOSY 2D ya procesado por TopSpin: Prime no lo reinvierte. Importe la serie de experimentos 1D de la rampa.",
                "A 2rr is a 2D DOSY already processed by TopSpin: Prime does not re-invert it. Import the ramp's series of 1D experiments.")]));
    }
}

/// <summary>Selector of the automatic D support: on keeps (or starts) the planner options, off fixes the D axis.</summary>
internal sealed class PrimeAutomaticSupportChoice
{
    public CheckBox Control { get; } = new()
    {
        Content = "Ampliar el eje D automáticamente", Margin = new Thickness(0, 2, 0, 2),
        ToolTip = "edge-widening-v1: amplía el extremo del eje D donde se acumula señal; los límites y las rondas se editan en Parámetros avanzados."
    };

    /// <summary>
    /// Checked exactly when planner options exist.
    /// </summary>
    public void Restore(AdaptiveDiffusionSupportOptions? options) => Control.IsChecked = options is not null;

    /// <summary>
    /// When checked, keeps the current options or starts from new defaults; when unchecked, returns
    /// null, so the current options are discarded.
    /// </summary>
    public AdaptiveDiffusionSupportOptions? Read(AdaptiveDiffusionSupportOptions? current) => Control.IsChecked == true ? current ?? new AdaptiveDiffusionSupportOptions() : null;
}
