using System.Text.Json.Serialization;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>All parameters needed to apply one recorded phantom calibration.</summary>
public sealed class CalibrationSettings
{
    /// <summary>One or more already rotation-averaged internal references.</summary>
    public List<ReferenceRegion> References { get; set; } = [];

    /// <summary>
    /// Explicit absolute reference decision. It is required together with
    /// <see cref="UseInternalReferences"/>. Local references use its
    /// self-stated scope; a read-only demonstration scope still blocks all
    /// outputs. <c>NoReferencePreserveCount</c> bypasses the local calibrator
    /// without claiming a factor.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeReferenceFreeDecision ReferenceFreeDecision { get; set; }

    /// <summary>
    /// Separate versioned local-scope transfer of an independently certified
    /// calibrated reference factor. Never applied implicitly or together with
    /// a user-entered factor.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceFactorTransferDecision ReferenceFactorTransfer { get; set; }

    /// <summary>
    /// Must be set together with ReferenceFreeDecision as described above.
    /// </summary>
    public bool UseInternalReferences { get; set; }

    /// <summary>Explicit target-medium reference review for the factor transfer, never inherited from the certificate by defaulting.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeTransferTargetMediumReview ReferenceTransferTargetMediumReview { get; set; }

    /// <summary>Maximum acceptable relative difference among reference factors.</summary>
    public double MaximumReferenceDisagreement { get; set; } = 0.1;

    /// <summary>Whether D_ref*T_ref/(D_unk*T_out) is applied.</summary>
    public bool CorrectTemperature { get; set; }

    /// <summary>Whether PRIME's dated bundled standard was explicitly imported and reviewed for these references and mediums.</summary>
    public bool ViscosityReviewed { get; set; }

    /// <summary>Exact bundled viscosity model used for viscosity ratios, never inferred from the result's sample key.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ViscosityModel { get; set; }

    /// <summary>Exact review of the reference-medium standard sources and its dated claims, never defaulted.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ViscosityReviewFingerprint { get; set; }

    /// <summary>Immutable, separate-asset explanation under which demonstration molecules may be used as a local standard, never a control.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ViscosityReviewNote { get; set; }

    /// <summary>Reviewed reference temperature of the bundled standard; mandatory with every reviewed viscosity ratio.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ViscosityReferenceTemperatureK { get; set; }

    /// <summary>Temperature of the reference/phantom measurements, in kelvin.</summary>
    public double TargetTemperatureK { get; set; } = 293;

    /// <summary>Temperature law used by the historical PFG-NMR plugin.</summary>
    public string TemperatureLaw { get; set; } = "empirical-T-ratio";

    /// <summary>
    /// Viscosity at the acquisition/reference temperature, in Pa s.
    /// Both viscosities are needed, even when equal; otherwise the factor
    /// cannot honestly be represented as a true viscosity correction.
    /// </summary>
    public double ViscosityAtAcquisitionPas { get; set; } = 0.000584794653074285;

    /// <summary>Viscosity at the target temperature/viscosity, in Pa s.</summary>
    public double ViscosityAtTargetPas { get; set; } = 0.000584794653074285;

    /// <summary>Evidence identifying the standards and correlations used for the viscosities.</summary>
    public string ViscosityEvidence { get; set; } = string.Empty;
}

/// <summary>One internal reference diffusion used in the reference-to-result ratio.</summary>
public sealed record ReferenceFit(
    string Name, double Ppm, double MeasuredD, double ExpectedD, double Factor, double R2)
{
    /// <summary>Persisted isolated fit backing an observational rotation-averaged reference mean.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceExtractionEvidence ExtractionEvidence { get; init; }
}

/// <summary>Diffusion factors derived from internal references.</summary>
public sealed record CalibrationResult(
    double ReferenceFactor,
    double TemperatureFactor,
    double OutputTemperatureK,
    double? OutputViscosityPas,
    string ReferenceStatus,
    string TemperatureStatus,
    ReferenceFit[] References)
{
    /// <summary>
    /// Exact user-reviewed local-scope approval, or the republication basis,
    /// of a reference-free result. Null never means verified.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeReferenceFreeDecision ReferenceFreeDecision { get; init; }

    /// <summary>Explicit field state at the factor-transfer boundary; no subject score is copied.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceFactorTransferDecision ReferenceFactorTransfer { get; init; }

    /// <summary>
    /// Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ViscositySource { get; init; }

    /// <summary>
    /// Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ViscosityModelId { get; init; }

    /// <summary>
    /// Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ReferenceEvidence { get; init; }

    /// <summary>Product of the factors that can be applied to every component's D.</summary>
    public double TotalFactor => ReferenceFactor * TemperatureFactor;

    /// <summary>Stokes–Einstein radius for calibrated diffusion on the output scale.</summary>
    public double? RadiusAngstrom(double diffusion) =>
        OutputViscosityPas is double viscosity
            ? Calibration.Radius(diffusion, OutputTemperatureK, viscosity)
            : null;

    /// <summary>
    /// Enforces apply-time local decision scopes: a local factor may be
    /// disclosed but remains nonpublishable, while a read-only demonstration
    /// factor cannot leave its presentation sink.
    /// </summary>
    public void Validate()
    {
        // Replay mode, which also enforces the current reference decision policies.
        ValidateCore(replayReferencePolicy: true);
    }

    /// <summary>
    /// Validates a self-consistent archived result, including a preserved
    /// demonstration scope, without failing because the current process would
    /// refuse to replay it from disclosure.
    /// </summary>
    public void ValidateArchive()
    {
        // Archive mode, which keeps preserved scopes valid even where replay would refuse them.
        ValidateCore(replayReferencePolicy: false);
    }

    /// <summary>
    /// The checks run in order: reference-free consistency, finiteness and positivity,
    /// per-reference factors, transfer, mean factor, then extraction evidence.
    /// </summary>
    private void ValidateCore(bool replayReferencePolicy)
    {
        ReferenceFreeDecision?.Validate();
        // A reference-free result must carry an empty reference list, no transfer and a factor of
        // exactly 1; a null list also fails here before the later null check.
        if (ReferenceFreeDecision is not null
            && (ReferenceFactorTransfer is not null || References is not { Length: 0 } || ReferenceFactor != 1))
            throw new InvalidDataException("A reference-free result cannot claim a local or transferred reference factor.");
        // TotalFactor is checked on its own because the product of two finite positive factors can
        // overflow to infinity or underflow to zero. OutputViscosityPas may be null, which only
        // disables the radius.
        if (!double.IsFinite(ReferenceFactor) || !double.IsFinite(TemperatureFactor)
            || !double.IsFinite(TotalFactor) || !double.IsFinite(OutputTemperatureK)
            || ReferenceFactor <= 0 || TemperatureFactor <= 0 || TotalFactor <= 0 || OutputTemperatureK <= 0
            || OutputViscosityPas is double viscosity && (!double.IsFinite(viscosity) || viscosity <= 0)
            || References is null)
            throw new InvalidDataException("Calibración guardada no positiva, no finita o incompleta.");
        // Each stored factor must equal ExpectedD / MeasuredD to a relative 1e-10, so a factor
        // edited without its D values is rejected. Example: MeasuredD 2e-9 and ExpectedD 2.2e-9
        // require Factor 1.1. R2 is only checked for being finite, not for its range.
        if (References.Any(r => r is null || string.IsNullOrWhiteSpace(r.Name)
            || !double.IsFinite(r.Ppm) || !double.IsFinite(r.MeasuredD)
            || !double.IsFinite(r.ExpectedD) || !double.IsFinite(r.Factor) || !double.IsFinite(r.R2)
            || r.MeasuredD <= 0 || r.ExpectedD <= 0 || r.Factor <= 0
            || Math.Abs(r.Factor / (r.ExpectedD / r.MeasuredD) - 1) > 1e-10))
            throw new InvalidDataException("Los factores de referencia guardados no corresponden a sus D medida y esperada.");
        if (ReferenceFactorTransfer is { } transfer)
        {
            // Replay applies the current process's policy; archive validation only checks
            // self-consistency, so a preserved demonstration scope still passes.
            if (replayReferencePolicy)
                transfer.Validate();
            else
                transfer.ValidateArchive();
            // A transferred factor replaces local fitting, so any stored reference fit alongside
            // it is refused.
            if (References.Length != 0)
                throw new InvalidDataException("A transferred reference factor must not contain a fabricated target-local reference fit.");
        }
        // With a transfer, the expected factor is the certified source factor; otherwise it is the
        // geometric mean of the stored reference factors, or 1 when none are stored. Example:
        // factors 1.1 and 0.9 give exp((ln 1.1 + ln 0.9)/2) ≈ 0.99499, not the arithmetic 1.0.
        double expectedFactor = ReferenceFactorTransfer?.Source.ReferenceFactor
            ?? (References.Length == 0 ? 1 : Math.Exp(References.Average(r => Math.Log(r.Factor))));
        // Compared as a relative ratio, so the 1e-10 tolerance holds at any scale; expectedFactor
        // is positive because every stored factor has already been checked to be positive.
        if (Math.Abs(ReferenceFactor / expectedFactor - 1) > 1e-10)
            throw new InvalidDataException("El factor de referencia no corresponde a la media geométrica de los patrones guardados.");
        // Evidence is optional per reference; fits without it are accepted as they are.
        foreach (ReferenceFit reference in References.Where(r => r.ExtractionEvidence is not null))
        {
            if (replayReferencePolicy)
                reference.ExtractionEvidence.Validate();
            else
                reference.ExtractionEvidence.ValidateArchive();
            // Exact floating-point equality is used, so the fit must hold the same MeasuredD and
            // R2 values as its extraction evidence, not merely close ones.
            if (reference.MeasuredD != reference.ExtractionEvidence.MeasuredD
                || reference.R2 != reference.ExtractionEvidence.R2)
                throw new InvalidDataException("The calibrated reference differs from its common raw-extraction evidence.");
        }
    }

}
