/*
 * Immutable records form an archived result view: coverage counts for each sample and ramp, plus
 * titled sections that each hold paragraphs and tables.
 */
using System.Collections.Generic;
using PelbeTor.Core;
namespace PelbeTor.Prime;
public sealed record PrimeArchivedCoverage(string Sample,string Ramp,int Maps,int MonoexponentialFits,int Distributions,int ConvergedDistributions,int ExploratoryLinearFits);
public sealed record PrimeArchivedTable(string Title,string[] Headers,IReadOnlyList<string[]> Rows,int[] Widths);
public sealed record PrimeArchivedSection(string Title,IReadOnlyList<string> Paragraphs,IReadOnlyList<PrimeArchivedTable> Tables);
public sealed record PrimeArchivedResultView(IReadOnlyList<PrimeArchivedCoverage> Coverage,IReadOnlyList<PrimeArchivedSection> Sections);
