/*
 * Creates and validates reference regions by hand. FromCatalogue builds an unreviewed draft from a
 * catalogue entry, with expected D left at zero. Review works on a clone of a draft: it checks the
 * name and window, then derives expected D from the radius and reviewed viscosity or validates a
 * manually entered D. When the region is marked reviewed, it also requires evidence and binds the
 * result to the study fingerprint and an extraction hash.
 */
using PelbeTor.Core;
namespace PelbeTor.Prime;
public static class ReferenceEditing
{
    public static ReferenceRegion FromCatalogue(
        PrimeStudy study,
        string id,
        double? selected,
        double width)
    {
        // Single throws when the id is absent or appears more than once.
        var definition = InternalReferenceCatalogue.All
            .Single(x => x.Id == id);
        // Every row must be 1H and use a solvent that the entry lists.
        if (study.Rows.Any(r => r.Nucleus != "1H" ||
            !definition.Solvents.Contains(InternalReferenceCatalogue.NormalizeSolvent(r.Solvent))))
            throw new InvalidOperationException(
                "El patrón no está documentado para el núcleo/disolvente de esta adquisición. Use una definición manual con evidencia de estas condiciones.");
        // A null selection falls back to the first catalogued shift. Expected D stays zero until
        // Review computes it.
        return new()
        {
            Name = definition.DisplayName,
            Ppm = selected ?? definition.ShiftsPpm[0],
            HalfWidthPpm = width,
            RadiusAngstrom = definition.RadiusAngstrom,
            ExpectedDAtAcquisition = 0,
            CatalogueId = id,
            Reviewed = false,
            Evidence = definition.EvidenceEs + "\n" + definition.ConditionsEs + "\n" +
                string.Join("\n", definition.Sources)
        };
    }
    public static ReferenceRegion Review(
        PrimeStudy study,
        ReferenceRegion draft,
        CalibrationSettings settings)
    {
        // All changes apply to the clone, so the caller's draft is left untouched.
        var region = PrimeJson.Clone(draft);
        region.Extraction?.Validate();
        // Checking the sum catches NaN or infinity in either value. The centre must lie between
        // the last and first axis points, which assumes a descending ppm axis.
        if (string.IsNullOrWhiteSpace(region.Name) ||
            !double.IsFinite(region.Ppm + region.HalfWidthPpm) ||
            region.HalfWidthPpm <= 0 ||
            region.Ppm < study.Ppm[^1] || region.Ppm > study.Ppm[0])
            throw new ArgumentException(
                "Revise nombre, centro dentro del espectro y semianchura positiva.");
        // A reviewed manual selection made on a different acquisition is rejected rather than
        // reassigned.
        if (region.Reviewed && region.Extraction?.ManualSelection is not null
            && region.SourceFingerprint != study.Fingerprint)
        {
            throw new InvalidOperationException(UiText.Language == "es"
                ? "La selección manual no está vinculada a esta adquisición. Revise y confirme los puntos originales de esta rampa antes de confirmar identidad/Rh; no se reasigna la máscara de otra rampa."
                : "The manual selection is not bound to this acquisition. Review and confirm this ramp's original points before confirming identity/Rh; another ramp's mask is not rebound.");
        }
        // With a radius, expected D is derived here. Without one, the entered D must be finite and
        // non-negative, and strictly positive when reviewed.
        if (region.RadiusAngstrom is { } radius)
        {
            if (!double.IsFinite(radius) || radius <= 0)
                throw new ArgumentException("Rh debe ser positivo y finito, en Å.");
            // Unlike in Scan, viscosity resolution errors propagate to the caller here.
            var active = SolventViscosity.Resolve(study, settings);
            var reviewed = active.ViscosityReviewed &&
                active.ViscosityEvidence.Trim().Length >= 10 &&
                double.IsFinite(active.ViscosityAtAcquisitionPas) &&
                active.ViscosityAtAcquisitionPas > 0;
            if (region.Reviewed && !reviewed)
                throw new InvalidOperationException(
                    "Para confirmar un patrón por Rh, revise antes η en Preparar DOSY / ZenteTix → Medio / temperatura. Puede guardar la definición sin confirmar.");
            // If viscosity is not reviewed, expected D is reset to zero, so the region can only be
            // saved unconfirmed.
            region.ExpectedDAtAcquisition = reviewed
                ? Calibration.ExpectedDiffusion(radius, study.TemperatureK,
                    active.ViscosityAtAcquisitionPas)
                : 0;
        }
        else if (!double.IsFinite(region.ExpectedDAtAcquisition) ||
            region.ExpectedDAtAcquisition < 0 ||
            region.Reviewed && region.ExpectedDAtAcquisition <= 0)
            throw new ArgumentException(
                "Sin Rh documentado, introduzca una D esperada positiva a la temperatura adquirida antes de confirmar.");
        if (region.Reviewed)
        {
            // At least 10 characters of evidence after trimming.
            if (region.Evidence.Trim().Length < 10)
                throw new ArgumentException(
                    "Documente fuente y condiciones del patrón antes de confirmar.");
            // The fingerprint and extraction hash are set only on confirmation. A plain save
            // leaves the previous values in the clone.
            region.SourceFingerprint = study.Fingerprint;
            region.ExtractionReviewSha256 = region.Extraction is null
                ? null : ScientificReliability.Hash(region.Extraction);
        }
        return region;
    }
}
