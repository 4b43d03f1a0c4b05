/*
 * Checks basic building blocks: JSON archives that keep NaN and hash by content, SHA-256 of files,
 * parsing of experiment list expressions, Spanish-to-English display text, and directory manifests
 * with CSV column reading. Each test works in its own temporary file or directory and deletes it
 * in a finally block. The language test sets the shared UiText.Language and puts it back to "es"
 * afterwards, so tests that run later see the default language.
 */
using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class FoundationTests
{
    /// <summary>
    /// Minimal archive payload; the Axis array lets the round trip carry a NaN, which plain JSON
    /// numbers cannot hold.
    /// </summary>
    sealed class Sample { public string Name { get; set; } = ""; public double[] Axis { get; set; } = []; }

    [Fact]
    public async Task ArchiveRoundTripKeepsNaNAndHash()
    {
        var value = new Sample { Name = "rampa", Axis = [1.5, double.NaN] };
        // A GUID file name keeps separate test runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        try
        {
            await PrimeJson.SaveAsync(path, value);
            // A second save to a path that already holds an archive must not throw.
            await PrimeJson.SaveAsync(path, value);
            var read = await PrimeJson.ReadAsync<Sample>(path);
            Assert.True(double.IsNaN(read.Axis[1]));
            // The hash follows content only: the value read back hashes the same as the one saved,
            // and dropping the NaN element changes it.
            Assert.Equal(PrimeJson.Hash(value), PrimeJson.Hash(read));
            // 64 uppercase hex digits is the length of a SHA-256 digest written in hex.
            Assert.Matches("^[0-9A-F]{64}$", PrimeJson.Hash(value));
            Assert.NotEqual(PrimeJson.Hash(value), PrimeJson.Hash(new Sample { Name = "rampa", Axis = [1.5] }));
            // ComputeFileSha256 must equal the uppercase hex that Convert.ToHexString gives for
            // SHA-256 over the raw file bytes.
            Assert.Equal(TraceabilityService.ComputeFileSha256(path), Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))));
            // A JSON null deserialises to no object; ReadAsync must refuse it with
            // InvalidDataException rather than return null.
            await File.WriteAllTextAsync(path, "null");
            await Assert.ThrowsAsync<InvalidDataException>(() => PrimeJson.ReadAsync<Sample>(path));
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// start:end expands inclusively (10:12 gives 10, 11, 12); start:step:end steps without passing
    /// end (1:3:8 gives 1, 4, 7); commas join parts; spaces are trimmed; written order is kept, so
    /// " 5 , 3 " stays 5, 3.
    /// </summary>
    [Theory]
    [InlineData("10:12", new[] { 10, 11, 12 })]
    [InlineData("1:3:8,20", new[] { 1, 4, 7, 20 })]
    [InlineData(" 5 , 3 ", new[] { 5, 3 })]
    public void ExperimentListsExpandInWrittenOrder(string expression, int[] expected) => Assert.Equal(expected, ExperimentExpression.Parse(expression));

    /// <summary>
    /// Refused inputs: empty text, a descending range, experiment 0, and an expression with four
    /// colon parts.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("5:3")]
    [InlineData("0")]
    [InlineData("1:2:3:4")]
    public void BadExperimentListsAreRefused(string expression) => Assert.Throws<FormatException>(() => ExperimentExpression.Parse(expression));

    [Fact]
    public void EnglishComesFromTheTableAndUnknownTextStays()
    {
        try
        {
            // Spanish is the default, so the source text comes back unchanged.
            Assert.Equal("Sin estudio", UiText.T("Sin estudio"));
            UiText.Language = "en";
            Assert.Equal("No study", UiText.T("Sin estudio"));
            // F translates the text of an interpolated string and keeps the number as formatted,
            // here 1.23456 with F4 as 1.2346.
            Assert.Equal("Linear fit δ 1.2346", UiText.F($"Ajuste lineal δ {1.23456:F4}"));
            Assert.Equal("Region 7.2600 ppm", UiText.TranslateDisplay("Región 7.2600 ppm"));
            // Text with no table entry passes through unchanged.
            Assert.Equal("texto libre 3", UiText.TranslateDisplay("texto libre 3"));
            // An unsupported language code such as "fr" throws instead of being stored.
            Assert.Throws<ArgumentException>(() => UiText.Language = "fr");
        }
        finally { UiText.Language = "es"; }
    }

    [Fact]
    public async Task ManifestListsEveryFileAndFingerprintsContentOnly()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "b"));
            File.WriteAllText(Path.Combine(root, "b", "x.txt"), "x");
            File.WriteAllText(Path.Combine(root, "a.csv"), "D,I\n1.5,2\n3,4\n");
            var manifest = await new TraceabilityService().CreateDirectoryManifestAsync(root);
            Assert.Equal(["a.csv", "b/x.txt"], manifest.Files.Select(f => f.RelativePath));
            // Moving the creation time on by a day must leave the content fingerprint unchanged,
            // so the timestamp does not enter it.
            var copy = PrimeJson.Clone(manifest); copy.CreatedUtc = copy.CreatedUtc.AddDays(1);
            Assert.Equal(TraceabilityService.ContentFingerprint(manifest), TraceabilityService.ContentFingerprint(copy));
            var table = CsvTable.Read(Path.Combine(root, "a.csv"));
            // Columns are found by header name: D yields 1.5 and 3, and an absent header E throws
            // InvalidDataException.
            Assert.Equal([1.5, 3], table.GetNumericColumn("D"));
            Assert.Throws<InvalidDataException>(() => table.GetNumericColumn("E"));
        }
        finally { Directory.Delete(root, true); }
    }
}
