/*
 * Holds one saved DOSY map: the raw solver result, its calibration, the derived axis, an optional
 * 2D Gaussian field, a projection and optional distribution contracts, together with the options
 * recipe that produced them. ValidateCore checks every stored piece against the study and against
 * the others, throwing InvalidDataException at the first mismatch. RebuildView recomputes the
 * axis, field and projection for new mass settings, while RefreshProjection refits only the
 * projection. Both methods check for cancellation before assigning anything, so a cancelled call
 * leaves the map unchanged. The private flag set by the Options setter lets OnDeserialized tell
 * whether the JSON carried any options.
 */
using PelbeTor.Core;
using System.Text.Json.Serialization;

namespace PelbeTor.Prime;

/// <summary>
/// A regenerable view.
/// </summary>
public sealed class PrimeMap : System.Text.Json.Serialization.IJsonOnDeserialized
{
    private PrimeMapOptions _options = new();
    /// <summary>
    /// Becomes true whenever the Options setter runs, either from code or from a deserializer that
    /// found an options value; it stays false for JSON that has no options.
    /// </summary>
    private bool _optionsSupplied;

    // A map's engine recipe is ground truth. When older JSON carries no options,
    // the legacy defaults are restored after deserialization.
    public PrimeMapOptions Options
    {
        get => _options;
        set
        {
            _options = value;
            _optionsSupplied = true;
        }
    }

    void System.Text.Json.Serialization.IJsonOnDeserialized.OnDeserialized()
    {
        // When no options were supplied, this patches the default instance created by the field
        // initializer.
        if (!_optionsSupplied) _options.RestoreMissingLegacyDefaults();
    }

    /// <summary>
    /// ValidateCore rejects any map whose Schema differs from this exact string.
    /// </summary>
    public string Schema { get; set; } = "pelbetor.prime.map.v1";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string StudyFingerprint { get; set; } = "";
    public DosyMapResult Raw { get; set; } = new();
    public CalibrationResult Calibration { get; set; } = new(1, 1, 293, null, "Sin referencia", "Sin corrección térmica", []);
    public double[] Axis { get; set; } = [];
    public string Representation { get; set; } = "original";
    public DosyGaussianField? Field { get; set; }
    public DosyProjectionModel? Projection { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProjectionPopulationEvidence[]? ProjectionPopulationReviews { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DistributionMeasure? DistributionContract { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DistributionMeasure? MolecularDistributionContract { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrimeMassGaussianField? ContinuousMassField { get; set; }
    [JsonIgnore]
    public DosyFieldDisplay Display {
        get {
            // A new display object is built on every read, and it is never serialized.
            return new DosyFieldDisplay(Raw, Axis, Field, Representation);
        }
    }
    public string[] Warnings { get; set; } = [];
    public string EngineVersion { get; set; } = "shared-core / native";
    public string EngineSha256 { get; set; } = "";
    /// <summary>
    /// The strict path re-runs the current validation of options, calibration and reference-factor
    /// transfer, while ValidateArchive calls the archive variants of the same checks.
    /// </summary>
    public void Validate(PrimeStudy study) => ValidateCore(study, replayReferencePolicy: true);

    /// <summary>Validates a completed origin while tolerating later ledger upgrades.</summary>
    public void ValidateArchive(PrimeStudy study) => ValidateCore(study, replayReferencePolicy: false);

    private void ValidateCore(PrimeStudy study, bool replayReferencePolicy)
    {
        // The axis must hold exactly one value per measured D entry in Raw.
        if (Schema != "pelbetor.prime.map.v1" || StudyFingerprint != study.Fingerprint ||
            Axis.Length != Raw.MeasuredD.Length)
            throw new InvalidDataException("El mapa pertenece a otra adquisición o estado de procesado.");
        if (replayReferencePolicy)
        {
            Options.Validate(); Calibration.Validate();
            PrimeReferenceFactorTransfers.ValidateRecordedCalibration(
                study, Calibration, Options.Calibration);
        }
        else
        {
            Options.ValidateArchive(); Calibration.ValidateArchive();
            PrimeReferenceFactorTransfers.ValidateRecordedCalibrationArchive(
                study, Calibration, Options.Calibration);
        }
        Raw.Validate();
        PrimeMapAcquisitionIdentity.ValidateRecorded(Raw, study);
        // The solver settings are compared by their JSON hashes, so equal contents match even when
        // they are different instances.
        if (PrimeJson.Hash(Options.Solver) != PrimeJson.Hash(Raw.Options))
            throw new InvalidDataException("Los parámetros del mapa no coinciden con la configuración del motor archivada.");
        if (Raw.InputManifestSha256 != StudyFingerprint || Raw.ReferenceFactor != Calibration.ReferenceFactor ||
            Raw.TemperatureFactor != Calibration.TemperatureFactor || Raw.OutputTemperatureK != Calibration.OutputTemperatureK)
            throw new InvalidDataException("La procedencia o calibración del mapa no coincide con su resultado original.");
        // Representation must be "model" exactly when ModelField is true, and "original" exactly
        // when it is false.
        if (Representation is not ("model" or "original") || Options.ModelField != (Representation == "model"))
            throw new InvalidDataException("Representación del mapa desconocida o incompatible con sus opciones.");
        if (Representation == "model" && Field is null) throw new InvalidDataException("La vista modelada requiere su campo gaussiano 2D; recalcule la vista.");
        var recomputedAxis = MassAxis.Calculate(Raw, study, Calibration, Options.Mass);
        // A stored axis value passes if it is within a relative 1e-10 of the recomputed value. For
        // example, 100 against a stored 100.000000001 gives about 1e-11 and passes. A NaN
        // recomputed value must be stored as NaN.
        if (recomputedAxis.Where((value, i) => double.IsNaN(value) ? !double.IsNaN(Axis[i])
                : !double.IsFinite(Axis[i]) || Math.Abs(Axis[i] / value - 1) > 1e-10).Any())
            throw new InvalidDataException("El eje del mapa no reproduce su calibración y conversión molecular archivadas.");
        Field?.Validate();
        if (Field != null && Field.InputSha256 != DosyGaussianField.Fingerprint(Raw, Axis))
            throw new InvalidDataException("Campo desfasado.");
        // Compare with exact JSON bits.
        if ((Options.Projection.DecompositionProtocol == "ppm-block-gaussian-1se-v1"
             || (Projection?.IsFreeGaussianOrder ?? false))
            && (Projection?.IsFreeGaussianOrder != true
                || PrimeJson.Hash(Projection.Options) != PrimeJson.Hash(Options.Projection)))
            throw new InvalidDataException("La receta de separación gaussiana del mapa difiere de la guardada en su proyección.");
        // If the options name the block-Gaussian protocol or the projection is free-Gaussian, the
        // check above requires both, with identical option hashes.
        Projection?.Validate(Raw, Axis, Options.Mass.Model, Field, Representation);
        if (ProjectionPopulationReviews is { Length: > 0 })
        {
            if (Projection is null) throw new InvalidDataException(
                "Population reviews require a saved projection.");
            // The summary is thrown away, so only an exception raised while building it affects
            // validation.
            _ = ProjectionComponentSummary.From(Projection, PrimeZentetixReportFigures.ScientificHash(Projection),
                "en", ProjectionPopulationReviews);
        }
        PrimeDistributionContracts.Validate(this, study);
        ContinuousMassField?.Validate(this);
    }

    public void RebuildView(PrimeStudy study, MassSettings mass, bool model,
        IProgress<string> progress, CancellationToken ct)
    {
        double[] axis = MassAxis.Calculate(Raw, study, Calibration, mass);
        // An existing field is reused only if it still matches the new axis, the mass model and
        // the field options. Otherwise it is dropped.
        DosyGaussianField? nextField = Field is not null && Field.Matches(Raw, axis, mass.Model, Options.Field)
            ? Field : null;
        // A new field is fitted only for a model view that has no field it can reuse.
        if (model && nextField is null) nextField = DosyFieldFitter.Fit(Raw, axis, mass.Model, Options.Field, progress, ct);
        string representation = model ? "model" : "original";
        var projection = PrimeMapOptions.ProjectionForAxis(Options.Projection, mass.Model);
        var nextProjection = DosyProjectionFitter.Fit(Raw, axis, mass.Model, projection, progress, ct,
            nextField, representation);
        // Distribution contracts are rebuilt only if the map already had them. Otherwise both stay
        // null.
        DistributionMeasure? nextDistribution = null, nextMolecular = null;
        if (DistributionContract is not null)
        {
            // Reconstruct an unpublished transaction; the visible aliases remain unchanged.
            var candidate = new PrimeMap { Raw = Raw, Calibration = Calibration,
                Options = PrimeJson.Clone(Options), Axis = axis };
            // The clones keep this map's Options and the caller's mass settings unchanged while
            // the candidate is attached.
            candidate.Options.Mass = PrimeJson.Clone(mass);
            PrimeDistributionContracts.Attach(candidate, study, ct);
            nextDistribution = candidate.DistributionContract;
            nextMolecular = candidate.MolecularDistributionContract;
        }
        // This check comes before any assignment, so a cancelled rebuild keeps the old axis,
        // field, projection and options.
        ct.ThrowIfCancellationRequested();
        Axis = axis; Field = nextField; Representation = representation; Projection = nextProjection;
        Options.Projection = projection; Options.Mass = PrimeJson.Clone(mass); Options.ModelField = model;
        // Never archive a 3D field that does not reproduce this view's Axis and Projection.
        if (ContinuousMassField is not null && !ContinuousMassField.MatchesSource(this))
            ContinuousMassField = null;
        // Both contracts are replaced together, so the molecular contract always comes from the
        // same candidate as the main contract.
        if (nextDistribution is not null)
        { DistributionContract = nextDistribution; MolecularDistributionContract = nextMolecular; }
    }

    public bool RefreshProjection(IProgress<string> progress, CancellationToken ct)
    {
        // Change only the multi-exponential recipe; keep this map's exact 2D model/original choice.
        var projection = PrimeMapOptions.ProjectionForAxis(Options.Projection, Options.Mass.Model);
        // No refit happens, and false is returned, when the current projection is
        // recipe-compatible, its options hash equals the target recipe, and it has no support
        // audit or its audit matches Raw.
        if (Projection?.IsRecipeCompatible == true
            && PrimeJson.Hash(Projection.Options) == PrimeJson.Hash(projection)
            && (Projection.SupportAudit is null || Projection.SupportAudit.OperatorMatches(Raw))) return false;
        var next = DosyProjectionFitter.Fit(Raw, Axis, Options.Mass.Model, projection, progress, ct,
            Field, Representation);
        // The map and its options change only after the fit completes without cancellation, and
        // true then reports that a new projection was stored.
        ct.ThrowIfCancellationRequested();
        Projection = next; Options.Projection = projection;
        return true;
    }
}
