/*
 * Finds, tracks and fits diffusion (DOSY) signals in a study whose spectra share one ppm axis, one
 * row per experiment. LocalMaximum, Detect and Track all use a reference spectrum. When every row
 * has a BSi value, that is the row with the smallest BSi; otherwise it is row 0. Fit averages a
 * ppm window per experiment with Extract, screens the curve against window-averaged noise, fits
 * one exponential through NativeScience and then applies calibration. Track measures each
 * experiment's shift against the reference by correlation, and Align turns resolved shifts into an
 * interpolated copy of the study.
 */
using PelbeTor.Core;

namespace PelbeTor.Prime;
public static class Signals {
	public static SelectedMaximum LocalMaximum(PrimeStudy study, double ppm, double searchRadius) {
		study.Validate(false);
		// The range test assumes Ppm falls from index 0 to the end; summing ppm and radius lets
		// one IsFinite call reject NaN or infinity in either.
		if (!double.IsFinite(ppm + searchRadius) || searchRadius <= 0 || ppm<study.Ppm[^1] || ppm> study.Ppm[0])
			throw new ArgumentException("Seleccione una posición del espectro y un entorno positivo.");
		var experiment = study.BSi.Length == study.Rows.Length ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
		var y = study.Spectra[experiment];
		var candidates = Enumerable.Range(0, y.Length)
			.Where(i => Math.Abs(study.Ppm[i] - ppm) <= searchRadius).ToArray();
		if (candidates.Length == 0) throw new ArgumentException("El entorno no contiene puntos medidos. Amplíelo.");
		// The highest intensity wins, and on equal intensities the point nearest the requested ppm
		// is taken.
		var point = candidates.OrderByDescending(i => y[i]).ThenBy(i => Math.Abs(study.Ppm[i] - ppm)).First();
		// Signal-to-noise is measured above the median of the whole reference spectrum, not above
		// zero.
		return new(point, experiment, study.Ppm[point], y[point], (y[point] - Median(y)) / Noise(y), ppm, searchRadius,
			study.Fingerprint);
	}

	public static DetectedPeak? PeakAt(DetectedPeak[] peaks, double ppm)
	{
		var p = peaks.MinBy(p => Math.Abs(p.Ppm - ppm));
		// Tolerance is half the FWHM clamped to 0.012–0.055 ppm: FWHM 0.04 gives 0.02, 0.2 gives
		// 0.055 and 0.01 gives 0.012. Only the nearest peak is tested, and an empty array gives
		// null.
		return p is not null && Math.Abs(p.Ppm - ppm) <= Math.Max(0.012, Math.Min(0.055, p.FwhmPpm / 2)) ? p : null;
	}

	/// <summary>
	/// For an even count this takes the upper middle value, so {1,2,3,4} gives 3; empty input gives
	/// 0.
	/// </summary>
	public static double Median(IEnumerable<double> x) { var a = x.Order().ToArray(); return a.Length == 0 ? 0 : a[a.Length / 2]; }
	/// <summary>
	/// Working on absolute point-to-point differences keeps slow baselines and broad peaks from
	/// inflating the estimate; the 1e-15 floor keeps every later division by noise finite.
	/// </summary>
	public static double Noise(double[] y) => Math.Max(1e-15, Median(y.Zip(y.Skip(1), (a, b) => Math.Abs(b - a))) / 0.9538725524);

	public static DetectedPeak[] Detect(PrimeStudy study, double minimumSnr = 8, double broadFwhm = .08) {
		study.Validate(false);
		var experiment = study.BSi.Length == study.Rows.Length
				? Array.IndexOf(study.BSi, study.BSi.Min())
				: 0;
		var y = study.Spectra[experiment];
		var noise = Noise(y);
		var baseline = Median(y);
		var peaks = new List<DetectedPeak>();
		for (var i = 2; i < y.Length - 2; i++) {
			// The left test is strict and the right is not, so a flat top is reported once, at its
			// leftmost point.
			if (!(y[i] > y[i - 1] && y[i] >= y[i + 1] && (y[i] - baseline) / noise >= minimumSnr)) continue;
			var half = baseline + (y[i] - baseline) / 2;
			var left = i;
			while (left > 0 && y[left] > half) left--;
			var right = i;
			while (right < y.Length - 1 && y[right] > half) right++;
			var fwhm = Math.Abs(study.Ppm[left] - study.Ppm[right]);
			// A peak is compared only with the last one kept. Closer than 45% of the wider FWHM,
			// the taller survives: widths 0.02 and 0.03 give a merge distance of 0.0135 ppm.
			if (peaks.Count > 0 &&
					Math.Abs(peaks[^1].Ppm - study.Ppm[i]) < Math.Max(fwhm, peaks[^1].FwhmPpm) * .45) {
				if (y[i] <= peaks[^1].Height) continue;
				peaks.RemoveAt(peaks.Count - 1);
			}
			peaks.Add(new(i, study.Ppm[i], y[i], fwhm, (y[i] - baseline) / noise, fwhm >= broadFwhm));
		}
		// This keeps the 300 tallest peaks and returns them from highest ppm to lowest.
		return [.. peaks.OrderByDescending(p => p.Height).Take(300).OrderByDescending(p => p.Ppm)];
	}
	public static double[] Extract(PrimeStudy study, double ppm, double halfWidth) {
		if (!double.IsFinite(ppm + halfWidth) || halfWidth <= 0)
			throw new ArgumentException("Región ppm válida y anchura positiva requeridas.");
		var ids = Enumerable.Range(0, study.Ppm.Length)
			.Where(j => Math.Abs(study.Ppm[j] - ppm) <= halfWidth).ToArray();
		if (ids.Length < 2) throw new ArgumentException("La región seleccionada contiene menos de 2 puntos. Amplíe su anchura.");
		// The result holds one window average per spectrum row, in row order.
		return [.. study.Spectra.Select(row => ids.Average(j => row[j]))];
	}

	public static PeakResult Fit(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings settings)
		=> Fit(study, ppm, halfWidth, settings, CancellationToken.None);

	public static PeakResult Fit(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings settings,
		CancellationToken ct) => Fit(study, ppm, halfWidth, settings, ct, null);

	public static double[] Extract(PrimeStudy study, double ppm, double halfWidth,
		PrimeOriginalPointExtraction? originalPoint, CancellationToken ct = default) =>
		originalPoint is null ? Extract(study, ppm, halfWidth) : originalPoint.Replay(study, ppm, halfWidth, ct);

	public static PeakResult Fit(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings settings,
		CancellationToken ct, PrimeOriginalPointExtraction? originalPoint) {
		ct.ThrowIfCancellationRequested();
		study.Validate(true);
		EnsureConventional(study);
		var y = Extract(study, ppm, halfWidth, originalPoint, ct);
		var noise = study.Spectra.Average(Noise)
			/ Math.Sqrt(Math.Max(1, study.Ppm.Count(x => Math.Abs(x - ppm) <= halfWidth)));
		if (originalPoint != null) noise /= originalPoint.NormalizationScale;
		// With noise 0.1 this needs at least four values above 0.3 and a maximum of at least 1.0.
		if (y.Count(v => v > 3 * noise) < 4 || y.Max() < 10 * noise) {
			throw new InvalidOperationException("Atenuación insuficiente: se requieren ≥4 puntos sobre 3σ y señal inicial ≥10σ (cribado operativo).");
		}
		ct.ThrowIfCancellationRequested();
		// BSi values are scaled by 1e-9 before fitting.
		var fit = NativeScience.Fit(study.BSi.Select(b => b * 1e-9).ToArray(), y, true);
		ct.ThrowIfCancellationRequested();
		if (!double.IsFinite(fit.Decay) || fit.Decay <= 0 || !double.IsFinite(fit.DecaySE) || !double.IsFinite(fit.R2))
			throw new InvalidOperationException("No se obtiene D positiva y finita con este modelo.");
		// This rejects a relative standard error above 0.5 or a flat curve: with maximum 20 and
		// noise 0.1 the range must reach max(1, 1) = 1.
		if (fit.DecaySE / fit.Decay > .5 || y.Max() - y.Min() < Math.Max(10 * noise, .05 * y.Max()))
			throw new InvalidOperationException("Atenuación demasiado pequeña o D poco identificable en esta región. No se presenta una D precisa desde una curva prácticamente plana.");
		// Calibration runs only after the fit has passed every check.
		var calibration = Calibration.Apply(study, settings, ct);
		ct.ThrowIfCancellationRequested();
		return new(ppm, halfWidth, fit.Decay, fit.DecaySE, fit.R2, y, fit.Prediction, calibration, study.Fingerprint,
			"Ajuste monoexponencial sobre señal firmada. Error del ajuste, no incertidumbre total; no demuestra monodispersidad ni corrige convección."
			+ (originalPoint is null ? "" : "\n" + originalPoint.Describe(UiText.Language))) {
			// A clone is stored, so the result does not share the extraction object with the
			// caller.
			OriginalPointExtraction = originalPoint is null ? null : PrimeJson.Clone(originalPoint)
		};
	}

	public static void EnsureConventional(PrimeStudy study) {
    if (study.Kind != AcquisitionKind.ConventionalDosy)
			throw new InvalidOperationException("Esta adquisición requiere reconstrucción espacial/secuencia revisada. Un kernel monoexponencial convencional no sustituye una reconstrucción SPEN o ultrafast.");
	}

	public static DriftPoint[] Track(PrimeStudy study, double ppm, double halfWidth = .12,
		double maximumShift = .06) {
		study.Validate(false);
		var experiment = study.BSi.Length == study.Rows.Length ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
		var reference = study.Spectra[experiment];
		// One step is assumed to be the spacing everywhere on the axis.
		var step = Math.Abs(study.Ppm[1] - study.Ppm[0]);
		// With maximumShift 0.06 and step 0.005 the search covers ±12 points.
		var radius = Math.Max(1, (int)Math.Round(maximumShift / step));
		// Dropping radius points at each end keeps j + k inside the spectrum for every tried
		// shift.
		var ids = Enumerable.Range(radius, study.Ppm.Length - 2 * radius)
			.Where(j => Math.Abs(study.Ppm[j] - ppm) < halfWidth).ToArray();
		if (ids.Length < 4) throw new ArgumentException("Región insuficiente para seguir la deriva.");
		return [.. study.Rows.Select((r, i) => {
			var y = study.Spectra[i];
			var best = -1.0; var shift = 0;
			var values = new double[2 * radius + 1];
			for (var k = -radius; k <= radius; k++) {
				var mr = ids.Average(j => reference[j]); var my = ids.Average(j => y[j + k]);
				double sr = 0, sy = 0, cross = 0;
				foreach (var j in ids) { double a = reference[j] - mr, b = y[j + k] - my; sr += a * a; sy += b * b; cross += a * b; }
				// This is the Pearson correlation of the window with the shifted spectrum; the
				// 1e-300 floor turns a flat window into a correlation of 0 instead of a division
				// by zero.
				var value = cross / Math.Sqrt(Math.Max(1e-300, sr * sy));
				values[k + radius] = value;
				// Strict > keeps the first best shift when correlations tie.
				if (value > best) { best = value; shift = k; }
			}
			// A best shift at the search edge is rejected, which also guarantees the two
			// neighbours used below exist.
			var detectable = best > .85 && ids.Max(j => y[j + shift]) > 8 * Noise(y) && Math.Abs(shift) < radius;
			var subpoint = 0.0;
			if (detectable) {
				var left = values[shift + radius - 1];
				var right = values[shift + radius + 1];
				var curvature = left - 2 * best + right;
				if (curvature < -1e-12)
					subpoint = Math.Clamp(.5 * (left - right) / curvature, -.5, .5);
			}
			// The index shift is negated into ppm: shift 3 plus 0.125 with step 0.005 gives
			// −0.015625.
			return new DriftPoint(r.Experiment, detectable ? -(shift + subpoint) * step : null, best,
				detectable ? "Deriva subpunto estimada; revisar" : "Sin evidencia suficiente / borde de búsqueda");
		})];
	}
	public static PrimeStudy Align(PrimeStudy study, DriftPoint[] tracking) {
		// Shifts are measured against the unaligned data, so applying them to an already aligned
		// study is refused.
		if (study.Alignment is not null || study.AlignmentShiftsPpm is not null)
			throw new InvalidOperationException("No se acumulan alineamientos: abra la adquisición original.");
		if (tracking.Length != study.Rows.Length || tracking.Where((t, i) =>
				t.Experiment != study.Rows[i].Experiment || t.ShiftPpm is null).Any())
			throw new InvalidOperationException("No se alinean adquisiciones con deriva no resuelta. Cambie la región de seguimiento o revise manualmente.");
		var copy = PrimeJson.Clone(study);
		copy.Id = Guid.NewGuid(); copy.DerivedFrom = study.Fingerprint;
		copy.AlignmentShiftsPpm = [.. tracking.Select(t => t.ShiftPpm!.Value)];
		// This step is signed, unlike Track's absolute step.
		var step = study.Ppm[0] - study.Ppm[1];
		copy.Spectra = [.. study.Spectra.Select((row, i) => Enumerable.Range(0, row.Length).Select(j => {
				// A tracked shift of −0.015625 with step 0.005 samples row position j + 3.125,
				// mixing row[j+3]·0.875 with row[j+4]·0.125.
				var x = j - tracking[i].ShiftPpm!.Value / step;
				var a = (int)Math.Floor(x);
				// Positions before the start or at or past the last point take the end value
				// rather than extrapolating.
				return a < 0 ? row[0] : a >= row.Length - 1 ? row[^1]
					: row[a] * (1 - (x - a)) + row[a + 1] * (x - a);
			}).ToArray())];
		copy.Warnings = [.. study.Warnings,
			"Copia alineada mediante interpolación lineal; bordes prolongados con su extremo. Alineación global basada en una región, no corrige deriva diferencial."];
		return copy;
	}
}
public sealed record ViscosityCurve(string Id, string Name, string Formula, string Cas, double A, double B, double C,
		double D, double MinimumK, double MaximumK, double Check25Cp, int Record, string PdfSha256) {
		public string Source => $"Chemical Properties Handbook, McGraw-Hill (1999), Viscosity of Liquid; Organic Compounds, registro {Record}; {Id}.pdf; SHA-256 {PdfSha256}";
		/// <summary>
		/// The IsFinite test is what rejects NaN, because both range comparisons are false for it.
		/// </summary>
		public double At(double kelvin) => kelvin < MinimumK || kelvin > MaximumK || !double.IsFinite(kelvin)
			? throw new ArgumentOutOfRangeException(nameof(kelvin), $"{Name}: {kelvin:G6} K fuera de {MinimumK}–{MaximumK} K. No se extrapola viscosidad.")
			: .001 * Math.Pow(10, A + B / kelvin + C * kelvin + D * kelvin * kelvin);
		public override string ToString() { return Name + " · " + Formula; }
}
