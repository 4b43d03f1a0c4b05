namespace PelbeTor.Core;

/// <summary>The explicit mean of compatible ramp maps: each snapshot weighs 1/n on the ppm bins and output axis they share.</summary>
public static class RampMapAverage
{
    /// <summary>
    /// Refuses fewer than two ramps, a repeated ramp, another compatibility key or axis mode (acquisition scale,
    /// calibration, mass model) and ppm bins or output axes that differ; nothing is resampled or rescaled.
    /// </summary>
    public static Average2D Calculate(IReadOnlyList<RampMapSource> sources)
    {
        if (sources.Count < 2) throw new ArgumentException("An average needs at least two ramps / Un promedio necesita al menos dos rampas.");
        if (sources.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != sources.Count)
            throw new InvalidDataException("A ramp appears twice in the average / Una rampa aparece dos veces en el promedio.");
        var first = sources[0];
        foreach (var source in sources)
        {
            source.Map.Validate();
            if (source.CompatibilityKey != first.CompatibilityKey || source.AxisMode != first.AxisMode)
                throw new InvalidDataException("Ramps of another acquisition scale, calibration or axis cannot be averaged / No se promedian rampas de otra escala, calibración o eje.");
            if (!source.Map.Ppm.SequenceEqual(first.Map.Ppm) || source.Axis.Length != source.Map.MeasuredD.Length || source.Axis.Length != first.Axis.Length
                || source.Axis.Where((x, i) => double.IsNaN(x) ? !double.IsNaN(first.Axis[i]) : Math.Abs(x - first.Axis[i]) > 1e-10 * Math.Abs(x)).Any())
                throw new InvalidDataException("The ramps do not share ppm bins and output axis; nothing is resampled / Las rampas no comparten bins ppm y eje; no se remuestrea.");
        }
        int n = first.Axis.Length;
        double weight = 1.0 / sources.Count;
        return new Average2D
        {
            CompatibilityKey = first.CompatibilityKey, AxisMode = first.AxisMode, Ppm = [.. first.Map.Ppm], Axis = [.. first.Axis],
            Grid = [.. first.Map.Ppm.Select((_, j) => Enumerable.Range(0, n).Select(i => sources.Sum(s => s.Map.Weights[j * n + i]) * weight).ToArray())],
            Weights = [.. sources.Select(_ => weight)], SourceSnapshots = [.. sources]
        };
    }
}
