using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>What a documentary assistant may read: the question, a boundary statement and the retrieved documents.</summary>
public sealed record AssistantInput(string Language, string Question, string Boundary, AssistantDocument[] Evidence, string[] Facts);

/// <summary>One citable document of the assistant corpus, with a stable id.</summary>
public sealed record AssistantDocument(string Id, string Title, string Text, string Source);

/// <summary>A model's choice among the retrieved documents; Status is "selected", "review" or "insufficient".</summary>
public sealed record AssistantSelection(string[] EvidenceIds, string Status);

/// <summary>A knowledge-base hit; its Id is prefixed (DOC_/HELP_) to form the document id.</summary>
public sealed record KnowledgeMatch(string Id, string Title);

/// <summary>The contract between retrieval and a local model: the corpus and the strict check of the model's selection.</summary>
public static class LocalAssistantContract
{
    public static IReadOnlyList<string> Statuses { get; } = ["selected", "review", "insufficient"];

    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        AllowDuplicateProperties = false
    };

    /// <summary>The whole corpus in one language: research documents DOC_&lt;id&gt; and help documents HELP_&lt;id&gt;.</summary>
    public static IEnumerable<AssistantDocument> Documents(string language)
    {
        bool es = language == "es";
        foreach (var r in PelbeTor.Prime.ResearchLibrary.References)
            yield return new("DOC_" + r.Id, r.Title,
                $"{r.Authors} ({r.Year}){(r.Publication.Length > 0 ? ". " + r.Publication : "")}. " + (es ? "Alcance en PelbeTor Prime: " + r.Scope : "Scope in PelbeTor Prime (catalogue text): " + UiText.TranslateDisplay(r.Scope, "en")),
                r.HasDoi ? r.Url : es ? "Sin DOI · aportación local" : "No DOI · local contribution");
        foreach (var t in AssistantHelp.Topics) yield return t.Document(language);
    }

    /// <summary>Parses a selection and accepts it only if every id is distinct and among the input's evidence, and the status is known.</summary>
    public static AssistantSelection Validate(string json, AssistantInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var es = input.Language == "es";
        AssistantSelection? selection;
        try { selection = JsonSerializer.Deserialize<AssistantSelection>(json, JsonOptions); }
        catch (JsonException e) { throw new InvalidDataException(es ? "La selección del asistente local no es JSON válido del contrato." : "The local assistant selection is not valid contract JSON.", e); }
        if (selection is null || !Statuses.Contains(selection.Status))
            throw new InvalidDataException(es ? "Estado de selección desconocido." : "Unknown selection status.");
        var known = input.Evidence.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
        if (selection.EvidenceIds.Distinct(StringComparer.Ordinal).Count() != selection.EvidenceIds.Length || selection.EvidenceIds.Any(id => !known.Contains(id)))
            throw new InvalidDataException(es ? "La selección contiene identificadores repetidos o no recuperados." : "The selection holds duplicate or unretrieved ids.");
        // "insufficient" selects nothing; the other statuses select at least one document.
        if ((selection.Status == "insufficient") != (selection.EvidenceIds.Length == 0))
            throw new InvalidDataException(es ? "El estado no concuerda con los documentos seleccionados." : "The status does not match the selected documents.");
        return selection;
    }
}
