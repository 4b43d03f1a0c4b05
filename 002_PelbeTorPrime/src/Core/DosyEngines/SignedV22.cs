using System.Globalization;

namespace PelbeTor.Core;

/// <summary>Signed TRAIn-MF v2.2: explicit port with predictive shared rank, independent σ and signal masks.</summary>
public static class DosySignedV22
{
    /// <summary>Column preparation without screening: routes "masked" (MfV22SignalMask) or "continuous", plus the noise evidence.</summary>
    public static DosyAttenuationReport Prepare(DosyMapResult map, CancellationToken ct) => throw new NotImplementedException("P5");

    /// <summary>Runs the solver on the prepared columns; sets Weights, SignedV22Fit, Attenuation, SolverStatus and RelativeResidual.</summary>
    public static void Calculate(DosyMapResult map, DosyAttenuationReport preparation, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException("P5");

    /// <summary>Writes the fit, its rank search and its review into folder (report folder "trainmf_signed_v22").</summary>
    public static Task ExportAsync(DosyMapResult map, string folder, CancellationToken ct) => throw new NotImplementedException("P5");
}

/// <summary>Archived outcome of a signed TRAIn-MF v2.2 fit (DosyMapResult.SignedV22Fit).</summary>
public sealed class DosySignedV22Fit
{
    public string EngineVersion { get; set; } = TrainMfV22Solver.EngineVersion;
    public string Status { get; set; } = "";
    /// <summary>Shared rank chosen by prediction of the validation rows; not a species count.</summary>
    public int SelectedRank { get; set; }
    public int[] CandidateRanks { get; set; } = [];
    /// <summary>Validation prediction error per candidate rank, in final Y units.</summary>
    public double[] ValidationError { get; set; } = [];
    public int[] ValidationRows { get; set; } = [];
    public double? Sigma { get; set; }
    public string SigmaSource { get; set; } = "";
    public string NoiseModel { get; set; } = "unknown";
    public int MaskedColumns { get; set; }
    public double RelativeResidual { get; set; }
    /// <summary>Residual χ²/dof against the independent σ, when σ was supplied.</summary>
    public double? ReducedChiSquare { get; set; }
    public string[] ReviewReasons { get; set; } = [];
}

/// <summary>Holder of the signed v2.2 solver; its assembly is hashed as the engine of signed maps.</summary>
public static class TrainMfV22Solver
{
    public const string EngineVersion = "native-csharp-trainmf-v22-1.0.0";
}

/// <summary>Text summary of a signed v2.2 fit; "" for every other map.</summary>
public static class TrainMfV22Presentation
{
    public static string Describe(DosyMapResult map, string language)
    {
        if (!map.Options.IsSignedV22Mf || map.SignedV22Fit is not { } f) return "";
        bool es = language == "es";
        string N(double? v) => v is { } x ? x.ToString("G5", CultureInfo.InvariantCulture) : "—";
        var ranks = string.Join(", ", f.CandidateRanks.Select((r, i) => $"{r}: {N(i < f.ValidationError.Length ? f.ValidationError[i] : null)}"));
        var text = es
            ? $"TRAIn-MF firmado v2.2 ({f.EngineVersion}) · estado {f.Status}\nRango compartido predictivo {f.SelectedRank} (error de validación por rango: {ranks}; {f.ValidationRows.Length} filas de validación). No es un número de especies.\nσ {N(f.Sigma)} ({(f.SigmaSource.Length == 0 ? "sin fuente" : f.SigmaSource)}); modelo de ruido {f.NoiseModel}; χ² reducido {N(f.ReducedChiSquare)}; residuo relativo {f.RelativeResidual:P2}; columnas enmascaradas {f.MaskedColumns}."
            : $"Signed TRAIn-MF v2.2 ({f.EngineVersion}) · status {f.Status}\nPredictive shared rank {f.SelectedRank} (validation error per rank: {ranks}; {f.ValidationRows.Length} validation rows). Not a species count.\nσ {N(f.Sigma)} ({(f.SigmaSource.Length == 0 ? "no source" : f.SigmaSource)}); noise model {f.NoiseModel}; reduced χ² {N(f.ReducedChiSquare)}; relative residual {f.RelativeResidual.ToString("P2", CultureInfo.InvariantCulture)}; masked columns {f.MaskedColumns}.";
        return f.ReviewReasons.Length == 0 ? text : text + "\n" + (es ? "Revisar: " : "Review: ") + string.Join(" · ", f.ReviewReasons);
    }
}
