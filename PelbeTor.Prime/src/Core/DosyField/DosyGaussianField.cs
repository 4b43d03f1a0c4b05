using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using MathNet.Numerics.LinearAlgebra;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Descriptive 2-D Gaussian field over (ppm, log10 axis), bound to the map and axis it was fitted on.</summary>
public sealed class DosyGaussianField
{
    public DosyFieldOptions Options { get; set; } = new();
    public string MassModel { get; set; } = "";
    /// <summary>Fingerprint(raw, axis) of the input the field was fitted on.</summary>
    public string InputSha256 { get; set; } = "";
    public double RelativeError { get; set; }
    public DosyFieldComponent[] Components { get; set; } = [];

    /// <summary>SHA-256 of the map geometry, weights, exclusions and axis (uppercase hex).</summary>
    public static string Fingerprint(DosyMapResult raw, double[] axis)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var v in new[] { raw.Ppm, raw.WidthPpm, raw.MeasuredD, raw.Weights, axis })
        { hash.AppendData(BitConverter.GetBytes(v.Length)); hash.AppendData(MemoryMarshal.AsBytes(v.AsSpan())); }
        hash.AppendData(BitConverter.GetBytes(raw.Excluded.Length));
        hash.AppendData(raw.Excluded.Select(x => x ? (byte)1 : (byte)0).ToArray());
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Bin widths in log10 decades: edges at the log midpoints, outer edges half a step out; 0 for a non-finite or non-positive bin.</summary>
    public static double[] LogWidths(double[] axis)
    {
        double[] l = Array.ConvertAll(axis, q => double.IsFinite(q) && q > 0 ? Math.Log10(q) : double.NaN);
        var widths = new double[l.Length];
        for (int i = 0; i < l.Length; i++)
        {
            bool left = i > 0 && double.IsFinite(l[i - 1]), right = i + 1 < l.Length && double.IsFinite(l[i + 1]);
            double w = left && right ? (l[i + 1] - l[i - 1]) / 2 : left ? l[i] - l[i - 1] : right ? l[i + 1] - l[i] : double.NaN;
            widths[i] = double.IsFinite(l[i]) && double.IsFinite(w) ? Math.Abs(w) : 0;
        }
        return widths;
    }

    /// <summary>True when the screening excluded this spectral row from the map.</summary>
    public static bool Excluded(DosyMapResult raw, int row) => row < raw.Excluded.Length && raw.Excluded[row];

    public bool Matches(DosyMapResult raw, double[] axis, string massModel, DosyFieldOptions options) =>
        MassModel == massModel && InputSha256 == Fingerprint(raw, axis) && PrimeJson.Hash(Options) == PrimeJson.Hash(options);

    public void Validate()
    {
        static bool Finite(params double[] v) => v.All(double.IsFinite);
        if (Options is null || string.IsNullOrWhiteSpace(MassModel) || InputSha256?.Length != 64 || !InputSha256.All(Uri.IsHexDigit)
            || !double.IsFinite(RelativeError) || RelativeError < 0 || Components is null || Components.Length > Math.Max(1, Options.MaximumComponents))
            throw new InvalidDataException("Campo gaussiano 2D incompleto o fuera de sus opciones.");
        Options.Validate();
        foreach (var c in Components)
            if (c is null || !Finite(c.Amplitude, c.Ppm, c.SigmaPpm, c.MinimumPpm, c.MaximumPpm, c.LogCenter, c.SigmaLog) || c.Amplitude < 0
                || c.SigmaPpm <= 0 || c.SigmaLog <= 0 || c.MinimumPpm >= c.MaximumPpm || c.Ppm < c.MinimumPpm || c.Ppm > c.MaximumPpm
                || Options.MaximumSigmaPpm > 0 && c.SigmaPpm > Options.MaximumSigmaPpm || Options.MaximumSigmaLog10 > 0 && c.SigmaLog > Options.MaximumSigmaLog10)
                throw new InvalidDataException("Componente del campo gaussiano 2D no válido.");
    }

    /// <summary>Writes the field (JSON), its atom table and, when asked, each atom's ppm profile on the map's rows.</summary>
    public async Task ExportAsync(DosyMapResult raw, string folder, AnalysisSettings settings, bool recalibrate, bool writeComponentCsvs, CancellationToken ct = default)
    {
        Validate(); Directory.CreateDirectory(folder);
        await PrimeJson.SaveAsync(Path.Combine(folder, "campo_gaussiano_2d.json"), new
        {
            format = "pelbetor.prime.gaussian-field.v1", field = this, axisRecalibrated = recalibrate, projectSettings = settings,
            note = "Descriptive separable atoms over (ppm, log10 axis coordinate); atoms are not species."
        }, ct);
        var c = CultureInfo.InvariantCulture; string F(double v) => v.ToString("R", c);
        var table = new List<string> { "atom,amplitude,ppm,sigma_ppm,minimum_ppm,maximum_ppm,log10_center,center,sigma_log10" };
        table.AddRange(Components.Select((a, k) => string.Join(',', $"A{k + 1}", F(a.Amplitude), F(a.Ppm), F(a.SigmaPpm), F(a.MinimumPpm), F(a.MaximumPpm), F(a.LogCenter), F(Math.Pow(10, a.LogCenter)), F(a.SigmaLog))));
        await File.WriteAllLinesAsync(Path.Combine(folder, "atomos.csv"), table, ct);
        if (!writeComponentCsvs) return;
        for (int k = 0; k < Components.Length; k++)
        {
            ct.ThrowIfCancellationRequested();
            var a = Components[k];
            var lines = new List<string> { "ppm,excluded,spectral_factor" };
            lines.AddRange(raw.Ppm.Select((ppm, row) => $"{F(ppm)},{(Excluded(raw, row) ? 1 : 0)},{F(Excluded(raw, row) ? 0 : a.Amplitude * a.Spectral(ppm))}"));
            await File.WriteAllLinesAsync(Path.Combine(folder, $"atomo_A{k + 1}.csv"), lines, ct);
        }
    }

    /// <summary>The field as PrimeMassGaussianField factors (one per atom, split over disjoint covered intervals), sampled on the map's rows and
    /// axis; Covered marks the rows inside some atom's interval.</summary>
    internal (SampledMassField Values, bool[] Covered) Sample(double[] ppm, double[] axis)
    {
        var edges = Components.SelectMany(a => new[] { a.MinimumPpm, a.MaximumPpm }).Distinct().Order().ToArray();
        var intervals = edges.Zip(edges.Skip(1)).Where(e => Components.Any(a => a.MinimumPpm <= e.First && a.MaximumPpm >= e.Second))
            .Select(e => new MassFieldInterval { MinimumPpm = e.First, MaximumPpm = e.Second }).ToArray();
        var gaussian = new PrimeMassGaussianField
        {
            Intervals = intervals,
            Factors = [.. Components.Select(a => new MassFieldFactor
            {
                Spectral = [.. intervals.Select((s, i) => (s, i)).Where(x => a.MinimumPpm <= x.s.MinimumPpm && a.MaximumPpm >= x.s.MaximumPpm)
                    .Select(x => new MassFieldFactor.SpectralGaussian { Amplitude = a.Amplitude, Ppm = a.Ppm, SigmaPpm = a.SigmaPpm, Interval = x.i })],
                Mass = [new MassFieldFactor.MassGaussian { Amplitude = 1, LogMass = a.LogCenter, SigmaLogMass = a.SigmaLog }]
            })]
        };
        double[] log = Array.ConvertAll(axis, q => double.IsFinite(q) && q > 0 ? Math.Log10(q) : 0);
        return (gaussian.Sample(ppm, log), Array.ConvertAll(ppm, p => intervals.Any(s => p >= s.MinimumPpm && p <= s.MaximumPpm)));
    }
}

/// <summary>One separable atom: Amplitude · G(ppm; Ppm, SigmaPpm) on [MinimumPpm, MaximumPpm] · G(log10 q; LogCenter, SigmaLog).</summary>
public sealed class DosyFieldComponent
{
    public double Amplitude { get; set; }
    public double Ppm { get; set; }
    public double SigmaPpm { get; set; }
    public double MinimumPpm { get; set; }
    public double MaximumPpm { get; set; }
    public double LogCenter { get; set; }
    public double SigmaLog { get; set; }

    /// <summary>Unit-height spectral Gaussian on [MinimumPpm, MaximumPpm], cut beyond 8 σ as PrimeMassGaussianField.Sample does.</summary>
    internal double Spectral(double ppm) { double z = (ppm - Ppm) / SigmaPpm; return ppm >= MinimumPpm && ppm <= MaximumPpm && Math.Abs(z) <= 8 ? Math.Exp(-.5 * z * z) : 0; }
    internal double Log(double log10) { double z = (log10 - LogCenter) / SigmaLog; return Math.Exp(-.5 * z * z); }
}

/// <summary>Fits the descriptive 2-D Gaussian dictionary of a map (protocol and atom cap from DosyFieldOptions).</summary>
/// <remarks>"dictionary-v3-separable": orthogonal matching pursuit (Pati, Rezaiifar &amp; Krishnaprasad 1993) with every amplitude refitted by
/// Lawson–Hanson NNLS after each atom, atoms confined to the contiguous ppm support of their seed. "legacy-v1": plain matching pursuit
/// (Mallat &amp; Zhang 1993) with atoms over the whole ppm span and amplitudes fixed when chosen. Both seed each atom at the largest residual
/// density and size it by the residual's local moments, widths capped by the options.</remarks>
public static class DosyFieldFitter
{
    /// <summary>Stop when the largest residual density falls below this fraction of the map's maximum density.</summary>
    const double StopFraction = .01;
    /// <summary>Stop when an atom lowers the squared error by less than this fraction of the signal energy (1 %).</summary>
    const double MinimumGain = 1e-2;
    /// <summary>An atom's seed support: contiguous cells above this fraction of the seed's residual.</summary>
    const double SupportFraction = .05;

    sealed class Atom(DosyFieldComponent c, double[] p, double[] g, int first, int last, double b)
    { public DosyFieldComponent C = c; public double[] P = p, G = g; public int First = first, Last = last; public double B = b, X; }

    public static DosyGaussianField Fit(DosyMapResult raw, double[] axis, string massModel, DosyFieldOptions options,
        IProgress<string>? progress, CancellationToken ct)
    {
        options.Validate();
        int rows = raw.Ppm.Length, n = axis.Length;
        if (raw.Weights.Length != rows * n || raw.WidthPpm.Length != rows) throw new InvalidDataException("La geometría del mapa no coincide con su eje.");
        bool legacy = options.Protocol == "legacy-v1";
        double[] v = DosyGaussianField.LogWidths(axis), l = Array.ConvertAll(axis, q => double.IsFinite(q) && q > 0 ? Math.Log10(q) : double.NaN);
        bool[] active = [.. Enumerable.Range(0, rows).Select(r => !DosyGaussianField.Excluded(raw, r))];
        var y = new double[rows * n];
        double energy = 0, top = 0;
        for (int r = 0; r < rows; r++) if (active[r]) for (int c = 0; c < n; c++) if (v[c] > 0)
            { double d = y[r * n + c] = raw.Weights[r * n + c] / v[c]; energy += raw.WidthPpm[r] * v[c] * d * d; top = Math.Max(top, d); }
        if (top > 0) for (int i = 0; i < y.Length; i++) y[i] /= top;
        energy = top > 0 ? energy / (top * top) : 0;
        double spanLow = Enumerable.Range(0, rows).Where(r => active[r]).Select(r => raw.Ppm[r] - raw.WidthPpm[r] / 2).DefaultIfEmpty(0).Min();
        double spanHigh = Enumerable.Range(0, rows).Where(r => active[r]).Select(r => raw.Ppm[r] + raw.WidthPpm[r] / 2).DefaultIfEmpty(0).Max();
        var residual = (double[])y.Clone(); var atoms = new List<Atom>(); double sse = energy;
        while (atoms.Count < options.MaximumComponents && energy > 0)
        {
            ct.ThrowIfCancellationRequested();
            int seed = -1;
            for (int i = 0; i < y.Length; i++) if (active[i / n] && v[i % n] > 0 && (seed < 0 || residual[i] > residual[seed])) seed = i;
            if (seed < 0 || residual[seed] <= StopFraction) break;
            var atom = Seed(raw, l, v, active, residual, seed / n, seed % n, options, legacy ? (spanLow, spanHigh) : null);
            atom.B = Inner(raw, v, atom, y);
            var previous = atoms.Select(a => a.X).ToArray();
            atoms.Add(atom);
            if (legacy) atom.X = Math.Max(0, Inner(raw, v, atom, residual) / Gram(raw, v, atom, atom));
            else Refit(raw, v, atoms);
            double next = Residual(raw, v, active, y, atoms, residual, n);
            if (sse - next < MinimumGain * energy)
            {
                atoms.RemoveAt(atoms.Count - 1); for (int k = 0; k < atoms.Count; k++) atoms[k].X = previous[k];
                Residual(raw, v, active, y, atoms, residual, n); break;
            }
            sse = next;
            if (atoms.Count % 8 == 0) progress?.Report($"Campo gaussiano 2D: {atoms.Count} átomos");
        }
        atoms.RemoveAll(a => !(a.X > 0));
        foreach (var a in atoms) a.C.Amplitude = a.X * top;
        return new DosyGaussianField
        {
            Options = PrimeJson.Clone(options), MassModel = massModel, InputSha256 = DosyGaussianField.Fingerprint(raw, axis),
            RelativeError = energy > 0 ? Math.Sqrt(Math.Max(0, Residual(raw, v, active, y, atoms, residual, n)) / energy) : 0,
            Components = [.. atoms.Select(a => a.C)]
        };
    }

    static Atom Seed(DosyMapResult raw, double[] l, double[] v, bool[] active, double[] residual, int row, int col, DosyFieldOptions o, (double, double)? span)
    {
        int rows = raw.Ppm.Length, n = l.Length; double limit = SupportFraction * residual[row * n + col];
        int r0 = row, r1 = row, c0 = col, c1 = col;
        while (r0 > 0 && active[r0 - 1] && residual[(r0 - 1) * n + col] > limit) r0--;
        while (r1 + 1 < rows && active[r1 + 1] && residual[(r1 + 1) * n + col] > limit) r1++;
        while (c0 > 0 && v[c0 - 1] > 0 && residual[row * n + c0 - 1] > limit) c0--;
        while (c1 + 1 < n && v[c1 + 1] > 0 && residual[row * n + c1 + 1] > limit) c1++;
        // Local moments of the positive residual; the bin's own width adds its uniform variance (w²/12).
        double su = 0, sp = 0, spp = 0, sl = 0, sll = 0;
        for (int r = r0; r <= r1; r++) for (int c = c0; c <= c1; c++)
        {
            double m = Math.Max(0, residual[r * n + c]) * raw.WidthPpm[r] * v[c];
            su += m; sp += m * raw.Ppm[r]; spp += m * raw.Ppm[r] * raw.Ppm[r]; sl += m * l[c]; sll += m * l[c] * l[c];
        }
        double ppm = sp / su, logCenter = sl / su;
        double sigmaPpm = Math.Min(o.MaximumSigmaPpm, Math.Sqrt(Math.Max(0, spp / su - ppm * ppm) + raw.WidthPpm[row] * raw.WidthPpm[row] / 12));
        double sigmaLog = Math.Min(o.MaximumSigmaLog10, Math.Sqrt(Math.Max(0, sll / su - logCenter * logCenter) + v[col] * v[col] / 12));
        var (min, max) = span ?? (Enumerable.Range(r0, r1 - r0 + 1).Min(r => raw.Ppm[r] - raw.WidthPpm[r] / 2), Enumerable.Range(r0, r1 - r0 + 1).Max(r => raw.Ppm[r] + raw.WidthPpm[r] / 2));
        var atom = new DosyFieldComponent { Ppm = Math.Clamp(ppm, min, max), SigmaPpm = sigmaPpm, MinimumPpm = min, MaximumPpm = max, LogCenter = logCenter, SigmaLog = sigmaLog };
        double[] p = new double[rows], g = new double[n];
        int first = rows, last = -1;
        for (int r = 0; r < rows; r++) if (active[r] && (p[r] = atom.Spectral(raw.Ppm[r])) > 0) { first = Math.Min(first, r); last = r; }
        for (int k = 0; k < n; k++) if (v[k] > 0) g[k] = atom.Log(l[k]);
        return new Atom(atom, p, g, first, last, 0);
    }

    /// <summary>⟨a, field⟩ with cell weights WidthPpm × log width (the field is density, ppm-major).</summary>
    static double Inner(DosyMapResult raw, double[] v, Atom a, double[] field)
    {
        double s = 0; int n = v.Length;
        for (int r = a.First; r <= a.Last; r++) if (a.P[r] != 0)
        { double t = 0; for (int c = 0; c < n; c++) t += v[c] * a.G[c] * field[r * n + c]; s += raw.WidthPpm[r] * a.P[r] * t; }
        return s;
    }

    /// <summary>Separable Gram entry: (Σ_rows WidthPpm p_i p_j)(Σ_cols width g_i g_j).</summary>
    static double Gram(DosyMapResult raw, double[] v, Atom a, Atom b)
    {
        double sp = 0, sg = 0;
        for (int r = Math.Max(a.First, b.First); r <= Math.Min(a.Last, b.Last); r++) sp += raw.WidthPpm[r] * a.P[r] * b.P[r];
        for (int c = 0; c < v.Length; c++) sg += v[c] * a.G[c] * b.G[c];
        return sp * sg;
    }

    /// <summary>All amplitudes by NNLS on the normal equations: min xᵀGx − 2bᵀx, through G = LLᵀ as ‖Lᵀx − L⁻¹b‖².</summary>
    static void Refit(DosyMapResult raw, double[] v, List<Atom> atoms)
    {
        int k = atoms.Count; var g = Matrix<double>.Build.Dense(k, k);
        for (int i = 0; i < k; i++) for (int j = 0; j <= i; j++) g[i, j] = g[j, i] = Gram(raw, v, atoms[i], atoms[j]);
        double ridge = 1e-12 * Enumerable.Range(0, k).Max(i => g[i, i]);
        for (int i = 0; i < k; i++) g[i, i] += ridge;
        var lower = g.Cholesky().Factor;
        var x = Nnls.Solve(lower.Transpose(), lower.Solve(Vector<double>.Build.Dense([.. atoms.Select(a => a.B)])));
        for (int i = 0; i < k; i++) atoms[i].X = x[i];
    }

    /// <summary>residual = y − Σ X p gᵀ on active rows and valid columns; returns the weighted squared error.</summary>
    static double Residual(DosyMapResult raw, double[] v, bool[] active, double[] y, List<Atom> atoms, double[] residual, int n)
    {
        Array.Copy(y, residual, y.Length);
        foreach (var a in atoms) if (a.X != 0)
            for (int r = a.First; r <= a.Last; r++) if (a.P[r] != 0) { double s = a.X * a.P[r]; for (int c = 0; c < n; c++) residual[r * n + c] -= s * a.G[c]; }
        double sse = 0;
        for (int r = 0; r < raw.Ppm.Length; r++) if (active[r]) for (int c = 0; c < n; c++) if (v[c] > 0) sse += raw.WidthPpm[r] * v[c] * residual[r * n + c] * residual[r * n + c];
        return sse;
    }
}

/// <summary>What the map shows: density per log10 coordinate, ppm-major (Density[ppm * axis.Length + column]), and its ppm-integrated projection.</summary>
public sealed class DosyFieldDisplay
{
    private readonly string representation;
    private readonly DosyGaussianField? field;
    public double[] Density { get; }
    public double Maximum { get; }
    /// <summary>Active density per log10 coordinate integrated over ppm (excluded rows skipped), one value per axis bin.</summary>
    public double[] Projection { get; }

    public DosyFieldDisplay(DosyMapResult raw, double[] axis, DosyGaussianField? field, string representation)
    {
        this.representation = representation; this.field = field;
        if (representation is not ("original" or "model")) throw new ArgumentException("Representación del mapa desconocida.", nameof(representation));
        if (representation == "model" && field is null) throw new InvalidDataException("La vista modelada requiere su campo gaussiano 2D; recalcule la vista.");
        int n = axis.Length, rows = raw.Ppm.Length;
        if (raw.Weights.Length != rows * n || raw.WidthPpm.Length != rows)
            throw new InvalidDataException("La geometría del mapa no coincide con su eje.");
        double[] widths = DosyGaussianField.LogWidths(axis);
        // Model view: rows inside an atom's interval show the field; the others keep their original signal.
        var (model, covered) = representation == "model" ? field!.Sample(raw.Ppm, axis) : (null, null);
        Density = new double[rows * n]; Projection = new double[n];
        for (int row = 0; row < rows; row++)
            if (!DosyGaussianField.Excluded(raw, row))
                for (int col = 0; col < n; col++)
                    if (widths[col] > 0)
                    {
                        double d = covered?[row] == true ? model!.Value(row, col) : raw.Weights[row * n + col] / widths[col];
                        Density[row * n + col] = d; Projection[col] += d * raw.WidthPpm[row];
                    }
        Maximum = Density.Length == 0 ? 0 : Density.Max();
    }

    public string Summary(string lang)
    {
        bool es = lang == "es"; var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        return representation == "model" && field is not null
            ? string.Format(culture, es ? "Vista modelada: {0} átomos gaussianos 2D descriptivos + señal conservada; error relativo {1:P2}. Los átomos no son especies."
                : "Model view: {0} descriptive 2D Gaussian atoms + preserved signal; relative error {1:P2}. Atoms are not species.", field.Components.Length, field.RelativeError)
            : string.Format(culture, es ? "Vista original: densidad por década del eje; máximo {0:G4}." : "Original view: density per axis decade; maximum {0:G4}.", Maximum);
    }
}

/// <summary>Where a reference's measured D falls on a map axis (log-log interpolation over the measured-D grid).</summary>
public static class DosyReferenceCoordinate
{
    public static bool TryGet(double[] measuredD, double referenceD, double[] axis, out double coordinate)
    {
        coordinate = double.NaN;
        if (!double.IsFinite(referenceD) || referenceD <= 0 || measuredD.Length < 2 || axis.Length != measuredD.Length) return false;
        for (int i = 0; i + 1 < measuredD.Length; i++)
        {
            double d0 = measuredD[i], d1 = measuredD[i + 1], a0 = axis[i], a1 = axis[i + 1];
            if (!(d0 > 0 && d1 > d0 && referenceD >= d0 && referenceD <= d1)) continue;
            if (!(double.IsFinite(a0) && a0 > 0 && double.IsFinite(a1) && a1 > 0)) return false;
            double t = Math.Log(referenceD / d0) / Math.Log(d1 / d0);
            coordinate = Math.Exp(Math.Log(a0) + t * Math.Log(a1 / a0));
            return double.IsFinite(coordinate);
        }
        return false;
    }
}
