/*
 * Finds internal-reference peaks in a single-solvent 1H study, then turns a chosen one into a
 * reviewed region. Scan takes the catalogue entries listed for the study's solvent. It looks for
 * strong local maxima near each catalogued shift in one spectrum, sizes a window from the peak's
 * half-height width, and fits diffusion where the acquisition allows it. It also computes an
 * expected D when a catalogue radius and reviewed viscosity exist. Confirm calls Scan again and
 * requires a candidate with the same id and exactly the same ppm, so it depends on Scan being
 * deterministic for unchanged inputs.
 */
using PelbeTor.Core;

namespace PelbeTor.Prime;

public static class ReferenceDiscovery
{
    public static ReferenceCandidate[] Scan(
        PrimeStudy study,
        CalibrationSettings settings,
        CancellationToken ct = default)
    {
        study.Validate();
        // Any non-1H row makes the scan return an empty array rather than throw.
        if (study.Rows.Any(r => r.Nucleus != "1H")) return [];
        var solvents = study.Rows.Select(r => InternalReferenceCatalogue.NormalizeSolvent(r.Solvent))
            .Distinct()
            .ToArray();
        // Rows with mixed solvents, or a solvent that normalizes to an empty string, give no
        // candidates.
        if (solvents.Length != 1 || solvents[0].Length == 0) return [];
        var references = InternalReferenceCatalogue.All
            .Where(r => r.Solvents.Contains(solvents[0])).ToArray();
        // When BSi has one value per row, the spectrum at the smallest b is used, taking the first
        // one on ties. Otherwise the first spectrum is used.
        var gradient = study.BSi.Length == study.Rows.Length ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
        var spectrum = study.Spectra[gradient];
        var noise = Signals.Noise(spectrum);
        var baseline = Signals.Median(spectrum);
        // Point spacing from the first two axis points. It serves as the duplicate tolerance and
        // as the minimum-width unit.
        var step = study.Ppm[0] - study.Ppm[1];
        var activeMedium = (CalibrationSettings?)null;
        // Viscosity failures are swallowed, so activeMedium stays null and no candidate gets an
        // expected D.
        try { activeMedium = SolventViscosity.Resolve(study, settings); }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
        var results = new List<ReferenceCandidate>();
        foreach (var reference in references)
        {
            foreach (var center in reference.ShiftsPpm)
            {
                ct.ThrowIfCancellationRequested();
                // A peak must lie within the search radius and be a local maximum. It must rise
                // strictly from the left and be at least as high as the right neighbour, so a
                // plateau counts once, at its left end. Its SNR must be at least 8: for example,
                // with baseline 10 and noise 2, a peak of 26 passes. The two endpoints are never
                // considered, and only the three tallest peaks are kept.
                var peaks = Enumerable.Range(1, spectrum.Length - 2).Where(i =>
                    Math.Abs(study.Ppm[i] - center) <= reference.SearchRadiusPpm &&
                    spectrum[i] > spectrum[i - 1] && spectrum[i] >= spectrum[i + 1] &&
                    (spectrum[i] - baseline) / noise >= 8)
                    .OrderByDescending(i => spectrum[i]).Take(3).ToArray();
                foreach (var peakIndex in peaks)
                {
                    // Catalogue entries with several shifts can have overlapping search windows.
                    // This skips a peak already recorded for the same entry within one point.
                    if (results.Any(r => r.CatalogueId == reference.Id && Math.Abs(r.Ppm - study.Ppm[peakIndex]) < step))
                        continue;
                    // Half height measured above the median baseline.
                    var threshold = baseline + (spectrum[peakIndex] - baseline) / 2;
                    // Walks outward until the signal drops to the threshold or reaches the array
                    // edge.
                    var left = peakIndex; while (left > 0 && spectrum[left] > threshold) left--;
                    var right = peakIndex; while (right < spectrum.Length - 1 && spectrum[right] > threshold) right++;
                    // The window is 1.5 times the half-height span, capped at 0.12 ppm and floored
                    // at two points. With a step of 0.001, a span of 0.004 gives 0.006, a span of
                    // 0.1 gives 0.15, capped to 0.12, and a span of 0 gives 0.002.
                    var width = Math.Max(step * 2, Math.Min(0.12, Math.Abs(study.Ppm[left] - study.Ppm[right]) * 1.5));
                    // Rejects a peak whose window would overlap a region already accepted for the
                    // same entry.
                    if (results.Any(r => r.CatalogueId == reference.Id && Math.Abs(r.Ppm - study.Ppm[peakIndex]) < r.HalfWidth + width))
                        continue;
                    double? measuredD = null, r2 = null, expected = null;
                    var quality = "Candidata: confirmar identidad";
                    // A fit is attempted only with one b per row, at least six distinct b values,
                    // and a conventional DOSY acquisition. Otherwise the quality text says why.
                    if (study.BSi.Length == study.Rows.Length &&
                        study.BSi.Distinct().Count() >= 6 &&
                        study.Kind == AcquisitionKind.ConventionalDosy)
                    {
                        try
                        {
                            // The fit uses default calibration settings, not the caller's
                            // settings.
                            var fit = Signals.Fit(study, study.Ppm[peakIndex], width, new CalibrationSettings());
                            measuredD = fit.MeasuredD; r2 = fit.R2;
                            // Flags a poor fit when R² is below 0.98 or the relative standard
                            // error exceeds 20%. For example, D = 1e-9 with SE 3e-10 gives 0.3 and
                            // is flagged.
                            if (fit.R2 < 0.98 || fit.DStandardError / fit.MeasuredD > 0.2)
                                quality = "Ajuste insuficiente: revisar atenuación";
                        }
                        catch (InvalidOperationException ex) { quality = ex.Message; }
                        catch (ArgumentException ex) { quality = ex.Message; }
                        catch (InvalidDataException ex) { quality = ex.Message; }
                    }
                    else quality = "Sin ajuste: requiere ≥6 b distintos y reconstrucción compatible";
                    // Expected D needs both a catalogue radius and a medium whose viscosity was
                    // marked reviewed.
                    if (reference.RadiusAngstrom is { } radius && activeMedium?.ViscosityReviewed == true)
                        expected = Calibration.ExpectedDiffusion(radius, study.TemperatureK,
                            activeMedium.ViscosityAtAcquisitionPas);
                    results.Add(new ReferenceCandidate(
                        reference.Id, reference.DisplayName, study.Ppm[peakIndex], width,
                        (spectrum[peakIndex] - baseline) / noise, measuredD, r2,
                        reference.RadiusAngstrom, expected, quality,
                        reference.Identity + ". " + reference.EvidenceEs + ". " +
                            reference.ConditionsEs + " " + string.Join("; ", reference.Sources)));
                }
            }
        }
        // Entries with id "ttms-lab" come first, and the rest are ordered by descending SNR.
        return results.OrderBy(c => c.CatalogueId == "ttms-lab" ? 0 : 1)
            .ThenByDescending(c => c.Snr).ToArray();
    }

    /// <summary>
    /// Convenience overload with no extraction specification.
    /// </summary>
    public static ReferenceRegion Confirm(
        PrimeStudy study,
        ReferenceCandidate candidate,
        CalibrationSettings settings,
        bool identityConfirmed) =>
        Confirm(study, candidate, settings, identityConfirmed, null);

    public static ReferenceRegion Confirm(
        PrimeStudy study,
        ReferenceCandidate candidate,
        CalibrationSettings settings,
        bool identityConfirmed,
        ReferenceExtractionSpec? extraction)
    {
        // The user must confirm which compound was added, because the check below matches only by
        // id and ppm.
        if (!identityConfirmed)
            throw new InvalidOperationException(
                "Confirme qué patrón se añadió realmente; TTMS, TMS y siliconas pueden coincidir en ppm.");
        // Revalidate against fresh data immediately before writing.
        var current = Scan(study, settings).SingleOrDefault(c =>
            c.CatalogueId == candidate.CatalogueId && c.Ppm == candidate.Ppm);
        // The match uses exact double equality on ppm. Any change in data or settings that moves
        // or removes the peak makes confirmation fail.
        if (current is null)
            throw new InvalidOperationException("La candidata cambió. Revise antes de usarla.");
        // With a point or manual selection, the extraction must match the rescanned centre exactly
        // and the half-width within 1e-12. RawReferenceExtraction.Fit then runs in place of the
        // FitAccepted check.
        if (extraction?.PointSelection is not null
            || extraction?.ManualSelection is not null)
        {
            extraction.Validate();
            if (extraction.CenterPpm != current.Ppm
                || Math.Abs(extraction.HalfWidthPpm - current.HalfWidth) > 1e-12)
                throw new InvalidOperationException(
                    "The requested extraction differs from this candidate's fixed reviewed region.");
            RawReferenceExtraction.Fit(study, extraction);
        }
        else if (!current.FitAccepted)
        {
            throw new InvalidOperationException(
                "La candidata no supera el ajuste local. Revise antes de usarla.");
        }
        // A radius is required on this path. Without one, the expected D must be entered through
        // the editing flow.
        if (current.Radius is null)
            throw new InvalidOperationException(
                "Este patrón no tiene Rh documentado en el catálogo. Use Gestionar varios para introducir su D esperada o Rh con fuente y condiciones.");
        // `is not > 0` rejects both a null and a non-positive expected D.
        if (current.ExpectedD is not > 0)
            throw new InvalidOperationException(
                "El Rh sí está disponible; falta aceptar η. Use «Confirmar patrón y usar η a Tref» en esta pestaña, o revise Medio / temperatura para usar viscosidad manual o η(T) variable.");
        // Values come from the rescanned candidate, not the caller's copy. The region is bound to
        // the study fingerprint, and an extraction hash is stored only when an extraction was
        // supplied.
        return new ReferenceRegion
        {
            Name = current.Name,
            Ppm = current.Ppm,
            HalfWidthPpm = current.HalfWidth,
            ExpectedDAtAcquisition = current.ExpectedD!.Value,
            RadiusAngstrom = current.Radius,
            CatalogueId = current.CatalogueId,
            SourceFingerprint = study.Fingerprint,
            Reviewed = true,
            Evidence = current.Evidence,
            Extraction = extraction,
            ExtractionReviewSha256 = extraction is null
                ? null
                : ScientificReliability.Hash(extraction)
        };
    }
}
