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
        string responseBasis, double threshold, string spacing) => throw new NotImplementedException("P4");

    /// <summary>Peak, mean and (mass axes) Mn/Mw/PDI over bins at or above threshold × maximum (default: <see cref="MomentRelativeThreshold"/>).</summary>
    public DistributionMomentSummary Moments(double? threshold = null) => throw new NotImplementedException("P4");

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
    public static DistributionMeasure TransformMapped(DistributionMeasure source, Func<double[], double[]> map, string quantity, string unit, CancellationToken ct) =>
        throw new NotImplementedException("P4");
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

    public static Result Calculate(double[] axis, double[] weights, double relativeThreshold) => throw new NotImplementedException("P4");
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
    public static NativeSeparation Separate(double[] weights, double[] measuredD, int maximum, CancellationToken ct, string? protocol) =>
        throw new NotImplementedException("P4");
}
