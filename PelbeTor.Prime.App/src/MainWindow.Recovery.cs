/*
 * Restores the main window from saved recovery snapshots and drives the local undo/redo history.
 * PrepareRecoveryAsync validates a snapshot off the UI thread. If the snapshot references a saved
 * batch, it also checks that file's SHA-256 and identity. Only after that does
 * PublishPreparedRecovery swap the window's session, batch and editor state. Undo, redo and the
 * history picker first capture the current working copy, then prepare, select the journal entry
 * and publish. ConfirmRecoveryReplacementAsync and RecoveryClosing offer saving before work is
 * replaced or the window closes, while the busy, recoveryApplying, recoveryClosing and loading
 * flags keep these paths from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using System.Windows.Controls;
 using System.Windows;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    /// <summary>
    /// Copies draft values into the editor controls; any key absent from the draft leaves its
    /// control unchanged. loading is held true during the assignments and then put back to its
    /// earlier value, so handlers that check it see no user edits. Combo boxes are matched by Tag
    /// string and keep their current item when no tag matches. An empty MfProtocol clears the
    /// selection. If MfProtocol is absent, the boolean Replay key is used instead: true selects
    /// "legacy-v1" and false selects "signed-v2". A null DistributionSettings result falls back to
    /// the defaults.
    /// </summary>
    void ApplyWorkingEditor(Dictionary<string,string> draft){var previous=loading;loading=true;try{foreach(var (k,b) in new Dictionary<string,TextBox>{{"DMin",DMin},{"DMax",DMax},{"PpmMin",PpmMin},{"PpmMax",PpmMax},{"Iterations",Iterations},{"Rank",Rank},{"Lambda",Lambda},{"HalfWidth",HalfWidth}}) if(draft.TryGetValue(k,out var v)) b.Text=v;if(draft.TryGetValue("Method",out var method))Method.SelectedItem=Method.Items.OfType<ComboBoxItem>().FirstOrDefault(i=>i.Tag?.ToString()==method)??Method.SelectedItem;if(draft.TryGetValue("Scale",out var scale))Scale.SelectedItem=Scale.Items.OfType<ComboBoxItem>().FirstOrDefault(i=>i.Tag?.ToString()==scale)??Scale.SelectedItem;if(draft.TryGetValue("Gaussian",out var gaussianValue)&&bool.TryParse(gaussianValue,out var gaussian))Gaussian.IsChecked=gaussian;if(draft.TryGetValue("SupportPreflight",out var supportPreflight)&&bool.TryParse(supportPreflight,out var support))SupportPreflight.IsChecked=support;if(draft.TryGetValue("AutomaticSupport",out var automaticSupport))automaticSupportChoice.Restore(JsonSerializer.Deserialize<AdaptiveDiffusionSupportOptions>(automaticSupport,PrimeJson.Options));if(draft.TryGetValue("DistributionSettings",out var distributionSourceJson))distributionSettings=JsonSerializer.Deserialize<AnalysisSettings>(distributionSourceJson,PrimeJson.Options)??DistributionAnalysis.Defaults();if(draft.TryGetValue("MfProtocol",out var protocol)){if(protocol.Length==0)MfProtocol.SelectedIndex=-1;else SelectMfProtocol(protocol);}else if(draft.TryGetValue("Replay",out var replay)&&bool.TryParse(replay,out var legacyReplay))SelectMfProtocol(legacyReplay?"legacy-v1":"signed-v2");if(draft.TryGetValue("MfV22Draft",out var mfV22Draft))mfV22Editor.RestoreDraft(JsonSerializer.Deserialize<Dictionary<string,string>>(mfV22Draft)??[]);RefreshMfProtocolControls();}finally{loading=previous;}RefreshScientificConfigurationNotice();}
    /// <summary>
    /// Throws if the snapshot, its session or its editor is missing, if any editor value is null,
    /// or if the selected coordinate is NaN or infinite. MfV22Draft is deserialized and discarded
    /// only so that malformed JSON fails here, before any window state is touched.
    /// </summary>
    static void ValidateRecoveryEditor(PrimeWorkingSnapshot saved){if(saved==null||saved.Session is not {}||saved.Editor is not {}||saved.Editor.Any(p=>p.Value==null)||saved.SelectedPpm is double selected&&!double.IsFinite(selected))throw RecoveryError("El editor o la coordenada seleccionada de la recuperación no son válidos.","The recovered working editor or selected coordinate is invalid.");if(saved.Editor!.TryGetValue("MfV22Draft",out var draft))_=JsonSerializer.Deserialize<Dictionary<string,string>>(draft);}
    /// <summary>
    /// The message is Spanish when UiText.Language is "es" and English otherwise; callers show it
    /// through the status text.
    /// </summary>
    static InvalidDataException RecoveryError(string es,string en)=>new(UiText.Language=="es"?es:en);
    /// <summary>
    /// A null reason yields an empty string, which PublishPreparedRecovery reads as "no notice"
    /// through its length check.
    /// </summary>
    static string RecoveryBatchWarning(string? reason)=>reason==null?"":UiText.Language=="es"?"Sólo se recuperó el detalle de la rampa: el lote no estaba guardado con este alcance. Guarde y vuelva a abrir el archivo del lote para conservar todas las muestras y rampas.":"Only the ramp detail was recovered: the batch was not saved with this scope. Save and reopen the batch file to retain every sample and ramp.";
    /// <summary>
    /// Runs on the thread pool and changes no window state, so every rejection leaves the current
    /// workspace intact. Without a batch reference, a study is required. With one, the reference
    /// needs a path, 64-character hash and binding values (the hex length of a SHA-256), and an
    /// "N"-format Guid id (32 hex digits, no hyphens). The file hash is checked before opening and
    /// again after all checks, so a file replaced meanwhile is rejected. The entry rules are: a
    /// named entry must exist; a restored study needs an entry whose study fingerprint matches;
    /// without a study, the entry must carry no session.
    /// </summary>
    Task<PreparedRecovery> PrepareRecoveryAsync(PrimeWorkingSnapshot saved,CancellationToken ct)=>Task.Run(async()=>{ct.ThrowIfCancellationRequested();ValidateRecoveryEditor(saved);var restored=PrimeJson.Clone(saved.Session);if(restored.Study!=null)PrimeArchiveValidation.ValidateArchive(restored);var editor=new Dictionary<string,string>(saved.Editor!);var reference=saved.BatchRecovery;if(reference==null){if(restored.Study==null)throw RecoveryError("La recuperación no contiene un estudio de trabajo ni la referencia de un lote guardado.","The recovery snapshot contains neither a working study nor a saved batch reference.");return new PreparedRecovery(restored,editor,saved.SelectedPpm,null,"","",saved.BatchUnavailableReason);}  if(string.IsNullOrWhiteSpace(reference.Path)||reference.Sha256?.Length!=64||reference.DocumentBinding?.Length!=64||!Guid.TryParseExact(reference.DocumentId,"N",out _))throw RecoveryError("La referencia del lote recuperado está incompleta. Se conserva el estado actual.","The recovered batch reference is incomplete. The current workspace is retained.");var path=Path.GetFullPath(reference.Path);ct.ThrowIfCancellationRequested();if(!File.Exists(path)||!string.Equals(TraceabilityService.ComputeFileSha256(path),reference.Sha256,StringComparison.OrdinalIgnoreCase))throw RecoveryError("Falta el archivo del lote guardado o ha cambiado su SHA256. Se conserva el estado actual.","The saved batch file is missing or its SHA256 has changed. The current workspace is retained.");var batch=await PrimeBatchDocuments.OpenAsync(path,ct).ConfigureAwait(false);if(batch.Id!=reference.DocumentId||BatchRecoveryBinding(batch)!=reference.DocumentBinding)throw RecoveryError("El lote guardado no corresponde al alcance o a las identidades de resultados recuperados. Se conserva el estado actual.","The saved batch no longer matches the recovered scope or result identities. The current workspace is retained.");var entry=batch.Entries.SingleOrDefault(e=>e.Id==reference.SelectedEntryId);if(reference.SelectedEntryId!=null&&entry==null||restored.Study!=null&&(entry?.Session?.Study==null||entry.SourceStudyFingerprint!=restored.Study.Fingerprint)||restored.Study==null&&entry?.Session!=null)throw RecoveryError("El detalle de rampa recuperado no pertenece a la entrada seleccionada del lote guardado. Se conserva el estado actual.","The recovered ramp detail does not belong to the selected saved batch entry. The current workspace is retained.");batch.SelectedEntryId=reference.SelectedEntryId;ct.ThrowIfCancellationRequested();if(!string.Equals(TraceabilityService.ComputeFileSha256(path),reference.Sha256,StringComparison.OrdinalIgnoreCase))throw RecoveryError("El lote guardado cambió durante la comprobación de recuperación. Se conserva el estado actual.","The saved batch changed while recovery was being checked. The current workspace is retained.");return new PreparedRecovery(restored,editor,saved.SelectedPpm,batch,path,reference.Sha256,null);},ct);
    /// <summary>
    /// Checking cancellation after preparation keeps a cancelled request from publishing a result
    /// that finished preparing.
    /// </summary>
    async Task ApplyRecoveryAsync(PrimeWorkingSnapshot saved,CancellationToken ct=default){var prepared=await PrepareRecoveryAsync(saved,ct);ct.ThrowIfCancellationRequested();PublishPreparedRecovery(prepared);}
    /// <summary>
    /// Synchronous path limited to snapshots without a batch reference, because verifying a batch
    /// needs file I/O. Unlike the async path, it validates the archive even when the session has no
    /// study.
    /// </summary>
    void ApplyRecovery(PrimeWorkingSnapshot saved){if(saved.BatchRecovery!=null)throw new InvalidOperationException("Restore saved batches with ApplyRecoveryAsync.");ValidateRecoveryEditor(saved);PrimeArchiveValidation.ValidateArchive(saved.Session);PublishPreparedRecovery(new PreparedRecovery(PrimeJson.Clone(saved.Session),new Dictionary<string,string>(saved.Editor!),saved.SelectedPpm,null,"","",saved.BatchUnavailableReason));}
    /// <summary>
    /// Refuses while any owned batch window is busy. The revision counter is bumped and the pending
    /// cancellation source is cancelled before fields are swapped. projectPath is cleared, so the
    /// restored state is no longer tied to a project file. Without a study, the plot, peak list and
    /// acquisition text are cleared and the title falls back to the batch name. loading is set
    /// again before ApplyWorkingEditor so it is true whatever the refresh did. The finally block
    /// resets both flags to false, not to their earlier values.
    /// </summary>
    void PublishPreparedRecovery(PreparedRecovery prepared){if(OwnedWindows.OfType<PrimeBatchWindow>().Any(w=>w.IsBusy))throw new InvalidOperationException(RL("Espere a que termine la operación del lote antes de restaurar el historial.","Finish the batch operation before restoring history."));recoveryApplying=true;loading=true;try{recoveryRevision++;cancellation?.Cancel();session=prepared.Session;batchDocument=prepared.Batch;batchDocumentPath=prepared.BatchPath;batchDocumentFileSha256=prepared.BatchSha256;RememberBatchRecoveryBinding(prepared.Batch);recoveryBatchNotice=RecoveryBatchWarning(prepared.BatchUnavailableReason);projectPath="";physicalInput=prepared.Session.Flow?.Study.Request;selected=prepared.SelectedPpm;alignmentNotice="";if(session.Study!=null)RefreshSession();else{Plot.Set(null,null,true);PeaksList.ItemsSource=null;AcquisitionInfo.Text="";StudyTitle.Text=prepared.Batch?.Name??"PelbeTor Prime";UpdateMapUi();}loading=true;ApplyWorkingEditor(prepared.Editor);if(selected is double point)SelectPpm(point);CloseOwnedRecoveryEditors();RefreshAdvice();UpdateAlgorithmRecipeInfo();RefreshBatchWorkspace();if(recoveryBatchNotice.Length>0)Status.Text=recoveryBatchNotice;}finally{loading=false;recoveryApplying=false;}}
    /// <summary>
    /// ToArray snapshots the owned windows first because closing a window changes OwnedWindows
    /// during the loop; help windows stay open.
    /// </summary>
    void CloseOwnedRecoveryEditors(){foreach(var window in OwnedWindows.Cast<Window>().ToArray())if(window is not HelpWindow)window.Close();}
    /// <summary>
    /// Returns silently while busy, without a journal, or during a restore or close. The current
    /// state is captured first so the state being left is kept in history, and a failed capture
    /// aborts the move. An explicit id overrides the undo/redo target. busy and the batch windows
    /// are checked again after each await. Preparing before SelectAsync means a rejected snapshot
    /// leaves the journal's selection unchanged. After publishing, recoveryDirty is cleared and any
    /// batch notice is appended to the status.
    /// </summary>
    async Task MoveRecoveryAsync(bool redo,string? id=null){if(busy||recovery==null||recoveryApplying||recoveryClosing)return;var captured=await CaptureRecoveryAsync("working-copy");if(!captured)return;var target=id==null?(redo?recovery.RedoTarget:recovery.UndoTarget):recovery.Entries.FirstOrDefault(e=>e.Id==id);if(busy)return;if(target==null){Status.Text=RL("No hay otro estado en el historial.","No other history revision is available.");return;}try{busy=true;IsEnabled=false;var saved=recovery.Read(target.Id);var prepared=await PrepareRecoveryAsync(saved,CancellationToken.None);if(OwnedWindows.OfType<PrimeBatchWindow>().Any(w=>w.IsBusy))throw new InvalidOperationException(RL("Espere a que termine la operación del lote.","Finish the batch operation first."));await recovery.SelectAsync(target.Id);PublishPreparedRecovery(prepared);RefreshUndoRedo();recoveryDirty=false;Status.Text=RL("Historial restaurado sin recalcular ni modificar archivos originales. Guarde una copia nueva.","History restored without recalculation or original-file changes. Save a new copy.")+(recoveryBatchNotice.Length==0?"":" "+recoveryBatchNotice);}catch(Exception ex){Status.Text=UiText.TranslateDisplay(ex.Message);}finally{busy=false;IsEnabled=true;}}
    /// <summary>
    /// Undo passes redo=false and Redo passes true; both go through MoveRecoveryAsync with no
    /// explicit entry id.
    /// </summary>
    public async void UndoRecovery_Click(object sender,RoutedEventArgs e)=>await MoveRecoveryAsync(false);
    public async void RedoRecovery_Click(object sender,RoutedEventArgs e)=>await MoveRecoveryAsync(true);
    public async void RecoveryHistory_Click(object sender, RoutedEventArgs e)
    {
        if (busy || recovery == null)
            return;
        // Capturing first makes the current state appear in the list, and a failed capture cancels
        // the picker.
        var captured = await CaptureRecoveryAsync("working-copy");
        if (!captured)
            return;
        // Current-journal entries come first, in reverse of their stored order, and carry the
        // entry itself. Recent snapshots from other sessions follow and carry the candidate
        // instead; a missing study name leaves the label ending after the separator.
        var items = recovery.Entries
            .Reverse()
            .Select(m => new RecoveryChoice(
                m.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture) + " · " + m.Reason,
                m, null))
            .ToList();
        items.AddRange(RecoveryJournal<PrimeWorkingSnapshot>.FindRecent(RecoveryRoot, "prime", PrimeJson.Options)
            .Select(c => new RecoveryChoice(
                c.Entry.CreatedUtc.ToLocalTime().ToString("g", UiText.Culture) +
                RL(" · otra sesión · ", " · previous session · ") + c.State.Session.Study?.Name,
                null, c)));
        var list = new ListBox
        {
            ItemsSource = items,
            DisplayMemberPath = nameof(RecoveryChoice.Label),
            Margin = new Thickness(12)
        };
        var restore = new Button
        {
            Content = RL("Restaurar revisión seleccionada", "Restore selected revision"),
            Margin = new Thickness(12),
            Padding = new Thickness(12)
        };
        DockPanel.SetDock(restore, Dock.Bottom);
        var content = new DockPanel();
        content.Children.Add(restore);
        content.Children.Add(list);
        var picker = new Window
        {
            Owner = this,
            Title = RL("Historial local · no sustituye resultados originales",
                "Local history · original results remain unchanged"),
            Width = 580,
            Height = 420,
            Content = content,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        RecoveryChoice? chosen = null;
        // The dialog closes only when an item is selected; clicking with no selection does
        // nothing.
        restore.Click += (_, _) =>
        {
            if (list.SelectedItem is RecoveryChoice choice)
            {
                chosen = choice;
                picker.DialogResult = true;
            }
        };
        if (picker.ShowDialog() == true && chosen != null)
        {
            // Journal entries go through MoveRecoveryAsync by id, so the redo flag is ignored. A
            // previous-session snapshot is applied through ApplyRecoveryAsync, which can verify a
            // batch reference, and is then captured into this journal under its own reason.
            if (chosen.Entry is { } moved)
            {
                await MoveRecoveryAsync(false, moved.Id);
            }
            else if (chosen.Candidate is { } previous)
            {
                try
                {
                    busy = true;
                    IsEnabled = false;
                    await ApplyRecoveryAsync(previous.State);
                    await CaptureRecoveryAsync("restored-previous-session");
                }
                catch (Exception ex)
                {
                    Status.Text = UiText.TranslateDisplay(ex.Message);
                }
                finally
                {
                    busy = false;
                    IsEnabled = true;
                }
            }
        }
    }
    /// <summary>
    /// Returns whether the caller may replace the current work; false means stay.
    /// </summary>
    async Task<bool> ConfirmRecoveryReplacementAsync()
    {
        if (busy)
            return false;
        // Nothing to keep when neither a study nor a batch is open, or when history is off (no
        // journal and none requested).
        if ((session.Study == null && batchDocument == null) ||
            (recovery == null && !recoveryRequested))
            return true;
        var saved = await CaptureRecoveryAsync("before-replace");
        // A successful capture with no unsaved changes needs no prompt.
        if (saved && !HasRecoveryChanges)
            return true;
        // The meaning of "No" depends on the capture: after a successful capture history still
        // holds the state; after a failed one the changes may be lost.
        var message = (saved
            ? RL("Hay cambios sin guardar. ¿Guardar antes de continuar?\nSí: guardar una copia. No: continuar; el historial local conserva el estado anterior. Cancelar: seguir en esta sesión.",
                "There are unsaved changes. Save before continuing?\nYes: save a copy. No: continue; local history retains the preceding state. Cancel: remain in this session.")
            : RL("No se pudo conservar la última copia de trabajo.\nSí: guardar el proyecto antes de continuar. No: descartar explícitamente los cambios no guardados; podrían perderse. Cancelar: seguir trabajando.",
                "The latest working copy could not be retained.\nYes: save the project before continuing. No: explicitly discard unsaved changes; they may be lost. Cancel: keep working."));
        if (batchDocument != null)
            message += session.Study == null
                ? RL("\n\nEste contexto sólo contiene un lote: Sí guarda el archivo con todas sus muestras y rampas.",
                    "\n\nThis context only contains a batch: Yes saves the file with all samples and ramps.")
                : RL("\n\nEl detalle editable se guarda como proyecto independiente. El lote conserva sus resultados aceptados, sin sustituirlos por los cambios del editor; si su alcance no está guardado, se pedirá guardar también el archivo del lote.",
                    "\n\nThe editable detail is saved as a separate project. The batch retains its accepted results without replacing them with editor changes; if its scope is not saved, you will also be asked to save the batch file.");
        var decision = Dialogs.Message(
            this,
            message,
            RL("Conservar el trabajo", "Keep your work"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        if (decision == MessageBoxResult.Cancel)
            return false;
        // A batch-only context saves just the batch. Otherwise the project is saved, and the batch
        // file as well when no saved batch reference exists. Any refused or failed save returns
        // false, while "No" falls through to true.
        if (decision == MessageBoxResult.Yes)
        {
            if (session.Study == null)
                return batchDocument != null && await SaveBatchWithDialogAsync();
            if (!await SaveWorkingProjectAsync())
                return false;
            if (batchDocument != null && !HasSavedBatchRecoveryReference &&
                !await SaveBatchWithDialogAsync())
                return false;
        }
        return true;
    }

    /// <summary>
    /// The first pass cancels the close, captures, asks, closes the journal and then posts Close
    /// again. The second pass returns at the recoveryClosed check and lets the window close.
    /// </summary>
    async void RecoveryClosing(object? sender, CancelEventArgs e)
    {
        if (recoveryClosed || (recovery == null && !recoveryRequested))
            return;
        if (recoveryClosing)
        {
            e.Cancel = true;
            return;
        }
        // While busy, the handler returns without cancelling, so the close goes ahead without a
        // capture or prompt.
        if (busy || batchManagerWindow?.IsBusy == true)
            return;
        // Cancel must be set before the first await, because the event reads it as soon as this
        // async void handler yields.
        e.Cancel = true;
        recoveryClosing = true;
        // Stops periodic captures during the close; the timer restarts if the user cancels or an
        // error occurs.
        recoveryTimer.Stop();
        try
        {
            await CaptureRecoveryAsync("before-close");
            if (!await ConfirmRecoveryReplacementAsync())
            {
                recoveryTimer.Start();
                return;
            }
            recoveryClosing = true;
            if (recovery != null)
                await recovery.CloseAsync();
            recoveryClosed = true;
            // Close is posted to run after this handler returns instead of being called from
            // inside the Closing event.
            Dispatcher.BeginInvoke(new Action(Close));
        }
        catch (Exception ex)
        {
            Status.Text = UiText.TranslateDisplay(ex.Message);
            recoveryTimer.Start();
        }
        finally
        {
            // Cleared on every path, including after Close is posted, which is why recoveryClosed
            // rather than this flag guards the second pass.
            recoveryClosing = false;
        }
    }
}
