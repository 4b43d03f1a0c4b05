/*
 * Reproduces the app's same-revision join for an open session: a batch export with maps turned off
 * writes native/, then FrozenPrimeReportDocument builds the full report and the summary from it.
 * The SHA-256 of native/COMPLETED.json identifies the revision. Its first 12 hex characters label
 * it, and the full hash must appear in the full HTML.
 */
using PelbeTor.Core;
using PelbeTor.Prime.App;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class SameRevisionExportTests
{
    /// <summary>The app's join: native/ from ExportBatchAsync for the open session, then the full report and the summary cut at its headings.</summary>
    [Fact]
    public async Task SameRevisionExportOfTheOpenSessionGivesTheFullReportAndTheSummary()
    {
        string output = Path.Combine(Path.GetTempPath(), "same-revision-" + Guid.NewGuid().ToString("N")), native = Path.Combine(output, "native");
        try
        {
            await PrimeReports.ExportBatchAsync([new PrimeSession { Study = PrimeImport.Demo() }], native, default, new ReportMapOptions { Mode = "none" }, null!);
            string receipt = TraceabilityService.ComputeFileSha256(Path.Combine(native, "COMPLETED.json"));
            FrozenPrimeReportDocument.Create(native, output, "informe_completo.docx", "resumen.docx", "informe_completo.html", "resumen.html", "es", "revisión " + receipt[..12], receipt);
            Assert.Contains("<h1>Resumen de resultados archivados</h1>", File.ReadAllText(Path.Combine(output, "resumen.html")));
            Assert.Contains("Source SHA-256: " + receipt, File.ReadAllText(Path.Combine(output, "informe_completo.html")));
        }
        finally { if (Directory.Exists(output)) Directory.Delete(output, true); }
    }
}
