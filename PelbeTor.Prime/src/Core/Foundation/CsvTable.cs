/*
 * Reads a comma-separated file into a header plus rectangular rows of text, then returns whole
 * columns parsed as doubles. Read builds the table; GetNumericColumn finds a column by its header
 * text.
 */
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>A comma-separated table whose first row names the columns; numbers use the invariant culture.</summary>
public sealed class CsvTable
{
    private readonly string[][] rows;
    private CsvTable(string[] columns, string[][] rows) { Columns = columns; this.rows = rows; }

    public IReadOnlyList<string> Columns { get; }

    public static CsvTable Read(string path)
    {
        // Blank lines are dropped before the width check. Each cell is split on every comma and
        // then trimmed of spaces and quotes.
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.Split(',').Select(c => c.Trim().Trim('"')).ToArray()).ToArray();
        if (lines.Length == 0) throw new InvalidDataException("CSV sin cabecera: " + path);
        if (lines.Skip(1).Any(r => r.Length != lines[0].Length)) throw new InvalidDataException("CSV con filas de longitud distinta: " + path);
        return new(lines[0], lines[1..]);
    }

    public double[] GetNumericColumn(string name)
    {
        // With duplicate header names, the first matching column is used.
        int index = Columns.ToList().IndexOf(name);
        if (index < 0) throw new InvalidDataException("Falta la columna " + name + ".");
        // One unparsable cell fails the whole column.
        return rows.Select(r => double.TryParse(r[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : throw new InvalidDataException($"Valor no numérico en {name}: {r[index]}")).ToArray();
    }
}
