/*
 * Keeps the working state in a local recovery journal. Captures are serialized by a gate and
 * skipped during restores or study replacement, and a hash of session, editor and batch scope
 * decides what counts as unsaved. A batch opened from disk or saved becomes the workspace: its
 * path, file SHA-256 and scope binding let a snapshot point to the saved batch instead of an
 * unsaved one. Choosing a ramp puts a clone of its archived session in the editor, after any
 * unsaved work has been confirmed. Same-revision export writes the native report set once and
 * derives the full report and summary from it. The preparation wizard either prepares options,
 * recalculates, or swaps in a calibrated study.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>The working state kept by the recovery journal.</summary>
internal sealed class PrimeWorkingSnapshot
{
    /// <summary>
    /// Always set in CaptureRecoveryAsync, which takes the live session as it is at capture time.
    /// </summary>
    public PrimeSession Session { get; set; } = null!;
    /// <summary>
    /// Keyed as CaptureWorkingEditor writes the values.
    /// </summary>
    public Dictionary<string, string>? Editor { get; set; }
    public double? SelectedPpm { get; set; }
    /// <summary>
    /// Set only when the batch is saved with its current scope and the editor's detail belongs to
    /// the selected entry.
    /// </summary>
    public BatchRecoveryReference? BatchRecovery { get; set; }
    /// <summary>
    /// "batch-scope-not-saved" is recorded when a study is kept but the open batch it came with
    /// could not be referenced.
    /// </summary>
    public string? BatchUnavailableReason { get; set; }
}

/// <summary>The saved batch file a snapshot belongs to: path, file SHA-256, scope binding, document id ("N") and selected entry.</summary>
internal sealed class BatchRecoveryReference
{
    /// <summary>
    /// Empty by default; a reference is built only when batchDocumentPath is non-empty.
    /// </summary>
    public string Path { get; set; } = "";
    public string? Sha256 { get; set; }
    public string? DocumentBinding { get; set; }
    public string? DocumentId { get; set; }
    public string? SelectedEntryId { get; set; }
}

/// <summary>A restore verified in full and published in one step.</summary>
internal sealed record PreparedRecovery(PrimeSession Session, Dictionary<string, string> Editor, double? SelectedPpm, PrimeBatchDocument? Batch,
    string BatchPath, string BatchSha256, string? BatchUnavailableReason);

/// <summary>Recovery, the batch workspace, same-revision report export and the preparation wizard.</summary>
public partial class MainWindow
{
    /// <summary>An item of the history picker: a revision of this session or a snapshot left by an earlier one.</summary>
    sealed record RecoveryChoice(string Label, RecoveryJournalEntry? Entry, RecoveryCandidate<PrimeWorkingSnapshot>? Candidate);

    // ---- Recovery ----
    string RecoveryRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Recovery");

    /// <summary>Opens this session's journal, captures every 30 s while idle and guards closing.</summary>
    void InitializeRecovery()
    {
        // The flag is raised before opening, so it is set even when opening the journal fails.
        recoveryRequested = true;
        // An I/O or access failure leaves recovery null. CaptureRecoveryAsync then returns false,
        // and only the status shows why.
        try { recovery = RecoveryJournal<PrimeWorkingSnapshot>.Open(RecoveryRoot, "prime", PrimeJson.Options); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { Status.Text = RL("Historial local no disponible: ", "Local history unavailable: ") + failure.Message; }
        // An autosave tick is skipped while an operation runs, while the window is closing, or
        // while a restore is applied. The timer keeps running, so a later tick tries again.
        recoveryTimer.Tick += async (_, _) => { if (!busy && !recoveryClosing && !recoveryApplying) await CaptureRecoveryAsync("autosave"); };
        recoveryTimer.Start();
        Closing += RecoveryClosing;
        // The timer is stopped once the window has closed, so no tick runs against a closed
        // window.
        Closed += (_, _) => recoveryTimer.Stop();
    }

    /// <summary>
    /// Appends the working state (session, editor, selection and the saved batch it belongs to) unless it equals the
    /// current revision. Returns false, without throwing, when nothing restorable could be kept.
    /// </summary>
    async Task<bool> CaptureRecoveryAsync(string reason)
    {
        // Returns false when there is no journal or when a restore is being applied.
        if (recovery is not { } journal || recoveryApplying) return false;
        // The revision is read before waiting on the gate, so a study replaced while the capture
        // was waiting is detected below.
        int revision = recoveryRevision;
        await recoveryGate.WaitAsync();
        try
        {
            // An autosave that waited while the study was replaced is dropped: the replacement captures its own state.
            if (session.Study is null && batchDocument is null || reason == "autosave" && revision != recoveryRevision) return true;
            var snapshot = new PrimeWorkingSnapshot { Session = session, Editor = CaptureWorkingEditor(), SelectedPpm = selected };
            if (batchDocument is { } batch)
            {
                // SingleOrDefault throws on duplicate entry ids; the catch below then turns that
                // into a false result.
                var entry = batch.Entries.SingleOrDefault(e => e.Id == batch.SelectedEntryId);
                // With no study in the editor, the detail belongs only if the selected entry has
                // no archived session. With a study, the entry's archived study must exist and its
                // source fingerprint must match.
                bool detailBelongs = session.Study is null ? entry?.Session is null
                    : entry?.Session?.Study is not null && entry.SourceStudyFingerprint == session.Study.Fingerprint;
                // The snapshot points to the saved batch only when the batch is saved with its
                // current scope and the detail belongs to it.
                if (HasSavedBatchRecoveryReference && detailBelongs)
                    snapshot.BatchRecovery = new() { Path = batchDocumentPath, Sha256 = batchDocumentFileSha256, DocumentBinding = batchDocumentRecoveryBinding, DocumentId = batch.Id, SelectedEntryId = batch.SelectedEntryId };
                else if (session.Study is null)
                {
                    // A batch-only state that is not saved cannot be restored, so nothing is
                    // appended. The hint appears only for explicit captures, not autosaves.
                    if (reason != "autosave") Status.Text = RL("Guarde el lote para conservarlo en el historial local.", "Save the batch to keep it in local history.");
                    return false;
                }
                else snapshot.BatchUnavailableReason = "batch-scope-not-saved";
            }
            await journal.AppendAsync(snapshot, reason);
            // The undo and redo state is refreshed after each append so it includes the new
            // revision.
            RefreshUndoRedo();
            return true;
        }
        catch (Exception failure)
        {
            // Autosave failures stay silent, while explicit captures report them. In both cases
            // false is returned instead of throwing.
            if (reason != "autosave") Status.Text = RL("No se pudo guardar la copia de trabajo: ", "The working copy could not be kept: ") + failure.Message;
            return false;
        }
        finally { recoveryGate.Release(); }
    }

    void MarkRecoveryDirty() => recoveryDirty = true;

    /// <summary>
    /// The working state at this moment becomes the saved reference, and any explicit change flag
    /// is cleared.
    /// </summary>
    void MarkRecoverySaved() { recoverySavedHash = WorkingHash(); recoveryDirty = false; }

    /// <summary>True after an explicit change, or when session, editor or batch scope differ from the last saved state.</summary>
    bool HasRecoveryChanges => recoveryDirty || WorkingHash() != recoverySavedHash;

    /// <summary>
    /// The batch contributes only its scope binding, not the entry shown. The hash therefore
    /// changes when the session, the editor values or the batch scope change.
    /// </summary>
    string WorkingHash() => PrimeJson.Hash(new { Session = session, Editor = CaptureWorkingEditor(), Batch = batchDocument is null ? "" : BatchRecoveryBinding(batchDocument) });

    /// <summary>The batch is saved at a known path and hash, with the scope it has now.</summary>
    bool HasSavedBatchRecoveryReference => batchDocument is { } document && batchDocumentPath.Length > 0 && batchDocumentFileSha256.Length == 64
        && batchDocumentRecoveryBinding == BatchRecoveryBinding(document);

    /// <summary>Every editor value ApplyWorkingEditor restores, keyed as it reads them.</summary>
    Dictionary<string, string> CaptureWorkingEditor()
    {
        // Check boxes are stored as "True" or "False". The automatic-support choice, the
        // distribution settings and the MF v2.2 draft are stored as JSON, and a missing combo
        // selection as an empty string.
        return new Dictionary<string, string>
        {
            ["DMin"] = DMin.Text, ["DMax"] = DMax.Text, ["PpmMin"] = PpmMin.Text, ["PpmMax"] = PpmMax.Text, ["Iterations"] = Iterations.Text,
            ["Rank"] = Rank.Text, ["Lambda"] = Lambda.Text, ["HalfWidth"] = HalfWidth.Text, ["Method"] = SelectedMethodId,
            ["Scale"] = (Scale.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "",
            ["Gaussian"] = (Gaussian.IsChecked == true).ToString(), ["SupportPreflight"] = (SupportPreflight.IsChecked == true).ToString(),
            ["AutomaticSupport"] = JsonSerializer.Serialize(automaticSupportChoice.Read(session.Options.Solver.AutomaticSupport), PrimeJson.Options),
            ["DistributionSettings"] = JsonSerializer.Serialize(distributionSettings, PrimeJson.Options),
            ["MfProtocol"] = (MfProtocol.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
            ["MfV22Draft"] = JsonSerializer.Serialize(mfV22Editor.CaptureDraft())
        };
    }

    /// <summary>Scope of a batch: its identity and every entry's acquisition, selection, state and archived result; not the entry shown.</summary>
    static string BatchRecoveryBinding(PrimeBatchDocument document) => PrimeJson.Hash(new
    {
        document.Id, document.SessionHashContract,
        Entries = document.Entries.Select(e => new { e.Id, e.Root, e.Experiments, e.ProcessNumber, e.BinPoints, e.Selected, e.State, e.SourceStudyFingerprint, e.SessionSha256 })
    });

    /// <summary>
    /// Storing the binding after a load or save is what HasSavedBatchRecoveryReference later
    /// compares against.
    /// </summary>
    void RememberBatchRecoveryBinding(PrimeBatchDocument? document) => batchDocumentRecoveryBinding = document is null ? "" : BatchRecoveryBinding(document);

    // ---- Batch workspace ----
    sealed record BatchRow(string Id, string Label);
    /// <summary>
    /// Raised while RefreshBatchWorkspace fills the result list, so the SelectionChanged handler
    /// ignores selections made in code.
    /// </summary>
    bool batchNavigating;

    void InitializeBatchWorkspace()
    {
        DesktopUiLocalization.SetSkip(batchWorkspace, true);
        // A resource reference, unlike a fixed brush, follows later changes to the
        // "FieldBorderBrush" resource.
        batchWorkspace.SetResourceReference(Border.BorderBrushProperty, "FieldBorderBrush");
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        batchResults.MinWidth = 320;
        foreach (var element in new FrameworkElement[] { batchPrevious, batchResults, batchNext, batchManager, batchSave, batchOpen })
        {
            element.Margin = new Thickness(0, 0, 4, 0);
            if (element is Button button) button.Padding = new Thickness(8, 2, 8, 2);
            row.Children.Add(element);
        }
        batchPrevious.Click += (_, _) => MoveBatchSelection(-1);
        batchNext.Click += (_, _) => MoveBatchSelection(1);
        batchManager.Click += Batch_Click;
        batchSave.Click += async (_, _) => await SaveBatchWithDialogAsync();
        batchOpen.Click += Open_Click;
        batchResults.SelectionChanged += async (_, _) =>
        {
            // Returns for selections made in code, when no batch is open, for non-row items, and
            // for the entry already shown.
            if (batchNavigating || batchDocument is not { } document || batchResults.SelectedItem is not BatchRow chosen || chosen.Id == document.SelectedEntryId) return;
            // If an operation runs or the replacement is not confirmed, the refresh puts the list
            // back on the document's selected entry.
            if (busy || !await ConfirmRecoveryReplacementAsync()) { RefreshBatchWorkspace(); return; }
            // Single throws if the row's id no longer exists in the document.
            ShowBatchEntry(document, document.Entries.Single(e => e.Id == chosen.Id));
        };
        batchWorkspace.Child = new StackPanel { Children = { batchHeading, batchScope, row, batchDetailNote } };
        WorkspaceBar.Children.Add(batchWorkspace);
    }

    void MoveBatchSelection(int step)
    {
        // Steps outside the list are ignored; for example, index 0 with step -1 gives -1, which
        // changes nothing. A valid index raises SelectionChanged, which goes through the handler
        // above.
        int index = batchResults.SelectedIndex + step;
        if (index >= 0 && index < batchResults.Items.Count) batchResults.SelectedIndex = index;
    }

    /// <summary>Shows the open batch: its scope, the entry in the editor and what the editor holds; idempotent.</summary>
    void RefreshBatchWorkspace()
    {
        if (batchDocument is not { } document) { batchWorkspace.Visibility = Visibility.Collapsed; batchResults.ItemsSource = null; return; }
        batchWorkspace.Visibility = Visibility.Visible;
        // Navigation and saving also wait for the batch manager. The manager button needs only the
        // studio to be idle, so the manager can be brought forward while it works.
        bool es = UiText.Language == "es", idle = !busy && batchManagerWindow?.IsBusy != true;
        var entries = document.Entries.ToArray();
        var rows = entries.Select(e => new BatchRow(e.Id, $"{e.Sample} · {e.Experiments} · {e.State}" + (e.Session is null ? "" : " · " + (es ? "resultado archivado" : "archived result")))).ToArray();
        // The flag is cleared in finally, so an exception while binding cannot leave the selection
        // handler disabled.
        batchNavigating = true;
        try { batchResults.ItemsSource = rows; batchResults.SelectedItem = rows.FirstOrDefault(r => r.Id == document.SelectedEntryId); }
        finally { batchNavigating = false; }
        batchHeading.Text = (es ? "Lote · " : "Batch · ") + document.Name;
        batchScope.Text = es
            ? $"{entries.Length} rampas · {entries.Count(e => e.State == "completed")} completadas · estado {document.State} · informe {document.ReportState} · {(batchDocumentPath.Length == 0 ? "sin guardar" : batchDocumentPath)}"
            : $"{entries.Length} ramps · {entries.Count(e => e.State == "completed")} completed · state {document.State} · report {document.ReportState} · {(batchDocumentPath.Length == 0 ? "not saved" : batchDocumentPath)}";
        var entry = entries.FirstOrDefault(e => e.Id == document.SelectedEntryId);
        // There are three cases: no archived result, the editor equal to the archived result, and
        // the editor edited since. A recovery notice, if any, follows on its own line.
        batchDetailNote.Text = (entry?.Session is null
            ? BatchL("La rampa seleccionada no tiene resultado archivado; calcúlela desde el gestor de lotes.", "The selected ramp has no archived result; calculate it from the batch manager.")
            : DetailMatchesBatch(entry)
                ? BatchL("El editor muestra el resultado archivado de esta rampa.", "The editor shows this ramp's archived result.")
                : BatchL("El editor tiene cambios sobre esta rampa; el lote conserva su resultado aceptado. Guárdelos como proyecto independiente.", "The editor holds changes to this ramp; the batch keeps its accepted result. Save them as a separate project."))
            + (recoveryBatchNotice.Length == 0 ? "" : "\n" + recoveryBatchNotice);
        batchPrevious.Content = BatchL("◀ Anterior", "◀ Previous"); batchNext.Content = BatchL("Siguiente ▶", "Next ▶");
        batchManager.Content = BatchL("Gestor de lotes…", "Batch manager…"); batchSave.Content = BatchL("Guardar lote…", "Save batch…"); batchOpen.Content = BatchL("Abrir…", "Open…");
        // Previous requires a selection after the first row. Next requires a selection before the
        // last row; for example, with 3 rows, index 2 disables Next.
        batchPrevious.IsEnabled = idle && batchResults.SelectedIndex > 0;
        batchNext.IsEnabled = idle && batchResults.SelectedIndex >= 0 && batchResults.SelectedIndex < rows.Length - 1;
        batchResults.IsEnabled = batchSave.IsEnabled = batchOpen.IsEnabled = idle;
        batchManager.IsEnabled = !busy;
    }

    /// <summary>
    /// The detail matches only when a study is shown and its session hash equals the hash stored
    /// for the entry's archived session.
    /// </summary>
    bool DetailMatchesBatch(PrimeBatchEntry entry) => entry.Session is not null && session.Study is not null && PrimeBatchDocuments.SessionHash(session) == entry.SessionSha256;

    void DetachBatchWorkspace()
    {
        // Clearing the path and hash makes HasSavedBatchRecoveryReference false until another
        // batch is opened or saved.
        batchDocument = null; batchDocumentPath = ""; batchDocumentFileSha256 = ""; recoveryBatchNotice = "";
        RememberBatchRecoveryBinding(null);
        RefreshBatchWorkspace();
    }

    /// <summary>Makes a batch read from <paramref name="fullPath"/> the workspace, with its selected (or first completed) ramp in the editor.</summary>
    async Task ApplyBatchDocumentAsync(PrimeBatchDocument document, string fullPath, CancellationToken ct)
    {
        // The file hash is computed before any state changes, so cancellation leaves the current
        // workspace untouched.
        string sha = await Task.Run(() => TraceabilityService.ComputeFileSha256(fullPath), ct);
        ct.ThrowIfCancellationRequested();
        // Increasing the revision drops any autosave that was waiting for the previous study.
        recoveryRevision++;
        batchDocument = document; batchDocumentPath = fullPath; batchDocumentFileSha256 = sha; recoveryBatchNotice = "";
        RememberBatchRecoveryBinding(document);
        // Selection order: the stored selected entry, then the first entry with an archived
        // result, then the first entry. An empty batch gives null, and the editor then gets fresh
        // options.
        var entry = document.Entries.FirstOrDefault(e => e.Id == document.SelectedEntryId) ?? document.Entries.FirstOrDefault(e => e.Session is not null) ?? document.Entries.FirstOrDefault();
        ShowBatchEntry(document, entry);
        Status.Text = BatchL($"Lote abierto: {document.Entries.Count} rampas. Los resultados archivados no se recalculan.", $"Batch opened: {document.Entries.Count} ramps. Archived results are not recalculated.");
    }

    /// <summary>Puts a copy of the entry's archived session in the editor; an entry without one leaves the editor empty.</summary>
    void ShowBatchEntry(PrimeBatchDocument document, PrimeBatchEntry? entry)
    {
        // The selection is written to the document itself, so it is saved with it. It becomes null
        // when there is no entry.
        document.SelectedEntryId = entry?.Id;
        // The editor is no longer tied to a project file. The revision increase drops autosaves
        // pending from the previous detail.
        projectPath = ""; alignmentNotice = ""; recoveryRevision++;
        if (entry?.Session is { } archived)
        {
            // A clone is shown, so editing never alters the archived result that
            // DetailMatchesBatch compares against.
            session = PrimeJson.Clone(archived);
            physicalInput = session.Flow?.Study.Request; selected = session.Peak?.CenterPpm;
            RefreshSession();
        }
        else
        {
            // An entry without a result keeps its own options, cloned. With no entry at all, fresh
            // defaults are used.
            session = new PrimeSession { Options = entry is null ? FreshSupportOptions() : PrimeJson.Clone(entry.Options) };
            physicalInput = null; selected = null;
            // Control sync runs with loading raised, so change handlers do not treat the emptied
            // controls as user edits. Plot.Set with nulls clears the plot.
            loading = true;
            try { Plot.Set(null!, null!, true); PeaksList.ItemsSource = null; AcquisitionInfo.Text = EncodingInfo.Text = ""; StudyTitle.Text = document.Name; SyncOptionControls(); UpdateMapUi(); }
            finally { loading = false; }
            RetainScientificConfigurationBaseline();
            RefreshBatchWorkspace();
        }
        // Opening a saved batch does not count as an unsaved change when the editor shows the
        // entry's unedited archived result, or an entry without one.
        if (HasSavedBatchRecoveryReference && (entry is null || entry.Session is null || DetailMatchesBatch(entry))) MarkRecoverySaved();
    }

    async Task<bool> SaveBatchWithDialogAsync()
    {
        if (busy || batchDocument is not { } document) return false;
        // Saving waits for the batch manager, which may be changing the same document.
        if (batchManagerWindow?.IsBusy == true) { Status.Text = BatchL("Espere a que termine el gestor de lotes.", "Wait for the batch manager to finish."); return false; }
        // A batch never saved is proposed as lote.prime-batch.json. Otherwise the dialog opens on
        // its previous file and folder.
        var dialog = new SaveFileDialog
        {
            Filter = "Lote Prime|*.prime-batch.json",
            FileName = batchDocumentPath.Length == 0 ? "lote.prime-batch.json" : Path.GetFileName(batchDocumentPath),
            InitialDirectory = batchDocumentPath.Length == 0 ? "" : Path.GetDirectoryName(batchDocumentPath)
        };
        if (Dialogs.Show(dialog, this) != true) return false;
        // The window is disabled and marked busy for the save, so neither the user nor autosave
        // can change state mid-write.
        busy = true; IsEnabled = false; BusyBar.Visibility = Visibility.Visible;
        try
        {
            string path = Path.GetFullPath(dialog.FileName);
            await PrimeBatchDocuments.SaveAsync(path, document);
            // The hash is computed from the file just written, so it matches what a later restore
            // will read.
            batchDocumentFileSha256 = await Task.Run(() => TraceabilityService.ComputeFileSha256(path));
            batchDocumentPath = path;
            RememberBatchRecoveryBinding(document);
            var entry = document.Entries.FirstOrDefault(e => e.Id == document.SelectedEntryId);
            // Counts as saved only when the editor has no study or shows the entry's unchanged
            // archived result. Edits to the detail stay unsaved.
            if (session.Study is null || entry is not null && DetailMatchesBatch(entry)) MarkRecoverySaved();
            Status.Text = BatchL("Lote guardado en ", "Batch saved to ") + path;
            return true;
        }
        catch (Exception failure)
        {
            Status.Text = UiText.TranslateDisplay(failure.Message);
            Dialogs.Message(this, failure.Message, "Prime · revise este paso");
            return false;
        }
        finally
        {
            // Runs even after a failed save: the window is re-enabled, the workspace refreshed,
            // and an "after-save" capture appended.
            busy = false; IsEnabled = true; BusyBar.Visibility = Visibility.Collapsed;
            RefreshBatchWorkspace();
            await CaptureRecoveryAsync("after-save");
        }
    }

    /// <summary>Opens (or brings forward) the batch manager on the open batch; its changes refresh the workspace.</summary>
    void Batch_Click(object sender, RoutedEventArgs e)
    {
        // Only one manager exists at a time; a second click brings it forward.
        if (batchManagerWindow is { } open) { open.Activate(); return; }
        var window = new PrimeBatchWindow
        {
            Owner = this,
            CurrentOptions = () => ReadOptions(true),
            Publish = PublishBatchAsync,
            OpenPreparation = OpenPreventiveReferencePreparationAsync
        };
        // The manager opens on the current batch and path only when one is open; otherwise it
        // starts without a document.
        if (batchDocument is { } document) window.Load(document, batchDocumentPath);
        window.DocumentChanged += (_, args) => BatchDocument_Changed(this, args);
        // Clearing the reference on close lets the next click create a new manager.
        window.Closed += (_, _) => { batchManagerWindow = null; RefreshBatchWorkspace(); };
        batchManagerWindow = window;
        window.Show();
    }

    /// <summary>The batch manager hands over a saved batch; an unsaved editor is guarded first unless it is the batch already open.</summary>
    async Task PublishBatchAsync(PrimeBatchDocument document, string path)
    {
        // Handing over the same instance needs no confirmation. A different document replaces the
        // editor, so unsaved work is confirmed first.
        if (!ReferenceEquals(document, batchDocument) && !await ConfirmRecoveryReplacementAsync()) return;
        await Work(BatchL("Abriendo el lote en el estudio…", "Opening the batch in the studio…"), (ct, _) => ApplyBatchDocumentAsync(document, path, ct), false);
    }

    // ---- Same-revision report export ----
    /// <summary>
    /// Exports the session once (native/, the archived-results report of PrimeReports.ExportBatchAsync, whose headings
    /// the summary is cut at, with the map figure drawn by this studio: the captured all-ramps average of the sample
    /// when there is one) and derives a full report and a summary of that same revision beside it; nothing is overwritten.
    /// </summary>
    async Task ExportSameRevisionReportsAsync()
    {
        if (busy || session.Study is not { } study) return;
        var dialog = new OpenFolderDialog { Title = BatchL("Carpeta donde crear la exportación", "Folder in which to create the export") };
        if (Directory.Exists(resultsRoot)) dialog.InitialDirectory = resultsRoot;
        if (Dialogs.Show(dialog, this) != true) return;
        // Characters invalid in file names become underscores; for example, "a/b:c" becomes
        // "a_b_c" on Windows.
        string name = string.Concat(study.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // The folder name adds a local-time suffix in yyyyMMdd-HHmmss format, so each export gets
        // its own folder.
        string output = Path.Combine(dialog.FolderName, $"{name}_{DateTime.Now:yyyyMMdd-HHmmss}");
        await Work(BatchL("Exportando informes de la misma revisión…", "Exporting same-revision reports…"), async (ct, p) =>
        {
            // An existing folder is refused rather than merged, so earlier exports are never
            // overwritten.
            if (Directory.Exists(output)) throw new IOException(BatchL("La carpeta ya existe; no se sobrescribe: ", "The folder already exists and is not overwritten: ") + output);
            Directory.CreateDirectory(output);
            string native = Path.Combine(output, "native"), language = UiText.Language;
            var map = session.Map;
            // Without a map, no map section is exported. The DOSY mass model maps to "DOSY", and
            // any other model to "ZenteTix".
            var mapOptions = new ReportMapOptions { Mode = map is null ? "none" : map.Options.Mass.Model == "DOSY" ? "DOSY" : "ZenteTix" };
            string[]? rampIds = null;
            // A captured all-ramps average for this sample takes the place of the live map. Its
            // axis mode picks the section and its ramp ids limit the report.
            if (session.CapturedAverageReports.TryGetValue(PrimeRampMeanReport.SampleKey(study), out string? captured))
            {
                // The captured average covers every ramp of its acquisition; the library binds it to them and to this ramp.
                var average = await ReportMapCapturedAverage.ReadAverageAsync(captured, ct);
                mapOptions = new ReportMapOptions { Mode = average.AxisMode == "DOSY" ? "DOSY" : "ZenteTix", Source = "frozen-average" };
                rampIds = PrimeCapturedAverageReportBinding.RampIds(average);
            }
            // The session is exported as a one-item batch into native/. The full report and
            // summary below are derived from that folder.
            await PrimeReports.ExportBatchAsync([session], native, ct, mapOptions, new PlotReportFigures(Dispatcher), p, reportRampIds: rampIds);
            // ExportBatchAsync writes no manifest.json; its COMPLETED.json receipt lists every file with its SHA-256.
            string manifest = TraceabilityService.ComputeFileSha256(Path.Combine(native, "COMPLETED.json"));
            // The revision label combines the UTC export time with the first 12 characters of the
            // receipt's hash, so both documents name the same set of files.
            string revision = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'") + " · " + manifest[..12];
            bool es = language == "es";
            await Task.Run(() => FrozenPrimeReportDocument.Create(native, output, es ? "informe_completo.docx" : "full_report.docx", es ? "resumen.docx" : "summary.docx",
                es ? "informe_completo.html" : "full_report.html", es ? "resumen.html" : "summary.html", language, revision, manifest), ct);
            p.Report(BatchL("Informes exportados en ", "Reports exported to ") + output);
        }, false);
        // The final status is replaced only when native/ was written and the operation reported
        // completion.
        if (Directory.Exists(Path.Combine(output, "native")) && Status.Text.StartsWith("Operación completada", StringComparison.Ordinal))
            Status.Text = BatchL("Informe completo y resumen de la misma revisión en ", "Full report and summary of the same revision in ") + output;
    }

    // ---- «Preparar DOSY / ZenteTix» ----
    /// <summary>
    /// Opens the wizard at a step. Its conditions apply to the next calculation; when results exist they may be
    /// recalculated under them at once (Preparation.Recalculate). A gradient calibration makes a derived study.
    /// </summary>
    async Task PrepareAsync(int step)
    {
        if (busy) return;
        PreparationWindow wizard;
        // A wizard that cannot be built for the current study reports its message in the status
        // and nothing else happens.
        try { wizard = new PreparationWindow(this, Study, ReadOptions(false), session.Instrument, step); }
        catch (Exception failure) { Status.Text = failure.Message; return; }
        if (wizard.ShowDialog() != true) return;
        // A gradient calibration yields a recoded study that replaces the current one. This needs
        // the same confirmation as any other replacement.
        if (wizard.CalibratedStudy is { } recoded)
        {
            if (!await ConfirmRecoveryReplacementAsync()) return;
            await Work(BatchL("Aplicando la calibración de gradiente en una copia derivada…", "Applying the gradient calibration to a derived copy…"), (_, _) =>
            {
                SetStudy(recoded); session.Instrument = PrimeJson.Clone(wizard.Instrument);
                return Task.CompletedTask;
            });
            return;
        }
        if (wizard.Result is not { } options) return;
        // Any map, peak, peak list, distribution or linear fit counts as an existing result.
        bool results = session.Map is not null || session.Peak is not null || session.Peaks.Count > 0 || session.Distributions.Count > 0 || session.LinearFits is { Count: > 0 };
        // Without results, or when the user answers No, the conditions are only stored for the
        // next calculation.
        if (!results || Dialogs.Message(this, BatchL("¿Recalcular ahora el mapa y los resultados con estas condiciones? «No» las deja preparadas para el próximo cálculo; los resultados actuales no cambian.",
                "Recalculate the map and results with these conditions now? “No” keeps them for the next calculation; current results do not change."),
                BatchL("Preparar DOSY / ZenteTix", "Prepare DOSY / ZenteTix"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            session.Instrument = PrimeJson.Clone(wizard.Instrument);
            UpdateEditableOptions(options, BatchL("Condiciones preparadas para el próximo cálculo; resultados anteriores intactos.", "Conditions prepared for the next calculation; earlier results unchanged."));
            return;
        }
        await Work(BatchL("Recalculando con las condiciones preparadas…", "Recalculating with the prepared conditions…"), async (ct, p) =>
        {
            // The recalculation runs off the UI thread on the current session and returns a new
            // one. The old session stays in place if it fails or is cancelled.
            var current = session;
            var next = await Task.Run(() => Preparation.Recalculate(current, options, wizard.Instrument, p, ct), ct);
            ct.ThrowIfCancellationRequested();
            session = next;
            // Controls are synced with loading raised, so their change handlers do not treat the
            // new values as user edits.
            loading = true;
            try { SyncOptionControls(); } finally { loading = false; }
            // The map is asserted non-null here, since the recalculation runs only when results
            // existed.
            Plot.Set(Study, session.Map!, true); UpdateMapUi(); RetainScientificConfigurationBaseline();
        });
    }
}
