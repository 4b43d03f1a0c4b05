/*
 * Maps a spectrum's SOLVENT header to one of the fixed viscosity curves in All, and resolves
 * calibration viscosities from a reviewed curve or a documented manual value. Detect and Identify
 * only classify the header and attach a notice. Resolve reads the chosen curve at the acquisition
 * or reference temperature and rebuilds the evidence text. AcceptReferenceEstimate fills in the
 * review fields for the detected curve and then runs Resolve, so both paths pass the same checks.
 */
namespace PelbeTor.Prime;

public sealed record SolventDetection(string Header, string? CurveId, bool Deuterated, string? Notice);

public static class SolventViscosity
{
    public const string Version = "handbook-user-pdfs-2026-09-28.v1";
    /// <summary>
    /// Curve ids must be unique: SingleOrDefault throws on duplicates, and an unknown id gives
    /// ArgumentException.
    /// </summary>
    public static ViscosityCurve Get(string id) => All.SingleOrDefault(c => c.Id == id) ?? throw new ArgumentException("Curva de viscosidad desconocida: " + id);

    /// <summary>Detección por cabecera (contexto solo). La curva NO se elige por nombre: el usuario fija una curva revisada o una viscosidad medida y el sistema valida cobertura en la transferencia.</summary>
    public static SolventDetection Detect(PrimeStudy study)
    {
        // Headers are trimmed and compared case-insensitively, so "CDCl3" and " cdcl3" count as
        // one solvent. A study with no rows gives zero solvents and lands in the mixed-solvent
        // branch with an empty header and no curve.
        var solvents = study.Rows.Select(r => r.Solvent.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (solvents.Length != 1) return new(string.Join(" / ", solvents), null, false, "Disolventes diferentes entre experimentos; revise el medio. No se mezclan curvas.");
        return Identify(solvents[0]);
    }

    public static SolventDetection Identify(string header)
    {
        // Spaces, hyphens and underscores are removed after upper-casing, and then enclosing angle
        // brackets are trimmed. For example, " dmso-d6 " becomes "DMSOD6" and "<CD3-CN>" becomes
        // "CD3CN". Both deuterated and plain names map to the same curve id; only the flag
        // differs.
        var normalized = header.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "").Trim('<', '>');
        (string? id, bool deuterated) = normalized switch
        {
            "CDCL3" or "CHLOROFORMD" => ("Chloroform", true),
            "CHCL3" or "CHLOROFORM" or "CLOROFORMO" => ("Chloroform", false),
            "CD3CN" or "ACETONITRILED3" => ("Acetonitrile", true),
            "CH3CN" or "ACETONITRILE" or "ACETONITRILO" or "MECN" => ("Acetonitrile", false),
            "C6D6" or "BENZENED6" => ("Benzene", true),
            "C6H6" or "BENZENE" or "BENCENO" => ("Benzene", false),
            "CD2CL2" or "DICHLOROMETHANED2" => ("Dichloromethane", true),
            "CH2CL2" or "DICHLOROMETHANE" or "DICLOROMETANO" or "DCM" => ("Dichloromethane", false),
            "ET2OD10" or "DIETHYLETHERD10" => ("DiethylEther", true),
            "DIETHYLETHER" or "ET2O" => ("DiethylEther", false),
            "DMFD7" => ("DMF", true),
            "DIMETHYLFORMAMIDE" or "DMF" => ("DMF", false),
            "DMSOD6" => ("DMSO", true),
            "DMSO" or "DIMETHYLSULFOXIDE" => ("DMSO", false),
            "CD3OD" or "CD3OH" or "METHANOLD4" or "MEOD" => ("Methanol", true),
            "CH3OH" or "MEOH" or "METANOL" or "METHANOL" => ("Methanol", false),
            "THFD8" => ("THF", true),
            "TETRAHYDROFURAN" or "THF" => ("THF", false),
            "C7D8" or "TOLUENED8" => ("Toluene", true),
            "C7H8" or "TOLUENE" or "TOLUENO" => ("Toluene", false),
            _ => ((string?)null, false)
        };
        // Every outcome carries a notice. Unknown headers get no curve, and deuterated headers are
        // flagged as an approximation by the non-deuterated curve.
        return new(header, id, deuterated, id is null ? "Sin curva reconocida (o mezcla). Seleccione una aproximación revisada o introduzca viscosidad medida." : deuterated ? "Cabecera de disolvente deuterado. El PDF corresponde al análogo NO deuterado puro: aproximación isotópica, no medida de la muestra." : "Identidad por cabecera SOLVENT, no por un pico. PDF del disolvente puro: confirme composición, isótopo y aplicabilidad a la solución.");
    }

    public static CalibrationSettings Resolve(PrimeStudy study, CalibrationSettings original)
    {
        // All later checks and assignments act on the value this returns, not directly on the
        // argument.
        var s = PrimeReferenceFactorTransfers.ResolveTargetMediumBinding(study, original);
        if (s.ViscosityReferenceTemperatureK is { } tRef)
        {
            if (!double.IsFinite(tRef) || tRef <= 0)
                throw new ArgumentException("La temperatura de referencia de η debe ser positiva, finita y estar en K.");
            // A fixed reference temperature cannot be combined with the Stokes–Einstein law,
            // because that law needs a viscosity that varies with temperature.
            if (s.CorrectTemperature && s.TemperatureLaw == "stokes-einstein-viscosity")
                throw new InvalidOperationException("η fija a Tref y corrección física η(T) son alternativas. Seleccione η variable para la ley Stokes–Einstein, o Tsalida/Tadquirida para η fija.");
        }
        if (s.ViscosityModel is null)
        {
            // Manual path with no curve: only a reviewed value with a reference temperature is
            // adjusted. Otherwise the settings are returned as they are.
            if (s.ViscosityReferenceTemperatureK is { } manualTRef && s.ViscosityReviewed)
            {
                // At least 10 non-blank characters of source evidence are required.
                var evidence = s.ViscosityEvidence ?? ""; if (evidence.Trim().Length < 10) throw new InvalidOperationException("Documente la fuente de la viscosidad manual a Tref; la etiqueta de temperatura no sustituye esa evidencia.");
                // With a fixed reference temperature, the target viscosity is taken to equal the
                // acquisition viscosity.
                s.ViscosityAtTargetPas = s.ViscosityAtAcquisitionPas;
                var manualNotice = ReferenceNotice(manualTRef);
                // The notice is appended only if it is not already present, so resolving the same
                // settings twice does not repeat it.
                s.ViscosityEvidence = evidence.Contains(manualNotice, StringComparison.Ordinal) ? evidence : evidence + " " + manualNotice;
            }
            return s;
        }
        // The review must be bound to this study's fingerprint, so a review from another study is
        // rejected.
        if (!s.ViscosityReviewed || s.ViscosityReviewFingerprint != study.Fingerprint || string.IsNullOrWhiteSpace(s.ViscosityEvidence)) throw new InvalidOperationException("Revise la aproximación de viscosidad para ESTA rampa en «Preparar DOSY / ZenteTix». No se transfiere una revisión de otra muestra.");
        // A mixed or unknown header gives a null CurveId, which never equals a model. In that
        // case, and whenever the chosen curve differs from the header, a review note of at least
        // 15 characters is required.
        if (Detect(study).CurveId != s.ViscosityModel && (s.ViscosityReviewNote ?? "").Trim().Length < 15) throw new InvalidOperationException("La curva no corresponde a la cabecera (o el medio es desconocido/mezcla). Documente el cambio o use una viscosidad medida manualmente.");
        var c = Get(s.ViscosityModel);
        // The acquisition viscosity is read at the reference temperature when one is set, and
        // otherwise at the study's temperature.
        s.ViscosityAtAcquisitionPas = c.At(s.ViscosityReferenceTemperatureK ?? study.TemperatureK);
        // The target differs from the acquisition value only when there is no reference
        // temperature and CorrectTemperature is set. In that case the curve is read at
        // TargetTemperatureK.
        s.ViscosityAtTargetPas = s.ViscosityReferenceTemperatureK is not null ? s.ViscosityAtAcquisitionPas : s.CorrectTemperature ? c.At(s.TargetTemperatureK) : s.ViscosityAtAcquisitionPas;
        // The evidence is rebuilt from the curve source instead of appended to. Repeated resolves
        // therefore carry only one reference notice, added on the next line.
        s.ViscosityEvidence = c.Source + "; log10(η/cP)=A+B/T+CT+DT²; T en K; 1 cP=0.001 Pa·s. Disolvente puro no deuterado; aproximación aceptada por el usuario. No incluye viscosidad de soluto/mezcla. Rango de correlación, no garantía de fase líquida a presión ambiente." + (string.IsNullOrWhiteSpace(s.ViscosityReviewNote) ? "" : " Revisión: " + s.ViscosityReviewNote);
        if (s.ViscosityReferenceTemperatureK is { } resolvedTRef) s.ViscosityEvidence += " " + ReferenceNotice(resolvedTRef);
        return s;
    }

    /// <summary>
    /// G8 prints up to eight significant digits. For example, 298.15 is printed as "298.15".
    /// </summary>
    public static string ReferenceNotice(double kelvin) => $"η fija a Tref={kelvin:G8} K para el patrón y Rh/Mw; aproximación, no η medida a T adquirida. D esperada usa T adquirida; la normalización térmica se aplica aparte una sola vez.";

    /// <summary>Acepta en una sola intención la temperatura de referencia y la curva ya validada para el medio/temperatura actuales. No sustituye ni revalida una curva distinta, ni transfiere una revisión de otra ventana, medio, sonda o intensidad.</summary>
    public static CalibrationSettings AcceptReferenceEstimate(PrimeStudy study, CalibrationSettings input, double referenceK, bool accepted)
    {
        // Accepting the estimate requires an explicit flag, a curve detected from the header, and
        // no different curve already chosen.
        if (!accepted) throw new InvalidOperationException("Acepte la estimación η(Tref) y sus condiciones antes de usarla.");
        var curve = Detect(study).CurveId ?? throw new InvalidOperationException("No hay curva automática para este disolvente o mezcla. Introduzca una viscosidad documentada en Medio / temperatura.");
        if (input.ViscosityModel is not null && input.ViscosityModel != curve) throw new InvalidOperationException("No se sustituye la curva seleccionada por otra sin revisar el medio.");
        // Only the empirical ratio law is allowed here. That also keeps Resolve from throwing on
        // the combination of a reference temperature and the Stokes–Einstein law.
        if (input.TemperatureLaw != "empirical-T-ratio") throw new InvalidOperationException("Para η fija a Tref use la ley Tsalida/Tadquirida. La opción física requiere η(T) variable.");
        var candidate = PrimeJson.Clone(input); candidate.ViscosityReferenceTemperatureK = referenceK; candidate.ViscosityModel = curve;
        // The review flag, the study fingerprint and the curve source are set so that Resolve's
        // review check applies to this study. Because the curve equals the detected one, the
        // header-mismatch note is not needed, though a note is still added to the evidence.
        candidate.ViscosityReviewed = true; candidate.ViscosityReviewFingerprint = study.Fingerprint; candidate.ViscosityEvidence = Get(curve).Source;
        candidate.ViscosityReviewNote = "Estimación η(Tref) aceptada explícitamente al confirmar el patrón; análogo puro/no deuterado, no viscosidad medida de la muestra.";
        return Resolve(study, candidate);
    }

    /// <summary>
    /// Each Id here is one that Identify can return, so a header recognised by Identify resolves
    /// through Get.
    /// </summary>
    public static IReadOnlyList<ViscosityCurve> All { get; } =
    [
        new("Acetonitrile", "Acetonitrilo", "C2H3N", "75-05-8", -2.9528, 414.75, 6.4299e-3, -9.166e-6, 288, 546, .347, 10, "63DA4BD42126F55AFC3446214EDF5E2A92BF27D46DC1975A1F0B67507A9BD1E5"),
        new("Benzene", "Benceno", "C6H6", "71-43-2", -7.4005, 1181.5, 14.888e-3, -13.713e-6, 285, 562, .606, 41, "0A26BC2109634AEA1F0BACA9A2848BC71D10C2CC63DBBF6D36041869CE8D091C"),
        new("Chloroform", "Cloroformo", "CHCl3", "67-66-3", -4.7831, 699.02, 10.929e-3, -12.244e-6, 210, 536, .539, 172, "39EAC8B4AA9E7220C62EA1EE34A3FAC4598A3B835EF5462735860785475CDA9F"),
        new("Dichloromethane", "Diclorometano", "CH2Cl2", "75-09-2", -5.1043, 686.53, 12.459e-3, -14.54e-6, 208, 510, .417, 314, "D843FD26592857B3F35B07CED68110EC4DC68AB098CAC4A5BF836D37C7749A0C"),
        new("DiethylEther", "Éter dietílico", "C4H10O", "60-29-7", -8.506, 1002.0, 22.753e-3, -25.78e-6, 233, 467, .222, 349, "661F720DD370367E2C35DBACDB4046B54423EF09654B641283C9EDE9974F1FBA"),
        new("DMF", "DMF", "C3H7NO", "68-12-2", -5.3292, 895.47, 10.559e-3, -10.088e-6, 240, 647, .843, 419, "4B2893E7728D54FD6DA8745CA236E003FF84264F42EBEFB36C1AFFE9AA06A933"),
        new("DMSO", "DMSO", "C2H6OS", "67-68-5", -3.6341, 854.87, 4.8721e-3, -4.407e-6, 292, 726, 1.968, 466, "33C400F63BB8F938BA19B1FEA4A8761C7B1D722307F14DC00B9FDAC07CAF8BC4"),
        new("Methanol", "Metanol", "CH4O", "67-56-1", -9.0562, 1254.2, 22.383e-3, -23.538e-6, 230, 513, .539, 796, "A3A12D96E30805FC7228E15D87151DE9A3CD44C5E187E29AAD8816CFE1E728CC"),
        new("THF", "Tetrahidrofurano", "C4H8O", "109-99-9", -2.786, 476.81, 4.9173e-3, -6.8815e-6, 165, 540, .465, 1142, "C54814A2F0AF1CB446A3159AACCACA0A3B261712F9A09F375019E14176BA3FAF"),
        new("Toluene", "Tolueno", "C7H8", "108-88-3", -5.1649, 810.68, 10.454e-3, -10.488e-6, 200, 592, .548, 1174, "970B1FAF1E6882FF466075863850C52B7CED22A2F0AE6173360950A4B7F2E277")
    ];
}
