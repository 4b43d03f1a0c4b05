using PelbeTor.Core;
using PelbeTor.Prime;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class ContractTests
{
    static PrimeBatchDocument Plan(string experiments = "10:25") => PrimeBatchDocuments.Create("lote",
        [new PrimeBatchRequest(Path.Combine(Path.GetTempPath(), "rampa"), 1, 1, new PrimeBatchItem { Experiments = experiments })]);

    [Fact]
    public void DefaultOptionsAreValidAndSurviveTheArchiveContract()
    {
        var options = new PrimeMapOptions();
        options.Validate();
        var copy = PrimeJson.Clone(options);
        copy.Validate();
        // A JSON round trip must not change the options hash.
        Assert.Equal(PrimeJson.Hash(options), PrimeJson.Hash(copy));
        var settings = PrimeJson.Clone(new AnalysisSettings());
        // Default AnalysisSettings must hash equal to the analysis defaults.
        Assert.Equal(PrimeJson.Hash(DistributionAnalysis.Defaults()), PrimeJson.Hash(settings));
    }

    [Fact]
    public async Task BatchDocumentIsValidatedOnSaveAndOpen()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".prime-batch.json");
        try
        {
            var document = Plan();
            await PrimeBatchDocuments.SaveAsync(path, document);
            var opened = await PrimeBatchDocuments.OpenAsync(path);
            Assert.Equal(document.Id, opened.Id);
            Assert.Equal(Enumerable.Range(10, 16), PrimeBatchDocuments.ParseExperiments(opened.Entries[0].Experiments));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void BatchValidationRefusesBrokenDocuments()
    {
        var repeated = Plan(); repeated.Entries.Add(PrimeJson.Clone(repeated.Entries[0]));
        var unknownState = Plan(); unknownState.Entries[0].State = "done";
        var relativeRoot = Plan(); relativeRoot.Entries[0].Root = "rampa";
        var badSelection = Plan(); badSelection.SelectedEntryId = Guid.NewGuid().ToString("N");
        var badSchema = Plan(); badSchema.Schema = "v0";
        foreach (var document in new[] { repeated, unknownState, relativeRoot, badSelection, badSchema })
            Assert.Throws<InvalidDataException>(() => PrimeBatchDocuments.Validate(document));
        // A descending range fails when the plan is built, before any validation.
        Assert.ThrowsAny<Exception>(() => Plan("25:10"));
    }
}
