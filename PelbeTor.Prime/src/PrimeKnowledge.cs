/*
 * Matches PRIME/IPLU captures against a shared catalogue of documented spectral regions and
 * returns possible matches, never identifications. Scan picks one spectrum of the study and passes
 * it, with that acquisition's metadata, to the shared region engine. AtPeak and Band turn matches
 * into PrimeCandidate records through Candidate, which resolves the cited source and picks Spanish
 * or English text from UiText.Language. Band filters the catalogue by the first row's nucleus and
 * solvent, then counts how many windows of each region group pair with distinct peaks of one
 * projection band. Describe renders any candidate list as user text.
 */
using PelbeTor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelbeTor.Prime;

/// <summary>Una posibilidad documental contrastable, nunca una identificación afirmada.</summary>
public sealed record PrimeCandidate(
    string Title, string Category, string Evidence, string Check, string Source, string Url,
    int MatchedWindows, int DocumentedWindows);

/// <summary>Adaptador de solo lectura al motor común de bandas regionales de Nexus/Prisma.</summary>
public static class PrimeKnowledge
{
    /// <summary>
    /// Reads StructuralRegions.Corpus on every access, and an unloaded catalogue becomes an
    /// InvalidDataException carrying LoadError, so Candidate and Band fail the same way.
    /// </summary>
    public static RegionCorpus Corpus =>
        StructuralRegions.Corpus ?? throw new InvalidDataException("Catálogo no disponible: " + StructuralRegions.LoadError);

    /// <summary>Análisis integrado de una captura PRIME/IPLU. Sin cita, pregunta ni login.</summary>
    public static RegionScan Scan(PrimeStudy study, bool includeLaboratory = true)
    {
        study.Validate(false);
        // Uses the acquisition with the smallest BSi value, taking the first one on ties: BSi {3,
        // 1, 1} gives index 1. An empty BSi falls back to index 0, which still needs Rows and
        // Spectra to have an entry there.
        int anchor = study.BSi.Length is 0 ? 0 : Array.IndexOf(study.BSi, study.BSi.Min());
        AcquisitionRow row = study.Rows[anchor];
        // The same row supplies both the intensities and the experiment metadata, so the scanned
        // spectrum and its nucleus and solvent labels describe one acquisition.
        return StructuralRegions.Scan(
            new SpectrumData
            {
                ExperimentNumber = row.Experiment,
                Ppm = study.Ppm,
                Intensity = study.Spectra[anchor],
                SourcePath = study.Root
            },
            new NumericExperimentInfo
            {
                Number = row.Experiment,
                ObservedNucleus = row.Nucleus,
                Solvent = row.Solvent,
                TemperatureK = row.TemperatureK,
                Title = row.Title
            },
            study.Fingerprint,
            includeLaboratory);
    }

    /// <summary>Matches documentales exactamente en un pico, sin repetir bandas solapadas.</summary>
    public static PrimeCandidate[] AtPeak(RegionScan scan, double ppm) =>
        SpectralAssignmentAdvice.Matches(scan, ppm)
            .GroupBy(m => m.Region.Group).Select(g => g.First()).Take(12)
            .Select(m => Candidate(m.Region, m.CompanionWindows, m.TotalWindows)).ToArray();

    private static PrimeCandidate Candidate(StructuralRegion r, int windows, int total)
    {
        // A region whose SourceId is not in Corpus.Sources still yields a candidate, with the raw
        // id as source text and an empty Url.
        RegionSource? source = Corpus.Sources.FirstOrDefault(s => s.Id == r.SourceId);
        string sourceText = source is null ? r.SourceId : $"{source.Title} ({source.Year}) · {source.Doi} · {r.SourceLocator}";
        // Any language other than "es" gets the English evidence and check texts.
        return new PrimeCandidate(r.Title(UiText.Language), r.Family,
            UiText.Language == "es" ? r.EvidenceEs : r.EvidenceEn,
            UiText.Language == "es" ? r.CheckEs : r.CheckEn,
            sourceText, source?.Url ?? "", windows, total);
    }

    /// <summary>Comparte el filtro documental y el del mapa, sin limitarse al pico de máxima señal.</summary>
    public static PrimeCandidate[] Band(PrimeStudy study, PrimeMap map, int index, double? crossPpm = null)
    {
        // The map is validated against this study before its projection is read.
        map.ValidateArchive(study);
        // A missing projection or an index past the end gives null, so the method returns an empty
        // array instead of throwing.
        DosyProjectionBand? band = map.Projection?.Bands.ElementAtOrDefault(index);
        if (band is null) return Array.Empty<PrimeCandidate>();
        // Nucleus and solvent come from the first row only, and catalogue regions pass through the
        // same key normalisation before the comparison.
        string nucleus = StructuralRegions.NucleusKey(study.Rows[0].Nucleus);
        string solvent = StructuralRegions.SolventKey(study.Rows[0].Solvent);
        var ret = new List<PrimeCandidate>();
        foreach (IGrouping<string, StructuralRegion> group in Corpus.Regions
            .Where(r => r.RuntimeCandidate && !r.SourceConflict &&
                StructuralRegions.NucleusKey(r.Nucleus) == nucleus &&
                StructuralRegions.SolventKey(r.Solvent) == solvent)
            .GroupBy(r => r.Group))
        {
            StructuralRegion[] bands = group.ToArray();
            // A group counts when at least one of its regions, widened by its search padding,
            // contains any peak of the band. The first such region supplies the candidate's text.
            StructuralRegion[] compatible = bands.Where(r => band.Peaks.Any(p => Inside(r, p.Ppm))).ToArray();
            if (compatible.Length is 0) continue;
            // When crossPpm is given, the group must also have a compatible region that contains
            // that shift.
            if (crossPpm is { } cross && !compatible.Any(r => Inside(r, cross))) continue;
            // Cuenta ventanas DISTINTAS: varias bandas pueden asignarse al mismo pico y
            // el mejor emparejamiento completo no siempre reparte picos siguiendo su
            // orden textual regional.
            var assigned = new Dictionary<int, int>();
            // Runs an augmenting-path search: the region tries each peak inside it that has not
            // been visited in this search. It takes a free peak, or takes an occupied peak only if
            // the current holder can move to another one. The seen set stops a peak being visited
            // twice, which bounds the recursion.
            bool Assign(int region, HashSet<int> seen)
            {
                for (int peak = 0; peak < band.Peaks.Length; peak++)
                {
                    if (!Inside(bands[region], band.Peaks[peak].Ppm) || !seen.Add(peak)) continue;
                    if (!assigned.TryGetValue(peak, out int oldRegion) || Assign(oldRegion, seen))
                    { assigned[peak] = region; return true; }
                }
                return false;
            }
            // Each region gets one fresh search, so matched is the largest number of regions
            // paired with distinct peaks. Example: A spans 1–2, B spans 1.5–1.6, and the peaks are
            // 1.5 and 1.8. A takes 1.5, then B finds it taken and moves A to 1.8, giving 2.
            int matched = Enumerable.Range(0, bands.Length).Count(i => Assign(i, new HashSet<int>()));
            // The total is bands.Length, which includes regions that matched no peak, so a
            // candidate can show 1/3.
            ret.Add(Candidate(compatible[0], matched, bands.Length));
        }
        // Ranks by matched windows, highest first, breaks ties by title, and keeps at most 12.
        return ret.OrderByDescending(c => c.MatchedWindows).ThenBy(c => c.Title).Take(12).ToArray();
    }

    /// <summary>Comparte región y margen con el criterio documental del runtime científico.</summary>
    internal static bool Inside(StructuralRegion r, double ppm) =>
        ppm >= r.MinPpm - r.SearchPaddingPpm && ppm <= r.MaxPpm + r.SearchPaddingPpm;

    /// <summary>
    /// Empty input returns a single disclaimer. Otherwise a header comes first, then one block per
    /// candidate separated by blank lines, giving title, category, matched/total windows, evidence,
    /// check, source and URL.
    /// </summary>
    public static string Describe(IEnumerable<PrimeCandidate> candidates)
    {
        PrimeCandidate[] all = candidates.ToArray();
        if (all.Length == 0) return UiText.T("Sin coincidencia documentada en este catálogo para núcleo, disolvente y selección. Esto no descarta una especie; el catálogo no cubre toda la química.");
        return UiText.T("Posibilidades documentales, NO identificación ni probabilidades. El catálogo heredado incluye fragmentos de polímeros/resinas e impurezas; no presupone que la muestra sea una resina.\n\n") +
            string.Join("\n\n", all.Select(c => UiText.F($"{c.Title} · {c.Category} · {c.MatchedWindows}/{c.DocumentedWindows} ventanas compatibles\n{c.Evidence}\nComprobar: {c.Check}\n{c.Source}\n{c.Url}")));
    }
}

public sealed record QualityFinding(string Level, string Subject, string Evidence, string Action);
