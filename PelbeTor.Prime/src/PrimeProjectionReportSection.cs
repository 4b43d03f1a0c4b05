/*
 * Builds the localized report section that describes a saved 1D projection and renders it as HTML.
 * Create picks Spanish or English text and summarizes the projection's source, axis, response
 * basis and saved residual in one line. It then gathers statistics tables from
 * ProjectionComponentSummary, adding an illustrative scenario block when the options ask for saved
 * components. Html encodes every title, description and cell into a single section element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>
/// Widths holds one width per table column; each set built here sums to 10080.
/// </summary>
internal sealed record PrimeProjectionReportTable(string[] Headers,string[][] Rows,int[] Widths);
internal sealed record PrimeProjectionReportBlock(string Title,string Description,PrimeProjectionReportTable[] Tables);
internal sealed record PrimeProjectionReportSection(string Title,string Source,PrimeProjectionReportBlock[] Blocks)
{
    internal static PrimeProjectionReportSection Create(PrimeSession session,ReportMapOptions options,string language)
    {
        // Only the exact code "es" selects Spanish; T returns its first argument in Spanish and
        // its second otherwise.
        var es=language=="es";string T(string a,string b)=>es?a:b;
        bool includeScenario=options?.IncludeSavedProjectionComponents==true;
        string title=includeScenario?T("Proyección 1D · global y bandas guardadas","1D projection · global and saved bands"):T("Proyección 1D · global","1D projection · global");
        var m=session.Map;var p=m?.Projection;
        // Without a saved projection the section keeps its title and an explanatory note but has
        // no blocks.
        if(p is null)return new(title,T("No hay una descomposición 1D guardada para esta rampa; no se ha ajustado ninguna banda al exportar.","No 1D decomposition is saved for this ramp; no bands were fitted at export."),Array.Empty<PrimeProjectionReportBlock>());
        // Uses the source hash, falling back to the input hash when the source hash is blank.
        string source=string.IsNullOrWhiteSpace(p.SourceSha256)?p.InputSha256:p.SourceSha256;
        string projectionHash=PrimeZentetixReportFigures.ScientificHash(p);
        string source1Dfingerprint=T("Huella de la fuente","Source fingerprint");
        string response=T("Respuesta archivada","Archived response");
        string savedResidual=T("Residuo relativo del ajuste 1D guardado","Relative residual of the saved 1D fit");
        // m is non-null here because p was read from it. The residual is printed as a percentage
        // with two decimals in the culture of the report language, so 0.0123 prints as 1.23 %.
        string decomposition=$"{m!.CreatedUtc.ToUniversalTime():yyyy-MM-dd HH:mm:ss 'UTC'} · {source1Dfingerprint} (SHA-256): {source} · {T("Representación","Representation")}: {p.SourceRepresentation} · {T("Escala","Scale")}: {p.AxisMode} · {response}: {m.MolecularDistributionContract?.ResponseBasis??T("no documentada","not documented")}. {savedResidual}: {p.RelativeError.ToString("P2",System.Globalization.CultureInfo.GetCultureInfo(es?"es-ES":"en-US"))}{T(" (no es el error predictivo ni prueba identidad molecular)."," (not the predictive error or proof of molecular identity).")}";
        var stats=ProjectionComponentSummary.From(p,projectionHash,language,m.ProjectionPopulationReviews??Array.Empty<ProjectionPopulationEvidence>());
        // Builds a table from a subset of summary columns, picking the headers and the same cell
        // positions in each row by index.
        static PrimeProjectionReportTable Cols(ProjectionComponentSummary s,IEnumerable<string[]> rows,int[] f,int[] w)=>new(f.Select(i=>s.Headers[i]).ToArray(),rows.Select(r=>f.Select(i=>r[i]).ToArray()).ToArray(),w);
        // Without saved components only the first summary row is shown. Both tables repeat column
        // 0 and split the remaining columns between them.
        IEnumerable<string[]> rows=includeScenario?stats.Rows:stats.Rows.Take(1);var blocks=new List<PrimeProjectionReportBlock>{new(T("Estadística de señal en el soporte observado","Signal statistics on observed support"),stats.Note,new[]{Cols(stats,rows,new[]{0,1,2,3,4},new[]{1650,1860,1940,2980,1650}),Cols(stats,rows,new[]{0,5,6},new[]{1650,2160,6270})})};
        if(includeScenario&&options?.IllustrativeProjectionResponse is {} scenario){
            // A DOSY axis gets a note block with no tables instead of a scenario.
            if(p.AxisMode=="DOSY")blocks.Add(new(T("Escenario ilustrativo","Illustrative scenario"),T("No disponible en el eje de difusión: falta una escala de masas.","Unavailable on the diffusion axis: a mass scale is required."),Array.Empty<PrimeProjectionReportTable>()));
            else{
                // Splits 10080 evenly over the columns and gives the integer-division remainder to
                // the last one: with 11 columns, each gets 916 and the last gets 920.
                var sim=ProjectionComponentSummary.Scenario(p,projectionHash,language,scenario);int c=sim.Headers.Length;int[] w=Enumerable.Repeat(10080/c,c).ToArray();w[w.Length-1]+=10080-w.Sum();
                blocks.Add(new(T("Escenario ilustrativo · no es un resultado validado","Illustrative scenario · not a validated result"),sim.Note,new[]{new PrimeProjectionReportTable(sim.Headers,sim.Rows,w)}));
            }
        }
        return new(title,decomposition,blocks.ToArray());
    }
    internal string Html(){
      string H(string x)=>System.Net.WebUtility.HtmlEncode(x);
      // Every text is HTML-encoded before it is inserted, so characters such as < and & appear as
      // literal text.
      var b=new System.Text.StringBuilder("<section data-report-section='saved-projection' style='overflow-wrap:anywhere'><h3 data-original='true'>").Append(H(Title)).Append("</h3><p data-original='true'>").Append(H(Source)).Append("</p>");
      foreach(var block in Blocks){b.Append("<h4 data-original='true'>").Append(H(block.Title)).Append("</h4><p data-original='true'>").Append(H(block.Description)).Append("</p>");
        foreach(var table in block.Tables){b.Append("<table><tr>");foreach(var h in table.Headers)b.Append("<th data-original='true'>").Append(H(h)).Append("</th>");b.Append("</tr>");foreach(var row in table.Rows){b.Append("<tr>");foreach(var c in row)b.Append("<td data-original='true'>").Append(H(c)).Append("</td>");b.Append("</tr>");}b.Append("</table>");}}
      return b.Append("</section>").ToString();
    }
}
