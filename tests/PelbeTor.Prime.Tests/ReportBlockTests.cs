/*
 * Checks the report-building blocks against real files and XML. It covers the staged export
 * transaction, which fills only an empty target and only with a complete, receipted folder. It
 * also covers figure numbering and chart parts in a WordprocessingML document, the component
 * presentation gates that decide when Mn/Mw/Đ may be shown, and the map-figure checks that tie a
 * PNG, its metadata, its explanations and an optional captured average to one folder. Each test
 * builds its inputs under a unique temp path and deletes it in a finally block, so tests share no
 * files. The embedded logo serves as a known 64 × 64 PNG wherever a figure needs real bytes.
 */
using System.IO.Compression;
using System.Xml.Linq;
using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class ReportBlockTests
{
    /// <summary>
    /// WordprocessingML main namespace; every w: element built or queried below must use it, or
    /// Descendants and Attribute lookups find nothing.
    /// </summary>
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// A fresh path under the temp folder on each call, using the hyphen-free "N" GUID format.
    /// Nothing is created here, so callers create and delete it themselves.
    /// </summary>
    static string Temp() => Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Copies the embedded logo resource fully into memory. The ! only silences the nullable check,
    /// so a missing resource would surface as a NullReferenceException at CopyTo.
    /// </summary>
    static byte[] Logo() { using var s = typeof(PrimeReportDocument).Assembly.GetManifestResourceStream(PrimeReportDocument.LogoResource)!; using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }

    [Fact]
    public async Task ExportTransactionStagesBesideTheTargetAndCommitsOnlyComplete()
    {
        var root = Temp();
        try
        {
            // The target starts with a file in it, and the constructor must refuse a non-empty
            // target with IOException before anything is staged.
            var target = Path.Combine(root, "report");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "old.txt"), "x");
            Assert.Throws<IOException>(() => new ScientificExportTransaction(target));
            File.Delete(Path.Combine(target, "old.txt"));

            // Kept outside the using block so the stage path can still be checked after disposal.
            string abandoned;
            using (var t = new ScientificExportTransaction(target))
            {
                abandoned = t.StageFolder;
                // The stage is a sibling of the target under the same parent, root, not a folder
                // inside the target.
                Assert.Equal(root, Path.GetDirectoryName(t.StageFolder));
                File.WriteAllText(Path.Combine(t.StageFolder, "a.json"), "{}");
                // With no receipt written, Commit refuses the stage. Disposing the uncommitted
                // transaction then removes the stage and leaves the target empty.
                Assert.Throws<InvalidDataException>(() => t.Commit("COMPLETED.json", default, null));
            }
            Assert.False(Directory.Exists(abandoned));
            Assert.Empty(Directory.EnumerateFileSystemEntries(target));

            // This time a nested file and a top-level file are staged, then the receipt is
            // written, and only then is Commit called.
            using (var t = new ScientificExportTransaction(target))
            {
                Directory.CreateDirectory(Path.Combine(t.StageFolder, "maps"));
                File.WriteAllText(Path.Combine(t.StageFolder, "maps", "m.txt"), "m");
                File.WriteAllText(Path.Combine(t.StageFolder, "informe.html"), "<html>");
                await t.WriteReceiptAsync("COMPLETED.json", "test.v1", default);
                t.Commit("COMPLETED.json", default, null);
                // A successful commit leaves no stage folder behind.
                Assert.False(Directory.Exists(t.StageFolder));
            }
            var receipt = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(target, "COMPLETED.json"))).RootElement;
            Assert.Equal("test.v1", receipt.GetProperty("format").GetString());
            // Maps each receipt entry's relative path to its SHA-256. Nested paths use the
            // platform separator, which is why the lookup key is built with Path.Combine.
            var files = receipt.GetProperty("files").EnumerateArray().ToDictionary(f => f.GetProperty("Path").GetString()!, f => f.GetProperty("Sha256").GetString());
            Assert.Equal(TraceabilityService.ComputeFileSha256(Path.Combine(target, "maps", "m.txt")), files[Path.Combine("maps", "m.txt")]);
            // Two entries, maps/m.txt and informe.html; the receipt file itself is not among the
            // listed files.
            Assert.Equal(2, files.Count);
            // Once committed, the target holds files, so a new transaction over it is refused like
            // the first one.
            Assert.Throws<IOException>(() => new ScientificExportTransaction(target));
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    [Fact]
    public void FiguresAreNumberedOnceAndChartsBecomePackageParts()
    {
        // A minimal inline picture paragraph, with a drawing whose docPr id is 1, followed by a
        // Caption-styled paragraph. Apply numbers this pair as figure 1.
        var picture = new XElement(W + "p", new XElement(W + "r", new XElement(W + "drawing",
            new XElement(XName.Get("inline", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"),
                new XElement(XName.Get("docPr", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"), new XAttribute("id", 1))))));
        var caption = new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "pStyle", new XAttribute(W + "val", "Caption"))), new XElement(W + "r", new XElement(W + "t", "Mapa")));
        double[] d = [0.1, 0.3, 1, 3], amplitude = [0, 1, 2, 0.5];
        // The first bin has a null centre, and every edge is null.
        var molecular = new DistributionMeasure { Quantity = "M", AxisUnit = "Da", ResponseBasis = "mass", Centers = [null, 5e4, 1e4, 2e3], LowerEdges = new double?[4], UpperEdges = new double?[4], Values = amplitude };
        // Builds the charts from the label, d, d scaled by 0.9, the amplitudes and the molecular
        // measure; these inputs give four elements.
        var charts = ArchivedComponentCharts.Create("S · 1–4 · δ 1 / C1", d, d.Select(x => x * 0.9).ToArray(), amplitude, molecular, "es").ToArray();
        Assert.Equal(4, charts.Length);
        var document = new XDocument(new XElement(W + "document", new XElement(W + "body", picture, caption, charts, new XElement(W + "sectPr"))));
        // Apply runs twice on purpose: the expected three bookmarks and three SEQ Figure fields
        // show that the second pass adds no further numbering.
        ScientificReportDocument.Apply(document, "es");
        ScientificReportDocument.Apply(document, "es");
        var bookmarks = document.Descendants(W + "bookmarkStart").Select(b => (string)b.Attribute(W + "name")!).ToArray();
        Assert.Equal(["ReportFigure0001", "ReportFigure0002", "ReportFigure0003"], bookmarks);
        Assert.Equal(3, document.Descendants(W + "fldSimple").Count(f => ((string)f.Attribute(W + "instr")!).Contains("SEQ Figure")));
        // The caption gains the Spanish label and number ahead of its own text, "Mapa".
        Assert.StartsWith("Figura 1. Mapa", string.Concat(caption.Descendants(W + "t").Select(t => t.Value)));

        var path = Temp() + ".docx";
        try
        {
            // Empty content-types and relationships documents, built fresh on each call so every
            // Materialize starts from nothing.
            XDocument Types() => new(new XElement(XName.Get("Types", "http://schemas.openxmlformats.org/package/2006/content-types")));
            XDocument Rels() => new(new XElement(XName.Get("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships")));
            // The first pass writes into a new archive from a deep copy of document, so the
            // original keeps its chart placeholders for the second pass.
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create)) ArchivedComponentCharts.Materialize(new XDocument(document), archive, Types(), Rels());
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                var types = Types(); var rels = Rels();
                // The second pass runs in Update mode over the same file with fresh types and
                // rels. The file must still hold exactly two chart entries, and rels must get two
                // relationships.
                ArchivedComponentCharts.Materialize(document, archive, types, rels);
                Assert.Equal(["word/charts/chart1.xml", "word/charts/chart2.xml"], archive.Entries.Select(e => e.FullName).Order());
                Assert.Equal(2, rels.Root!.Elements().Count());
                XNamespace c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
                using var stream = archive.GetEntry("word/charts/chart2.xml")!.Open();
                var chart = XDocument.Load(stream);
                // Only bins with a defined apparent mass are plotted.
                Assert.Equal(["50000", "10000", "2000"], chart.Descendants(c + "xVal").Descendants(c + "v").Select(v => v.Value));
            }
            // After materializing, no element of the placeholder chart namespace is left in the
            // document.
            Assert.Empty(document.Descendants(XName.Get("chart", "urn:pelbetor:prime:archived-component-chart")));
        }
        finally { File.Delete(path); }

        // Each listed style id must appear exactly once, with paragraph properties, run properties
        // and a font size.
        var styles = PrimeReportDocument.Styles("en");
        foreach (var id in new[] { "Normal", "Title", "Subtitle", "Heading1", "Heading2", "Heading3", "Caption", "Footer", "TableBody" })
            Assert.Single(styles.Elements(W + "style"), s => (string?)s.Attribute(W + "styleId") == id && s.Element(W + "pPr") is not null && s.Element(W + "rPr")?.Element(W + "sz") is not null);
        // Width and height are read from the logo's PNG header.
        Assert.Equal((64, 64), ZentetixReportFigures.PngDimensions(Logo()));
    }

    [Fact]
    public void ComponentGateWithholdsCompleteMomentsAndSaysWhy()
    {
        // The amplitudes 0, 1, 2, 0.5 over D 0.1, 0.3, 1, 3 sum to 3.5. The largest amplitude, 2,
        // sits at D = 1, which is the expected mode.
        double[] d = [0.1, 0.3, 1, 3], amplitude = [0, 1, 2, 0.5];
        var open = ComponentReportPresentation.Create("S", "1–4", "δ 1", "C1", 0.5, d, d, amplitude, null, 0.1, true, true, true, true, true, "mass");
        Assert.False(open.HasCompleteMoments);
        // The last grid point still carries amplitude 0.5 and no molecular measure is passed;
        // these two gaps are expected in this order.
        Assert.Equal(["boundary", "no-molecular"], open.Gaps);
        Assert.Equal(1, open.ModeD);
        // Amplitude-weighted mean: (0·0.1 + 1·0.3 + 2·1 + 0.5·3) / 3.5 = 3.8 / 3.5 ≈ 1.0857,
        // compared to 12 decimal places.
        Assert.Equal((0.3 + 2 + 1.5) / 3.5, open.MeanD!.Value, 12);
        Assert.Equal("Mn/Mw/Đ no disponibles", open.Availability("es"));
        Assert.Contains("extremo de la rejilla D", open.MissingMomentsReason("es"));
        Assert.Contains("Widen the D range", open.DiagnosticAdvice("en"));
        Assert.Equal("Sin contrato molecular", open.DomainCoverageText("es"));

        // With null in place of 0.5 there is no mode, and four gaps are expected in the order the
        // assertion fixes.
        var unbound = ComponentReportPresentation.Create("S", "1–4", "δ 1", "C1", null, d, d, amplitude, null, 0, false, false, true, false, true);
        Assert.Null(unbound.ModeD);
        Assert.Equal(["unbound", "not-converged", "no-molecular", "response"], unbound.Gaps);
        // Two amplitudes against four D values are rejected as inconsistent data.
        Assert.Throws<InvalidDataException>(() => ComponentReportPresentation.Create("S", "", "", "", null, d, d, [1, 2], null, 0, true, true, true, false, true));
    }

    [Fact]
    public void ComponentMomentsAreCompleteOnlyOverTheWholeMolecularDomain()
    {
        double[] d = [0.1, 0.3, 1, 3], amplitude = [0, 1, 2, 0.5];
        // Builds a molecular measure whose centres, lower edges and upper edges are the same
        // array, so a null centre also leaves that bin without edges.
        DistributionMeasure Molecular(double?[] centers) => new() { Quantity = "M", AxisUnit = "Da", AmplitudeUnit = "input-response", ResponseBasis = "mass",
            Centers = centers, LowerEdges = centers, UpperEdges = centers, Values = amplitude, Orientation = "decreasing-with-D", BinGeometryProtocol = "test" };
        // All four bins have an apparent mass, so the moments are complete, no conditional Mn is
        // offered, and the domain fraction is 1.
        var whole = ComponentReportPresentation.Create("S", "1–4", "δ 1", "C1", 1, d, d, amplitude, Molecular([9e4, 5e4, 1e4, 2e3]), 0, true, true, true, false, true);
        Assert.True(whole.HasCompleteMoments, string.Join(",", whole.Gaps));
        Assert.Null(whole.ConditionalMn);
        Assert.Equal("Mn/Mw/Đ completos", whole.Availability("es"));
        Assert.Equal(1, whole.DomainFraction);

        // The last bin loses its mass. The amplitude with a defined mass is 0 + 1 + 2 = 3 of 3.5,
        // so DomainFraction is 3 / 3.5 ≈ 0.857, the moments are withheld and only a conditional Mn
        // remains.
        var partial = ComponentReportPresentation.Create("S", "1–4", "δ 1", "C1", 1, d, d, amplitude, Molecular([9e4, 5e4, 1e4, null]), 0, true, true, true, false, true);
        Assert.False(partial.HasCompleteMoments);
        Assert.Equal(["domain"], partial.Gaps);
        Assert.NotNull(partial.ConditionalMn);
        Assert.Equal(3 / 3.5, partial.DomainFraction!.Value, 12);
        Assert.Contains("Mn, Mw y Đ completos no presentados", ComponentReportPresentation.DescribeStoredMeasure(Molecular([9e4, 5e4, 1e4, null]), partial, "es"));
    }

    [Fact]
    public void ReportMapFigureIsCheckedAgainstItsFolder()
    {
        var folder = Temp();
        Directory.CreateDirectory(folder);
        try
        {
            var png = Logo();
            // The single source id "1,2,3" is the value the altered copies below are compared
            // against.
            var metadata = new ReportMapFigureMetadata { Mode = "DOSY", SampleKey = new string('A', 64), SampleLabel = "S", Language = "es", SourceIds = ["1,2,3"] };
            File.WriteAllBytes(Path.Combine(folder, "map.png"), png);
            File.WriteAllText(Path.Combine(folder, ReportMapFigures.MetadataFile), System.Text.Json.JsonSerializer.Serialize(metadata, PrimeJson.Options));
            // Only a Spanish explanation is written, so reading the English one below must fail.
            File.WriteAllText(Path.Combine(folder, ReportMapFigures.ExplanationFile("es")), System.Text.Json.JsonSerializer.Serialize(new ReportMapFigureExplanation("Umbral 2 %.", ["Rampa 1,2,3"]), PrimeJson.Options));
            var figure = new ReportMapFigure(metadata, folder, png);
            // The untouched figure passes. Each later change to the figure or to its folder must
            // fail with InvalidDataException.
            ReportMapFigures.Verify(figure);
            Assert.Equal("Umbral 2 %.", ReportMapFigureExplanation.Read(figure, "es").CaptionSuffix);
            Assert.Throws<InvalidDataException>(() => ReportMapFigureExplanation.Read(figure, "en"));
            // The with-expressions give altered copies: one with a different source list, and one
            // with a captured-average hash although the folder holds no average file.
            Assert.Throws<InvalidDataException>(() => ReportMapFigures.Verify(figure with { Metadata = metadata with { SourceIds = ["1,2"] } }));
            Assert.Throws<InvalidDataException>(() => ReportMapFigures.Verify(figure with { Metadata = metadata with { CapturedAverageSha256 = new string('B', 64) } }));
            // Appending one byte to the PNG on disk leaves the in-memory figure bytes unchanged,
            // so Verify must notice that the file no longer matches.
            File.WriteAllBytes(Path.Combine(folder, "map.png"), [.. png, 0]);
            Assert.Throws<InvalidDataException>(() => ReportMapFigures.Verify(figure));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>A renderer that serves a captured (frozen) average; it can alter the archive after hashing it.</summary>
    sealed class FrozenAverageProvider(bool tamper) : IPrimeRampMeanReportFigureProvider
    {
        /// <summary>
        /// Builds a one-snapshot average bound to the study fingerprint, saves it and records its
        /// SHA-256 in the metadata. Only after that, when tamper is set, it rewrites the file with
        /// another weight, so the recorded hash no longer matches. The PNG and the metadata are
        /// written afterwards, and the figure carries the logo bytes.
        /// </summary>
        public async Task<ReportMapPreparation> PrepareAsync(IReadOnlyList<PrimeSession> sessions, string folder, ReportMapOptions options, IProgress<string>? progress, CancellationToken ct)
        {
            Directory.CreateDirectory(folder);
            var study = sessions[0].Study;
            string id = PrimeRampMeanReport.RampId(study), key = PrimeRampMeanReport.SampleKey(study);
            var average = new Average2D { Weights = [1], SourceSnapshots = [new RampMapSource { Id = id, Map = new DosyMapResult { InputManifestSha256 = study.Fingerprint },
                AxisRecipe = new() { ["acquisitionSchema"] = PrimeCapturedAverageReportBinding.AcquisitionSchema, ["acquisitionRoot"] = study.Root,
                    ["acquisitionProcessNumber"] = "1", ["acquisitionExperiments"] = id, ["studyFingerprint"] = study.Fingerprint } }] };
            var averagePath = Path.Combine(folder, ReportMapFigures.AverageFile);
            await PrimeJson.SaveAsync(averagePath, average, ct);
            var metadata = new ReportMapFigureMetadata { Mode = options.Mode, SampleKey = key, SampleLabel = study.Name, Language = UiText.Language, SourceIds = [id],
                CapturedAverageSha256 = TraceabilityService.ComputeFileSha256(averagePath) };
            if (tamper) { average.Weights = [2]; await PrimeJson.SaveAsync(averagePath, average, ct); }
            await File.WriteAllBytesAsync(Path.Combine(folder, ReportMapFigures.PngFileName(metadata)), Logo(), ct);
            await PrimeJson.SaveAsync(Path.Combine(folder, ReportMapFigures.MetadataFile), metadata, ct);
            return new ReportMapPreparation(new ReportMapFigure(metadata, folder, Logo()), null, key, study.Name, [id]);
        }
    }

    [Fact]
    public async Task FrozenAverageFigureIsBoundToItsCapturedArchive()
    {
        // Writes a temporary ramp to disk and imports experiments 10 to 25 from it.
        var root = BrukerRamp.Write(BrukerRamp.TempRoot());
        try
        {
            var study = PrimeImport.Bruker(root, "10:25", 1, 1, null, default);
            PrimeSession[] ramp = [new() { Study = study, Options = new PrimeMapOptions() }];
            var options = new ReportMapOptions { Source = "frozen-average" };
            // Each call uses its own subfolder, 000, 001 or 002, so the prepared figures do not
            // collide.
            var prepared = await PrimeRampMeanReport.PrepareAsync(ramp, Path.Combine(root, "maps", "000"), options, new FrozenAverageProvider(false), null, default);
            Assert.NotNull(prepared.Figure!.Metadata.CapturedAverageSha256);
            // The saved average reads back with exactly one source snapshot, carrying the ramp's
            // id.
            Assert.Equal(PrimeRampMeanReport.RampId(study), Assert.Single((await ReportMapCapturedAverage.ReadAverageAsync(prepared.Figure.Folder, default)).SourceSnapshots).Id);
            // The tampered average must be refused, with a message that names the captured
            // average.
            var changed = await Assert.ThrowsAsync<InvalidDataException>(() => PrimeRampMeanReport.PrepareAsync(ramp, Path.Combine(root, "maps", "001"), options, new FrozenAverageProvider(true), null, default));
            Assert.Contains("captured average", changed.Message);
            // With no renderer, preparation still returns, but with no figure and a reason that
            // mentions the renderer.
            var missing = await PrimeRampMeanReport.PrepareAsync(ramp, Path.Combine(root, "maps", "002"), options, null, null, default);
            Assert.Null(missing.Figure);
            Assert.Contains("renderer", missing.UnavailableReason);
        }
        finally { Directory.Delete(root, true); }
    }
}
