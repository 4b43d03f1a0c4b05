/*
 * Recomputes a final diffusion result from an archived revision folder and keeps it tied to the
 * live study it came from. FromRevision checks that the live study and the archived audit describe
 * the same acquisition and checks the folder. It then confirms that the stored audit and request
 * match the active ones, and derives mean D and Rh from the folder's calibration and distribution
 * CSVs. Verify and ValidateForStudy later re-read the same folder and recompute those numbers, so
 * edits to the archived files after creation are rejected. Every failed check throws rather than
 * returning a partial result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelbeTor.Prime;

/// <summary>Explicit physical-review result recomputed after an exact archived inversion.</summary>
public sealed record ConditionalDiffusionResult(
    string StudyFingerprint,
    string Signal,
    double Ppm,
    double MeanD,
    double? MeanRhAngstrom,
    double ReferenceFactor,
    double TemperatureFactor,
    string Model,
    string RevisionFolder,
    string RevisionManifestSha256,
    string Notice)
{
    /// <summary>
    /// Builds the record only after all binding checks pass. The manifest hash stored here is what
    /// Verify later compares against, so it must be taken from the same folder the values were read
    /// from.
    /// </summary>
    public static ConditionalDiffusionResult FromRevision(
        PrimeStudy study,
        Core.FlowAudit audit,
        Core.FlowInversionRequest request,
        string folder)
    {
        // The binding runs before any archived file is read, so a revision from another
        // acquisition or medium is rejected first.
        ValidateBinding(study, audit);
        Core.ConvectionInversionService.VerifyRevision(folder);
        Core.ConvectionDataService.VerifyFiles(audit.Study.Files);

        using JsonDocument stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "flow_review.json")));
        // Properties are located by case-insensitive name, and Single throws if the root object
        // holds no property named "Audit" or more than one.
        Core.FlowAudit storedAudit = JsonSerializer.Deserialize<Core.FlowAudit>(stored.RootElement.EnumerateObject().Single(p => p.Name.Equals("Audit", StringComparison.OrdinalIgnoreCase)).Value, PrimeJson.Options);
        Core.FlowInversionRequest storedRequest = JsonSerializer.Deserialize<Core.FlowInversionRequest>(stored.RootElement.EnumerateObject().Single(p => p.Name.Equals("Request", StringComparison.OrdinalIgnoreCase)).Value, PrimeJson.Options);
        // Audits are compared through PrimeJson.Hash rather than directly, so a stored audit
        // matches only if it serialises to the same hash as the active one.
        if (PrimeJson.Hash(storedAudit) != PrimeJson.Hash(audit) || storedRequest != request)
            throw new InvalidDataException("La revisión no corresponde al diagnóstico y solicitud activos.");

        // Single throws if no non-reference signal carries the requested label, or if several do.
        Core.FlowSignal physicalSignal = audit.Study.Signals.Single(s => s.Label == request.Signal && !s.IsReference);
        if (string.IsNullOrWhiteSpace(physicalSignal.Label) || !double.IsFinite(physicalSignal.Ppm))
            throw new InvalidDataException("Señal física archivada incompleta.");

        var (referenceFactor, temperatureFactor, temperature) = ReadCalibration(folder);
        // The temperature from the calibration file feeds the Rh conversion, so calibration must
        // be read before the moments.
        var (d, rh) = ReadMoments(folder, temperature);
        return new(
            study.Fingerprint,
            physicalSignal.Label,
            physicalSignal.Ppm,
            d,
            rh,
            referenceFactor,
            temperatureFactor,
            request.Model,
            Path.GetFullPath(folder),
            Core.TraceabilityService.ComputeFileSha256(Path.Combine(folder, "COMPLETED.json")),
            "D media del eje físico completo, ya corregido por patrón y temperatura. Revisión condicional; no validación absoluta. Rh equivalente con viscosidad revisada heredada de CDCl3. No se altera el mapa de otras señales.");
    }

    /// <summary>
    /// The cheap fingerprint comparison runs first. Full verification of the folder follows, and
    /// the binding to the live study comes last.
    /// </summary>
    public void ValidateForStudy(PrimeStudy study)
    {
        if (StudyFingerprint != study.Fingerprint) throw new InvalidDataException("Corrección convectiva de otro estado de entrada.");
        RequireLiveMedium(study);
        Verify();
        // The review is read again here, separately from the read inside Verify, to supply the
        // audit for the binding check.
        var (audit, _) = ReadReview(RevisionFolder);
        ValidateBinding(study, audit);
    }
    public void Verify()
    {
        // The pattern also binds expectedRh, so a null MeanRhAngstrom fails here instead of
        // reaching the ratio check below.
        if (string.IsNullOrWhiteSpace(StudyFingerprint) || string.IsNullOrWhiteSpace(Signal) ||
            !double.IsFinite(Ppm) || !Positive(MeanD) || !Positive(ReferenceFactor) || !Positive(TemperatureFactor) ||
            MeanRhAngstrom is not { } expectedRh || !Positive(expectedRh))
            throw new InvalidDataException("Corrección no finita o incompleta.");
        // The manifest hash is compared before anything else in the folder is trusted or re-read.
        if (Core.TraceabilityService.ComputeFileSha256(Path.Combine(RevisionFolder, "COMPLETED.json")) != RevisionManifestSha256)
            throw new InvalidDataException("Ha cambiado el manifiesto de la revisión.");
        Core.ConvectionInversionService.VerifyRevision(RevisionFolder);
        var (audit, request) = ReadReview(RevisionFolder);
        RequireReviewedAudit(audit);
        Core.FlowSignal physicalSignal = audit.Study.Signals.Single(s => s.Label == request.Signal && !s.IsReference);
        if (Signal != physicalSignal.Label || Ppm != physicalSignal.Ppm || Model != request.Model)
            throw new InvalidDataException("La señal final no coincide con la revisión física.");
        Core.ConvectionDataService.VerifyFiles(audit.Study.Files);
        var (referenceFactor, temperatureFactor, temperature) = ReadCalibration(RevisionFolder);
        var (d, rh) = ReadMoments(RevisionFolder, temperature);
        // Checks use relative error: a stored Rh of 3.2 passes only if the recomputed value lies
        // within 3.2 × 1e-10 of it.
        if (Math.Abs(rh / expectedRh - 1) > 1e-10)
            throw new InvalidDataException("Rh final no coincide con la revisión física.");
        if (Math.Abs(d / MeanD - 1) > 1e-10 || Math.Abs(referenceFactor / ReferenceFactor - 1) > 1e-10 || Math.Abs(temperatureFactor / TemperatureFactor - 1) > 1e-10)
            throw new InvalidDataException("Los valores finales no coinciden con la distribución física archivada.");
    }
    /// <summary>
    /// Rejects NaN, infinities, zero and negatives.
    /// </summary>
    static bool Positive(double value) => double.IsFinite(value) && value > 0;
    /// <summary>
    /// The nucleus must match "1H" exactly. The solvent is normalised before it is compared.
    /// </summary>
    static void RequireMedium(string nucleus, string solvent)
    {
        if (nucleus != "1H" || Core.InternalReferenceCatalogue.NormalizeSolvent(solvent) != "CDCl3")
            throw new InvalidDataException("La revisión física final usa únicamente el modelo de viscosidad revisado de 1H / CDCl3. Otros medios permanecen diagnósticos; no se calcula Rh con viscosidad de CDCl3 para ellos.");
    }
    static void RequireLiveMedium(PrimeStudy study)
    {
        study.Validate(true);
        // A synthetic study can never activate the result.
        if (study.Synthetic) throw new InvalidDataException("Una demostración sintética no puede activar una revisión física de originales.");
        // Every row of the study must be in the accepted medium, not just the first.
        foreach (var row in study.Rows) RequireMedium(row.Nucleus, row.Solvent);
        // Any alignment data, whether shifts or an alignment object, blocks activation.
        if (study.AlignmentShiftsPpm is not null || study.Alignment is not null)
            throw new InvalidOperationException("La revisión procede de originales, no de la copia alineada. Ábrala sobre la adquisición original para activar el resultado final.");
    }
    static void RequireReviewedAudit(Core.FlowAudit audit)
    {
        RequireMedium(audit.Study.Nucleus, audit.Study.Solvent);
        // Only this exact schema string is accepted. Audits written under any other schema must be
        // regenerated.
        if (audit.Schema != "resinatonce.flow.v6")
            throw new InvalidDataException("Repita esta revisión histórica con la política física actual.");
        Core.ConvectionDataService.ValidateEncoding(audit.Study.Request);
        // The key recomputed from the archived request must equal the stored configuration key.
        if (Core.ConvectionDataService.Key(audit.Study.Request) != audit.Study.ConfigurationKey)
            throw new InvalidDataException("La configuración archivada no corresponde al diagnóstico físico.");
    }
    static void ValidateBinding(PrimeStudy study, Core.FlowAudit audit)
    {
        RequireLiveMedium(study);
        RequireReviewedAudit(audit);
        // Root paths are compared as full paths, ignoring case.
        if (!string.Equals(Path.GetFullPath(study.Root), Path.GetFullPath(audit.Study.Request.DataRoot), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Revisión de otra adquisición.");
        var points = audit.Study.Request.Encoding.Points;
        for (int i = 0; i < study.Rows.Length; i++)
        {
            int experiment = study.Rows[i].Experiment;
            var point = points.SingleOrDefault(p => p.Experiment == experiment) ?? throw new InvalidDataException("La revisión no incluye la rampa activa.");
            // The tolerance is 1e-4 relative with a floor of 1. For b = 2e9 the allowed gap is
            // 2e5, while for b = 0.5 it is 1e-4 absolute.
            if (Math.Abs(point.BSecondsPerM2 - study.BSi[i]) > 1e-4 * Math.Max(1, Math.Abs(study.BSi[i]))) throw new InvalidDataException("La codificación de la revisión no corresponde al eje b activo.");
            // Throws unless exactly one archived sample's experiment expression contains this
            // experiment.
            var matched = audit.Study.Request.Samples.Single(s => Core.ExperimentExpression.Parse(s.ExperimentExpression).Contains(experiment));
            if (matched.ProcessNumber != study.SourceProcessNumber) throw new InvalidDataException("La revisión usa otro procesado espectral.");
            // Three files per experiment are bound: acqus, plus procs and 1r under the active
            // processing number.
            string[] expected = [Path.Combine(experiment.ToString(), "acqus"), Path.Combine(experiment.ToString(), "pdata", study.SourceProcessNumber.ToString(), "procs"), Path.Combine(experiment.ToString(), "pdata", study.SourceProcessNumber.ToString(), "1r")];
            foreach (string relative in expected)
            {
                string path = Path.GetFullPath(Path.Combine(study.Root, relative));
                var active = study.Inputs.SingleOrDefault(f => string.Equals(Path.GetFullPath(f.Path), path, StringComparison.OrdinalIgnoreCase));
                var source = audit.Study.Files.SingleOrDefault(f => string.Equals(Path.GetFullPath(f.Path), path, StringComparison.OrdinalIgnoreCase));
                // Each expected file must appear exactly once in both the live inputs and the
                // archived list, with equal SHA-256 values.
                if (active is null || source is null || active.Sha256 != source.Sha256) throw new InvalidDataException("Los originales activos no coinciden con los de la revisión física: " + path);
            }
        }
        // Runs after the per-file comparison, as a final check on the live originals.
        study.VerifyOriginals();
    }
    static (Core.FlowAudit Audit, Core.FlowInversionRequest Request) ReadReview(string folder)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "flow_review.json")));
        // Unlike FromRevision, this path turns a null deserialisation into an explicit error.
        return (JsonSerializer.Deserialize<Core.FlowAudit>(doc.RootElement.EnumerateObject().Single(p => p.Name.Equals("Audit", StringComparison.OrdinalIgnoreCase)).Value, PrimeJson.Options) ?? throw new InvalidDataException("Diagnóstico archivado vacío."),
                JsonSerializer.Deserialize<Core.FlowInversionRequest>(doc.RootElement.EnumerateObject().Single(p => p.Name.Equals("Request", StringComparison.OrdinalIgnoreCase)).Value, PrimeJson.Options) ?? throw new InvalidDataException("Solicitud archivada vacía."));
    }
    static (double ReferenceFactor, double TemperatureFactor, double Temperature) ReadCalibration(string folder)
    {
        Core.CsvTable table = Core.CsvTable.Read(Path.Combine(folder, "calibracion_difusion.csv"));
        // Each column must hold exactly one row; Single throws otherwise.
        double Value(string name) => table.GetNumericColumn(name).Single();
        double reference = Value("InternalStandardFactor"), temperatureFactor = Value("TemperatureFactor"), temperature = Value("OutputTemperatureK");
        // The product is checked too, because two finite factors can still overflow when
        // multiplied.
        if (!Positive(reference) || !Positive(temperatureFactor) || !Positive(temperature) || !Positive(reference * temperatureFactor))
            throw new InvalidDataException("Factores o temperatura de la revisión no finitos y positivos.");
        // The total factor column is optional. When present it must equal the product, for example
        // 0.98 × 1.02 = 0.9996, within 1e-10 relative.
        if (table.Columns.Contains("TotalCorrectionFactor"))
        {
            if (!Positive(Value("TotalCorrectionFactor")) || Math.Abs(Value("TotalCorrectionFactor") / (reference * temperatureFactor) - 1) > 1e-10)
                throw new InvalidDataException("El factor total no coincide con patrón por temperatura.");
        }
        return (reference, temperatureFactor, temperature);
    }
    static (double MeanD, double MeanRh) ReadMoments(string folder, double temperature)
    {
        Core.CsvTable d = Core.CsvTable.Read(Path.Combine(folder, "distribuciones.csv"));
        double[] diffusion = d.GetNumericColumn("ObservedDiffusion_1e9m2s"), weights = d.GetNumericColumn("TotalDistribution");
        double total = weights.Sum();
        // The diffusion axis needs at least two strictly increasing positive points. Weights must
        // be finite and non-negative, and they must have a positive sum.
        if (diffusion.Length < 2 || diffusion.Length != weights.Length || diffusion.Any(value => !Positive(value)) || diffusion.Zip(diffusion.Skip(1)).Any(p => p.First >= p.Second) || weights.Any(w => !double.IsFinite(w) || w < 0) || !Positive(total))
            throw new InvalidDataException("Distribución física incompleta o no finita.");
        // This is a weighted mean. For weights [1, 3] on D [0.5, 1.0], the total is 4 and meanD =
        // (0.5 + 3.0) / 4 = 0.875.
        double meanD = weights.Zip(diffusion, (w, x) => w * x).Sum() / total;
        // Rh is averaged over each grid point's radius, computed with the given temperature and
        // the chloroform reference viscosity. It is not the radius of the mean D.
        double meanRh = weights.Zip(diffusion, (w, x) => w * Calibration.Radius(x, temperature, Core.NmrConstants.ChloroformReferenceViscosity)).Sum() / total;
        if (!Positive(meanD) || !Positive(meanRh)) throw new InvalidDataException("Momentos físicos no finitos.");
        return (meanD, meanRh);
    }
}
