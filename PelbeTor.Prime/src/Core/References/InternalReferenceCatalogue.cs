namespace PelbeTor.Core;

/// <summary>One catalogued internal reference compound and the conditions its values hold for.</summary>
public sealed record InternalReferenceDefinition(
    string Id,
    string DisplayName,
    string[] Solvents,
    double[] ShiftsPpm,
    double SearchRadiusPpm,
    double? RadiusAngstrom,
    string Identity,
    string EvidenceEs,
    string ConditionsEs,
    string[] Sources);

/// <summary>Internal reference compounds (TTMS first) and the solvent key they are catalogued under.</summary>
public static class InternalReferenceCatalogue
{
    // Atomic van der Waals volumes (Å³) and the volume removed per bond of an acyclic molecule:
    // Zhao, Abraham & Zissimos, J. Org. Chem. 68 (2003) 7368.
    const double VolumeC = 20.58, VolumeH = 7.24, VolumeSi = 38.79, VolumePerBond = 5.92;

    /// <summary>Radius (Å) of the sphere with the van der Waals volume of an acyclic CcHhSis molecule (Edward, J. Chem. Educ. 47 (1970) 261).</summary>
    internal static double VolumeRadius(int c, int h, int si) =>
        Math.Cbrt(3 * (c * VolumeC + h * VolumeH + si * VolumeSi - (c + h + si - 1) * VolumePerBond) / (4 * Math.PI));

    const string RadiusSource = "Rh = (3·V_vdW/4π)^(1/3): Edward, J. Chem. Educ. 47 (1970) 261; V_vdW por contribuciones atómicas y de enlace de Zhao, Abraham y Zissimos, J. Org. Chem. 68 (2003) 7368";

    /// <summary>Every catalogued reference; <c>"ttms-lab"</c> must be present.</summary>
    public static IReadOnlyList<InternalReferenceDefinition> All { get; } =
    [
        new("ttms-lab", "TTMS", ["CDCl3"], [0.20], 0.25, VolumeRadius(12, 36, 5),
            "Tetrakis(trimetilsilil)silano, Si[Si(CH3)3]4, CAS 4098-98-0; singlete (CH3)3Si, 36 H",
            "Singlete δH ≈ 0.2 ppm frente a TMS; Rh estimado del volumen de van der Waals (no es una D medida)",
            "¹H en CDCl3. Confirme identidad y sustituya Rh por el valor medido en el laboratorio si lo tiene; TMS (0.00) y siliconas (0.07) caen en la misma ventana.",
            ["δH ≈ 0.2 ppm en CDCl3 (espectros de catálogo de TTMS; 0.17 ppm en RMN de sólidos): verifíquelo con el espectro propio", RadiusSource]),
        new("tms", "TMS", ["CDCl3"], [0.00], 0.05, VolumeRadius(4, 12, 1),
            "Tetrametilsilano, Si(CH3)4, CAS 75-76-3",
            "δH = 0 por definición de la escala; propuesto como referencia interna de difusión; Rh estimado del volumen de van der Waals",
            "¹H en CDCl3. Volátil: la concentración puede cambiar durante la rampa.",
            ["Harris et al., Pure Appl. Chem. 73 (2001) 1795 (δ = 0 de TMS)", "Cabrita y Berger, Magn. Reson. Chem. 39 (2001) S142, doi:10.1002/mrc.917", RadiusSource]),
        new("silicone-grease", "Grasa de silicona (PDMS)", ["CDCl3"], [0.07], 0.03, null,
            "Polidimetilsiloxano, CAS 63148-62-9; impureza habitual, polidispersa",
            "δH 0.07 ppm en CDCl3; polímero polidisperso sin Rh único: sólo ventana de control, no patrón de difusión",
            "¹H en CDCl3.",
            ["Gottlieb, Kotlyar y Nudelman, J. Org. Chem. 62 (1997) 7512", "Fulmer et al., Organometallics 29 (2010) 2176"]),
    ];

    /// <summary>
    /// Canonical solvent key of a SOLVENT header ("CDCl3", "DMSO-d6", ...), or "" when unknown.
    /// Deuterated and protonated solvents keep distinct keys.
    /// </summary>
    public static string NormalizeSolvent(string? solvent)
    {
        var key = (solvent ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "").Trim('<', '>');
        return key switch
        {
            "CDCL3" or "CHLOROFORMD" => "CDCl3",
            "CHCL3" or "CHLOROFORM" or "CLOROFORMO" => "CHCl3",
            "CD3CN" or "ACETONITRILED3" => "CD3CN",
            "CH3CN" or "ACETONITRILE" or "ACETONITRILO" or "MECN" => "CH3CN",
            "C6D6" or "BENZENED6" => "C6D6",
            "C6H6" or "BENZENE" or "BENCENO" => "C6H6",
            "CD2CL2" or "DICHLOROMETHANED2" => "CD2Cl2",
            "CH2CL2" or "DICHLOROMETHANE" or "DICLOROMETANO" or "DCM" => "CH2Cl2",
            "ET2OD10" or "DIETHYLETHERD10" => "Et2O-d10",
            "DIETHYLETHER" or "ET2O" => "Et2O",
            "DMFD7" => "DMF-d7",
            "DIMETHYLFORMAMIDE" or "DMF" => "DMF",
            "DMSOD6" => "DMSO-d6",
            "DMSO" or "DIMETHYLSULFOXIDE" => "DMSO",
            "CD3OD" or "METHANOLD4" or "MEOD" => "CD3OD",
            "CD3OH" => "CD3OH",
            "CH3OH" or "MEOH" or "METANOL" or "METHANOL" => "CH3OH",
            "ACETONED6" => "Acetone-d6",
            "ACETONE" or "ACETONA" => "Acetone",
            "THFD8" => "THF-d8",
            "TETRAHYDROFURAN" or "THF" => "THF",
            "C7D8" or "TOLUENED8" => "Toluene-d8",
            "C7H8" or "TOLUENE" or "TOLUENO" => "Toluene",
            "D2O" => "D2O",
            "H2O" or "WATER" or "AGUA" => "H2O",
            _ => ""
        };
    }
}

/// <summary>A local reference chosen by label for a sample configuration.</summary>
public sealed class ReferenceSelection
{
    public string Label { get; set; } = "";
    public bool Enabled { get; set; }
}
