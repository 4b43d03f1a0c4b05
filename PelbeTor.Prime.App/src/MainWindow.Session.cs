/*
 * Builds the studio window and runs the life of a study session: showing the demo, importing a
 * Bruker ramp, opening a project or batch document, and saving. Work wraps every long operation.
 * It sets busy, disables the panels, takes a recovery snapshot before and after, optionally runs
 * the alignment and reference reviews, and turns exceptions into status text. SetStudy and the
 * open path both increment recoveryRevision, replace session and call RefreshSession.
 * RefreshSession rebuilds the controls while loading is true, so handlers that check loading
 * ignore those changes. The busy, loading, cancellation, session and projectPath fields are shared
 * by all of these paths.
 */
#pragma warning disable ASP0019, GIMMICK034, GIMMICK042, GIMMICK046
#pragma warning disable CS1591
namespace PelbeTor.Prime.App;
public partial class MainWindow : System.Windows.Window
{
    public MainWindow(string assistantPreferencesPath)
    {
        // Every field gets a non-null starting value here, before InitializeComponent and the
        // Initialize* helpers run.
        gridParametersButton = new System.Windows.Controls.Button { Name = "PrimeGridSettings" };
        neuralReviewButton = new System.Windows.Controls.Button { Name = "PrimeNeuralReview" };
        alignmentNotice = "";
        automaticSupportChoice = new PrimeAutomaticSupportChoice();
        automaticSupportReview = StudioUi.Text("", 12, false);
        automaticSupportProposal = StudioUi.Text("", 12, false);
        automaticSupportPreview = new System.Windows.Controls.Button();
        batchDocumentPath = "";
        batchDocumentFileSha256 = "";
        batchWorkspace = new System.Windows.Controls.Border { Visibility = System.Windows.Visibility.Collapsed, Margin = new System.Windows.Thickness(12, 3, 12, 6), Padding = new System.Windows.Thickness(10, 7, 10, 7), CornerRadius = new System.Windows.CornerRadius(9), BorderThickness = new System.Windows.Thickness(1) };
        batchHeading = new System.Windows.Controls.TextBlock { FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 15 };
        batchScope = new System.Windows.Controls.TextBlock { FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap };
        batchDetailNote = new System.Windows.Controls.TextBlock { FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap };
        batchResults = new System.Windows.Controls.ComboBox { MinHeight = 34, DisplayMemberPath = "Label" };
        batchPrevious = new System.Windows.Controls.Button();
        batchNext = new System.Windows.Controls.Button();
        batchManager = new System.Windows.Controls.Button();
        batchSave = new System.Windows.Controls.Button();
        batchOpen = new System.Windows.Controls.Button();
        inspectProjectionComponents = new System.Windows.Controls.Button { Name = "InspectPrimeProjectionComponents" };
        openComponentAnalysis = new System.Windows.Controls.Button { Name = "OpenPrimeComponentAnalysis" };
        scientificRecipe = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11 };
        scientificChanges = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11 };
        scientificConfigurationPanel = new System.Windows.Controls.Expander { Margin = new System.Windows.Thickness(0, 5, 0, 9) };
        localSignals = new PelbeTor.Core.LocalSignalAnalysis();
        mfV22Editor = new PelbeTor.DesktopUi.TrainMfV22Editor();
        mfV22OptionSnapshot = new PelbeTor.Core.DosyOptions();
        lastMfProtocolId = "signed-v2";
        catalogueStudy = "";
        adviceHistory = new System.Collections.Generic.List<AssistantContext>();
        mutedUntil = DateTime.MinValue;
        lastPopup = DateTime.MinValue;
        distributionSettings = FreshDistributionSupport();
        referenceCandidates = Array.Empty<ReferenceCandidate>();
        referenceAuditKey = "";
        mediumSummary = "";
        allRampsAverage = new System.Windows.Controls.Button { Name = "CalculateAllRampsAverage" };
        // Recovery snapshots are timed every 30 seconds. The gate, with a count of 1, lets only
        // one holder in at a time, and the state starts marked dirty with an empty saved hash.
        recoveryTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        recoveryGate = new System.Threading.SemaphoreSlim(1, 1);
        recoverySavedHash = "";
        recoveryDirty = true;
        batchDocumentRecoveryBinding = "";
        recoveryBatchNotice = "";
        referencePreflightButton = new System.Windows.Controls.Button { Name = "PrimeReferencePreflight" };
        // The 320 ms interval is the hover delay before the hover timer fires.
        hoverTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        hoverKey = "";
        scientificWorkflowStatusRendered = "";
        // The session starts without a Study, so the Study property throws until a demo, import or
        // project supplies one.
        session = new PrimeSession { Options = FreshSupportOptions() };
        assistant = new AssistantSettings();
        peaks = Array.Empty<DetectedPeak>();
        projectPath = "";
        currentMethodId = "train-per-bin";
        // Redirects are not followed and requests time out after five minutes. The Closed handler
        // disposes this client.
        http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
        // Results go to a folder under the current user's Documents directory.
        resultsRoot = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "PelbeTor Prime Results");
        assistantPreferencesOverride = assistantPreferencesPath;
        InitializeComponent();
        InitializeVisualThreshold();
        SetResourceReference(IconProperty, "PrimeIcon");
        InitializeDiffusionAlgorithms();
        InitializeMfProtocols();
        InitializeAutomaticSupport();
        // ready becomes true only after the algorithm, protocol and automatic-support
        // initializers. Anything that checks it during those three calls sees false, and the
        // language and later initializers see true.
        ready = true;
        InitializeLanguage();
        InitializeFamilyMapCalibration();
        InitializeRampMapAverage();
        InitializeReferencePreflight();
        InitializeResultScope();
        InitializeBatchWorkspace();
        // The button starts disabled, so it needs something else to enable it before it can be
        // used.
        var rebuildProjection = new System.Windows.Controls.Button
        {
            Name = "ProjectionRebuildButton",
            Content = PelbeTor.Core.UiText.T("Recalcular componentes de la proyección lateral"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            IsEnabled = false,
            ToolTip = PelbeTor.Core.UiText.T("Recalcula sólo componentes gaussianos 1D de la proyección activa. Conserva el campo 2D, inversión y calibración; la revisión anterior sigue en Historial y recuperación.")
        };
        // Registering the name makes the button reachable through FindName in this window's name
        // scope.
        RegisterName(rebuildProjection.Name, rebuildProjection);
        rebuildProjection.Click += ProjectionRebuild_Click;
        MapActionsPanel.Children.Add(rebuildProjection);
        InitializeProjectionComponents();
        InitializeBruker2rr();
        Plot.SelectedPpm += SelectPpm;
        Plot.Hover += text => CursorInfo.Text = text;
        Plot.PeakActivated += OpenPeakAnalysis;
        // Wrapping the call in Safe means a request made while busy only sets a status message,
        // and an exception becomes a dialog instead of escaping the event.
        Plot.LocalSignalRequested += column => Safe(() => OpenMapLocalSignal(column));
        var raw = new System.Windows.Controls.Button { Content = "Señal local · TRAIn / comparar" };
        raw.Click += LocalSignal_Click;
        ((System.Windows.Controls.Panel)Method.Parent).Children.Insert(2, raw);
        // Only the item tagged train-per-bin is relabelled, which is the same id that
        // currentMethodId starts with.
        foreach (System.Windows.Controls.ComboBoxItem item in Method.Items)
            if (item.Tag?.ToString() == "train-per-bin") item.Content = "TRAIn coherente · señal y mapa";
        // ToString(3) gives major.minor.build; a null version leaves the title ending in its
        // separator.
        Title = "PelbeTor Prime · Scientific studio · " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        Plot.HoverTarget += HoverPeakCard;
        // The index is shifted by one: a picked band 0 selects Band item 1.
        Plot.BandPicked += index => Band.SelectedIndex = index + 1;
        CrossPeaks.SelectionChanged += (_, _) => { if (CrossPeaks.SelectedItem is PelbeTor.Core.DosyCrossPeak peak) SelectPpm(peak.Ppm); };
        // A double-click selects the column's ppm and opens the spectra view; it is ignored while
        // an operation runs.
        Attenuations.MouseDoubleClick += (_, _) =>
        {
            if (busy) return;
            if (Attenuations.SelectedItem is PelbeTor.Core.DosyAttenuationColumn column)
            {
                SelectPpm(column.Ppm);
                Spectra_Click(this, new System.Windows.RoutedEventArgs());
            }
        };
        LoadPreferences();
        InitializeAssistant();
        // loading is held true during this sync so that loading-aware handlers such as
        // Peak_Changed ignore programmatic changes. The finally block clears it even if the sync
        // throws.
        loading = true;
        try { SyncOptionControls(); } finally { loading = false; }
        // These recipe handlers are attached after the initial sync, so filling the boxes at
        // startup does not trigger them. Later edits, and toggling Gaussian, refresh the recipe
        // text.
        foreach (var box in new[] { DMin, DMax, PpmMin, PpmMax, Iterations, Rank, Lambda })
            box.TextChanged += (_, _) => UpdateAlgorithmRecipeInfo();
        Gaussian.Checked += (_, _) => UpdateAlgorithmRecipeInfo();
        Gaussian.Unchecked += (_, _) => UpdateAlgorithmRecipeInfo();
        // Closing during a running operation is refused and cancellation is requested. The user
        // has to close again once the operation has stopped.
        Closing += (_, args) =>
        {
            if (busy || batchManagerWindow?.IsBusy == true)
            {
                args.Cancel = true;
                cancellation?.Cancel();
                batchManagerWindow?.CancelOperation();
                Status.Text = "Cancelando la operación antes de cerrar. Vuelva a cerrar cuando termine.";
            }
        };
        // Cleanup runs only after the window has actually closed. This is the only place the
        // shared HttpClient is released.
        Closed += (_, _) =>
        {
            ClosePeakCard();
            hoverTimer.Stop();
            http.Dispose();
        };
        InitializeScientificConfigurationGuard();
        InitializeRecovery();
        Loaded += async (_, _) =>
        {
            // GetCommandLineArgs includes the executable path as its first element. A path
            // containing "check" or "capture" in any letter case also skips the synchronization.
            if (System.Linq.Enumerable.Any(System.Environment.GetCommandLineArgs(), argument => argument.Contains("check", System.StringComparison.OrdinalIgnoreCase) || argument.Contains("capture", System.StringComparison.OrdinalIgnoreCase))) return;
            await PelbeTor.DesktopUi.ProbeLibraryRuntime.Shared.AutoSynchronizeAsync();
        };
    }
    /// <summary>
    /// The demo is loaded directly, without the recovery confirmation or the post-operation review
    /// that Work adds. The call returns silently if busy.
    /// </summary>
    public void LoadDemo()
    {
        if (busy) return;
        SetStudy(PrimeImport.Demo());
        Status.Text = "Demostración sintética cargada. No corresponde a una muestra real.";
    }
    async void Demo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The user confirms discarding recoverable work before the demo replaces the session.
        // Running through Work adds the alignment and reference review afterwards.
        if (!await ConfirmRecoveryReplacementAsync()) return;
        await Work("Preparando demostración y revisando deriva…", (_, _) =>
        {
            SetStudy(PrimeImport.Demo());
            return System.Threading.Tasks.Task.CompletedTask;
        });
    }
    /// <summary>
    /// Replaces the whole session with a new study and resets study-specific state, then rebuilds
    /// the UI through RefreshSession.
    /// </summary>
    void SetStudy(PrimeStudy study)
    {
        // Validation runs first, so an invalid study throws before any window state changes.
        study.Validate();
        DetachBatchWorkspace();
        // Bumping the revision marks the recovery state as belonging to a new study.
        recoveryRevision++;
        // A study cannot inherit a sandbox, median aggregation, robust estimator,
        // or number of sweeps that were chosen for a previous experiment.
        session = new PrimeSession { Study = study, Options = FreshSupportOptions() };
        distributionSettings = FreshDistributionSupport();
        projectPath = "";
        physicalInput = null;
        selected = null;
        alignmentNotice = "";
        // The concentration preparation is proposed from the new study, starting from the fresh
        // default mass.
        session.Options.Mass = ConcentrationPreparation.Propose(study, session.Options.Mass);
        session.Options.Solver.SupportPolicy = new PelbeTor.Core.InversionSupportPolicy();
        // The fresh distribution settings are seeded into the working editor as JSON.
        // RefreshSession's ApplyWorkingEditor then restores them over the control values.
        session.WorkingEditor = new Dictionary<string, string>
        {
            ["DistributionSettings"] = System.Text.Json.JsonSerializer.Serialize(distributionSettings, PrimeJson.Options)
        };
        RefreshSession();
    }
    /// <summary>
    /// Rebuilds every study-dependent view from session. Callers must have set session.Study,
    /// because it is dereferenced with the null-forgiving operator.
    /// </summary>
    void RefreshSession()
    {
        RestoreRequestedSupportEditor();
        // The distribution settings come from the last stored distribution, preferring its
        // AutomaticSupportRequestedSettings. They are cloned so editing them cannot alter the
        // stored result; with no distributions, the defaults are used.
        distributionSettings = session.Distributions.LastOrDefault() is { } last
            ? PrimeJson.Clone(last.AutomaticSupportRequestedSettings ?? last.Settings)
            : DistributionAnalysis.Defaults();
        loading = true;
        try
        {
            catalogueScan = null;
            catalogueStudy = "";
            Plot.ToolTip = null;
            ClosePeakCard();
            if (advicePopup != null) advicePopup.IsOpen = false;
            var study = session.Study!;
            StudyTitle.Text = study.Name;
            // The summary reads nucleus, solvent and sequence from Rows[0] only, so a study with
            // no rows throws here.
            AcquisitionInfo.Text = PelbeTor.Core.UiText.F($"{study.Rows.Length} experimentos\n{study.Rows[0].Nucleus} · {study.Rows[0].Solvent}\n{study.TemperatureK:F2} K\n{study.Rows[0].Sequence}");
            EncodingInfo.Text = study.BSi.Length == 0 ? PelbeTor.Core.UiText.T("Falta b revisada. Puede inspeccionar el espectro.") : PelbeTor.Core.UiText.T("b SI disponible · ") + PelbeTor.Core.UiText.TranslateDisplay(study.EncodingEvidence);
            // The combo index is the numeric value of study.Kind, so the enum order and the
            // Technique item order must match.
            Technique.SelectedIndex = (int)study.Kind;
            // Peaks are detected again from the study, not taken from the session.
            peaks = Signals.Detect(study);
            PeaksList.ItemsSource = peaks;
            Plot.Set(study, session.Map);
            SyncOptionControls();
            UpdateMapUi(); RefreshAdvice();
            // The working editor is applied last inside the loading block, so its saved values
            // override what SyncOptionControls just wrote.
            if (session.WorkingEditor != null) ApplyWorkingEditor(session.WorkingEditor);
        }
        finally { loading = false; }
        // The configuration baseline is taken only after loading is cleared and the editor has
        // been restored, so it reflects the final control state.
        RetainScientificConfigurationBaseline();
        RefreshBatchWorkspace();
    }
    PrimeStudy Study => session.Study ?? throw new System.InvalidOperationException("Abra una adquisición o la demostración primero.");
    /// <summary>
    /// Each access creates a new Progress, which captures the current synchronization context. Work
    /// reads it on the UI thread, so reports from background tasks update Status on that thread.
    /// </summary>
    System.IProgress<string> Progress => new System.Progress<string>(text => Status.Text = text);
    /// <summary>
    /// Runs one cancellable operation with the UI locked, recovery snapshots around it, and error
    /// handling. A second call while busy only sets a status message and returns.
    /// </summary>
    async System.Threading.Tasks.Task Work(string label, Func<System.Threading.CancellationToken, System.IProgress<string>, System.Threading.Tasks.Task> action, bool reviewAfter = true)
    {
        if (busy) { Status.Text = "Hay una operación en curso. Espere o pulse Cancelar."; return; }
        // A screening failure is kept until after the finally block, so its dialog opens with the
        // UI already re-enabled.
        MapScreeningFailure? screeningFailure = null;
        busy = true;
        RefreshBatchWorkspace();
        RefreshFigureExport();
        ClosePeakCard();
        cancellation = new System.Threading.CancellationTokenSource();
        BusyBar.Visibility = System.Windows.Visibility.Visible;
        CancelButton.IsEnabled = true;
        ExplorerPanel.IsEnabled = Plot.IsEnabled = InspectorPanel.IsEnabled = false;
        Status.Text = label;
        try
        {
            // The snapshot is taken before the cancellation check, so a cancel pressed during the
            // capture stops the action before it starts.
            await CaptureRecoveryAsync("before-operation");
            cancellation.Token.ThrowIfCancellationRequested();
            await action(cancellation.Token, Progress);
            // Callers pass false to skip the review, as the project-open path does.
            if (reviewAfter)
            {
                await EnsureAlignmentAuditAsync(cancellation.Token, Progress, false);
                await EnsureReferenceDiscoveryAsync(cancellation.Token, Progress);
            }
            Status.Text = "Operación completada · originales intactos.";
        }
        catch (System.OperationCanceledException) { Status.Text = "Operación cancelada. Se conserva el último resultado completo."; }
        catch (MapScreeningException screening)
        {
            // A screening rejection keeps the previous map and defers the diagnostic window
            // instead of showing the generic failure dialog.
            screeningFailure = screening.Diagnostic;
            Status.Text = "Sin mapa nuevo. Consulte los motivos del cribado; el resultado anterior se conserva.";
        }
        catch (System.Exception failure) { Status.Text = "No completado · " + failure.Message; Dialogs.Message(this, failure.Message, "PelbeTor Prime · revise este paso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        finally
        {
            // Nulling the source after disposal makes Cancel_Click's conditional Cancel a no-op
            // between operations.
            cancellation.Dispose(); cancellation = null;
            busy = false;
            RefreshBatchWorkspace();
            RefreshFigureExport();
            BusyBar.Visibility = System.Windows.Visibility.Collapsed;
            CancelButton.IsEnabled = false;
            ExplorerPanel.IsEnabled = Plot.IsEnabled = InspectorPanel.IsEnabled = true;
            RefreshAdvice(); MaybeSuggest();
            // The after-operation snapshot runs even when the action failed or was cancelled.
            await CaptureRecoveryAsync("after-operation");
        }
        // busy is already false here, so the Options or Spectra action chosen in the diagnostic
        // window is not blocked.
        if (screeningFailure != null)
        {
            var diagnostic = new ScreeningFailureWindow(this, screeningFailure);
            diagnostic.ShowDialog();
            if (diagnostic.RequestedAction == "options") Options_Click(this, new System.Windows.RoutedEventArgs());
            else if (diagnostic.SelectedPpm is { } ppm)
            {
                SelectPpm(ppm);
                Spectra_Click(this, new System.Windows.RoutedEventArgs());
            }
        }
    }
    /// <summary>
    /// Guards only the synchronous part of action. Work an action starts and does not finish is not
    /// covered by the catch.
    /// </summary>
    void Safe(System.Action action)
    {
        try { if (busy) { Status.Text = "Espere o cancele la operación actual."; return; } action(); }
        catch (System.Exception failure) { Status.Text = failure.Message; Dialogs.Message(this, failure.Message, "Prime · revise este paso"); }
    }
    void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { cancellation?.Cancel(); Status.Text = "Cancelación solicitada. Algunos motores externos terminan al llegar a su siguiente punto de control."; }
    /// <summary>
    /// Asks for a Bruker folder and an experiment range, then imports it through Work and makes it
    /// the current study.
    /// </summary>
    async void Import_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Seleccione la adquisición Bruker (carpetas numéricas)" };
        if (Dialogs.Show(dialog, this) != true) return;
        var defaultExperiments = "10:32";
        var numericExperiments = new PelbeTor.Core.BrukerSpectrumService().Discover(dialog.FolderName);
        var detectedRamps = PelbeTor.Core.RampDetector.Split(numericExperiments).Where(PelbeTor.Core.RampDetector.IsComplete).ToArray();
        // The default range becomes the first complete ramp's first and last experiment numbers.
        // For example, a ramp from 12 to 27 gives "12:27"; without a complete ramp, "10:32" stays.
        if (detectedRamps.Length > 0) defaultExperiments = detectedRamps[0][0].Number + ":" + detectedRamps[0][^1].Number;
        var fields = Dialogs.Fields(this, "Importar rampa Bruker",
            "Seleccione UNA rampa. Se comprobarán ejes, amplitudes, RG/NS, secuencia, d20 y temperatura. La lectura no modifica archivos.",
            ("experiments", "Experimentos (ej. 10:32)", defaultExperiments), ("process", "Número de procesado pdata", "1"), ("bin", "Puntos por bin espectral (1 conserva toda la resolución; 16 acelera)", "16"));
        // A null result means the field dialog was dismissed.
        if (fields == null) return;
        if (!await ConfirmRecoveryReplacementAsync()) return;
        await Work("Importando originales…", async (ct, p) =>
        {
            // Reading runs on the thread pool. int.Parse throws FormatException on non-numeric
            // input, which Work reports as a failure. SetStudy then runs after the await on the
            // caller's context.
            var study = await PrimeOperation.ReadyToCommitAsync(Task.Run(() => PrimeImport.Bruker(dialog.FolderName, fields["experiments"], int.Parse(fields["process"]), int.Parse(fields["bin"]), p, ct), ct), ct);
            SetStudy(study);
        });
    }
    async void Open_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Proyecto / lote Prime|*.prime.json;*.prime-batch.json;proyecto.json|JSON|*.json" };
        if (Dialogs.Show(dialog, this) != true) return;
        if (!await ConfirmRecoveryReplacementAsync()) return;
        await Work("Abriendo proyecto…", async (ct, _) =>
        {
            // Only the root object's properties are scanned on the thread pool. The file is a
            // batch document when a property named Schema, in any letter case, holds a string
            // starting with the batch prefix (compared ordinally).
            bool isBatch = await System.Threading.Tasks.Task.Run(async () =>
            {
                await using var stream = System.IO.File.OpenRead(dialog.FileName);
                using var document = await System.Text.Json.JsonDocument.ParseAsync(stream, default, ct);
                return document.RootElement.EnumerateObject().Any(property =>
                    property.Name.Equals("Schema", System.StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == System.Text.Json.JsonValueKind.String &&
                    (property.Value.GetString()?.StartsWith("pelbetor.prime.batch-document.", System.StringComparison.Ordinal) ?? false));
            }, ct);
            if (isBatch)
            {
                var batch = await PrimeBatchDocuments.OpenAsync(dialog.FileName, ct);
                await ApplyBatchDocumentAsync(batch, System.IO.Path.GetFullPath(dialog.FileName), ct);
                return;
            }
            // Validation and the cancellation check come before DetachBatchWorkspace, so an
            // invalid or cancelled open leaves the current session and batch attached.
            var opened = await PrimeJson.ReadAsync<PrimeSession>(dialog.FileName, ct); PrimeArchiveValidation.ValidateArchive(opened); ct.ThrowIfCancellationRequested(); DetachBatchWorkspace();
            recoveryRevision++;
            session = opened;
            projectPath = dialog.FileName;
            physicalInput = opened.Flow?.Study.Request;
            selected = opened.Peak?.CenterPpm;
            alignmentNotice = "";
            // The just-opened state counts as saved for recovery purposes.
            RefreshSession(); MarkRecoverySaved();
            // A map without a projection is shown as archived; the note is prepended in the
            // current UI language.
            if (opened.Map is { Projection: null })
                ResultText.Text = (PelbeTor.Core.UiText.Language == "es" ? "Mapa histórico abierto sin recalcular la proyección. Cree una revisión explícita si necesita actualizar sus descriptores.\n" : "Archived map opened without refitting the projection. Create an explicit revision if its descriptors need updating.\n") + ResultText.Text;
        }, false);
    }
    async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (batchDocument != null) await SaveBatchWithDialogAsync();
        else await SaveWorkingProjectAsync();
    }
    /// <summary>
    /// Saves a detached copy of the session to a file the user chooses. It returns true only when
    /// the write succeeded. It manages busy itself instead of using Work, and it disables the whole
    /// window.
    /// </summary>
    async System.Threading.Tasks.Task<bool> SaveWorkingProjectAsync()
    {
        if (busy) return false;
        if (session.Study == null) { Status.Text = "No hay estudio que guardar."; return false; }
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Proyecto Prime|*.prime.json", FileName = projectPath.Length == 0 ? "estudio.prime.json" : System.IO.Path.GetFileName(projectPath) };
        if (Dialogs.Show(dialog, this) != true) return false;
        busy = true;
        IsEnabled = false;
        BusyBar.Visibility = System.Windows.Visibility.Visible;
        Status.Text = PelbeTor.Core.UiText.Language == "es" ? "Guardando una copia del proyecto…" : "Saving a project snapshot…";
        try
        {
            // The session reference and editor snapshot are taken on the UI thread before the
            // background task reads them.
            var ownedSession = session;
            var editor = CaptureWorkingEditor();
            var path = dialog.FileName;
            await Task.Run(async () =>
            {
                // Persist a detached archive. A failed save rolls back only this temporary clone.
                var archive = PrimeJson.Clone(ownedSession);
                PrimeArchiveValidation.ValidateArchive(archive);
                archive.WorkingEditor = editor;
                await PrimeJson.SaveAsync(path, archive).ConfigureAwait(false);
            });
            // The live session and project path change only after the file was written, so a
            // failed save leaves them as they were.
            session.WorkingEditor = editor;
            projectPath = path;
            MarkRecoverySaved();
            Status.Text = PelbeTor.Core.UiText.T("Proyecto guardado.");
            return true;
        }
        catch (System.Exception failure)
        {
            Status.Text = PelbeTor.Core.UiText.TranslateDisplay(failure.Message);
            Dialogs.Message(this, failure.Message, "Prime · revise este paso");
            return false;
        }
        finally
        {
            busy = false; IsEnabled = true;
            BusyBar.Visibility = System.Windows.Visibility.Collapsed;
            // A recovery snapshot is taken after every save attempt, successful or not.
            await CaptureRecoveryAsync("after-save");
        }
    }
    async void Export_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await ExportSameRevisionReportsAsync();
    }
    void Detect_Click(object sender, System.Windows.RoutedEventArgs e) => Safe(() =>
    {
        // Detection reruns on the current study; Study throws, and Safe reports it, when none is
        // loaded.
        peaks = Signals.Detect(Study); PeaksList.ItemsSource = peaks;
        Status.Text = $"{peaks.Length} máximos detectados; {peaks.Count(p => p.Broad)} anchos. Hipótesis de forma, no identificación.";
    });
    /// <summary>
    /// Selections made while loading is true are ignored, so repopulating the list does not move
    /// the plot selection.
    /// </summary>
    void Peak_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!loading && PeaksList.SelectedItem is DetectedPeak p) SelectPpm(p.Ppm); }
}
#pragma warning restore CS1591
#pragma warning restore ASP0019, GIMMICK034, GIMMICK042, GIMMICK046
