/*
 * Links an archived local TTMS reference to the current session and batch, and can then fork a
 * pending revision of the matching ramp into a new batch file. That file is written by a
 * verify-then-rename sequence that never replaces an existing file. The same partial class adds a
 * reference preflight button whose review loop regenerates a report, shows it and applies the
 * chosen action until the user continues or gives up. It can also open a fresh individual session
 * for one preflight item. These methods share the window's `session`, `batchDocument`, `busy` and
 * `cancellation` state, and they recheck fingerprints and hashes after every await or dialog, so a
 * ramp or batch edited meanwhile aborts the work instead of being overwritten.
 */
using System;
using System.IO;
using System.Threading;
using System.Text.Json;
using PelbeTor.Core;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The archive link is added to the session and open batch first and stays there whatever
    /// happens later. The optional fork works from a clone of the batch taken before that link was
    /// added, and any later change to the live batch, its content or the ramp stops it.
    /// </summary>
    internal async Task RegisterReferenceSourceArchiveAsync(PrimeStudy source, ReferenceInputHash archive, CancellationToken ct)
    {
        if (session.Study?.Fingerprint != source.Fingerprint) throw new InvalidOperationException("The current ramp changed while archiving its reference; the saved archive remains independent and can be selected explicitly.");
        // `before` is cloned before the archive is added below, so the fork is based on the batch
        // as it was, while `current` keeps the live reference for identity checks.
        PrimeBatchDocument current = batchDocument, before = current == null ? null : PrimeJson.Clone(current);
        // Path and stored hash are captured now because the live fields may change during the
        // awaits and dialogs that follow.
        string parentPath = batchDocumentPath, parentHash = batchDocumentFileSha256;
        PrimeTtmsReferenceArchives.ValidateLinks(new[] { archive });
        // Duplicates are detected by the exact Path and Sha256 pair, so the same path with a
        // different hash is added as a separate link.
        session.ReferenceSourceArchives ??= new(); if (!session.ReferenceSourceArchives.Any(p=>p.Path==archive.Path&&p.Sha256==archive.Sha256)) session.ReferenceSourceArchives.Add(archive);
        if (batchDocument != null) { batchDocument.ReferenceSourceArchives ??= new(); if (!batchDocument.ReferenceSourceArchives.Any(p=>p.Path==archive.Path&&p.Sha256==archive.Sha256)) batchDocument.ReferenceSourceArchives.Add(archive); }
        MarkRecoveryDirty(); Status.Text = UiText.Language == "es" ? "TTMS local archivado y conectado explícitamente. Guarde la sesión/lote para conservar el enlace. No se ha calculado ILT/mapa ni transferido el factor; resultados anteriores intactos." : "Local TTMS archived and explicitly linked. Save the session/batch to retain its link. No ILT/map or factor transfer has run; prior results are unchanged.";
        // Without a saved batch file on disk there is no parent to pin, so the method ends with
        // the archive linked but no revision prepared.
        if (before == null || string.IsNullOrWhiteSpace(parentPath) || !File.Exists(parentPath)) return;
        // An entry matches only if its process number, its full root path (trailing separators
        // removed, compared case-insensitively) and its experiment list in the same order all
        // agree with the source. No match ends quietly, while several matches make SingleOrDefault
        // throw outside the catch below.
        var target = before.Entries.SingleOrDefault(e => e.ProcessNumber == source.SourceProcessNumber && Path.GetFullPath(e.Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(Path.GetFullPath(source.Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) && PrimeBatchDocuments.ParseExperiments(e.Experiments).SequenceEqual(source.Rows.Select(r=>r.Experiment))); if (target == null) return;
        // This hash is the baseline for both later staleness checks, which catch edits made to the
        // same batch object while the user answers the prompts.
        var currentBatchHash = PrimeJson.Hash(batchDocument);
        bool es = UiText.Language == "es";
        // No is the default button, so dismissing or pressing Enter leaves only the archive link
        // in place.
        if (MessageBox.Show(this, es ? "¿Preparar una NUEVA revisión pendiente de esta rampa con el TTMS que acaba de archivar? El resultado anterior permanece en el lote guardado. No se calcula nada ni se cambian otras rampas. Tendrá que guardar el nuevo lote con otro nombre." : "Prepare a NEW pending revision of this ramp using the TTMS just archived? The previous result remains in the saved batch. Nothing is calculated and other ramps are not changed. Save the new batch under another name.", es ? "Nueva configuración local TTMS" : "New local TTMS recipe", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            PrimeBatchDocument updated = null;
            string reason = es ? "Confirmación explícita en el flujo de archivo TTMS: preparar sólo esta misma rampa como nueva configuración pendiente con el archivo local recién guardado; conservar resultados anteriores y demás rampas." : "Explicit confirmation in the TTMS archive workflow: prepare only this same ramp as a new pending recipe using the local archive just saved; retain all previous results and other ramps.";
            // A stored hash is reused only when it has 64 characters, the length of a hex SHA-256.
            // Otherwise the parent file is hashed again.
            ReferenceInputHash parentPin = new(parentPath, parentHash?.Length == 64 ? parentHash : TraceabilityService.ComputeFileSha256(parentPath));
            // The parent file must still match its pin before a revision is forked from it.
            SharedReferenceAttenuation.VerifyInputs(new[] { parentPin }, ct);
            updated = await Task.Run(() => PrimeLocalReferenceArchiveBinding.ForkPending(before, parentPath, target.Id, archive, Environment.UserName, reason, true, ct), ct);
            // Three independent checks: the batch object was not replaced, its content hash is
            // unchanged, and the study fingerprint still matches the source ramp.
            if (batchDocument != current || PrimeJson.Hash(batchDocument) != currentBatchHash || session.Study?.Fingerprint != source.Fingerprint) throw new InvalidOperationException("The batch or current ramp changed while preparing the future recipe; the saved TTMS archive remains available.");
            var dialog = new SaveFileDialog { Filter = "Prime batch|*.prime-batch.json", FileName="TTMS_local_nueva_revision_pendiente.prime-batch.json", OverwritePrompt=true, Title=es ? "Guardar lote futuro NUEVO · no sustituir anteriores" : "Save NEW future batch · do not replace earlier files" };
            if (Dialogs.Show(dialog, this) != true) return;
            // Repeated after the save dialog so that any change made before it closed is not
            // written to the new file.
            if (batchDocument != current || PrimeJson.Hash(batchDocument) != currentBatchHash || session.Study?.Fingerprint != source.Fingerprint) throw new InvalidOperationException("The batch or ramp changed before saving; the current editor is retained.");
            string saved = await SaveNewProspectiveBatchAsync(dialog.FileName, updated, parentPin, source.Root, ct);
            Status.Text = es ? "Lote futuro nuevo guardado en "+saved+". Cierre el editor y abra ese archivo para calcular. El contexto actual y los resultados anteriores permanecen intactos; no se ha ejecutado ILT/mapa." : "New future batch saved to "+saved+". Close the editor and open that file to calculate. The current context and previous results remain unchanged; no ILT/map has run.";
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException) { Status.Text=(es ? "TTMS archivado, pero no se preparó la revisión pendiente. Guarde/revise el lote y vuelva a intentarlo: " : "TTMS archived, but the pending revision was not prepared. Save/review the batch and retry: ")+ex.Message; }
    }
    /// <summary>
    /// Rejects a destination that equals the parent file, equals the acquisition root or lies
    /// inside it, or that already exists. The destination folder must also already exist and no
    /// folder on its path may be a reparse point.
    /// </summary>
    internal static void ValidateProspectiveBatchDestination(string destination, string parentFile, string originalRoot)
    {
        destination = Path.GetFullPath(destination); parentFile = Path.GetFullPath(parentFile); originalRoot = Path.GetFullPath(originalRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator is appended so that a sibling folder sharing the root's name prefix is not
        // treated as inside it. With root C:\data\ramp, C:\data\ramp\x.json is rejected but
        // C:\data\ramp2\x.json is allowed.
        if (destination.Equals(parentFile, StringComparison.OrdinalIgnoreCase) || destination.Equals(originalRoot, StringComparison.OrdinalIgnoreCase) || destination.StartsWith(originalRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("A future batch must use a new path outside its parent and immutable acquisition root.");
        // GetAttributes succeeds for an existing file or folder, which leads to the throw. Only
        // the two not-found exceptions are swallowed, so the IOException thrown here still
        // propagates.
        try { File.GetAttributes(destination); throw new IOException("The destination already exists; no previous file is overwritten."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        var parent=new DirectoryInfo(Path.GetDirectoryName(destination)); if(!parent.Exists) throw new DirectoryNotFoundException("Choose an existing, explicit destination folder.");
        // Walks every ancestor up to the drive root and checks each one's reparse-point flag.
        for(var d=parent; d!=null; d=d.Parent) if((d.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Future batch destinations must not traverse junctions or symbolic links.");
    }
    /// <summary>
    /// Saves a clone of the document only after the destination is validated and every pinned input
    /// verifies. The clone is written to a temporary file in the destination folder, read back,
    /// validated and compared by hash. Inputs and destination are then checked again before the
    /// temporary file is moved into place without overwrite. Returns the full destination path.
    /// </summary>
    internal static async Task<string> SaveNewProspectiveBatchAsync(string destination,PrimeBatchDocument document,ReferenceInputHash parentPin,string originalRoot,CancellationToken ct)
    {
        destination=Path.GetFullPath(destination); ValidateProspectiveBatchDestination(destination,parentPin.Path,originalRoot);
        // The clone fixes the content that is written and hashed, so later changes to `document`
        // by the caller cannot change what is written.
        SharedReferenceAttenuation.VerifyInputs(new[]{parentPin},ct); var snapshot=PrimeJson.Clone(document); PrimeBatchDocuments.Validate(snapshot);
        foreach(var p in snapshot.ReferenceSourceArchives??new()) SharedReferenceAttenuation.VerifyInputs(new[]{p},ct);
        foreach(var e in snapshot.Entries){var p=e.LocalReferenceSourceArchive; if(p!=null) SharedReferenceAttenuation.VerifyInputs(new[]{p},ct);}
        if(snapshot.ReferenceTransferRevision!=null) SharedReferenceAttenuation.VerifyInputs(new[]{snapshot.ReferenceTransferRevision.ParentFile},ct);
        if(snapshot.ReferenceFreeRevision!=null) SharedReferenceAttenuation.VerifyInputs(new[]{snapshot.ReferenceFreeRevision.ParentFile},ct);
        // The temporary file sits in the same folder so the final move stays a rename on the same
        // volume. The GUID suffix keeps concurrent saves apart. `owned` marks whether this call
        // created the temporary file.
        string temporary=Path.Combine(Path.GetDirectoryName(destination),"."+Path.GetFileName(destination)+".pending-"+Guid.NewGuid().ToString("N")); bool owned=false;
        try
        {
            // CreateNew fails if the name already exists, and `owned` is set only after creation
            // succeeds, so the cleanup below never deletes a file this call did not create.
            // Flush(true) asks the OS to push buffered data to disk before the file is read back.
            await using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough|FileOptions.Asynchronous)){owned=true; await JsonSerializer.SerializeAsync(stream,snapshot,PrimeJson.Options,ct); await stream.FlushAsync(ct); stream.Flush(true);}            
            // The round-trip check requires that the file on disk parses, passes validation and
            // hashes identically to the snapshot.
            var reread=await PrimeJson.ReadAsync<PrimeBatchDocument>(temporary,ct); PrimeBatchDocuments.Validate(reread); if(PrimeJson.Hash(reread)!=PrimeJson.Hash(snapshot)) throw new InvalidDataException("The pending future batch failed literal serialization verification.");
            // Inputs and destination are verified again right before the move because they may
            // have changed during the write. Move with overwrite false throws if the destination
            // appeared meanwhile, and clearing `owned` after a successful move leaves the renamed
            // file alone.
            ct.ThrowIfCancellationRequested(); SharedReferenceAttenuation.VerifyInputs(new[]{parentPin},ct); foreach(var p in snapshot.ReferenceSourceArchives??new()) SharedReferenceAttenuation.VerifyInputs(new[]{p},ct); foreach(var e in snapshot.Entries){var p=e.LocalReferenceSourceArchive; if(p!=null) SharedReferenceAttenuation.VerifyInputs(new[]{p},ct);} ValidateProspectiveBatchDestination(destination,parentPin.Path,originalRoot); File.Move(temporary,destination,false); owned=false; return destination;
        }
        finally { if(owned&&File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Creates the preflight button in the map header, keeps the desktop localizer from
    /// retranslating it, and keeps the Prime localization in step with language changes until the
    /// window closes.
    /// </summary>
    private void InitializeReferencePreflight()
    {
        RegisterName(referencePreflightButton.Name, referencePreflightButton);
        PelbeTor.DesktopUi.DesktopUiLocalization.SetSkip(referencePreflightButton, true);
        ((Panel)((Panel)MapHeading.Parent).Children[1]).Children.Insert(2, referencePreflightButton);
        LocalizePrimeControls(); UiText.LanguageChanged += InvalidatePrimeLocalization; Closed += (_, _) => UiText.LanguageChanged -= InvalidatePrimeLocalization;
        referencePreflightButton.Click += async (_, _) =>
        {
            // Options are replaced only when the reviewed result hashes differently from the
            // session's options. A null result or identical options leave the editor untouched.
            if (busy || session.Study == null) return; try { var reviewed = await ReviewReferencesBeforeCalculationAsync(ReadOptions(true)); if (reviewed != null && PrimeJson.Hash(reviewed) != PrimeJson.Hash(session.Options)) UpdateEditableOptions(reviewed, BatchL("Configuración futura revisada explícitamente; mapas y resultados anteriores intactos.", "Future settings explicitly reviewed; existing maps and results unchanged.")); } catch (Exception ex) { Status.Text = ex.Message; }
        };
    }
    /// <summary>
    /// Runs at most eight rounds of generating a report in the background and showing it. Continue
    /// returns the current options, and the other actions change `options` and loop to a fresh
    /// report. A null return means busy, cancelled or dismissed, and exhausting the rounds throws.
    /// </summary>
    private async Task<PrimeMapOptions> ReviewReferencesBeforeCalculationAsync(PrimeMapOptions request)
    {
        // The owner session, study fingerprint and editor options hash form the baseline that
        // FailIfFutureSettingsChanged compares against before and after each step.
        var options = PrimeJson.Clone(request); var owner = session; string studyHash = Study.Fingerprint, editorHash = PrimeJson.Hash(ReadOptions(true));
        for (int attempt = 0; attempt < 8; attempt++)
        {
            FailIfFutureSettingsChanged(options, owner, studyHash, editorHash);
            PrimeReferencePreflightReport report = null;
            if (busy) return null;
            // The busy state and disabled panels are restored in the finally block whether the
            // report succeeds, fails or is cancelled.
            busy = true; cancellation = new(); BusyBar.Visibility = Visibility.Visible; CancelButton.IsEnabled = true; ExplorerPanel.IsEnabled=Plot.IsEnabled=InspectorPanel.IsEnabled=false; RefreshBatchWorkspace();
            try
            {
                var ct = cancellation.Token; var snapshot = PrimeJson.Clone(Study); string archivedPath = batchDocumentPath;
                // Collects center and half-width pairs from this study's distributions and peaks.
                // Items belonging to other studies are excluded by fingerprint.
                var ownRegions = session.Distributions.Where(d=>d.StudyFingerprint==snapshot.Fingerprint).Select(d=>(d.Ppm,d.HalfWidth)).Concat(session.Peaks.Where(p=>p.StudyFingerprint==snapshot.Fingerprint).Select(p=>(p.CenterPpm,p.HalfWidthPpm))).ToArray();
                // True when the current peak, any distribution or any stored peak of this study
                // carries an original-point extraction.
                bool hasOriginalPoint = session.Peak is { StudyFingerprint: var peakFingerprint, OriginalPointExtraction: not null } && peakFingerprint==snapshot.Fingerprint || session.Distributions.Any(d=>d.StudyFingerprint==snapshot.Fingerprint&&d.OriginalPointExtraction!=null) || session.Peaks.Any(p=>p.StudyFingerprint==snapshot.Fingerprint&&p.OriginalPointExtraction!=null);
                report = await Task.Run(() => PrimeReferencePreflight.Generate(options, snapshot, ownRegions, hasOriginalPoint, archivedPath, ct), ct);
            }
            catch (OperationCanceledException) { return null; }
            finally { cancellation.Dispose(); cancellation=null; busy=false; BusyBar.Visibility=Visibility.Collapsed; CancelButton.IsEnabled=false; ExplorerPanel.IsEnabled=Plot.IsEnabled=InspectorPanel.IsEnabled=true; RefreshBatchWorkspace(); }
            // The check is run again because the editor or session may have changed while the
            // report was being generated.
            if (report == null) return null; FailIfFutureSettingsChanged(options, owner, studyHash, editorHash); var dialog = new ReferencePreflightWindow(this, report);
            if (dialog.ShowDialog() != true) return null; FailIfFutureSettingsChanged(options, owner, studyHash, editorHash);
            switch (dialog.ActionChoice)
            {
                case PrimeReferencePreflightAction.Continue: return options;
                case PrimeReferencePreflightAction.ReviewPoints:
                    // Adjusted options are used only if the preparation window is accepted and
                    // returns a non-null result.
                    var preview = new PreparationWindow(this, Study, options, session.Instrument, PrimeWizardStep.PointReview); if (preview.ShowDialog() == true) { var adjusted = preview.Result; if (adjusted != null) options = PrimeJson.Clone(adjusted); }
                    break;
                case PrimeReferencePreflightAction.WithoutReference:
                    options=PrimeReferenceResolutionBatch.WithoutReference(options,Study,dialog.Reason,Environment.UserName,dialog.Acknowledged);
                    break;
                case PrimeReferencePreflightAction.TransferSuggested: case PrimeReferencePreflightAction.ChangeTransferSource:
                    var transferred=PrimeJson.Clone(options.Calibration);
                    // When internal references are in use the user must confirm a switch to
                    // transfer. Answering No breaks out of the switch, and the loop repeats with
                    // unchanged options.
                    if(transferred.UseInternalReferences){if(Dialogs.Message(this,BatchL("¿Preparar transferencia EN VEZ de referencias locales sólo para esta configuración futura? Las definiciones y resultados anteriores se conservan.","Prepare transfer INSTEAD OF local references only for this future recipe? Definitions and previous results are retained."),"Prime · fTTMS",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)break;transferred.UseInternalReferences=false;}
                    // For a suggested transfer, the report's suggested sources are passed, each
                    // SourceSha256 at most once. Changing the source passes null instead. This
                    // call is not tied to the review's cancellation token, and a null result keeps
                    // the previous calibration.
                    var prepared=await PrimeReferenceTransferWorkflow.PrepareCurrentAsync(this,Study,transferred,CancellationToken.None,dialog.ActionChoice==PrimeReferencePreflightAction.TransferSuggested?report.Suggestions.Select(s=>s.Source).DistinctBy(s=>s.SourceSha256).ToArray():null); if(prepared!=null)options.Calibration=prepared;
                    break;
            }
        }
        throw new InvalidOperationException(BatchL("Demasiados cambios durante la revisión. Cierre y revise otra vez; no se ha calculado.","Too many changes during review. Close and review again; nothing has been calculated."));
    }
    /// <summary>
    /// After a recovery-replacement confirmation, discards the current session and opens a new one
    /// built from clones of the item's study and options. The study's originals are verified before
    /// the swap, and the batch workspace is detached before the point-review step opens.
    /// </summary>
    private async Task OpenPreventiveReferencePreparationAsync(PrimeReferencePreflightItem item)
    {
        if (busy||!await ConfirmRecoveryReplacementAsync()) return; var ramp=PrimeJson.Clone(item.Study); ramp.VerifyOriginals(); session=new(){Study=ramp,Options=PrimeJson.Clone(item.Options)}; projectPath=""; physicalInput=null; selected=null; DetachBatchWorkspace(); RefreshSession(); MarkRecoveryDirty();
        Status.Text=BatchL("Paso individual abierto para esta rampa exacta. Revise/guarde su sesión y después añádala al lote; no se transfiere la máscara a otra importación.","Individual preparation opened for this exact ramp. Review/save its session, then add it to the batch; its mask is not transferred to another import."); await PrepareAsync(PrimeWizardStep.PointReview);
    }
}
