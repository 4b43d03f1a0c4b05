using System.Globalization;

namespace PelbeTor.Core;

/// <summary>Writes where a map's reference factor came from into the map's calibration record.</summary>
public static class InternalReferenceStatus
{
    public static void Stamp(Dictionary<string, string> calibration, int localReferences, ReferenceFactorTransferDecision? transfer)
    {
        calibration["ReferenceMode"] = transfer != null ? "transferred" : localReferences > 0 ? "local" : "none";
        calibration["LocalReferenceCount"] = localReferences.ToString(CultureInfo.InvariantCulture);
        if (transfer != null) calibration["ReferenceTransferDecisionSha256"] = transfer.DecisionSha256;
    }
}
