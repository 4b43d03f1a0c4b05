/*
 * Builds one marker per reference fit of a calibration, in the same order, pairing each measured D
 * with its scaled D and the radius the calibration gives for that scaled value.
 */
namespace PelbeTor.Prime;

/// <summary>Marcador de un patrón en D y, cuando procede, Rh.</summary>
public sealed record DistributionReference(
  string Name,
  double Ppm,
  double MeasuredD,
  double CalibratedD,
  double? RhAngstrom);

public static class DistributionReferences
{
    public static DistributionReference[] From(CalibrationResult calibration)
    {
        // A NaN, infinite, zero or negative factor is rejected before any marker is built.
        if (!double.IsFinite(calibration.TotalFactor) || calibration.TotalFactor <= 0)
        {
            throw new ArgumentException(
              "Factor de calibración no válido para marcar patrones.");
        }

        double k = calibration.TotalFactor;
        var result = new DistributionReference[calibration.References.Length];

        for (int i = 0; i < result.Length; i++)
        {
            ReferenceFit r = calibration.References[i];
            // Calibrated D is measured D times the total factor, e.g. 2.0 × 1.5 = 3.0.
            double calibrated = r.MeasuredD * k;

            // A non-positive measured D or an overflowing product throws, so no partial array is
            // returned.
            if (!double.IsFinite(calibrated) || calibrated <= 0)
            {
                throw new ArgumentException("D del patrón no válida para el marcador.");
            }

            result[i] = new DistributionReference(
              r.Name,
              r.Ppm,
              r.MeasuredD,
              calibrated,
              calibration.RadiusAngstrom(calibrated));
        }

        return result;
    }
}
