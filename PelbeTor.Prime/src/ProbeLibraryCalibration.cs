/*
 * Derives a new study revision whose b axis is computed from a reviewed probe gradient library and
 * the measured acquisition timings, then checks later that such a revision still matches its
 * source. Apply takes the original study, checks that it is not already calibrated and that each
 * acquisition is in the preserved manifest, computes b through Calculate, and returns a cloned
 * study that carries an AppliedProbeLibraryCalibration record. Validate reads that record,
 * recomputes b with the same Calculate, and rebuilds the original from the stored fields so its
 * fingerprint can be compared. Calculate is the only place b values are produced, so both paths
 * give the same numbers for the same inputs.
 */
using PelbeTor.Core;
using System.Globalization;

namespace PelbeTor.Prime;

/// <summary>Revision containing an application-reviewed probe gradient library. It is derived from and binds to a preserved original manifest; never used for the protected TBO reference.</summary>
public sealed record AppliedProbeLibraryCalibration
{
	/// <summary>
	/// Validate rejects any other protocol string, so changing this value makes existing revisions
	/// fail validation.
	/// </summary>
	public string Protocol { get; init; } = "prime.probe-library-calibration.v1";
	public string SourceFingerprint { get; init; } = "";

	/// <summary>
	/// These Original fields hold the values that Apply overwrites on the derived study; Validate
	/// puts them back to rebuild the source and compare its fingerprint.
	/// </summary>
	public Guid OriginalId { get; init; }
	public string OriginalDerivedFrom { get; init; } = "";
	public string OriginalEncodingEvidence { get; init; } = "";
	public double[] OriginalB { get; init; } = [];
	public CalibrationProfile Profile { get; init; } = new();
	public NumericExperimentInfo[] Acquisitions { get; init; } = [];
	/// <summary>
	/// Validate accepts only this unit, which matches the factor of 10^9 used in Calculate.
	/// </summary>
	public string BUnit { get; init; } = "s/m2";
	public string ReviewEvidence { get; init; } = "";
	public DateTimeOffset AppliedUtc { get; init; }
}

public static class ProbeLibraryCalibration
{
	public static PrimeStudy Apply(PrimeStudy original, CalibrationProfile calibration, string reviewEvidence, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		original.Validate(false);
		Signals.EnsureConventional(original);
		// Taken before any work so that the comparison after the calculation can detect a study
		// that changed in the meantime.
		string originalFingerprint = original.Fingerprint;

		if (InstrumentConfiguration.ProtectedTbo(original)) throw new InvalidOperationException("Protected TBO_HDO_20260904: retain the shared experimental calibration.");
		// A study that already has either kind of gradient calibration is refused, so correction
		// factors are never applied on top of each other.
		if (original.GradientCalibration is not null || original.ProbeLibraryCalibration is not null)
			throw new InvalidOperationException("This revision already has a gradient calibration. Reopen the previous revision; factors must not accumulate.");
		// The review text must have at least 20 characters once trimmed; Validate enforces the
		// same rule.
		if (calibration.ProbeLibrary is null || reviewEvidence.Trim().Length < 20)
			throw new InvalidOperationException("A reviewed library snapshot and documented application conditions are required.");

		// From here on only this copy is used, and it is the copy stored in the revision.
		CalibrationProfile profile = PrimeJson.Clone(calibration);
		profile.Validate();
		if (profile.UsesExplicitInputs)
			throw new InvalidOperationException("Library calibration requires acquired gradient percentages, not a substituted encoding list.");

		original.VerifyOriginals();
		if (original.Inputs.Length == 0) throw new InvalidDataException("No preserved original acquisition manifest is available.");
		foreach (AcquisitionRow row in original.Rows)
		{
			ct.ThrowIfCancellationRequested();
			// Each row is expected at Root/<experiment number>/acqus; paths are made absolute and
			// compared without regard to case.
			string acqus = Path.GetFullPath(Path.Combine(original.Root, row.Experiment.ToString(CultureInfo.InvariantCulture), "acqus"));
			bool preserved = original.Inputs.Any(f => string.Equals(Path.GetFullPath(f.Path), acqus, StringComparison.OrdinalIgnoreCase));
			if (!preserved) throw new InvalidDataException("Every measured acquisition must be present in the preserved original manifest before applying a library calibration.");
		}

		ct.ThrowIfCancellationRequested();
		IReadOnlyList<NumericExperimentInfo> discovered = new BrukerSpectrumService().Discover(original.Root, original.SourceProcessNumber, [profile]);
		// Reorders the discovered acquisitions to follow the rows, so Calculate can pair them by
		// index; a number that occurs twice makes SingleOrDefault throw.
		NumericExperimentInfo[] acquisitions = [.. original.Rows.Select(row => discovered.SingleOrDefault(a => a.Number == row.Experiment) ?? throw new InvalidDataException("An original acquisition is missing."))];
		double[] bi = Calculate(original.Rows, profile, acquisitions, ct);
		// The originals are checked again and the fingerprint compared, so a b axis is never
		// attached to a study that changed while it was being computed.
		original.VerifyOriginals();
		ct.ThrowIfCancellationRequested();
		if (originalFingerprint != original.Fingerprint) throw new InvalidDataException("The study changed while reviewing its probe calibration.");

		PrimeStudy derived = PrimeJson.Clone(original);
		// A new Id is needed because Validate rejects a revision whose OriginalId equals its own
		// Id; DerivedFrom must equal SourceFingerprint.
		derived.Id = Guid.NewGuid();
		derived.DerivedFrom = originalFingerprint;
		derived.BSi = bi;
		derived.ProbeLibraryCalibration = new()
		{
			SourceFingerprint = originalFingerprint, OriginalId = original.Id, OriginalDerivedFrom = original.DerivedFrom, OriginalEncodingEvidence = original.EncodingEvidence,
			OriginalB = [.. original.BSi], Profile = profile, Acquisitions = PrimeJson.Clone(acquisitions), ReviewEvidence = reviewEvidence, AppliedUtc = DateTimeOffset.UtcNow
		};
		derived.EncodingEvidence = "Reviewed probe library: b=(g/100)^2 / native measured-acquisition coefficient × 10^9 s/m2. " + profile.ProbeLibrary.Describe() + "\nApplication review: " + reviewEvidence;
		derived.Warnings = [.. derived.Warnings, "Probe library applied to a derived acquisition revision; prior results retained. Recalculate with this encoding. No internal-reference or temperature factor is applied here."];
		derived.Validate(true);
		ct.ThrowIfCancellationRequested();
		return derived;
	}

	public static void Validate(PrimeStudy study)
	{
		AppliedProbeLibraryCalibration? r = study.ProbeLibraryCalibration;
		if (r is null) return;
		// OriginalB must be either empty or exactly one value per row, and all its values must be
		// finite and not negative.
		if (r.OriginalB is null || r.Acquisitions is null || r.Acquisitions.Any(e => e is null || string.IsNullOrWhiteSpace(e.Directory)) || r.Profile is null || r.ReviewEvidence is null
			|| r.Protocol != "prime.probe-library-calibration.v1" || r.BUnit != "s/m2" || r.AppliedUtc == default || r.ReviewEvidence.Trim().Length < 20
			|| r.SourceFingerprint != study.DerivedFrom || r.OriginalId == study.Id || r.Profile.ProbeLibrary is null
			|| r.OriginalB.Any(x => !double.IsFinite(x) || x < 0) || (r.OriginalB.Length is not 0 && r.OriginalB.Length != study.Rows.Length) || study.GradientCalibration is not null) throw new InvalidDataException("Invalid or accumulated probe-library calibration revision.");
		r.Profile.Validate();
		// Each stored acquisition directory must still map to an acqus file listed in the study
		// inputs.
		if (r.Acquisitions.Any(e => !study.Inputs.Any(f => string.Equals(Path.GetFullPath(f.Path), Path.GetFullPath(Path.Combine(e.Directory, "acqus")), StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("A retained acquired-timing snapshot is not bound to its preserved original manifest.");
		// The stored b axis must equal the recomputed one exactly, element by element, with no
		// tolerance.
		if (!Calculate(study.Rows, r.Profile, r.Acquisitions, CancellationToken.None).SequenceEqual(study.BSi)) throw new InvalidDataException("The b axis no longer matches its reviewed library profile and measured acquisition timings.");

		// Restores on a clone the fields that Apply changed; if the source fingerprint cannot be
		// reproduced this way, the binding is broken.
		PrimeStudy original = PrimeJson.Clone(study);
		original.ProbeLibraryCalibration = null;
		original.Id = r.OriginalId;
		original.DerivedFrom = r.OriginalDerivedFrom;
		original.EncodingEvidence = r.OriginalEncodingEvidence;
		original.BSi = [.. r.OriginalB];
		if (original.Fingerprint != r.SourceFingerprint) throw new InvalidDataException("The original study binding of this library calibration revision has changed.");
	}

	private static double[] Calculate(AcquisitionRow[] rows, CalibrationProfile profile, NumericExperimentInfo[] acquisitions, CancellationToken ct)
	{
		if (acquisitions.Length != rows.Length || acquisitions.Any(a => a is null)) throw new InvalidDataException("An acquisition timing snapshot is incomplete.");
		double[] result = new double[rows.Length];
		for (int i = 0; i < rows.Length; i++)
		{
			ct.ThrowIfCancellationRequested();
			NumericExperimentInfo a = acquisitions[i]; AcquisitionRow r = rows[i];
			// The snapshot must match the row in every listed field, and its gradient percent must
			// be present, finite and at most 100 in absolute value. The protected TBO combination
			// of probe, pulse program and gradient shape is refused here as well.
			if (a.Number != r.Experiment || a.TemperatureK != r.TemperatureK || a.GradientPercent != r.GradientPercent || a.BigDeltaSeconds != r.DeltaSeconds
				|| a.PulseProgram != r.Sequence || a.ObservedNucleus != r.Nucleus || a.Solvent != r.Solvent || a.Title != r.Title || a.GradientPercent is not { } percent || !double.IsFinite(percent) || Math.Abs(percent) > 100
				|| (a.ProbeHeader.Contains("TBO", StringComparison.OrdinalIgnoreCase) && a.PulseProgram.Equals("stebpgp1s1d", StringComparison.OrdinalIgnoreCase) && a.GradientShape.Equals("SMSQ10.100", StringComparison.OrdinalIgnoreCase)))
				throw new InvalidDataException("The library profile does not match the preserved measured acquisition or protected TBO reference.");
			profile.ValidateAcquisition(a);
			// Example: 50 % gives 0.25; with a coefficient of 2.5 that is 0.1, times 10^9 gives
			// 1e8 s/m2. The sign of the percent is lost by squaring.
			result[i] = Math.Pow(percent / 100.0, 2) / profile.Coefficient(a) * 1e9;
			if (!double.IsFinite(result[i]) || result[i] < 0) throw new InvalidDataException("Invalid physical b computed from the measured acquisition.");
		}
		// Because of the squaring, percents of 10, -10 and 20 give only two distinct b values and
		// are rejected.
		if (result.Distinct().Count() < 3) throw new InvalidDataException("At least three distinct physical encodings are required.");
		return result;
	}
}
