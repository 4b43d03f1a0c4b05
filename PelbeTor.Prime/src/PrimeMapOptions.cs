using PelbeTor.Core;
using DiffusionInversion;

namespace PelbeTor.Prime;

/// <summary>Complete,educational Prime DOSY configuration.</summary>
public sealed class PrimeMapOptions : System.Text.Json.Serialization.IJsonOnDeserialized
{
    // Presence flags: a member absent from a save keeps its legacy values
    // instead of the current defaults.
    private bool _fieldSupplied;
    private bool _projectionSupplied;

    public PelbeTor.Core.DosyFieldOptions Field
    {
        get => _field;
        set => (_field, _fieldSupplied) = (value, true);
    }
    private PelbeTor.Core.DosyFieldOptions _field = new();

    public PelbeTor.Core.DosyProjectionOptions Projection
    {
        get => _projection;
        set => (_projection, _projectionSupplied) = (value, true);
    }
    private PelbeTor.Core.DosyProjectionOptions _projection = new();

    /// <summary>
    /// Runs after System.Text.Json has applied every member present in the JSON, so an unset flag
    /// means the member was absent.
    /// </summary>
    void System.Text.Json.Serialization.IJsonOnDeserialized.OnDeserialized()
    {
        // Members absent from a save written before they existed take that schema's legacy values.
        if (!_fieldSupplied)
            _field = new DosyFieldOptions { Protocol = "legacy-v1", MaximumComponents = 32 };
        if (!_projectionSupplied)
        {
            // This changes the default-constructed projection in place rather than replacing it,
            // so its other defaults stay.
            _projection.MaximumComponents = 6;
            _projection.DecompositionProtocol = null!;
        }
    }

    /// <summary>Compatibility for a model saved before its Field member
    /// existed: restore that schema's legacy values.</summary>
    internal void RestoreMissingLegacyDefaults()
    {
        _field = new DosyFieldOptions { Protocol = "legacy-v1", MaximumComponents = 32 };
        _projection.MaximumComponents = 6;
        _projection.DecompositionProtocol = null!;
    }
    /// <summary>Backward-compatible name of the historical explicit bridge from the
    /// earlier Prime grid solver into DiffusionInversion Tikhonov. The independent
    /// API grid-inversion engine does not need this bridge.</summary>
    public bool UseDiffusionInversionLibrary { get; set; }

    /// <summary>One projection that follows the displayed axis without erasing the others:
    /// DOSY replaces the ppm-block default with its lateral-modes protocol, and any other axis
    /// without fixed components returns to the ppm-block default unless the molecular protocol
    /// is explicitly preserved.</summary>
    public static PelbeTor.Core.DosyProjectionOptions ProjectionForAxis(
        PelbeTor.Core.DosyProjectionOptions projection, string mode)
    {
        // Works on a clone, so the caller's projection stays unchanged. For example, DOSY with
        // "ppm-block-gaussian-1se-v1" becomes "lateral-modes-v2-audited".
        var current = PrimeJson.Clone(projection);
        if (mode == "DOSY" && current.DecompositionProtocol == "ppm-block-gaussian-1se-v1")
            current.DecompositionProtocol = "lateral-modes-v2-audited";
        else if (mode != "DOSY" && current.Components == 0)
        {
            // Re-entering molecular mode rejoins its default even if the same options object
            // had just been converted to DOSY. Only explicit preservation keeps the DOSY recipe.
            if (current.PreserveMolecularProtocol != true &&
                current.DecompositionProtocol == "lateral-modes-v2-audited")
            {
                current.DecompositionProtocol = "ppm-block-gaussian-1se-v1";
            }
        }
        current.Validate();
        return current;
    }

    /// <summary>
    /// Validate replays the transfer policy; ValidateArchive checks only what an archived transfer
    /// must still satisfy.
    /// </summary>
    public void Validate() => ValidateCore(replayReferencePolicy: true);

    public void ValidateArchive() => ValidateCore(replayReferencePolicy: false);

    private void ValidateCore(bool replayReferencePolicy)
    {
        // Null sub-options surface as a typed model error.
        if (Solver is null || Calibration is null || Mass is null || Screening is null ||
            Field is null || Projection is null ||
            Mass.Model is not ("DOSY" or "ps" or "ppg" or "empirical" or "custom"))
        {
            throw new InvalidDataException("Configuración Prime incompleta o modelo molecular desconocido.");
        }

        Solver.Validate();
        Screening.Validate();
        Field.Validate();
        Projection.Validate();
        // The response basis is part of the molecular model paired to this run, not an
        // independent tab-state promise that any batch or report client may ignore.
        Mass.ValidateResponseBasis();
        if (replayReferencePolicy)
            Calibration.ReferenceFactorTransfer?.Validate();
        else
            Calibration.ReferenceFactorTransfer?.ValidateArchive();
        // Local references and a transferred factor are mutually exclusive in every mode.
        if (Calibration.ReferenceFactorTransfer is not null && Calibration.UseInternalReferences)
        {
            throw new InvalidDataException(
                "Local references and an explicit transferred factor cannot be enabled together.");
        }
        // The API grid recipe and the DiffusionInversion bridge cannot both be selected.
        if (Solver.IsApiGrid && UseDiffusionInversionLibrary)
            throw new InvalidDataException("Choose the explicit grid-api recipe OR the historical Prime Tikhonov bridge, not both.");
    }

    public PelbeTor.Core.DosyOptions Solver { get; set; } = new()
    {
        Engine = "native", Algorithm = "train-per-bin", TrainProtocol = "shared-signed-maxabs-v1",
        MfProtocol = "signed-v2", MinimumPpm = -1, MaximumPpm = 12,
        MinimumD = .05, MaximumD = 5, Rank = 3, Starts = 2, MaxIterations = 700, FastNnls = true
    };

    public CalibrationSettings Calibration { get; set; } = new();
    public MassSettings Mass { get; set; } = new();
    public PelbeTor.Core.DosyAttenuationOptions Screening { get; set; } = new() { LimitedMethod = "dome-s" };
    public bool ModelField { get; set; } = true;
    public bool SeparateReferences { get; set; } = true;
}
