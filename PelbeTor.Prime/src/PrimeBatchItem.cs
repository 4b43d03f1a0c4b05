/*
 * Holds one ramp's batch selection; legacy defaults are restored on its options after JSON
 * deserialization only when the payload carried no Options.
 */
using System.Text.Json.Serialization;
namespace PelbeTor.Prime;
public sealed class PrimeBatchItem : IJsonOnDeserialized
{
    public string Experiments { get; set; } = "";
    public string Sequence { get; set; } = "";
    public double DeltaMs { get; set; }
    public double TemperatureK { get; set; }
    public bool Selected { get; set; } = true;
    private bool _optionsSupplied;
    private PrimeMapOptions _options = new();
    public PrimeMapOptions Options { get => _options; set { _options = value; _optionsSupplied = true; } }
    void IJsonOnDeserialized.OnDeserialized()
    {
        // JSON that sets Options goes through the setter and raises the flag, so only the default
        // instance is patched.
        if (!_optionsSupplied) _options.RestoreMissingLegacyDefaults();
    }
}
public sealed record PrimeBatchOutcome(string Experiments, string Status, string Folder, string Detail);
