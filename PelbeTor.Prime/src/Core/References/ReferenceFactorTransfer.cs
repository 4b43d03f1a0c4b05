/*
 * Captures a ramp's acquisition context from disk, binds a certified local reference factor to
 * that context and its extraction evidence, compares a source against a target, and resolves an
 * explicit decision into the factor applied to the target. The context, source and decision
 * records are each sealed with a SHA-256 of themselves with the seal field left empty, and their
 * Validate methods recompute that seal, so any edit after sealing is rejected. CaptureContext
 * builds contexts and CaptureSource seals a source over a validated context and evidence.
 * CheckTarget returns blocking reasons or admissible differences, and a decision is sealed with
 * Sealed(). Resolve revalidates everything and requires the decision's target hash to equal the
 * current context's before it returns the factor with Spanish and English warnings.
 */
using System.Globalization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>One acquisition of a transfer context, in experiment order.</summary>
public sealed record ReferenceFactorTransferAcquisition(double BSi, double TemperatureK, double BigDeltaSeconds, string PulseProgram);

/// <summary>Acquisition identity, encoding and original inputs of a ramp, rebuilt from disk.</summary>
public sealed record ReferenceFactorTransferContext
{
    /// <summary>Full path without a trailing separator.</summary>
    public string DataRoot { get; init; } = "";
    public int ProcessNumber { get; init; }
    public string SampleIdentity { get; init; } = "";
    /// <summary>
    /// Validate requires at least one experiment, all positive and distinct, with Acquisitions of
    /// the same length in the same order.
    /// </summary>
    public int[] ExperimentNumbers { get; init; } = [];
    public ReferenceFactorTransferAcquisition[] Acquisitions { get; init; } = [];
    public string Nucleus { get; init; } = "";
    /// <summary>Key from <see cref="InternalReferenceCatalogue.NormalizeSolvent"/>.</summary>
    public string Solvent { get; init; } = "";
    /// <summary>
    /// Validate requires at least one entry, each with a fully qualified path and a SHA-256-shaped
    /// hash.
    /// </summary>
    public ReferenceInputHash[] InputHashes { get; init; } = [];
    /// <summary>
    /// Labels of the references enabled at capture; CheckTarget blocks any transfer onto a target
    /// where this list is not empty.
    /// </summary>
    public string[] ActiveLocalReferenceLabels { get; init; } = [];
    public string ContextSha256 { get; init; } = "";

    /// <summary>Mean of the acquisition temperatures, in the same order as the study's rows.</summary>
    public double MeanTemperatureK => Acquisitions is { Length: > 0 } a ? a.Average(x => x.TemperatureK) : double.NaN;

    /// <summary>Hash of the content with <see cref="ContextSha256"/> left empty.</summary>
    internal string ComputeSha256() => ScientificReliability.Hash(this with { ContextSha256 = "" });

    /// <summary>
    /// One combined condition: any failure throws the same exception without naming the field.
    /// Solvent may be empty, because only null is rejected; CheckTarget then treats an empty target
    /// solvent as unknown. The seal is compared last, so a context passes only if its content still
    /// hashes to ContextSha256.
    /// </summary>
    public void Validate()
    {
        if (!Path.IsPathFullyQualified(DataRoot) || ProcessNumber < 1 || string.IsNullOrWhiteSpace(SampleIdentity) ||
            ExperimentNumbers is not { Length: > 0 } || ExperimentNumbers.Any(e => e < 1) || ExperimentNumbers.Distinct().Count() != ExperimentNumbers.Length ||
            Acquisitions?.Length != ExperimentNumbers.Length || Acquisitions.Any(a => a is null || !double.IsFinite(a.BSi) || a.BSi < 0 ||
                !double.IsFinite(a.TemperatureK) || a.TemperatureK <= 0 || !double.IsFinite(a.BigDeltaSeconds) || a.BigDeltaSeconds <= 0 ||
                string.IsNullOrWhiteSpace(a.PulseProgram)) ||
            string.IsNullOrWhiteSpace(Nucleus) || Solvent is null ||
            InputHashes is not { Length: > 0 } || InputHashes.Any(h => h is null || !Path.IsPathFullyQualified(h.Path) || !SharedReferenceAttenuation.IsSha256(h.Sha256)) ||
            ActiveLocalReferenceLabels is null || ActiveLocalReferenceLabels.Any(string.IsNullOrWhiteSpace) ||
            !SharedReferenceAttenuation.IsSha256(ContextSha256) || ContextSha256 != ComputeSha256())
            throw new InvalidDataException("Incomplete or altered reference-transfer acquisition context.");
    }
}

/// <summary>Request fields of a reference-factor source, filled by the code that reads the archive.</summary>
public sealed class ReferenceFactorSourceRequest
{
    public string Label { get; set; } = "";
    public double RadiusAngstrom { get; set; }
    /// <summary>Expected D of the reference at acquisition, 1e-9 m²/s.</summary>
    public double ExpectedD { get; set; }
    /// <summary>
    /// Copied as is by CaptureSource; the source's Validate then requires it to match ExpectedD
    /// divided by the evidence's measured D.
    /// </summary>
    public double ReferenceFactor { get; set; }
    public double ReferenceCI95 { get; set; }
    public double ViscosityPaS { get; set; }
    public string IdentityEvidence { get; set; } = "";
    public Guid SourceRevisionId { get; set; }
    /// <summary>"distribution-id" or "artifact-derived".</summary>
    public string SourceRevisionKind { get; set; } = "";
    /// <summary>
    /// Its path must be fully qualified and its hash SHA-256-shaped once it is copied into a
    /// source.
    /// </summary>
    public ReferenceInputHash SourceArtifact { get; set; } = new("", "");
    public string Actor { get; set; } = "";
}

/// <summary>A certified local reference factor with its acquisition context, raw evidence and archived provenance.</summary>
public sealed record ReferenceFactorTransferSource
{
    public ReferenceFactorTransferContext Context { get; init; } = new();
    public ReferenceExtractionEvidence Evidence { get; init; } = new();
    public string Label { get; init; } = "";
    public double RadiusAngstrom { get; init; }
    public double ExpectedD { get; init; }
    /// <summary>
    /// Must match ExpectedD / Evidence.MeasuredD; for example, an expected D of 2.0 and a measured
    /// D of 1.6 give 1.25.
    /// </summary>
    public double ReferenceFactor { get; init; }
    /// <summary>
    /// Must match 1.96 · factor · DStandardError / MeasuredD; for example, with a factor of 1.25, a
    /// standard error of 0.02 and a measured D of 1.6, this is 1.96 · 0.015625 = 0.030625.
    /// </summary>
    public double ReferenceCI95 { get; init; }
    public double ViscosityPaS { get; init; }
    public string IdentityEvidence { get; init; } = "";
    public Guid SourceRevisionId { get; init; }
    public string SourceRevisionKind { get; init; } = "";
    public ReferenceInputHash SourceArtifact { get; init; } = new("", "");
    public string Actor { get; init; } = "";
    /// <summary>Whether the original files were rehashed when the source was captured.</summary>
    public bool OriginalFilesReplayed { get; init; }
    /// <summary>
    /// The seal covers every other field, including the nested Context and Evidence.
    /// </summary>
    public string SourceSha256 { get; init; } = "";

    internal string ComputeSha256() => ScientificReliability.Hash(this with { SourceSha256 = "" });

    /// <summary>Self-consistency of the archived source; the evidence is replayed in archive mode.</summary>
    public void Validate()
    {
        if (Context is null || Evidence is null || SourceArtifact is null)
            throw new InvalidDataException("Incomplete reference-factor source.");
        // The nested context is validated first, so its own seal must hold before the factor is
        // checked.
        Context.Validate();
        Evidence.ValidateArchive();
        static bool Positive(double v) => double.IsFinite(v) && v > 0;
        // The factor and CI95 are recomputed from the evidence, which ties the stored numbers to
        // the measured D and its standard error; the CI95 check passes explicit tolerances to
        // Near.
        if (string.IsNullOrWhiteSpace(Label) || string.IsNullOrWhiteSpace(IdentityEvidence) || IdentityEvidence.Length > 4000 ||
            !Positive(RadiusAngstrom) || !Positive(ExpectedD) || !Positive(ReferenceFactor) || !Positive(ViscosityPaS) ||
            !double.IsFinite(ReferenceCI95) || ReferenceCI95 < 0 ||
            !ArchivedFitIntegrity.Near(ReferenceFactor, ExpectedD / Evidence.MeasuredD) ||
            !ArchivedFitIntegrity.Near(ReferenceCI95, 1.96 * ReferenceFactor * Evidence.DStandardError / Evidence.MeasuredD, 1e-15, 1e-10) ||
            SourceRevisionId == Guid.Empty || SourceRevisionKind is not ("distribution-id" or "artifact-derived") ||
            !Path.IsPathFullyQualified(SourceArtifact.Path) || !SharedReferenceAttenuation.IsSha256(SourceArtifact.Sha256) ||
            string.IsNullOrWhiteSpace(Actor) || Actor.Length > 256)
            throw new InvalidDataException("The reference-factor source has incomplete identity, factor or provenance.");
        // Binds the evidence to this context: the experiments must match in the same order, the b
        // values must be exactly equal as doubles, and the aggregate input hashes must be equal.
        // The source's own seal is checked last.
        if (!Evidence.Experiments.SequenceEqual(Context.ExperimentNumbers) ||
            !Evidence.BSi.SequenceEqual(Context.Acquisitions.Select(a => a.BSi)) ||
            SharedReferenceAttenuation.InputHash(Evidence.InputHashes) != SharedReferenceAttenuation.InputHash(Context.InputHashes) ||
            !SharedReferenceAttenuation.IsSha256(SourceSha256) || SourceSha256 != ComputeSha256())
            throw new InvalidDataException("The reference-factor source evidence belongs to another acquisition or its content changed.");
    }
}

/// <summary>Explicit decision to apply a source's certified factor to one exact target acquisition.</summary>
public sealed record ReferenceFactorTransferDecision
{
    /// <summary>
    /// ValidateArchive rejects any decision whose Protocol differs from this exact string.
    /// </summary>
    public const string CurrentProtocol = "prime.reference-factor-transfer.v1";
    public string Protocol { get; init; } = CurrentProtocol;
    public ReferenceFactorTransferSource Source { get; init; } = new();
    public ReferenceFactorTransferContext Target { get; init; } = new();
    /// <summary>Admissible source/target differences shown to and accepted by the actor.</summary>
    public string[] Differences { get; init; } = [];
    public string Actor { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>
    /// Must be set and expressed with a zero offset, as ValidateArchive requires.
    /// </summary>
    public DateTimeOffset DecidedUtc { get; init; }
    public string DecisionSha256 { get; init; } = "";

    /// <summary>
    /// The seal is hashed over the decision with an empty DecisionSha256, so the hash does not
    /// depend on itself.
    /// </summary>
    internal string ComputeSha256() => ScientificReliability.Hash(this with { DecisionSha256 = "" });

    /// <summary>This decision with its seal: the hash of the decision with an empty seal, as ValidateArchive checks it.</summary>
    public ReferenceFactorTransferDecision Sealed() => this with { DecisionSha256 = ComputeSha256() };

    /// <summary>Archive self-consistency plus the current source policy and target compatibility.</summary>
    public void Validate()
    {
        // The archive check comes first; the current evidence policy and CheckTarget are then
        // applied again. A decision that was sealed under an earlier policy can therefore fail
        // here while ValidateArchive still accepts it.
        ValidateArchive();
        ReferenceFactorTransfer.SelectedRows(Source.Evidence);
        if (!ReferenceFactorTransfer.CheckTarget(Source, Target).Compatible)
            throw new InvalidDataException("The transfer target is no longer compatible with its source under the current policy.");
    }

    /// <summary>Self-consistency of an archived decision.</summary>
    public void ValidateArchive()
    {
        // Reason must have at least 15 characters after trimming and at most 4000 raw characters,
        // and Actor at most 256 characters.
        if (Protocol != CurrentProtocol || Source is null || Target is null || Differences is null || Differences.Any(string.IsNullOrWhiteSpace) ||
            string.IsNullOrWhiteSpace(Actor) || Actor.Length > 256 || Reason is null || Reason.Trim().Length < 15 || Reason.Length > 4000 ||
            DecidedUtc == default || DecidedUtc.Offset != TimeSpan.Zero)
            throw new InvalidDataException("Incomplete reference-factor transfer decision.");
        // Source.Validate also checks the source's own context; the decision seal is checked only
        // after both nested records pass.
        Source.Validate();
        Target.Validate();
        if (!SharedReferenceAttenuation.IsSha256(DecisionSha256) || DecisionSha256 != ComputeSha256())
            throw new InvalidDataException("The reference-factor transfer decision changed after it was made.");
    }
}

/// <summary>The certified factor a decision applies to its target, with the text reported beside it.</summary>
public sealed record ReferenceFactorTransferResolution(double Factor, string DecisionSha256, string WarningEs, string WarningEn);

/// <summary>Captures, compares and resolves explicit transfers of a reference factor between ramps.</summary>
public static class ReferenceFactorTransfer
{
    /// <summary>Rebuilds the context from the Bruker acquisition; b values must equal the import's bit for bit.</summary>
    /// <remarks>b from <see cref="NativeCalibration.B"/> with c from <see cref="NativeCalibration.Resolve"/>, as PrimeImport.Bruker computes it.</remarks>
    public static ReferenceFactorTransferContext CaptureContext(SampleConfiguration configuration, AnalysisSettings analysis,
        string sampleIdentity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuration); ArgumentNullException.ThrowIfNull(analysis);
        ct.ThrowIfCancellationRequested();
        // A blank root is rejected before any file is read.
        if (string.IsNullOrWhiteSpace(configuration.DataRoot)) throw new ArgumentException("The transfer context needs the acquisition root.");
        // The root is made absolute and its trailing separators are removed, so a path given with
        // a trailing slash yields the same DataRoot and hash as one without it.
        var root = Path.GetFullPath(configuration.DataRoot).TrimEnd('\\', '/');
        var experiments = ExperimentExpression.Parse(configuration.ExperimentExpression);
        // The raw inputs are hashed before the acquisition parameters are read and are passed to
        // VerifyInputs again once the acquisitions are built.
        var inputs = SharedReferenceAttenuation.CaptureRawInputs(root, experiments, configuration.ProcessNumber, ct);
        // A custom calibration profile, when set, is passed as a one-element list; otherwise null
        // is passed.
        var discovered = new BrukerSpectrumService().Discover(root, configuration.ProcessNumber, analysis.CustomCalibration is { } profile ? [profile] : null);
        // The rows follow the requested experiment order, not the order of discovery. A missing
        // experiment throws, and SingleOrDefault also throws if a number is discovered twice.
        var rows = experiments.Select(n => discovered.SingleOrDefault(e => e.Number == n) ?? throw new InvalidDataException($"Experiment {n} does not exist.")).ToArray();
        // Temperature and gradient percent are required on every row, which makes the ! accesses
        // below safe.
        if (rows.Select(e => e.ObservedNucleus).Distinct().Count() != 1 || rows.Select(e => e.Solvent).Distinct().Count() != 1 ||
            rows.Any(e => e.TemperatureK is null || e.GradientPercent is null))
            throw new InvalidDataException("A transfer context needs one ramp: one nucleus and solvent, and TE and GPZ6 on every experiment.");
        // Each b is computed from the row's gradient percent and the tesla-per-metre value
        // resolved for that row, as the remarks above require.
        var acquisitions = rows.Select(e => new ReferenceFactorTransferAcquisition(
            NativeCalibration.B(e.GradientPercent!.Value, NativeCalibration.Resolve(analysis, e).TeslaPerMeter),
            e.TemperatureK!.Value, e.BigDeltaSeconds, e.PulseProgram)).ToArray();
        ct.ThrowIfCancellationRequested();
        SharedReferenceAttenuation.VerifyInputs(inputs, ct);
        var context = new ReferenceFactorTransferContext
        {
            DataRoot = root, ProcessNumber = configuration.ProcessNumber, SampleIdentity = sampleIdentity, ExperimentNumbers = experiments,
            Acquisitions = acquisitions, Nucleus = rows[0].ObservedNucleus, Solvent = InternalReferenceCatalogue.NormalizeSolvent(rows[0].Solvent),
            InputHashes = [.. inputs], ActiveLocalReferenceLabels = [.. configuration.References.Where(r => r.Enabled).Select(r => r.Label)]
        };
        // The seal must be set before Validate, which recomputes it; a blank sampleIdentity is
        // rejected there.
        context = context with { ContextSha256 = context.ComputeSha256() };
        context.Validate();
        return context;
    }

    /// <summary>Binds a certified local factor to its context and evidence; the evidence must pass the current selection policy.</summary>
    public static ReferenceFactorTransferSource CaptureSource(ReferenceFactorTransferContext context, ReferenceExtractionEvidence evidence,
        ReferenceFactorSourceRequest request, bool replayOriginalFiles, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(evidence); ArgumentNullException.ThrowIfNull(request);
        ct.ThrowIfCancellationRequested();
        // The context must be intact before the evidence or the request is used.
        context.Validate();
        // Only the validation and selection requirement matter here; the row indices are
        // discarded.
        SelectedRows(evidence);
        // Replaying rehashes the original files of both the context and the evidence; the flag is
        // stored so the archive records whether this was done.
        if (replayOriginalFiles)
        {
            SharedReferenceAttenuation.VerifyInputs(context.InputHashes, ct);
            SharedReferenceAttenuation.VerifyInputs(evidence.InputHashes, ct);
        }
        // The request fields are not checked here; the Validate call below throws if the factor,
        // CI95 or provenance does not fit the evidence.
        var source = new ReferenceFactorTransferSource
        {
            Context = PrimeJson.Clone(context), Evidence = PrimeJson.Clone(evidence), Label = request.Label, RadiusAngstrom = request.RadiusAngstrom,
            ExpectedD = request.ExpectedD, ReferenceFactor = request.ReferenceFactor, ReferenceCI95 = request.ReferenceCI95, ViscosityPaS = request.ViscosityPaS,
            IdentityEvidence = request.IdentityEvidence, SourceRevisionId = request.SourceRevisionId, SourceRevisionKind = request.SourceRevisionKind,
            SourceArtifact = request.SourceArtifact, Actor = request.Actor, OriginalFilesReplayed = replayOriginalFiles
        };
        source = source with { SourceSha256 = source.ComputeSha256() };
        source.Validate();
        return source;
    }

    /// <summary>Largest source/target difference of mean acquisition temperature listed as admissible; beyond it, incompatible.</summary>
    public const double MaximumTemperatureDifferenceK = 5;
    /// <summary>Smaller temperature differences are not listed.</summary>
    const double ListedTemperatureDifferenceK = 0.1;

    /// <summary>Validates the evidence under the current policy and returns the indices of its selected rows.</summary>
    public static int[] SelectedRows(ReferenceExtractionEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        evidence.Validate();
        // The evidence needs either an automatic or a manual selection; Validate on the evidence
        // runs first.
        if (evidence.PointSelection is null && evidence.ManualSelection is null)
            throw new InvalidDataException("A reference factor source needs an accepted automatic or a confirmed manual point selection.");
        return evidence.UsedRows();
    }

    /// <summary>Whether the source factor may be applied to the target, and the admissible differences.</summary>
    /// <remarks>
    /// Incompatible: the source's own acquisition, another nucleus, pulse program or (unknown) solvent, active local
    /// references on the target, or a mean temperature more than <see cref="MaximumTemperatureDifferenceK"/> away; the
    /// reasons are returned. Admissible and listed: temperature, Δ (d20) and a b range beyond the source's.
    /// </remarks>
    public static (bool Compatible, string[] Differences) CheckTarget(ReferenceFactorTransferSource source, ReferenceFactorTransferContext target)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(target);
        // Both seals are verified, so the comparison runs only on unaltered records.
        source.Validate(); target.Validate();
        // The language of the returned texts follows UiText.Language, so the stored differences
        // are in the language of the user who checked them.
        var s = source.Context; var c = CultureInfo.InvariantCulture; bool es = UiText.Language == "es";
        string L(string spanish, string english) => es ? spanish : english;
        // Compares values as distinct sorted sets, so [A, B, A] and [B, A] both become "A/B" and
        // compare equal.
        static string Join<T>(IEnumerable<T> values) => string.Join("/", values.Distinct().Order());
        var blocking = new List<string>();
        // Signed as target minus source; only its absolute value decides the outcome.
        double dT = target.MeanTemperatureK - s.MeanTemperatureK;
        // The target counts as the source only when the root (ignoring case), the process number
        // and the experiment list in the same order all match.
        if (s.DataRoot.Equals(target.DataRoot, StringComparison.OrdinalIgnoreCase) && s.ProcessNumber == target.ProcessNumber && s.ExperimentNumbers.SequenceEqual(target.ExperimentNumbers))
            blocking.Add(L("el destino es la propia adquisición de origen", "the target is the source acquisition itself"));
        if (target.Nucleus != s.Nucleus) blocking.Add(L("núcleo", "nucleus") + $" {target.Nucleus} ≠ {s.Nucleus}");
        if (Join(target.Acquisitions.Select(a => a.PulseProgram)) != Join(s.Acquisitions.Select(a => a.PulseProgram)))
            blocking.Add(L("secuencia", "pulse program") + $" {Join(target.Acquisitions.Select(a => a.PulseProgram))} ≠ {Join(s.Acquisitions.Select(a => a.PulseProgram))}");
        // An empty target solvent always blocks, even when the source solvent is also empty.
        if (target.Solvent.Length == 0 || target.Solvent != s.Solvent)
            blocking.Add(L("disolvente", "solvent") + $" {(target.Solvent.Length == 0 ? "?" : target.Solvent)} ≠ {s.Solvent}");
        if (target.ActiveLocalReferenceLabels.Length > 0) blocking.Add(L("el destino tiene patrones locales activos", "the target has active local references"));
        // For example, a source mean of 298.15 K and a target mean of 303.50 K give 5.35 K, which
        // blocks with "|ΔT| = 5.35 K > 5 K".
        if (!(Math.Abs(dT) <= MaximumTemperatureDifferenceK))
            blocking.Add(string.Create(c, $"|ΔT| = {Math.Abs(dT):F2} K > {MaximumTemperatureDifferenceK} K"));
        // All blocking reasons are collected before returning, and admissible differences are
        // built only for compatible pairs.
        if (blocking.Count > 0) return (false, [.. blocking]);
        var differences = new List<string>();
        // For example, a mean of 298.20 K against 298.15 K (0.05 K) is not listed, while 298.40 K
        // against 298.15 K (0.25 K) is.
        if (Math.Abs(dT) > ListedTemperatureDifferenceK)
            differences.Add(string.Create(c, $"{L("T media", "mean T")} {target.MeanTemperatureK:F2} K {L("frente a", "vs")} {s.MeanTemperatureK:F2} K"));
        // Compared as sets of the exact values; the listed text formats them with G6 in the
        // invariant culture.
        if (Join(target.Acquisitions.Select(a => a.BigDeltaSeconds)) != Join(s.Acquisitions.Select(a => a.BigDeltaSeconds)))
            differences.Add(string.Create(c, $"Δ (d20) {Join(target.Acquisitions.Select(a => a.BigDeltaSeconds.ToString("G6", c)))} s {L("frente a", "vs")} {Join(s.Acquisitions.Select(a => a.BigDeltaSeconds.ToString("G6", c)))} s"));
        // Only a target b range that reaches beyond the source's is listed; a narrower target
        // range is not a difference.
        double targetMax = target.Acquisitions.Max(a => a.BSi), sourceMax = s.Acquisitions.Max(a => a.BSi);
        if (targetMax > sourceMax)
            differences.Add(string.Create(c, $"{L("b máxima del destino", "target maximum b")} {targetMax:G4} s/m² > {L("la del origen", "source's")} {sourceMax:G4} s/m²"));
        return (true, [.. differences]);
    }

    /// <summary>Re-checks that the decision targets this context and returns the certified source factor.</summary>
    public static ReferenceFactorTransferResolution Resolve(ReferenceFactorTransferDecision decision, ReferenceFactorTransferContext context, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(context);
        ct.ThrowIfCancellationRequested();
        // Validate rechecks the current selection policy and target compatibility, not just the
        // archive seals.
        decision.Validate();
        context.Validate();
        // The context hash covers the root, the experiments, the b values and the input file
        // hashes, so a re-encoded or changed acquisition yields a different hash and is refused.
        if (decision.Target.ContextSha256 != context.ContextSha256)
            throw new InvalidDataException("The transfer decision belongs to another target acquisition, encoding or original-file set; no factor is applied.");
        var s = decision.Source; var c = CultureInfo.InvariantCulture;
        // The source factor is returned unchanged, with the decision seal for traceability and
        // warnings stating that no local fit was made on the target.
        return new(s.ReferenceFactor, decision.DecisionSha256,
            string.Create(c, $"fTTMS transferido explícitamente desde {s.Label} de {s.Context.SampleIdentity}: {s.ReferenceFactor:G8} (IC95 ±{s.ReferenceCI95:G3}). Sin ajuste local en destino; identidad, Rh y viscosidad son los del origen."),
            string.Create(c, $"fTTMS explicitly transferred from {s.Label} of {s.Context.SampleIdentity}: {s.ReferenceFactor:G8} (CI95 ±{s.ReferenceCI95:G3}). No target-local fit; identity, Rh and viscosity are the source's."));
    }

    /// <summary>
    /// Formats an already built decision without validating it or checking for null; "es" gives
    /// Spanish, and any other value gives English. DecidedUtc is written in the round-trip "O"
    /// format.
    /// </summary>
    public static string Describe(ReferenceFactorTransferDecision decision, string language)
    {
        var s = decision.Source; var t = decision.Target; var c = CultureInfo.InvariantCulture;
        string sourceExp = string.Join(",", s.Context.ExperimentNumbers), targetExp = string.Join(",", t.ExperimentNumbers);
        return language == "es"
            ? string.Create(c, $"Transferencia explícita de fTTMS = {s.ReferenceFactor:G8} (IC95 ±{s.ReferenceCI95:G3}) desde {s.Label} de {s.Context.SampleIdentity} (exp. {sourceExp}) a {t.SampleIdentity} (exp. {targetExp}). Rh {s.RadiusAngstrom:G6} Å, D esperada {s.ExpectedD:G6}·10⁻⁹ m²/s, η {s.ViscosityPaS:G6} Pa·s. Decidida por {decision.Actor} el {decision.DecidedUtc:O}: {decision.Reason}. Diferencias revisadas: {(decision.Differences.Length == 0 ? "ninguna" : string.Join("; ", decision.Differences))}.")
            : string.Create(c, $"Explicit fTTMS transfer = {s.ReferenceFactor:G8} (CI95 ±{s.ReferenceCI95:G3}) from {s.Label} of {s.Context.SampleIdentity} (exp. {sourceExp}) to {t.SampleIdentity} (exp. {targetExp}). Rh {s.RadiusAngstrom:G6} Å, expected D {s.ExpectedD:G6}·10⁻⁹ m²/s, η {s.ViscosityPaS:G6} Pa·s. Decided by {decision.Actor} on {decision.DecidedUtc:O}: {decision.Reason}. Reviewed differences: {(decision.Differences.Length == 0 ? "none" : string.Join("; ", decision.Differences))}.");
    }
}
