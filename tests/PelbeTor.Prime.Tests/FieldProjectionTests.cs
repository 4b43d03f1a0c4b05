/*
 * Tests of the model view of a DOSY map: a Gaussian field of atoms fitted to the ppm × D weights,
 * and a projection grouping the D or mass axis into bands. One fixture is a hand-built two-spot
 * map. The other is a two-species Bruker ramp imported and mapped with the field off, so
 * RebuildView and RefreshProjection start from the original view. The tests cover protocol and
 * model-order choice and the refusal of invalid options or stale fields by Validate. They also
 * cover how reviews and response scenarios bind to a projection by hash, and the row counts of the
 * exported CSV files.
 */
using PelbeTor.Core;
using Xunit;

namespace PelbeTor.Prime.Tests;

public sealed class FieldProjectionTests
{
    /// <summary>A ppm × D map with two Gaussian spots: (2 ppm, D 0.3) and (7 ppm, D 2), weights per bin as a solver stores them.</summary>
    static DosyMapResult TwoSpecies(int rows = 200, int n = 64)
    {
        // 200 ppm rows centred from 9.975 down to 0.025, and 64 D values log-spaced from 0.05 to
        // 5.
        double[] ppm = [.. Enumerable.Range(0, rows).Select(r => 10 - 10.0 * (r + .5) / rows)];
        double[] d = [.. Enumerable.Range(0, n).Select(k => .05 * Math.Pow(100, k / (n - 1.0)))];
        double[] w = DosyGaussianField.LogWidths(d);
        (double Ppm, double D, double A)[] spots = [(2, .3, 1), (7, 2, .6)];
        var weights = new double[rows * n];
        for (int r = 0; r < rows; r++) for (int k = 0; k < n; k++)
            weights[r * n + k] = w[k] * spots.Sum(s => s.A * Math.Exp(-.5 * Math.Pow((ppm[r] - s.Ppm) / .04, 2) - .5 * Math.Pow(Math.Log10(d[k] / s.D) / .06, 2)));
        return new DosyMapResult { Ppm = ppm, WidthPpm = [.. ppm.Select(_ => 10.0 / rows)], MeasuredD = d, Weights = weights, Excluded = new bool[rows], BValuesSi = [0, 1e9], Spectra = [new double[rows], new double[rows]] };
    }

    /// <summary>The two-species ramp of MapTests (1.3 ppm, D 1.2; 3.4 ppm, D 3.5 ×10⁻⁹ m²/s) written, imported and mapped in the original view.</summary>
    static (PrimeStudy, PrimeMap) Calculated()
    {
        string root = BrukerRamp.Write(BrukerRamp.TempRoot(), peaks: [new(1.3, 1.2, 1, .03), new(3.4, 3.5, .8, .03)], si: 512, noise: 2e-4);
        var study = PrimeImport.Bruker(root, "10:25", 1, 1, null, CancellationToken.None);
        var o = new PrimeMapOptions { ModelField = false };
        // The 0.9–3.8 ppm window holds both signals, binned four spectral points at a time.
        o.Solver.MinimumPpm = .9; o.Solver.MaximumPpm = 3.8; o.Solver.SpectralBinPoints = 4; o.Solver.Bins = 32;
        return (study, MapPipeline.Calculate(study, o, null, CancellationToken.None));
    }

    [Fact]
    public void RebuildView_to_the_model_gives_two_atoms_and_two_bands_at_the_two_signals()
    {
        var (study, map) = Calculated();
        // With ModelField off the map starts original with no field, and the RebuildView call
        // below produces one.
        Assert.Equal(("original", null), (map.Representation, map.Field));
        map.RebuildView(study, map.Options.Mass, true, new Progress<string>(), CancellationToken.None);
        map.Validate(study);
        var atoms = map.Field!.Components.OrderBy(c => c.Ppm).ToArray();
        Assert.Equal(2, atoms.Length);
        Assert.Equal([1.3, 3.4], atoms.Select(a => Math.Round(a.Ppm, 1)));
        // Atom centres are stored as log10 D, so 10^LogCenter must recover 1.2 and 3.5.
        Assert.Equal([1.2, 3.5], atoms.Select(a => Math.Round(Math.Pow(10, a.LogCenter), 1)));
        var p = map.Projection!;
        Assert.Equal(DosyProjectionModel.LateralModesProtocol, p.Protocol);    // DOSY axis: the ppm-block default becomes lateral modes
        Assert.True(p.IsCurrent && p.SupportAudit!.OperatorMatches(map.Raw));
        Assert.Equal([1.2, 3.5], p.Bands.Select(b => Math.Round(b.Center, 1)));
        Assert.Equal([1.3, 3.4], p.Bands.Select(b => Math.Round(b.Peaks.Single().Ppm, 1)));
        // The band area fractions and the unassigned fraction must sum to 1.
        Assert.Equal(1, p.Bands.Sum(b => b.AreaFraction) + p.UnassignedAreaFraction, 9);
        var moments = DistributionAnalysis.BandMoments(map, 1);
        Assert.Equal(p.Bands[1].Center, moments.Peak); Assert.InRange(moments.Mean, 3.2, 3.8);
        // The display shows the field on the atoms' rows and keeps the original signal elsewhere.
        var display = map.Display; int n = map.Axis.Length, far = Array.FindIndex(map.Raw.Ppm, x => x > 2.3 && x < 2.5);
        Assert.Equal(map.Raw.Weights[far * n + 10] / DosyGaussianField.LogWidths(map.Axis)[10], display.Density[far * n + 10]);
    }

    [Fact]
    public void RefreshProjection_on_a_clone_changes_only_the_projection()
    {
        var (study, map) = Calculated();
        map.RebuildView(study, map.Options.Mass, true, new Progress<string>(), CancellationToken.None);
        Assert.False(map.RefreshProjection(new Progress<string>(), CancellationToken.None));    // the saved fit already follows its recipe
        // Clearing the clone's protocol makes its saved projection out of date, so
        // RefreshProjection must refit it.
        var clone = PrimeJson.Clone(map); clone.Options.Projection.DecompositionProtocol = null;
        // Rest hashes everything but the projection. The clone's must equal the original's, and
        // the original projection must be untouched by the clone's refresh.
        string Rest(PrimeMap m) => PrimeJson.Hash(new { m.Raw, m.Field, m.Axis, m.Representation, FieldOptions = m.Options.Field, m.Options.Mass, m.Options.Solver, m.DistributionContract });
        string before = Rest(map), saved = PrimeJson.Hash(map.Projection);
        Assert.True(clone.RefreshProjection(new Progress<string>(), CancellationToken.None));
        clone.Validate(study);
        Assert.Equal(DosyProjectionModel.DictionaryMarginalProtocol, clone.Projection!.Protocol);   // legacy recipe on a model view: atom marginals
        Assert.Equal(clone.Field!.Components.Length, clone.Projection.Bands.Length);
        Assert.Equal((before, saved), (Rest(clone), PrimeJson.Hash(map.Projection)));
    }

    [Fact]
    public void Invalid_field_options_and_fields_are_refused()
    {
        var (study, map) = Calculated();
        map.RebuildView(study, map.Options.Mass, true, new Progress<string>(), CancellationToken.None);
        var bad = PrimeJson.Clone(map); bad.Options.Field.MaximumComponents = 0;
        // The error message must name the failing option.
        Assert.Contains("Field.MaximumComponents", Assert.Throws<InvalidDataException>(() => bad.Validate(study)).Message);
        bad = PrimeJson.Clone(map); bad.Options.Field.MaximumSigmaLog10 = double.NaN;
        Assert.Throws<InvalidDataException>(() => bad.Validate(study));
        Assert.Throws<InvalidDataException>(() => DosyFieldFitter.Fit(bad.Raw, bad.Axis, "DOSY", bad.Options.Field, null, CancellationToken.None));
        // A field narrower than its own caps is refused, and a stale field is not reused by RebuildView.
        bad = PrimeJson.Clone(map); bad.Field!.Options.MaximumSigmaPpm = bad.Field.Components[0].SigmaPpm / 2;
        Assert.Throws<InvalidDataException>(() => bad.Validate(study));
        Assert.False(bad.Field.Matches(bad.Raw, bad.Axis, "DOSY", bad.Options.Field));
        // RebuildView must refit rather than reuse the mismatched field, after which validation
        // passes.
        bad.RebuildView(study, bad.Options.Mass, true, new Progress<string>(), CancellationToken.None);
        bad.Validate(study);
    }

    [Fact]
    public void Model_order_follows_the_protocol()
    {
        var raw = TwoSpecies(); var axis = raw.MeasuredD;
        DosyProjectionModel Fit(DosyProjectionOptions o) => DosyProjectionFitter.Fit(raw, axis, "DOSY", o, null, CancellationToken.None, null, "original");
        // Default options choose the order freely, reach target_reached with two bands, and carry
        // no support audit.
        var free = Fit(new DosyProjectionOptions());
        Assert.True(free.IsFreeGaussianOrder && free.Status == "target_reached" && free.SupportAudit is null);
        Assert.Equal(2, free.Bands.Length);
        var legacy = Fit(new DosyProjectionOptions { DecompositionProtocol = null, MaximumComponents = 6 });
        Assert.Equal((DosyProjectionModel.LegacyProtocol, 2), (legacy.Protocol, legacy.Bands.Length));
        // A cap of one band under lateral modes leaves one mode unresolved, and the kept band
        // becomes a mixture.
        var capped = Fit(new DosyProjectionOptions { DecompositionProtocol = DosyProjectionModel.LateralModesProtocol, MaximumComponents = 1 });
        Assert.Equal(("maximum_components", 1, "mixture"), (capped.Status, capped.UnresolvedModes, capped.Bands.Single().Kind));
        Assert.Equal(.3, capped.Bands[0].Center, 1);    // the less prominent lobe is merged into the kept one
        Assert.True(capped.UnassignedAreaFraction < 1e-3);
        // A fixed count of one band reports fixed_components.
        var fixedOne = Fit(new DosyProjectionOptions { Components = 1 });
        Assert.Equal(("fixed_components", 1), (fixedOne.Status, fixedOne.Bands.Length));
        // A signal whose maximum sits on the axis edge is a censored band; a changed exclusion breaks the audited operator.
        var edge = TwoSpecies(); int n = axis.Length;
        // On rows within 0.1 ppm of 4, bins above 55 gain a rising ramp from 0.01 at bin 56 to
        // 0.08 at bin 63. This puts that signal's maximum on the upper edge of the axis.
        for (int r = 0; r < edge.Ppm.Length; r++) for (int k = 0; k < n; k++) if (k > 55 && Math.Abs(edge.Ppm[r] - 4) < .1) edge.Weights[r * n + k] += .01 * (k - 55);
        var lateral = DosyProjectionFitter.Fit(edge, axis, "DOSY", new DosyProjectionOptions { DecompositionProtocol = DosyProjectionModel.LateralModesProtocol }, null, CancellationToken.None, null, "original");
        Assert.Equal(["gaussian", "gaussian", "censored-continuous"], lateral.Bands.Select(b => b.Kind));
        Assert.Contains("censored", lateral.BandEvidenceDescription(2, "en"));
        // Marking one row excluded changes the operator the projection was audited against.
        edge.Excluded[0] = true;
        Assert.False(lateral.SupportAudit!.OperatorMatches(edge));
        Assert.Throws<InvalidDataException>(() => lateral.Validate(edge, axis, "DOSY", null, "original"));
    }

    [Fact]
    public void Summary_tables_bind_reviews_and_scenarios_state_their_response()
    {
        // M = 1e4 / D² runs from 4e6 at D = 0.05 down to 400 at D = 5.
        var raw = TwoSpecies(); double[] mass = [.. raw.MeasuredD.Select(d => 1e4 / (d * d))];    // a descending molecular axis
        var p = DosyProjectionFitter.Fit(raw, mass, "ps", new DosyProjectionOptions(), null, CancellationToken.None, null, "original");
        string hash = PrimeZentetixReportFigures.ScientificHash(p);
        // The review is bound to the scientific hash and band B1, and a review carrying another
        // hash is refused.
        var review = new ProjectionPopulationEvidence { ProjectionSha256 = hash, BandId = "B1", Assessment = "plausible", Evidence = "two peaks" };
        var table = ProjectionComponentSummary.From(p, hash, "en", [review]);
        Assert.Equal(1 + p.Bands.Length, table.Rows.Length); Assert.True(table.Headers.Length >= 7);
        // Row 1 is band B1 with its review, and row 2 has no review.
        Assert.Equal("plausible", table.Rows[1][5]); Assert.Equal("not reviewed", table.Rows[2][5]);
        Assert.Throws<InvalidDataException>(() => ProjectionComponentSummary.From(p, hash, "en", [new ProjectionPopulationEvidence { ProjectionSha256 = new string('0', 64), BandId = "B1", Assessment = "x" }]));
        // Signal ∝ number: number fractions are the area fractions; signal ∝ mass: mass fractions are.
        var number = ProjectionComponentSummary.Scenario(p, hash, "en", "number");
        var byMass = ProjectionComponentSummary.Scenario(p, hash, "en", "mass");
        // The area fraction reappears in column 3 under the number scenario and in column 4 under
        // the mass scenario, and their row-0 entries differ.
        Assert.Equal(table.Rows[1][2], number.Rows[1][3]); Assert.Equal(table.Rows[1][2], byMass.Rows[1][4]);
        Assert.NotEqual(number.Rows[0][5], byMass.Rows[0][5]);
        // An unknown response basis is refused, and so is any scenario for a projection on the
        // DOSY axis.
        Assert.Throws<InvalidDataException>(() => ProjectionComponentSummary.Scenario(p, hash, "en", "unknown"));
        var dosy = DosyProjectionFitter.Fit(raw, raw.MeasuredD, "DOSY", new DosyProjectionOptions(), null, CancellationToken.None, null, "original");
        Assert.Throws<InvalidOperationException>(() => ProjectionComponentSummary.Scenario(dosy, hash, "en", "number"));
    }

    [Fact]
    public async Task Exports_write_the_field_and_the_bands()
    {
        var raw = TwoSpecies(); var axis = raw.MeasuredD; string folder = BrukerRamp.TempRoot();
        var field = DosyFieldFitter.Fit(raw, axis, "DOSY", new DosyFieldOptions(), null, CancellationToken.None);
        var p = DosyProjectionFitter.Fit(raw, axis, "DOSY", new DosyProjectionOptions { DecompositionProtocol = null }, null, CancellationToken.None, field, "model");
        await p.ExportAsync(raw, folder, new AnalysisSettings(), -1, null, field, true);
        await field.ExportAsync(raw, folder, new AnalysisSettings(), false, true);
        // Each export has a header line: proyeccion.csv adds one line per axis point, and
        // atomo_A1.csv one per ppm row.
        Assert.Equal(axis.Length + 1, File.ReadAllLines(Path.Combine(folder, "proyeccion.csv")).Length);
        Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, "proyeccion_B2_picos.csv")).Length);
        Assert.Equal(3, File.ReadAllLines(Path.Combine(folder, "atomos.csv")).Length);
        Assert.Equal(raw.Ppm.Length + 1, File.ReadAllLines(Path.Combine(folder, "atomo_A1.csv")).Length);
        // With two bands, index 2 is past the end and must throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => p.ExportAsync(raw, folder, new AnalysisSettings(), 2, null, field, false).GetAwaiter().GetResult());
    }
}
