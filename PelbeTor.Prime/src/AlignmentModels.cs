/*
 * Holds the settings for spectral alignment: shift limits in ppm, signal-to-noise, correlation,
 * gain and area-change thresholds, and optional ppm intervals. Validate rejects any set outside
 * fixed bounds.
 */
namespace PelbeTor.Prime;

public sealed record AlignmentInterval(double MinimumPpm, double MaximumPpm);

public sealed class AlignmentOptions
{
    public int? ReferenceExperiment { get; set; }
    public double MaximumShiftPpm { get; set; } = .04;
    public double MinimumShiftPpm { get; set; } = .003;
    public double MinimumSnr { get; set; } = 8;
    public double MinimumCorrelation { get; set; } = .97;
    public double MinimumGain { get; set; } = .002;
    public double MaximumAreaChange { get; set; } = .005;
    public AlignmentInterval[] Intervals { get; set; } = [];
    public void Validate()
    {
        // Summing the six values means a single NaN or infinity among them makes the sum
        // non-finite and fails the check. The defaults pass: for example, MinimumShiftPpm .003
        // does not exceed MaximumShiftPpm .04, which lies in (0, .5].
        if (!double.IsFinite(MaximumShiftPpm + MinimumShiftPpm + MinimumSnr + MinimumCorrelation + MinimumGain + MaximumAreaChange) ||
            MaximumShiftPpm is <= 0 or > .5 || MinimumShiftPpm < 0 || MinimumShiftPpm > MaximumShiftPpm ||
            MinimumSnr < 5 || MinimumCorrelation is < .9 or > 1 || MinimumGain is < 0 or > .2 ||
            MaximumAreaChange is <= 0 or > .02 || Intervals.Length > 100)
            throw new ArgumentException("Parámetros de alineamiento fuera de sus límites conservadores.");
        // Each interval must be finite with a strictly smaller minimum. For example, 1.0 to 1.0 is
        // rejected.
        if (Intervals.Any(x => !double.IsFinite(x.MinimumPpm + x.MaximumPpm) || x.MinimumPpm >= x.MaximumPpm)) throw new ArgumentException("Intervalos ppm inválidos.");
    }
}
