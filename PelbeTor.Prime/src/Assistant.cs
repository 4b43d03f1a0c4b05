namespace PelbeTor.Prime;

/// <summary>The grounded evidence packet sent to assistant models. It contains only selected instrument fields and interpreted results, never the complete export or a decision ledger.</summary>
public sealed record AssistantContext(
    string Fingerprint,
    string Acquisition,
    string Selection,
    string NumericalFacts,
    string Recommendation,
    string[] Warnings)
{
    /// <summary>
    /// Defaults to an empty array rather than null, so a context built without candidates can still
    /// be enumerated directly.
    /// </summary>
    public PrimeCandidate[] Candidates { get; init; } = [];
    public PelbeTor.Core.AssignmentEvidenceCard[] ExperimentalEvidence { get; init; } = [];
    /// <summary>
    /// Empty string when no band facts are supplied; the other optional members likewise default to
    /// empty.
    /// </summary>
    public string BandFacts { get; init; } = "";
}

/// <summary>An answer from optional assistant models or the local evidence-only fallback.</summary>
public sealed record AssistantAnswer(
    string ContextFingerprint,
    string Provider,
    string Model,
    string Text,
    bool Generated);
