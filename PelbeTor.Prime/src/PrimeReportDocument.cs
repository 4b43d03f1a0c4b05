/*
 * Turns a generated WordprocessingML report and its HTML twin into the branded Prime layout:
 * numbered, captioned and cross-referenced tables, uniform table formatting, Segoe UI styles, a
 * logo header and an A4 landscape page. On the DOCX side, Prepare runs before Finish; Prepare
 * inserts caption and reference paragraphs and points the section at the relationship id
 * "primeHeader". AddHeader must then register that same id along with the header part and logo.
 * NumberTables does the table numbering for HTML, and Finish and NumberTables share the
 * IsNumericValue and IsIdentifierHeader rules that decide which cells are centred. Set keeps the
 * children that these methods add in schema order.
 */
using PelbeTor.Core;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PelbeTor.Prime;

public static class PrimeReportDocument
{
    public const string PresentationRevision = "prime-report-presentation-v2";
    public const string LogoResource = "ReportBranding.Prime.png";
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Printable width in twips. The A4 landscape width of 16838 set in Prepare, less its 920 left
    /// and right margins, gives 16838 − 1840 = 14998.
    /// </summary>
    private const int ContentWidth = 14998;
    private const string TableBookmark = "PrimeTable";

    /// <summary>
    /// The colours and sizes mirror the DOCX output. The header fill e7edf3, the even-row fill
    /// f5f7fa, the d9d9d9 borders and the 0.32in print logo height match Finish and AddHeader.
    /// </summary>
    public const string HtmlCss = "body{font:16px/1.45 'Segoe UI',Arial,sans-serif;color:#111;margin:32px auto;max-width:1400px;padding:0 32px}" +
        "h1,h2,h3{color:#000;line-height:1.2;break-after:avoid}h1{font-size:30px;margin:0 0 12px}h2{font-size:23px;margin:28px 0 10px}h3{font-size:19px;margin:20px 0 8px}" +
        "p,li{text-align:justify}p{margin:0 0 10px}.report-brand{display:flex;gap:12px;align-items:center;margin-bottom:24px;font-size:17px;font-weight:600;color:#000}" +
        ".report-brand img{height:38px;width:38px;margin:0}.badge{margin:12px 0;padding:0;border:0;background:none}table{border-collapse:collapse;width:100%;margin:8px 0 18px;font-size:14px;line-height:1.35}" +
        "caption{text-align:left;font-weight:600;color:#000;padding:5px 0 8px}th,td{text-align:left;vertical-align:middle;padding:8px 11px;border:1px solid #d9d9d9;overflow-wrap:anywhere}" +
        "th{background:#e7edf3;color:#000}td.numeric{ text-align:center }tr:nth-child(even) td{background:#f5f7fa}small{color:#455262}pre{font:inherit;white-space:pre-wrap;overflow-wrap:anywhere;text-align:justify;margin:0 0 10px}" +
        "img{display:block;max-width:100%;height:auto;margin:0 auto}figure{margin:16px 0 18px}figcaption{font-size:14px;line-height:1.35;text-align:left;margin-top:8px}" +
        ".figure-reference,.table-reference{margin:12px 0 8px}" +
        ".figure-evidence{font-size:14px;line-height:1.4}.figure-evidence pre{margin-top:10px}a{color:#173f68}section{margin:22px 0}" +
        "@media print{@page{size:A4 landscape;margin:16mm}body{margin:0;padding:0;max-width:none;font-size:11pt}.report-brand{margin-bottom:12px}.report-brand img{height:0.32in;width:0.32in}" +
        "h1,h2,h3,.figure-reference,.table-reference,caption{break-after:avoid}thead{display:table-header-group}tr,figure{break-inside:avoid}" +
        "figcaption,.figure-evidence{font-size:9.5pt}a{color:inherit;text-decoration:none}}";


    /// <summary>
    /// NumberTables uses this title for tables tagged
    /// data-prime-kind='reference-temperature-calibration' instead of the nearest heading.
    /// </summary>
    internal static string CalibrationTableTitle(string language) =>
        language == "es"
            ? "Calibración: factores de referencia y temperatura, factor total y temperatura de salida"
            : "Calibration: reference and temperature factors, total factor and output temperature";

    public static void Prepare(XDocument document, string language)
    {
        ValidateLanguage(language);
        var body = document.Root?.Element(W + "body") ?? throw new InvalidDataException("Missing Prime report body.");
        // Any name beginning with the "PrimeTable" prefix counts, so captions from an earlier
        // Prepare run are stripped and the method can run again without duplicating them.
        var oldTableBookmarks = body.Descendants(W + "bookmarkStart").Where(b => ((string?)b.Attribute(W + "name"))?.StartsWith(TableBookmark, StringComparison.Ordinal) == true).ToArray();
        var oldTableBookmarkIds = oldTableBookmarks.Select(b => (string?)b.Attribute(W + "id")).ToHashSet();
        // Only paragraphs that are direct children of body are checked, which is where this method
        // inserts them.
        foreach (var paragraph in body.Elements(W + "p").Where(p => StyleId(p) is "PrimeTableCaption" or "PrimeTableReference").ToArray()) paragraph.Remove();
        foreach (var bookmark in oldTableBookmarks) bookmark.Remove();
        // The matching ends are found by the ids of the removed starts, because bookmarkEnd
        // carries no name.
        foreach (var bookmark in body.Descendants(W + "bookmarkEnd").Where(b => oldTableBookmarkIds.Contains((string?)b.Attribute(W + "id"))).ToArray()) bookmark.Remove();
        // The new ids continue after the highest remaining id that is not a "ReportFigure"
        // bookmark. An id that does not parse counts as 0, and DefaultIfEmpty gives 0 when there
        // are no bookmarks, so the first table bookmark is then 1.
        var nextBookmarkId = body.Descendants(W + "bookmarkStart")
            .Where(b => ((string?)b.Attribute(W + "name"))?.StartsWith("ReportFigure", StringComparison.Ordinal) != true)
            .Select(b => int.TryParse((string?)b.Attribute(W + "id"), out var id) ? id : 0).DefaultIfEmpty().Max();
        var table = 0;
        // Only top-level tables are numbered, and ToArray takes a snapshot first because
        // paragraphs are inserted beside each table during the loop.
        foreach (var element in body.Elements(W + "tbl").ToArray())
        {
            table++;
            var caption = (string?)element.Element(W + "tblPr")?.Element(W + "tblCaption")?.Attribute(W + "val");
            string title;
            if (string.IsNullOrWhiteSpace(caption))
            {
                // Without a tblCaption, the title is taken from the closest preceding Heading1–3
                // paragraph. If no heading comes before the table, the localized "Results" is
                // used.
                var heading = element.ElementsBeforeSelf().Reverse().FirstOrDefault(p => p.Name == W + "p" && StyleId(p) is "Heading1" or "Heading2" or "Heading3");
                title = heading is null ? language == "es" ? "Resultados" : "Results" : PlainText(heading);
            }
            else title = caption;
            // Bookmark names are zero-padded, so the third table becomes "PrimeTable0003".
            var bookmark = TableBookmark + table.ToString("D4", CultureInfo.InvariantCulture);
            var reference = Paragraph("", "PrimeTableReference");
            // The REF field with \h links to the caption bookmark. Its cached result is the table
            // number, so the text reads correctly before Word updates fields.
            reference.Add(Text(language == "es" ? "Véase la tabla " : "See Table "), Field(" REF " + bookmark + " \\h ", table),
                Text(language == "es" ? " para los valores calculados y sus condiciones." : " for the calculated values and their conditions."));
            var label = Paragraph("", "PrimeTableCaption");
            // The bookmark wraps only the SEQ field, so the REF above resolves to the bare number
            // rather than the whole caption.
            label.Add(Text(language == "es" ? "Tabla " : "Table "), new XElement(W + "bookmarkStart", new XAttribute(W + "id", ++nextBookmarkId), new XAttribute(W + "name", bookmark)),
                Field(" SEQ Table \\* ARABIC ", table), new XElement(W + "bookmarkEnd", new XAttribute(W + "id", nextBookmarkId)), Text(". " + title));
            // keepNext on both paragraphs keeps the reference, the caption and the table together
            // across page breaks.
            Set(Properties(reference), "keepNext");
            Set(Properties(label), "keepNext");
            element.AddBeforeSelf(reference, label);
        }
        var section = body.Elements(W + "sectPr").LastOrDefault() ?? throw new InvalidDataException("Missing Prime report section.");
        // The relationship id "primeHeader" must match the one AddHeader writes to the document
        // relationships.
        Set(section, "headerReference", new XAttribute(W + "type", "default"), new XAttribute(R + "id", "primeHeader"));
        // The values are twips: 16838 × 11906 is A4 with width and height swapped for landscape.
        Set(section, "pgSz", new XAttribute(W + "w", 16838), new XAttribute(W + "h", 11906), new XAttribute(W + "orient", "landscape"));
        Set(section, "pgMar", new XAttribute(W + "top", 920), new XAttribute(W + "right", 920), new XAttribute(W + "bottom", 920), new XAttribute(W + "left", 920), new XAttribute(W + "header", 280), new XAttribute(W + "footer", 340));
    }

    public static void Finish(XDocument document)
    {
        var body = document.Root?.Element(W + "body") ?? throw new InvalidDataException("Missing Prime report body.");
        foreach (var table in body.Elements(W + "tbl"))
        {
            var properties = table.Element(W + "tblPr") ?? throw new InvalidDataException("Missing table properties.");
            Set(properties, "tblW", new XAttribute(W + "w", ContentWidth), new XAttribute(W + "type", "dxa"));
            // Cell margins are 80 twips at the top and bottom and 145 at the sides.
            Set(properties, "tblCellMar", new[] { "top", "left", "bottom", "right" }.Select(name => new XElement(W + name, new XAttribute(W + "w", name is "top" or "bottom" ? 80 : 145), new XAttribute(W + "type", "dxa"))).ToArray());
            Set(properties, "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(name => new XElement(W + name, Value("single"), new XAttribute(W + "sz", 4), new XAttribute(W + "color", "D9D9D9"))).ToArray());
            var grid = table.Element(W + "tblGrid")?.Elements(W + "gridCol").ToArray() ?? throw new InvalidDataException("Missing table grid.");
            // A missing width becomes 1 and zero or negative widths are raised to 1, so the sum
            // used below is never zero.
            var original = grid.Select(element => Math.Max(1, (int?)element.Attribute(W + "w") ?? 1)).ToArray();
            var allocated = 0;
            // Each column gets its share of ContentWidth rounded, and the last column takes the
            // remainder so the total is exactly 14998. For widths 1000, 2000 and 1000 (sum 4000)
            // the result is 3750 (3749.5 rounds to even), 7499, and then 14998 − 11249 = 3749.
            var widths = original.Select((width, i) =>
            {
                var value = i == original.Length - 1 ? ContentWidth - allocated : (int)Math.Round((double)(ContentWidth * width) / original.Sum());
                allocated += value;
                return value;
            }).ToArray();
            for (int i = 0; i < grid.Length; i++) grid[i].SetAttributeValue(W + "w", widths[i]);
            var rows = table.Elements(W + "tr").ToArray();
            var headings = rows.FirstOrDefault()?.Elements(W + "tc").Select(PlainText).ToArray() ?? [];
            // A column counts as numeric when its header is not an identifier header and at least
            // one body cell below the first row parses as a number. Missing cells in short rows
            // are skipped.
            var numericColumns = Enumerable.Range(0, grid.Length).Select(i => !IsIdentifierHeader(headings.ElementAtOrDefault(i) ?? "") && rows.Skip(1).Select(row => row.Elements(W + "tc").ElementAtOrDefault(i)).Where(c => c is not null).Select(c => PlainText(c!)).Any(IsNumericValue)).ToArray();
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
            var cells = rows[rowIndex].Elements(W + "tc").ToArray();
            // Each row must have one tc per grid column, because the widths and the numeric flags
            // are indexed by cell position.
            if (cells.Length != widths.Length) throw new InvalidDataException("Prime report table does not match its grid.");
            for (int cellIndex = 0; cellIndex < cells.Length; cellIndex++)
            {
                var cell = cells[cellIndex];
                var cellProperties = cell.Element(W + "tcPr");
                Set(cellProperties, "tcW", new XAttribute(W + "w", widths[cellIndex]), new XAttribute(W + "type", "dxa"));
                Set(cellProperties, "vAlign", Value("center"));
                // The first row gets the header fill. After that, even row indexes (2, 4…) are
                // tinted and odd ones (1, 3…) stay white.
                Set(cellProperties, "shd", Value("clear"), new XAttribute(W + "fill", rowIndex == 0 ? "E7EDF3" : rowIndex % 2 == 0 ? "F5F7FA" : "FFFFFF"));
                foreach (var paragraph in cell.Elements(W + "p"))
                {
                    var paragraphProperties = Properties(paragraph);
                    Set(paragraphProperties, "pStyle", Value("TableBody"));
                    // Headers of numeric columns are always centred. Body cells are centred only
                    // when their own text is numeric, so a text note in a numeric column stays
                    // left-aligned.
                    Set(paragraphProperties, "jc", Value(numericColumns[cellIndex] && (rowIndex == 0 || IsNumericValue(PlainText(cell))) ? "center" : "left"));
                    Set(paragraphProperties, "spacing", new XAttribute(W + "before", 0), new XAttribute(W + "after", 0), new XAttribute(W + "line", 240), new XAttribute(W + "lineRule", "auto"));
                    // Only runs that already have rPr are recoloured; runs without run properties
                    // are left as they are.
                    foreach (var run in paragraph.Elements(W + "r").Elements(W + "rPr")) Set(run, "color", Value("000000"));
                }
            }
            }
        }
    }

    public static XElement Styles(string language)
    {
        ValidateLanguage(language);
        // The base styles come from the shared scientific report, and each rFonts is then switched
        // to Segoe UI for Latin and complex scripts.
        var root = ScientificReportDocument.StylesRoot(language);
        foreach (var fonts in root.Descendants(W + "rFonts")) foreach (var attribute in new[] { "ascii", "hAnsi", "cs" }) fonts.SetAttributeValue(W + attribute, "Segoe UI");
        foreach (var style in root.Elements(W + "style").Where(s => (string?)s.Attribute(W + "type") == "paragraph"))
        {
            var styleId = (string?)style.Attribute(W + "styleId");
            // Sizes are in half-points, so Title is 22pt, Heading1 15pt, TableBody 10.5pt, and any
            // other paragraph style 11pt.
            var size = styleId switch { "Title" => 44, "Heading1" => 30, "Heading2" => 25, "Heading3" => 23, "Caption" or "Footer" => 19, "TableBody" => 21, _ => 22 };
            Set(style.Element(W + "rPr"), "sz", Value(size));
            Set(style.Element(W + "rPr"), "szCs", Value(size));
            Set(style.Element(W + "pPr"), "spacing", new XAttribute(W + "before", styleId == "Heading1" ? 160 : styleId == "Heading2" ? 120 : 0), new XAttribute(W + "after", styleId is "TableBody" or "Footer" ? 0 : styleId == "Heading2" ? 70 : 80), new XAttribute(W + "line", 240), new XAttribute(W + "lineRule", "auto"));
        }
        // These are the two styles Prepare assigns to the inserted paragraphs. The caption is bold
        // at 10pt and the reference is regular at 11pt.
        foreach (var tableStyle in new[] { "PrimeTableCaption", "PrimeTableReference" })
            root.Add(new XElement(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", tableStyle), new XElement(W + "name", Value(tableStyle)), new XElement(W + "basedOn", Value("Normal")),
                new XElement(W + "pPr", new XElement(W + "keepNext"), new XElement(W + "widowControl"), new XElement(W + "spacing", new XAttribute(W + "before", 80), new XAttribute(W + "after", 60)), new XElement(W + "jc", Value("left"))),
                new XElement(W + "rPr", tableStyle == "PrimeTableCaption" ? new XElement(W + "b") : null, new XElement(W + "color", Value("000000")), new XElement(W + "sz", Value(tableStyle == "PrimeTableCaption" ? 20 : 22)), new XElement(W + "szCs", Value(tableStyle == "PrimeTableCaption" ? 20 : 22)))));
        return root;
    }

    public static void AddHeader(ZipArchive archive, XDocument contentTypes, XDocument relationships, string language)
    {
        ValidateLanguage(language);
        var logo = Logo();
        var (width, height) = ZentetixReportFigures.PngDimensions(logo);
        // The header height in EMU is 292608 / 914400 = 0.32 inch, the same logo height the print
        // CSS uses.
        const long headerCy = 292608;
        // The width keeps the PNG aspect ratio using long arithmetic. A 400 × 200 logo gives
        // 292608 × 400 / 200 = 585216 EMU.
        var headerCx = headerCy * width / height;
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        XNamespace pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        var picture = new XElement(pic + "pic",
            new XElement(pic + "nvPicPr", new XElement(pic + "cNvPr", new XAttribute("id", 9001), new XAttribute("name", "Prime logo")), new XElement(pic + "cNvPicPr")),
            new XElement(pic + "blipFill", new XElement(a + "blip", new XAttribute(R + "embed", "primeLogo")), new XElement(a + "stretch", new XElement(a + "fillRect"))),
            new XElement(pic + "spPr", new XElement(a + "xfrm", new XElement(a + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(a + "ext", new XAttribute("cx", headerCx), new XAttribute("cy", headerCy))), new XElement(a + "prstGeom", new XAttribute("prst", "rect"), new XElement(a + "avLst"))));
        var drawing = new XElement(W + "r", new XElement(W + "drawing", new XElement(wp + "inline", new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
            new XElement(wp + "extent", new XAttribute("cx", headerCx), new XAttribute("cy", headerCy)), new XElement(wp + "docPr", new XAttribute("id", 9001), new XAttribute("name", "PelbeTor Prime branding"), new XAttribute("descr", "PelbeTor Prime application logo")),
            new XElement(a + "graphic", new XElement(a + "graphicData", new XAttribute("uri", pic.NamespaceName), picture)))));
        var header = new XDocument(new XElement(W + "hdr", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "after", 0)), new XElement(W + "jc", Value("left"))), drawing,
                new XElement(W + "r", new XElement(W + "rPr", new XElement(W + "rFonts", new XAttribute(W + "ascii", "Segoe UI"), new XAttribute(W + "hAnsi", "Segoe UI")), new XElement(W + "b"), new XElement(W + "color", Value("000000")), new XElement(W + "sz", Value(21))),
                    new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), "   PelbeTor Prime")))));
        XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
        // Target is relative to the part that owns these relationships. The "primeHeader" id is
        // the one Prepare places in sectPr.
        relationships.Root.Add(new XElement(rel + "Relationship", new XAttribute("Id", "primeHeader"), new XAttribute("Type", R.NamespaceName + "/header"), new XAttribute("Target", "header1.xml")));
        // Without this Override the package would give no content type for the new header part.
        contentTypes.Root.Add(new XElement(types + "Override", new XAttribute("PartName", "/word/header1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml")));
        Write(archive, "word/header1.xml", header);
        // "media/prime-logo.png" resolves relative to word/, which matches the entry created next.
        Write(archive, "word/_rels/header1.xml.rels", new XDocument(new XElement(rel + "Relationships", new XElement(rel + "Relationship", new XAttribute("Id", "primeLogo"), new XAttribute("Type", R.NamespaceName + "/image"), new XAttribute("Target", "media/prime-logo.png")))));
        using var media = archive.CreateEntry("word/media/prime-logo.png", CompressionLevel.Optimal).Open();
        media.Write(logo);
    }

    /// <summary>
    /// The logo is inlined as a base64 data URI, so the HTML needs no separate image file.
    /// </summary>
    public static string HtmlHeader() => "<header class='report-brand'><img src='data:image/png;base64," + Convert.ToBase64String(Logo()) + "' alt='PelbeTor Prime logo'><span data-original='true'>PelbeTor Prime</span></header>";

    public static string ConcentrationDescription(MassSettings settings, string language)
    {
        ValidateLanguage(language);
        // The description is always produced in Spanish. English output is made by matching its
        // two known shapes and rebuilding them with English words.
        var spanish = ConcentrationPreparation.Describe(settings);
        // Spanish output and an empty description are returned as they are.
        if (language == "es" || spanish.Length == 0) return spanish;
        var pair = Regex.Match(spanish, @"\APesadas: soluto (?<solute>.*?) mg; soluto \+ disolvente (?<total>.*?) mg; disolvente (?<solvent>.*?) mg\. C=(?<ratio>.*?) mg/mg\. Origen: (?<origin>.*?); title exp\. (?<experiment>.*?)\. (?<path>.*)\z", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (pair.Success) return $"Weighings: solute {pair.Groups["solute"].Value} mg; solute + solvent {pair.Groups["total"].Value} mg; solvent {pair.Groups["solvent"].Value} mg. C={pair.Groups["ratio"].Value} mg/mg. Origin: {pair.Groups["origin"].Value}; title exp. {pair.Groups["experiment"].Value}. {pair.Groups["path"].Value}";
        var direct = Regex.Match(spanish, @"\AC=(?<ratio>.*?) mg/mg · entrada directa/histórica; sin pareja de pesadas asociada\.\z", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        // Text that matches neither pattern falls back to the Spanish wording instead of failing.
        // A regex that runs past its one-second timeout throws.
        return direct.Success ? $"C={direct.Groups["ratio"].Value} mg/mg · direct/historical entry; no associated pair of weighings." : spanish;
    }

    public static string NumberTables(string html, string language)
    {
        ValidateLanguage(language);
        var number = 0;
        // Only bare "<table>" tags, or tags carrying exactly the calibration data-prime-kind
        // attribute, are matched. The replacement output drops that attribute.
        return Regex.Replace(html, "<table(?: data-prime-kind='(?<kind>reference-temperature-calibration)')?>(?<body>.*?)</table>", match =>
        {
            // Headings are searched only in the original input before this table, and the last
            // h1–h3 found supplies the title.
            var heading = Regex.Matches(html[..match.Index], "<h[1-3]\\b[^>]*>(?<text>.*?)</h[1-3]>", RegexOptions.Singleline, TimeSpan.FromSeconds(2));
            // Heading markup is stripped and entities are decoded here, and HtmlEncode re-escapes
            // the title when it is placed in the caption.
            var title = match.Groups["kind"].Success ? CalibrationTableTitle(language) : heading.Count == 0 ? language == "es" ? "Resultados" : "Results" : WebUtility.HtmlDecode(Regex.Replace(heading[^1].Groups["text"].Value, "<[^>]+>", ""));
            var body = match.Groups["body"].Value;
            var headers = Regex.Matches(body, "<th\\b[^>]*>(?<text>.*?)</th>", RegexOptions.Singleline, TimeSpan.FromSeconds(2)).Select(h => WebUtility.HtmlDecode(Regex.Replace(h.Groups["text"].Value, "<[^>]+>", ""))).ToArray();
            var classedBody = Regex.Replace(body, "<tr(?<attrs>\\s[^>]*)?>(?<cells>.*?)</tr>", row =>
            {
                var column = 0;
                // The column counter restarts in each row and counts only attribute-free "<td>"
                // cells. Header cells are not counted, so the index lines up with the th list
                // taken from the table.
                return "<tr" + row.Groups["attrs"].Value + ">" + Regex.Replace(row.Groups["cells"].Value, "<td>(?<text>.*?)</td>", cell =>
                {
                    var i = column++;
                    // A cell is classed numeric only when its column header is not an identifier
                    // header and its own decoded text parses as a number. This matches the rule
                    // Finish uses for DOCX alignment.
                    return !IsIdentifierHeader(headers.ElementAtOrDefault(i) ?? "") && IsNumericValue(WebUtility.HtmlDecode(Regex.Replace(cell.Groups["text"].Value, "<[^>]+>", ""))) ? "<td class='numeric'>" + cell.Groups["text"].Value + "</td>" : cell.Value;
                }, RegexOptions.Singleline, TimeSpan.FromSeconds(2)) + "</tr>";
            }, RegexOptions.Singleline, TimeSpan.FromSeconds(2));
            // Numbering starts at 1 for each call, and the reference link "#table-N" targets the
            // id given to the same table.
            number++;
            return "<p class='table-reference' data-original='true'>" + (language == "es" ? "Véase la " : "See ") + "<a href='#table-" + number + "'>" + $"{(language == "es" ? "Tabla " : "Table ")}{number}" + "</a>" + (language == "es" ? " para los valores calculados y sus condiciones." : " for the calculated values and their conditions.") + "</p>" +
                $"<table id='table-{number}'><caption data-original='true'>{WebUtility.HtmlEncode($"{(language == "es" ? "Tabla " : "Table ")}{number}. {title}")}</caption>{classedBody}</table>";
        }, RegexOptions.Singleline, TimeSpan.FromSeconds(2));
    }

    private static byte[] Logo()
    {
        using var stream = typeof(PrimeReportDocument).Assembly.GetManifestResourceStream(LogoResource) ?? throw new InvalidDataException("The packaged Prime report logo is missing.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // The PNG size is checked once on load, so the division in AddHeader never meets a zero
        // height.
        var (width, height) = ZentetixReportFigures.PngDimensions(bytes);
        if (width <= 0 || height <= 0) throw new InvalidDataException("The packaged Prime report logo has invalid dimensions.");
        return bytes;
    }

    /// <summary>
    /// The whole trimmed text must be one number, optionally followed by a ± or dash second value
    /// and a percent sign. Either dot or comma works as the decimal mark, and the Unicode minus is
    /// accepted. "−3,2e-4", "1.2 ± 0.3", "10–20" and "45 %" all match, while "12 mg" does not.
    /// </summary>
    private static bool IsNumericValue(string text) => Regex.IsMatch(text.Trim(),
        @"^[+−-]?(?:\d+(?:[.,]\d+)?|[.,]\d+)(?:[eE][+−-]?\d+)?(?:\s*(?:±|–|—)\s*[+−-]?(?:\d+(?:[.,]\d+)?|[.,]\d+)(?:[eE][+−-]?\d+)?)?\s*%?$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Most keywords match anywhere in the header, case-insensitively, so "Sample ID" or "Used
    /// mass" count. "referencia" and "reference" count only when they are the whole header.
    /// </summary>
    private static bool IsIdentifierHeader(string text) => Regex.IsMatch(text,
        @"(?:muestra|sample|preparaci[oó]n|preparation|rampa|ramp|patr[oó]n|standard|estado|status|solver|componente|component|m[eé]todo|method|usado|used|motivo|reason)|^(?:referencia|reference)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private static XElement Field(string instruction, int number) => new(W + "fldSimple", new XAttribute(W + "instr", instruction), Text(number.ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// xml:space="preserve" keeps the leading and trailing spaces in fragments such as "See Table "
    /// when the text is saved.
    /// </summary>
    private static XElement Text(string value) => new(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value));
    private static XElement Paragraph(string text, string style) => new(W + "p", new XElement(W + "pPr", new XElement(W + "pStyle", Value(style))), text.Length == 0 ? null : Text(text));
    private static string PlainText(XElement element) => string.Concat(element.Descendants(W + "t").Select(t => t.Value));
    private static string? StyleId(XElement paragraph) => (string?)paragraph.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val");
    /// <summary>
    /// A new pPr is added as the first child, the position WordprocessingML gives to paragraph
    /// properties.
    /// </summary>
    private static XElement Properties(XElement paragraph)
    {
        var properties = paragraph.Element(W + "pPr");
        if (properties is null)
        {
            properties = new XElement(W + "pPr");
            paragraph.AddFirst(properties);
        }
        return properties;
    }
    private static XAttribute Value(object value) => new(W + "val", value);
    private static void Write(ZipArchive archive, string path, XDocument document)
    {
        using var stream = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
        // The part is encoded as UTF-8 without a byte order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        document.Save(writer);
    }
    /// <summary>
    /// Any existing child with the same name is replaced, so calling this again does not create
    /// duplicates. The new element goes before the first sibling that comes later in the schema
    /// order listed for the parent. Names missing from the list, or parents of another type, are
    /// appended at the end.
    /// </summary>
    private static void Set(XElement? parent, string name, params object[] content)
    {
        parent?.Element(W + name)?.Remove();
        var element = new XElement(W + name, content);
        string[] order = parent?.Name.LocalName switch
        {
            "pPr" => ["pStyle", "keepNext", "keepLines", "pageBreakBefore", "widowControl", "spacing", "jc"],
            "rPr" => ["rStyle", "rFonts", "b", "i", "color", "sz", "szCs", "lang"],
            "tblPr" => ["tblStyle", "tblpPr", "tblOverlap", "bidiVisual", "tblStyleRowBandSize", "tblStyleColBandSize", "tblW", "jc", "tblCellSpacing", "tblInd", "tblBorders", "shd", "tblLayout", "tblCellMar", "tblLook", "tblCaption", "tblDescription", "tblPrChange"],
            "tcPr" => ["cnfStyle", "tcW", "gridSpan", "hMerge", "vMerge", "tcBorders", "shd", "noWrap", "tcMar", "textDirection", "tcFitText", "vAlign"],
            "sectPr" => ["headerReference", "footerReference", "type", "pgSz", "pgMar", "cols"],
            _ => []
        };
        var target = Array.IndexOf(order, name);
        // For example, setting keepNext on a pPr that holds pStyle and jc places it before jc,
        // because jc comes later in the pPr list.
        var before = target < 0 ? null : parent!.Elements().FirstOrDefault(e => Array.IndexOf(order, e.Name.LocalName) > target);
        if (before is null) parent!.Add(element); else before.AddBeforeSelf(element);
    }
    /// <summary>
    /// Only "es" and "en" are accepted, and every public method that produces language-dependent
    /// text calls this first.
    /// </summary>
    private static void ValidateLanguage(string language) { if (language is not ("es" or "en")) throw new ArgumentException("Unsupported Prime report language.", nameof(language)); }

}
