using System.Buffers.Binary;
using System.IO.Compression;
using System.Xml.Linq;

namespace PelbeTor.Core;

/// <summary>OOXML building blocks of the Prime reports: styles, figure numbering, footer and alt text.</summary>
public static class ScientificReportDocument
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

    /// <summary>The w:styles root; every paragraph style carries w:pPr and w:rPr.</summary>
    public static XElement StylesRoot(string language) => throw new NotImplementedException("P8");

    /// <summary>Numbers the figures (caption, SEQ Figure field, ReportFigure… bookmarks); idempotent.</summary>
    public static void Apply(XDocument document, string language) => throw new NotImplementedException("P8");

    /// <summary>The w:ftr part: the application label and a PAGE field.</summary>
    public static XElement FooterRoot(string language, string appLabel)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported Prime report language.", nameof(language));
        XElement Run(string text) => new(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));
        return new XElement(W + "ftr", new XAttribute(XNamespace.Xmlns + "w", W),
            new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "pStyle", new XAttribute(W + "val", "Footer"))),
                Run(appLabel + " · " + (language == "es" ? "Página " : "Page ")),
                new XElement(W + "fldSimple", new XAttribute(W + "instr", " PAGE "), Run("1"))));
    }

    /// <summary>Sets the alt text (wp:docPr descr) of the drawing in a figure paragraph.</summary>
    public static void SetFigureDescription(XElement paragraph, string description)
    {
        var properties = paragraph.Descendants(Wp + "docPr").SingleOrDefault() ?? throw new InvalidDataException("The figure paragraph has no drawing.");
        properties.SetAttributeValue("descr", description);
    }
}

/// <summary>Native DrawingML charts of archived components: placeholders in the body, parts in the package.</summary>
public static class ArchivedComponentCharts
{
    /// <summary>Body elements that mark where the charts of one component go.</summary>
    public static IEnumerable<XElement> Create(string id, double[] measuredD, double[] calibratedD, double[] assigned,
        DistributionMeasure? assignedMolecular, string language) => throw new NotImplementedException("P8");

    /// <summary>Turns the markers into word/charts parts, content-type overrides and relationships.</summary>
    public static void Materialize(XDocument document, ZipArchive archive, XDocument contentTypes, XDocument relationships)
        => throw new NotImplementedException("P8");
}

/// <summary>PNG checks shared by the report figures.</summary>
public static class ZentetixReportFigures
{
    static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Checks the PNG signature and IHDR chunk and returns the pixel size.</summary>
    public static (int Width, int Height) PngDimensions(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        // Signature (8), IHDR length (4) = 13, type (4) = "IHDR", then width and height big-endian.
        if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(Signature)
            || BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(8, 4)) != 13 || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            throw new InvalidDataException("The report figure is not a PNG image.");
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)), height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        if (width <= 0 || height <= 0) throw new InvalidDataException("The report PNG has invalid dimensions.");
        return (width, height);
    }
}
