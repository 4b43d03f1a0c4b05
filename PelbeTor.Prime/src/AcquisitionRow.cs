/*
 * Holds one acquisition's metadata; a study requires unique experiment numbers and finite,
 * positive temperatures.
 */
namespace PelbeTor.Prime;

public sealed record AcquisitionRow(int Experiment,double TemperatureK,double? GradientPercent,double DeltaSeconds,string Sequence,string Nucleus,string Solvent,string Title);
