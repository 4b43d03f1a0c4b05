/*
 * Holds the stored records of scientific reviews, of their applications to one scope of a result,
 * and of exchange archive references, plus static validators and Spanish/English report text for
 * them. The validators throw InvalidDataException at the first problem they meet: a null list or
 * entry, an unknown kind, status or direction, a malformed hash, or a repeated Id. A review counts
 * as accepted only when it is an acquisition review with status "accepted". An application is
 * valid only when it points to such a review with the same study fingerprint. The report methods
 * bind a review to the current acquisition by exact string equality of fingerprints and hashes.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// A scientific review kept on a session. An acquisition review is bound to the study it reviews; the two
/// independent kinds (design proposals/simulations, multi-acquisition sample studies) are never accepted results.
/// </summary>
public sealed class ScientificReviewRecord
{
    public const string AcquisitionReview = "acquisition-review";
    public const string IndependentDesignSimulation = "independent-design-simulation";
    public const string IndependentSampleStudy = "independent-sample-study";

    public Guid Id { get; set; }
    /// <summary>One of the three kinds above.</summary>
    public string Kind { get; set; } = AcquisitionReview;
    /// <summary>"proposed", "accepted" or "rejected".</summary>
    public string Status { get; set; } = "proposed";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Reviewer { get; set; } = "";
    /// <summary>Study fingerprint an acquisition review is bound to; empty for independent records.</summary>
    public string StudyFingerprint { get; set; } = "";
    /// <summary>Hash of the original inputs the review saw; empty when none.</summary>
    public string OriginalContentSha256 { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }

    /// <summary>
    /// Both kind and status must match, so an independent record marked "accepted" still reads
    /// false here. JsonIgnore keeps these derived flags out of the stored JSON, so after loading
    /// they are computed again from Kind and Status.
    /// </summary>
    [JsonIgnore] public bool IsAccepted => Kind == AcquisitionReview && Status == "accepted";
    [JsonIgnore] public bool IsIndependentDesignSimulation => Kind == IndependentDesignSimulation;
    [JsonIgnore] public bool IsIndependentSampleStudy => Kind == IndependentSampleStudy;
}

/// <summary>An explicit use of an accepted review as a supplement to one scope of the result.</summary>
public sealed class ScientificReviewApplication
{
    public Guid Id { get; set; }
    public Guid ReviewId { get; set; }
    /// <summary>What the supplement applies to, e.g. a signal or region label.</summary>
    public string Scope { get; set; } = "";
    public string Reason { get; set; } = "";
    public string StudyFingerprint { get; set; } = "";
    public DateTimeOffset AppliedUtc { get; set; }
}

/// <summary>A reference to a standalone exchange archive imported into or exported from the project.</summary>
public sealed class ScientificExchangeReference
{
    public Guid Id { get; set; }
    /// <summary>"import" or "export".</summary>
    public string Direction { get; set; } = "export";
    public string ArchiveName { get; set; } = "";
    public string ArchiveSha256 { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }

    /// <summary>
    /// Any Direction other than "import" is worded as an export. The note line appears only when
    /// Note is not blank, and the closing disclaimer line is always added.
    /// </summary>
    public string Describe(string language)
    {
        ScientificReviewReporting.CheckLanguage(language);
        var es = language == "es";
        // The "O" format after ToUniversalTime gives a round-trip ISO 8601 UTC stamp. For example,
        // 12:00 at +02:00 is printed as 10:00 with a +00:00 offset.
        return $"{(Direction == "import" ? es ? "Importado desde" : "Imported from" : es ? "Exportado a" : "Exported to")} {ArchiveName} · SHA-256 {ArchiveSha256} · {CreatedUtc.ToUniversalTime():O}."
            + (string.IsNullOrWhiteSpace(Note) ? "" : "\n" + Note)
            + "\n" + (es ? "Historial del proyecto, no un cálculo aceptado ni una validación experimental."
                : "Project history, not an accepted calculation or experimental validation.");
    }

    /// <summary>
    /// Checks run in order: the list and its entries, then each entry, then duplicate Ids. An empty
    /// list passes, and an empty Note is allowed while a null Note is not.
    /// </summary>
    public static void ValidateCollection(List<ScientificExchangeReference> references)
    {
        if (references is null || references.Any(r => r is null))
            throw new InvalidDataException("Scientific exchange references are missing.");
        foreach (var r in references)
            if (r.Id == Guid.Empty || r.Direction is not ("import" or "export") || string.IsNullOrWhiteSpace(r.ArchiveName)
                || !ScientificReviewReporting.IsSha256(r.ArchiveSha256) || r.Note is null)
                throw new InvalidDataException("A scientific exchange reference is incomplete or has an invalid archive hash.");
        // Three references where two share an Id give 2 distinct Ids against a Count of 3, so the
        // method throws. An empty Id has already failed the per-entry check above.
        if (references.Select(r => r.Id).Distinct().Count() != references.Count)
            throw new InvalidDataException("Scientific exchange references repeat an identifier.");
    }
}

/// <summary>Validation and report text of scientific reviews.</summary>
public static class ScientificReviewReporting
{
    /// <summary>
    /// Accepts exactly 64 characters of digits and uppercase A–F. A lowercase hex digest, a
    /// 63-character string or null returns false.
    /// </summary>
    internal static bool IsSha256(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    internal static void CheckLanguage(string language)
    {
        // Only the exact strings "es" and "en" pass, so "EN" or "es-ES" throw ArgumentException.
        if (language is not ("es" or "en")) throw new ArgumentException("An explicit report language is required.", nameof(language));
    }

    public static void Validate(List<ScientificReviewRecord> reviews)
    {
        if (reviews is null || reviews.Any(r => r is null))
            throw new InvalidDataException("Scientific reviews are missing.");
        foreach (var r in reviews)
        {
            // Title must be non-blank, but Summary, Reviewer and both hash fields only need to be
            // non-null. Empty strings there are valid, which lets independent records carry an
            // empty fingerprint.
            if (r.Id == Guid.Empty || r.Kind is not (ScientificReviewRecord.AcquisitionReview or ScientificReviewRecord.IndependentDesignSimulation or ScientificReviewRecord.IndependentSampleStudy)
                || r.Status is not ("proposed" or "accepted" or "rejected") || string.IsNullOrWhiteSpace(r.Title)
                || r.Summary is null || r.Reviewer is null || r.StudyFingerprint is null || r.OriginalContentSha256 is null)
                throw new InvalidDataException("A scientific review is incomplete or of an unknown kind or status.");
            // Independent records are never accepted results; an accepted review is bound to one acquisition.
            if (r.Kind != ScientificReviewRecord.AcquisitionReview && r.Status == "accepted")
                throw new InvalidDataException("An independent proposal or sample study cannot be an accepted review.");
            // && binds tighter than ||, so this rejects a fingerprint that is not a hash, or an
            // original hash that is non-empty and not a hash. An accepted review with a valid
            // fingerprint and an empty OriginalContentSha256 passes.
            if (r.IsAccepted && (!IsSha256(r.StudyFingerprint) || r.OriginalContentSha256.Length > 0 && !IsSha256(r.OriginalContentSha256)))
                throw new InvalidDataException("An accepted scientific review is not bound to an acquisition.");
        }
        // Runs after the per-entry checks, so an empty Id is reported as incomplete rather than as
        // a repeat.
        if (reviews.Select(r => r.Id).Distinct().Count() != reviews.Count)
            throw new InvalidDataException("Scientific reviews repeat an identifier.");
    }

    /// <summary>
    /// Report text of one review. With a non-empty fingerprint (and original hash) it states whether the review is
    /// bound to this acquisition; independent records are described with an empty fingerprint.
    /// </summary>
    public static string Describe(ScientificReviewRecord review, string studyFingerprint, string language, string? originalContentSha256 = null)
    {
        ArgumentNullException.ThrowIfNull(review);
        CheckLanguage(language);
        var es = language == "es";
        // Any Kind other than the two independent ones is labelled an acquisition review,
        // including an unknown string, because Describe does not validate.
        var kind = review.Kind switch
        {
            ScientificReviewRecord.IndependentDesignSimulation => es ? "Propuesta o simulación independiente; no adquirida" : "Independent proposal or simulation; not acquired",
            ScientificReviewRecord.IndependentSampleStudy => es ? "Estudio independiente de muestras; no aplicado al resultado" : "Independent sample study; not applied to the result",
            _ => es ? "Revisión de la adquisición" : "Acquisition review"
        };
        var lines = new List<string>
        {
            $"{review.Title} · {kind} · {(es ? "estado" : "status")} {review.Status} · {review.CreatedUtc.ToUniversalTime():O}" + (review.Reviewer.Length > 0 ? " · " + review.Reviewer : ""),
        };
        if (review.Summary.Length > 0) lines.Add(review.Summary);
        // An empty studyFingerprint skips the binding line entirely, which is how independent
        // records are described. A null originalContentSha256 skips the originals comparison, but
        // an empty string must match exactly. For example, a review holding fingerprint F and
        // original "" is bound for the arguments (F, null) or (F, ""), and not bound for (F, H).
        if (studyFingerprint.Length > 0)
        {
            var bound = review.StudyFingerprint == studyFingerprint
                && (originalContentSha256 is null || review.OriginalContentSha256 == originalContentSha256);
            lines.Add(bound
                ? (es ? "Vinculada a esta adquisición y a sus originales." : "Bound to this acquisition and its originals.")
                : (es ? "NO vinculada a esta adquisición o a sus originales actuales; no se aplica." : "NOT bound to this acquisition or its current originals; not applied."));
        }
        // Always the last line, whatever the kind or binding.
        lines.Add(es ? "Una revisión no cambia las cifras calculadas." : "A review does not change calculated values.");
        return string.Join("\n", lines);
    }
}

/// <summary>Validation of review applications.</summary>
public static class ScientificReviewApplications
{
    /// <summary>Each application must point to an accepted review of the same acquisition.</summary>
    public static void Validate(List<ScientificReviewApplication> applications, List<ScientificReviewRecord> reviews)
    {
        // A null entry in reviews is tolerated here, because the lookup below skips it. A null
        // reviews list is rejected.
        if (applications is null || applications.Any(a => a is null) || reviews is null)
            throw new InvalidDataException("Scientific review applications are missing.");
        foreach (var a in applications)
        {
            // Takes the first review with that Id. ScientificReviewReporting.Validate rejects
            // repeated review Ids, which keeps this lookup unambiguous.
            var review = reviews.FirstOrDefault(r => r is not null && r.Id == a.ReviewId);
            // Fails for a missing, proposed, rejected or independent review. The fingerprint must
            // equal the review's exactly. This method does not check that it is a hash;
            // Reporting.Validate does that for accepted reviews.
            if (a.Id == Guid.Empty || string.IsNullOrWhiteSpace(a.Scope) || a.Reason is null
                || review is not { IsAccepted: true } || a.StudyFingerprint != review.StudyFingerprint)
                throw new InvalidDataException("A scientific review application does not point to an accepted review of this acquisition.");
        }
        if (applications.Select(a => a.Id).Distinct().Count() != applications.Count)
            throw new InvalidDataException("Scientific review applications repeat an identifier.");
    }
}

/// <summary>Report text of the active review applications.</summary>
public static class ScientificWorkflowPresentation
{
    /// <summary>
    /// Produces one line per application in list order, then a closing line. It has none of the
    /// validators' null checks, so it expects lists that have already passed them.
    /// </summary>
    public static string DescribeActive(List<ScientificReviewRecord> reviews, List<ScientificReviewApplication> applications,
        string studyFingerprint, string language, string originalContentSha256)
    {
        ScientificReviewReporting.CheckLanguage(language);
        var es = language == "es";
        var lines = applications.Select(a =>
        {
            // When no review matches, the line shows the ReviewId in "N" form (32 hex digits
            // without hyphens) and is marked as not bound.
            var review = reviews.FirstOrDefault(r => r.Id == a.ReviewId);
            // Bound needs an accepted review whose fingerprint and the application's both equal
            // the current one. The review's original hash must be empty or equal to the current
            // one; an empty stored hash counts as bound, unlike in Describe. For example, with
            // current (F, H), a review holding (F, "") is bound, while one holding (F, G) is not.
            var bound = review is { IsAccepted: true } && a.StudyFingerprint == studyFingerprint && review.StudyFingerprint == studyFingerprint
                && (review.OriginalContentSha256.Length == 0 || review.OriginalContentSha256 == originalContentSha256);
            return $"{a.Scope}: {(es ? "revisión" : "review")} {review?.Title ?? a.ReviewId.ToString("N")} · {a.AppliedUtc.ToUniversalTime():O}"
                + (a.Reason.Length > 0 ? " · " + a.Reason : "")
                + (bound ? "" : es ? " · NO vinculada a esta adquisición; no se aplica." : " · NOT bound to this acquisition; not applied.");
        }).ToList();
        // Added even when there are no applications, so the text is never empty.
        lines.Add(es ? "Suplementos explícitos de evidencia aceptada; los usos locales no sustituyen mapas globales, bins ni resultados experimentales aceptados."
            : "Explicit accepted-evidence supplements; local uses do not replace global maps, bins or accepted experimental results.");
        return string.Join("\n", lines);
    }
}
