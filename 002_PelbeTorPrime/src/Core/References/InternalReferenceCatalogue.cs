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
    /// <summary>Every catalogued reference; <c>"ttms-lab"</c> must be present.</summary>
    public static IReadOnlyList<InternalReferenceDefinition> All => throw new NotImplementedException("P7");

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
