namespace PelbeTor.Prime;

using System.Text.Json.Serialization;

/// <summary>Optional shape diagnostics for a later amplitude + derivative refit.</summary>
/// <param name="RelativeResidual">Residual RMS divided by edge-baseline scale.</param>
/// <param name="AllowedResidual">Maximum RelativeResidual representation tolerance.</param>
/// <param name="FractionalRemainderPoints">Noninteger remainder in (-0.5, 0.5].</param>
/// <param name="LostAreaFraction">|r|/⟨|v|⟩ for r=max(-v,0); not exact lost area.</param>
/// <param name="FilledAreaFraction">max(v,0)/⟨|v|⟩ for an estimated baseline.</param>
/// <param name="Method">Description of the diagnostic method.</param>
public sealed record AlignmentShapeEvidence(
    double RelativeResidual,
    double AllowedResidual,
    double FractionalRemainderPoints,
    double LostAreaFraction,
    double FilledAreaFraction,
    string Method = "edge-baseline + amplitude/derivative diagnostic; output not rescaled");

/// <summary>
/// One same-shape level FFT displacement candidate.  This is decision
/// evidence, not a parameter API; a later fitter can estimate amplitude and
/// derivative as part of the shifted coordinates.
/// </summary>
public sealed record AlignmentEstimate(
    int Experiment,
    int? SourceOffsetPoints,
    double? DisplacementPpm,
    double BeforeCorrelation,
    double AfterCorrelation,
    double Snr,
    double AreaChange,
    string State,
    string Reason)
{
    /// <summary>Whether the estimate's state is <c>shift</c>.</summary>
    [JsonIgnore]
    public bool CanApply => State == "shift";

    /// <summary>Shape evidence when CanApply and the shape diagnostic was requested.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AlignmentShapeEvidence? Shape { get; init; }
}

/// <summary>One alignment region with its point and ppm range and per-experiment estimates.</summary>
public sealed record AlignmentRegion(
    int Id,
    int First,
    int Last,
    double MinimumPpm,
    double MaximumPpm,
    AlignmentEstimate[] Estimates);
