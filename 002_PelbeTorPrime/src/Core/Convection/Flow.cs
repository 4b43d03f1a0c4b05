using System.Globalization;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>An input file of a flow diagnosis with its SHA-256 (same JSON shape as InputFile).</summary>
public sealed record FlowFile(string Path, string Sha256);

/// <summary>Diffusion encoding of one experiment: b in s/m² and Δ in s.</summary>
public sealed record FlowEncodingPoint(int Experiment, double BSecondsPerM2, double DeltaSeconds);

/// <summary>The per-experiment encoding of a flow input.</summary>
public sealed class FlowEncoding
{
    public FlowEncodingPoint[] Points { get; set; } = [];
}

/// <summary>Acquisitions, settings and extraction half-width of a convection check.</summary>
public sealed record FlowInput(string DataRoot, AnalysisSettings Settings, SampleConfiguration[] Samples, double HalfWidth)
{
    public string? MeasuredExtractionProtocol { get; init; }
    public FlowEncoding Encoding { get; init; } = new();
}

/// <summary>One complex observation of a signal: experiment, Δ (s), b (s/m²), real and imaginary intensity.</summary>
public sealed record FlowObservation(int Experiment, double DeltaSeconds, double BSecondsPerM2, double Real, double Imaginary);

/// <summary>A signal of a flow study with its complex observations over all ramps.</summary>
public sealed record FlowSignal(string Label, double Ppm, bool IsReference, FlowObservation[] Observations)
{
    /// <summary>English text starting with the label; only numbers follow the language.</summary>
    public string Text(string language)
    {
        var c = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        int deltas = Observations.Select(o => Math.Round(o.DeltaSeconds, 6)).Distinct().Count();
        return $"{Label} · δ {Ppm.ToString("F4", c)} ppm{(IsReference ? " · reference" : "")} · " + (Observations.Length == 0
            ? "no complex observations were extracted."
            : $"{Observations.Length} complex observations over {deltas} diffusion times.");
    }
}

/// <summary>What <see cref="ConvectionDataService.Read"/> extracts from the acquisitions of a flow input.</summary>
public sealed record FlowStudy(FlowInput Request, string Nucleus, string Solvent, string ConfigurationKey,
    FlowSignal[] Signals, FlowFile[] Files, string[] Warnings);

/// <summary>Detection outcome: "convection_supported", "no_detectable_convection" or "inconclusive".</summary>
public sealed record FlowDetection(string State, string Evidence);

/// <summary>The diagnosis of one signal.</summary>
public sealed record FlowDiagnosis(FlowSignal Input, FlowDetection? Detection, bool CanReviewInversion, string[] Reasons);

/// <summary>Archived joint flow diagnosis (schema "resinatonce.flow.v6").</summary>
public sealed record FlowAudit(string Schema, DateTimeOffset Created, FlowStudy Study, FlowDiagnosis[] Diagnoses, string[] Warnings);

/// <summary>Request of a conditional physical inversion for one signal and flow model.</summary>
public sealed record FlowInversionRequest(string Signal, string Model);

/// <summary>Reader-facing conclusion of a diagnosis, in Spanish or English.</summary>
public sealed record FlowConclusion(string State, bool CanReviewInversion, string[] Reasons)
{
    public static FlowConclusion From(FlowDiagnosis diagnosis)
        => new(diagnosis.Detection?.State ?? "inconclusive", diagnosis.CanReviewInversion, [.. diagnosis.Reasons ?? []]);

    public string Text(string language)
    {
        bool es = language == "es";
        string head = State switch
        {
            "convection_supported" => es ? "CONVECCIÓN DETECTADA · evidencia compatible" : "CONVECTION DETECTED · compatible evidence",
            "no_detectable_convection" => es ? "SIN CONVECCIÓN DETECTABLE en esta comprobación" : "NO DETECTABLE CONVECTION in this check",
            _ => es ? "DIAGNÓSTICO NO CONCLUYENTE" : "INCONCLUSIVE DIAGNOSIS"
        };
        string next = CanReviewInversion
            ? es ? "Puede comprobar la inversión física condicional. Todavía no se ha aplicado." : "The conditional physical inversion can be reviewed. It has not been applied."
            : (es ? "No hay una corrección aprobada. " : "No correction is approved. ") + string.Join(" · ", Reasons);
        return head + "\n" + next + "\n" + (es
            ? "La detección no prueba una causa única ni ausencia absoluta; límite de detección no cuantificado."
            : "Detection proves neither a single cause nor absolute absence; the detection limit is not quantified.");
    }
}

/// <summary>Extraction of complex flow observations from Bruker data, input keys and file checks.</summary>
public static class ConvectionDataService
{
    /// <summary>Canonical hash of the acquisitions, extraction region and encoding (not of the other settings).</summary>
    public static string Key(FlowInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        static string Root(string? path) => string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path).TrimEnd('\\', '/').ToUpperInvariant();
        return PrimeJson.Hash(new
        {
            Root = Root(input.DataRoot),
            input.HalfWidth,
            Samples = (input.Samples ?? []).Select(s => new
            {
                Root = Root(s.DataRoot), s.ProcessNumber, Experiments = ExperimentExpression.Parse(s.ExperimentExpression),
                Peaks = (s.Peaks ?? []).Where(p => p.Enabled).Select(p => new { p.Ppm, p.SpectrumIndex }).ToArray()
            }).ToArray(),
            Encoding = input.Encoding?.Points ?? []
        });
    }

    /// <summary>Every file must exist and keep its recorded SHA-256.</summary>
    public static void VerifyFiles(IEnumerable<FlowFile> files)
    {
        foreach (var f in files ?? throw new InvalidDataException("Flow file list is missing."))
        {
            if (f is null || string.IsNullOrWhiteSpace(f.Path) || !Path.IsPathFullyQualified(f.Path) || f.Sha256 is not { Length: 64 })
                throw new InvalidDataException("Invalid flow source identity.");
            if (!File.Exists(f.Path)) throw new FileNotFoundException("Flow source file is missing.", f.Path);
            if (!string.Equals(TraceabilityService.ComputeFileSha256(f.Path), f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Flow source file has changed: " + f.Path);
        }
    }

    /// <summary>One finite encoding point per selected experiment, none outside the samples.</summary>
    public static void ValidateEncoding(FlowInput input)
    {
        var points = input?.Encoding?.Points ?? throw new InvalidDataException("Flow encoding is missing.");
        var experiments = (input.Samples ?? []).SelectMany(s => ExperimentExpression.Parse(s.ExperimentExpression)).ToArray();
        if (points.Length == 0 || experiments.Length == 0 || experiments.Distinct().Count() != experiments.Length
            || points.Any(p => p is null || p.Experiment < 1 || !double.IsFinite(p.BSecondsPerM2) || p.BSecondsPerM2 < 0 || !double.IsFinite(p.DeltaSeconds) || p.DeltaSeconds <= 0)
            || points.Select(p => p.Experiment).Distinct().Count() != points.Length
            || !points.Select(p => p.Experiment).ToHashSet().SetEquals(experiments))
            throw new InvalidDataException("Flow encoding does not give one finite b and Δ per selected experiment.");
    }

    public static FlowStudy Read(FlowInput input, IProgress<string>? progress, CancellationToken ct)
        => throw new NotImplementedException("P9");
}

/// <summary>Pure diffusion versus diffusion plus flow across diffusion times, per signal.</summary>
public static class ConvectionDiagnostics
{
    public static FlowDiagnosis Analyze(FlowSignal signal, bool allowInversionReview, CancellationToken ct)
        => throw new NotImplementedException("P9");
}

/// <summary>Checks of an archived conditional physical inversion folder.</summary>
public static class ConvectionInversionService
{
    public static void VerifyRevision(string folder) => throw new NotImplementedException("P9");
}
