/*
 * Checks the built-in knowledge corpus and a peak scan of the demo study. The corpus must carry a
 * SHA-256, and every region must cite one of its sources. The scan reports the nucleus, solvent
 * and peaks, and AtPeak returns the catalogue groups at a given shift. A second test checks that
 * solvent keys share the normaliser of the internal reference catalogue.
 */
using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class KnowledgeTests
{
    [Fact]
    public void ScanOfTheDemoListsTheGroupsOfAPeakAndNoneOutsideTheCatalogue()
    {
        var corpus = PrimeKnowledge.Corpus;
        Assert.Matches("^[0-9A-F]{64}$", corpus.Sha256);
        Assert.All(corpus.Regions, r => Assert.Contains(corpus.Sources, s => s.Id == r.SourceId));
        var scan = PrimeKnowledge.Scan(PrimeImport.Demo());
        Assert.Equal(("1H", "CDCl3"), (scan.Nucleus, scan.Solvent));
        Assert.Contains(scan.PeakPpm, p => Math.Abs(p - 0.08) < 0.01);
        var atPeak = PrimeKnowledge.AtPeak(scan, 0.08);
        // The title may be in Spanish or English because the language setting is shared.
        Assert.Contains(atPeak, c => c.Title == "Grasa de silicona (PDMS)" || c.Title == "Silicone grease (PDMS)");
        Assert.DoesNotContain(atPeak, c => c.Title.Contains("TMS"));
        // Nothing in the demo scan is catalogued at 8.8 ppm, so the list is empty.
        Assert.Empty(PrimeKnowledge.AtPeak(scan, 8.8));
        // Describe still yields text for an empty list.
        Assert.NotEmpty(PrimeKnowledge.Describe([]));
        // With includeLaboratory false, no region of the laboratory family is returned.
        var lab = PrimeKnowledge.Scan(PrimeImport.Demo(), includeLaboratory: false);
        Assert.DoesNotContain(lab.Regions, r => r.Family == "laboratory");
    }

    [Fact]
    public void SolventKeySharesTheReferenceNormaliserAndKeepsDeuterationAndUnknownsApart()
    {
        // Case and surrounding spaces do not matter, but CDCl3 and CHCl3 stay apart, "DMSO-d6" and
        // "dmso d6" share a key, and two unknown solvents keep distinct keys.
        Assert.Equal(StructuralRegions.SolventKey("cdcl3"), StructuralRegions.SolventKey(" CDCl3 "));
        Assert.NotEqual(StructuralRegions.SolventKey("CDCl3"), StructuralRegions.SolventKey("CHCl3"));
        Assert.Equal(InternalReferenceCatalogue.NormalizeSolvent("DMSO-d6"), StructuralRegions.SolventKey("dmso d6"));
        Assert.NotEqual(StructuralRegions.SolventKey("ionic liquid A"), StructuralRegions.SolventKey("ionic liquid B"));
    }
}
