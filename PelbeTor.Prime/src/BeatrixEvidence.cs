/*
 * Chooses documentation evidence for a question and renders it, with the calculated context, as a
 * read-only text answer. Build tries four guidance retrievers in a fixed order and falls back to
 * corpus search, then deduplicates and updates the documents. Render can take an optional
 * selection, which is validated against the same input. The selection limits the documents shown,
 * and a "review" status appends the unselected ones.
 */
using System.Collections.Generic;using System.Linq;using PelbeTor.Core;
namespace PelbeTor.Prime;
public static class BeatrixEvidence
{
    public static AssistantInput Build(string question,string language)
    {
        question=Prime.Beatrix.ValidateQuestion(question);if(language is not("es"or"en"))throw new System.ArgumentException("Unsupported assistant language.");
        var guided=ProjectionGuidance.Retrieve(question,language,false);
        var convection=ConvectionGuidance.Retrieve(question,language);
        var spectrum=WindowGuidance.Retrieve(question,language);
        var dosy=DosyGuidance.Retrieve(question,language);
        // All four retrievers run, but only the first non-empty result is used, in the order
        // projection, convection, window, DOSY.
        var evidence=guided.Length>0?guided:convection.Length>0?convection:spectrum.Length>0?spectrum:dosy;
        if(evidence.Length==0)
        { // Broad questions still receive deterministic corpus evidence; no model-chosen IDs.
            // Up to three research hits and three help hits are turned into "DOC_" and "HELP_"
            // ids, and only contract documents with those ids are kept, capped at six.
            var ids=ResearchKnowledge.Search(question,3).Select(c=>"DOC_"+c.Id).Concat(ScientificHelpKnowledge.Search(question,3).Select(c=>"HELP_"+c.Id)).ToHashSet();
            evidence=[.. LocalAssistantContract.Documents(language).Where(d=>ids.Contains(d.Id)).Take(6)];
        }
        // DistinctBy keeps the first document for each id before CurrentDosyGuidance rewrites it
        // for the language.
        evidence=[.. evidence.DistinctBy(d=>d.Id).Select(d=>CurrentDosyGuidance.Apply(d,language))];
        return new(language,question,"Read-only PelbeTor Prime documentation ranking. No sample values or identities are supplied to this model. Current calculated facts are displayed separately, never generated.",evidence,[]);
    }
    public static string Render(Prime.AssistantContext context,AssistantInput input,AssistantSelection? selection)
    {
        var es=input.Language=="es";
        if(selection is not null)LocalAssistantContract.Validate(System.Text.Json.JsonSerializer.Serialize(selection,LocalAssistantContract.JsonOptions),input);
        // Without a selection all evidence is shown. Otherwise documents keep their evidence
        // order, filtered by the selected ids.
        var selected=selection is null?(System.Collections.Generic.IReadOnlyList<AssistantDocument>)input.Evidence:[.. input.Evidence.Where(d=>selection.EvidenceIds.Contains(d.Id))];
        var blocks=new System.Collections.Generic.List<string>{es?"HECHOS CALCULADOS · no generados por IA":"CALCULATED FACTS · not AI generated",context.Selection,context.NumericalFacts,context.BandFacts,context.Recommendation,string.Join("\n",context.Warnings),Prime.PrimeKnowledge.Describe(context.Candidates),es?"DOCUMENTACIÓN Y FUENTES":"DOCUMENTATION AND SOURCES"};
        blocks.AddRange(selected.Select(d=>$"[{d.Id}] {d.Title}\n{d.Text}\n{d.Source}"));
        if(selection?.Status=="review")
        {
            var others=input.Evidence.Where(d=>!selection.EvidenceIds.Contains(d.Id)).ToArray();
            if(others.Length>0){blocks.Add(es?"OTRAS FUENTES RECUPERADAS · no priorizadas por la IA. La selección puede omitir una fuente pertinente; revise también estas fuentes completas.":"OTHER RETRIEVED SOURCES · not prioritized by the AI. Selection may miss a relevant source; review these complete sources as well.");blocks.AddRange(others.Select(d=>$"[{d.Id}] {d.Title}\n{d.Text}\n{d.Source}"));}
        }
        if(!selected.Any())blocks.Add(es?"Sin documentación seleccionada suficiente. Revise la pregunta y las fuentes; esto no descarta hipótesis ni valida el resultado.":"No sufficient documentation selected. Review the question and sources; this neither rejects hypotheses nor validates the result.");
        // Blank blocks, such as an empty warning list, are dropped before joining with blank
        // lines.
        return string.Join("\n\n",blocks.Where(s=>!string.IsNullOrWhiteSpace(s)));
    }
}
