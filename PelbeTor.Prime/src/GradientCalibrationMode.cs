namespace PelbeTor.Prime;

/// <summary>
/// How the loaded gradient amplitude scale is calibrated before simulation.
/// </summary>
public enum GradientCalibrationMode
{
    /// <summary>Keep the loaded scale, no extra rescaling.</summary>
    NominalData,
    /// <summary>Rescale so the largest loaded amplitude maps to the instrument Gmax.</summary>
    GmaxRescale,
    /// <summary>Rectangular PGSE based calibration.</summary>
    RectangularPgse,
    /// <summary>Known-solute calibration.</summary>
    KnownSolute,
}
