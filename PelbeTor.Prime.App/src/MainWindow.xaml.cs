/*
 * Runs the offscreen self-checks, fingerprints analysis settings, keeps the batch view in step
 * with its document and opens the Beatrix station dialog. The self-check helpers share one
 * SelfCheckState: passing checks are appended to its list and shown windows are tracked. The
 * station host gets callbacks, each read when called. One reports the busy flag and one snapshots
 * the current study as strings. Planning runs on a worker thread. Execution routes through an
 * orchestrator, then clears the busy flag and re-enables Run and Batch whether Beatrix refuses or
 * proceeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.SharedUI;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A false value throws at once, so the first failing check ends the run, and only passing
    /// texts reach state.checks.
    /// </summary>
    private static void RecordCheck(bool value, string text, ref SelfCheckState state)
    {
        if (!value)
            throw new InvalidOperationException("English/Advanced: " + text);
        state.checks.Add(text);
    }

    /// <summary>
    /// The window is placed at -10000,-10000, so it is created and laid out without being seen or
    /// activated. It is registered before Show so it is still tracked if showing fails.
    /// </summary>
    private static void ShowOffScreen(Window window, ref SelfCheckState state)
    {
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -10000;
        window.Top = -10000;
        state.windows.Add(window);
        window.Show();
        // Forces a layout pass so checks can read real sizes right after showing.
        window.UpdateLayout();
    }

    /// <summary>
    /// Equal values in every listed member give the same hash, and members not listed never change
    /// it. The paths are included, so a different project, output or MATLAB location changes the
    /// fingerprint.
    /// </summary>
    internal static string AnalysisSettingsFingerprint(AnalysisSettings s) =>
        PrimeJson.Hash(new {
            s.CustomCalibration,
            s.ProbeType,
            s.CorrectTemperature,
            s.ReferenceTemperatureK,
            s.ManualTemperatureK,
            s.UseAcquisitionTemperature,
            s.ApplyConcentrationCorrection,
            s.MolecularCalibration,
            s.MolecularCalibrationOrigin,
            s.ConcentrationLaw,
            s.ConcentrationK,
            s.ConcentrationNu,
            s.ConcentrationParameterSource,
            s.MinimumReferenceRSquared,
            s.ReferenceFitMethod,
            s.ReferenceCombinationMode,
            s.ReferenceFactorOverrideReason,
            s.PeakExtractionMode,
            s.PeakHalfWindowPoints,
            s.PeakSearchRadiusPpm,
            s.ProjectRoot,
            s.OutputRoot,
            s.MatlabExecutable
        });

    /// <summary>
    /// With no selection or a non-string Tag the right side is null, so only a descriptor whose Id
    /// is null matches.
    /// </summary>
    private bool IsSelectedMethod(DiffusionAlgorithmDescriptor x) =>
        x.Id == (Method.SelectedItem as ComboBoxItem)?.Tag as string;

    private void BatchDocument_Changed(object sender, EventArgs args)
    {
        // The event may be raised off the UI thread. On another thread the refresh is queued
        // without waiting; on the UI thread it runs at once.
        if (Dispatcher.CheckAccess())
            RefreshBatchWorkspace();
        else
            Dispatcher.BeginInvoke(new Action(RefreshBatchWorkspace));
    }

    private void OpenBeatrixStation()
    {
        // The lambda reads Study and ReadOptions(true) each time the orchestrator calls it, so it
        // sees values current at routing time.
        BeatrixPrimeStationOrchestrator orchestrator = new(() => (Study, ReadOptions(true)));
        var host = new BeatrixStationUiHost
        {
            IsBusy = StationIsBusy,
            ScientificContext = StationScientificContext,
            ContextSha256 = StationContextSha256,
            Spectrum = StationSpectrum,
            PrepareAsync = async (request, cancellation) =>
            {
                // Passing the token to Task.Run as well skips planning entirely if it is cancelled
                // before it starts.
                var plan = await Task.Run(() => CreatePlan(true, null, cancellation), cancellation);
                return new BeatrixStationUiPlan(request, "melratia.planning.v1.1", plan.Draft.Manifest, plan.Analysis.CoreSolverBacked);
            },
            ExecuteAsync = async (plan, progress, cancellation) =>
            {
                // ConfigureAwait(true) resumes on the UI thread, which the control and busy-flag
                // updates below require.
                BeatrixPrimeStationPlan routed = await orchestrator.RouteAsync(plan.Request, session.Study?.Rows, new DirectoryInfo(Path.Combine(session.Root.FullName, "Beatrix")), progress, cancellation).ConfigureAwait(true);
                cancellation.ThrowIfCancellationRequested();
                // Refuses when the advisory is incomplete, when there is no context, or when a
                // station packet came back without an embedding. With an incomplete advisory and
                // reason "R", the message ends " advisory NO-GO: R.".
                if (!routed.Approval.AdvisoryComplete || routed.Context is null || (routed.Embedding is null && routed.StationPacket is not null))
                {
                    // On refusal, as on the success path, Undo and Redo are enabled only when their
                    // stacks hold entries.
                    busy = false; CancelButton.IsEnabled = false; Run.IsEnabled = Batch.IsEnabled = true; RefreshUndoRedo();
                    return "Beatrix made no workspace change. Target release " + routed.Approval.TargetVersion + (routed.Approval.AdvisoryComplete ? "" : " advisory NO-GO: " + routed.Approval.Reason) + ".";
                }
                // Stores the context only when it is absent, so an existing cache entry is kept.
                if (!InterpretationContextCache.TryGet(routed.Context, InterpretationAlgorithm.Prime, out _))
                    InterpretationContextCache.Store(routed.Context, InterpretationAlgorithm.Prime);
                // The busy flag is cleared before the allowed module effects are applied.
                busy = false; ApplyAllowedBeatrixEffects(routed.NextModules);
                CancelButton.IsEnabled = false; Run.IsEnabled = Batch.IsEnabled = true; Undo.IsEnabled = UndoStack.Count != 0; Redo.IsEnabled = RedoStack.Count != 0;
                // A null embedding is reported as plain "Harper", otherwise as "Scribe-hybrid
                // Harper".
                return $"Beatrix routed {(routed.Embedding is null ? "Harper" : "Scribe-hybrid Harper")} {routed.Approval.TargetVersion}. Context {routed.Context.Sha256}. Modules: {string.Join(", ", routed.NextModules)}.";
            }
        };
        // Modal with this window as owner, so the call returns only once the station closes.
        new BeatrixStationWindow(this, host, PelbeTor.Core.UiText.Language).ShowDialog();
    }

    private bool StationIsBusy() => busy;

    private BeatrixStationScientificContext StationScientificContext()
    {
        PrimeStudy study = session.Study;
        // With no study loaded, the context carries only a placeholder name and no entries.
        if (study is null)
            return new BeatrixStationScientificContext("No active study", new Dictionary<string, string>());
        PrimeMapOptions options;
        // These exception types become an "incomplete" context carrying the message, and any other
        // exception propagates.
        try { options = ReadOptions(false); }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException or InvalidOperationException)
        {
            return new BeatrixStationScientificContext(study.Name, new Dictionary<string, string>
            {
                ["editorStatus"] = "incomplete",
                ["editorIssue"] = exception.Message,
                ["synthetic"] = study.Synthetic.ToString()
            });
        }
        // Null when there are no rows, which is why the first-acquisition fields fall back to
        // "unknown".
        var first = study.Rows.FirstOrDefault();
        // Temperatures use invariant G9 formatting, so rows at 298.15 K and 310 K give a range of
        // "298.15–310".
        return new BeatrixStationScientificContext(study.Name, new Dictionary<string, string>
        {
            ["synthetic"] = study.Synthetic.ToString(),
            ["acquisitionKind"] = study.Kind.ToString(),
            ["spectraCount"] = study.Spectra.Length.ToString(),
            ["sourcePointsPerBin"] = study.SpectralBinPoints.ToString(),
            ["engine"] = options.Solver.Engine,
            ["method"] = options.Solver.Algorithm,
            ["internalReferencesEnabled"] = options.Calibration.UseInternalReferences.ToString(),
            ["targetTemperatureK"] = options.Calibration.TargetTemperatureK.ToString("G9", System.Globalization.CultureInfo.InvariantCulture),
            ["massModel"] = options.Mass.Model,
            ["encodingEvidence"] = study.EncodingEvidence,
            ["firstAcquisitionSequence"] = first?.Sequence ?? "unknown",
            ["firstAcquisitionNucleus"] = first?.Nucleus ?? "unknown",
            ["firstAcquisitionSolvent"] = first?.Solvent ?? "unknown",
            ["firstAcquisitionTitle"] = first?.Title ?? "unknown",
            ["acquisitionTemperatureRangeK"] = study.Rows.Length == 0 ? "unknown" : study.Rows.Min(x => x.TemperatureK).ToString("G9", System.Globalization.CultureInfo.InvariantCulture) + "–" + study.Rows.Max(x => x.TemperatureK).ToString("G9", System.Globalization.CultureInfo.InvariantCulture)
        });
    }
}
