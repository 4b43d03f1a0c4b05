namespace PelbeTor.Prime;

/// <summary>Resumen escalar sobre el área retenida del barrido.</summary>
/// <param name="Peak">Argumento del máximo.</param>
/// <param name="Mean">Media ponderada en área.</param>
/// <param name="HarmonicMean">Media armónica, que pesa hacia los pequeños.</param>
public sealed record SignalMoments(
  double Peak,
  double Mean,
  double HarmonicMean,
  double? ApparentPdi,
  double? MeanRhAngstrom,
  double RetainedFraction,
  string Units,
  string Notice);
