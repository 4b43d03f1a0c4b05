/*
 * Expands a comma-separated list of positive experiment numbers and colon ranges into an int
 * array, keeping the written order and any repeats.
 */
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>Experiment lists such as "10:25", "1:3:8" or "4,7,9:11", expanded in the order written.</summary>
public static class ExperimentExpression
{
    public static int[] Parse(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) throw new FormatException("Falta la lista de experimentos.");
        var result = new List<int>();
        foreach (var token in expression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = token.Split(':', StringSplitOptions.TrimEntries);
            if (parts.Length > 3) throw new FormatException("Rango de experimentos no válido: " + token);
            var values = parts.Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : throw new FormatException("Número de experimento no válido: " + token)).ToArray();
            // With three parts the middle one is the step: "1:3:8" gives 1, 4, 7. A single number
            // gives first equal to last.
            int first = values[0], last = values[^1], step = parts.Length == 3 ? values[1] : 1;
            if (last < first) throw new FormatException("El rango termina antes de empezar: " + token);
            // The counter is long so that adding the step past a last near int.MaxValue cannot
            // wrap around.
            for (long n = first; n <= last; n += step) result.Add((int)n);
        }
        return result.Count == 0 ? throw new FormatException("Falta la lista de experimentos.") : [.. result];
    }
}
