namespace PelbeTor.Core;

/// <summary>The published physical constants and built-in calibrations of import and molecular mapping, with their sources.</summary>
public static class NmrConstants
{
    /// <summary>Gyromagnetic ratios γ in rad s⁻¹ T⁻¹. ¹H: CODATA 2018 (γp); others: Harris et al., Pure Appl. Chem. 73 (2001) 1795, IUPAC NMR nomenclature.</summary>
    public static double Gyromagnetic(string nucleus) => nucleus.Trim() switch
    {
        "1H" => 2.6752218744e8, "2H" => 4.10662791e7, "13C" => 6.728284e7, "19F" => 2.518148e8, "31P" => 1.08394e8,
        _ => throw new InvalidDataException($"No gyromagnetic ratio for nucleus {nucleus}.")
    };

    /// <summary>Boltzmann constant, J/K (SI 2019 exact value).</summary>
    public const double Boltzmann = 1.380649e-23;

    /// <summary>Self-diffusion of HDO in D2O at 298.15 K, 1e-9 m²/s (Longsworth, J. Phys. Chem. 64 (1960) 1914).</summary>
    public const double HdoDiffusion298 = 1.902;

    /// <summary>Slope of ln I against (g/100)² of HDO in the shared TBO record TBO_HDO_20260904 (stebpgp1s1d, SMSQ10.100), as quoted by the import.</summary>
    public const double TboHdoSlope = 1.58627;

    /// <summary>Shared TBO coefficient c of b = (g/100)²/c × 1e9: ln I = −D·b gives slope = D/c, so c = D(HDO, 298.15 K)/slope.</summary>
    public const double TboCoefficient = HdoDiffusion298 / TboHdoSlope;

    public const string TboCalibrationId = "TBO_HDO_20260904";

    /// <summary>CDCl3 reference viscosity of the molecular curves (293 K), Pa·s; the value MassAxis rescales to.</summary>
    public const double ChloroformReferenceViscosity = 0.000584794653074285;

    /// <summary>Temperature of the built-in molecular curves, K.</summary>
    public const double MolecularCurveTemperatureK = 293;

    /// <summary>
    /// Polystyrene curve log10(D·η) = PsIntercept + PsSlope·log10 M (D in 1e-9 m²/s, η in Pa·s): the program's shipped
    /// default curve (MassSettings.CustomSlope/CustomIntercept), i.e. Stokes–Einstein with Rh ≈ 0.0128·M^0.568 nm, the
    /// good-solvent scaling of linear polystyrene.
    /// </summary>
    public const double PsSlope = -.5682, PsIntercept = -1.775;

    /// <summary>Polyether (PPG) hydrodynamic law Rh = k·M^ν nm, Devanand &amp; Selser, Macromolecules 24 (1991) 5943.</summary>
    public const double PolyetherRadiusNm = .0145, PolyetherExponent = .571;
}
