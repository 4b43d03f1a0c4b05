/*
 * Holds the bilingual help corpus and the keyword matching that every guidance and knowledge
 * search uses. Fold lowers the case and strips accents. Words splits folded text into distinct
 * words of three or more letters, minus stop words. Score counts how many of a topic's keys the
 * folded question matches. Retrieve keeps one area's topics with a positive score and turns the
 * best three into documents. The shared Topics array is only read, and its order settles ties
 * because the stable descending sorts keep earlier topics first.
 */
using System.Globalization;
using System.Text;

namespace PelbeTor.Core;

/// <summary>One help topic of the program, written from what its code does; Area names the guidance that retrieves it.</summary>
internal sealed record HelpTopic(string Id, string Area, string[] Keys, string TitleEs, string TitleEn, string TextEs, string TextEn, string Source, bool Defaults = false, bool ActiveOnly = false)
{
    /// <summary>
    /// Ids get the "HELP_" prefix, which CurrentDosyGuidance.Apply uses to recognise a topic, so
    /// the prefix and the topic Id together identify the document. Any language other than exactly
    /// "es" yields the English title and text, with the same Source either way.
    /// </summary>
    public AssistantDocument Document(string language) => language == "es"
        ? new("HELP_" + Id, TitleEs, TextEs, Source) : new("HELP_" + Id, TitleEn, TextEn, Source);
}

/// <summary>The help corpus and the keyword matching shared by every guidance and knowledge search.</summary>
internal static class AssistantHelp
{
    /// <summary>
    /// Keys are matched as prefixes of folded query words, so "proyec" covers "proyección" and
    /// "project" covers "projection". Keys are folded before use, so accents or capitals in a key
    /// do no harm. Defaults marks the topics that receive the current-defaults line, and ActiveOnly
    /// marks those retrieved only for an active projection. Array order breaks score ties.
    /// </summary>
    public static readonly HelpTopic[] Topics =
    [
        new("PROJECTION_BANDS", "projection", ["proyec", "project", "banda", "band", "lateral", "marginal"],
            "Proyección lateral y bandas", "Lateral projection and bands",
            "La proyección lateral suma el mapa sobre ppm y da una curva sobre el eje de difusión (o de masa). Su descomposición reparte esa curva en bandas descriptivas y una parte sin asignar; las áreas de bandas y la parte sin asignar suman uno. Una banda no es una especie ni una concentración: compruebe atenuaciones, residuos y estabilidad antes de interpretarla.",
            "The lateral projection sums the map over ppm into one curve over the diffusion (or mass) axis. Its decomposition splits that curve into descriptive bands plus an unassigned part; band areas and the unassigned part sum to one. A band is neither a species nor a concentration: check attenuations, residuals and stability before interpreting it.",
            "PelbeTor Prime · DosyProjectionModel", Defaults: true),
        new("PROJECTION_UNASSIGNED", "projection", ["asign", "unassign", "remanen", "remainder", "gris", "grey", "gray", "sobrante"],
            "Señal sin asignar", "Unassigned signal",
            "La curva gris punteada es la señal que ninguna banda explica. No es otra banda ni una especie. No añada gaussianas que cubran el eje sólo para bajar el error; una distribución ancha con máximo propio sí puede ser real y se revisa con sus atenuaciones.",
            "The dotted grey curve is the signal no band explains. It is neither another band nor a species. Do not add Gaussians that cover the axis only to lower the error; a broad distribution with its own maximum can be real and is checked against its attenuations.",
            "PelbeTor Prime · DosyProjectionModel.Unassigned"),
        new("PROJECTION_EDGES", "projection", ["borde", "edge", "censur", "mezcla", "mixture", "lobul", "lobe", "modos", "modes"],
            "Bandas censuradas y mezclas", "Censored bands and mixtures",
            "Una banda continua que toca el borde del eje está censurada: su centro y su anchura no son identificables. Una mezcla agrupa lóbulos que la descomposición no separa. Los modos no resueltos se cuentan aparte. Amplíe el rango de D o revise la adquisición antes de citar esas bandas.",
            "A continuous band touching the axis edge is censored: its centre and width are not identifiable. A mixture groups lobes the decomposition cannot separate. Unresolved modes are counted separately. Widen the D range or review the acquisition before quoting those bands.",
            "PelbeTor Prime · DosyProjectionBand"),
        new("PROJECTION_ACTIVE", "projection", ["proyec", "project", "banda", "band", "etiquet", "label"],
            "Bandas de la proyección mostrada", "Bands of the displayed projection",
            "La proyección sólo se explora cuando pertenece a la representación mostrada (original o modelo). Cada banda lleva su identificador y color; en el marginal del diccionario sólo se etiqueta la banda seleccionada y el resto se cuenta como «+N IDs».",
            "The projection is browseable only when it belongs to the displayed representation (original or model). Each band carries its id and colour; in the dictionary marginal only the selected band is labelled and the rest are counted as \"+N IDs\".",
            "PelbeTor Prime · ScientificPlot", ActiveOnly: true),
        new("CONVECTION_CHECK", "convection", ["convec", "flujo", "flow"],
            "Comprobación automática de convección", "Automatic convection check",
            "La comprobación por punto de cada selección es siempre NO CONCLUYENTE y dice por qué: datos sintéticos, menos de tres tiempos de difusión (Δ) explícitos, o falta el contexto conjunto de flujo. Nunca aplica una corrección. No afirme ausencia de convección.",
            "The per-point check of each selection is always INCONCLUSIVE and says why: synthetic data, fewer than three explicit diffusion times (Δ), or the joint flow context is missing. It never applies a correction. Do not claim absence of convection.",
            "PelbeTor Prime · AutomaticConvectionAssessment"),
        new("CONVECTION_CORRECTION", "convection", ["convec", "flujo", "flow", "correc", "fisic", "physical", "delta", "Δ"],
            "Diagnóstico de flujo y corrección condicional", "Flow diagnosis and conditional correction",
            "El diagnóstico conjunto compara difusión pura con difusión más flujo en varias rampas de Δ distinto. Sólo con estado «convección detectada» puede revisarse una inversión física condicional, que no se aplica sola. La detección no prueba una causa única ni una ausencia absoluta; el límite de detección no está cuantificado.",
            "The joint diagnosis compares pure diffusion with diffusion plus flow over several ramps of different Δ. Only with the state \"convection detected\" can a conditional physical inversion be reviewed, and it is never applied by itself. Detection proves neither a single cause nor absolute absence; the detection limit is not quantified.",
            "PelbeTor Prime · FlowConclusion"),
        new("WINDOW_PPM", "window", ["ventan", "window", "rango ppm", "ppm range", "ppm", "exclu", "recort"],
            "Ventana ppm del mapa", "Map ppm window",
            "El mapa usa el intervalo ppm inclusivo de las opciones del solver y necesita al menos cuatro puntos dentro. Las exclusiones quitan intervalos marcados (rayado rojo) y la agrupación espectral promedia puntos vecinos; un tamaño excesivo de bins D × bins ppm se rechaza. Otra ventana o agrupación no es el mismo cálculo.",
            "The map uses the solver options' inclusive ppm interval and needs at least four points inside it. Exclusions remove marked intervals (red hatching) and spectral binning averages neighbouring points; too many D bins × ppm bins is refused. Another window or binning is not the same calculation.",
            "PelbeTor Prime · DosyOptions", Defaults: true),
        new("WINDOW_REGION", "window", ["region calcul", "calculated region", "region seleccion", "selected region", "anchur", "width", "semianch", "integr", "solap", "overlap"],
            "Región de una señal", "Region of a signal",
            "Una región calculada es un centro ± semianchura en ppm. Sus cifras sólo acompañan a una posición que cae dentro de esa semianchura y del mismo estudio. El ajuste monoexponencial y la distribución de D usan la región entera: los solapamientos mezclan difusiones; para cuantificar use integrales y controles qNMR.",
            "A calculated region is a centre ± half-width in ppm. Its figures only accompany a position inside that half-width and from the same study. The mono-exponential fit and the D distribution use the whole region: overlaps mix diffusion; to quantify use integrals and qNMR controls.",
            "PelbeTor Prime · PeakResult"),
        new("DOSY_ENCODING", "dosy", ["codific", "encod", "gradient", "stejskal", "tanner", "atenu", "attenu", "b-val", "bsi"],
            "Codificación de difusión y atenuación", "Diffusion encoding and attenuation",
            "Cada espectro de la rampa tiene un valor b en s/m² y la señal de una especie decae como exp(−b·D) (Stejskal–Tanner). Sin b revisado en unidades SI no se calcula D, aunque la inspección espectral siga disponible. Las atenuaciones omitidas por el cribado y los residuos deben revisarse antes de interpretar.",
            "Each spectrum of the ramp has a b value in s/m² and the signal of one species decays as exp(−b·D) (Stejskal–Tanner). Without reviewed b in SI units no D is calculated, although spectral inspection stays available. Attenuations left out by the screening and the residuals must be reviewed before interpreting.",
            "PelbeTor Prime · PrimeStudy.BSi"),
        new("DOSY_INVERSION", "dosy", ["dosy", "mapa", "map", "invers", "laplace", "solver", "algorit", "train", "nnls", "fista", "bins", "residu"],
            "Mapa DOSY e inversión", "DOSY map and inversion",
            "El mapa ppm × D resulta de invertir las atenuaciones con un solver no negativo sobre una rejilla logarítmica de D. La inversión de Laplace está mal condicionada: soluciones distintas explican casi igual los datos. Revise el residuo relativo y el estado del solver; un residuo pequeño no valida especies.",
            "The ppm × D map comes from inverting the attenuations with a non-negative solver on a logarithmic D grid. The Laplace inversion is ill-conditioned: different solutions explain the data almost equally well. Review the relative residual and the solver status; a small residual does not validate species.",
            "PelbeTor Prime · MapPipeline", Defaults: true),
        new("DOSY_FIELD", "dosy", ["gauss", "campo", "field", "atomo", "atom", "component"],
            "Campo gaussiano 2D", "2-D Gaussian field",
            "El campo gaussiano describe la forma del mapa con átomos gaussianos en ppm y log10 D. Es un modelo descriptivo con un tope operativo de átomos, no un recuento de especies ni una concentración. La representación «modelo» conserva la señal que el campo no explica.",
            "The Gaussian field describes the shape of the map with Gaussian atoms in ppm and log10 D. It is a descriptive model with an operational atom cap, not a species count nor a concentration. The \"model\" representation keeps the signal the field does not explain.",
            "PelbeTor Prime · DosyGaussianField", Defaults: true),
        new("DOSY_INTERPRETATION", "dosy", ["interpret", "especie", "species", "identi", "molec", "masa", "mass", "viscos", "temperat", "referen"],
            "Interpretar D", "Interpreting D",
            "D depende de la temperatura, la viscosidad y el tamaño. Las referencias internas y la temperatura dan los factores fRef y fT que corrigen D; el eje de masa es un modelo aparente. Señales que comparten D son compatibles con una misma especie, no la identifican; la anchura de un pico no prueba una macromolécula.",
            "D depends on temperature, viscosity and size. Internal references and temperature give the factors fRef and fT that correct D; the mass axis is an apparent model. Signals sharing D are compatible with one species, they do not identify it; a broad peak does not prove a macromolecule.",
            "PelbeTor Prime · Calibration"),
        new("STATION", "help", ["audit", "estacion", "station", "plan", "hash", "trazab", "trace", "custod"],
            "Ejecución auditada (estación Beatrix)", "Audited run (Beatrix station)",
            "La estación prepara un plan que fija estudio, opciones, huellas de los originales y del motor; al ejecutarlo comprueba de nuevo todo, calcula el mapa sobre copias y guarda otra sesión con un registro encadenado por hashes y un recibo. Ejecutar no implica aceptación científica.",
            "The station prepares a plan that fixes study, options and the fingerprints of the originals and the engine; running it checks everything again, calculates the map on copies and saves a new session with a hash-chained log and a receipt. Running it is not scientific acceptance.",
            "PelbeTor Prime · BeatrixPrimeStationOrchestrator"),
        new("EXTERNAL_ENGINE", "help", ["extern", "motor", "engine", "ejecutab", "executab", "remot"],
            "Motor de inversión externo", "External inversion engine",
            "Un motor externo sólo se ejecuta si está autorizado y su SHA-256 coincide; recibe request.json y escribe response.json, sin shell. La respuesta se valida (mismo eje D, pesos finitos y no negativos, versión) y se guarda su procedencia. Un servicio remoto exige HTTPS, salvo loopback, y autorización.",
            "An external engine runs only when approved and its SHA-256 matches; it reads request.json and writes response.json, with no shell. The response is validated (same D axis, finite non-negative weights, version) and its provenance is saved. A remote service needs HTTPS, except loopback, and approval.",
            "PelbeTor Prime · ExternalRunner"),
        new("ASSISTANT", "help", ["asistent", "assistant", "beatrix", "llm", "gguf", "modelo local", "local model", "openai"],
            "Límites del asistente", "Assistant boundaries",
            "Las cifras del asistente vienen del motor de cálculo y se muestran aparte; un modelo sólo redacta o elige documentación recuperada. Sin modelo verificado se muestra la guía documental. Enviar contexto a un proveedor remoto exige autorización y HTTPS.",
            "The assistant's figures come from the calculation engine and are shown separately; a model only phrases or selects retrieved documentation. Without a verified model the documentary guidance is shown. Sending context to a remote provider needs approval and HTTPS.",
            "PelbeTor Prime · Beatrix"),
    ];

    /// <summary>Lower case without diacritics, so "Proyección" meets the key "proyec".</summary>
    public static string Fold(string text)
    {
        // The builder starts with the input length as its capacity and grows if decomposition
        // makes the text longer.
        var sb = new StringBuilder(text.Length);
        // FormD splits an accented letter into its base letter and a combining mark, and the mark
        // (NonSpacingMark) is dropped, so "Proyección" becomes "proyeccion". ToLowerInvariant
        // lowers letters the same way whatever the current culture.
        foreach (var c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// Words checks the folded stop words only after splitting the folded query on every run of
    /// characters that are neither letters nor digits and dropping words under three letters, so
    /// "es", "de" or "is" are gone before this set is checked. Distinct then removes repeats, and
    /// an empty or all-punctuation query yields no words at all.
    /// </summary>
    static readonly HashSet<string> Stop = ["que", "los", "las", "del", "con", "por", "para", "una", "uno", "como", "este", "esta", "the", "and", "for", "what", "how", "why", "does", "with", "this", "that", "from", "are"];

    /// <summary>The query's words of three or more letters, folded, without common words.</summary>
    public static string[] Words(string query) =>
        [.. System.Text.RegularExpressions.Regex.Split(Fold(query), @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3 && !Stop.Contains(w)).Distinct()];

    /// <summary>Number of keys that start a word of the query (a key with a space must appear as written).</summary>
    public static int Score(HelpTopic topic, string query, string[] words)
    {
        // The whole query is folded again as one string, with a space added at each end, for keys
        // that must appear as written. This substring test is not bound to words, so "ppm range"
        // also matches inside "ppm ranges".
        var folded = " " + Fold(query) + " ";
        // A key with a space, or shorter than three letters, is tested as a substring of the whole
        // folded query, because Words splits at spaces and drops short words. "Δ" folds to "δ", so
        // it matches any query containing δ. Other keys count if they start any query word. Each
        // key counts at most once. For example, "¿Qué es una banda lateral?" gives the words
        // "banda" and "lateral" ("que" and "una" are stop words, "es" is too short). That scores 3
        // on PROJECTION_BANDS (band, banda, lateral) and 2 on PROJECTION_ACTIVE (band, banda).
        return topic.Keys.Count(k => k.Contains(' ') || k.Length < 3 ? folded.Contains(Fold(k), StringComparison.Ordinal) : words.Any(w => w.StartsWith(Fold(k), StringComparison.Ordinal)));
    }

    /// <summary>Topics of one area matching the question, best first, at most three.</summary>
    public static AssistantDocument[] Retrieve(string area, string question, string language, bool active = false)
    {
        // The words are computed once per question and shared by the score of every topic, while
        // Score folds the question again for its substring keys.
        var words = Words(question);
        // Only topics of the exact area pass, and ActiveOnly ones pass only when active is true.
        // Zero scores are dropped, the stable sort keeps Topics order among equal scores, and at
        // most three documents come back. With the question above and area "projection", only
        // PROJECTION_BANDS returns, unless active is true, in which case PROJECTION_ACTIVE follows
        // it. A question that matches no key yields an empty array.
        return [.. Topics.Where(t => t.Area == area && (active || !t.ActiveOnly)).Select(t => (t, s: Score(t, question, words)))
            .Where(x => x.s > 0).OrderByDescending(x => x.s).Take(3).Select(x => x.t.Document(language))];
    }
}
