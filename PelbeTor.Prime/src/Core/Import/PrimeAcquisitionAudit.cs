using System.Globalization;

namespace PelbeTor.Prime;

/// <summary>One acquisition row as it fed the forward model: b in s/m², Δ in s, T in K.</summary>
public sealed record PrimeAcquisitionAuditRow(int Experiment, double BSi, double DeltaSeconds, double TemperatureK, string Sequence, string Nucleus, string Solvent);

/// <summary>Snapshot of the acquisition behind a forward model: study fingerprint, rows, encoding evidence and input hashes.</summary>
public sealed record PrimeAcquisitionAuditRecord
{
    public string Schema { get; init; } = "pelbetor.prime.acquisition-audit.v1";
    public string StudyFingerprint { get; init; } = "";
    public bool Synthetic { get; init; }
    public int SourceProcessNumber { get; init; }
    public PrimeAcquisitionAuditRow[] Rows { get; init; } = [];
    public string EncodingEvidence { get; init; } = "";
    public InputFile[] Inputs { get; init; } = [];

    public string Describe(string language)
    {
        var c = CultureInfo.InvariantCulture;
        string b = Rows.Length == 0 ? "—" : $"{Rows.Min(r => r.BSi).ToString("G6", c)}–{Rows.Max(r => r.BSi).ToString("G6", c)}";
        string experiments = string.Join(',', Rows.Select(r => r.Experiment.ToString(c)));
        return language == "es"
            ? $"Adquisición auditada: estudio {StudyFingerprint}; {Rows.Length} filas (exp. {experiments}), pdata {SourceProcessNumber}; b {b} s/m²; {Inputs.Length} originales con SHA-256.{(Synthetic ? " Fuente sintética." : "")} Codificación: {EncodingEvidence}"
            : $"Audited acquisition: study {StudyFingerprint}; {Rows.Length} rows (exp. {experiments}), pdata {SourceProcessNumber}; b {b} s/m²; {Inputs.Length} originals with SHA-256.{(Synthetic ? " Synthetic source." : "")} Encoding: {EncodingEvidence}";
    }
}

public static class PrimeAcquisitionAudit
{
    /// <summary>Snapshot of an encoded study: one row per acquisition with its b, copies of the evidence and input hashes.</summary>
    public static PrimeAcquisitionAuditRecord Capture(PrimeStudy study, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (study.BSi.Length != study.Rows.Length) throw new InvalidDataException("The acquisition audit needs one b value per row.");
        return new()
        {
            StudyFingerprint = study.Fingerprint, Synthetic = study.Synthetic, SourceProcessNumber = study.SourceProcessNumber, EncodingEvidence = study.EncodingEvidence,
            Rows = [.. study.Rows.Select((r, i) => new PrimeAcquisitionAuditRow(r.Experiment, study.BSi[i], r.DeltaSeconds, r.TemperatureK, r.Sequence, r.Nucleus, r.Solvent))],
            Inputs = [.. study.Inputs.Select(f => f with { })]
        };
    }
}
