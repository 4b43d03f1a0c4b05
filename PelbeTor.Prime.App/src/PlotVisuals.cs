using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

/// <summary>What the pointer is over: a δ, and for a cross peak its band index and axis coordinate (band -1 = spectrum only).</summary>
public sealed record PlotPeakTarget(double Ppm, int Band, double? Q);

/// <summary>The exact axes visible on screen (δ window in ppm, log10 window of the map axis), for figures that reproduce the view.</summary>
public sealed record DosyViewport(double PpmLow, double PpmHigh, double LogLow, double LogHigh, bool Exact);

/// <summary>A placed band label of the side projection.</summary>
public sealed record SideProjectionLabel(int Band, string Id, Point Anchor, Rect Bounds);

/// <summary>
/// The lateral projection panel right of the map: x is a linear density sharing one maximum for every curve, y is the
/// map's log axis (the caller's Y). A residual view is signed, so its zero sits in the middle of the panel.
/// </summary>
public sealed class SideProjectionVisual
{
    const double Gap = 18, Margin = 8, LabelSize = 11;
    sealed class Cache { public double[] Logs = [], Areas = []; public int[] Order = []; public double Spacing; }
    static readonly ConditionalWeakTable<DosyProjectionModel, Cache> caches = new();

    SideProjectionVisual(Rect bounds, bool residual)
    {
        Bounds = bounds;
        CurveWidth = residual ? Math.Max(1, bounds.Width / 2 - 4) : Math.Max(1, bounds.Width - 6);
        Origin = residual ? bounds.Left + bounds.Width / 2 : bounds.Left + 2;
    }

    public Rect Bounds { get; }
    /// <summary>x of zero density.</summary>
    public double Origin { get; }
    /// <summary>Pixels from Origin to the shared maximum.</summary>
    public double CurveWidth { get; }

    /// <summary>Width kept free right of the map for the panel and its legend: 20 % of the plot, 110–260 px.</summary>
    public static double ReservedWidth(double width) => Math.Clamp(width * .2, 110, 260);

    public static SideProjectionVisual Create(Rect map, double width, bool residual)
    {
        double left = map.Right + Gap;
        return new(new Rect(left, map.Top, Math.Max(20, width - Margin - left), map.Height), residual);
    }

    public Point Point(double value, double maximum, double y) => new(Origin + CurveWidth * value / (maximum > 0 ? maximum : 1), y);

    /// <summary>The shared linear maximum: observed curve, and, when a band model is drawn, its sum on the curve axis. Never below a tiny positive value.</summary>
    public static double Maximum(double[] observed, DosyProjectionModel? model, double[]? curveAxis)
    {
        double maximum = observed.Where(double.IsFinite).Select(Math.Abs).DefaultIfEmpty(0).Max();
        if (model is not null && curveAxis is not null)
            foreach (double q in curveAxis)
                maximum = Math.Max(maximum, Math.Abs(Enumerable.Range(0, model.Bands.Length).Sum(k => BandDensity(model, k, q))));
        return maximum > 0 ? maximum : 1e-300;
    }

    /// <summary>
    /// Dense coordinates for continuous band curves: 400 log-spaced points over the part of the map axis in view, plus the
    /// band centres, ascending.
    /// </summary>
    public static double[] CurveAxis(double[] axis, DosyProjectionModel model, double logLow, double logHigh)
    {
        double[] logs = [.. axis.Where(q => double.IsFinite(q) && q > 0).Select(Math.Log10)];
        if (logs.Length == 0) return [];
        double low = Math.Max(logs.Min(), Math.Min(logLow, logHigh)), high = Math.Min(logs.Max(), Math.Max(logLow, logHigh));
        if (!(high > low)) { low = logs.Min(); high = logs.Max(); }
        if (!(high > low)) return [Math.Pow(10, low)];
        const int n = 400;
        return [.. Enumerable.Range(0, n).Select(i => low + (high - low) * i / (n - 1))
            .Concat(model.Bands.Select(b => b.LogCenter).Where(l => l > low && l < high))
            .Order().Distinct().Select(l => Math.Pow(10, l))];
    }

    /// <summary>
    /// Density of band k at q, in the units of the observed projection (per log10 coordinate). Gaussian and discrete bands
    /// are drawn from their centre and width (a discrete band at least one axis step wide) with the area of their saved
    /// profile; censored and mixture bands, which have no single centre and width, follow their saved profile.
    /// </summary>
    public static double BandDensity(DosyProjectionModel model, int k, double q)
    {
        if (k < 0 || k >= model.Bands.Length || !double.IsFinite(q) || q <= 0) return 0;
        var band = model.Bands[k]; var cache = Prepare(model); double log = Math.Log10(q);
        if (band.Kind is "gaussian" or "discrete")
        {
            double sigma = band.SigmaLog > 0 ? band.SigmaLog : cache.Spacing;
            if (sigma > 0 && double.IsFinite(band.LogCenter))
            {
                double z = (log - band.LogCenter) / sigma;
                return cache.Areas[k] / (sigma * Math.Sqrt(2 * Math.PI)) * Math.Exp(-z * z / 2);
            }
        }
        if (k >= model.Profiles.Length || cache.Logs.Length < 2 || log < cache.Logs[0] || log > cache.Logs[^1]) return 0;
        int hi = Array.BinarySearch(cache.Logs, log); if (hi >= 0) return model.Profiles[k][cache.Order[hi]];
        hi = ~hi; int lo = hi - 1;
        double t = (log - cache.Logs[lo]) / (cache.Logs[hi] - cache.Logs[lo]);
        return model.Profiles[k][cache.Order[lo]] * (1 - t) + model.Profiles[k][cache.Order[hi]] * t;
    }

    /// <summary>Sorted log10 axis, median step and band areas (trapezoids of the profiles, or area fraction × observed area).</summary>
    static Cache Prepare(DosyProjectionModel model) => caches.GetValue(model, m =>
    {
        int[] order = [.. Enumerable.Range(0, m.Axis.Length).Where(i => double.IsFinite(m.Axis[i]) && m.Axis[i] > 0).OrderBy(i => m.Axis[i])];
        double[] logs = [.. order.Select(i => Math.Log10(m.Axis[i]))];
        double Area(double[] values) => values.Length != m.Axis.Length ? 0
            : Enumerable.Range(1, Math.Max(0, order.Length - 1)).Sum(j => (values[order[j]] + values[order[j - 1]]) / 2 * (logs[j] - logs[j - 1]));
        double observed = Area(m.Observed);
        double[] areas = [.. Enumerable.Range(0, m.Bands.Length).Select(k => k < m.Profiles.Length && Area(m.Profiles[k]) is > 0 and var a ? a : m.Bands[k].AreaFraction * observed)];
        double[] steps = [.. Enumerable.Range(1, Math.Max(0, logs.Length - 1)).Select(j => logs[j] - logs[j - 1]).Order()];
        return new Cache { Logs = logs, Order = order, Areas = areas, Spacing = steps.Length == 0 ? 0 : steps[steps.Length / 2] };
    });

    /// <summary>A censored band has no identifiable centre or width: its selection spans its cross peaks and centre ± 2σ (at least ± 0.1 decade).</summary>
    public static (double, double) CensoredSelectionLogBounds(DosyProjectionBand band) => Span(band, Math.Max(2 * band.SigmaLog, .1));

    /// <summary>A mixture of lobes spans its cross peaks and centre ± 2σ.</summary>
    public static (double, double) MixtureSelectionLogBounds(DosyProjectionBand band) => Span(band, 2 * band.SigmaLog);

    static (double, double) Span(DosyProjectionBand band, double half)
    {
        double[] logs = [.. band.Peaks.Where(p => double.IsFinite(p.Q) && p.Q > 0).Select(p => Math.Log10(p.Q)), band.LogCenter - half, band.LogCenter + half];
        return (logs.Min(), logs.Max());
    }

    /// <summary>
    /// Labels right of their anchors, inside the panel. The selected band is placed first, then the others from the
    /// tallest apex down; a label that would overlap a placed one moves by one line up or down, and is left out (counted
    /// as hidden by the caller) when neither fits.
    /// </summary>
    public SideProjectionLabel[] PlaceLabels(IEnumerable<(int Band, string Id, Point Anchor)> items, int selected, double gap)
    {
        var placed = new List<SideProjectionLabel>();
        foreach (var (band, id, anchor) in items.Where(i => double.IsFinite(i.Anchor.X) && double.IsFinite(i.Anchor.Y) && i.Anchor.Y >= Bounds.Top && i.Anchor.Y <= Bounds.Bottom)
                     .OrderBy(i => i.Band == selected ? 0 : 1).ThenByDescending(i => i.Anchor.X))
        {
            double width = Math.Min(Bounds.Width, (id.Length + 1) * LabelSize * .62 + 6), x = Math.Clamp(anchor.X + 8, Bounds.Left, Math.Max(Bounds.Left, Bounds.Right - width));
            foreach (double shift in new[] { 0, -gap, gap })
            {
                var rect = new Rect(x, Math.Clamp(anchor.Y - gap / 2 + shift, Bounds.Top, Math.Max(Bounds.Top, Bounds.Bottom - gap)), width, gap);
                if (placed.Any(p => p.Bounds.IntersectsWith(rect))) continue;
                placed.Add(new SideProjectionLabel(band, id, anchor, rect));
                break;
            }
        }
        return [.. placed.OrderBy(p => p.Band)];
    }

    public void DrawGrid(DrawingContext dc, Brush grid, Brush muted)
    {
        var pen = new Pen(grid, 1);
        dc.DrawRectangle(null, pen, Bounds);
        for (int i = 1; i < 4; i++)
        {
            double x = Bounds.Left + Bounds.Width * i / 4;
            dc.DrawLine(pen, new Point(x, Bounds.Top), new Point(x, Bounds.Bottom));
        }
        dc.DrawLine(new Pen(muted, .8), new Point(Origin, Bounds.Top), new Point(Origin, Bounds.Bottom));
    }

    public void DrawAxis(DrawingContext dc, string language, Brush brush, double pixelsPerDip)
    {
        var culture = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        FormattedText Label(string text) => new(text, culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, brush, pixelsPerDip);
        dc.DrawText(Label("0"), new Point(Origin - 3, Bounds.Bottom + 4));
        var title = Label(language == "es" ? "densidad lineal · escala común" : "linear density · shared scale");
        title.MaxTextWidth = Math.Max(10, Bounds.Width); title.MaxLineCount = 1; title.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(title, new Point(Bounds.Left, Bounds.Bottom + 18));
    }

    /// <summary>A polyline ordered along y; with a fill, the area between the curve and the zero line is painted.</summary>
    public void DrawCurve(DrawingContext dc, IEnumerable<Point> points, Pen pen, Brush? fill)
    {
        Point[] p = [.. points.Where(x => double.IsFinite(x.X) && double.IsFinite(x.Y)).OrderBy(x => x.Y)];
        if (p.Length < 2) return;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(fill is null ? p[0] : new Point(Origin, p[0].Y), fill is not null, fill is not null);
            foreach (var point in fill is null ? p.Skip(1) : p) context.LineTo(point, true, false);
            if (fill is not null) context.LineTo(new Point(Origin, p[^1].Y), true, false);
        }
        geometry.Freeze();
        if (fill is not null) dc.DrawGeometry(fill, null, geometry);
        if (fill is null) dc.DrawGeometry(null, pen, geometry);
        else
        {
            var line = new StreamGeometry();
            using (var context = line.Open()) { context.BeginFigure(p[0], false, false); foreach (var point in p.Skip(1)) context.LineTo(point, true, false); }
            line.Freeze(); dc.DrawGeometry(null, pen, line);
        }
    }
}

/// <summary>Clips a selection rectangle to the map, inset by a margin so its outline stays visible.</summary>
public static class ProjectionSelectionGeometry
{
    public static Rect Intersect(Rect map, double left, double top, double right, double bottom, double inset)
    {
        if (map.IsEmpty || new[] { left, top, right, bottom }.Any(double.IsNaN)) return Rect.Empty;
        double l = Math.Max(Math.Min(left, right), map.Left + inset), r = Math.Min(Math.Max(left, right), map.Right - inset);
        double t = Math.Max(Math.Min(top, bottom), map.Top + inset), b = Math.Min(Math.Max(top, bottom), map.Bottom - inset);
        return r - l >= 1 && b - t >= 1 ? new Rect(l, t, r - l, b - t) : Rect.Empty;
    }
}

/// <summary>Per-band evidence of a projection: its mark, its dash, and the observed local maxima it is drawn against.</summary>
public sealed record ProjectionPresentation(IReadOnlyDictionary<string, (string Mark, DashStyle? Dash)> Bands, double[] Observed, int[] Maxima);

/// <summary>
/// How the side panel shows what the data support. Local maxima of the observed projection above the fit's relative
/// residual (at least 2 % of its maximum) are marked ▲. A band is marked † when censored at the axis edge (centre and
/// width not identifiable), ≈ when it is a mixture of unresolved lobes, and ° when no observed maximum lies within one
/// σ (at least one axis step) of its centre, i.e. it is a shoulder; those bands are dashed.
/// </summary>
public static class BandEvidenceVisual
{
    public static ProjectionPresentation? ForMap(DosyProjectionModel? model, DosyMapResult raw, double[] axis)
    {
        if (model is null || model.Observed.Length != axis.Length) return null;
        double[] o = model.Observed;
        double floor = o.Where(double.IsFinite).DefaultIfEmpty(0).Max() * Math.Max(.02, double.IsFinite(raw.RelativeResidual) ? raw.RelativeResidual : 0);
        int[] order = [.. Enumerable.Range(0, axis.Length).Where(i => double.IsFinite(axis[i]) && axis[i] > 0).OrderBy(i => axis[i])];
        int[] maxima = [.. Enumerable.Range(0, order.Length).Where(j => o[order[j]] > floor
            && (j == 0 || o[order[j]] > o[order[j - 1]]) && (j == order.Length - 1 || o[order[j]] >= o[order[j + 1]])).Select(j => order[j])];
        double step = order.Length < 2 ? 0 : (Math.Log10(axis[order[^1]]) - Math.Log10(axis[order[0]])) / (order.Length - 1);
        var bands = new Dictionary<string, (string, DashStyle?)>();
        foreach (var b in model.Bands)
        {
            double reach = Math.Max(b.SigmaLog, step);
            bool shoulder = !maxima.Any(i => Math.Abs(Math.Log10(axis[i]) - b.LogCenter) <= reach);
            bands[b.Id] = b.IsCensoredContinuous ? ("†", DashStyles.Dash) : b.IsMixture ? ("≈", DashStyles.DashDot) : shoulder ? ("°", DashStyles.Dash) : ("", null);
        }
        return new ProjectionPresentation(bands, o, maxima);
    }

    public static DashStyle? Dash(ProjectionPresentation? evidence, string id) => evidence?.Bands.GetValueOrDefault(id).Dash;

    public static string MarkedId(ProjectionPresentation? evidence, string id) => id + (evidence?.Bands.GetValueOrDefault(id).Mark ?? "");

    public static void DrawMaxima(DrawingContext dc, ProjectionPresentation evidence, double[] axis, SideProjectionVisual side, double maximum, Func<double, double> y, Brush brush, double size)
    {
        foreach (int i in evidence.Maxima)
        {
            if (i >= axis.Length || !double.IsFinite(axis[i]) || axis[i] <= 0) continue;
            Point p = side.Point(evidence.Observed[i], maximum, y(axis[i]));
            var geometry = new StreamGeometry();
            using (var c = geometry.Open())
            {
                c.BeginFigure(new Point(p.X + size * 1.6, p.Y), true, true);
                c.LineTo(new Point(p.X + size * 3.2, p.Y - size), true, false);
                c.LineTo(new Point(p.X + size * 3.2, p.Y + size), true, false);
            }
            geometry.Freeze();
            dc.DrawGeometry(brush, null, geometry);
        }
    }

    /// <summary>Legend of the marks present; maxima adds the ▲ entry; mass names the axis as apparent mass rather than D.</summary>
    public static string Key(ProjectionPresentation evidence, string language, bool maxima, bool mass)
    {
        bool es = language == "es";
        var marks = evidence.Bands.Values.Select(v => v.Mark).ToHashSet();
        var parts = new List<string>();
        if (maxima) parts.Add(es ? $"◄ máximo local observado de la proyección de {(mass ? "M aparente" : "D")}" : $"◄ observed local maximum of the {(mass ? "apparent-M" : "D")} projection");
        if (marks.Contains("†")) parts.Add(es ? "† censurada en el borde del eje: centro y anchura no identificables" : "† censored at the axis edge: centre and width not identifiable");
        if (marks.Contains("≈")) parts.Add(es ? "≈ mezcla de lóbulos no separables" : "≈ mixture of unresolved lobes");
        if (marks.Contains("°")) parts.Add(es ? "° sin máximo observado propio (hombro)" : "° no observed maximum of its own (shoulder)");
        return parts.Count == 0 ? "" : (es ? "Marcas: " : "Marks: ") + string.Join(" · ", parts);
    }
}
