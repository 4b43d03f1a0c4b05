using System.Globalization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>
/// Binned distribution contract: centres and edges (null where the axis is undefined), integrated
/// bin amplitudes and the metadata needed to recompute its moments. <see cref="Revision"/> is its content hash.
/// </summary>
public sealed class DistributionMeasure
{
    /// <summary>"D" or "M".</summary>
    public string Quantity { get; set; } = "";
    /// <summary>"1e-9 m2/s" or "Da".</summary>
    public string AxisUnit { get; set; } = "";
    public string AmplitudeUnit { get; set; } = "";
    public string ResponseBasis { get; set; } = "unknown";
    public string Representation { get; set; } = "bin-amplitude";
    public string Orientation { get; set; } = "";
    public string BinGeometryProtocol { get; set; } = "";
    public double?[] Centers { get; set; } = [];
    public double?[] LowerEdges { get; set; } = [];
    public double?[] UpperEdges { get; set; } = [];
    /// <summary>Integrated amplitude per bin.</summary>
    public double[] Values { get; set; } = [];
    public double MomentRelativeThreshold { get; set; }
    /// <summary>Revision of the measure this one was derived from.</summary>
    public string? SourceRevision { get; set; }

    /// <summary>SHA-256 of the stored content.</summary>
    public string Revision => PrimeJson.Hash(new { Quantity, AxisUnit, AmplitudeUnit, ResponseBasis, Representation, Orientation, BinGeometryProtocol, Centers, LowerEdges, UpperEdges, Values, MomentRelativeThreshold, SourceRevision });

    /// <summary>Contract from bin amplitudes on an axis; edges from geometric ("log10") or arithmetic ("linear") midpoints.</summary>
    public static DistributionMeasure FromIntegrated(double[] axis, double[] weights, string quantity, string axisUnit, string amplitudeUnit,
        string responseBasis, double threshold, string spacing)
    {
        if (axis.Length != weights.Length || axis.Length == 0) throw new ArgumentException("Eje y amplitudes de distribución incompatibles.");
        if (spacing is not ("log10" or "linear")) throw new ArgumentException("Geometría de bins desconocida: " + spacing);
        bool log = spacing == "log10";
        // Edge between two centres: geometric (log10) or arithmetic (linear) midpoint; outer edges half a step beyond.
        double? Mid(double a, double b) => Coordinate(log ? Math.Sqrt(a * b) : (a + b) / 2);
        double? Beyond(double end, double next) => Coordinate(log ? end * Math.Sqrt(end / next) : end + (end - next) / 2);
        int n = axis.Length;
        var lower = new double?[n]; var upper = new double?[n];
        for (int i = 0; i < n && n > 1; i++)
        {
            lower[i] = i == 0 ? Beyond(axis[0], axis[1]) : Mid(axis[i - 1], axis[i]);
            upper[i] = i == n - 1 ? Beyond(axis[n - 1], axis[n - 2]) : Mid(axis[i], axis[i + 1]);
        }
        var centers = axis.Select(Coordinate).ToArray();
        return new DistributionMeasure
        {
            Quantity = quantity, AxisUnit = axisUnit, AmplitudeUnit = amplitudeUnit, ResponseBasis = responseBasis,
            Orientation = Orient(centers), BinGeometryProtocol = log ? "log10-geometric-midpoints-v1" : "linear-arithmetic-midpoints-v1",
            Centers = centers, LowerEdges = lower, UpperEdges = upper, Values = weights.ToArray(), MomentRelativeThreshold = threshold
        };
    }

    internal static double? Coordinate(double v) => double.IsFinite(v) && v > 0 ? v : null;

    /// <summary>Direction of the supported centres in bin order: "ascending", "descending" or "undefined".</summary>
    internal static string Orient(double?[] centers)
    {
        var c = centers.Where(v => v.HasValue).Select(v => v!.Value).ToArray();
        return c.Length < 2 || c[0] == c[^1] ? "undefined" : c[^1] > c[0] ? "ascending" : "descending";
    }

    /// <summary>Peak, mean and (mass axes) Mn/Mw/PDI over bins at or above threshold × maximum (default: <see cref="MomentRelativeThreshold"/>).</summary>
    public DistributionMomentSummary Moments(double? threshold = null)
    {
        Validate();
        double t = threshold ?? MomentRelativeThreshold;
        if (!double.IsFinite(t) || t < 0 || t >= 1) throw new ArgumentOutOfRangeException(nameof(threshold), t, "Umbral relativo de momentos: 0 ≤ umbral < 1.");
        var c = CultureInfo.InvariantCulture;
        if (Values.Any(v => v < 0)) return new() { Status = "negative_amplitudes", Notice = "Amplitudes negativas: los momentos no están definidos." };
        double total = Values.Sum();
        int[] domain = [.. Enumerable.Range(0, Values.Length).Where(i => Centers[i].HasValue)];
        double inside = domain.Sum(i => Values[i]);
        if (total <= 0 || inside <= 0) return new() { Status = total <= 0 ? "no_signal" : "no_domain_signal", DomainAmplitudeFraction = total > 0 ? 0 : null, Notice = "Sin amplitud positiva con coordenada definida." };
        double max = domain.Max(i => Values[i]);
        int[] kept = [.. domain.Where(i => Values[i] > 0 && Values[i] >= t * max)];
        int peak = domain.First(i => Values[i] == max);
        double w = kept.Sum(i => Values[i]), mean = kept.Sum(i => Values[i] * Centers[i]!.Value) / w;
        double? mn = null, mw = null;
        string basis;
        if (Quantity != "M") basis = "";
        else if (ResponseBasis == "number")
        {
            mn = mean; mw = kept.Sum(i => Values[i] * Math.Pow(Centers[i]!.Value, 2)) / kept.Sum(i => Values[i] * Centers[i]!.Value);
            basis = " Señal proporcional al número de moléculas: Mn = Σ s·M / Σ s, Mw = Σ s·M² / Σ s·M.";
        }
        else if (ResponseBasis is "mass" or "mass_assumed")
        {
            mn = w / kept.Sum(i => Values[i] / Centers[i]!.Value); mw = mean;
            basis = " Señal proporcional a la masa" + (ResponseBasis == "mass_assumed" ? " (supuesta)" : "") + ": Mn = Σ s / Σ (s/M), Mw = Σ s·M / Σ s.";
        }
        else basis = " Base de respuesta " + ResponseBasis + ": Mn, Mw y PDI no se calculan.";
        return new()
        {
            Status = "computed", Peak = Centers[peak], Mean = mean, Mn = mn, Mw = mw, Pdi = mn is { } a && mw is { } b ? b / a : null,
            DomainAmplitudeFraction = inside / total, MomentAmplitudeFraction = w / total,
            Notice = string.Create(c, $"Momentos de {Quantity} sobre {kept.Length} bins ≥ {t:P1} del máximo ({w / total:P1} de la amplitud; {inside / total:P1} dentro del dominio del eje).") + basis
        };
    }

    /// <summary>The original integrated bin amplitudes, exactly as stored.</summary>
    public double[] GetIntegratedWeights()
    {
        if (Representation != "bin-amplitude") throw new InvalidDataException("Representación de distribución desconocida: " + Representation);
        return Values.ToArray();
    }

    public void Validate()
    {
        static void Check(bool ok, string message) { if (!ok) throw new InvalidDataException("Contrato de distribución no válido: " + message); }
        int n = Values?.Length ?? 0;
        Check(Quantity is "D" or "M" && !string.IsNullOrWhiteSpace(AxisUnit) && AmplitudeUnit != null && !string.IsNullOrWhiteSpace(ResponseBasis)
            && Representation == "bin-amplitude" && Orientation != null && BinGeometryProtocol != null, "metadatos");
        Check(n >= 1 && Centers?.Length == n && LowerEdges?.Length == n && UpperEdges?.Length == n, "longitudes de centros, límites y valores");
        Check(Values!.All(double.IsFinite), "amplitudes no finitas");
        Check(Centers!.Concat(LowerEdges!).Concat(UpperEdges!).All(v => v is null || double.IsFinite(v.Value) && v.Value > 0), "coordenadas no positivas o no finitas");
        Check(double.IsFinite(MomentRelativeThreshold) && MomentRelativeThreshold >= 0 && MomentRelativeThreshold < 1, "umbral de momentos");
    }

    public string Describe(string language)
    {
        bool en = language == "en";
        var c = en ? CultureInfo.GetCultureInfo("en-GB") : CultureInfo.GetCultureInfo("es-ES");
        int supported = Centers.Count(v => v.HasValue);
        string threshold = MomentRelativeThreshold.ToString("P1", c);
        return en
            ? $"Distribution {Quantity} [{AxisUnit}] · {Values.Length} bins ({supported} with coordinate) · {Representation}, {AmplitudeUnit}; response basis {ResponseBasis}; orientation {Orientation}; geometry {BinGeometryProtocol}; moment threshold {threshold} · revision {Revision}" + (SourceRevision is null ? "" : $" · source {SourceRevision}")
            : $"Distribución {Quantity} [{AxisUnit}] · {Values.Length} bins ({supported} con coordenada) · {Representation}, {AmplitudeUnit}; base de respuesta {ResponseBasis}; orientación {Orientation}; geometría {BinGeometryProtocol}; umbral de momentos {threshold} · revisión {Revision}" + (SourceRevision is null ? "" : $" · origen {SourceRevision}");
    }
}

/// <summary>Derived contracts on a transformed axis (e.g. D → M).</summary>
public static class DistributionMeasureAdapters
{
    /// <summary>Maps centres and edges through <paramref name="map"/> (non-finite → null), keeps the amplitudes and cites the source revision.</summary>
    public static DistributionMeasure TransformMapped(DistributionMeasure source, Func<double[], double[]> map, string quantity, string unit, CancellationToken ct)
    {
        source.Validate();
        ct.ThrowIfCancellationRequested();
        double?[] Map(double?[] values)
        {
            var mapped = map([.. values.Select(v => v ?? double.NaN)]);
            if (mapped.Length != values.Length) throw new InvalidDataException("La transformación del eje cambia el número de bins.");
            ct.ThrowIfCancellationRequested();
            return [.. mapped.Select(v => DistributionMeasure.Coordinate(v))];
        }
        double?[] centers = Map(source.Centers), a = Map(source.LowerEdges), b = Map(source.UpperEdges);
        // A decreasing map (M falls as D rises) swaps the edges; a bin keeps edges only when both map.
        var both = a.Select((v, i) => v.HasValue && b[i].HasValue).ToArray();
        return new DistributionMeasure
        {
            Quantity = quantity, AxisUnit = unit, AmplitudeUnit = source.AmplitudeUnit, ResponseBasis = source.ResponseBasis,
            Orientation = DistributionMeasure.Orient(centers), BinGeometryProtocol = "mapped-edges-v1:" + source.BinGeometryProtocol, Centers = centers,
            LowerEdges = [.. a.Select((v, i) => both[i] ? Math.Min(v!.Value, b[i]!.Value) : (double?)null)],
            UpperEdges = [.. a.Select((v, i) => both[i] ? Math.Max(v!.Value, b[i]!.Value) : (double?)null)],
            Values = source.GetIntegratedWeights(), MomentRelativeThreshold = source.MomentRelativeThreshold, SourceRevision = source.Revision
        };
    }
}

/// <summary>Moments of a <see cref="DistributionMeasure"/>; fractions are of the amplitude inside the axis domain / above the threshold.</summary>
public sealed record DistributionMomentSummary
{
    /// <summary>"computed" or the reason moments are withheld.</summary>
    public string Status { get; init; } = "";
    public double? Peak { get; init; }
    public double? Mean { get; init; }
    public double? Mn { get; init; }
    public double? Mw { get; init; }
    public double? Pdi { get; init; }
    public string Notice { get; init; } = "";
    public double? DomainAmplitudeFraction { get; init; }
    public double? MomentAmplitudeFraction { get; init; }
}

/// <summary>Signal-weighted moments over the bins at or above relativeThreshold × maximum.</summary>
public static class SignalDistributionMoments
{
    public sealed record Result(double Peak, double Mean, double HarmonicMean, double RetainedFraction);

    /// <summary>Bins with a finite positive coordinate form the domain; RetainedFraction is the retained share of all amplitude.</summary>
    public static Result Calculate(double[] axis, double[] weights, double relativeThreshold)
    {
        if (axis.Length != weights.Length || !double.IsFinite(relativeThreshold) || relativeThreshold < 0 || relativeThreshold >= 1) throw new ArgumentException("Eje, pesos o umbral de momentos incompatibles.");
        int[] domain = [.. Enumerable.Range(0, axis.Length).Where(i => double.IsFinite(axis[i]) && axis[i] > 0 && weights[i] > 0)];
        double total = weights.Where(v => v > 0).Sum();
        if (domain.Length == 0 || total <= 0) throw new ArgumentException("Sin señal positiva dentro del dominio del eje.");
        double max = domain.Max(i => weights[i]);
        int[] kept = [.. domain.Where(i => weights[i] >= relativeThreshold * max)];
        double w = kept.Sum(i => weights[i]);
        return new(axis[domain.First(i => weights[i] == max)], kept.Sum(i => weights[i] * axis[i]) / w, w / kept.Sum(i => weights[i] / axis[i]), w / total);
    }
}

/// <summary>Descriptive Gaussian components of a 1-D distribution; bins' original amplitudes are shared out exactly.</summary>
public sealed class NativeSeparation
{
    public string? Protocol { get; set; }
    /// <summary>Relative Gaussian misfit.</summary>
    public double Error { get; set; }
    /// <summary>Modes beyond the maximum or merged.</summary>
    public int Unresolved { get; set; }
    public Component[] Components { get; set; } = [];

    public sealed class Component
    {
        /// <summary>Share of each bin's original amplitude.</summary>
        public double[] Assigned { get; set; } = [];
        /// <summary>Descriptive Gaussian (in log D) evaluated per bin.</summary>
        public double[] Gaussian { get; set; } = [];
        /// <summary>Bin range of the basin (inclusive).</summary>
        public int Lower { get; set; }
        public int Upper { get; set; }
        public bool Eligible { get; set; }
        /// <summary>The basin touches the grid edge (censored).</summary>
        public bool Boundary { get; set; }
    }
}

/// <summary>Allowed range of the Gaussian component cap.</summary>
public static class GaussianComponentPolicy
{
    public const int Minimum = 1, Maximum = 12;
    public static bool IsValid(int maximum) => maximum is >= Minimum and <= Maximum;
    public static void Validate(int maximum)
    {
        if (!IsValid(maximum)) throw new ArgumentOutOfRangeException(nameof(maximum), maximum, $"Componentes gaussianas: {Minimum}–{Maximum}.");
    }
}

/// <summary>Valley-basin separation ("valley-basin-native-v2-censored").</summary>
public static class NativeComponents
{
    public const string Protocol = "valley-basin-native-v2-censored";
    /// <summary>Maxima below this share of the largest bin are ripple, not modes.</summary>
    public const double ModeFloor = .01;
    /// <summary>A valley at or above this share of the lower neighbouring peak does not resolve the two modes.</summary>
    public const double MergeRatio = .8;
    /// <summary>A basin's range keeps its bins at or above this share of its peak.</summary>
    public const double SupportFloor = 1e-3;
    /// <summary>Smallest share of the total amplitude for an eligible component.</summary>
    public const double EligibleShare = .01;

    /// <summary>
    /// Modes (local maxima ≥ ModeFloor·max) are split at the lowest bin between them; shallow valleys (≥ MergeRatio of the lower peak)
    /// and modes beyond <paramref name="maximum"/> (shallowest valley first) are merged and counted as unresolved. Each basin gets a
    /// Gaussian in ln D by moment matching with the basin's area; every bin's original amplitude is shared in proportion to the
    /// Gaussians (or kept by its own basin where all of them underflow). Protocol null is the legacy form, without censoring flags.
    /// </summary>
    public static NativeSeparation Separate(double[] weights, double[] measuredD, int maximum, CancellationToken ct, string? protocol)
    {
        GaussianComponentPolicy.Validate(maximum);
        if (protocol is not (null or Protocol)) throw new ArgumentException("Protocolo de separación desconocido: " + protocol);
        int n = weights.Length;
        if (n < 3 || measuredD.Length != n || weights.Any(v => !double.IsFinite(v) || v < 0) || weights.Sum() <= 0 || measuredD.Any(v => !double.IsFinite(v) || v <= 0))
            throw new ArgumentException("La separación necesita amplitudes finitas no negativas con señal y un eje D positivo.");
        double top = weights.Max();
        var u = measuredD.Select(v => Math.Log(v)).ToArray();
        // Local maxima; a plateau counts once, at its first bin.
        var peaks = new List<int>();
        for (int i = 0; i < n; i++)
        {
            if (weights[i] < ModeFloor * top || i > 0 && weights[i - 1] >= weights[i]) continue;
            int j = i; while (j + 1 < n && weights[j + 1] == weights[i]) j++;
            if (j == n - 1 || weights[j + 1] < weights[i]) peaks.Add(i);
        }
        int Valley(int a, int b) { int v = a; for (int i = a; i <= b; i++) if (weights[i] < weights[v]) v = i; return v; }
        double Depth(int k) => weights[Valley(peaks[k], peaks[k + 1])] / Math.Min(weights[peaks[k]], weights[peaks[k + 1]]);
        int unresolved = 0;
        void Merge(int k) { peaks.RemoveAt(weights[peaks[k]] >= weights[peaks[k + 1]] ? k + 1 : k); unresolved++; }
        for (int k = 0; k + 1 < peaks.Count;) if (Depth(k) >= MergeRatio) Merge(k); else k++;
        while (peaks.Count > maximum) Merge(Enumerable.Range(0, peaks.Count - 1).MaxBy(Depth));
        ct.ThrowIfCancellationRequested();
        int m = peaks.Count;
        var bounds = new (int Lower, int Upper)[m];
        for (int k = 0, start = 0; k < m; k++)
        {
            int end = k == m - 1 ? n - 1 : Valley(peaks[k], peaks[k + 1]);
            bounds[k] = (start, end); start = end + 1;
        }
        double halfStep = Enumerable.Range(1, n - 1).Min(i => Math.Abs(u[i] - u[i - 1])) / 2;
        var gaussians = bounds.Select(b =>
        {
            double area = 0, mean = 0, variance = 0;
            for (int i = b.Lower; i <= b.Upper; i++) { area += weights[i]; mean += weights[i] * u[i]; }
            mean /= area;
            for (int i = b.Lower; i <= b.Upper; i++) variance += weights[i] * Math.Pow(u[i] - mean, 2);
            double sigma = Math.Max(halfStep, Math.Sqrt(variance / area));
            var shape = u.Select(x => Math.Exp(-Math.Pow(x - mean, 2) / (2 * sigma * sigma))).ToArray();
            double scale = area / shape.Sum();
            return shape.Select(v => v * scale).ToArray();
        }).ToArray();
        ct.ThrowIfCancellationRequested();
        var assigned = new double[m][];
        for (int k = 0; k < m; k++) assigned[k] = new double[n];
        for (int i = 0; i < n; i++)
        {
            double sum = 0; for (int k = 0; k < m; k++) sum += gaussians[k][i];
            if (sum > 0 && double.IsFinite(sum)) for (int k = 0; k < m; k++) assigned[k][i] = weights[i] * (gaussians[k][i] / sum);
            else assigned[Array.FindIndex(bounds, b => i >= b.Lower && i <= b.Upper)][i] = weights[i];
        }
        double misfit = Math.Sqrt(Enumerable.Range(0, n).Sum(i => Math.Pow(weights[i] - gaussians.Sum(g => g[i]), 2)) / weights.Sum(v => v * v));
        double total = weights.Sum();
        return new NativeSeparation
        {
            Protocol = protocol, Error = misfit, Unresolved = unresolved,
            Components = [.. bounds.Select((b, k) =>
            {
                double floor = SupportFloor * weights[peaks[k]];
                int lower = b.Lower, upper = b.Upper;
                while (lower < peaks[k] && weights[lower] < floor) lower++;
                while (upper > peaks[k] && weights[upper] < floor) upper--;
                bool boundary = protocol is not null && (lower == 0 || upper == n - 1);
                return new NativeSeparation.Component
                {
                    Assigned = assigned[k], Gaussian = gaussians[k], Lower = lower, Upper = upper, Boundary = boundary,
                    Eligible = !boundary && assigned[k].Sum() >= EligibleShare * total
                };
            })]
        };
    }
}
