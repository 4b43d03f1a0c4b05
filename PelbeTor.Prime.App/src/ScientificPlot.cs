/*
 * Draws an interactive figure for one loaded study. The figure has a stacked panel of acquired
 * spectra, a density map with a log-scaled vertical axis beneath it, a side projection panel,
 * calibration reference markers, and text footers for review. Shared state is the study, map and
 * display objects plus the visible ppm window (xLow/xHigh), the log10 window (logLow/logHigh) and
 * the density threshold. Set loads data and then fits the view or keeps it. Any change to the
 * windows or the threshold must call RebuildBitmap before InvalidateVisual, because OnRender only
 * paints the cached map image. Mouse input goes through HandlePointer, Move and HandleWheel, which
 * mostly report through events. Both PNG exports reuse DrawPlot so that the file matches the
 * screen layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>
/// Layout is never stored: every rectangle is recomputed from ActualWidth, ActualHeight and the
/// current map each time it is read. Drawing and hit testing therefore agree as long as no state
/// changes between a render and the next pointer event.
/// </summary>
public sealed class ScientificPlot : FrameworkElement
{
    /// <summary>
    /// Band k uses BandColors[k % 6], so bands after the sixth reuse colours. The same index picks
    /// the colour for side curves, labels and the selection outline, so these stay matched.
    /// </summary>
    private static readonly Brush[] BandColors = [
        Brushes.Teal, Brushes.DarkOrange, Brushes.MediumVioletRed, Brushes.RoyalBlue, Brushes.OliveDrab, Brushes.DarkViolet];

    private PrimeStudy? study;
    private PrimeMap? map;
    private DosyFieldDisplay? display;
    private BitmapSource? bitmap;
    /// <summary>
    /// Detected once per Set and used only to snap plain spectrum clicks to a nearby peak.
    /// </summary>
    private DetectedPeak[] spectralPeaks = [];
    /// <summary>
    /// Defaults used before the first fit. xHigh is drawn at the left edge. logLow and logHigh are
    /// log10 values of map axis coordinates. threshold is the fraction of display.Maximum below
    /// which map pixels stay transparent.
    /// </summary>
    private double xLow = -1, xHigh = 9, logLow = -2, logHigh = 1, threshold = .01;
    /// <summary>
    /// -1 means no band is selected; SelectedBand and the projection code use the same convention.
    /// </summary>
    private int selectedBand = -1;
    /// <summary>
    /// Rebuilt during every DrawPlot, so hit testing always uses the markers from the last render
    /// and is empty before the first one.
    /// </summary>
    public ReferenceMarker[] VisibleReferenceMarkers { get; private set; } = [];
    /// <summary>
    /// Derived in Set from the map projection; it is null when there is no study or no map.
    /// </summary>
    private ProjectionPresentation? projectionEvidence;
    public ScientificPlot()
    {
        Focusable = true; ClipToBounds = true;
        MouseMove += Move; MouseLeftButtonDown += Click; MouseWheel += Wheel;
        // The tooltip is cleared only when this control set it itself, so a tooltip assigned from
        // outside survives leaving the element.
        MouseLeave += delegate { HoverTarget?.Invoke(null); if (showingProjectionLegendTip) { ToolTip = null; showingProjectionLegendTip = false; } };
        // Map pixel colours depend on Dark at build time, so the bitmap is rebuilt once the
        // element is loaded and the theme is known.
        Loaded += delegate { RefreshTheme(); };
    }

    /// <summary>
    /// The bitmap has the theme baked into its colours, so a theme switch needs a rebuild and not
    /// only a repaint.
    /// </summary>
    internal void RefreshTheme()
    {
        RebuildBitmap();
        InvalidateVisual();
    }

    /// <summary>
    /// The hash covers the view window, threshold, band, selection, marked peak and representation.
    /// It does not cover the study or map data themselves.
    /// </summary>
    internal string ThemeViewFingerprint =>
        PrimeJson.Hash(new { xLow, xHigh, logLow, logHigh, threshold, selectedBand, Selection, MarkedPeak, ActiveRepresentation });

    /// Raised with the ppm position the user selected on the plot.
    public event Action<double>? SelectedPpm;
    public event Action<SelectedMaximum>? PeakActivated;
    /// Adds a deliberately requested local curvature-seeded signal.
    public event Action<int>? LocalSignalRequested;
    /// <summary>
    /// Set only by ActivatePeak. Set clears it when a study with a different fingerprint is loaded.
    /// </summary>
    public SelectedMaximum? MarkedPeak { get; private set; }
    public event Action<string>? Hover;
    public event Action<double>? HoverPpm;
    public event Action<PlotPeakTarget?>? HoverTarget;
    /// <summary>
    /// -1 is raised to clear the band choice, and also when a projection click lands nearest the
    /// unassigned curve or on nothing.
    /// </summary>
    public event Action<int>? BandPicked;
    /// Offline reports are rendered on a light page even when the interactive workspace is dark.
    public string? ReportLanguage { get; set; }
    public bool ReportLightTheme { get; set; }
    /// <summary>
    /// A non-null ReportLanguage overrides the interactive UI language for every label on the plot.
    /// </summary>
    private string PlotLanguage => ReportLanguage ?? UiText.Language;
    /// <summary>
    /// "es" maps to es-ES and every other language to en-GB, which decides decimal separators in
    /// all formatted numbers.
    /// </summary>
    private System.Globalization.CultureInfo PlotCulture => System.Globalization.CultureInfo.GetCultureInfo(PlotLanguage == "es" ? "es-ES" : "en-GB");
    /// <summary>
    /// A report on a light page forces the light colour ramp even when the workspace theme is dark.
    /// </summary>
    public bool Dark => !ReportLightTheme && PrimeTheme.IsDark;
    /// <summary>
    /// In report mode only the six listed keys exist. Any other key throws, so a new brush key used
    /// while drawing must also be added to this palette.
    /// </summary>
    private Brush PlotBrush(string key)
    {
        if (!ReportLightTheme) return PrimeTheme.Brush(key);
        string hex = key switch {
            "PanelBrush" => "#FFFFFF",
            "InkBrush" => "#1E2D43",
            "MutedBrush" => "#536477",
            "GridBrush" => "#EDF1F6",
            "FieldBorderBrush" => "#8090A7",
            "SeriesBlueBrush" => "#4169E1",
            _ => throw new InvalidOperationException("Unknown detached report palette key: " + key)
        };
        // The brush is frozen, so it can be shared across renders and threads without change
        // tracking.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush;
    }
    private Brush PlotSeries(Brush original) => ReportLightTheme ? original : PrimeTheme.Series(original);
    /// <summary>
    /// Setting Selection does not repaint; callers in this class follow it with InvalidateVisual.
    /// </summary>
    public double? Selection { get; set; }

    public PrimeMap? ActiveMap => map;
    public string ActiveRepresentation => map?.Representation ?? "none";
    /// <summary>
    /// Changing the threshold changes which pixels are drawn, so the bitmap is rebuilt and not just
    /// repainted.
    /// </summary>
    public double Threshold
    {
        get => threshold;
        set
        {
            threshold = value;
            RebuildBitmap();
            InvalidateVisual();
        }
    }
    /// Captures the exact two-dimensional axes currently visible, or null when no map is shown.
    public DosyViewport? CaptureViewport() => map is null ? null : new DosyViewport(xLow, xHigh, logLow, logHigh, true);

    /// <summary>
    /// The band outline and its circles are vector overlays drawn in DrawPlot, so a repaint is
    /// enough and the bitmap is not rebuilt.
    /// </summary>
    public int SelectedBand
    {
        get => selectedBand;
        set { selectedBand = value; InvalidateVisual(); }
    }
    /// <summary>
    /// A projection counts only when it was computed for the representation now shown. Otherwise
    /// the side panel falls back to display.Projection and no band curves are drawn.
    /// </summary>
    private bool HasActiveProjection => map?.Projection is { } projection && projection.SourceRepresentation == map.Representation;
    /// <summary>
    /// Records whether ToolTip was assigned by Move, so that later moves and MouseLeave only clear
    /// a tooltip this control set.
    /// </summary>
    private bool showingProjectionLegendTip;
    public string ProjectionLegendText
    {
        get
        {
            bool browseable = HasActiveProjection;
            DosyProjectionModel? projection = map?.Projection;
            return ProjectionGuidance.Legend(
                browseable,
                projection?.IsDictionaryMarginal == true, PlotLanguage,
                projection?.IsMixtureLobes == true);
        }
    }

    /// <summary>
    /// A 66 px left margin holds the log axis labels. The right side is reserved for the projection
    /// panel, or a fixed 110 px when there is no map. The width never drops below 20.
    /// </summary>
    private double MapWidth => Math.Max(20, ActualWidth - 66 - (map is null ? 110 : SideProjectionVisual.ReservedWidth(ActualWidth)));
    /// <summary>
    /// Without a map the spectrum takes almost the whole height (at least 72). With a map it gets
    /// 22% of the height minus 10, at least 62.
    /// </summary>
    private Rect SpectralRect => new(66, 39, MapWidth, map is null ? Math.Max(72, ActualHeight - 103) : Math.Max(62, ActualHeight * .22 - 10));
    /// <summary>
    /// The map sits 28 px plus the reference rows below the spectrum, and leaves 95 px plus the
    /// footers at the bottom. For example, a height of 800 with no references or footers gives a
    /// spectrum of 39..205 and a map from 233 with height 500.
    /// </summary>
    private Rect MapRect => new(66, SpectralRect.Bottom + 28 + ReferenceHeight, MapWidth, Math.Max(60, ActualHeight - SpectralRect.Bottom - 95 - ReferenceHeight - FieldReviewFooterHeight));
    /// <summary>
    /// A new panel geometry is built on every access from the current MapRect, so it tracks resizes
    /// without caching.
    /// </summary>
    internal SideProjectionVisual ProjectionVisual => SideProjectionVisual.Create(MapRect, ActualWidth, map?.Representation == "residual");
    internal Rect ProjectionLegendBounds => new(MapRect.Right + 12, 27, Math.Max(96, ActualWidth - MapRect.Right - 20), 59);

    /// <summary>
    /// Every side curve is scaled by this one value, so observed, model sum, bands and unassigned
    /// share a linear intensity scale.
    /// </summary>
    private double ProjectionMaximum => SideProjectionVisual.Maximum(HasActiveProjection ? map!.Projection!.Observed : display?.Projection ?? [], HasActiveProjection ? map!.Projection : null, HasActiveProjection ? SideProjectionVisual.CurveAxis(map!.Axis, map!.Projection!, logLow, logHigh) : null);
    /// <summary>
    /// For dictionary-marginal projections only the selected band gets a label. Each label is
    /// anchored at its band's density at the band centre, placed at the centre's map height.
    /// </summary>
    internal SideProjectionLabel[] ProjectionLabels
    {
        get
        {
            DosyProjectionModel? model = map?.Projection;
            if (model is null) return [];
            double maximum = ProjectionMaximum;
            return ProjectionVisual.PlaceLabels(Enumerable.Range(0, model.Bands.Length).Where(k => !model.IsDictionaryMarginal || k == selectedBand).Select(k => (k, model.Bands[k].Id, ProjectionVisual.Point(SideProjectionVisual.BandDensity(model, k, model.Bands[k].Center), maximum, Y(model.Bands[k].Center, MapRect)))), selectedBand, 14);
        }
    }
    /// <summary>
    /// Counts bands whose anchor lies vertically inside the panel and at least 0.35 px from the
    /// origin, then subtracts the labels actually placed. The result is clamped at 0, and it is 0
    /// for dictionary-marginal projections.
    /// </summary>
    internal int ProjectionHiddenLabelCount
    {
        get
        {
            DosyProjectionModel? model = map?.Projection; if (model is null || model.IsDictionaryMarginal) return 0;
            double maximum = ProjectionMaximum; SideProjectionVisual side = ProjectionVisual;
            return Math.Max(0, model.Bands.Count(b => { Point p = side.Point(SideProjectionVisual.BandDensity(model, Array.IndexOf(model.Bands, b), b.Center), maximum, Y(b.Center, MapRect)); return p.Y >= side.Bounds.Top && p.Y <= side.Bounds.Bottom && p.X - side.Origin >= .35; }) - ProjectionLabels.Length);
        }
    }
    public string GaussianFieldReviewText =>
        FieldReviewNotice(map?.Field, PlotLanguage == "es");
    /// Exported review text is derived from the structured field state rather than the interactive footer string.
    internal string GaussianFieldReviewFigureText =>
        DosyFieldGuidance.FigureReview(map?.Field, PlotLanguage);

    /// <summary>
    /// Returns null when there is no review text. The text wraps at the plot width minus 82, but
    /// never below 100. It is rebuilt on every call, so the footer height, its bounds and the
    /// drawing each format it anew.
    /// </summary>
    private FormattedText? FieldReviewFigure() => GaussianFieldReviewFigureText is { Length: > 0 } text
        ? new FormattedText(text, PlotCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 9, PlotBrush("InkBrush"), VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(100, ActualWidth - 82) }
        : null;
    /// <summary>
    /// The evidence key is appended only when the projection is active and evidence exists;
    /// otherwise only the guidance text is used.
    /// </summary>
    public string ProjectionReviewText => ProjectionGuidance.Review(HasActiveProjection ? map?.Projection : null, PlotLanguage) + (HasActiveProjection && projectionEvidence is { } evidence
        ? "\n" + BandEvidenceVisual.Key(evidence, PlotLanguage, true, map!.Options.Mass.Model != "DOSY")
        : "");
    private FormattedText? ProjectionReviewFigure() => ProjectionReviewText.Length == 0 ? null : new(ProjectionReviewText, PlotCulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), 9, PlotBrush("InkBrush"), VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(100, ActualWidth - 82) };
    /// <summary>
    /// Adds 12 px after the field figure and 6 px after the projection figure. Each part is 0 when
    /// its figure is null. MapRect subtracts this total, so the map shrinks to make room for the
    /// footers.
    /// </summary>
    private double FieldReviewFooterHeight => (FieldReviewFigure()?.Height + 12 ?? 0) + (ProjectionReviewFigure()?.Height + 6 ?? 0);
    /// <summary>
    /// The field figure sits 7 px above the bottom edge; the projection figure in the next property
    /// stacks 4 px above it, or takes the bottom slot when there is no field figure.
    /// </summary>
    internal Rect GaussianFieldReviewFigureBounds => FieldReviewFigure() is { } figure ? new(66, ActualHeight - 7 - figure.Height, figure.MaxTextWidth, figure.Height) : Rect.Empty;
    internal Rect ProjectionReviewFigureBounds => ProjectionReviewFigure() is { } figure ? new(66, (GaussianFieldReviewFigureBounds.IsEmpty ? ActualHeight - 7 : GaussianFieldReviewFigureBounds.Top - 4) - figure.Height, figure.MaxTextWidth, figure.Height) : Rect.Empty;
    internal static string FieldReviewNotice(DosyGaussianField? field, bool es) =>
        DosyFieldGuidance.Review(field, es ? "es" : "en");

    /// <summary>
    /// Returns an empty rectangle for a missing projection or an out-of-range band. The vertical
    /// extent comes from the band kind. Plain bands use centre ±2 sigma in log10: for example,
    /// LogCenter 0 and SigmaLog 0.1 give q from about 0.63 to 1.58.
    /// </summary>
    internal Rect ProjectionSelectionBounds(int band)
    {
        if (map?.Projection is not { } model || band < 0 || band >= model.Bands.Length) return Rect.Empty;
        Rect rect = MapRect; DosyProjectionBand projectionBand = model.Bands[band];
        var log = projectionBand.IsCensoredContinuous
            ? SideProjectionVisual.CensoredSelectionLogBounds(projectionBand)
            : projectionBand.IsMixture ? SideProjectionVisual.MixtureSelectionLogBounds(projectionBand)
            : (projectionBand.LogCenter - 2 * projectionBand.SigmaLog, projectionBand.LogCenter + 2 * projectionBand.SigmaLog);
        // Y falls as q rises, so the upper log bound gives the top edge.
        double top = Y(Math.Pow(10, log.Item2), rect), bottom = Y(Math.Pow(10, log.Item1), rect);
        double left = rect.Left, right = rect.Right;
        // Only a Gaussian dictionary atom with a matching field component is narrowed
        // horizontally. Its ppm ±2 sigma is clipped to the component's own range and to the
        // visible window. Every other band spans the full map width.
        if (model.IsDictionaryMarginal && projectionBand.Kind == "gaussian" && map.Field is { } field
            && band < field.Components.Length)
        {
            DosyFieldComponent component = field.Components[band];
            double low = Math.Max(xLow, Math.Max(component.MinimumPpm, component.Ppm - 2 * component.SigmaPpm));
            double high = Math.Min(xHigh, Math.Min(component.MaximumPpm, component.Ppm + 2 * component.SigmaPpm));
            // Nothing of the component is visible in the current window, so no outline is drawn.
            if (high <= low) return Rect.Empty;
            // The ppm axis is reversed, so the higher ppm gives the left edge.
            left = X(high, rect); right = X(low, rect);
        }
        return ProjectionSelectionGeometry.Intersect(rect, left, top, right, bottom, 2);
    }

    /// <summary>
    /// The order matters. Markers are cleared first. A marked peak from a different study is
    /// dropped before the study is replaced. The band selection is reset because band indices
    /// belong to the old projection.
    /// </summary>
    public void Set(PrimeStudy source, PrimeMap result, bool fit = true)
    {
        VisibleReferenceMarkers = [];
        if (MarkedPeak is not null && MarkedPeak.StudyFingerprint != source?.Fingerprint) { MarkedPeak = null; Selection = null; }
        study = source; map = result; display = map?.Display; selectedBand = -1;
        spectralPeaks = source is null ? [] : Signals.Detect(source, 8, .08);
        projectionEvidence = source is null || map is null ? null : BandEvidenceVisual.ForMap(map.Projection, map.Raw, map.Axis);
        // A null source clears every piece of derived state and the tooltip, then repaints the
        // empty-state text.
        if (source is null) { map = null; display = null; bitmap = null; Selection = null; MarkedPeak = null; showingProjectionLegendTip = false; ToolTip = null; InvalidateVisual(); return; }
        // A cached workspace carries the exact vertical and horizontal domain that the user already
        // inspected. Recompute only the colour bitmap for that finite viewport; a restore must not be
        // mistaken for a fresh automatic camera fit or alter the durable scientific result.
        if (fit) FitSignals();
        else { RebuildBitmap(); InvalidateVisual(); }
    }
    /// <summary>
    /// Assumes Ppm is stored in descending order: the last sample is the low edge and the first is
    /// the high edge. The log window spans every finite positive axis value with no padding.
    /// </summary>
    public void FullRange()
    {
        if (study is null) return;
        xLow = study.Ppm[^1]; xHigh = study.Ppm[0];
        if (map is not null)
        {
            double[] logs = [.. map.Axis.Where(v => double.IsFinite(v) && v > 0).Select(Math.Log10)];
            if (logs.Length != 0) { logLow = logs.Min(); logHigh = logs.Max(); }
        }
        RebuildBitmap(); InvalidateVisual();
    }
    public void FitSignals()
    {
        if (study is null) return;
        // Fit against the lowest-b spectrum, which retains the most observable signal; at high b
        // the decays have gone and the spectrum is mostly noise.
        int reference = study.BSi.Length == 0 ? 0 : Array.IndexOf(study.BSi, study.BSi.Min());
        double[] spectrum = study.Spectra[reference];
        double noise = Signals.Noise(spectrum);
        // The floor is the larger of eight times the noise and 0.1% of the maximum. For example,
        // noise 2 and maximum 10000 give max(16, 10) = 16. An empty spectrum gets an infinite
        // floor, so no peaks are found.
        double detectionFloor = spectrum.Length == 0 ? double.PositiveInfinity : Math.Max(noise * 8, spectrum.Max() * 1e-3);
        double[] peaks = [.. Enumerable.Range(0, spectrum.Length).Where(j => spectrum[j] > detectionFloor).Select(j => study.Ppm[j])];
        // Pads 0.15 ppm beyond the outermost peaks, clamped to the acquired range. With no peaks
        // the full range is kept.
        xLow = peaks.Length == 0 ? study.Ppm[^1] : Math.Max(study.Ppm[^1], peaks.Min() - .15);
        xHigh = peaks.Length == 0 ? study.Ppm[0] : Math.Min(study.Ppm[0], peaks.Max() + .15);
        if (map is not null && display is not null)
        {
            // Do not let a whole-grid continuum (formed by many negligibly weighted columns) stretch
            // the diffusion axis. Include columns whose normalized density is visible at the present
            // threshold, as the marginal projection does.
            double[] logs = [.. Enumerable.Range(0, map.Axis.Length).Where(i => double.IsFinite(map.Axis[i]) && map.Axis[i] > 0 && Enumerable.Any(Enumerable.Range(0, map.Raw.Ppm.Length), j => display.Density[j * map.Axis.Length + i] >= threshold * display.Maximum)).Select(i => Math.Log10(map.Axis[i]))];
            if (logs.Length != 0)
            {
                // The padding is 8% of the span, at least 0.08 decades. For example, logs from -1
                // to 0.5 (span 1.5) give a pad of 0.12 and a window of -1.12..0.62.
                double visualPad = Math.Max(.08, (logs.Max() - logs.Min()) * .08);
                logLow = logs.Min() - visualPad; logHigh = logs.Max() + visualPad;
            }
            else { double[] finite = [.. map.Axis.Where(q => double.IsFinite(q) && q > 0).Select(Math.Log10)]; if (finite.Length != 0) { logLow = finite.Min(); logHigh = finite.Max(); } }
            // Each calibrant that maps onto the axis widens the log window to ±0.08 decades around
            // it and the ppm window to ±0.1 ppm around it. The ppm window stays clamped to the
            // study's range.
            foreach (var calibrant in map.Calibration.References)
                if (DosyReferenceCoordinate.TryGet(map.Raw.MeasuredD, calibrant.MeasuredD, map.Axis, out double coordinate))
                {
                    logLow = Math.Min(logLow, Math.Log10(coordinate) - .08); logHigh = Math.Max(logHigh, Math.Log10(coordinate) + .08);
                    // The normalized reference point is a comparison overlay, not signal support.
                    xLow = Math.Max(study.Ppm.Min(), Math.Min(xLow, calibrant.Ppm - .1));
                    xHigh = Math.Min(study.Ppm.Max(), Math.Max(xHigh, calibrant.Ppm + .1));
                }
        }
        RebuildBitmap(); InvalidateVisual();
    }
    /// <summary>
    /// The ppm axis is reversed: xHigh maps to rect.Left. The wheel zoom guard keeps xHigh - xLow
    /// positive.
    /// </summary>
    private double X(double ppm, Rect rect) => rect.Left + (xHigh - ppm) / (xHigh - xLow) * rect.Width;
    /// <summary>
    /// Works in log10 of q, so q at or below zero yields a non-finite coordinate. Callers filter
    /// such axis values first.
    /// </summary>
    private double Y(double q, Rect rect) => rect.Bottom - (Math.Log10(q) - logLow) / (logHigh - logLow) * rect.Height;
    /// <summary>
    /// Exact inverse of X for the same rectangle.
    /// </summary>
    private double PpmAt(double x, Rect rect) => xHigh - (x - rect.Left) / rect.Width * (xHigh - xLow);

    private void RebuildBitmap()
    {
        // A fixed 1000×420 image that DrawImage stretches into MapRect. Export builds its own
        // image at output resolution instead.
        bitmap = CreateBitmap(1000, 420);
    }

    /// <summary>
    /// Row 0 is logHigh. Each row takes its nearest axis column, and each pixel takes its nearest
    /// spectral index. Rows outside the axis range stay transparent. checked makes an oversized
    /// request throw instead of allocating a wrapped size.
    /// </summary>
    private BitmapSource? CreateBitmap(int width, int height, CancellationToken ct = default)
    {
        if (map is null || display is null) return null;
        ct.ThrowIfCancellationRequested();
        byte[] pixels = new byte[checked(width * height * 4)];
        int[] order = [.. Enumerable.Range(0, map.Axis.Length)
            .Where(i => double.IsFinite(map.Axis[i]) && map.Axis[i] > 0)
            .OrderBy(i => map.Axis[i])];
        // Fewer than two usable columns gives no image, and the map area shows only grid and
        // overlays.
        if (order.Length < 2) return null;
        double minimum = map.Axis[order[0]], maximum = map.Axis[order[^1]];
        // Spectral indices are computed from this one step, which assumes evenly spaced,
        // descending Raw.Ppm.
        double ppmStep = map.Raw.Ppm[0] - map.Raw.Ppm[1];
        for (int row = 0; row < height; row++)
        {
            ct.ThrowIfCancellationRequested();
            // Each row is sampled at its pixel centre, hence the +0.5.
            double q = Math.Pow(10, logHigh - (row + .5) / height * (logHigh - logLow));
            if (q < minimum || q > maximum) continue;
            // Nearest surviving axis column.
            int column = NearestColumn(q);
            for (int pixel = 0; pixel < width; pixel++)
            {
                double ppm = xHigh - (pixel + .5) / width * (xHigh - xLow);
                // For example, with Ppm[0] = 10, a step of 0.01 and ppm 7.343, the result is
                // 265.7, which rounds to index 266.
                int spectral = (int)Math.Round((map.Raw.Ppm[0] - ppm) / ppmStep);
                if (spectral < 0 || spectral >= map.Raw.Ppm.Length) continue;
                // The 1e-300 floor avoids dividing by zero when the density maximum is zero.
                double linear = display.Density[spectral * map.Axis.Length + column] / Math.Max(display.Maximum, 1e-300);
                if (linear < threshold) continue;
                // The field normalized to its own maximum reaches the fully saturated end at 1 and
                // stops precisely at the user's noise floor (threshold). The square root lightens the midtone.
                double normalized = Math.Clamp(Math.Sqrt(linear), 0, 1);
                int offset = (row * width + pixel) * 4;
                // Alpha rises from 120 to 255 on the dark theme and from 90 to 255 on the light
                // theme as normalized goes from 0 to 1.
                byte alpha = (byte)((Dark ? 120 : 90) + (Dark ? 135 : 165) * normalized);
                // The bytes are in B, G, R, A order. Each channel is alpha times a factor of at
                // most 1, which keeps it premultiplied as Pbgra32 requires.
                pixels[offset + 0] = (byte)(alpha * (Dark ? .78 + .22 * normalized : .86 - .22 * normalized));
                pixels[offset + 1] = (byte)(alpha * (Dark ? .77 - .11 * normalized : .75 - .58 * normalized));
                pixels[offset + 2] = (byte)(alpha * (Dark ? .31 + .35 * normalized : .26 - .14 * normalized));
                pixels[offset + 3] = alpha;
            }
        }
        var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
        image.Freeze(); return image;

        // The axis is logarithmic and often non-uniform after fitting/subsetting; bisection finds
        // the nearest column.
        int NearestColumn(double q)
        {
            int low = 0, high = order.Length - 1;
            while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (map.Axis[order[middle]] < q) low = middle; else high = middle;
            }
            return Math.Abs(Math.Log(q / map.Axis[order[low]])) < Math.Abs(Math.Log(q / map.Axis[order[high]])) ? order[low] : order[high];
        }
    }

    /// <summary>
    /// Text passes through UiText.TranslateDisplay for the plot language. With no colour it uses
    /// the muted brush; a given colour goes through PlotSeries.
    /// </summary>
    private void Text(DrawingContext dc, string text, double x, double y, double size = 11, Brush? color = null)
    {
        var ft = new FormattedText(UiText.TranslateDisplay(text, PlotLanguage), PlotCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, color is null ? PlotBrush("MutedBrush") : PlotSeries(color), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new Point(x, y));
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Draws with the cached bitmap; nothing is recomputed here.
        DrawPlot(dc, bitmap);
    }

    /// <summary>
    /// Shared by screen rendering and both exports. fieldImage supplies the map raster, and
    /// detailScale raises spectrum sampling density. Later steps paint over earlier ones, so the
    /// border, markers and labels sit above the field.
    /// </summary>
    private void DrawPlot(DrawingContext dc, BitmapSource? fieldImage, double detailScale = 1)
    {
        // Cleared first so that a render without a map, or an early return, leaves no stale hit
        // targets.
        VisibleReferenceMarkers = [];
        dc.DrawRectangle(PlotBrush("PanelBrush"), null, new Rect(RenderSize));
        if (study is null)
        {
            Text(dc, "Tus datos, en primer plano.", 55, 100, 28, PlotBrush("InkBrush"));
            Text(dc, "Importa una rampa Bruker o abre la demostración.", 55, 150, 15);
            Text(dc, "DOSY · SPEN · Ultrafast diffusion · Secuencias experimentales", 55, 183, 12);
            return;
        }
        Rect spectral = SpectralRect;
        // The ppm axis and exclusion hatching belong to the map when it exists, otherwise to the
        // spectrum.
        Rect rect = map is null ? spectral : MapRect;
        Pen grid = new(PlotBrush("GridBrush"), 1);
        // Dashed, hatched markers for removed ppm regions.
        if (map is not null)
        {
            foreach (DosyExclusion exclusion in map.Raw.Options.Exclusions)
            {
                // An exclusion's maximum ppm maps to its left edge. A band entirely outside the
                // window collapses after clamping and is skipped.
                double left = Math.Clamp(X(exclusion.MaximumPpm, rect), rect.Left, rect.Right), right = Math.Clamp(X(exclusion.MinimumPpm, rect), rect.Left, rect.Right);
                if (right <= left) continue;
                Rect band = new(left, spectral.Top, right - left, rect.Bottom - spectral.Top);
                Pen hatch = new(Brushes.IndianRed, .8) { DashStyle = DashStyles.Dash };
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(20, 220, 60, 60)), hatch, band);
                dc.PushClip(new RectangleGeometry(band));
                // Diagonals every 9 px start one band height to the left so the slanted lines
                // cover the whole clipped band.
                for (double x = left - band.Height; x < right; x += 9) dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(50, 220, 60, 60)), .6), new Point(x, band.Bottom), new Point(x + band.Height, band.Top));
                dc.Pop();
            }
        }
        // Seven ticks label the window from xHigh at the left to xLow at the right.
        for (int i = 0; i <= 6; i++)
        {
            double x = rect.Left + rect.Width * i / 6;
            dc.DrawLine(grid, new Point(x, rect.Top), new Point(x, rect.Bottom));
            Text(dc, (xHigh - (xHigh - xLow) * i / 6).ToString("0.##", PlotCulture), x - 12, rect.Bottom + 9);
        }
        Text(dc, "δ / desplazamiento químico (ppm)", rect.Left + rect.Width * .30, rect.Bottom + 30, 12);
        // The returned scale lets the marked peak be placed on the same vertical scale as the
        // traces.
        SignedScale spectralScale = DrawAcquiredSpectra(dc, study, spectral, detailScale);
        if (Selection is double visibleSelection && visibleSelection >= xLow && visibleSelection <= xHigh)
        {
            double tickX = X(visibleSelection, spectral);
            dc.DrawLine(new Pen(PlotSeries(Brushes.DarkOrange), 1) { DashStyle = DashStyles.Dash }, new Point(tickX, spectral.Top), new Point(tickX, rect.Bottom));
            // Locally maximized peak selected for inspection.
            if (MarkedPeak is { } peak && Math.Abs(peak.Ppm - visibleSelection) < 1e-10)
            {
                double peakY = spectralScale.Y(peak.Height, spectral);
                dc.DrawEllipse(PlotSeries(Brushes.DarkOrange), new Pen(PlotBrush("PanelBrush"), 1.5), new Point(tickX, peakY), 5.5, 5.5);
                Text(dc, $"δ {peak.Ppm:F4}", Math.Clamp(tickX + 9, spectral.Left, spectral.Right - 92), Math.Clamp(peakY - 23, spectral.Top, spectral.Bottom - 20), 11, Brushes.DarkOrange);
            }
        }
        if (map is null) return;
        // Each calibration reference gets one cell. The name is trimmed with an ellipsis so the
        // value text always keeps its width.
        for (int index = 0; index < map.Calibration.References.Length; index++)
        {
            ReferenceFit fit = map.Calibration.References[index];
            Rect cell = ReferenceCell(index);
            var ink = PlotSeries(Brushes.DarkOrange);
            // This local function shadows the member Text and returns unplaced formatted text for
            // measuring.
            FormattedText Text(string text) => new(text, PlotCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            string value = ReferenceValues(index);
            double valueWidth = Math.Max(10, cell.Width - Text(value).Width - 14);
            FormattedText name = Text("◇ " + fit.Name);
            name.MaxTextWidth = valueWidth; name.MaxLineCount = 1; name.Trimming = TextTrimming.CharacterEllipsis;
            dc.PushClip(new RectangleGeometry(cell));
            dc.DrawText(name, cell.TopLeft);
            dc.DrawText(Text(value), new Point(cell.Left + Math.Min(valueWidth, name.Width) + 8, cell.Top));
            dc.Pop();
        }

        // One division per 32 px, clamped to 2..5. For example, a height of 200 gives 6, clamped
        // to 5.
        int divisions = Math.Clamp((int)(rect.Height / 32), 2, 5);
        for (int i = 0; i <= divisions; i++)
        {
            double logical = logLow + (logHigh - logLow) * i / divisions;
            double y = rect.Bottom - rect.Height * i / divisions;
            dc.DrawLine(grid, new Point(rect.Left, y), new Point(rect.Right, y));
            // Labels show 10^logical, the linear axis value, while grid spacing stays even in log.
            Text(dc, Math.Pow(10, logical).ToString("G3", PlotCulture), 7, y - 7);
        }
        dc.PushClip(new RectangleGeometry(rect));
        if (fieldImage is not null) dc.DrawImage(fieldImage, rect);
        // The selected band is outlined over its selection bounds and its cross peaks are circled.
        if (selectedBand >= 0 && map.Projection is { } selectedModel && selectedBand < selectedModel.Bands.Length)
        {
            DosyProjectionBand projectionBand = selectedModel.Bands[selectedBand];
            Brush selectedBrush = PlotSeries(BandColors[selectedBand % BandColors.Length]);
            if (ProjectionSelectionBounds(selectedBand) is { IsEmpty: false } selectionRect)
                dc.DrawRectangle(null, new Pen(selectedBrush, 1) { DashStyle = DashStyles.Dash }, selectionRect);
            // Only cross peaks inside the ppm window are circled; vertical overflow is hidden by
            // the active clip.
            foreach (DosyCrossPeak peak in projectionBand.Peaks.Where(p => p.Ppm >= xLow && p.Ppm <= xHigh))
                dc.DrawEllipse(null, new Pen(selectedBrush, 1.4), new Point(X(peak.Ppm, rect), Y(peak.Q, rect)), 4, 4);
        }
        dc.Pop();
        DrawReferenceMarkers(dc, rect);
        dc.DrawRectangle(null, new Pen(PlotBrush("FieldBorderBrush"), .7), rect);
        bool dosy = map.Options.Mass.Model == "DOSY";
        Text(dc, dosy ? "02   DOSY  ·  D / 10⁻⁹ m²/s  ·  log"
            : (PlotLanguage == "es" ? "02   ZenteTix  ·  M aparente / Da  ·  log" : "02   ZenteTix  ·  Apparent M / Da  ·  log"), rect.Left, rect.Top - 21, 12, PlotBrush("InkBrush"));
        SideProjectionVisual side = ProjectionVisual;
        side.DrawGrid(dc, PlotBrush("GridBrush"), PlotBrush("MutedBrush"));
        side.DrawAxis(dc, PlotLanguage, PlotBrush("MutedBrush"), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        if (ProjectionHiddenLabelCount > 0)
            Text(dc, $"+{ProjectionHiddenLabelCount} IDs", side.Bounds.Right - 42, side.Bounds.Top - 21, 10);
        if (display is not null)
        {
            DosyProjectionModel? projection;
            double maximum = ProjectionMaximum;
            // Points with a non-finite or non-positive axis value are dropped because Y cannot map
            // them. filled adds a translucent area under the curve.
            void DrawCurve(IEnumerable<(double ppm, double value)> values, Brush brush, bool filled = false, bool dashed = false, bool dotted = false, DashStyle? bandStyle = null)
                => side.DrawCurve(dc, values.Where(p => double.IsFinite(p.ppm) && p.ppm > 0).Select(p => side.Point(p.value, maximum, Y(p.ppm, rect))),
                    new Pen(PlotSeries(brush), filled ? 1.5 : 1.3) { DashStyle = bandStyle ?? (dotted ? DashStyles.Dot : dashed ? DashStyles.Dash : DashStyles.Solid) },
                    filled ? new SolidColorBrush(Dark ? Color.FromArgb(28, 128, 181, 255) : Color.FromArgb(24, 45, 80, 190)) : null);
            dc.PushClip(new RectangleGeometry(side.Bounds));
            // Values are paired with map.Axis by index, so either source must align with the axis
            // length.
            double[] observed = HasActiveProjection ? map.Projection!.Observed : display.Projection;
            DrawCurve(map.Axis.Select((q, i) => (q, observed[i])), Brushes.RoyalBlue, true);
            if (HasActiveProjection)
            {
                // Product components must show the continuous reconstruction from their kind and
                // centre/width, not artificial vertical risers at the sampled coordinates.
                projection = map.Projection;
                if (projection is not null)
                {
                    double[] curveAxis = SideProjectionVisual.CurveAxis(map.Axis, projection, logLow, logHigh);
                    // The model sum adds the density of every band at each curve-axis point and is
                    // drawn dashed in slate grey.
                    DrawCurve(curveAxis.Select(q => (q, Enumerable.Range(0, projection.Bands.Length).Sum(k => SideProjectionVisual.BandDensity(projection, k, q)))), Brushes.SlateGray, dashed: true);
                    for (int k = 0; k < projection.Bands.Length; k++)
                    {
                        // Each band keeps its colour; the dash style comes from its evidence
                        // entry.
                        DrawCurve(curveAxis.Select(q => (q, SideProjectionVisual.BandDensity(projection, k, q))), BandColors[k % BandColors.Length],
                            bandStyle: BandEvidenceVisual.Dash(projectionEvidence, projection.Bands[k].Id));
                    }
                    // The unassigned residue is drawn only when it aligns with the axis and covers
                    // more than 1e-6 of the area.
                    if (projection.Unassigned.Length == map.Axis.Length && projection.UnassignedAreaFraction > 1e-6)
                        DrawCurve(map.Axis.Select((q, i) => (q, projection.Unassigned[i])), PlotBrush("MutedBrush"), dotted: true);
                    if (projectionEvidence is not null)
                        BandEvidenceVisual.DrawMaxima(dc, projectionEvidence, map.Axis, side, maximum, q => Y(q, rect), PlotBrush("InkBrush"), 2.8);
                }
            }
            dc.Pop();
            // Labels are drawn after the panel clip is popped, so they may sit outside the panel
            // bounds.
            foreach (SideProjectionLabel label in ProjectionLabels)
            {
                Brush brush = PlotSeries(BandColors[label.Band % BandColors.Length]);
                dc.DrawLine(new Pen(brush, 0.8), label.Anchor, new Point(label.Bounds.Left - 3, label.Bounds.Top + 7));
                // The lateral legend keeps each band's colour and its evidence mark.
                Text(dc, BandEvidenceVisual.MarkedId(projectionEvidence, label.Id), label.Bounds.Left, label.Bounds.Top, 11, brush);
            }
            if (HasActiveProjection && map.Projection is { } projectionForFootnote && projectionForFootnote.UnassignedAreaFraction > 1e-6)
                Text(dc, $"{(PlotLanguage == "es" ? "Sin asignar" : "Unassigned")} {projectionForFootnote.UnassignedAreaFraction.ToString("P1", PlotCulture)}", side.Bounds.Left, rect.Bottom + 37, 10);
        }
        DrawProjectionLegend(dc);
        // The status line is drawn only when it fits above the bottom of the element.
        if (rect.Bottom + 64 <= ActualHeight) Text(dc, $"{(map.Representation == "model" ? PlotLanguage == "es" ? "MODELO + señal conservada" : "MODEL + preserved signal" : "ORIGINAL")} · {map.Raw.SolverStatus} · {(PlotLanguage == "es" ? "residuo" : "residual")} {map.Raw.RelativeResidual.ToString("P1", PlotCulture)}", rect.Left, rect.Bottom + 50, 10);
        if (FieldReviewFigure() is { } reproducibleReview) dc.DrawText(reproducibleReview, new Point(66, ActualHeight - 7 - reproducibleReview.Height));
        if (ProjectionReviewFigure() is { } projectionReview) dc.DrawText(projectionReview, ProjectionReviewFigureBounds.TopLeft);
    }

    /// <summary>
    /// An active projection lists four entries (total, model sum, components or atoms, unassigned);
    /// otherwise two. Rows are 13 px apart.
    /// </summary>
    private void DrawProjectionLegend(DrawingContext dc)
    {
        bool es = PlotLanguage == "es";
        double x = MapRect.Right + 18;
        Text(dc, es ? "03   PROYECCIÓN" : "03   PROJECTION", x, 4, 11, PlotBrush("InkBrush"));
        (string label, SolidColorBrush brush, DashStyle style)[] items = HasActiveProjection
            ? [("Total", Brushes.RoyalBlue, DashStyles.Solid), (es ? "Suma modelo" : "Model sum", Brushes.SlateGray, DashStyles.Dash),
               (map?.Projection?.IsDictionaryMarginal == true ? (es ? "Átomos 2D" : "2D atoms") : (es ? "Componentes 1D" : "1D components"),
                    Brushes.MediumVioletRed, DashStyles.Solid),
               (es ? "Sin asignar" : "Unassigned", Brushes.Gray, DashStyles.Dot)]
            : [("Total", Brushes.RoyalBlue, DashStyles.Solid), (es ? "Sin ajuste" : "No fit", Brushes.SlateGray, DashStyles.Solid)];
        for (int i = 0; i < items.Length; i++)
        {
            double y = 30 + i * 13;
            var item = items[i];
            dc.DrawLine(new Pen(PlotSeries(item.brush), 1.4) { DashStyle = item.style }, new Point(x, y + 5), new Point(x + 13, y + 5));
            Text(dc, item.label, x + 18, y, 9);
        }
    }

    private void Click(object sender, MouseButtonEventArgs e)
    {
        Focus(); Point at = e.GetPosition(this);
        HandlePointer(at, e.ClickCount);
        // Double-clicks on the plot areas are marked handled so a parent does not also react to
        // them.
        if (e.ClickCount == 2 && (SpectralRect.Contains(at) || map is not null && (MapRect.Contains(at) || ProjectionVisual.Bounds.Contains(at)))) e.Handled = true;
    }

    /// <summary>
    /// Priority order is: reference marker, projection double-click (reset view), spectrum
    /// double-click (peak), map double-click (local signal), projection click (band), reference
    /// cell, map cross peak, and finally plain ppm selection. The first match returns.
    /// </summary>
    internal void HandlePointer(Point at, int clicks)
    {
        if (ReferenceAt(at) is { } stableReference)
        {
            SelectedPpm?.Invoke(stableReference.Ppm);
            Hover?.Invoke(stableReference.Description);
            return;
        }
        if (study is null) return;
        if (clicks == 2 && map is not null && ProjectionVisual.Bounds.Contains(at)) { FitSignals(); return; }
        if (clicks == 2 && SpectralRect.Contains(at))
        {
            // The sample spacing is taken from the first two ppm values.
            double spacing = Math.Abs(study.Ppm[1] - study.Ppm[0]);
            // The search radius is at least two samples and at most 0.12 ppm, scaled to about
            // twelve screen pixels at the current zoom.
            ActivatePeak(PpmAt(at.X, SpectralRect), Math.Max(2 * spacing, Math.Min(.12, (xHigh - xLow) * 12 / SpectralRect.Width)));
            return;
        }
        if (clicks == 2 && map is not null && MapRect.Contains(at))
        {
            double localPpm = PpmAt(at.X, MapRect);
            // Reports the index of the raw ppm sample nearest the pointer, not a ppm value.
            LocalSignalRequested?.Invoke(Enumerable.Range(0, map.Raw.Ppm.Length).MinBy(j => Math.Abs(map.Raw.Ppm[j] - localPpm)));
            return;
        }
        if (map?.Projection is { } projection && display is not null)
        {
            if (ProjectionVisual.Bounds.Contains(at))
            {
                // A label hit takes precedence over curve proximity.
                if (ProjectionLabels.FirstOrDefault(x => x.Bounds.Contains(at)) is { } labelled) { BandPicked?.Invoke(labelled.Band); return; }
                double maximum = ProjectionMaximum;
                // best starts at 100 squared pixels, so only points within 10 px count. found
                // stays -1 when nothing is near or when the unassigned curve is nearest.
                double best = 100; int found = -1;
                double[] curveAxis = SideProjectionVisual.CurveAxis(map.Axis, projection, logLow, logHigh);
                for (int k = 0; k < projection.Bands.Length; k++)
                    foreach (double q in curveAxis)
                    {
                        double value = SideProjectionVisual.BandDensity(projection, k, q);
                        // Points drawn less than 0.35 px from the origin are invisible tails and
                        // are skipped.
                        if (ProjectionVisual.CurveWidth * value / maximum < .35) continue;
                        double d = (ProjectionVisual.Point(value, maximum, Y(q, MapRect)) - at).LengthSquared;
                        if (d < best) { best = d; found = k; }
                    }
                if (projection.Unassigned.Length == map.Axis.Length)
                    for (int i = 0; i < map.Axis.Length; i++)
                    {
                        if (!double.IsFinite(map.Axis[i]) || map.Axis[i] <= 0 || ProjectionVisual.CurveWidth * projection.Unassigned[i] / maximum < .35) continue;
                        double d = (ProjectionVisual.Point(projection.Unassigned[i], maximum, Y(map.Axis[i], MapRect)) - at).LengthSquared;
                        if (d < best) { best = d; found = -1; }
                    }
                // Raised even when found is -1, which clears the band choice.
                BandPicked?.Invoke(found); return;
            }
        }
        if (map is not null)
        {
            for (int index = 0; index < map.Calibration.References.Length; index++)
                if (ReferenceCell(index).Contains(at)) { SelectedPpm?.Invoke(map.Calibration.References[index].Ppm); return; }
        }
        // Clicks left or right of the plot columns do nothing further.
        if (at.X < SpectralRect.Left || at.X > SpectralRect.Right) return;
        if (map?.Projection is { } bandProjection)
        {
            // Clicking near a cross peak in the map selects the nearest one and its band.
            if (MapRect.Contains(at))
            {
                // Searches the cross peaks of every band and keeps the nearest one on screen; it
                // must lie within 15 px.
                var candidate = bandProjection.Bands.SelectMany((band, i) => band.Peaks.Select(peak => new
                {
                    Index = i,
                    Peak = peak,
                    Distance = Math.Pow(X(peak.Ppm, MapRect) - at.X, 2) + Math.Pow(Y(peak.Q, MapRect) - at.Y, 2)
                })).OrderBy(x => x.Distance).FirstOrDefault();
                if (candidate is not null && candidate.Distance < 15 * 15)
                {
                    // A double-click near a cross peak activates the local maximum there, with a
                    // radius of at least 0.012 ppm or two samples.
                    if (clicks == 2) { ActivatePeak(candidate.Peak.Ppm, Math.Max(.012, 2 * Math.Abs(study.Ppm[1] - study.Ppm[0]))); return; }
                    BandPicked?.Invoke(candidate.Index);
                    SelectedPpm?.Invoke(candidate.Peak.Ppm); Selection = candidate.Peak.Ppm; InvalidateVisual();
                    return;
                }
            }
        }
        double ppm = PpmAt(at.X, SpectralRect);
        if (SpectralRect.Contains(at))
        {
            // A click in the spectrum snaps to a detected peak near the pointer, if any.
            BandPicked?.Invoke(-1);
            // A plain spectrum click clears the band and snaps to a detected peak when
            // Signals.PeakAt finds one; otherwise the raw pointer ppm is kept.
            ppm = Signals.PeakAt(spectralPeaks, ppm)?.Ppm ?? ppm;
        }
        SelectedPpm?.Invoke(ppm); Selection = ppm; InvalidateVisual();
    }

    /// Locates the local maximum near the requested position, marks and selects it, and reports it
    /// to listeners.
    internal SelectedMaximum ActivatePeak(double ppm, double radius)
    {
        SelectedMaximum marked = Signals.LocalMaximum(study ?? throw new InvalidOperationException("Abra una adquisición primero."), ppm, radius);
        BandPicked?.Invoke(-1); SelectedPpm?.Invoke(marked.Ppm); Selection = marked.Ppm; MarkedPeak = marked; InvalidateVisual(); PeakActivated?.Invoke(marked);
        return marked;
    }
    /// <summary>
    /// The smoke helpers synthesize a double-click at a ppm position, at 60% of the spectrum height
    /// or at the map's mid-height, and route it through the same pointer logic.
    /// </summary>
    internal void SmokeDoubleClick(double ppm) => HandlePointer(new Point(X(ppm, SpectralRect), SpectralRect.Top + SpectralRect.Height * .6), 2);
    internal void SmokeMapDoubleClick(double ppm) => HandlePointer(new Point(X(ppm, MapRect), MapRect.Top + MapRect.Height * .5), 2);
    /// <summary>
    /// Places a single click on the drawn point of a band profile (band ≥ 0) or of the unassigned
    /// curve (band &lt; 0) at one axis bin. It requires a map with a projection.
    /// </summary>
    internal void SmokeProjectionClick(int band, int bin)
    {
        var projection = map!.Projection!;
        double value = band < 0 ? projection.Unassigned[bin] : projection.Profiles[band][bin];
        HandlePointer(ProjectionVisual.Point(value, ProjectionMaximum, Y(map!.Axis[bin], MapRect)), 1);
    }
    /// <summary>
    /// Priority order is: reference marker, reference cell, projection legend, projection panel,
    /// then coordinate hover. Every branch that sets ToolTip also sets the flag, so the next plain
    /// move clears it.
    /// </summary>
    private void Move(object sender, MouseEventArgs e)
    {
        if (ReferenceAt(e.GetPosition(this)) is { } marker) { HoverTarget?.Invoke(null); Hover?.Invoke(marker.Description); ToolTip = marker.Description; showingProjectionLegendTip = true; return; }
        if (map is not null)
        {
            for (int index = 0; index < map.Calibration.References.Length; index++)
                if (ReferenceCell(index).Contains(e.GetPosition(this)))
                {
                    // Keep hover text aligned with the values already drawn in the reference cell.
                    string reference = map.Calibration.References[index].Name + " · " + ReferenceValues(index) + "\nD / 10⁻⁹ m²/s";
                    HoverTarget?.Invoke(null); Hover?.Invoke(reference); ToolTip = reference; showingProjectionLegendTip = true; return;
                }
        }
        if (map is not null && ProjectionLegendBounds.Contains(e.GetPosition(this)))
        {
            HoverTarget?.Invoke(null); Hover?.Invoke(ProjectionLegendText); ToolTip = ProjectionLegendText; showingProjectionLegendTip = true; return;
        }
        if (showingProjectionLegendTip) { ToolTip = null; showingProjectionLegendTip = false; }
        if (map is not null && ProjectionVisual.Bounds.Contains(e.GetPosition(this)))
        {
            string message = PlotLanguage == "es"
                ? "Rueda: ampliar el eje D/M. Doble clic: restaurar la vista. Escala lineal común para todas las curvas."
                : "Wheel: zoom the D/M axis. Double-click: reset the view. All curves share one linear intensity scale.";
            if (ProjectionHiddenLabelCount > 0)
                message += "\n" + (PlotLanguage == "es" ? "Más etiquetas: seleccione una banda; todas las curvas siguen visibles." : "More labels: select a band; all curves remain visible.");
            HoverTarget?.Invoke(null); Hover?.Invoke(message); ToolTip = message; showingProjectionLegendTip = true; return;
        }
        if (study is null) return;
        Point p = e.GetPosition(this);
        // Outside the plot columns only the hover target is cleared; no hover text is raised.
        if (p.X < SpectralRect.Left || p.X > SpectralRect.Right) { HoverTarget?.Invoke(null); return; }
        double ppm = PpmAt(p.X, SpectralRect);
        string text = $"δ {ppm:F4} ppm";
        HoverPpm?.Invoke(ppm);
        if (map?.Projection is { } bandProjection && MapRect.Contains(p))
        {
            // When a band is selected, only its cross peaks are candidates.
            var peak = bandProjection.Bands.SelectMany((band, i) => band.Peaks.Select(candidate => new
            {
                Index = i,
                Peak = candidate,
                Distance = Math.Pow(X(candidate.Ppm, MapRect) - p.X, 2) + Math.Pow(Y(candidate.Q, MapRect) - p.Y, 2)
            })).Where(x => selectedBand < 0 || x.Index == selectedBand).OrderBy(x => x.Distance).FirstOrDefault();
            // A cross peak within 15 px becomes the target; otherwise the target is cleared.
            HoverTarget?.Invoke(peak is { Distance: <= 15 * 15 } ? new(peak.Peak.Ppm, peak.Index, peak.Peak.Q) : null);
        }
        else HoverTarget?.Invoke(SpectralRect.Contains(p) ? new(ppm, -1, null) : null);
        if (map is not null && MapRect.Contains(p))
        {
            // Inverse of Y for the pointer height, in log10 units.
            var log = logHigh - (p.Y - MapRect.Top) / MapRect.Height * (logHigh - logLow);
            var q = Math.Pow(10, log);
            text += $" · {(map.Options.Mass.Model == "DOSY" ? "D" : "M aparente")} {q:G5} {(map.Options.Mass.Model == "DOSY" ? "×10⁻⁹ m²/s" : "Da")}";
            int column = Enumerable.Range(0, map.Raw.Ppm.Length).MinBy(i => Math.Abs(map.Raw.Ppm[i] - ppm));
            // With no attenuation data, nothing follows the separator.
            text += " · " + map.Raw.Attenuation?.Columns[column].Decision;
            if (map.Options.Mass.Model == "DOSY")
                if (map.Calibration.RadiusAngstrom(q) is double radius) text += $" · Rh {radius:F2} Å (η revisada)";
            if (selectedBand >= 0 && map.Projection is { } hoverProjection && selectedBand < hoverProjection.Bands.Length)
            {
                // Censored continuous bands show their evidence description; every other band
                // shows peak and mean moments from DistributionAnalysis.
                if (hoverProjection.Bands[selectedBand].IsCensoredContinuous)
                    text += $" · {hoverProjection.Bands[selectedBand].Id}: {hoverProjection.BandEvidenceDescription(selectedBand, UiText.Language)}";
                else
                {
                    var moments = DistributionAnalysis.BandMoments(map, selectedBand);
                    text += $" · {hoverProjection.Bands[selectedBand].Id}: pico {moments.Peak:G4} · media {moments.Mean:G4}" + (map.Options.Mass.Model == "DOSY" ? $" · Rh medio {moments.MeanRhAngstrom?.ToString("G4") ?? "η pendiente"} Å" : $" · PDI aparente {moments.ApparentPdi?.ToString("G4") ?? "no definido"}");
                }
            }
        }
        Hover?.Invoke(text);
    }

    private void Wheel(object sender, MouseWheelEventArgs e) => e.Handled = HandleWheel(e.GetPosition(this), e.Delta);
    /// <summary>
    /// Returns false when the pointer is over no zoomable area, so the event can bubble. A positive
    /// delta zooms in by 0.8, a negative one zooms out by 1.25, anchored at the cursor. For
    /// example, window 0..10 with centre 4 zoomed in gives 0.8..8.8.
    /// </summary>
    internal bool HandleWheel(Point p, int delta)
    {
        if (study is null) return false;
        double factor = delta > 0 ? .8 : 1.25;
        bool inProjection = map is not null && ProjectionVisual.Bounds.Contains(p);
        if (!inProjection)
        {
            if (!SpectralRect.Contains(p) && (map is null || !MapRect.Contains(p))) return false;
            double centre = PpmAt(p.X, SpectralRect);
            double low = centre + (xLow - centre) * factor, high = centre + (xHigh - centre) * factor;
            // A zoom that would leave two samples or fewer of width is ignored. The map shares the
            // ppm axis, so a wheel over the map also zooms horizontally.
            if (high - low > 2 * Math.Abs(study.Ppm[0] - study.Ppm[1])) { xLow = low; xHigh = high; }
        }
        if (map is not null && (inProjection || MapRect.Contains(p)))
        {
            // Log-diffusion zoom anchored at the cursor.
            double centre = logHigh - (p.Y - MapRect.Top) / MapRect.Height * (logHigh - logLow);
            double low = centre + (logLow - centre) * factor, high = centre + (logHigh - centre) * factor;
            // Below 0.005 decades the log zoom is ignored; in the side panel, where nothing else
            // zooms, the event is then not marked handled.
            if (high - low >= .005) { logLow = low; logHigh = high; }
            else if (inProjection) return false;
        }
        // The window changed, so the map raster must be rebuilt before repainting.
        RebuildBitmap();
        InvalidateVisual();
        return true;
    }

    /// Exports the plotted field as PNG from the anti-aliased vector geometry, without mouse
    /// selection handles. There is no additional figure-enhancement step.
    public void ExportPng(string path)
    {
        // WPF must complete its pending measure/arrange pass before exporting the actual
        // diffusion axis. Otherwise a projection selected immediately after the analysis can still
        // carry the pre-analysis window width as its first render extent, yielding a blank plot.
        UpdateLayout();
        // Renders at twice the on-screen size and 192 dpi, using the cached 1000×420 map image
        // through OnRender.
        int width = Math.Max(1, (int)Math.Ceiling(ActualWidth * 2));
        int height = Math.Max(1, (int)Math.Ceiling(ActualHeight * 2));
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen()) OnRender(dc);
        RenderTargetBitmap target = new(width, height, 192, 192, PixelFormats.Pbgra32);
        target.Render(visual);

        // A visual can refuse to draw when its elements are detached from the composition path.
        // Fail loudly instead of silently producing an empty or blank-figure success artefact.
        var pixels = new byte[width * height * 4];
        target.CopyPixels(pixels, width * 4, 0);
        // Checks the alpha byte of every pixel; if all are zero the render produced nothing and no
        // file is written.
        if (!pixels.Where((_, i) => i % 4 == 3).Any(b => b != 0))
            throw new InvalidOperationException("El motor gráfico WPF no ha generado píxeles. No se exportará una figura vacía; vuelva a intentarlo con una sesión gráfica disponible.");

        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(target));
        using FileStream output = File.Create(path);
        encoder.Save(output);
    }

    public void ExportPng(string path, PngExportOptions options, bool overwrite = false,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        PngPlotExporter.Export(path, this, options,
            dc =>
            {
                // scale converts layout units to output pixels. The map raster is rebuilt at that
                // resolution and passed to DrawPlot, and spectrum detail grows with it, never
                // below 1.
                double scale = options.PixelWidth / ActualWidth;
                var pixels = map is null ? null : CreateBitmap(
                    Math.Max(1, (int)Math.Ceiling(MapRect.Width * scale)),
                    Math.Max(1, (int)Math.Ceiling(MapRect.Height * scale)), ct);
                DrawPlot(dc, pixels, Math.Max(1, scale));
            }, overwrite, ct);
    }

    /// The visible reference marker under the pointer, by its symbol or its label. Hover and click
    /// share this geometry so both report the same assignment.
    public ReferenceMarker? ReferenceAt(Point point) => VisibleReferenceMarkers.FirstOrDefault(m =>
        (m.Point - point).Length <= 12 || m.LabelBounds.Contains(point));
    public string DescribeReference(Point point) => ReferenceAt(point)?.Description ?? "";

    /// A standard in the user's session is a normalized comparison present at its declared depth.
    /// It is deliberately NOT evidence that a mixture component belongs to that compound.
    private void DrawReferenceMarkers(DrawingContext dc, Rect rect)
    {
        VisibleReferenceMarkers = [];
        if (map is null) return;
        bool es = PlotLanguage == "es";
        bool isScaling = map.Options.Mass.Model != "DOSY";
        var drawn = new List<ReferenceMarker>();
        foreach (ReferenceFit reference in map.Calibration.References)
        {
            if (!DosyReferenceCoordinate.TryGet(map.Raw.MeasuredD, reference.MeasuredD, map.Axis, out double coordinate)) continue;
            Point point = new(X(reference.Ppm, rect), Y(coordinate, rect));
            if (!rect.Contains(point)) continue;
            Brush ink = PlotSeries(Brushes.DarkOrange);
            Pen pen = new(ink, 1.8);
            dc.DrawEllipse(PlotBrush("PanelBrush"), pen, point, 6, 6);
            dc.DrawLine(pen, point - new Vector(9, 0), point + new Vector(9, 0));
            dc.DrawLine(pen, point - new Vector(0, 9), point + new Vector(0, 9));
            // The label sits on a panel-coloured box to keep contrast over a busy diffusion surface.
            string compact = reference.Name + (isScaling ? " · M eq." : " · D");
            // Labels are at most 140 px wide and are placed 120 px left of and 24 px above the
            // symbol, clamped inside the map.
            double w = Math.Max(1, Math.Min(140, rect.Width - 8));
            Rect labelBounds = new(Math.Clamp(point.X - 120, rect.Left + 4, Math.Max(rect.Left + 4, rect.Right - w - 4)),
                Math.Clamp(point.Y - 24, rect.Top + 3, Math.Max(rect.Top + 3, rect.Bottom - 20)), w, 17);
            dc.DrawRoundedRectangle(PlotBrush("PanelBrush"), null, labelBounds, 3, 3);
            var labelText = new FormattedText(compact, PlotCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = Math.Max(1, labelBounds.Width - 6), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            dc.PushClip(new RectangleGeometry(labelBounds));
            dc.DrawText(labelText, new Point(labelBounds.Left + 3, labelBounds.Top + 1));
            dc.Pop();
            // The same MeasuredD × TotalFactor product as ReferenceValues, so marker text and cell
            // text agree.
            double value = reference.MeasuredD * map.Calibration.TotalFactor;
            string description = $"{reference.Name} · δ {reference.Ppm.ToString("F4", PlotCulture)} ppm\n" +
                $"D {value.ToString("G5", PlotCulture)} ×10⁻⁹ m²/s" +
                (map.Calibration.RadiusAngstrom(value) is { } radius ? $" · Rh {radius.ToString("G4", PlotCulture)} Å" : "") +
                (isScaling
                    ? "\n" + (es
                        ? $"M eq. = {coordinate.ToString("G5", PlotCulture)} Da: coordenada equivalente de la escala seleccionada, NO masa molecular real del patrón."
                        : $"M eq. = {coordinate.ToString("G5", PlotCulture)} Da: equivalent selected-axis coordinate, NOT the reference's true molecular mass.")
                    : "") +
                $"\n{(es ? "Sólo marcador; no añade amplitud, componentes ni momentos. Factores aplicados una sola vez." : "Marker only; adds no amplitude, components or moments. Factors applied once.")}";
            drawn.Add(new(reference.Name, reference.Ppm, coordinate, point, labelBounds, description));
        }
        VisibleReferenceMarkers = [.. drawn];
    }

    /// <summary>
    /// The cells form a grid of one or two columns under the spectrum, in 20 px rows of 18 px. For
    /// example, index 3 with two columns lands in column 1, row 1: half the spectrum width in, and
    /// 26 px below its bottom.
    /// </summary>
    private Rect ReferenceCell(int index)
    {
        Rect spectral = SpectralRect;
        // At least one column, so an empty reference list cannot divide by zero.
        int columns = Math.Min(ReferenceColumns, Math.Max(1, map?.Calibration.References.Length ?? 0));
        return new(spectral.Left + index % columns * spectral.Width / columns, spectral.Bottom + 6 + index / columns * 20, spectral.Width / columns, 18);
    }

    private string ReferenceValues(int index)
    {
        // Requires a map; callers only reach this while a map is shown.
        ReferenceFit reference = map!.Calibration.References[index];
        double value = reference.MeasuredD * map.Calibration.TotalFactor;
        string radius = map.Calibration.RadiusAngstrom(value) is { } r ? r.ToString("F2", PlotCulture) + " Å" : "—";
        return $"δ {reference.Ppm.ToString("F3", PlotCulture)} · D {value.ToString("G4", PlotCulture)} · Rh {radius}";
    }
    /// <summary>
    /// Two columns once the map is at least 580 px wide.
    /// </summary>
    private int ReferenceColumns => MapWidth < 580 ? 1 : 2;
    /// <summary>
    /// Rows × 20 plus 12 px of spacing. For example, three references in two columns give two rows,
    /// so 52 px. The height is 0 when there are no references.
    /// </summary>
    private double ReferenceHeight => map?.Calibration.References.Length > 0
        ? Math.Ceiling(map.Calibration.References.Length / (double)ReferenceColumns) * 20 + 12 : 0;

    public sealed record ReferenceMarker(string Name, double Ppm, double Coordinate, Point Point, Rect LabelBounds, string Description);

    /// A simple linear peak visualization keeps both tails visible; a log10 intensity axis
    /// compresses the dynamic range and can make a real component look like a narrow spurious ridge.
    private readonly record struct SignedScale(double Low, double High)
    {
        /// <summary>
        /// Leaves 5 px at the top and bottom: High maps to top + 5 and Low maps to bottom - 5. The
        /// caller guarantees High &gt; Low.
        /// </summary>
        internal double Y(double value, Rect rect) => rect.Top + 5 + (High - value) / (High - Low) * (rect.Height - 10);
    }
    /// <summary>
    /// For each stride-sized chunk, yields the indices of its minimum and maximum in index order.
    /// It also yields the range's first and last samples, so every local extreme stays in the
    /// outline. With a stride of 1 each index is yielded exactly once.
    /// </summary>
    private static IEnumerable<int> OutlineIndices(double[] row, int start, int end, int stride)
    {
        for (int first = start; first <= end;)
        {
            int stop = Math.Min(end, first + stride - 1), lo = first, hi = first;
            for (int j = first + 1; j <= stop; j++)
            {
                if (row[j] < row[lo]) lo = j;
                if (row[j] > row[hi]) hi = j;
            }
            if (first == start && Math.Min(lo, hi) != first) yield return first;
            yield return Math.Min(lo, hi);
            if (lo != hi) yield return Math.Max(lo, hi);
            if (stop == end && Math.Max(lo, hi) != stop) yield return stop;
            first += stride;
        }
    }
    /// <summary>
    /// All spectra share one signed scale over the visible samples, and that scale always includes
    /// zero. It falls back to -1..1 when there is no spread. The scale is returned even when
    /// nothing is drawn.
    /// </summary>
    private SignedScale DrawAcquiredSpectra(DrawingContext dc, PrimeStudy s, Rect rect, double detailScale)
    {
        bool es = PlotLanguage == "es";
        Text(dc, es ? "01   ESPECTROS ADQUIRIDOS" : "01   ACQUIRED SPECTRA", rect.Left, 2, 12, PlotBrush("InkBrush"));
        Text(dc, s.Spectra.Length.ToString(PlotCulture) + (es ? " espectros · escala firmada común" : " spectra · common signed scale"), rect.Left, 20, 10);
        int[] plotted = [.. Enumerable.Range(0, s.Ppm.Length).Where(j => s.Ppm[j] >= xLow && s.Ppm[j] <= xHigh)];
        double minimum = 0, maximum = 0;
        foreach (var spectrum in s.Spectra)
            foreach (int j in plotted)
            {
                // Starting from zero keeps the baseline inside the common signed scale; non-finite
                // samples are ignored.
                double value = spectrum[j];
                if (double.IsFinite(value)) { minimum = Math.Min(minimum, value); maximum = Math.Max(maximum, value); }
            }
        var scale = maximum > minimum ? new SignedScale(minimum, maximum) : new SignedScale(-1, 1);
        dc.DrawRectangle(null, new Pen(PlotBrush("GridBrush"), 1), rect);
        double zeroY = scale.Y(0, rect);
        dc.DrawLine(new Pen(PlotBrush("MutedBrush"), .7) { DashStyle = DashStyles.Dot }, new Point(rect.Left, zeroY), new Point(rect.Right, zeroY));
        if (plotted.Length == 0 || s.Spectra.Length == 0) return scale;
        // Colour by b value is used only when there is one finite b per spectrum and they are not
        // all equal; otherwise every trace uses the low-b colour.
        bool calibrated = s.BSi.Length == s.Spectra.Length && s.BSi.All(double.IsFinite) && s.BSi.Max() > s.BSi.Min();
        double b0 = calibrated ? s.BSi.Min() : 0, b1 = calibrated ? s.BSi.Max() : 1;
        // Linearly mixes the low-b colour into the high-b colour by fraction, which runs from 0 to
        // 1.
        Brush BrightnessBrush(double fraction, byte alpha)
        {
            Color dark = Dark ? Color.FromRgb(134, 174, 255) : Color.FromRgb(46, 73, 169);
            Color light = Dark ? Color.FromRgb(85, 224, 197) : Color.FromRgb(0, 125, 110);
            byte Mix(byte from, byte to) => (byte)Math.Round(from + (to - from) * fraction);
            return new SolidColorBrush(Color.FromArgb(alpha, Mix(dark.R, light.R), Mix(dark.G, light.G), Mix(dark.B, light.B)));
        }
        // The min/max b key is drawn only when the panel is at least 252 px wide.
        if (calibrated && rect.Width >= 252)
        {
            double x = rect.Right - 102;
            dc.DrawLine(new Pen(BrightnessBrush(0, 255), 2), new Point(x, 11), new Point(x + 10, 11));
            Text(dc, es ? "b mín." : "min b", x + 13, 3, 10);
            dc.DrawLine(new Pen(BrightnessBrush(1, 255), 2), new Point(x + 54, 11), new Point(x + 64, 11));
            Text(dc, es ? "b máx." : "max b", x + 67, 3, 10);
        }
        dc.PushClip(new RectangleGeometry(rect));
        // Keep every row and the exact first/extremum/last silhouette, but stride-sample the
        // samples along the row when their projected width is far below one screen pixel. A larger
        // detail scale lifts the cap, preserving more original samples.
        int stride = Math.Max(1, (int)(plotted.Length / Math.Max(100, rect.Width * 1.5 * detailScale)));
        // The sort is stable, so the extreme-b traces move to the end in their original order and
        // paint on top of the rest.
        foreach (int trace in Enumerable.Range(0, s.Spectra.Length).OrderBy(i => calibrated && (s.BSi[i] == b0 || s.BSi[i] == b1) ? 1 : 0))
        {
            var spectrum = s.Spectra[trace];
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // Draw maximal segments of finite samples. Clamping a corrupted/non-finite
                // masked evidence value to a screen edge would imply a spectral discontinuity;
                // preserve line breaks instead.
                for (int first = plotted[0], last = plotted[^1]; first <= last;)
                {
                    while (first <= last && !double.IsFinite(spectrum[first])) first++;
                    int segmentStart = first;
                    while (first <= last && double.IsFinite(spectrum[first])) first++;
                    bool start = true;
                    foreach (int j in OutlineIndices(spectrum, segmentStart, first - 1, stride))
                    {
                        var point = new Point(X(s.Ppm[j], rect), scale.Y(spectrum[j], rect));
                        // Each finite run starts its own figure, so gaps appear as breaks rather
                        // than joining lines.
                        if (start) { context.BeginFigure(point, false, false); start = false; }
                        else context.LineTo(point, true, false);
                    }
                }
            }
            geometry.Freeze();
            // The BSi extremes are drawn last, opaque and slightly heavier; intermediate traces are translucent.
            double brightness = calibrated ? (s.BSi[trace] - b0) / (b1 - b0) : 0;
            bool extreme = calibrated && (s.BSi[trace] == b0 || s.BSi[trace] == b1);
            // Extreme traces are opaque with a 1.35 px pen; the others use alpha 135 and 0.85 px.
            dc.DrawGeometry(null, new Pen(BrightnessBrush(brightness, extreme ? (byte)255 : (byte)135), extreme ? 1.35 : .85), geometry);
        }
        dc.Pop();
        return scale;
    }
}
