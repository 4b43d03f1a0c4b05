/*
 * Turns a question or a fitted model into bilingual help text for the assistant. The Retrieve
 * methods fix an area and pass the question to AssistantHelp.Retrieve. Legend, Review and
 * FigureReview build Spanish text when the language is exactly "es" and English otherwise, and
 * format numbers with the es-ES or en-GB culture. CurrentDosyGuidance adds a line of defaults,
 * read from a new PrimeMapOptions, to retrieved help topics flagged Defaults. The two knowledge
 * searches rank research references or help topics by how many query words start their words or
 * keys.
 */
using System.Globalization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Guidance on the 1-D projection and its band decomposition: retrieval, legend and review notes.</summary>
public static class ProjectionGuidance
{
    /// <summary>
    /// This is the only Retrieve that can return ActiveOnly topics such as PROJECTION_ACTIVE, and
    /// it does so only when activeProjection is true. The other Retrieve methods leave that flag at
    /// false.
    /// </summary>
    public static AssistantDocument[] Retrieve(string question, string language, bool activeProjection) => AssistantHelp.Retrieve("projection", question, language, activeProjection);

    /// <summary>Tooltip of the projection legend: what each curve is, and the protocol's own caveat.</summary>
    public static string Legend(bool browseable, bool isDictionaryMarginal, string language, bool isMixtureLobes)
    {
        // Only the exact code "es" gives Spanish. "ES", "es-ES" or null give English, and this
        // holds for every method in this file.
        bool es = language == "es";
        // A view without a band fit returns here, so the dictionary and mixture flags have no
        // effect on this text.
        if (!browseable) return es
            ? "Total (azul): proyección de la vista mostrada. Sin ajuste de bandas para esta representación: calcule la proyección en esta vista para explorar bandas."
            : "Total (blue): projection of the displayed view. No band fit for this representation: calculate the projection in this view to browse bands.";
        string text = es
            ? $"Total (azul): proyección observada. Suma modelo (gris, discontinua): suma de bandas. {(isDictionaryMarginal ? "Átomos 2D" : "Componentes 1D")} (color): bandas descriptivas, no especies. Sin asignar (gris, punteada): señal que ninguna banda explica."
            : $"Total (blue): observed projection. Model sum (grey, dashed): sum of the bands. {(isDictionaryMarginal ? "2D atoms" : "1D components")} (colour): descriptive bands, not species. Unassigned (grey, dotted): signal no band explains.";
        if (isDictionaryMarginal) text += es ? " Marginal del diccionario: sólo se etiqueta la banda seleccionada." : " Dictionary marginal: only the selected band is labelled.";
        if (isMixtureLobes) text += es ? " Modos laterales: una banda puede agrupar lóbulos no separables." : " Lateral modes: one band may group lobes that cannot be separated.";
        return text;
    }

    /// <summary>Review note of a band model; empty without one.</summary>
    public static string Review(DosyProjectionModel? projection, string language)
    {
        if (projection is null) return "";
        // The culture sets the number format. With P1, an unassigned fraction of 0.125 prints as
        // 12.5% in English and with a decimal comma in Spanish. RelativeError uses P2, so 0.0123
        // prints as 1.23%.
        bool es = language == "es"; var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        var notes = new List<string> { string.Format(c, es ? "Revisión de la proyección · {0} · {1} bandas · sin asignar {2:P1} · residuo relativo {3:P2}." : "Projection review · {0} · {1} bands · unassigned {2:P1} · relative residual {3:P2}.",
            projection.Protocol, projection.Bands.Length, projection.UnassignedAreaFraction, projection.RelativeError) };
        // The two recipe notes exclude each other. An incompatible recipe gives only the
        // recalculate note, and the legacy note appears only for a compatible fit that is not
        // current.
        if (!projection.IsRecipeCompatible) notes.Add(es ? "El ajuste guardado no sigue la receta de sus opciones: recalcule la proyección." : "The saved fit does not follow its options' recipe: recalculate the projection.");
        else if (!projection.IsCurrent) notes.Add(es ? "Receta heredada: compare con la receta actual antes de informar." : "Legacy recipe: compare with the current recipe before reporting.");
        if (projection.UnresolvedModes > 0) notes.Add(string.Format(c, es ? "{0} modos sin resolver." : "{0} unresolved modes.", projection.UnresolvedModes));
        if (projection.Bands.Any(b => b.IsCensoredContinuous)) notes.Add(es ? "Hay bandas censuradas en el borde del eje: centro y anchura no identificables." : "Some bands are censored at the axis edge: centre and width are not identifiable.");
        if (projection.Bands.Any(b => b.IsMixture)) notes.Add(es ? "Hay mezclas de lóbulos no separables." : "Some bands are mixtures of unresolved lobes.");
        // The closing caveat is always added, so a non-null model never yields an empty note. The
        // notes are joined by single spaces into one paragraph.
        notes.Add(es ? "Las bandas son descriptivas, no especies." : "Bands are descriptive, not species.");
        return string.Join(" ", notes);
    }
}

/// <summary>Guidance on convection diagnosis and its conditional correction.</summary>
public static class ConvectionGuidance
{
    /// <summary>
    /// The area is fixed to "convection" and the active flag keeps its false default, so ActiveOnly
    /// topics never come back from this search or from the window and DOSY searches.
    /// </summary>
    public static AssistantDocument[] Retrieve(string question, string language) => AssistantHelp.Retrieve("convection", question, language);
}

/// <summary>Guidance on spectral windows, regions and ppm ranges.</summary>
public static class WindowGuidance
{
    public static AssistantDocument[] Retrieve(string question, string language) => AssistantHelp.Retrieve("window", question, language);
}

/// <summary>General DOSY guidance: encoding, attenuation, inversion and interpretation.</summary>
public static class DosyGuidance
{
    public static AssistantDocument[] Retrieve(string question, string language) => AssistantHelp.Retrieve("dosy", question, language);
}

/// <summary>Brings a retrieved document in line with the current DOSY defaults.</summary>
public static class CurrentDosyGuidance
{
    /// <summary>Help topics that speak of settings get the defaults read from the program's own options; other documents are returned as they are.</summary>
    public static AssistantDocument Apply(AssistantDocument document, string language)
    {
        // A document changes only if its Id is "HELP_" plus the Id of a topic flagged Defaults,
        // which is the prefix HelpTopic.Document adds. Research hits and other topics return
        // unchanged.
        if (!AssistantHelp.Topics.Any(t => t.Defaults && "HELP_" + t.Id == document.Id)) return document;
        string line = Defaults(language);
        // The Ordinal Contains check makes Apply idempotent: a text that already holds the exact
        // defaults line comes back as is, so a second call does not add it twice. The with
        // expression builds a new record, so the document passed in is left as it was.
        return document.Text.Contains(line, StringComparison.Ordinal) ? document : document with { Text = document.Text + "\n" + line };
    }

    static string Defaults(string language)
    {
        // The options are a fresh PrimeMapOptions, so the line reports the constructor's defaults,
        // not the settings of an open study.
        bool es = language == "es"; var o = new PrimeMapOptions(); var s = o.Solver; var f = o.Field; var p = o.Projection;
        // G3 keeps three significant digits, so a bound of 0.012345 prints as 0.0123. The last
        // value is the decomposition protocol that ProjectionForAxis gives for the "DOSY" axis,
        // printed apart from the general projection protocol.
        return string.Format(CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB"), es
            ? "Valores actuales por defecto: motor {0}, algoritmo {1}, D {2:G3}–{3:G3} ×10⁻⁹ m²/s en {4} bins, ppm {5:G3} a {6:G3}, campo {7} (≤{8} átomos), proyección {9} (≤{10} bandas; eje DOSY: {11})."
            : "Current defaults: engine {0}, algorithm {1}, D {2:G3}–{3:G3} ×10⁻⁹ m²/s in {4} bins, ppm {5:G3} to {6:G3}, field {7} (≤{8} atoms), projection {9} (≤{10} bands; DOSY axis: {11}).",
            s.Engine, s.Algorithm, s.MinimumD, s.MaximumD, s.Bins, s.MinimumPpm, s.MaximumPpm, f.Protocol, f.MaximumComponents,
            p.DecompositionProtocol, p.MaximumComponents, PrimeMapOptions.ProjectionForAxis(p, "DOSY").DecompositionProtocol);
    }
}

/// <summary>Review notes on the descriptive 2-D Gaussian field.</summary>
public static class DosyFieldGuidance
{
    /// <summary>Interactive notice; empty without a field.</summary>
    public static string Review(DosyGaussianField? field, string language)
    {
        if (field is null) return "";
        bool es = language == "es"; var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB"); int n = field.Components.Length, cap = field.Options.MaximumComponents;
        var text = string.Format(c, es ? "Campo gaussiano 2D descriptivo ({0}): {1} átomos de un tope operativo de {2}; error relativo {3:P2}. Los átomos modelan la forma del mapa; no son especies ni concentraciones."
            : "Descriptive 2-D Gaussian field ({0}): {1} atoms of an operational cap of {2}; relative error {3:P2}. Atoms model the shape of the map; they are neither species nor concentrations.", field.Options.Protocol, n, cap, field.RelativeError);
        if (field.Options.Protocol == "legacy-v1") text += es ? " Protocolo heredado: recalcule con el protocolo actual antes de comparar." : " Legacy protocol: recalculate with the current protocol before comparing.";
        // Reaching the cap is tested with >=, so with a cap of 0 and no atoms both the cap note
        // and the no-atoms note are added.
        if (n >= cap) text += es ? " Se alcanzó el tope: el ajuste puede estar limitado por el tope, no por los datos." : " The cap was reached: the fit may be limited by the cap, not by the data.";
        if (n == 0) text += es ? " Sin átomos: use la representación original." : " No atoms: use the original representation.";
        return text;
    }

    /// <summary>One line for an exported figure, from the field state alone; empty without a field.</summary>
    public static string FigureReview(DosyGaussianField? field, string language)
    {
        if (field is null) return "";
        bool es = language == "es";
        // This gives the same figures as Review in one line. Only the legacy suffix depends on the
        // field; no cap-reached or no-atoms note is added here.
        return string.Format(CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB"), es ? "Campo 2D {0} · {1}/{2} átomos · error relativo {3:P2} · descriptivo, no especies{4}" : "2-D field {0} · {1}/{2} atoms · relative error {3:P2} · descriptive, not species{4}",
            field.Options.Protocol, field.Components.Length, field.Options.MaximumComponents, field.RelativeError,
            field.Options.Protocol == "legacy-v1" ? (es ? " · protocolo heredado" : " · legacy protocol") : "");
    }
}

/// <summary>Keyword search over the research references (<see cref="ResearchLibrary.References"/>).</summary>
public static class ResearchKnowledge
{
    /// <summary>Query words that start a word of the id, title or authors count twice, of the publication or scope once; best first, ties in catalogue order.</summary>
    public static IReadOnlyList<KnowledgeMatch> Search(string query, int max)
    {
        // Query words are folded, at least three letters long, free of stop words and distinct, so
        // a repeated word scores only once.
        var words = AssistantHelp.Words(query);
        // Each query word scores 2 if it starts any head word (id, title, authors), else 1 if it
        // starts a body word (publication, scope), else 0. For example, the query "stejskal
        // diffusion", with "Stejskal" in a title and "diffusion" only in the scope, scores 2 + 1 =
        // 3. OrderByDescending is stable, so equal scores keep catalogue order. A negative max
        // takes nothing.
        return [.. ResearchLibrary.References.Select(r => (r, head: AssistantHelp.Words(r.Id + " " + r.Title + " " + r.Authors), body: AssistantHelp.Words(r.Publication + " " + r.Scope)))
            .Select(x => (x.r, s: words.Sum(w => x.head.Any(h => h.StartsWith(w, StringComparison.Ordinal)) ? 2 : x.body.Any(b => b.StartsWith(w, StringComparison.Ordinal)) ? 1 : 0)))
            .Where(x => x.s > 0).OrderByDescending(x => x.s).Take(Math.Max(0, max)).Select(x => new KnowledgeMatch(x.r.Id, x.r.Title))];
    }
}

/// <summary>Keyword search over the program's scientific help topics.</summary>
public static class ScientificHelpKnowledge
{
    public static IReadOnlyList<KnowledgeMatch> Search(string query, int max)
    {
        var words = AssistantHelp.Words(query);
        // Topics are ranked by AssistantHelp.Score across every area, ActiveOnly topics included.
        // Each match carries the topic Id without the "HELP_" prefix, and the title language
        // follows UiText.Language rather than a parameter.
        return [.. AssistantHelp.Topics.Select(t => (t, s: AssistantHelp.Score(t, query, words))).Where(x => x.s > 0).OrderByDescending(x => x.s)
            .Take(Math.Max(0, max)).Select(x => new KnowledgeMatch(x.t.Id, UiText.Language == "es" ? x.t.TitleEs : x.t.TitleEn))];
    }
}
