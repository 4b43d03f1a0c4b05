/*
 * Estimates per-window chemical-shift corrections that line each spectrum of a study up with one
 * anchor spectrum, and applies the accepted ones to a copy. Analyze picks the anchor and builds
 * point-index windows, either from the user's intervals or from merged peak-centred windows split
 * at quiet valleys. For each window it scores every spectrum against the anchor with a zero-padded
 * FFT cross-correlation kernel, then runs the best lag through SNR, edge, correlation, shape,
 * threshold, ambiguity and area checks, ending as reference, aligned, shift or unresolved. Apply
 * needs a review note and reruns Analyze, requiring an identical hash before it shifts selected
 * windows in a clone. AddAdvice folds either the stored alignment or a matching audit into an
 * assistant context.
 */
namespace PelbeTor.Prime;

using System.Numerics;

/// <summary>Modified iCOshift v2: automatic splitting at quiet valleys, different (lower) default significance thresholds for shifted areas.</summary>
public static class SpectralAlignment {
    public const string Version = "icoshift-prime-modified-v2";
    public const string LegacyVersion = "icoshift-csharp-dosy-v1";
    public const string MatlabArchiveSha256 =
        "6953FEAD9D6CA84F2E9EF6C41D09BF67ABC1ECB194F8D45C21403245A690336B";
    public const string UpstreamCommit = "1b820a0f6124d9637695ce234f56e1a54f05a379";
    public static bool KnownVersion(string version) => version is Version or LegacyVersion;
    /// <summary>
    /// Every tag except the current one, including unknown tags, gets the historical label with the
    /// tag itself appended.
    /// </summary>
    public static string DisplayName(string version) => version switch {
        Version => "iCOshift-Prime · versión propia modificada v2 (C#)",
        _ => "iCOshift-C# · adaptación histórica (" + version + ")"
    };
    /// <summary>
    /// The default limit is about three axis points but at least 0.04 ppm. The 3.01 factor keeps
    /// floor(limit/step) at 3 despite rounding. With a 0.01 ppm step, 3.01×0.01 = 0.0301, so 0.04
    /// wins and Analyze gets radius 4.
    /// </summary>
    public static AlignmentOptions Defaults(PrimeStudy study) => new() {
        MaximumShiftPpm = Math.Max(0.04, 3.01 * (study.Ppm[0] - study.Ppm[1]))
    };

    /// <summary>Normalized cross-correlation of a target vector with every integer shift (FFT cross-power spectrum). The target spectrum and the reusable buffers are precomputed.</summary>
    public static double[] Correlations(double[] target, double[] signal, int radius) {
        // The result has 2·radius+1 entries, and entry k+radius is the score for lag k. A positive
        // k means signal[n+k] lines up with target[n].
        var kernel = new CorrelationKernel(target, radius);
        return kernel.Evaluate(signal);
    }
    /// <summary>
    /// Output point i reads interval[i+sourceOffset], clamped so the vacated end repeats the edge
    /// value. For [1,2,3,4], offset 1 gives [2,3,4,4] and offset -1 gives [1,1,2,3].
    /// </summary>
    public static double[] Shift(double[] interval, int sourceOffset) =>
        Enumerable.Range(0, interval.Length)
            .Select(i => interval[Math.Clamp(i + sourceOffset, 0, interval.Length - 1)])
            .ToArray();

    public static AlignmentAudit Analyze(PrimeStudy study, AlignmentOptions? options = null,
        IProgress<string>? progress = null, CancellationToken ct = default) {
        study.Validate(false);
        Signals.EnsureConventional(study);
        var opt = PrimeJson.Clone(options ?? Defaults(study));
        opt.Validate();
        ct.ThrowIfCancellationRequested();
        // The anchor is the requested experiment number if one is set. Otherwise it is the row
        // with the lowest BSi when BSi has one value per row, or else row 0. A requested number
        // absent from the rows yields -1, which the next line rejects.
        int exp = opt.ReferenceExperiment is { } preferred
            ? Array.FindIndex(study.Rows, r => r.Experiment == preferred)
            : study.BSi.Length == study.Rows.Length ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
        if (exp < 0) throw new ArgumentException("El experimento ancla no está en esta rampa.");
        double step = study.Ppm[0] - study.Ppm[1];
        // The 1e-8 guard stops floor from losing a point when the ratio lands just under an
        // integer, e.g. 0.04/0.01 evaluated as 3.9999999. The radius must then be at least one
        // point and at most a quarter of the axis.
        int radius = (int)Math.Floor(opt.MaximumShiftPpm / step + 1e-8);
        if (radius < 1) throw new ArgumentException(
            $"El desplazamiento máximo es menor que un punto ({step:G4} ppm). Use espectros con menor agrupación o amplíe el límite.");
        if (radius > study.Ppm.Length / 4) throw new ArgumentException("Límite de desplazamiento demasiado amplio para este eje.");
        var intervals = BuildIntervals(study, exp, opt, radius);
        var regions = new List<AlignmentRegion>();
        // Noise is computed once per whole spectrum and reused as the SNR and shape-check scale in
        // every window.
        var noise = study.Spectra.Select(Signals.Noise).ToArray();
        foreach (var (first, last) in intervals) {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Desalineamiento · intervalo {regions.Count + 1}/{intervals.Length}");
            // The anchor's window, minus its linear edge baseline, is the correlation target for
            // every row of this window.
            var target = RemoveEdgeBaseline(study.Spectra[exp][first..(last + 1)]);
            // Reuses the target's FFT for all spectra in this window.
            var kernel = new CorrelationKernel(target, radius);
            var estimates = new AlignmentEstimate[study.Rows.Length];
            for (int r = 0; r < estimates.Length; r++) {
                ct.ThrowIfCancellationRequested();
                var raw = study.Spectra[r][first..(last + 1)];
                var signal = RemoveEdgeBaseline(raw);
                // SNR here is the highest baseline-corrected point of this window over the
                // spectrum's whole-spectrum noise.
                double snr = signal.Max() / noise[r];
                int experiment = study.Rows[r].Experiment;
                // Builds a rejection: no lag and no ppm value, only the scores at lag 0 and at the
                // best lag, plus the reason.
                AlignmentEstimate Unknown(string why, double before = 0, double after = 0) =>
                    new(experiment, null, null, before, after, snr, 0, "unresolved", why);
                // This also fails when the anchor window itself is weak, and it runs before the
                // reference case. In that situation every row, the anchor included, is unresolved.
                if (snr < opt.MinimumSnr || target.Max() / noise[exp] < opt.MinimumSnr) {
                    estimates[r] = Unknown("SNR insuficiente: no se infiere un desplazamiento desde ruido o atenuación extrema.");
                    continue;
                }
                if (r == exp) {
                    estimates[r] = new(experiment, 0, 0, 1, 1, snr, 0, "reference", "Espectro medido de referencia; amplitud conservada.");
                    continue;
                }
                // Uses the same lag convention as Correlations: index k+radius holds lag k.
                var correlation = kernel.Evaluate(signal);
                // Takes the highest score. Rounding to 12 digits turns near-equal scores into
                // ties, and ties go to the smallest |k|. For equal |k| the negative lag wins,
                // because the range is listed from -radius upward and the sort is stable.
                int k = Enumerable.Range(-radius, 2 * radius + 1)
                    .OrderByDescending(j => Math.Round(correlation[j + radius], 12))
                    .ThenBy(Math.Abs)
                    .First();
                // before is the score at lag 0, i.e. the unshifted overlap; best is the score at
                // the chosen lag.
                double best = correlation[k + radius], before = correlation[radius];
                // A maximum at ±radius may continue beyond the search range, so its lag is not
                // trusted.
                if (Math.Abs(k) == radius) {
                    estimates[r] = Unknown($"Máximo en el borde de búsqueda: revise el intervalo/límite.", before, best);
                    continue;
                }
                if (best < opt.MinimumCorrelation) {
                    estimates[r] = Unknown("La forma no es comparable: posible solapamiento, fase, cambio de proporciones o ruido.", before, best);
                    continue;
                }
                // Shape is compared after shifting the signal by k, so it is measured where the
                // correlation peak put it.
                var shape = CheckShape(target, signal, k, noise[r], noise[exp]);
                if (shape.RelativeResidual > shape.AllowedResidual) {
                    estimates[r] = Unknown(
                        "La forma cambia más que el ruido/resolución: posible difusión diferencial o solapamiento. No se fuerza una traslación.",
                        before, best) with { Shape = shape };
                    continue;
                }
                // Small lags are reported as aligned with zero shift. That covers lag 0, a lag
                // below MinimumShiftPpm in ppm, or a gain over lag 0 below MinimumGain. Example:
                // step 0.01 and k=1 give 0.01 ppm.
                if (k == 0 || Math.Abs(k) * step < opt.MinimumShiftPpm || best - before < opt.MinimumGain) {
                    estimates[r] = new(experiment, 0, 0, before, best, snr, 0, "aligned",
                        "Sin desplazamiento significativo con estos umbrales; no demuestra deriva cero.") { Shape = shape };
                    continue;
                }
                // Flags any other interior local maximum lying more than two lags from the winner
                // and within 0.003 of its score. With best 0.950, a second peak at 0.948 rejects
                // the row; one at 0.940 does not.
                if (Enumerable.Range(1, correlation.Length - 2).Any(j => Math.Abs(j - (k + radius)) > 2 && correlation[j] >= correlation[j - 1]
                    && correlation[j] >= correlation[j + 1] && best - correlation[j] < 0.003)) {
                    estimates[r] = Unknown("Correlación ambigua: más de un desplazamiento compatible.", before, best);
                    continue;
                }
                // lost spans the |k| points Shift drops or fills, plus one. Signal above 3% of the
                // window peak in either end block means the line reaches the window edge.
                int lost = Math.Abs(k) + 1;
                double edge = Enumerable.Concat(signal.Take(lost), signal.TakeLast(lost)).Max(Math.Abs) / Math.Max(signal.Max(), 1e-300);
                double originalArea = signal.Sum(Math.Abs);
                int moved = Math.Abs(k);
                // For k>0 Shift drops the first |k| points and repeats the last point |k| times;
                // for k<0 it does the reverse. Both parts are taken as fractions of the absolute
                // baseline-corrected area.
                double lostArea = (k > 0 ? signal.Take(moved) : signal.TakeLast(moved)).Sum(Math.Abs) / Math.Max(originalArea, 1e-300);
                double filledArea = moved * Math.Abs(k > 0 ? signal[^1] : signal[0]) / Math.Max(originalArea, 1e-300);
                // Measured on the raw slice, so baseline offsets removed from signal still count.
                // It is the net sum change caused by shifting, divided by the same absolute area.
                double areaChange = Math.Abs(Shift(raw, k).Zip(raw, (a, b) => a - b).Sum()) / Math.Max(originalArea, 1e-300);
                shape = shape with { LostAreaFraction = lostArea, FilledAreaFraction = filledArea };
                if (edge > 0.03 || lostArea + filledArea > opt.MaximumAreaChange || areaChange > opt.MaximumAreaChange) {
                    estimates[r] = Unknown("Señal en los bordes o cambio de área/línea base: revise el intervalo y el procesado; no se recorta la señal.",
                        before, best) with { Shape = shape, AreaChange = areaChange };
                    continue;
                }
                // The ppm value is -k·step. The signal's features sit k points later than the
                // anchor's, and ppm falls as the index rises, so they lie k·step ppm lower.
                estimates[r] = new(experiment, k, -k * step, before, best, snr, areaChange, "shift",
                    "Desplazamiento candidato; forma y bordes comprobados. Requiere revisión visual y confirmación.") { Shape = shape };
            }
            // Region ids are 1-based in creation order. The lower ppm bound is Ppm[last] because
            // ppm falls as the index rises.
            regions.Add(new(regions.Count + 1, first, last, study.Ppm[last], study.Ppm[first], estimates));
        }
        return new(Version, study.Fingerprint, study.Rows[exp].Experiment, step, opt, [.. regions]);
    }

    /// <summary>
    /// Subtracts the straight line through the median of the first n points and the median of the
    /// last n points, each placed at the centre of its block. For 60 points n=5, the centres are 2
    /// and 57, and their distance 55 = 60−5 matches the slope's denominator.
    /// </summary>
    static double[] RemoveEdgeBaseline(double[] raw) {
        int n = Math.Clamp(raw.Length / 12, 3, 16);
        double a = Signals.Median(raw.Take(n)), b = Signals.Median(raw.TakeLast(n)), slope = (b - a) / (raw.Length - n);
        return raw.Select((x, j) => x - a - slope * (j - (n - 1) * .5)).ToArray();
    }

    /// <summary>Shape check of the shifted line after max-abs normalization of both vectors. A first-derivative term absorbs small residual displacement/broadening; the remaining residual is compared with the noise-based allowance.</summary>
    static AlignmentShapeEvidence CheckShape(double[] target, double[] signal, int shift, double noise, double targetNoise) {
        // Both vectors are scaled to a peak magnitude of 1. The 1e-300 floor avoids division by
        // zero for flat input.
        double ts = Math.Max(target.Max(Math.Abs), 1e-300), ys = Math.Max(signal.Max(Math.Abs), 1e-300);
        var a = target.Select(x => x / ts).ToArray();
        var b = Shift(signal, shift).Select(x => x / ys).ToArray();
        var d = new double[a.Length];
        // Central-difference derivative of the normalized target; its two end points stay zero.
        for (int j = 1; j < a.Length - 1; j++) d[j] = (a[j + 1] - a[j - 1]) * .5;
        double aa = 0, dd = 0, ad = 0, ab = 0, db = 0, bb = 0;
        for (int i = 0; i < a.Length; i++) {
            aa += a[i] * a[i]; dd += d[i] * d[i]; ad += a[i] * d[i]; ab += a[i] * b[i]; db += d[i] * b[i]; bb += b[i] * b[i];
        }
        // Least-squares fit of the shifted signal as vk·a + wide·d through the 2×2 normal
        // equations. When the determinant is near zero, e.g. a flat derivative, only the amplitude
        // is fitted.
        double det = aa * dd - ad * ad, vk = det > 1e-25 ? (ab * dd - db * ad) / det : ab / Math.Max(aa, 1e-300), wide = det > 1e-25 ? (db * aa - ab * ad) / det : 0;
        // m is the derivative weight relative to amplitude, capped at ±0.55 so only small residual
        // displacement or broadening is absorbed. The amplitude is then refitted for the fixed
        // shape a+m·d and kept non-negative.
        double m = vk > 0 ? Math.Clamp(wide / vk, -.55, .55) : 0, shapeAa = aa + 2 * m * ad + m * m * dd;
        vk = Math.Max(0, (ab + m * db) / Math.Max(shapeAa, 1e-300));
        double res = 0;
        for (int i = 0; i < a.Length; i++) res += Math.Pow(b[i] - vk * (a[i] + m * d[i]), 2);
        // This is the residual that noise alone would produce. Both vectors' noise is scaled as
        // they were normalized, summed over all points and taken relative to the signal's norm.
        // The limit is 3.5 times that, held between 1.2% and 6%.
        double allowed = Math.Sqrt(a.Length * (Math.Pow(noise / ys, 2) + Math.Pow(vk * targetNoise / ts, 2)) / Math.Max(bb, 1e-300));
        // Area fractions start at zero here; Analyze fills them in once a lag passes the shape
        // test.
        return new(Math.Sqrt(res / Math.Max(bb, 1e-300)), Math.Clamp(3.5 * allowed, .012, .06), m, 0, 0,
            "edge-baseline + amplitude/derivative diagnostic; output not rescaled");
    }

    /// <summary>
    /// Splits each automatic window at wide valleys where every strong spectrum is quiet, so each
    /// side can be correlated with its own lag.
    /// </summary>
    static (int First, int Last)[] SplitAtQuietValleys(PrimeStudy s, (int First, int Last)[] intervals, int anchor, int radius) {
        var result = new List<(int, int)>();
        var noise = s.Spectra.Select(Signals.Noise).ToArray();
        // The minimum piece length is 12 points, or 2·radius+5 when larger, the same floor
        // BuildIntervals applies. Radius 4 gives 13.
        int minimum = Math.Max(12, 2 * radius + 5);
        foreach (var (first, last) in intervals) {
            var quiet = Enumerable.Repeat(true, last - first + 1).ToArray();
            var anchorSignal = Array.Empty<double>();
            for (int k = 0; k < s.Rows.Length; k++) {
                var signal = RemoveEdgeBaseline(s.Spectra[k][first..(last + 1)]);
                double peak = signal.Max();
                if (k == anchor) anchorSignal = signal;
                // Spectra whose window peak is under 12× their noise do not vote, so weak or
                // strongly attenuated rows cannot block a split.
                if (peak < 12 * noise[k]) continue;
                // A point stays quiet only if it is below 2% of the peak plus 3× noise in every
                // voting spectrum.
                for (int j = 0; j < quiet.Length; j++) quiet[j] &= Math.Abs(signal[j]) < .02 * peak + 3 * noise[k];
            }
            int start = 0;
            for (int j = 0; j < quiet.Length;) {
                if (!quiet[j]) {
                    j++;
                    continue;
                }
                // Each run of quiet points is a candidate valley, cut at its midpoint.
                int valley = j;
                while (j < quiet.Length && quiet[j]) j++;
                int split = (valley + j) / 2;
                // A split needs a run of at least 2·radius+3 points, minimum length on both sides,
                // and an anchor peak of 12× anchor noise on each side. With radius 4 the run needs
                // 11 points.
                if (j - valley >= 2 * radius + 3 && split - start >= minimum && quiet.Length - split >= minimum
                    && anchorSignal[start..split].Max() >= 12 * noise[anchor] && anchorSignal[split..].Max() >= 12 * noise[anchor]) {
                    result.Add((first + start, first + split - 1));
                    start = split;
                }
            }
            // The stretch from the last accepted split to the window end is always emitted, so a
            // window with no qualifying valley comes back whole.
            result.Add((first + start, last));
        }
        return [.. result];
    }

    static (int First, int Last)[] BuildIntervals(PrimeStudy s, int anchor, AlignmentOptions o, int radius) {
        var manual = o.Intervals;
        bool automatic = manual.Length == 0;
        if (manual.Length == 0) {
            // Detect receives a shallow study copy with the anchor spectrum in slot 0. The outer
            // array is copied before the swap, so s.Spectra stays unchanged.
            var anchored = new PrimeStudy {
                Ppm = s.Ppm, Spectra = s.Spectra, Rows = s.Rows, BSi = [], SourceProcessNumber = s.SourceProcessNumber, SpectralBinPoints = s.SpectralBinPoints
            };
            anchored.Spectra = [.. s.Spectra];
            anchored.Spectra[0] = s.Spectra[anchor];
            manual = Signals.Detect(anchored, 12, 0.08)
                .OrderByDescending(p => p.Height).Take(60)
                .Select(p => {
                    // Each of the 60 tallest peaks gets a window of ±max(4×maximum shift, 3×FWHM),
                    // clipped to the axis. With a 0.04 ppm limit and a 0.02 ppm FWHM the margin is
                    // 0.16 ppm.
                    double margin = Math.Max(4 * o.MaximumShiftPpm, 3 * p.FwhmPpm);
                    return new AlignmentInterval(Math.Max(s.Ppm[^1], p.Ppm - margin), Math.Min(s.Ppm[0], p.Ppm + margin));
                })
                .OrderByDescending(r => r.MaximumPpm).ToArray();
            var merged = new List<AlignmentInterval>();
            foreach (var r in manual) {
                // Windows are visited from high to low ppm and merged while they overlap. For
                // example, [3.34,3.66] then [3.24,3.56] overlap because 3.56 ≥ 3.34, so they merge
                // into [3.24,3.66].
                if (merged.Count > 0 && r.MaximumPpm >= merged[^1].MinimumPpm)
                    merged[^1] = merged[^1] with { MinimumPpm = Math.Min(merged[^1].MinimumPpm, r.MinimumPpm) };
                else merged.Add(r);
            }
            manual = [.. merged];
        }
        var result = manual.Select(r => {
            if (r.MinimumPpm < s.Ppm[^1] - 1e-8 || r.MaximumPpm > s.Ppm[0] + 1e-8) throw new ArgumentException("Intervalo fuera del eje medido.");
            var indexes = Enumerable.Range(0, s.Ppm.Length).Where(j => s.Ppm[j] >= r.MinimumPpm && s.Ppm[j] <= r.MaximumPpm).ToArray();
            // A window shorter than the minimum is dropped silently when it was found
            // automatically, but rejected with an error when the user gave it.
            if (indexes.Length < Math.Max(12, 2 * radius + 5)) {
                if (automatic) return (First: -1, Last: -1);
                throw new ArgumentException("Intervalo demasiado corto para el desplazamiento permitido.");
            }
            return (First: indexes[0], Last: indexes[^1]);
        }).Where(x => x.First >= 0).OrderBy(x => x.First).ToArray();
        // After sorting by first index, each range must start past the previous range's last
        // index.
        for (int i = 1; i < result.Length; i++) if (result[i].First <= result[i - 1].Last) throw new ArgumentException("Los intervalos manuales no pueden solaparse.");
        return automatic ? SplitAtQuietValleys(s, result, anchor, radius) : result;
    }

    /// <summary>Correlation kernel for one target: the conjugated target spectrum and the padded FFT length are fixed at construction, and the workspace is reused across calls.</summary>
    private sealed class CorrelationKernel {
        /// <summary>
        /// Holds the conjugated FFT of the unit-energy, zero-padded target.
        /// </summary>
        private readonly Complex[] _spectrum;
        private readonly Complex[] _work;
        private readonly int _length, _radius;
        private readonly bool _empty;

        public CorrelationKernel(double[] target, int radius) {
            if (target.Length < 4 || radius < 1 || radius >= target.Length || target.Any(x => !double.IsFinite(x)))
                throw new ArgumentException("Vectores/ventana de correlación inválidos.");
            _radius = radius;
            _length = target.Length;
            int size = 1;
            while (size < _length + radius) size = checked(size * 2);
            _spectrum = new Complex[size];
            _work = new Complex[size];
            // An all-zero target marks the kernel empty, and Evaluate then returns all zeros.
            _empty = !Normalize(target, _spectrum);
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(_spectrum, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            for (int i = 0; i < size; i++) _spectrum[i] = Complex.Conjugate(_spectrum[i]);
        }

        /// <summary>
        /// Scales to unit energy, peak first and then L2 norm, so each lag's score is a cosine
        /// similarity in [-1,1]. Entries beyond source.Length keep their zeros. Returns false for
        /// all-zero input.
        /// </summary>
        private static bool Normalize(double[] source, Complex[] output) {
            double peak = source.Max(Math.Abs);
            if (peak == 0) return false;
            double energy = 0;
            for (int i = 0; i < source.Length; i++) {
                double x = source[i] / peak;
                output[i] = x;
                energy += x * x;
            }
            energy = Math.Sqrt(energy);
            for (int i = 0; i < source.Length; i++) output[i] /= energy;
            return true;
        }

        public double[] Evaluate(double[] signal) {
            if (signal.Length != _length || signal.Any(x => !double.IsFinite(x))) throw new ArgumentException("Vectores de correlación incompatibles.");
            // The workspace is shared across calls, so it is cleared to restore the zero padding.
            // Calls on one kernel must not overlap.
            Array.Clear(_work);
            if (_empty || !Normalize(signal, _work)) return new double[2 * _radius + 1];
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(_work, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            for (int i = 0; i < _work.Length; i++) _work[i] *= _spectrum[i];
            // With AsymmetricScaling only the inverse divides by the length. The product therefore
            // returns as the plain sum over n of signal[n+k]·target[n].
            MathNet.Numerics.IntegralTransforms.Fourier.Inverse(_work, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            // Negative lags sit at the end of the circular result, at index length+k. Clamping
            // removes rounding beyond ±1.
            return Enumerable.Range(-_radius, 2 * _radius + 1).Select(k => Math.Clamp(_work[k < 0 ? _work.Length + k : k].Real, -1, 1)).ToArray();
        }
    }

    public static PrimeStudy Apply(PrimeStudy original, AlignmentAudit audit, int[] intervals, bool reviewed, string reviewNote, CancellationToken ct = default) {
        // A reviewed flag and a note of at least 15 non-blank-edged characters are required before
        // anything runs.
        if (!reviewed || reviewNote.Trim().Length < 15)
            throw new InvalidOperationException("Revise la previsualización y documente la aceptación antes de alinear.");
        // Only an unaligned study is accepted, so shifts never stack on earlier shifts.
        if (original.Alignment != null || original.AlignmentShiftsPpm != null)
            throw new InvalidOperationException("Abra el proyecto original para revisar otro alineamiento; no se acumulan transformaciones.");
        audit.Validate(original);
        if (audit.Version != Version)
            throw new InvalidOperationException("Diagnóstico histórico: vuelva a revisar con iCOshift-Prime modificado antes de aplicar. El archivo original no cambia.");
        original.VerifyOriginals();
        // The audit is rerun on the original data with its own options. Any hash difference, from
        // an edited audit or changed data, aborts the apply.
        var recomputed = Analyze(original, audit.Options, ct: ct);
        if (PrimeJson.Hash(recomputed) != PrimeJson.Hash(audit))
            throw new InvalidDataException("El diagnóstico fue alterado o ya no reproduce los datos originales.");
        // Interval ids must be non-empty, distinct and present among the audit's regions.
        if (intervals.Length == 0 || intervals.Distinct().Count() != intervals.Length || intervals.Any(id => !audit.Regions.Any(r => r.Id == id)))
            throw new ArgumentException("Seleccione intervalos válidos.");
        var regions = audit.Regions.Where(r => intervals.Contains(r.Id)).ToArray();
        if (!regions.Any(r => r.Estimates.Any(e => e.CanApply))) throw new InvalidOperationException("No hay desplazamientos seguros para aplicar en estos intervalos.");
        var copy = PrimeJson.Clone(original);
        copy.Id = Guid.NewGuid();
        copy.DerivedFrom = original.Fingerprint;
        // Sources come from the original spectra, and only rows whose estimate permits it are
        // shifted. Estimates are indexed by row because Analyze stores one per row in row order.
        foreach (var region in regions)
            for (int row = 0; row < copy.Spectra.Length; row++) {
                ct.ThrowIfCancellationRequested();
                if (!region.Estimates[row].CanApply) continue;
                double[] source = original.Spectra[row][region.First..(region.Last + 1)];
                int offset = region.Estimates[row].SourceOffsetPoints!.Value;
                double[] corrected = Shift(source, offset);
                Array.Copy(corrected, 0, copy.Spectra[row], region.First, corrected.Length);
            }
        // The record keeps the recomputed audit, the chosen ids, the trimmed note, a hash of the
        // corrected spectra and the UTC time.
        copy.Alignment = new(recomputed, [.. intervals], reviewNote.Trim(), PrimeJson.Hash(copy.Spectra), DateTimeOffset.UtcNow);
        copy.Name = original.Name + " · copia alineada";
        copy.Warnings = [.. original.Warnings, copy.Alignment.Summary];
        copy.Validate(false);
        return copy;
    }

    /// <summary>
    /// A stored alignment takes precedence and adds its summary. Otherwise a non-null audit whose
    /// source fingerprint matches the study adds its summary, recommendation and a warning. In
    /// every other case the context is returned unchanged. The fingerprint is rehashed with
    /// whatever was added.
    /// </summary>
    public static AssistantContext AddAdvice(AssistantContext context, PrimeStudy? study, AlignmentAudit? audit) =>
        study?.Alignment is { } record ? context with {
            Fingerprint = PrimeJson.Hash(new { context.Fingerprint, record }),
            NumericalFacts = context.NumericalFacts + "\n" + record.Summary
        }
        : study == null || audit == null || audit.SourceFingerprint != study.Fingerprint ? context : context with {
            Fingerprint = PrimeJson.Hash(new { context.Fingerprint, audit }),
            NumericalFacts = context.NumericalFacts + "\nDesalineamiento: " + audit.Summary,
            Recommendation = audit.Recommendation + "\n\n" + context.Recommendation,
            Warnings = [.. context.Warnings, "El alineamiento por correlación no demuestra causa física ni corrige convección; cambios de forma por difusión diferencial pueden impedirlo."]
        };
}
