/*
 * Drives a batch document through planning, opening, saving, selection, reference review,
 * calculation and reporting. Each action button sends its work through GuardAsync, which owns the
 * single CancellationTokenSource, locks the other buttons and turns exceptions into status text or
 * a warning dialog. Follow-up work such as the review dialog or handing the batch to the studio is
 * stored in `after` and runs only once the busy phase has ended. Refresh rebuilds the heading and
 * the entry list from `document` after every operation. Revisions from the review replace
 * `document` and clear `path`, so they must be saved before they can have revisions of their own.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

/// <summary>
/// Batch manager: plan ramps from a folder, review their references, calculate them and write the batch report,
/// through PrimeBatch, PrimeBatchDocuments, PrimeReferencePreflight.ReviewBatch and PrimeReports.ExportBatchAsync. A run
/// changes the document in place and raises DocumentChanged, so the studio's batch workspace follows it.
/// </summary>
internal sealed class PrimeBatchWindow : Window
{
    /// <summary>
    /// Pairs an entry with its display text. ToString returns that text so the ListBox shows it
    /// without a template, and ToggleAsync casts the selected rows back to reach Entry.
    /// </summary>
    sealed record EntryRow(PrimeBatchEntry Entry, string Text) { public override string ToString() => Text; }

    /// <summary>
    /// Extended selection lets several ramps be highlighted and toggled in one action.
    /// </summary>
    readonly ListBox entries = new() { SelectionMode = SelectionMode.Extended, MinHeight = 240 };
    /// <summary>
    /// Item values are null, "DOSY", "ZenteTix" or "none", and ReportChoice reads them.
    /// </summary>
    readonly ComboBox reports = new() { MinWidth = 380, Margin = new Thickness(6, 0, 0, 0) };
    readonly TextBlock heading = StudioUi.Text("", 15, true), status = StudioUi.Text("", 12, false);
    /// <summary>
    /// Shown only while busy: SetBusy switches it with the buttons.
    /// </summary>
    readonly ProgressBar bar = new() { IsIndeterminate = true, Height = 6, Visibility = Visibility.Collapsed };
    readonly WrapPanel actions = new();
    /// <summary>
    /// Kept out of the action loop so SetBusy can enable it exactly when the other buttons are
    /// disabled.
    /// </summary>
    readonly Button cancel;
    /// <summary>
    /// Non-null only while GuardAsync runs a piece of work; IsBusy is derived from it.
    /// </summary>
    CancellationTokenSource? cancellation;
    /// <summary>
    /// May be the studio's own object handed over by Load, so edits made here are visible to the
    /// studio.
    /// </summary>
    PrimeBatchDocument? document;
    /// <summary>
    /// An empty path means the current document has not been saved; RequireSaved and the heading
    /// test its length.
    /// </summary>
    string path = "";
    /// <summary>Work that must run after the busy phase ends (a dialog, or handing the batch to the studio).</summary>
    Func<Task>? after;

    /// <summary>The studio's validated options, used as the recipe of newly planned ramps.</summary>
    internal Func<PrimeMapOptions>? CurrentOptions { get; init; }
    /// <summary>Hands a saved batch to the studio's workspace.</summary>
    internal Func<PrimeBatchDocument, string, Task>? Publish { get; init; }
    /// <summary>Opens one ramp of the preflight in the studio for its individual preparation.</summary>
    internal Func<PrimeReferencePreflightItem, Task>? OpenPreparation { get; init; }
    /// <summary>
    /// Raised by SetBusy on entering and leaving the busy phase, and on every progress report.
    /// </summary>
    internal event EventHandler? DocumentChanged;

    public PrimeBatchWindow()
    {
        Title = Forms.L("Gestor de lotes · PelbeTor Prime", "Batch manager · PelbeTor Prime");
        Width = 980; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Every action goes through GuardAsync, so a second click while work is running is
        // ignored.
        foreach (var (es, en, work) in new (string, string, Func<CancellationToken, Task>)[]
        {
            ("Planificar desde carpeta…", "Plan from folder…", PlanAsync), ("Abrir lote…", "Open batch…", OpenAsync), ("Guardar como…", "Save as…", SaveAsync),
            ("Incluir / excluir", "Include / exclude", ToggleAsync), ("Revisar referencias…", "Review references…", ReviewAsync), ("Calcular…", "Calculate…", RunAsync),
            ("Informe del lote…", "Batch report…", ReportAsync), ("Mostrar en el estudio", "Show in the studio", ShowAsync)
        })
            actions.Children.Add(Forms.Button(Forms.L(es, en), async (_, _) => await GuardAsync(work)));
        // Calls CancelOperation directly rather than through GuardAsync, so it can act while
        // another operation holds the guard.
        cancel = Forms.Button(Forms.L("Cancelar", "Cancel"), (_, _) => CancelOperation());
        cancel.IsEnabled = false;
        actions.Children.Add(cancel);
        reports.ItemsSource = new[]
        {
            new Forms.Labelled<string?>(null, Forms.L("Informe de cada rampa con figura ZenteTix; sin informe de lote", "Per-ramp reports with the ZenteTix figure; no batch report")),
            new Forms.Labelled<string?>("DOSY", Forms.L("Informes con mapa DOSY por muestra", "Reports with a DOSY map per sample")),
            new Forms.Labelled<string?>("ZenteTix", Forms.L("Informes con mapa ZenteTix por muestra", "Reports with a ZenteTix map per sample")),
            new Forms.Labelled<string?>("none", Forms.L("Informes sin mapas", "Reports without maps"))
        };
        // Index 1 makes reports with a DOSY map per sample the default.
        reports.SelectedIndex = 1;
        var reportRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        reportRow.Children.Add(StudioUi.Text(Forms.L("Informes:", "Reports:"), 12, true));
        reportRow.Children.Add(reports);
        var top = new StackPanel { Children = { heading, actions, reportRow } };
        var bottom = new StackPanel { Children = { bar, status } };
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top); root.Children.Add(bottom); root.Children.Add(entries);
        Content = root;
        // Closing during work is refused and cancellation is requested instead; the user has to
        // close again once the work has stopped.
        Closing += (_, e) => { if (IsBusy) { e.Cancel = true; CancelOperation(); } };
        Refresh();
    }

    public bool IsBusy => cancellation is not null;
    public void CancelOperation() => cancellation?.Cancel();

    /// <summary>Works on the studio's open batch (the same document object).</summary>
    internal void Load(PrimeBatchDocument batch, string file) { document = batch; path = file; Refresh(); }

    /// <summary>
    /// Runs one operation at a time. The work sets `after` instead of opening follow-up dialogs
    /// itself, because those may start another GuardAsync, and that would return at once while
    /// IsBusy is still true.
    /// </summary>
    async Task GuardAsync(Func<CancellationToken, Task> work)
    {
        // Re-entry returns silently instead of queuing the work.
        if (IsBusy) return;
        cancellation = new CancellationTokenSource();
        SetBusy(true);
        try { await work(cancellation.Token); }
        catch (OperationCanceledException) { status.Text = Forms.L("Cancelado. Los resultados completados se conservan.", "Cancelled. Completed results are kept."); }
        catch (PrimeReferencePreflightException blocked) { status.Text = blocked.Report.Summary(UiText.Language); after = () => ResolveAsync(blocked.Report); }
        catch (Exception failure) { status.Text = UiText.TranslateDisplay(failure.Message); Dialogs.Message(this, failure.Message, "Prime · " + Forms.L("lote", "batch"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { cancellation.Dispose(); cancellation = null; SetBusy(false); Refresh(); }
        // `after` is cleared before it is awaited, so a nested GuardAsync (as in ResolveAsync) can
        // set a fresh follow-up without that follow-up being lost or run twice.
        if (after is { } next) { after = null; await next(); }
    }

    void SetBusy(bool busy)
    {
        bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The cancel button is also a child of `actions`, so it is disabled here too; the next
        // line must come after this loop to enable it again.
        foreach (var button in actions.Children.OfType<Button>()) button.IsEnabled = !busy;
        cancel.IsEnabled = busy;
        reports.IsEnabled = !busy;
        // Lets the studio's batch workspace follow the window's busy state.
        DocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    void Refresh()
    {
        bool es = UiText.Language == "es";
        heading.Text = document is null ? Forms.L("Sin lote: planifique desde una carpeta o abra un lote.", "No batch: plan from a folder or open a batch.")
            : $"{document.Name} · {document.State} · {(es ? "informe" : "report")} {document.ReportState} · {(path.Length == 0 ? (es ? "sin guardar" : "not saved") : path)}";
        // Row text example: a selected pending entry reads "☑ sample · experiments · pending". The
        // detail is added only when it is non-empty, and the report state only when it is not
        // "not-requested".
        entries.ItemsSource = document?.Entries.Select(e => new EntryRow(e, $"{(e.Selected ? "☑" : "☐")} {e.Sample} · {e.Experiments} · {e.State}"
            + (e.Detail.Length == 0 ? "" : " · " + UiText.TranslateDisplay(e.Detail)) + (e.ReportState is "not-requested" ? "" : $" · {(es ? "informe" : "report")} {e.ReportState}"))).ToArray();
    }

    /// <summary>
    /// The exception reaches GuardAsync's general handler, which shows the message as a warning.
    /// </summary>
    PrimeBatchDocument Require() => document ?? throw new InvalidOperationException(Forms.L("Planifique o abra un lote primero.", "Plan or open a batch first."));

    /// <summary>
    /// Needs both a recorded path and an existing file, because revisions name the saved file as
    /// their parent.
    /// </summary>
    string RequireSaved() => path.Length > 0 && File.Exists(path) ? path
        : throw new InvalidOperationException(Forms.L("Guarde el lote antes de crear una revisión; el archivo guardado es su origen.", "Save the batch before making a revision; the saved file is its parent."));

    /// <summary>
    /// Progress&lt;T&gt; is created on the UI thread, so the callback runs there and can touch the
    /// controls and refresh the list while the batch is calculated.
    /// </summary>
    IProgress<string> Progress() => new Progress<string>(text => { status.Text = UiText.TranslateDisplay(text); Refresh(); DocumentChanged?.Invoke(this, EventArgs.Empty); });

    /// <summary>Map options of the chosen report kind; null asks for per-ramp reports with the ZenteTix figure only.</summary>
    ReportMapOptions? ReportChoice() => (reports.SelectedItem as Forms.Labelled<string?>)?.Item is { } mode ? new ReportMapOptions { Mode = mode } : null;

    /// <summary>
    /// Returns the chosen folder joined with prefix, an underscore and the local time as
    /// yyyyMMdd-HHmmss, or null if the dialog is dismissed; the subfolder itself is not created
    /// here.
    /// </summary>
    string? NewFolder(string title, string prefix)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return Dialogs.Show(dialog, this) == true ? Path.Combine(dialog.FolderName, $"{prefix}_{DateTime.Now:yyyyMMdd-HHmmss}") : null;
    }

    /// <summary>One entry per complete ramp found in the folder, each with the studio's recipe and its own title weighings.</summary>
    async Task PlanAsync(CancellationToken ct)
    {
        var dialog = new OpenFolderDialog { Title = Forms.L("Carpeta de la muestra (experimentos Bruker numerados)", "Sample folder (numbered Bruker experiments)") };
        if (Dialogs.Show(dialog, this) != true) return;
        string root = dialog.FolderName;
        var fields = Dialogs.Fields(this, Forms.L("Planificar lote", "Plan batch"),
            Forms.L("Se detectan las rampas completas de la carpeta y se revisarán antes de calcular. No se modifica ningún archivo.", "The folder's complete ramps are detected and reviewed before calculating. No file is changed."),
            ("name", Forms.L("Nombre del lote", "Batch name"), Path.GetFileName(root)), ("process", Forms.L("Número de procesado pdata", "pdata process number"), "1"),
            ("bin", Forms.L("Puntos por bin espectral", "Points per spectral bin"), "16"));
        if (fields is null) return;
        // Non-numeric input makes int.Parse throw, which GuardAsync reports as a warning.
        int process = int.Parse(fields["process"]), bin = int.Parse(fields["bin"]);
        var recipe = CurrentOptions?.Invoke() ?? new PrimeMapOptions();
        // The token is passed to Task.Run only, so it can stop discovery before it starts but not
        // while it is running.
        var items = await Task.Run(() => PrimeBatch.Discover(root, process), ct);
        if (items.Length == 0) throw new InvalidOperationException(Forms.L("No se detectó ninguna rampa completa en la carpeta.", "No complete ramp was found in the folder."));
        var requests = items.Select(item =>
        {
            // Each ramp gets its own clone of the recipe, so editing one entry's options cannot
            // change another's. The weighings and concentration-mass ratio found for that ramp
            // replace the recipe's values.
            var options = PrimeJson.Clone(recipe);
            options.Mass.Weighings = item.Options.Mass.Weighings; options.Mass.ConcentrationMassRatio = item.Options.Mass.ConcentrationMassRatio;
            item.Options = options;
            return new PrimeBatchRequest(root, process, bin, item);
        }).ToArray();
        // A freshly planned batch has no file yet, so the path is cleared.
        document = PrimeBatchDocuments.Create(fields["name"], requests); path = "";
        status.Text = Forms.L($"{requests.Length} rampas planificadas. Guarde el lote, revise las referencias y calcule.", $"{requests.Length} ramps planned. Save the batch, review references and calculate.");
    }

    async Task OpenAsync(CancellationToken ct)
    {
        var dialog = new OpenFileDialog { Filter = Forms.L("Lote Prime", "Prime batch") + "|*.prime-batch.json;batch.prime.json|JSON|*.json" };
        if (Dialogs.Show(dialog, this) != true) return;
        // The full path is kept so RequireSaved and the heading use a stable absolute name.
        document = await PrimeBatchDocuments.OpenAsync(dialog.FileName, ct); path = Path.GetFullPath(dialog.FileName);
        status.Text = Forms.L("Lote abierto; los resultados archivados no se recalculan.", "Batch opened; archived results are not recalculated.");
    }

    async Task SaveAsync(CancellationToken ct)
    {
        var batch = Require();
        // Suggests the current file name, or a default name when the batch has never been saved.
        var dialog = new SaveFileDialog { Filter = Forms.L("Lote Prime", "Prime batch") + "|*.prime-batch.json", FileName = path.Length == 0 ? "lote.prime-batch.json" : Path.GetFileName(path) };
        if (Dialogs.Show(dialog, this) != true) return;
        string file = Path.GetFullPath(dialog.FileName);
        await PrimeBatchDocuments.SaveAsync(file, batch, ct);
        path = file;
        status.Text = Forms.L("Lote guardado en ", "Batch saved to ") + file;
        // Deferred through `after` so the studio receives the batch only after the busy phase has
        // ended.
        if (Publish is { } publish) after = () => publish(batch, file);
    }

    /// <summary>Flips the selection of the highlighted ramps that still wait for calculation.</summary>
    Task ToggleAsync(CancellationToken ct)
    {
        Require();
        // Only pending entries with no session change; highlighted rows in any other state are
        // skipped without notice.
        foreach (var row in entries.SelectedItems.Cast<EntryRow>().Where(r => r.Entry.Session is null && r.Entry.State == "pending")) row.Entry.Selected = !row.Entry.Selected;
        return Task.CompletedTask;
    }

    async Task ReviewAsync(CancellationToken ct)
    {
        // An unsaved batch is reviewed with a null file path.
        var batch = Require(); string? saved = path.Length == 0 ? null : path;
        var report = await Task.Run(() => PrimeReferencePreflight.ReviewBatch(batch, saved, ct), ct);
        status.Text = report.Summary(UiText.Language);
        // The review dialog opens from `after`, because its actions may start a nested GuardAsync.
        after = () => ResolveAsync(report);
    }

    /// <summary>Shows the review and carries out the chosen action; revisions are new documents that must be saved under a new name.</summary>
    async Task ResolveAsync(PrimeReferencePreflightReport report)
    {
        // Does nothing unless the dialog is confirmed.
        var dialog = new ReferencePreflightWindow(this, report);
        if (dialog.ShowDialog() != true) return;
        var batch = Require();
        // Blocked items are those without an archived result that cannot be calculated; they are
        // the fallback targets when no row is selected.
        var blocked = report.Items.Where(i => !i.ArchivedResult && !i.CanCalculate).ToArray();
        var item = dialog.SelectedItem ?? blocked.FirstOrDefault();
        switch (dialog.ActionChoice)
        {
            case PrimeReferencePreflightAction.Continue:
                status.Text = Forms.L("Referencias revisadas: puede calcular.", "References reviewed: you may calculate.");
                break;
            // If there is no item or no OpenPreparation handler, no case matches and nothing
            // happens.
            case PrimeReferencePreflightAction.ReviewPoints when item is not null && OpenPreparation is { } open:
                await open(item);
                break;
            case PrimeReferencePreflightAction.WithoutReference:
                // Either the single selected item or every blocked item.
                string[] targets = dialog.SelectedItem is { } one ? [one.Id] : [.. blocked.Select(i => i.Id)];
                // Runs in its own guard; this works because ResolveAsync is reached through
                // `after`, after the outer guard has been released.
                await GuardAsync(async ct =>
                {
                    // Checked inside the guard, so an unsaved batch becomes a warning dialog
                    // rather than an unhandled exception.
                    string parent = RequireSaved();
                    Fork(await Task.Run(() => PrimeReferenceResolutionBatch.WithoutReferences(batch, parent, targets, dialog.Reason, Environment.UserName, dialog.Acknowledged, ct), ct));
                });
                break;
            case PrimeReferencePreflightAction.TransferSuggested or PrimeReferencePreflightAction.ChangeTransferSource when item is not null:
                // Suggestions apply only to the TransferSuggested choice and are reduced to one
                // per SourceSha256; ChangeTransferSource passes null.
                var suggested = dialog.ActionChoice == PrimeReferencePreflightAction.TransferSuggested
                    ? report.Suggestions.Where(s => s.TargetId == item.Id).Select(s => s.Source).DistinctBy(s => s.SourceSha256).ToArray() : null;
                // A cloned calibration with internal references turned off is used for choosing
                // the transfer, so the item's own options are not modified.
                var calibration = PrimeJson.Clone(item.Options.Calibration); calibration.UseInternalReferences = false;
                ReferenceFactorTransferDecision? decision;
                // This runs outside any guard, so no cancellation token is available, and a
                // failure only updates the status line.
                try { decision = await PrimeReferenceTransferWorkflow.ChooseDecisionAsync(this, item.Study, calibration, CancellationToken.None, suggested); }
                catch (Exception failure) { status.Text = UiText.TranslateDisplay(failure.Message); return; }
                if (decision is null) return;
                await GuardAsync(async ct =>
                {
                    string parent = RequireSaved();
                    // The decision applies only to the chosen item, keyed by its Id.
                    Fork(await Task.Run(() => PrimeReferenceTransferBatch.Fork(batch, parent, new Dictionary<string, ReferenceFactorTransferDecision> { [item.Id] = decision }, ct), ct));
                });
                break;
        }
    }

    /// <summary>
    /// The revision replaces the working document and is unsaved, so path is cleared and it must be
    /// saved before it can have revisions of its own.
    /// </summary>
    void Fork(PrimeBatchDocument revision)
    {
        document = revision; path = "";
        status.Text = Forms.L("Nueva revisión del lote preparada: guárdela con otro nombre. El lote de origen y sus resultados no cambian.", "New batch revision prepared: save it under another name. The parent batch and its results are unchanged.");
    }

    /// <summary>Calculates the selected pending ramps into a new folder (batch.prime.json is rewritten at each step), then shows the batch in the studio.</summary>
    async Task RunAsync(CancellationToken ct)
    {
        var batch = Require();
        // Dismissing the folder dialog ends the run without an error.
        if (NewFolder(Forms.L("Carpeta en la que crear los resultados del lote", "Folder in which to create the batch results"), "lote") is not { } folder) return;
        var figures = new PlotReportFigures(Dispatcher);
        await PrimeBatch.RunAsync(batch, folder, Progress(), ct, figures, ReportChoice(), figures);
        // After the run, the batch's file is the batch.prime.json inside the results folder,
        // replacing any earlier path.
        path = Path.Combine(folder, "batch.prime.json");
        status.Text = $"{batch.State} · {folder}" + (batch.ReportDetail.Length == 0 ? "" : " · " + UiText.TranslateDisplay(batch.ReportDetail));
        if (Publish is { } publish) after = () => publish(batch, path);
    }

    /// <summary>Writes the report of the ramps already completed into a new folder; missing selected ramps are named, never averaged.</summary>
    async Task ReportAsync(CancellationToken ct)
    {
        var batch = Require();
        // Only entries with a session count as completed ramps.
        var sessions = batch.Entries.Where(e => e.Session is not null).Select(e => e.Session!).ToArray();
        if (sessions.Length == 0) throw new InvalidOperationException(Forms.L("No hay rampas completadas que informar.", "There are no completed ramps to report."));
        if (NewFolder(Forms.L("Carpeta en la que crear el informe del lote", "Folder in which to create the batch report"), "informe_lote") is not { } folder) return;
        // Lists the selected ramps that have no session, each as "sample · experiments: state", so
        // the report can name them.
        string[] missing = [.. batch.Entries.Where(e => e.Selected && e.Session is null).Select(e => $"{e.Sample} · {e.Experiments}: {e.State}")];
        // Unlike RunAsync, which passes null for per-ramp reports only, an empty choice here falls
        // back to a default ReportMapOptions.
        await PrimeReports.ExportBatchAsync(sessions, folder, ct, ReportChoice() ?? new ReportMapOptions(), new PlotReportFigures(Dispatcher), Progress(), missing);
        status.Text = Forms.L("Informe del lote escrito en ", "Batch report written to ") + folder;
    }

    Task ShowAsync(CancellationToken ct)
    {
        // The studio receives only a saved batch, together with its file path.
        var batch = Require(); string file = RequireSaved();
        if (Publish is { } publish) after = () => publish(batch, file);
        return Task.CompletedTask;
    }
}
