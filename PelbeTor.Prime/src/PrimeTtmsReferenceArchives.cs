/*
 * Builds, checks, saves and reloads an archive of a local TTMS reference calibration. Prepare
 * applies the calibration with only the primary TTMS enabled and seals the archive with a content
 * hash. Validate rebuilds each derived part from the archived inputs and compares it: the isolated
 * recipe, the viscosity fields, the temperature factor, the expected diffusion and the hash.
 * SaveNewAsync and Read validate on the way out and in and recheck the recorded input-file hashes.
 * Source and LinkedSources turn a saved archive file into a transfer source bound to its path and
 * SHA-256.
 */
namespace PelbeTor.Prime;

using PelbeTor.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

// Scientific: this archives a new reference-quantification revision, not PRIME's factor contract.
public static class PrimeTtmsReferenceArchives
{
    /// <summary>
    /// Chooses the Spanish text only when UiText.Language is exactly "es"; any other value gives
    /// English.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Requires exactly 64 hex digits in either case. A null value gives false, because
    /// null?.Length is not 64 and All is never reached.
    /// </summary>
    private static bool IsHash(string value) => value?.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Uses a relative tolerance: Near(2, 2.0000000001) gives a ratio off by 5e-11, so it is true.
    /// Zero, negative, NaN or infinite inputs are always false.
    /// </summary>
    internal static bool Near(double a, double b) =>
        double.IsFinite(a) && double.IsFinite(b) && a > 0 && b > 0 && Math.Abs(a / b - 1) < 1e-10;

    public static PrimeTtmsReferenceArchive Prepare(PrimeStudy study, CalibrationSettings original, ReferenceRegion primaryTtms,
        string actor, string note, bool identityAndRhAcknowledged, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(study);
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(primaryTtms);
        ct.ThrowIfCancellationRequested();
        // The note limit counts trimmed length for the minimum but raw length for the maximum.
        // Actor is length-checked untrimmed and stored trimmed.
        if (!identityAndRhAcknowledged || string.IsNullOrWhiteSpace(actor) || actor.Length > 256 ||
            string.IsNullOrWhiteSpace(note) || note.Trim().Length < 15 || note.Length > 4000)
            throw new InvalidOperationException(L("Confirme expresamente identidad y Rh, e indique autor y una nota de al menos15 caracteres. Archivar no demuestra identidad química.",
                "Explicitly acknowledge identity and Rh, and provide an author and a note of at least15 characters. Archiving does not establish chemical identity."));
        // Settings that carry a transferred factor or a reference-free decision are refused rather
        // than dropped.
        if (original.ReferenceFactorTransfer != null || original.ReferenceFreeDecision != null)
            throw new InvalidOperationException(L("Revise expresamente el modo local antes de archivar TTMS. Un factor transferido o una decisión sin referencia no se convierte en un ajuste local.",
                "Explicitly review local-reference mode before archiving TTMS. A transferred factor or reference-free decision is not converted into a local fit."));
        RequirePrimary(study.Fingerprint, primaryTtms);
        // The source recipe is OriginalSettings with internal references forced on and the
        // reference list cut to the primary TTMS. Validate rebuilds exactly this from
        // OriginalSettings and compares hashes, so any other edit here would fail later.
        var source = PrimeJson.Clone(original);
        source.UseInternalReferences = true;
        source.References = [PrimeJson.Clone(primaryTtms)];
        // The effective settings may differ from the source only in the three viscosity fields,
        // which Validate checks.
        var effective = SolventViscosity.Resolve(study, source);
        var result = Calibration.Apply(study, effective, ct);
        result.Validate();
        // Single throws unless the calibration produced exactly one reference fit.
        var extraction = result.References.Single().ExtractionEvidence;
        if (extraction is null) throw new InvalidDataException("The archive requires authenticated shared original-window extraction evidence.");
        ReferenceFactorTransfer.SelectedRows(extraction);
        var archive = new PrimeTtmsReferenceArchive
        {
            StudyFingerprint = study.Fingerprint,
            Context = PrimeReferenceFactorTransfers.CaptureContext(study, source, ct),
            OriginalSettings = PrimeJson.Clone(original), SourceSettings = source, EffectiveSettings = effective, PrimaryTtms = PrimeJson.Clone(primaryTtms),
            Calibration = result, Actor = actor.Trim(), Note = note.Trim(), IdentityAndRhAcknowledged = true
        };
        // ArchiveSha256 is not among the hashed fields, so setting it through the with expression
        // leaves the hash it must match unchanged.
        archive = archive with { ArchiveSha256 = ContentHash(archive) };
        archive.Validate();
        // This runs after the archive is assembled, so a failure here throws and no archive is
        // returned.
        study.VerifyOriginals(ct);
        return archive;
    }

    /// <summary>
    /// Every condition must hold, or the method throws before touching spec. The radius is compared
    /// with the single "ttms-lab" catalogue entry, and Single throws if that entry is missing or
    /// repeated. Ppm and half-width must equal the extraction values exactly, not within Near.
    /// </summary>
    private static void RequirePrimary(string fingerprint, ReferenceRegion reference)
    {
        // Scientific: only an enabled, reviewed TTMS with a confirmed point selection is a quantitative anchor;
        // an unselected full extraction, candidate or control pattern is not.
        if (!(reference.Enabled && reference.Reviewed && reference.CatalogueId == "ttms-lab" && reference.RadiusAngstrom is { } r &&
            Near(r, InternalReferenceCatalogue.All.Single(x => x.Id == "ttms-lab").RadiusAngstrom!.Value) &&
            reference.SourceFingerprint == fingerprint && reference.Evidence.Trim().Length >= 15 && reference.Evidence.Length <= 4000 &&
            reference.Extraction is { } spec && (spec.PointSelection is not null || spec.ManualSelection is not null) &&
            reference.ExtractionReviewSha256 == ScientificReliability.Hash(spec) &&
            reference.Ppm == spec.CenterPpm && reference.HalfWidthPpm == spec.HalfWidthPpm))
            throw new InvalidDataException(L("Se necesita TTMS primario local habilitado, identidad/Rh confirmados para esta adquisición y una selección automática aceptable o manual confirmada. No se acepta sólo una candidata o un patrón de control.",
                "An enabled local primary TTMS with identity/Rh confirmed for this acquisition and admissible automatic or confirmed manual point selection is required. A candidate or control reference alone is insufficient."));
        // spec is definitely assigned here, because the negated pattern match would have thrown
        // otherwise.
        spec.Validate();
    }

    internal static void Validate(PrimeTtmsReferenceArchive archive)
    {
        // CreatedUtc must carry a zero offset, so a local-time stamp fails even when it names the
        // same instant.
        if (archive.Schema != "pelbetor.prime.local-ttms-reference-archive.v1" || archive.Id == Guid.Empty ||
            archive.CreatedUtc == default || archive.CreatedUtc.Offset != TimeSpan.Zero || !IsHash(archive.StudyFingerprint) ||
            !archive.IdentityAndRhAcknowledged || string.IsNullOrWhiteSpace(archive.Actor) || archive.Actor.Length > 256 ||
            archive.Note.Trim().Length < 15 || archive.Note.Length > 4000 || archive.Context is null ||
            archive.OriginalSettings is null || archive.SourceSettings is null || archive.EffectiveSettings is null ||
            archive.PrimaryTtms is null || archive.Calibration is null)
            throw new InvalidDataException("Incomplete local TTMS archive or explicit acknowledgement.");
        archive.Context.Validate();
        RequirePrimary(archive.StudyFingerprint, archive.PrimaryTtms);
        archive.Calibration.Validate();

        var b = archive.SourceSettings; var r = archive.Calibration;
        // Exactly one reference must be applied in the source recipe, the calibration result and
        // the context labels, and it must hash equal to PrimaryTtms.
        if (!b.UseInternalReferences || b.ReferenceFactorTransfer is not null || b.ReferenceFreeDecision is not null ||
            b.References.Count != 1 || PrimeJson.Hash(b.References[0]) != PrimeJson.Hash(archive.PrimaryTtms) ||
            r.ReferenceFactorTransfer is not null || r.ReferenceFreeDecision is not null || r.References.Length != 1 ||
            archive.Context.ActiveLocalReferenceLabels.Length != 1 || archive.Context.ActiveLocalReferenceLabels[0] != archive.PrimaryTtms.Name)
            throw new InvalidDataException("The local reference archive must apply only its confirmed primary TTMS; other definitions remain unapplied provenance.");

        // Repeats the isolation done in Prepare so that any other change to SourceSettings shows
        // up as a hash mismatch.
        var iso = PrimeJson.Clone(archive.OriginalSettings);
        iso.UseInternalReferences = true;
        iso.References = [PrimeJson.Clone(archive.PrimaryTtms)];
        if (PrimeJson.Hash(b) != PrimeJson.Hash(iso)) throw new InvalidDataException("The source recipe changed beyond explicit primary-TTMS isolation.");
        var fit = r.References.Single();
        var e = fit.ExtractionEvidence ?? throw new InvalidDataException("Missing archived raw reference evidence.");
        ReferenceFactorTransfer.SelectedRows(e);

        var ef = archive.EffectiveSettings;
        // Copying the three viscosity fields from the effective settings into the source clone
        // must reproduce the effective settings. Any other difference fails.
        var resolved = PrimeJson.Clone(b);
        resolved.ViscosityAtAcquisitionPas = ef.ViscosityAtAcquisitionPas;
        resolved.ViscosityAtTargetPas = ef.ViscosityAtTargetPas;
        resolved.ViscosityEvidence = ef.ViscosityEvidence;
        if (PrimeJson.Hash(resolved) != PrimeJson.Hash(ef))
            throw new InvalidDataException("Effective calibration changed more than the production-resolved viscosity fields.");
        // With a model, acquisition viscosity is the model at the reference temperature when one
        // is set, otherwise at the mean acquisition temperature. Without a model, the stored value
        // is used.
        var viscosityAtAcquisitionPas = b.ViscosityModel is { } resolvedModel
            ? SolventViscosity.Get(resolvedModel).At(b.ViscosityReferenceTemperatureK ?? archive.Context.MeanTemperatureK)
            : b.ViscosityAtAcquisitionPas;
        // Target viscosity equals acquisition viscosity when a reference temperature is set. It is
        // the model at the target temperature when a model exists and correction is on, and the
        // stored target value when there is no model. With a model but no correction, it again
        // equals acquisition viscosity.
        var viscosityAtTargetPas = b.ViscosityReferenceTemperatureK is not null
            ? viscosityAtAcquisitionPas
            : b.ViscosityModel is { } model && b.CorrectTemperature
                ? SolventViscosity.Get(model).At(b.TargetTemperatureK)
                : b.ViscosityModel is null ? b.ViscosityAtTargetPas : viscosityAtAcquisitionPas;
        if (!Near(viscosityAtAcquisitionPas, ef.ViscosityAtAcquisitionPas) || !Near(viscosityAtTargetPas, ef.ViscosityAtTargetPas))
            throw new InvalidDataException("The effective medium does not reproduce the selected viscosity convention.");
        // Worked example: a target of 298.15 K over a mean of 300 K gives 0.99383. Under
        // Stokes-Einstein, viscosities of 0.001 and 0.0011 Pa·s multiply that by 0.90909, giving
        // 0.90348.
        var temp = b.CorrectTemperature ? b.TargetTemperatureK / archive.Context.MeanTemperatureK : 1;
        // Stokes-Einstein scales D with T/viscosity, so the viscosity ratio joins the temperature ratio.
        if (b.CorrectTemperature && b.TemperatureLaw == "stokes-einstein-viscosity")
            temp *= viscosityAtAcquisitionPas / viscosityAtTargetPas;
        // && binds tighter than ||, so an unknown temperature law is rejected only when correction
        // is on. The output temperature must be the target when correcting and the mean
        // acquisition temperature otherwise.
        if (b.CorrectTemperature && b.TemperatureLaw is not ("empirical-T-ratio" or "stokes-einstein-viscosity") ||
            !Near(temp, r.TemperatureFactor) || !Near(r.OutputTemperatureK, b.CorrectTemperature ? b.TargetTemperatureK : archive.Context.MeanTemperatureK))
            throw new InvalidDataException("The archive temperature correction changed or was applied more than once.");
        // Expected diffusion comes from the catalogue-checked radius, the mean acquisition
        // temperature and the effective acquisition viscosity.
        var expectedD = Calibration.ExpectedDiffusion(archive.PrimaryTtms.RadiusAngstrom!.Value, archive.Context.MeanTemperatureK, ef.ViscosityAtAcquisitionPas);
        // A null ViscosityReviewFingerprint passes; a non-null one must equal the study
        // fingerprint. The last test recomputes the content hash, so any edited field is caught.
        if (PrimeJson.Hash(e.Spec) != PrimeJson.Hash(archive.PrimaryTtms.Extraction) ||
            !e.Experiments.SequenceEqual(archive.Context.ExperimentNumbers) ||
            SharedReferenceAttenuation.InputHash(e.InputHashes) != SharedReferenceAttenuation.InputHash(archive.Context.InputHashes) ||
            !e.BSi.SequenceEqual(archive.Context.Acquisitions.Select(a => a.BSi)) || fit.Name != archive.PrimaryTtms.Name ||
            !Near(fit.ExpectedD, expectedD) || !Near(r.ReferenceFactor, fit.Factor) || !ef.ViscosityReviewed ||
            ef.ViscosityReviewFingerprint is not null && ef.ViscosityReviewFingerprint != archive.StudyFingerprint ||
            archive.ArchiveSha256 != ContentHash(archive))
            throw new InvalidDataException("The local TTMS archive changed its original inputs, selection, radius, temperature, medium, factor or content hash.");
    }

    /// <summary>
    /// Hashes every field except ArchiveSha256 itself, so the stored value can be checked against
    /// the rest.
    /// </summary>
    public static string ContentHash(PrimeTtmsReferenceArchive a) => PrimeJson.Hash(new
    {
        a.Schema, a.Id, a.CreatedUtc, a.StudyFingerprint, a.Context, a.OriginalSettings, a.SourceSettings,
        a.EffectiveSettings, a.PrimaryTtms, a.Calibration, a.Actor, a.Note, a.IdentityAndRhAcknowledged
    });

    public static async Task<ReferenceInputHash> SaveNewAsync(string path, PrimeTtmsReferenceArchive archive, CancellationToken ct = default)
    {
        // The full path is compared case-insensitively against DataRoot plus one separator after
        // trimming trailing slashes. A root of C:\Data thus blocks C:\Data\x but not C:\Data2\x.
        archive.Validate(); ct.ThrowIfCancellationRequested(); path = Path.GetFullPath(path);
        // Do not mutate a released original acquisition folder.
        if (path.StartsWith(archive.Context.DataRoot.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Store reference revisions outside the immutable original acquisition folder.");
        // The move below also refuses to overwrite, which covers a file that appears after this
        // check.
        if (File.Exists(path)) throw new IOException(L("El archivo ya existe. Elija un nombre nuevo; no se sustituye ninguna revisión.", "The archive already exists. Choose a new name; no revision is overwritten."));
        SharedReferenceAttenuation.VerifyInputs(archive.Context.InputHashes, ct);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix keeps the temporary file beside the target without colliding with
        // other writers.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(archive, PrimeJson.Options), ct);
            ct.ThrowIfCancellationRequested();
            // Reading back and validating the written JSON confirms that the serialized form
            // round-trips to a valid archive before it takes the final name.
            var parsed = JsonSerializer.Deserialize<PrimeTtmsReferenceArchive>(await File.ReadAllTextAsync(temporary, ct), PrimeJson.Options)
                ?? throw new InvalidDataException("Empty local archive.");
            parsed.Validate(); SharedReferenceAttenuation.VerifyInputs(archive.Context.InputHashes, ct); ct.ThrowIfCancellationRequested();
            // After a successful move the temporary file no longer exists, so the finally block
            // deletes it only when writing, checking or moving failed.
            File.Move(temporary, path, false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // The returned hash is taken from the final file, not from the serialized string.
        return new(path, TraceabilityService.ComputeFileSha256(path));
    }

    public static PrimeTtmsReferenceArchive Read(string path, CancellationToken ct = default)
    {
        // Hashing before and after parsing detects a file that changes while it is read and
        // validated.
        ct.ThrowIfCancellationRequested(); path = Path.GetFullPath(path); var h = TraceabilityService.ComputeFileSha256(path);
        var a = JsonSerializer.Deserialize<PrimeTtmsReferenceArchive>(File.ReadAllText(path), PrimeJson.Options)
            ?? throw new InvalidDataException("Empty local TTMS archive."); a.Validate(); SharedReferenceAttenuation.VerifyInputs(a.Context.InputHashes, ct);
        if (TraceabilityService.ComputeFileSha256(path) != h) throw new IOException("Local reference archive changed during read.");
        return a;
    }

    public static ReferenceFactorTransferSource Source(string path, string actor, CancellationToken ct = default)
    {
        // Scientific: the immutable path and hash bind the transferred factor to this exact archived artifact.
        path = Path.GetFullPath(path);
        // h is taken before Read, and the same h is used for the revision id, the artifact link
        // and the closing recheck, so the source stays tied to the bytes first hashed.
        var h = TraceabilityService.ComputeFileSha256(path);
        var a = Read(path, ct);
        var fit = a.Calibration.References.Single();
        var ev = fit.ExtractionEvidence!;
        var s = ReferenceFactorTransfer.CaptureSource(a.Context, ev, new ReferenceFactorSourceRequest
        {
            Label = "TTMS", RadiusAngstrom = a.PrimaryTtms.RadiusAngstrom!.Value, ExpectedD = fit.ExpectedD, ReferenceFactor = a.Calibration.ReferenceFactor,
            ReferenceCI95 = 1.96 * a.Calibration.ReferenceFactor * ev.DStandardError / ev.MeasuredD,
            ViscosityPaS = a.EffectiveSettings.ViscosityAtAcquisitionPas, IdentityEvidence = a.PrimaryTtms.Evidence,
            SourceRevisionId = PrimeReferenceFactorTransfers.ArtifactRevisionId(h), SourceRevisionKind = "artifact-derived",
            SourceArtifact = new(path, h), Actor = actor
        }, true, ct);
        SharedReferenceAttenuation.VerifyInputs([new(path, h)], ct);
        return s;
    }

    public static void ValidateLinks(IEnumerable<ReferenceInputHash>? links)
    {
        // A null collection is accepted as no links, but a null entry inside it is rejected.
        if (links is null) return;
        foreach (var link in links)
            if (link is null || !Path.IsPathFullyQualified(link.Path) || !IsHash(link.Sha256))
                throw new InvalidDataException("Reference-source archive link is incomplete.");
    }

    /// <summary>
    /// Each link's file is hashed before and after its source is captured, so a file that changes
    /// during capture throws. Null links give an empty array.
    /// </summary>
    internal static ReferenceFactorTransferSource[] LinkedSources(IEnumerable<ReferenceInputHash>? links, string ? actor, CancellationToken ct)
    {
        ValidateLinks(links);
        var result = new List<ReferenceFactorTransferSource>();
        foreach (var link in links ?? [])
        {
            SharedReferenceAttenuation.VerifyInputs([link], ct);
            var source = Source(link.Path, actor!, ct);
            SharedReferenceAttenuation.VerifyInputs([link], ct);
            result.Add(source);
        }
        return result.ToArray();
    }
}
