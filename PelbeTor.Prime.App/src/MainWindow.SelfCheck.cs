/*
 * Drives an off-screen main window through a scripted session and records a named check after each
 * step: start-up state, demo loading, peak marking, zoom, map calculation, projection band
 * selection, theme switch, Spanish relabelling and PNG export. Any exception stops the sequence
 * and becomes the failure text. The finally block closes every window in the state, including its
 * recovery journal, and restores the language and theme. The log then goes to a file and the
 * console, and the return value is the exit code: 0 on success, 1 on failure.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>
/// The self-check run ("check" or "capture" argument): a window laid out off screen works through the demo in English,
/// then Spanish; each check that passes is recorded and the first that fails ends the run. Capture also keeps the
/// figures of the window and plot in the chosen folder. The log is written beside them.
/// </summary>
public partial class MainWindow
{
    /// <summary>The run's captured state: checks passed so far and the windows it opened.</summary>
    private struct SelfCheckState
    {
        /// <summary>
        /// Descriptions of the checks passed, in order, for the log.
        /// </summary>
        public List<string> checks;
        /// <summary>
        /// Windows opened during the run, closed in the finally block.
        /// </summary>
        public List<Window> windows;
    }

    internal static async Task<int> RunSelfCheckAsync(string preferencesPath, string? captureFolder, bool capture)
    {
        var state = new SelfCheckState { checks = [], windows = [] };
        // Without a capture folder, a new temp folder named by mode and local time is used;
        // GetFullPath makes a relative folder absolute.
        string folder = Path.GetFullPath(captureFolder ?? Path.Combine(Path.GetTempPath(), $"PelbeTorPrime-{(capture ? "capture" : "check")}-{DateTime.Now:yyyyMMdd-HHmmss}"));
        Directory.CreateDirectory(folder);
        // The language and theme are saved here so the finally block can restore them.
        string language = UiText.Language, failure = "";
        bool dark = PrimeTheme.IsDark;
        try
        {
            // English first, because the text checks below compare against English strings.
            UiText.Language = "en";
            var window = new MainWindow(preferencesPath) { Width = 1440, Height = 900 };
            // Peak analysis opens its own window; it is not part of this run.
            window.Plot.PeakActivated -= window.OpenPeakAnalysis;
            ShowOffScreen(window, ref state);
            // Each UI action is followed by Settle, so later checks see finished layout and
            // localization.
            await Settle(window);
            RecordCheck(window.Title.StartsWith("PelbeTor Prime · Scientific studio · ", StringComparison.Ordinal), "the title names the studio and its version", ref state);
            RecordCheck(window.session.Study is null && window.Plot.ActiveMap is null && !window.CancelButton.IsEnabled && window.BusyBar.Visibility == Visibility.Collapsed,
                "start-up shows the empty plot page with idle controls", ref state);
            RecordCheck(window.FindName("ProjectionRebuildButton") is Button { IsEnabled: false } && window.FindName("PrimeReferencePreflight") is Button,
                "the extra buttons are in place; projection rebuild waits for a map", ref state);
            RecordCheck((window.Method.SelectedItem as ComboBoxItem)?.Tag as string == DiffusionAlgorithmCatalogue.SelectionId(FreshSupportOptions().Solver),
                "the options show the fresh default method", ref state);

            window.LoadDemo(); await Settle(window);
            PrimeStudy study = window.Study;
            RecordCheck(study.Synthetic && window.peaks.Length > 0 && window.PeaksList.Items.Count == window.peaks.Length, "the demo loads and its maxima are listed", ref state);
            // If the demo had no peaks, MaxBy yields null, the next line throws, and the catch
            // records the failure.
            var strongest = window.peaks.MaxBy(p => p.Height)!;
            window.Plot.SmokeDoubleClick(strongest.Ppm); await Settle(window);
            // The marked maximum may lie up to 0.12 ppm from the clicked position.
            RecordCheck(window.Plot.MarkedPeak is { } marked && Math.Abs(marked.Ppm - strongest.Ppm) <= .12 && window.selected == marked.Ppm,
                "a double-click in the spectrum marks and selects the local maximum", ref state);
            string view = window.Plot.ThemeViewFingerprint;
            // One wheel notch (delta 120) at mid-width, 60 px from the top, must both report
            // handling and change the view fingerprint.
            RecordCheck(window.Plot.HandleWheel(new Point(window.Plot.ActualWidth / 2, 60), 120) && window.Plot.ThemeViewFingerprint != view, "the wheel zooms the spectrum", ref state);
            window.Plot.FitSignals();

            var options = window.ReadOptions(true);
            // The map is calculated directly off the UI thread and then wired into the session and
            // plot by hand.
            var map = await Task.Run(() => MapPipeline.Calculate(study, options, new Progress<string>(), CancellationToken.None));
            window.session.Map = map; window.session.Options = options;
            window.Plot.Set(study, map, true); window.UpdateMapUi(); window.RefreshFigureExport(); await Settle(window);
            RecordCheck(window.Plot.ActiveMap == map && window.MapHeading.Text == "DOSY · diffusion" && window.ResultText.Text.Length > 0 && window.ExportButton.IsEnabled,
                "the map is calculated, drawn and summarised", ref state);
            RecordCheck(window.FindName("ProjectionRebuildButton") is Button { IsEnabled: true }, "projection rebuild is offered once a map exists", ref state);
            // The projection checks run only when the map has bands.
            if (map.Projection is { Bands.Length: > 0 } projection)
            {
                // Clicks the first profile at its highest bin; combo index 1 must then match plot
                // band 0.
                int bin = Array.IndexOf(projection.Profiles[0], projection.Profiles[0].Max());
                window.Plot.SmokeProjectionClick(0, bin); await Settle(window);
                RecordCheck(window.Band.SelectedIndex == 1 && window.Plot.SelectedBand == 0 && window.ResultText.Text == window.BandDescription(map, 0),
                    "a click on a projection curve selects and describes its band", ref state);
                RecordCheck(!window.Plot.ProjectionSelectionBounds(0).IsEmpty && window.Plot.ProjectionLabels.Length + window.Plot.ProjectionHiddenLabelCount >= 1,
                    "the selected band is outlined and the bands are labelled", ref state);
            }
            if (capture) Capture(window, Path.Combine(folder, "prime-window-en.png"));

            view = window.Plot.ThemeViewFingerprint;
            // Switches to the opposite theme, and the line after next switches back; the export
            // name gives the theme it was written in.
            PrimeTheme.Apply(!dark); window.Plot.RefreshTheme(); await Settle(window);
            RecordCheck(window.Plot.ThemeViewFingerprint == view, "switching the theme keeps the view", ref state);
            if (capture) window.Plot.ExportPng(Path.Combine(folder, dark ? "prime-plot-light.png" : "prime-plot-dark.png"), new PngExportOptions(), true);
            PrimeTheme.Apply(dark); window.Plot.RefreshTheme();

            UiText.Language = "es"; await Settle(window);
            RecordCheck(window.MapHeading.Text == "DOSY · difusión" && window.Run.Content as string == "Calcular mapa", "switching to Spanish relabels the window", ref state);
            string png = Path.Combine(folder, "prime-plot.png");
            window.Plot.ExportPng(png, new PngExportOptions { PixelWidth = 1800 }, true);
            RecordCheck(new FileInfo(png).Length > 0, "the plot exports as PNG", ref state);
            bool refused = false;
            // The second export, without the final true argument, must throw IOException because
            // the file now exists.
            try { window.Plot.ExportPng(png, new PngExportOptions { PixelWidth = 1800 }); } catch (IOException) { refused = true; }
            RecordCheck(refused, "an existing figure is not overwritten", ref state);
            if (capture) Capture(window, Path.Combine(folder, "prime-window-es.png"));
        }
        catch (Exception error) { failure = error.Message; }
        finally
        {
            foreach (var window in state.windows)
            {
                if (window is MainWindow main)
                {
                    main.recoveryClosed = true;
                    // Only the first failure is kept; a journal error is recorded only if nothing
                    // failed before.
                    try { if (main.recovery is { } journal) await journal.CloseAsync(); } catch (Exception error) { failure = failure.Length > 0 ? failure : error.Message; }
                }
                window.Close();
            }
            UiText.Language = language;
            if (PrimeTheme.IsDark != dark) PrimeTheme.Apply(dark);
        }
        // One "ok" line per passed check, then a PASSED count or a FAILED line with the message.
        var log = state.checks.Select(c => "ok   " + c).Append(failure.Length == 0 ? $"PASSED {state.checks.Count} checks" : "FAILED " + failure).ToArray();
        File.WriteAllLines(Path.Combine(folder, "self-check.txt"), log);
        foreach (string line in log) Console.WriteLine(line);
        return failure.Length == 0 ? 0 : 1;
    }

    /// <summary>Lets layout, rendering and queued language updates finish.</summary>
    static Task Settle(Window window) => window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;

    /// <summary>The whole window content as PNG, at twice its layout size.</summary>
    static void Capture(Window window, string path)
    {
        var content = (FrameworkElement)window.Content;
        // Twice the layout width at 192 dpi (2 × 96), rounded up; the content is drawn through a
        // VisualBrush.
        PngPlotExporter.Export(path, content, new PngExportOptions { PixelWidth = (int)Math.Ceiling(content.ActualWidth * 2), Dpi = 192 },
            dc => dc.DrawRectangle(new VisualBrush(content), null, new Rect(0, 0, content.ActualWidth, content.ActualHeight)), true, CancellationToken.None);
    }
}
