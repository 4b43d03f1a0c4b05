/*
 * Exports the demo session as a single report and as a batch report, using test renderers that
 * write known files. The tests check every expected file, the HTML and DOCX content, embedded
 * media identical to the source PNG, and the manifest hashes. They also check that exporting over
 * an existing folder is refused and that archive validation catches an edited axis. DemoSession is
 * an xUnit class fixture, so its map is calculated once and shared by every test in
 * ReportExportTests.
 */
using System.IO.Compression;
using System.Xml.Linq;
using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class DemoSession
{
    public PrimeSession Session { get; }
    public DemoSession()
    {
        var study = PrimeImport.Demo();
        // An original molecular map, so the ZenteTix figure can bind to it.
        var options = new PrimeMapOptions { ModelField = false, Mass = new MassSettings { Model = "ps", ApplicabilityReviewed = true, Evidence = "Curva PS revisada para esta prueba." } };
        // The session stores a clone of the options, a separate object from the one passed to
        // MapPipeline.Calculate.
        Session = new PrimeSession { Study = study, Options = PrimeJson.Clone(options), Map = MapPipeline.Calculate(study, options, null, default) };
    }
}

public sealed class ReportExportTests(DemoSession demo) : IClassFixture<DemoSession>
{
    static string Temp() => Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N"));
    static XNamespace W => "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Opens one package part by name and parses it as XML. The entry stream is closed on return,
    /// while the parsed document stays in memory.
    /// </summary>
    static XDocument Part(ZipArchive zip, string name) { using var s = zip.GetEntry(name)!.Open(); return XDocument.Load(s); }

    /// <summary>A renderer that leaves the figure folder as ReportMapFigures documents it.</summary>
    sealed class TestMapProvider : IPrimeRampMeanReportFigureProvider
    {
        /// <summary>
        /// Leaves the folder layout a renderer is expected to leave: the logo as map.png, metadata
        /// listing every session's ramp id, an explanation for both es and en, and sources.json
        /// with each session's raw map, fingerprint and mass axis for the chosen mode.
        /// </summary>
        public async Task<ReportMapPreparation> PrepareAsync(IReadOnlyList<PrimeSession> sessions, string folder, ReportMapOptions options, IProgress<string>? progress, CancellationToken ct)
        {
            Directory.CreateDirectory(folder);
            var study = sessions[0].Study;
            string key = PrimeRampMeanReport.SampleKey(study);
            string[] ids = [.. sessions.Select(s => PrimeRampMeanReport.RampId(s.Study))];
            var metadata = new ReportMapFigureMetadata { Mode = options.Mode, SampleKey = key, SampleLabel = study.Name, Language = UiText.Language, SourceIds = ids };
            using var logo = typeof(PrimeReportDocument).Assembly.GetManifestResourceStream(PrimeReportDocument.LogoResource)!;
            // The resource is read into an array of exactly its length, so the figure's bytes
            // equal the file written next.
            var png = new byte[logo.Length]; logo.ReadExactly(png);
            await File.WriteAllBytesAsync(Path.Combine(folder, "map.png"), png, ct);
            await PrimeJson.SaveAsync(Path.Combine(folder, ReportMapFigures.MetadataFile), metadata, ct);
            foreach (var language in new[] { "es", "en" })
                await PrimeJson.SaveAsync(Path.Combine(folder, ReportMapFigures.ExplanationFile(language)), new ReportMapFigureExplanation("Umbral visual 2 %.", ["Soporte de prueba"]), ct);
            await PrimeJson.SaveAsync(Path.Combine(folder, "sources.json"), sessions.Select(s => new RampMapSource
            {
                Id = PrimeRampMeanReport.RampId(s.Study), Label = s.Study.Name, Map = s.Map!.Raw, SourceFingerprint = FamilyMapCalibration.SourceFingerprint(s.Map.Raw),
                Axis = MassAxis.Calculate(s.Map.Raw, s.Study, s.Map.Calibration, PrimeRampMeanReport.MassForMode(s, options.Mode))
            }).ToArray(), ct);
            return new ReportMapPreparation(new ReportMapFigure(metadata, folder, png), null, key, study.Name, ids);
        }
    }

    /// <summary>A ZenteTix renderer that reuses the saved map and leaves a blank 2400 × 1 PNG.</summary>
    sealed class TestZentetixProvider : IPrimeZentetixReportFigureProvider
    {
        /// <summary>
        /// Builds one PNG chunk: the big-endian data length, then the type and the data, then the
        /// CRC-32 of type plus data. The CRC uses the reflected polynomial 0xEDB88320, starts from
        /// all ones and is complemented at the end, as PNG requires.
        /// </summary>
        static byte[] Chunk(string type, byte[] data)
        {
            byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
            uint crc = 0xFFFFFFFF;
            foreach (var b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            byte[] Be(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
            return [.. Be((uint)data.Length), .. body, .. Be(~crc)];
        }
        public async Task<PrimeZentetixReportPreparation> PrepareAsync(PrimeSession session, string folder, IProgress<string>? progress, CancellationToken ct)
        {
            using var pixels = new MemoryStream();
            // One scanline: a filter byte plus 2400 pixels of three bytes each, all zero,
            // compressed with zlib as the IDAT stream requires.
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal)) z.Write(new byte[1 + 2400 * 3]);
            var path = Path.Combine(folder, "zentetix.png");
            // The IHDR data holds width 2400 and height 1 as big-endian 32-bit values, then bit
            // depth 8, colour type 2 (RGB), and zero compression, filter and interlace methods.
            await File.WriteAllBytesAsync(path, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. Chunk("IHDR", [0, 0, 9, 0x60, 0, 0, 0, 1, 8, 2, 0, 0, 0]), .. Chunk("IDAT", pixels.ToArray()), .. Chunk("IEND", [])], ct);
            return new PrimeZentetixReportPreparation(session.Map!, path, null, "reused-map");
        }
    }

    [Fact]
    public async Task RampExportWritesEveryFileOnceAndTheArchiveDetectsEdits()
    {
        var root = Temp();
        try
        {
            var folder = Path.Combine(root, "report");
            await PrimeReports.ExportAsync(demo.Session, folder, default, new TestZentetixProvider());
            // Every listed file must exist in the report folder.
            foreach (var name in "proyecto.json resultados.json informe.docx informe.html manifest.json COMPLETED.json zentetix_report.json".Split(' '))
                Assert.True(File.Exists(Path.Combine(folder, name)), name);
            // Only the report folder remains under root, so no staging folder is left beside it.
            Assert.Single(Directory.GetDirectories(root));
            var map = demo.Session.Map!;
            var html = File.ReadAllText(Path.Combine(folder, "informe.html"));
            Assert.Contains(map.Raw.Options.Algorithm, html);
            Assert.Contains($"residuo relativo {map.Raw.RelativeResidual:P2}", html);
            Assert.Contains("<img src='zentetix.png'", html);
            var zentetix = await PrimeJson.ReadAsync<PrimeZentetixReportMetadata>(Path.Combine(folder, "zentetix_report.json"));
            // The caption follows the metadata fields. The with-expression sets them to a model,
            // partial-range, 5 % case and checks the English wording.
            Assert.Contains("Model representation, partial range, 5% visual threshold.", (zentetix with { Representation = "model", FullRange = false, VisualRelativeThreshold = .05 }).Caption("en"));
            using (var zip = ZipFile.OpenRead(Path.Combine(folder, "informe.docx")))
            {
                var body = Part(zip, "word/document.xml").Root!.Element(W + "body")!;
                var tables = body.Elements(W + "tbl").Select(t => string.Concat(t.Descendants(W + "t").Select(x => x.Value))).ToArray();
                // One table must hold the fReferencia row, with the total calibration factor
                // formatted as G6 in the UI culture.
                Assert.Contains(tables, t => t.Contains("fReferencia") && t.Contains(map.Calibration.TotalFactor.ToString("G6", UiText.Culture)));
                Assert.Contains(body.Descendants(W + "t"), t => t.Value.Contains(map.Raw.Options.Algorithm));
                Assert.NotNull(zip.GetEntry("word/styles.xml"));
                Assert.NotNull(zip.GetEntry("word/media/prime-logo.png"));
                // Reads up to 1 MiB of the media entry, which must equal the PNG in the folder
                // byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "zentetix.png")), new BinaryReader(zip.GetEntry("word/media/zentetix.png")!.Open()).ReadBytes(1 << 20));
            }
            var manifest = await PrimeJson.ReadAsync<InputFile[]>(Path.Combine(folder, "manifest.json"));
            Assert.All(manifest, f => Assert.Equal(f.Sha256, TraceabilityService.ComputeFileSha256(Path.Combine(folder, f.Path))));
            // A second export into the existing folder is refused.
            await Assert.ThrowsAsync<IOException>(() => PrimeReports.ExportAsync(demo.Session, folder, default));

            var project = await PrimeJson.ReadAsync<PrimeSession>(Path.Combine(folder, "proyecto.json"));
            PrimeArchiveValidation.ValidateArchive(project);
            // Scaling one axis value by 1 % must be caught by archive validation.
            project.Map!.Axis[3] *= 1.01;
            Assert.Throws<InvalidDataException>(() => PrimeArchiveValidation.ValidateArchive(project));
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    [Fact]
    public void QualityFlagsTheMapResidualForReview()
    {
        // Exactly one finding concerns map convergence. It is marked for review and quotes the
        // residual formatted as P2 in the UI culture.
        var finding = Assert.Single(PrimeQuality.Inspect(demo.Session), f => f.Subject == "Convergencia del mapa");
        Assert.Equal("REVISAR", finding.Level);
        Assert.Contains(demo.Session.Map!.Raw.RelativeResidual.ToString("P2", UiText.Culture), finding.Evidence);
    }

    [Fact]
    public async Task BatchExportEmbedsTheVerifiedSampleMap()
    {
        var root = Temp();
        try
        {
            var folder = Path.Combine(root, "informe_lote");
            await PrimeReports.ExportBatchAsync([demo.Session], folder, default, new ReportMapOptions(), new TestMapProvider());
            // The batch HTML links the map by its relative path under report_maps/000, and the
            // DOCX embeds it as reportmap_0.png with the first figure bookmark.
            Assert.Contains("report_maps/000/map.png", File.ReadAllText(Path.Combine(folder, "informe.html")));
            Assert.True(File.Exists(Path.Combine(folder, "report_maps", "000", "map.png")));
            using var zip = ZipFile.OpenRead(Path.Combine(folder, "informe.docx"));
            Assert.NotNull(zip.GetEntry("word/media/reportmap_0.png"));
            var document = Part(zip, "word/document.xml");
            Assert.Contains(document.Descendants(W + "bookmarkStart"), b => (string?)b.Attribute(W + "name") == "ReportFigure0001");
            Assert.Contains("Análisis de difusión del lote", string.Concat(document.Descendants(W + "t").Select(t => t.Value)));
            var receipt = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "COMPLETED.json"))).RootElement;
            Assert.Equal("pelbetor.prime.batch-report.v1", receipt.GetProperty("format").GetString());
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }
}
