/*
 * Builds a full and a summary report, in both Word and HTML form, from the native `informe.docx`
 * and `informe.html`. Each copy gets a revision notice and the source hash. The summaries also get
 * a replaced title and lose the shared-notices section. `Create` edits each Word copy's
 * `word/document.xml` in place inside its zip. It derives the summary HTML from the already
 * patched full HTML. It then calls `VerifyTables`, which fails unless both Word outputs carry
 * identical tables.
 */
using System.IO.Compression;
using System.Net;
using System.Xml.Linq;

namespace PelbeTor.Prime.App;

internal static class FrozenPrimeReportDocument
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    internal static void Create(string native, string output, string fullDocx, string summaryDocx, string fullHtml,
        string summaryHtml, string language, string revision, string sourceHash)
    {
        string notice = language == "es"
            ? "Revisión documental: " + revision + ". Resumen e informe completo comparten exactamente las mismas fuentes y tablas archivadas. No se han aplicado opciones del editor ni recalculado resultados."
            : "Documentary revision: " + revision + ". Summary and full report share exactly the same retained sources and archived tables. Editor options were not applied and no results were recalculated.";
        // The same steps run for both Word copies. Only the summary flag adds the title rewrite
        // and the section removal.
        foreach ((string target, bool summary) in new[] { (fullDocx, false), (summaryDocx, true) })
        {
            string p = Path.Combine(output, target);
            // This two-argument `File.Copy` throws if the target already exists, so `output` must
            // not hold earlier results.
            File.Copy(Path.Combine(native, "informe.docx"), p);
            using ZipArchive z = ZipFile.Open(p, ZipArchiveMode.Update);
            ZipArchiveEntry e = z.GetEntry("word/document.xml") ?? throw new InvalidDataException("The native report body is missing.");
            XDocument doc;
            using (Stream s = e.Open())
                doc = XDocument.Load(s);
            // The notice and hash paragraphs go straight after the first body paragraph, which is
            // treated as the title.
            XElement body = doc.Root!.Element(W + "body")!;
            XElement anchor = body.Elements(W + "p").First();
            anchor.AddAfterSelf(Paragraph(notice), Paragraph("Source SHA-256: " + sourceHash));
            if (summary)
            {
                // Keeps the first text node as the new title and strips every later one, so a
                // title split across several runs ends up as one string.
                anchor.Descendants(W + "t").First().Value = language == "es" ? "Resumen de resultados archivados" : "Archived results summary";
                foreach (XElement t in anchor.Descendants(W + "t").Skip(1).ToArray())
                    t.Remove();
                string begin = language == "es" ? "Avisos compartidos de las fuentes" : "Shared source notices";
                string end = language == "es" ? "Trazabilidad y límites" : "Provenance and limitations";
                // `SingleOrDefault` throws if a heading text appears twice. A missing start
                // heading leaves `start` null, so nothing is removed.
                XElement? start = body.Elements(W + "p").SingleOrDefault(p => Text(p) == begin);
                XElement? stop = body.Elements(W + "p").SingleOrDefault(p => Text(p) == end);
                if (stop is null)
                    throw new InvalidDataException("The native report structure cannot be summarized without guessing.");
                // Removes sibling nodes from the start heading up to, but not including, the end
                // heading. Any table in that range would make `VerifyTables` fail later.
                for (XNode? n = start; n is not null && n != stop; )
                {
                    XNode next = n.NextNode!;
                    n.Remove();
                    n = next as XElement;
                }
            }
            // The entry is deleted and recreated because the XML was loaded into memory before
            // being rewritten.
            e.Delete();
            using Stream w = z.CreateEntry("word/document.xml").Open();
            doc.Save(w);
        }
        string html = File.ReadAllText(Path.Combine(native, "informe.html"));
        // Rewrites image sources such as `src='report_maps/a.png'` to
        // `src='native/report_maps/a.png'`.
        html = System.Text.RegularExpressions.Regex.Replace(
            html,
            "(?<prefix>src=['\"])report_maps/",
            "${prefix}native/report_maps/",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        string visible = "<p data-frozen-report-revision='" + WebUtility.HtmlEncode(revision) + "'>" +
            WebUtility.HtmlEncode(notice) + "</p><p>Source SHA-256: " + sourceHash + "</p>";
        int anchorEnd = html.IndexOf("</h1>", StringComparison.Ordinal);
        if (anchorEnd < 0)
            throw new InvalidDataException("Native HTML report title is missing.");
        // The value 5 is the length of `</h1>`, so the notice lands just after the first title.
        html = html.Insert(anchorEnd + 5, visible);
        File.WriteAllText(Path.Combine(output, fullHtml), html);
        string beginHtml = language == "es" ? "<h2>Avisos compartidos de las fuentes</h2>" : "<h2>Shared source notices</h2>";
        string endHtml = language == "es" ? "<h2>Trazabilidad</h2>" : "<h2>Provenance</h2>";
        int beginIndex = html.IndexOf(beginHtml, StringComparison.Ordinal);
        int endIndex = html.IndexOf(endHtml, StringComparison.Ordinal);
        // Fails when the end heading is missing, or appears at or before the begin heading. A
        // missing begin heading alone keeps the whole page.
        if (endIndex < 0 || beginIndex >= 0 && endIndex <= beginIndex)
            throw new InvalidDataException("The native HTML structure cannot be summarized without guessing.");
        string summaryHtmlText = beginIndex < 0 ? html : html.Remove(beginIndex, endIndex - beginIndex);
        // The lazy, single-line pattern replaces every `h1` separately, even when one spans
        // several lines.
        summaryHtmlText = System.Text.RegularExpressions.Regex.Replace(
            summaryHtmlText,
            "<h1>.*?</h1>",
            "<h1>" + (language == "es" ? "Resumen de resultados archivados" : "Archived results summary") + "</h1>",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Singleline);
        File.WriteAllText(Path.Combine(output, summaryHtml), summaryHtmlText);
        VerifyTables(Path.Combine(output, summaryDocx), Path.Combine(output, fullDocx));
    }

    /// <summary>
    /// Reads each file's tables as unformatted XML and compares them in order with ordinal
    /// equality. It throws on zero tables, a count mismatch or any difference, and otherwise
    /// returns the shared count.
    /// </summary>
    internal static int VerifyTables(string summary, string full)
    {
        static string[] Tables(string file)
        {
            using ZipArchive z = ZipFile.OpenRead(file);
            using Stream s = z.GetEntry("word/document.xml")!.Open();
            return XDocument.Load(s).Descendants(W + "tbl").Select(t => t.ToString(SaveOptions.DisableFormatting)).ToArray();
        }
        string[] first = Tables(summary), second = Tables(full);
        if (first.Length == 0 || first.Length != second.Length || !first.SequenceEqual(second, StringComparer.Ordinal))
            throw new InvalidDataException("The summary tables differ from the same-revision full report.");
        return first.Length;
    }

    /// <summary>
    /// Joins all text runs of a paragraph, so headings match even when split across runs.
    /// </summary>
    private static string Text(XElement p) =>
        string.Concat(p.Descendants(W + "t").Select(t => t.Value));

    /// <summary>
    /// Builds a single-run paragraph with the Normal style.
    /// </summary>
    private static XElement Paragraph(string text) => new(W + "p",
        new XElement(W + "pPr", new XElement(W + "pStyle", new XAttribute(W + "val", "Normal"))),
        new XElement(W + "r", new XElement(W + "t", text)));
}
