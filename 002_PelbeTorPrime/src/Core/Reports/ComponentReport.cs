namespace PelbeTor.Core;

/// <summary>One archived component (or whole-region gate) as reported: D descriptors and gated Mn/Mw/Đ.</summary>
public sealed record ComponentReportRow
{
    public string Sample { get; init; } = "";
    public string Ramp { get; init; } = "";
    public string Signal { get; init; } = "";
    public string Component { get; init; } = "";
    public double? SignalFraction { get; init; }
    public double? ModeD { get; init; }
    public double? MeanD { get; init; }
    public double? DomainFraction { get; init; }
    public double? MomentThreshold { get; init; }
    public string ResponseBasis { get; init; } = "";
    /// <summary>Complete moments: set only when every support, convergence, domain and response condition holds.</summary>
    public double? Mn { get; init; }
    public double? Mw { get; init; }
    public double? Pdi { get; init; }
    /// <summary>Moments over the admitted bins only; never complete.</summary>
    public double? ConditionalMn { get; init; }
    public double? ConditionalMw { get; init; }
    public double? ConditionalPdi { get; init; }

    public bool HasCompleteMoments => Mn is not null && Mw is not null && Pdi is not null;

    public string Availability(string language) => throw new NotImplementedException("P8");
    public string State(string language) => throw new NotImplementedException("P8");
    public string MissingMomentsReason(string language) => throw new NotImplementedException("P8");
    public string DomainCoverageText(string language) => throw new NotImplementedException("P8");
    public string DiagnosticAdvice(string language) => throw new NotImplementedException("P8");
}

/// <summary>Builds component report rows and applies the complete-moment gate.</summary>
public static class ComponentReportPresentation
{
    /// <summary>
    /// Mode and mean D weighted by amplitude. Mn, Mw and Đ are complete only when bound, converged, eligible,
    /// off the boundary, resolved, with a valid molecular domain on all positive bins and a declared response basis;
    /// otherwise only conditional moments are given.
    /// </summary>
    public static ComponentReportRow Create(string sample, string ramp, string signal, string component,
        double? signalFraction, double[] measuredD, double[] calibratedD, double[] amplitudes,
        DistributionMeasure? molecular, double momentThreshold, bool bound, bool converged, bool eligible,
        bool boundary, bool resolved, string? responseBasis = null) => throw new NotImplementedException("P8");

    /// <summary>Describes a stored bin contract under the gate of its row.</summary>
    public static string DescribeStoredMeasure(DistributionMeasure measure, ComponentReportRow gate, string language)
        => throw new NotImplementedException("P8");

    /// <summary>The general notice of the component section.</summary>
    public static string Notice(string language) => throw new NotImplementedException("P8");
}
