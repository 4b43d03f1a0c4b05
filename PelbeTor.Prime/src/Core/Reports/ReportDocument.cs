/*
 * Builds the WordprocessingML pieces of a report: a styles part, a footer part with a page number,
 * figure numbering with captions and cross-reference paragraphs, and native scatter charts for
 * archived components, plus a PNG header check. ArchivedComponentCharts.Create yields a Normal
 * paragraph holding a placeholder marker, followed by a Caption paragraph.
 * ScientificReportDocument.Apply numbers every caption that directly follows such a figure
 * paragraph. Materialize later swaps each marker for an inline chart drawing and writes the
 * matching chart part, content-type override and relationship. IsFigure accepts both the marker
 * and a drawing, so numbering finds the charts whether it runs before or after Materialize.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace PelbeTor.Core;

/// <summary>OOXML building blocks of the Prime reports: styles, figure numbering, footer and alt text.</summary>
public static class ScientificReportDocument
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

    /// <summary>
    /// Prefix used both to name the caption bookmarks and to find them and their REF paragraphs
    /// again on a rerun, so changing it would leave an earlier run's insertions in place.
    /// </summary>
    const string FigureBookmark = "ReportFigure";

    /// <summary>
    /// Only "es" and "en" pass; every public builder calls this before choosing texts.
    /// </summary>
    static void CheckLanguage(string language)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported Prime report language.", nameof(language));
    }

    static XAttribute Val(object value) => new(W + "val", value);
    /// <summary>
    /// xml:space="preserve" keeps the trailing and leading spaces of pieces such as "Figure " and
    /// ". " that are joined with field runs.
    /// </summary>
    static XElement Run(string text) => new(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));

    /// <summary>The w:styles root; every paragraph style carries w:pPr and w:rPr.</summary>
    public static XElement StylesRoot(string language)
    {
        CheckLanguage(language);
        // After CheckLanguage, anything that is not "es" is "en" and maps to British English.
        var lang = language == "es" ? "es-ES" : "en-GB";
        // Sets one font for all four script slots, so Latin, complex-script and East Asian text
        // render alike.
        XElement Fonts() => new(W + "rFonts", new XAttribute(W + "ascii", "Segoe UI"), new XAttribute(W + "hAnsi", "Segoe UI"), new XAttribute(W + "cs", "Segoe UI"), new XAttribute(W + "eastAsia", "Segoe UI"));
        // pPr holds only elements that precede w:spacing/w:jc, so PrimeReportDocument.Styles can set them in schema order.
        XElement Style(string id, string name, bool keepNext, bool bold, bool italic, string color, string jc) =>
            new(W + "style", new XAttribute(W + "type", "paragraph"), id == "Normal" ? new XAttribute(W + "default", 1) : null, new XAttribute(W + "styleId", id),
                new XElement(W + "name", Val(name)), id == "Normal" ? null : new XElement(W + "basedOn", Val("Normal")), new XElement(W + "next", Val("Normal")), new XElement(W + "qFormat"),
                new XElement(W + "pPr", keepNext ? new XElement(W + "keepNext") : null, new XElement(W + "widowControl"), new XElement(W + "jc", Val(jc))),
                new XElement(W + "rPr", Fonts(), bold ? new XElement(W + "b") : null, italic ? new XElement(W + "i") : null, new XElement(W + "color", Val(color)), new XElement(W + "lang", Val(lang))));
        // The document defaults give 11 pt text (sz counts half-points, so 22 = 11 pt) and 4 pt
        // after each paragraph (80 twips). Normal is the default paragraph style, and every other
        // paragraph style is based on it.
        return new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W),
            new XElement(W + "docDefaults",
                new XElement(W + "rPrDefault", new XElement(W + "rPr", Fonts(), new XElement(W + "sz", Val(22)), new XElement(W + "szCs", Val(22)), new XElement(W + "lang", Val(lang)))),
                new XElement(W + "pPrDefault", new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "after", 80))))),
            Style("Normal", "Normal", false, false, false, "000000", "both"),
            Style("Title", "Title", true, true, false, "000000", "left"),
            Style("Subtitle", "Subtitle", true, false, false, "404040", "left"),
            Style("Heading1", "heading 1", true, true, false, "000000", "left"),
            Style("Heading2", "heading 2", true, true, false, "000000", "left"),
            Style("Heading3", "heading 3", true, true, false, "1F1F1F", "left"),
            Style("Caption", "caption", false, false, true, "000000", "left"),
            Style("Footer", "footer", false, false, false, "455262", "left"),
            Style("TableBody", "Table Body", false, false, false, "000000", "left"),
            new XElement(W + "style", new XAttribute(W + "type", "table"), new XAttribute(W + "default", 1), new XAttribute(W + "styleId", "TableNormal"),
                new XElement(W + "name", Val("Normal Table")), new XElement(W + "tblPr", new XElement(W + "tblInd", new XAttribute(W + "w", 0), new XAttribute(W + "type", "dxa")))));
    }

    /// <summary>Numbers the figures (caption, SEQ Figure field, ReportFigure… bookmarks); idempotent.</summary>
    public static void Apply(XDocument document, string language)
    {
        CheckLanguage(language);
        // A missing root or a missing w:body both throw, before anything is changed.
        var body = document.Root?.Element(W + "body") ?? throw new InvalidDataException("Missing Prime report body.");
        // An earlier run's references and caption prefixes are removed first.
        foreach (var reference in body.Elements(W + "p").Where(p => p.Elements(W + "fldSimple").Any(f => ((string?)f.Attribute(W + "instr"))?.StartsWith(" REF " + FigureBookmark, StringComparison.Ordinal) == true)).ToArray())
            reference.Remove();
        // Apply inserts each caption bookmark as the run "Figure ", bookmarkStart, fldSimple,
        // bookmarkEnd, run ". ", so removing one run before it and three elements after it undoes
        // that insertion. These counts must track the insertion further down.
        foreach (var bookmark in body.Descendants(W + "bookmarkStart").Where(b => ((string?)b.Attribute(W + "name"))?.StartsWith(FigureBookmark, StringComparison.Ordinal) == true).ToArray())
        {
            // The last run before the bookmark is the "Figura "/"Figure " prefix.
            bookmark.ElementsBeforeSelf().LastOrDefault(e => e.Name == W + "r")?.Remove();
            // The SEQ field, the bookmarkEnd and the ". " run.
            foreach (var inserted in bookmark.ElementsAfterSelf().Take(3).ToArray()) inserted.Remove();
            bookmark.Remove();
        }
        // New bookmark ids start above the highest id left after cleanup. Ids that are not
        // integers count as 0, and with no bookmarks the maximum is 0. Example: remaining ids 3
        // and 7 give a first new id of 8.
        var nextId = body.Descendants(W + "bookmarkStart").Select(b => int.TryParse((string?)b.Attribute(W + "id"), out var id) ? id : 0).DefaultIfEmpty().Max();
        var es = language == "es";
        var number = 0;
        // Only direct body paragraphs styled Caption are considered; ToArray is needed because the
        // loop inserts paragraphs into the body.
        foreach (var caption in body.Elements(W + "p").Where(p => (string?)p.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val") == "Caption").ToArray())
        {
            // The figure must be the caption's immediately preceding sibling and must be a
            // paragraph holding a drawing or a marker; any other caption is skipped and receives
            // no number.
            if (caption.ElementsBeforeSelf().LastOrDefault() is not { } figure || figure.Name != W + "p" || !IsFigure(figure)) continue;
            number++;
            // Zero-padded to four digits, so the twelfth figure gets ReportFigure0012.
            var name = FigureBookmark + number.ToString("D4", CultureInfo.InvariantCulture);
            // Cached field text shown until Word updates the SEQ and REF fields.
            var cached = number.ToString(CultureInfo.InvariantCulture);
            // The filter above matched pStyle inside pPr, so pPr exists here.
            var properties = caption.Element(W + "pPr")!;
            // The bookmark wraps only the SEQ field, so a REF to it shows the bare number. The
            // pre-increment gives bookmarkStart a fresh id, and bookmarkEnd reuses that same id.
            properties.AddAfterSelf(Run(es ? "Figura " : "Figure "), new XElement(W + "bookmarkStart", new XAttribute(W + "id", ++nextId), new XAttribute(W + "name", name)),
                new XElement(W + "fldSimple", new XAttribute(W + "instr", " SEQ Figure \\* ARABIC "), Run(cached)), new XElement(W + "bookmarkEnd", new XAttribute(W + "id", nextId)), Run(". "));
            // The figure stays on the page of its caption; the reference paragraph stays with the figure.
            var figureProperties = figure.Element(W + "pPr") ?? new XElement(W + "pPr");
            // A newly created pPr is added as the paragraph's first child.
            if (figureProperties.Parent is null) figure.AddFirst(figureProperties);
            // Checked first, so reruns do not add a second keepNext.
            if (figureProperties.Element(W + "keepNext") is null) figureProperties.AddFirst(new XElement(W + "keepNext"));
            // The reference paragraph goes before the figure, so the caption's preceding sibling
            // stays the figure. Its own keepNext chains it to the figure, and the \h switch makes
            // the REF a link to the bookmark. Its " REF ReportFigure" instruction is what the
            // cleanup at the top of Apply matches on a rerun.
            figure.AddBeforeSelf(new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "pStyle", Val("Normal")), new XElement(W + "keepNext")),
                Run(es ? "Véase la figura " : "See Figure "), new XElement(W + "fldSimple", new XAttribute(W + "instr", " REF " + name + " \\h "), Run(cached)),
                Run(es ? " para revisar la representación correspondiente." : " to review the corresponding representation.")));
        }
    }

    /// <summary>A paragraph holding a drawing or a component chart marker.</summary>
    static bool IsFigure(XElement paragraph) => paragraph.Descendants(W + "drawing").Any() || paragraph.Elements(ArchivedComponentCharts.Marker).Any();

    /// <summary>The w:ftr part: the application label and a PAGE field.</summary>
    public static XElement FooterRoot(string language, string appLabel)
    {
        // Same es/en rule as CheckLanguage.
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported Prime report language.", nameof(language));
        XElement Run(string text) => new(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));
        // One Footer-styled paragraph: the label, a middle dot, the localized word for page, then
        // a PAGE field cached as 1.
        return new XElement(W + "ftr", new XAttribute(XNamespace.Xmlns + "w", W),
            new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "pStyle", new XAttribute(W + "val", "Footer"))),
                Run(appLabel + " · " + (language == "es" ? "Página " : "Page ")),
                new XElement(W + "fldSimple", new XAttribute(W + "instr", " PAGE "), Run("1"))));
    }

    /// <summary>Sets the alt text (wp:docPr descr) of the drawing in a figure paragraph.</summary>
    public static void SetFigureDescription(XElement paragraph, string description)
    {
        // No docPr throws InvalidDataException; more than one makes SingleOrDefault throw
        // InvalidOperationException.
        var properties = paragraph.Descendants(Wp + "docPr").SingleOrDefault() ?? throw new InvalidDataException("The figure paragraph has no drawing.");
        // A null description removes the descr attribute instead of setting it.
        properties.SetAttributeValue("descr", description);
    }
}

/// <summary>Native DrawingML charts of archived components: placeholders in the body, parts in the package.</summary>
public static class ArchivedComponentCharts
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace C = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    /// <summary>
    /// Private namespace of the placeholder elements and their series children.
    /// </summary>
    static readonly XNamespace Pc = "urn:pelbetor:prime:archived-component-chart";
    /// <summary>
    /// Relationship type used both to add chart relationships and to clear an earlier pass's.
    /// </summary>
    const string ChartType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/chart";
    /// <summary>The placeholder element; it never reaches a saved package.</summary>
    internal static readonly XName Marker = Pc + "chart";

    /// <summary>
    /// Round-trip "R" format with the invariant culture, so Split parses the same doubles back.
    /// </summary>
    static string Join(IEnumerable<double> values) => string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    /// <summary>
    /// An empty or null string gives no points; values are separated by single spaces.
    /// </summary>
    static double[] Split(string? values) => string.IsNullOrEmpty(values) ? [] : values.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    static XElement Paragraph(string style, params object[] content) => new(W + "p", new XElement(W + "pPr", new XElement(W + "pStyle", new XAttribute(W + "val", style))), content);
    static XElement Text(string text) => new(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));

    /// <summary>Body elements that mark where the charts of one component go.</summary>
    public static IEnumerable<XElement> Create(string id, double[] measuredD, double[] calibratedD, double[] assigned,
        DistributionMeasure? assignedMolecular, string language)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported Prime report language.", nameof(language));
        // All three arrays need one entry per bin, and only the amplitudes must be finite.
        // Non-finite D values are dropped per series instead.
        if (calibratedD.Length != assigned.Length || measuredD.Length != assigned.Length || assigned.Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("An archived component chart needs one finite amplitude per D bin.");
        var es = language == "es";
        XElement Series(string name, double[] axis, double[] values)
        {
            // Points are dropped when x is non-finite or not positive, because the x axis is
            // logarithmic. Example: axis [0, 1.5, NaN] with values [a, b, c] keeps only (1.5, b).
            var kept = axis.Select((x, i) => (x, y: values[i])).Where(p => double.IsFinite(p.x) && p.x > 0).ToArray();
            return new XElement(Pc + "series", new XAttribute("name", name), new XAttribute("x", Join(kept.Select(p => p.x))), new XAttribute("y", Join(kept.Select(p => p.y))));
        }
        // Each chart is a Normal paragraph with the marker, followed by a Caption paragraph, which
        // is the pairing Apply numbers.
        XElement[] Chart(string title, string axisTitle, string caption, params XElement[] series) =>
            [Paragraph("Normal", new XElement(Marker, new XAttribute("title", title), new XAttribute("xTitle", axisTitle),
                new XAttribute("yTitle", es ? "Amplitud original asignada" : "Assigned original amplitude"), series)),
             Paragraph("Caption", Text(caption))];
        // The D chart plots the same assigned amplitudes twice, once against calibrated D and once
        // against measured D.
        foreach (var element in Chart(id, es ? "D (10⁻⁹ m²/s, escala log)" : "D (10⁻⁹ m²/s, log scale)",
            es ? $"{id}: amplitud original asignada por bin frente a D calibrada y D medida. Componente descriptiva; no demuestra una especie."
               : $"{id}: assigned original amplitude per bin against calibrated and measured D. Descriptive component; it does not establish a species.",
            Series(es ? "D calibrada" : "Calibrated D", calibratedD, assigned), Series(es ? "D medida" : "Measured D", measuredD, assigned)))
            yield return element;
        // Without a molecular measure only the D pair is produced.
        if (assignedMolecular is null) yield break;
        // Because this is an iterator, a bin-count mismatch throws only after the D pair has
        // already been yielded to the caller.
        if (assignedMolecular.Centers.Length != assigned.Length) throw new InvalidDataException("The molecular contract of a component chart has another bin count.");
        // Bins without a defined apparent mass become NaN and are dropped by Series. Example:
        // centers [null, 2000] keep only the second bin.
        foreach (var element in Chart(id + " · M", es ? "M aparente (Da, escala log)" : "Apparent M (Da, log scale)",
            es ? $"{id}: la misma amplitud asignada sobre los bins con masa aparente definida ({assignedMolecular.ResponseBasis}). Escala aparente, dependiente de la calibración."
               : $"{id}: the same assigned amplitude over bins with a defined apparent mass ({assignedMolecular.ResponseBasis}). Apparent scale, dependent on the calibration.",
            Series(es ? "M aparente" : "Apparent M", assignedMolecular.Centers.Select(c => c ?? double.NaN).ToArray(), assigned)))
            yield return element;
    }

    /// <summary>Turns the markers into word/charts parts, content-type overrides and relationships.</summary>
    public static void Materialize(XDocument document, ZipArchive archive, XDocument contentTypes, XDocument relationships)
    {
        // Parts of an earlier pass (WriteBatch reopens a written package) are replaced, not duplicated.
        if (archive.Mode == ZipArchiveMode.Update)
            foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith("word/charts/", StringComparison.Ordinal)).ToArray()) entry.Delete();
        // Earlier overrides and chart relationships are cleared so the numbering below can reuse
        // chart1, chart2 and so on without duplicates.
        contentTypes.Root!.Elements().Where(e => ((string?)e.Attribute("PartName"))?.StartsWith("/word/charts/", StringComparison.Ordinal) == true).Remove();
        relationships.Root!.Elements().Where(e => (string?)e.Attribute("Type") == ChartType).Remove();
        // New elements take the namespace already used by each root, so they match their siblings.
        XNamespace types = contentTypes.Root.Name.Namespace, rel = relationships.Root.Name.Namespace;
        var number = 0;
        // ToArray is needed because each marker is replaced inside the loop.
        foreach (var marker in document.Descendants(Marker).ToArray())
        {
            // Charts are numbered in document order from 1, so a rerun over the same markers
            // reproduces the same part names, relationship ids and docPr ids (5001, 5002, …). The
            // inline drawing that replaces the marker uses its title as alt text.
            number++;
            var id = "componentChart" + number.ToString(CultureInfo.InvariantCulture);
            var part = $"charts/chart{number}.xml";
            // ChartSpace reads the marker's attributes, so it must run before the marker is
            // replaced. The using block closes the entry stream before the next entry is created.
            using (var stream = archive.CreateEntry("word/" + part, CompressionLevel.Optimal).Open())
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), ChartSpace(marker)).Save(stream);
            contentTypes.Root.Add(new XElement(types + "Override", new XAttribute("PartName", "/word/" + part),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.drawingml.chart+xml")));
            relationships.Root.Add(new XElement(rel + "Relationship", new XAttribute("Id", id), new XAttribute("Type", ChartType), new XAttribute("Target", part)));
            // 6 × 3.2 in; docPr ids above the picture ids that PrimeDocx uses.
            marker.ReplaceWith(new XElement(W + "r", new XElement(W + "drawing", new XElement(Wp + "inline",
                new XElement(Wp + "extent", new XAttribute("cx", 5486400), new XAttribute("cy", 2926080)),
                new XElement(Wp + "docPr", new XAttribute("id", 5000 + number), new XAttribute("name", id), new XAttribute("descr", (string?)marker.Attribute("title") ?? "")),
                new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", C.NamespaceName),
                    new XElement(C + "chart", new XAttribute(XNamespace.Xmlns + "c", C), new XAttribute(XNamespace.Xmlns + "r", R), new XAttribute(R + "id", id))))))));
        }
    }

    /// <summary>
    /// Converts one marker into a c:chartSpace holding a scatter chart, with one c:ser for each
    /// marker series.
    /// </summary>
    static XElement ChartSpace(XElement marker)
    {
        XElement V(string name, object value) => new(C + name, new XAttribute("val", value));
        // Chart and axis titles in bold 10 pt (sz counts hundredths of a point).
        XElement Title(string text) => new(C + "title", new XElement(C + "tx", new XElement(C + "rich", new XElement(A + "bodyPr"),
            new XElement(A + "p", new XElement(A + "pPr", new XElement(A + "defRPr", new XAttribute("sz", 1000), new XAttribute("b", 1))),
                new XElement(A + "r", new XElement(A + "rPr", new XAttribute("lang", "es-ES"), new XAttribute("sz", 1000), new XAttribute("b", 1)), new XElement(A + "t", text))))), V("overlay", 0));
        // Inline literal values: ptCount is the array length, and each pt carries its zero-based
        // index.
        XElement Literal(double[] values) => new(C + "numLit", new XElement(C + "formatCode", "General"), V("ptCount", values.Length),
            values.Select((v, i) => new XElement(C + "pt", new XAttribute("idx", i), new XElement(C + "v", v.ToString("R", CultureInfo.InvariantCulture)))));
        // Both axes are value axes, as a scatter chart requires; the x axis uses log base 10 and
        // each axis crosses the other through crossAx.
        XElement Axis(int id, int cross, string position, string title, bool log) => new(C + "valAx", V("axId", id),
            new XElement(C + "scaling", log ? V("logBase", 10) : null, V("orientation", "minMax")), V("delete", 0), V("axPos", position), Title(title),
            new XElement(C + "numFmt", new XAttribute("formatCode", "General"), new XAttribute("sourceLinked", 0)), V("tickLblPos", "low"),
            V("crossAx", cross), V("crosses", "autoZero"), V("crossBetween", "midCat"));
        // The first series gets one line colour and every later series the other. x and y come
        // back from the marker's space-separated attributes.
        var series = marker.Elements(Pc + "series").Select((s, i) => new XElement(C + "ser", V("idx", i), V("order", i),
            new XElement(C + "tx", new XElement(C + "v", (string?)s.Attribute("name"))),
            new XElement(C + "spPr", new XElement(A + "ln", new XAttribute("w", 19050), new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", i == 0 ? "1F4E79" : "C55A11"))))),
            new XElement(C + "marker", V("symbol", "none")),
            new XElement(C + "xVal", Literal(Split((string?)s.Attribute("x")))), new XElement(C + "yVal", Literal(Split((string?)s.Attribute("y")))), V("smooth", 0)));
        // The axId values 1 and 2 inside scatterChart must match the ids passed to Axis below, or
        // the series lose their axes.
        return new XElement(C + "chartSpace", new XAttribute(XNamespace.Xmlns + "c", C), new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R),
            V("roundedCorners", 0), new XElement(C + "chart", Title((string?)marker.Attribute("title") ?? ""), V("autoTitleDeleted", 0),
                new XElement(C + "plotArea", new XElement(C + "layout"), new XElement(C + "scatterChart", V("scatterStyle", "lineMarker"), V("varyColors", 0), series, V("axId", 1), V("axId", 2)),
                    Axis(1, 2, "b", (string?)marker.Attribute("xTitle") ?? "", true), Axis(2, 1, "l", (string?)marker.Attribute("yTitle") ?? "", false)),
                new XElement(C + "legend", V("legendPos", "b"), V("overlay", 0)), V("plotVisOnly", 1)));
    }
}

/// <summary>PNG checks shared by the report figures.</summary>
public static class ZentetixReportFigures
{
    /// <summary>
    /// The standard eight-byte PNG file signature.
    /// </summary>
    static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Checks the PNG signature and IHDR chunk and returns the pixel size.</summary>
    public static (int Width, int Height) PngDimensions(byte[] png)
    {
        // The 33-byte minimum checked next is the signature plus one whole IHDR chunk: 4 length
        // bytes, 4 type bytes, 13 data bytes and 4 CRC bytes. The CRC itself is not verified.
        ArgumentNullException.ThrowIfNull(png);
        // Signature (8), IHDR length (4) = 13, type (4) = "IHDR", then width and height big-endian.
        if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(Signature)
            || BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(8, 4)) != 13 || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            throw new InvalidDataException("The report figure is not a PNG image.");
        // Width and height are read as signed 32-bit values at offsets 16 and 20, so a stored
        // value of 2^31 or more comes out negative and is refused below.
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)), height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        if (width <= 0 || height <= 0) throw new InvalidDataException("The report PNG has invalid dimensions.");
        return (width, height);
    }
}
