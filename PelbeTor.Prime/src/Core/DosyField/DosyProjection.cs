/*
 * Decomposes the lateral projection of a DOSY map (a density per log10 coordinate) into bands plus
 * a non-negative unassigned remainder, saves the result as a serialisable model, and turns a saved
 * model into report tables. DosyProjectionFitter.Fit chooses a protocol and builds one curve per
 * band. Build then splits the observed curve into per-band profiles and the remainder and fills in
 * area fractions, hashes and cross peaks. A saved DosyProjectionModel must pass Validate against
 * the same raw map, axis, mass model, field and representation. ExportAsync writes JSON and CSV
 * from it, and ProjectionComponentSummary builds localized tables from a model plus reviews bound
 * to its hash.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Decomposition of the ppm-integrated lateral projection into bands plus an unassigned remainder.</summary>
public sealed class DosyProjectionModel
{
    /// <summary>
    /// These strings are stored in Protocol and compared exactly by Fit, IsRecipeCompatible and the
    /// Is* flags, so changing one stops saved fits from matching their recipe.
    /// </summary>
    public const string LegacyProtocol = "legacy-v1", DictionaryMarginalProtocol = "dictionary-marginal-v1",
        FreeGaussianProtocol = "ppm-block-gaussian-1se-v1", LateralModesProtocol = "lateral-modes-v2-audited";

    /// <summary>
    /// Validate rejects a model whose Options is null, and a cloned copy is stored by Build so
    /// later edits to the caller's options do not change a saved fit.
    /// </summary>
    public DosyProjectionOptions Options { get; set; } = new();
    /// <summary>The decomposition actually run: the options' protocol, LegacyProtocol or DictionaryMarginalProtocol.</summary>
    public string Protocol { get; set; } = LegacyProtocol;
    /// <summary>
    /// Validate requires this to equal the map axis element by element, and ExportAsync
    /// fingerprints the map against this stored copy.
    /// </summary>
    public double[] Axis { get; set; } = [];
    /// <summary>The mass model of the axis ("DOSY", "ps", ...).</summary>
    public string AxisMode { get; set; } = "";
    /// <summary>
    /// "model" binds SourceSha256 to PrimeJson.Hash of the field; any other value requires
    /// SourceSha256 to be empty or equal to InputSha256.
    /// </summary>
    public string SourceRepresentation { get; set; } = "original";
    /// <summary>DosyGaussianField.Fingerprint of the map and axis.</summary>
    public string InputSha256 { get; set; } = "";
    /// <summary>PrimeJson.Hash of the field in a model view; empty (or InputSha256) for the original view.</summary>
    public string SourceSha256 { get; set; } = "";
    /// <summary>
    /// Fit sets one of "no_signal", "target_reached", "fixed_components", "maximum_components" or
    /// "discrete_only"; Validate only requires it to be non-blank.
    /// </summary>
    public string Status { get; set; } = "";
    /// <summary>
    /// In the free and legacy orders this counts prominent lobes lying far from every band centre;
    /// in the lateral protocol it counts merged maxima plus lobes split into two Gaussians.
    /// </summary>
    public int UnresolvedModes { get; set; }
    /// <summary>
    /// Weighted root-mean-square residual of the summed band curves divided by the weighted norm of
    /// g.O (see DosyProjectionFitter.RelativeError).
    /// </summary>
    public double RelativeError { get; set; }
    public DosyProjectionBand[] Bands { get; set; } = [];
    /// <summary>Observed projection, density per log10 coordinate (DosyFieldDisplay.Projection of the source representation).</summary>
    public double[] Observed { get; set; } = [];
    /// <summary>Band density curves [band][bin], same units as Observed.</summary>
    public double[][] Profiles { get; set; } = [];
    /// <summary>
    /// Per bin, the part of g.O that the clipped profiles leave over; Build clamps it at zero.
    /// </summary>
    public double[] Unassigned { get; set; } = [];
    /// <summary>
    /// Together with the band AreaFraction values it must sum to one within 1e-6 whenever Observed
    /// has positive sum.
    /// </summary>
    public double UnassignedAreaFraction { get; set; }
    /// <summary>
    /// Only the lateral-modes protocol fills this; other protocols leave it null.
    /// </summary>
    public DosyProjectionSupportAudit? SupportAudit { get; set; }

    [JsonIgnore] public bool IsFreeGaussianOrder => Protocol == FreeGaussianProtocol;
    [JsonIgnore] public bool IsMixtureLobes => Protocol == LateralModesProtocol;
    [JsonIgnore] public bool IsDictionaryMarginal => Protocol == DictionaryMarginalProtocol;
    /// <summary>The saved fit follows the recipe its options name.</summary>
    [JsonIgnore] public bool IsRecipeCompatible => Options is not null && (Options.DecompositionProtocol is { } p
        ? Protocol == p : Protocol is LegacyProtocol or DictionaryMarginalProtocol);
    /// <summary>A current (non-legacy) recipe was run.</summary>
    [JsonIgnore] public bool IsCurrent => IsRecipeCompatible && Options.DecompositionProtocol is not null;

    /// <summary>
    /// Checks the index against both Bands and Profiles and returns a copy, so a caller cannot
    /// alter the stored profile.
    /// </summary>
    public double[] MomentProfile(int band)
    {
        if (band < 0 || band >= Bands.Length || band >= Profiles.Length) throw new ArgumentOutOfRangeException(nameof(band));
        return (double[])Profiles[band].Clone();
    }

    /// <summary>
    /// Culture follows the language ("es" gives es-ES, anything else en-GB), which sets the decimal
    /// separator and the P1/P2 percentage formatting of the fractions.
    /// </summary>
    public string Summary(string lang)
    {
        bool es = lang == "es"; var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        return string.Format(c, es
            ? "Proyección ({0}, {1}): {2} bandas; estado {3}; modos no resueltos {4}; sin asignar {5:P1}; residuo relativo {6:P2}. Las bandas son descriptivas, no especies."
            : "Projection ({0}, {1}): {2} bands; status {3}; unresolved modes {4}; unassigned {5:P1}; relative residual {6:P2}. Bands are descriptive, not species.",
            Protocol, SourceRepresentation, Bands.Length, Status, UnresolvedModes, UnassignedAreaFraction, RelativeError);
    }

    /// <summary>
    /// Kind is tested in a fixed order: censored, then mixture, then "discrete"; any other Kind
    /// text, "gaussian" included, is described as a log10 Gaussian.
    /// </summary>
    public string BandEvidenceDescription(int band, string lang)
    {
        if (band < 0 || band >= Bands.Length) throw new ArgumentOutOfRangeException(nameof(band));
        var b = Bands[band]; bool es = lang == "es"; var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        string what = b.IsCensoredContinuous ? es ? "banda continua censurada en el borde del eje: su centro y anchura no son identificables" : "continuous band censored at the axis edge: its centre and width are not identifiable"
            : b.IsMixture ? es ? "mezcla de lóbulos no separables" : "mixture of unresolved lobes"
            : b.Kind == "discrete" ? es ? "componente discreto" : "discrete component"
            : es ? "gaussiana en log10" : "log10 Gaussian";
        return string.Format(c, es ? "{0}; centro {1:G4}, σ {2:G3} décadas, área {3:P1}, {4} picos cruzados." : "{0}; centre {1:G4}, σ {2:G3} decades, area {3:P1}, {4} cross peaks.",
            what, b.Center, b.SigmaLog, b.AreaFraction, b.Peaks.Length);
    }

    /// <summary>
    /// Rejects a saved projection unless it replays exactly for this map; the checks run in three
    /// stages (binding and shapes, bands and areas, then a recomputed display projection), each
    /// throwing InvalidDataException.
    /// </summary>
    public void Validate(DosyMapResult raw, double[] axis, string massModel, DosyGaussianField? field, string representation)
    {
        // A curve passes only when it is non-null, has exactly n entries and every entry is finite
        // and non-negative.
        static bool Fine(double[]? v, int n) => v is not null && v.Length == n && v.All(x => double.IsFinite(x) && x >= 0);
        int n = axis.Length;
        // Null Options short-circuits here, before Options.Validate runs. A dictionary-marginal
        // fit additionally needs a model-view field with at least as many components as bands,
        // because band k is read as field atom k.
        if (Options is null || string.IsNullOrWhiteSpace(Protocol) || string.IsNullOrWhiteSpace(Status) || AxisMode != massModel
            || SourceRepresentation != representation || InputSha256 != DosyGaussianField.Fingerprint(raw, axis)
            || Axis is null || !Axis.AsSpan().SequenceEqual(axis) || Bands is null || Profiles is null || Profiles.Length != Bands.Length
            || !Fine(Observed, n) || !Fine(Unassigned, n) || Profiles.Any(p => !Fine(p, n)) || UnresolvedModes < 0
            || !double.IsFinite(RelativeError) || RelativeError < 0 || !double.IsFinite(UnassignedAreaFraction) || UnassignedAreaFraction is < 0 or > 1
            || (representation == "model" ? field is null || SourceSha256 != PrimeJson.Hash(field) : SourceSha256.Length != 0 && SourceSha256 != InputSha256)
            || IsDictionaryMarginal && (field is null || representation != "model" || Bands.Length > field.Components.Length))
            throw new InvalidDataException("La proyección guardada no corresponde a este mapa, eje o representación.");
        // Runs only after the null check above has passed.
        Options.Validate();
        // Band ids must be unique because ExportAsync and the reviews address bands by Id; the
        // area-sum test is skipped when Observed sums to zero, since a fit without signal has no
        // bands.
        if (Bands.Any(b => b is null || string.IsNullOrWhiteSpace(b.Id) || string.IsNullOrWhiteSpace(b.Kind) || b.Peaks is null
                || !double.IsFinite(b.Center) || !double.IsFinite(b.LogCenter) || !double.IsFinite(b.SigmaLog) || b.SigmaLog < 0
                || !double.IsFinite(b.AreaFraction) || b.AreaFraction is < 0 or > 1 || b.Peaks.Any(p => p is null || !double.IsFinite(p.Ppm) || !double.IsFinite(p.Q)))
            || Bands.Select(b => b.Id).Distinct().Count() != Bands.Length
            || Observed.Sum() > 0 && Math.Abs(Bands.Sum(b => b.AreaFraction) + UnassignedAreaFraction - 1) > 1e-6)
            throw new InvalidDataException("Bandas de la proyección no válidas o áreas que no suman uno con la parte sin asignar.");
        // The observed curve must replay the display projection of the same representation.
        double[] expected = new DosyFieldDisplay(raw, axis, field, representation).Projection;
        // Tolerance is 1e-9 of the largest magnitude, e.g. a maximum of 2.0 gives 2e-9; the 1e-300
        // floor keeps it positive when the expected curve is all zero.
        double tolerance = Math.Max(1e-300, expected.Select(Math.Abs).DefaultIfEmpty(0).Max()) * 1e-9;
        if (expected.Where((v, i) => Math.Abs(v - Observed[i]) > tolerance).Any())
            throw new InvalidDataException("La proyección observada no reproduce el mapa guardado.");
    }

    /// <param name="band">-1 = all bands.</param>
    public async Task ExportAsync(DosyMapResult raw, string folder, AnalysisSettings settings, int band, string? fileStem,
        DosyGaussianField? field, bool writeComponentCsvs, CancellationToken ct = default)
    {
        // Band -1 exports every band; anything below -1 or past the last band throws.
        if (band < -1 || band >= Bands.Length) throw new ArgumentOutOfRangeException(nameof(band));
        // The fingerprint uses the stored Axis, so the export checks the map against the axis the
        // fit was made on.
        if (InputSha256 != DosyGaussianField.Fingerprint(raw, Axis)) throw new InvalidDataException("La proyección no corresponde a este mapa.");
        Directory.CreateDirectory(folder);
        // Indices into Bands, Profiles and (for dictionary fits) field.Components, in stored
        // order.
        int[] chosen = band < 0 ? [.. Enumerable.Range(0, Bands.Length)] : [band];
        // With no stem given, a single-band export is named after that band's Id, e.g. "banda_B2".
        string stem = fileStem ?? (band < 0 ? "proyeccion" : "banda_" + Bands[band].Id);
        // Atoms are written only for dictionary fits; index k picks field.Components[k] because
        // Fit does not reorder dictionary bands, and indices beyond the field are dropped.
        await PrimeJson.SaveAsync(Path.Combine(folder, stem + ".json"), new
        {
            format = "pelbetor.prime.projection-bands.v1", Protocol, Status, SourceRepresentation, AxisMode, InputSha256, SourceSha256, RelativeError,
            UnresolvedModes, UnassignedAreaFraction, Options, bands = chosen.Select(k => Bands[k]),
            atoms = IsDictionaryMarginal && field is not null ? chosen.Where(k => k < field.Components.Length).Select(k => field.Components[k]) : null,
            projectSettings = settings, note = "Bands are descriptive, not species; areas are signal fractions, not molar fractions."
        }, ct);
        // Round-trip "R" formatting in the invariant culture keeps full precision and a '.'
        // decimal point, so values never collide with the comma separator.
        var c = CultureInfo.InvariantCulture; string F(double v) => v.ToString("R", c);
        // Header: coordinate, observed density and unassigned, then one column per chosen band Id,
        // matching the value order written below.
        var lines = new List<string> { string.Join(',', new[] { "coordinate", "observed_density_per_log10", "unassigned" }.Concat(chosen.Select(k => Bands[k].Id))) };
        for (int i = 0; i < Axis.Length; i++) lines.Add(string.Join(',', new[] { F(Axis[i]), F(Observed[i]), F(Unassigned[i]) }.Concat(chosen.Select(k => F(Profiles[k][i])))));
        await File.WriteAllLinesAsync(Path.Combine(folder, stem + ".csv"), lines, ct);
        // Per-band cross-peak files are optional; the JSON and the projection CSV are always
        // written first.
        if (!writeComponentCsvs) return;
        foreach (int k in chosen)
        {
            // Cancellation is checked between band files, so some peak files may already exist
            // when it throws.
            ct.ThrowIfCancellationRequested();
            // One file per band; each row is the peak's ppm then its axis coordinate Q.
            await File.WriteAllLinesAsync(Path.Combine(folder, $"{stem}_{Bands[k].Id}_picos.csv"),
                Bands[k].Peaks.Select(p => $"{F(p.Ppm)},{F(p.Q)}").Prepend("ppm,coordinate"), ct);
        }
    }
}

/// <summary>One band of the lateral projection; Center = 10^LogCenter on the map axis.</summary>
public sealed class DosyProjectionBand
{
    /// <summary>
    /// Build assigns "B1", "B2", … in the stored band order.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>"gaussian", "discrete", "censored-continuous" or "mixture".</summary>
    public string Kind { get; set; } = "gaussian";
    /// <summary>
    /// Build sets this to 10^LogCenter, e.g. LogCenter 0.5 gives about 3.162.
    /// </summary>
    public double Center { get; set; }
    public double LogCenter { get; set; }
    /// <summary>
    /// Width in log10 decades; Validate requires it finite and non-negative.
    /// </summary>
    public double SigmaLog { get; set; }
    /// <summary>
    /// Area of the clipped profile divided by the area of g.O, clamped to [0, 1].
    /// </summary>
    public double AreaFraction { get; set; }
    /// <summary>
    /// Filled either from a dictionary atom or by DosyProjectionFitter.CrossPeaks.
    /// </summary>
    public DosyCrossPeak[] Peaks { get; set; } = [];
    [JsonIgnore] public bool IsCensoredContinuous => Kind == "censored-continuous";
    [JsonIgnore] public bool IsMixture => Kind == "mixture";
}

/// <summary>A 2-D cross peak of a band: spectral position and axis coordinate.</summary>
public sealed class DosyCrossPeak
{
    public double Ppm { get; set; }
    /// <summary>
    /// Fit and CrossPeaks set this as 10 raised to a log centre, so it is in axis units rather than
    /// log10.
    /// </summary>
    public double Q { get; set; }
}

/// <summary>Binds an audited projection to the forward operator (b values, D grid, exclusions) it was fitted against.</summary>
public sealed class DosyProjectionSupportAudit
{
    /// <summary>
    /// Uppercase hex from Hash when written by Build.
    /// </summary>
    public string OperatorSha256 { get; set; } = "";

    /// <summary>
    /// Compared case-insensitively, so a lowercase copy of the hex still matches.
    /// </summary>
    public bool OperatorMatches(DosyMapResult raw) => string.Equals(OperatorSha256, Hash(raw), StringComparison.OrdinalIgnoreCase);

    /// <summary>SHA-256 of the b values, the D grid and the exclusions (uppercase hex).</summary>
    public static string Hash(DosyMapResult raw)
    {
        // Each array is preceded by its length, so moving a value from the b values to the D grid
        // changes the hash even though the concatenated bytes would otherwise match.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The bytes are the arrays' in-memory representation, so the hash also depends on the
        // platform byte order of doubles and ints.
        foreach (var v in new[] { raw.BValuesSi, raw.MeasuredD })
        { hash.AppendData(BitConverter.GetBytes(v.Length)); hash.AppendData(MemoryMarshal.AsBytes(v.AsSpan())); }
        // One byte per exclusion flag, appended last.
        hash.AppendData(raw.Excluded.Select(x => x ? (byte)1 : (byte)0).ToArray());
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}

/// <summary>Decomposes the projection into bands; model order by DosyProjectionOptions.DecompositionProtocol, deterministic.</summary>
/// <remarks>
/// "ppm-block-gaussian-1se-v1": log10 Gaussians added one at a time at the largest residual and refitted together (bounded
/// Levenberg–Marquardt); the order is the smallest whose ppm-block error is within one standard error of the best (the one-standard-error
/// rule). "lateral-modes-v2-audited": one band per prominent lobe of the projection; a lobe is a mixture when two Gaussians beat one by that
/// rule, censored when its maximum sits on the axis edge; bound to its forward operator. Legacy: greedy Gaussians while the relative error
/// falls by at least one point; dictionary marginal: one band per field atom. Every band keeps only the signal it explains at each bin;
/// the rest stays unassigned.
/// </remarks>
public static class DosyProjectionFitter
{
    /// <summary>Lobes: maxima whose prominence is at least this fraction of the projection maximum.</summary>
    const double ModeProminence = .05;
    /// <summary>Cross peaks: ppm maxima of a band's row amplitude above this fraction of its largest, at most MaximumPeaks per band.</summary>
    const double PeakFraction = .1;
    /// <summary>
    /// CrossPeaks keeps at most this many peaks per band, choosing those of largest amplitude.
    /// </summary>
    const int MaximumPeaks = 32;
    /// <summary>A Gaussian narrower than this many log bins is a discrete component.</summary>
    const double DiscreteBins = .5;
    /// <summary>Legacy order: stop when a band lowers the relative error by less than this.</summary>
    const double LegacyGain = .01;
    /// <summary>Relative squared block errors closer than this are ties (the rule's standard error never counts as smaller).</summary>
    const double ErrorTolerance = 1e-6;
    /// <summary>A band must carry at least this fraction of the projection's area; smaller structure stays unassigned.</summary>
    const double MinimumArea = .02;

    /// <summary>
    /// Peaks stays null unless the protocol knows the peaks (dictionary atoms); Build runs
    /// CrossPeaks only when at least one band has null Peaks.
    /// </summary>
    sealed class Band { public string Kind = "gaussian"; public double[] Curve = []; public double LogCenter, SigmaLog; public DosyCrossPeak[]? Peaks; }

    /// <summary>
    /// Deterministic for given inputs: options are validated, the display and grid built, the
    /// protocol chosen, band curves produced, then Build derives profiles, remainder, areas and
    /// hashes.
    /// </summary>
    public static DosyProjectionModel Fit(DosyMapResult raw, double[] axis, string massModel, DosyProjectionOptions options,
        IProgress<string>? progress, CancellationToken ct, DosyGaussianField? field, string representation)
    {
        options.Validate();
        var display = new DosyFieldDisplay(raw, axis, field, representation);
        var g = new ProjectionGrid(raw, axis, display);
        // With no protocol in the options, a model view with a field uses the dictionary marginal
        // and every other case uses legacy.
        string protocol = options.DecompositionProtocol ?? (representation == "model" && field is not null
            ? DosyProjectionModel.DictionaryMarginalProtocol : DosyProjectionModel.LegacyProtocol);
        progress?.Report($"Proyección lateral · {protocol}");
        // cap = max(1, min(requested or maximum order, bins/3)); e.g. Components 0,
        // MaximumComponents 6 and 30 bins give 6, Components 5 with 9 bins gives 3, and 2 bins
        // give 1.
        int cap = Math.Max(1, Math.Min(options.Components > 0 ? options.Components : options.MaximumComponents, g.Bins.Length / 3));
        var bands = new List<Band>(); string status = "target_reached"; int unresolved = 0;
        // The negated comparison also treats a NaN area as no signal; no bands are built, and
        // Build still returns a model with zero areas.
        if (!(g.Area(g.O) > 0)) status = "no_signal";
        else if (protocol == DosyProjectionModel.DictionaryMarginalProtocol)
        {
            if (field is null) throw new InvalidOperationException("La proyección marginal del diccionario requiere el campo 2D.");
            foreach (var atom in field.Components)
            {
                // Spectral mass of the atom: width-weighted sum over non-excluded rows of
                // amplitude times spectral shape.
                double s = Enumerable.Range(0, raw.Ppm.Length).Where(r => !DosyGaussianField.Excluded(raw, r)).Sum(r => raw.WidthPpm[r] * atom.Amplitude * atom.Spectral(raw.Ppm[r]));
                // Only positions in g.Bins are filled; all others stay zero.
                var curve = new double[g.N]; foreach (int i in g.Bins) curve[i] = s * atom.Log(g.L[i]);
                // The single cross peak is the atom itself, so CrossPeaks is not needed for these
                // bands.
                bands.Add(new Band { Kind = Classify(g, atom.LogCenter, atom.SigmaLog), Curve = curve, LogCenter = atom.LogCenter, SigmaLog = atom.SigmaLog,
                    Peaks = [new DosyCrossPeak { Ppm = atom.Ppm, Q = Math.Pow(10, atom.LogCenter) }] });
            }
        }
        else if (protocol == DosyProjectionModel.LateralModesProtocol) (status, unresolved) = Lateral(g, cap, options.Components > 0, bands, ct);
        else
        {
            // Free Gaussian order (1-SE rule over ppm blocks) or the legacy greedy order.
            bool free = protocol == DosyProjectionModel.FreeGaussianProtocol, fixedOrder = options.Components > 0;
            // One entry per accepted order: its terms, block-error mean and standard error (zero
            // for legacy), and relative error.
            var fits = new List<(Term[] Terms, double Mean, double Se, double Error)>(); Term[] terms = [];
            while (terms.Length < cap)
            {
                ct.ThrowIfCancellationRequested();
                // A null seed ends the search with the orders accepted so far.
                if (g.Seed(g.O, g.Curve(terms), g.Bins) is not { } seed) break;
                var next = g.Fit(g.O, [.. terms, seed], g.Bins);
                // Without a fixed order, a refit in which any term falls below MinimumArea of the
                // total is rejected and the search stops at the previous order.
                if (!fixedOrder && next.Any(t => g.Area(g.Curve([t])) < MinimumArea * g.Area(g.O))) break;
                terms = next;
                var (mean, se) = free ? g.BlockError(Shapes(g, terms), g.Bins) : (0, 0);
                double error = RelativeError(g, g.Curve(terms));
                // Free order stops when the block error does not improve by more than
                // ErrorTolerance; legacy stops when the gain is below LegacyGain, e.g. 0.200 to
                // 0.195 gains 0.005 < 0.01, so that order is not kept.
                if (!fixedOrder && fits.Count > 0 && (free ? mean >= fits[^1].Mean - ErrorTolerance : fits[^1].Error - error < LegacyGain)) break;
                fits.Add((terms, mean, se, error));
                // Legacy also stops once the residual itself drops below 1 %.
                if (!free && error < LegacyGain) break;
            }
            // Legacy and fixed orders keep the last accepted fit; -1 means none was accepted and
            // no bands are added.
            int chosen = fits.Count - 1;
            if (free && !fixedOrder && fits.Count > 0)
            {
                int best = Enumerable.Range(0, fits.Count).MinBy(k => fits[k].Mean);
                // One-standard-error rule: e.g. means [0.30, 0.12, 0.10, 0.11] with best index 2
                // and Se 0.03 give a threshold of 0.13, so index 1 (two terms) is chosen.
                chosen = Enumerable.Range(0, fits.Count).First(k => fits[k].Mean <= fits[best].Mean + Math.Max(fits[best].Se, ErrorTolerance));
            }
            // Each term becomes a separate band with its own single-term curve.
            if (chosen >= 0) bands.AddRange(fits[chosen].Terms.Select(t => new Band { Kind = Classify(g, t.Mu, t.Sigma), Curve = g.Curve([t]), LogCenter = t.Mu, SigmaLog = t.Sigma }));
            // Reaching the cap is reported even when the search stopped for another reason at that
            // order.
            status = fixedOrder ? "fixed_components" : chosen + 1 >= cap ? "maximum_components" : "target_reached";
            // A lobe is unresolved when no band centre lies within max(2σ, the g.W value at the
            // lobe's peak bin) of the lobe's g.L.
            unresolved = g.Modes(ModeProminence).Count(m => !bands.Any(b => Math.Abs(g.L[g.Bins[m.Peak]] - b.LogCenter) <= Math.Max(2 * b.SigmaLog, g.W[g.Bins[m.Peak]])));
        }
        // Overrides the earlier status when every band is discrete.
        if (bands.Count > 0 && bands.All(b => b.Kind == "discrete")) status = "discrete_only";
        // Dictionary bands keep the field's atom order so band k stays aligned with
        // field.Components[k]; all others are sorted by log centre.
        if (protocol != DosyProjectionModel.DictionaryMarginalProtocol) bands = [.. bands.OrderBy(b => b.LogCenter)];
        return Build(g, raw, axis, massModel, options, protocol, representation, field, bands, status, unresolved);
    }

    /// <summary>One band per prominent lobe, valleys splitting the lobes. Beyond the cap the least prominent maxima are merged into their
    /// lobe, which becomes a mixture, and counted unresolved.</summary>
    static (string, int) Lateral(ProjectionGrid g, int cap, bool fixedOrder, List<Band> bands, CancellationToken ct)
    {
        var modes = g.Modes(ModeProminence);
        // e.g. 5 modes with cap 3 give 2 merged maxima, each counted unresolved.
        int merged = Math.Max(0, modes.Count - cap), unresolved = merged;
        // Keeps the cap most prominent peaks (ties broken by position), then puts them back in
        // position order so neighbouring peaks share valleys.
        int[] peaks = [.. modes.OrderByDescending(m => m.Prominence).ThenBy(m => m.Peak).Take(cap).Select(m => m.Peak).Order()];
        for (int k = 0; k < peaks.Length; k++)
        {
            ct.ThrowIfCancellationRequested();
            // Lobe k spans from just after the valley with its left neighbour to the valley with
            // its right neighbour inclusive; the first and last lobes reach the ends of g.Bins.
            int lo = k == 0 ? 0 : Valley(g, peaks[k - 1], peaks[k]) + 1, hi = k + 1 == peaks.Length ? g.Bins.Length - 1 : Valley(g, peaks[k], peaks[k + 1]);
            // lo and hi are positions in g.Bins, so this slice holds grid indices.
            int[] bins = g.Bins[lo..(hi + 1)];
            // Maxima inside the lobe besides its own peak, i.e. the merged ones.
            int hidden = modes.Count(m => m.Peak >= lo && m.Peak <= hi) - 1;
            // A peak on the first or last position is censored: the band is the observed curve
            // inside the lobe, centred at that edge, with moment spread and no fit.
            if (peaks[k] == 0 || peaks[k] == g.Bins.Length - 1)
            {
                var curve = Within(g.O, bins);
                bands.Add(new Band { Kind = "censored-continuous", Curve = curve, LogCenter = g.L[g.Bins[peaks[k]]], SigmaLog = Spread(g, curve) });
                continue;
            }
            // Gaussians one at a time inside the lobe: as many as its merged maxima, or a second one when the 1-SE rule prefers it.
            Term[] terms = [];
            while (terms.Length < Math.Max(1, hidden + 1) && g.Seed(g.O, g.Curve(terms), bins) is { } seed) terms = g.Fit(g.O, [.. terms, seed], bins);
            // A lobe with no seed yields no band, so its signal ends up unassigned.
            if (terms.Length == 0) continue;
            bool mixture = hidden > 0;
            // The two-Gaussian test runs only for lobes with no merged maxima and at least 6 bins.
            if (!mixture && bins.Length >= 6 && g.Seed(g.O, g.Curve(terms), bins) is { } second)
            {
                var two = g.Fit(g.O, [.. terms, second], bins);
                var (m1, _) = g.BlockError(Shapes(g, terms), bins); var (m2, se2) = g.BlockError(Shapes(g, two), bins);
                // Two terms replace one only when the one-term block error exceeds the two-term
                // error by more than its standard error and both terms carry the minimum area.
                if (m1 > m2 + Math.Max(se2, ErrorTolerance) && two.All(t => g.Area(g.Curve([t])) >= MinimumArea * g.Area(g.O))) { terms = two; mixture = true; unresolved++; }
            }
            if (mixture)
            {
                // Mixture centre is the bin where the summed curve peaks, and its width is the
                // moment spread, not a fitted σ.
                var curve = Within(g.Curve(terms), bins); int top = bins.MaxBy(i => curve[i]);
                bands.Add(new Band { Kind = "mixture", Curve = curve, LogCenter = g.L[top], SigmaLog = Spread(g, curve) });
            }
            else bands.Add(new Band { Kind = Classify(g, terms[0].Mu, terms[0].Sigma), Curve = Within(g.Curve(terms), bins), LogCenter = terms[0].Mu, SigmaLog = terms[0].Sigma });
        }
        // A fixed order reports fixed_components even when maxima were merged.
        return (fixedOrder ? "fixed_components" : merged > 0 ? "maximum_components" : "target_reached", unresolved);
    }

    /// <summary>A lobe's band lives between its valleys.</summary>
    static double[] Within(double[] curve, int[] bins) { var c = new double[curve.Length]; foreach (int i in bins) c[i] = curve[i]; return c; }

    /// <summary>
    /// Returns the position of the smallest g.O between a and b inclusive; the strict comparison
    /// keeps the leftmost of equal minima.
    /// </summary>
    static int Valley(ProjectionGrid g, int a, int b) { int v = a; for (int k = a; k <= b; k++) if (g.O[g.Bins[k]] < g.O[g.Bins[v]]) v = k; return v; }

    static double[][] Shapes(ProjectionGrid g, Term[] terms) => [.. terms.Select(t => g.Curve([t]))];

    /// <summary>
    /// A centre outside [Lmin, Lmax] is censored; otherwise σ below DiscreteBins times the g.W
    /// value at the nearest bin is discrete, e.g. 0.04 against 0.5·0.1 = 0.05.
    /// </summary>
    static string Classify(ProjectionGrid g, double mu, double sigma) =>
        mu < g.Lmin || mu > g.Lmax ? "censored-continuous" : sigma < DiscreteBins * g.W[g.Nearest(mu)] ? "discrete" : "gaussian";

    /// <summary>
    /// Standard deviation of g.L weighted by g.W times the curve; 0 when the area is zero or NaN.
    /// </summary>
    static double Spread(ProjectionGrid g, double[] curve)
    {
        double s = g.Area(curve); if (!(s > 0)) return 0;
        double mean = g.Bins.Sum(i => g.W[i] * curve[i] * g.L[i]) / s;
        return Math.Sqrt(Math.Max(0, g.Bins.Sum(i => g.W[i] * curve[i] * (g.L[i] - mean) * (g.L[i] - mean)) / s));
    }

    /// <summary>
    /// sqrt(Σ g.W·(g.O − model)² / Σ g.W·g.O²): 0 for a perfect model, 1 for an all-zero model, 0
    /// when g.O has no norm.
    /// </summary>
    static double RelativeError(ProjectionGrid g, double[] model)
    {
        double norm = g.Bins.Sum(i => g.W[i] * g.O[i] * g.O[i]);
        return norm > 0 ? Math.Sqrt(g.Bins.Sum(i => g.W[i] * (g.O[i] - model[i]) * (g.O[i] - model[i])) / norm) : 0;
    }

    static DosyProjectionModel Build(ProjectionGrid g, DosyMapResult raw, double[] axis, string massModel, DosyProjectionOptions options, string protocol,
        string representation, DosyGaussianField? field, List<Band> bands, string status, int unresolved)
    {
        // model is the sum of all band curves at each bin.
        int n = g.N; double[] model = new double[n], observed = g.Display.Projection, unassigned = new double[n];
        foreach (var b in bands) for (int i = 0; i < n; i++) model[i] += b.Curve[i];
        // Each band keeps what it explains; where the bands overshoot the observed signal they share it in proportion.
        double[][] profiles = [.. bands.Select(b => Enumerable.Range(0, n).Select(i => model[i] > g.O[i] ? b.Curve[i] * g.O[i] / model[i] : b.Curve[i]).ToArray())];
        // Bins where the profiles exceed nothing are left at 0; the clamp keeps rounding from
        // going negative.
        for (int i = 0; i < n; i++) unassigned[i] = Math.Max(0, g.O[i] - profiles.Sum(p => p[i]));
        double total = g.Area(g.O);
        string inputSha = DosyGaussianField.Fingerprint(raw, axis);
        // Computed after sorting, so the cross-peak array index matches the final band index.
        var peaks = bands.Any(b => b.Peaks is null) ? CrossPeaks(g, bands) : null;
        // The original view stores the input fingerprint as SourceSha256, which Validate accepts;
        // area fractions are clamped to [0, 1].
        return new DosyProjectionModel
        {
            Options = PrimeJson.Clone(options), Protocol = protocol, Axis = (double[])axis.Clone(), AxisMode = massModel, SourceRepresentation = representation,
            InputSha256 = inputSha, SourceSha256 = representation == "model" ? PrimeJson.Hash(field) : inputSha, Status = status, UnresolvedModes = unresolved,
            RelativeError = RelativeError(g, model), Observed = (double[])observed.Clone(), Profiles = profiles, Unassigned = unassigned,
            UnassignedAreaFraction = total > 0 ? Math.Clamp(g.Area(unassigned) / total, 0, 1) : 0,
            Bands = [.. bands.Select((b, k) => new DosyProjectionBand
            {
                Id = $"B{k + 1}", Kind = b.Kind, LogCenter = b.LogCenter, Center = Math.Pow(10, b.LogCenter), SigmaLog = b.SigmaLog,
                AreaFraction = total > 0 ? Math.Clamp(g.Area(profiles[k]) / total, 0, 1) : 0, Peaks = b.Peaks ?? peaks![k]
            })],
            SupportAudit = protocol == DosyProjectionModel.LateralModesProtocol ? new DosyProjectionSupportAudit { OperatorSha256 = DosyProjectionSupportAudit.Hash(raw) } : null
        };
    }

    /// <summary>Each signal row as a non-negative mix of the band shapes; a band's cross peaks are the ppm maxima of its row amplitude, at the
    /// row's band-weighted log centroid.</summary>
    static DosyCrossPeak[][] CrossPeaks(ProjectionGrid g, List<Band> bands)
    {
        // Each band curve is scaled to a maximum of 1 over g.Bins; a curve with no positive
        // maximum is used as is.
        var shapes = bands.Select(b => { double top = g.Bins.Max(i => b.Curve[i]); return top > 0 ? Array.ConvertAll(b.Curve, v => v / top) : b.Curve; }).ToArray();
        // Display.Density is read as a flat array with n entries per row, so row r, bin i sits at
        // r·n + i.
        int n = g.N; var amplitude = g.Rows.Select(r => g.Amplitudes(shapes, i => g.Display.Density[r * n + i], g.Bins)).ToArray();
        return [.. shapes.Select((s, j) =>
        {
            // Peak threshold is set relative to the band's largest row amplitude; with no positive
            // amplitude the band gets no peaks.
            double top = amplitude.Select(a => a[j]).DefaultIfEmpty(0).Max();
            var found = new List<(double Amplitude, DosyCrossPeak Peak)>();
            for (int k = 0; k < g.Rows.Length && top > 0; k++)
            {
                double a = amplitude[k][j];
                // A row qualifies if it reaches PeakFraction of the top and is a local maximum; on
                // a two-row plateau only the first row is kept.
                if (a < PeakFraction * top || k > 0 && amplitude[k - 1][j] >= a || k + 1 < g.Rows.Length && amplitude[k + 1][j] > a) continue;
                int r = g.Rows[k]; double weight = 0, sum = 0;
                // Negative densities are clipped to zero before weighting.
                foreach (int i in g.Bins) { double m = g.W[i] * s[i] * Math.Max(0, g.Display.Density[r * n + i]); weight += m; sum += m * g.L[i]; }
                // With zero weight the band's own log centre is used.
                found.Add((a, new DosyCrossPeak { Ppm = g.Raw.Ppm[r], Q = Math.Pow(10, weight > 0 ? sum / weight : bands[j].LogCenter) }));
            }
            // The MaximumPeaks largest amplitudes are kept, then listed by descending ppm.
            return found.OrderByDescending(f => f.Amplitude).Take(MaximumPeaks).Select(f => f.Peak).OrderByDescending(p => p.Ppm).ToArray();
        })];
    }
}

/// <summary>Report table of a saved projection: row 0 is global, then one row per band; at least 7 columns.</summary>
public sealed record ProjectionComponentSummary(string[] Headers, string[][] Rows, string Note)
{
    /// <summary>Also a validator: throws when a review is not bound to this projection.</summary>
    public static ProjectionComponentSummary From(DosyProjectionModel p, string projectionHash, string language, ProjectionPopulationEvidence[] reviews)
    {
        // Validates the reviews and builds the global row and one row per band, all with the same
        // 7 columns.
        ArgumentNullException.ThrowIfNull(p); ArgumentNullException.ThrowIfNull(reviews);
        // Each review must match the hash (case-insensitive), name an existing band and carry a
        // non-blank assessment, and no band may be reviewed twice.
        if (reviews.Any(r => r is null || !string.Equals(r.ProjectionSha256, projectionHash, StringComparison.OrdinalIgnoreCase)
                || !p.Bands.Any(b => b.Id == r.BandId) || string.IsNullOrWhiteSpace(r.Assessment))
            || reviews.Select(r => r.BandId).Distinct().Count() != reviews.Length)
            throw new InvalidDataException("A population review does not belong to this projection.");
        bool es = language == "es"; var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB"); string T(string a, string b) => es ? a : b;
        // A DOSY axis is labelled in 10⁻⁹ m²/s; every other axis mode is labelled in Da.
        string unit = p.AxisMode == "DOSY" ? "10⁻⁹ m²/s" : "Da";
        // Centre and ±1σ range in axis units, e.g. log 0.5 with σ 0.2 gives "3.162 (1.995–5.012)".
        string Range(double log, double sigma) => string.Format(c, "{0:G4} ({1:G4}–{2:G4})", Math.Pow(10, log), Math.Pow(10, log - sigma), Math.Pow(10, log + sigma));
        // Global row: signal-weighted log moments of the observed projection.
        double[] w = DosyGaussianField.LogWidths(p.Axis); double area = 0, mean = 0, square = 0;
        // Only bins with positive log width count, weighted by width times observed density.
        for (int i = 0; i < w.Length; i++) if (w[i] > 0) { double m = w[i] * p.Observed[i], l = Math.Log10(p.Axis[i]); area += m; mean += m * l; square += m * l * l; }
        // Without area the mean and spread are NaN and the row shows dashes.
        mean = area > 0 ? mean / area : double.NaN; double spread = area > 0 ? Math.Sqrt(Math.Max(0, square / area - mean * mean)) : double.NaN;
        // The global row describes the whole observed curve, unassigned signal included.
        var rows = new List<string[]> { new[] { "Global", p.Protocol,
            string.Format(c, T("100 % (bandas {0:P1}; sin asignar {1:P1})", "100 % (bands {0:P1}; unassigned {1:P1})"), 1 - p.UnassignedAreaFraction, p.UnassignedAreaFraction),
            area > 0 ? Range(mean, spread) : "—", area > 0 ? spread.ToString("G3", c) : "—", "—", p.Summary(language) } };
        rows.AddRange(p.Bands.Select((b, k) =>
        {
            // Bands without a review show "not reviewed" (or its Spanish text).
            var review = reviews.FirstOrDefault(r => r.BandId == b.Id);
            return new[] { b.Id, b.Kind, b.AreaFraction.ToString("P1", c), Range(b.LogCenter, b.SigmaLog), b.SigmaLog.ToString("G3", c),
                review?.Assessment ?? T("sin revisar", "not reviewed"), p.BandEvidenceDescription(k, language) + (string.IsNullOrWhiteSpace(review?.Evidence) ? "" : " " + review!.Evidence) };
        }));
        // The note quotes at most the first 12 characters of the hash.
        return new(es ? ["Componente", "Tipo", "Fracción de señal", $"Centro [{unit}] (±1σ)", "σ log10", "Revisión de población", "Evidencia"]
                      : ["Component", "Kind", "Signal fraction", $"Centre [{unit}] (±1σ)", "σ log10", "Population review", "Evidence"], [.. rows],
            string.Format(c, T("Estadística de la señal en el soporte observado de la proyección {0}: las bandas son descriptivas, no especies, y sus áreas son fracciones de señal, no fracciones molares.",
                "Signal statistics on the observed support of projection {0}: bands are descriptive, not species, and their areas are signal fractions, not molar fractions."), projectionHash[..Math.Min(12, projectionHash.Length)]));
    }

    /// <param name="response">ReportMapOptions.IllustrativeProjectionResponse: the assumed signal response of the illustrative scenario.</param>
    public static ProjectionComponentSummary Scenario(DosyProjectionModel p, string projectionHash, string language, string response)
    {
        ArgumentNullException.ThrowIfNull(p);
        // The number/mass scenario needs masses on the axis, so a DOSY axis is refused.
        if (p.AxisMode == "DOSY") throw new InvalidOperationException("The illustrative scenario needs a molecular-mass axis.");
        // Signal ∝ number of molecules ("number") or ∝ their mass ("mass", "mass_assumed").
        bool number = response == "number";
        // Only "number", "mass" and "mass_assumed" are accepted; both mass responses are treated
        // the same.
        if (!number && response is not ("mass" or "mass_assumed")) throw new InvalidDataException($"Unknown illustrative signal response '{response}'.");
        bool es = language == "es"; var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB"); string T(string a, string b) => es ? a : b;
        double[] w = DosyGaussianField.LogWidths(p.Axis);
        (double Signal, double Number, double Mass, double MassSquare) Sums(IEnumerable<double[]> profiles)
        {
            // With a mass response the count is signal divided by mass; e.g. signal 2 at 1000 Da
            // gives count 0.002, mass 2 and mass² sum 2000.
            double s = 0, n = 0, m = 0, m2 = 0;
            foreach (var profile in profiles) for (int i = 0; i < w.Length; i++)
                if (w[i] > 0 && double.IsFinite(p.Axis[i]) && p.Axis[i] > 0)
                { double a = w[i] * profile[i], count = number ? a : a / p.Axis[i]; s += a; n += count; m += count * p.Axis[i]; m2 += count * p.Axis[i] * p.Axis[i]; }
            return (s, n, m, m2);
        }
        // Totals come from the band profiles only, so unassigned signal is left out of every
        // fraction.
        var total = Sums(p.Profiles);
        string P(double v, double all) => all > 0 ? (v / all).ToString("P1", c) : "—";
        // Mn is mass over count and Mw is mass² over mass; a zero denominator prints a dash.
        string M(double v, double d) => d > 0 ? (v / d).ToString("G4", c) : "—";
        string[] Row(string id, (double Signal, double Number, double Mass, double MassSquare) s) =>
            [id, P(s.Signal, total.Signal), response, P(s.Number, total.Number), P(s.Mass, total.Mass), M(s.Mass, s.Number), M(s.MassSquare, s.Mass)];
        // The global row comes first, then one row per band in stored order.
        return new(es ? ["Componente", "Fracción de señal", "Respuesta supuesta", "Fracción en número", "Fracción en masa", "Mn [Da]", "Mw [Da]"]
                      : ["Component", "Signal fraction", "Assumed response", "Number fraction", "Mass fraction", "Mn [Da]", "Mw [Da]"],
            [Row("Global", total), .. p.Bands.Select((b, k) => Row(b.Id, Sums([p.Profiles[k]])))],
            string.Format(c, T("Escenario ilustrativo de la proyección {0}: supone una señal proporcional a «{1}» y usa sólo la señal asignada a bandas; no es un resultado validado ni una fracción molar medida.",
                "Illustrative scenario of projection {0}: it assumes a signal proportional to '{1}' and uses only the signal assigned to bands; not a validated result or a measured molar fraction."),
                projectionHash[..Math.Min(12, projectionHash.Length)], response));
    }
}

/// <summary>A reviewer's population assessment of one band, bound to the projection hash.</summary>
public sealed class ProjectionPopulationEvidence
{
    /// <summary>
    /// From compares this hash with the projection hash, ignoring case.
    /// </summary>
    public string ProjectionSha256 { get; set; } = "";
    /// <summary>
    /// Must name an existing band Id, and each Id may be reviewed at most once.
    /// </summary>
    public string BandId { get; set; } = "";
    /// <summary>
    /// Must be non-blank; shown as the band's population review.
    /// </summary>
    public string Assessment { get; set; } = "";
    /// <summary>
    /// Optional text appended to the band's evidence description.
    /// </summary>
    public string Evidence { get; set; } = "";
}
