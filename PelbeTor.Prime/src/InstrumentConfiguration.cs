/*
 * Reads the probe name from verified acqus files, and turns a gradient calibration request into a
 * preview and then an applied set of SI b-values for a study. Preview checks the study and the
 * request, then chooses a mode. Nominal data keeps b unchanged. Known-solute and Gmax modes
 * rescale b by a factor. Any other mode computes b from the rectangular PGSE formula. Apply
 * rebuilds the preview from its stored request and compares hashes, so a preview works only with
 * the study it came from. The result is a derived copy that carries the calibration record.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace PelbeTor.Prime;
public sealed class InstrumentSettings { public string Probe { get; set; } = "Automática"; public string ProbeNotes { get; set; } = ""; }
/// <summary>
/// Headers holds the distinct PROBHD values found, and Label summarises them.
/// </summary>
public sealed record ProbeDetection(string Label, string[] Headers, string Notice);
public sealed class GradientCalibrationRequest {
 public GradientCalibrationMode Mode { get; set; }
 /// <summary>
 /// Both Gmax values are read in GradientUnit and converted by GradientTeslaPerMeter.
 /// </summary>
 public double Gmax { get; set; } = .5; public double PreviousGmax { get; set; } = .5;
 public string GradientUnit { get; set; } = "T/m";
 /// <summary>
 /// DeltaMs and SmallDeltaMs are in milliseconds and are multiplied by 0.001. ReferenceTemperatureK
 /// must lie within 0.5 K of the study temperature.
 /// </summary>
 public double Ppm { get; set; } public double DeltaMs { get; set; } = 50; public double SmallDeltaMs { get; set; } = 1; public double HalfWidthPpm { get; set; } = .04; public double ExpectedD { get; set; } = 1; public double ReferenceTemperatureK { get; set; } = 293;
 public string Evidence { get; set; } = ""; public bool Reviewed { get; set; }
}
/// <summary>
/// OriginalB keeps the b-values from before calibration. BFactor is 1 for nominal and PGSE results.
/// </summary>
public sealed record GradientCalibrationRecord(string SourceFingerprint, GradientCalibrationRequest Request, double BFactor, double? MeasuredSoluteD, double? FitR2, double[] OriginalB, string Explanation);
public sealed record GradientCalibrationPreview(string SourceFingerprint, double[] B, GradientCalibrationRecord Record);
/// <summary>Defensive configuration: no CLI/RF/shim execution and no inferred probe gradient.</summary>
public static class InstrumentConfiguration {
 public static ProbeDetection Detect(PrimeStudy study){
  // Each acqus input must exist, be at most 2,000,000 bytes and match its recorded SHA-256. One
  // failure returns at once and drops any names already found. Only lines of the form ##$PROBHD=
  // <name> count.
  var hits=new List<string>(); foreach(var f in study.Inputs.Where(f=>Path.GetFileName(f.Path).Equals("acqus",StringComparison.OrdinalIgnoreCase))){if(!File.Exists(f.Path)||new FileInfo(f.Path).Length>2_000_000||PelbeTor.Core.TraceabilityService.ComputeFileSha256(f.Path)!=f.Sha256)return new("No verificable",[],"Falta un acqus original o ha cambiado. No se infiere la sonda ni su Gmax.");var m=Regex.Match(File.ReadAllText(f.Path),@"(?m)^##\$PROBHD=\s*<([^>]+)>");if(m.Success)hits.Add(m.Groups[1].Value.Trim());}
  // Names are deduplicated ignoring case. Zero names, several names and exactly one name each give
  // a different label.
  var u=hits.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();return new(u.Length==0?"No consta en acqus":u.Length>1?"Sondas diferentes: revisar":u[0],u,"Identidad leída de PROBHD; el nombre de una sonda no calibra su gradiente.");
 }
 /// <summary>
 /// While EncodingEvidence contains this marker, Preview refuses every mode except nominal data.
 /// </summary>
 public static bool ProtectedTbo(PrimeStudy study)=>study.EncodingEvidence.Contains("TBO_HDO_20260904",StringComparison.Ordinal);
 /// <summary>
 /// The conversion factor is applied before the range check, so 50 G/cm becomes 0.5 T/m. An unknown
 /// unit, a non-finite value, zero or less, or more than 100 T/m all throw.
 /// </summary>
 public static double GradientTeslaPerMeter(double value,string unit){double f=unit switch{"T/m"=>1,"G/cm"=>.01,"G/mm"=>.1,_=>throw new ArgumentException("Unidad de gradiente no reconocida.")};if(!double.IsFinite(value)||value<=0||value*f>100)throw new ArgumentException("Gmax debe ser positivo y ≤100 T/m. Revise unidades.");return value*f;}
 public static GradientCalibrationPreview Preview(PrimeStudy study,GradientCalibrationRequest input){
  study.Validate(false);Signals.EnsureConventional(study);var request=PrimeJson.Clone(input);if(!Enum.IsDefined(request.Mode))throw new ArgumentException("Método de calibración desconocido.");
  // Nominal mode returns the current b with factor 1 and skips the review, protection and
  // existing-calibration checks below.
  if(request.Mode==GradientCalibrationMode.NominalData){study.Validate(true);var same=study.BSi.ToArray();return new(study.Fingerprint,same,new(study.Fingerprint,request,1,null,null,study.BSi.ToArray(),study.EncodingEvidence));}
  if(!request.Reviewed||request.Evidence.Trim().Length<30)throw new ArgumentException("Confirme la revisión de secuencia, unidades y fuente (mínimo 30 caracteres).");
  if(ProtectedTbo(study))throw new InvalidOperationException("Calibración TBO compartida protegida. No se sustituye por Gmax nominal ni se fuerza con un soluto. Use los patrones y temperatura como correcciones posteriores, o una codificación física revisada y documentada.");
  // A study that already has a calibration is refused, so factors are never multiplied on top of
  // each other.
  if(study.GradientCalibration is not null)throw new InvalidOperationException("Esta copia ya tiene calibración de gradiente. Abra el proyecto anterior para comparar otra calibración sin acumular factores.");
  double factor;double? measured=null,r2=null;double[] newB;string explanation;
  if(request.Mode==GradientCalibrationMode.KnownSolute){
   // With the study at 298.0 K, a reference of 298.4 K passes and 298.6 K is rejected.
   study.Validate(true);if(!double.IsFinite(request.ExpectedD+request.ReferenceTemperatureK)||request.ExpectedD<=0||Math.Abs(study.TemperatureK-request.ReferenceTemperatureK)>.5)throw new ArgumentException("D del soluto debe ser positiva, documentada para este medio y a la temperatura de adquisición (±0,5 K).");
   if(study.BSi.Distinct().Count()<6)throw new InvalidOperationException("Calibración con soluto: se requieren ≥6 codificaciones distintas.");
   // The fit uses the window Ppm ± HalfWidthPpm. It needs R² ≥ 0.995 and a standard error of at
   // most 10 % of D.
   var fit=Signals.Fit(study,request.Ppm,request.HalfWidthPpm,new());if(fit.R2<.995||fit.DStandardError/fit.MeasuredD>.1)throw new InvalidOperationException("El soluto no supera R²≥0,995 y error relativo≤10 %. Revise ruido, fase, solapamiento y convección; no se fuerza la calibración.");
   // If the measured D is 2.2 and the expected D is 2.0, the factor is 1.1. Scaling b by 1.1 makes
   // the refitted D match the expected value. Factors outside 0.25 to 4 are rejected.
   measured=fit.MeasuredD;r2=fit.R2;factor=fit.MeasuredD/request.ExpectedD;if(factor<.25||factor>4)throw new InvalidOperationException("Cambio b superior a ×4 o inferior a ×0,25. Revise unidades y calibración inicial antes de continuar.");
   newB=study.BSi.Select(v=>v*factor).ToArray();explanation=$"b nueva = b anterior × (D ajustada / D soluto) = b × {factor:G12}; D ajustada={measured:G12}, D fuente={request.ExpectedD:G12} ×10⁻⁹ m²/s a {request.ReferenceTemperatureK:G8} K. No volver a usar esta misma región como patrón posterior. El ajuste no valida ausencia de convección.";
  }else if(request.Mode==GradientCalibrationMode.GmaxRescale){
   // b grows with G², so going from 0.5 to 1 T/m gives a factor of 4. Both values share one unit.
   study.Validate(true);var old=GradientTeslaPerMeter(request.PreviousGmax,request.GradientUnit);var @new=GradientTeslaPerMeter(request.Gmax,request.GradientUnit);factor=Math.Pow(@new/old,2);newB=study.BSi.Select(v=>v*factor).ToArray();explanation=$"b nueva = b anterior × (Gmax nueva/Gmax anterior)² = b × {factor:G12}; Gmax={@new:G12} T/m (antes {old:G12}). Sólo válido si forma, tiempos y todos los gradientes de codificación conservan la misma escala. No corrige no uniformidad espacial.";
  }else{
   // Every row needs a finite GradientPercent within ±100.
   if(study.Rows.Any(row=>row.GradientPercent is not double g||!double.IsFinite(g)||Math.Abs(g)>100))throw new InvalidOperationException("Faltan amplitudes de gradiente válidas en la adquisición.");
   if(study.Rows.Any(row=>row.Sequence.Contains("bpg",StringComparison.OrdinalIgnoreCase)||row.Sequence.Contains("dst",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Secuencia bipolar/compensada: no admite la fórmula PGSE rectangular. Importe b SI de su forma de onda.");
   // Single throws if the rows mix nuclei. Gamma is in rad s⁻¹ T⁻¹. The times must satisfy 0 < δ <
   // Δ ≤ 100 s after conversion.
   double gamma=study.Rows.Select(row=>row.Nucleus.Trim()).Distinct().Single() switch{"1H"=>267.52218744e6,"19F"=>251.66200e6,"13C"=>67.28284e6,_=>throw new InvalidOperationException("PGSE guiado disponible para ¹H, ¹⁹F y ¹³C. Otros núcleos: importe b SI revisada.")};double delta=request.SmallDeltaMs*.001,big=request.DeltaMs*.001,G=GradientTeslaPerMeter(request.Gmax,request.GradientUnit);if(!double.IsFinite(delta+big)||delta<=0||big<=delta||big>100)throw new ArgumentException("Tiempos PGSE: 0 < δ < Δ ≤100 s. Se introducen en ms; Δ es separación entre comienzos de pulsos.");
   // For 1H, a row at 50 % with Gmax 0.5 T/m, δ = 1 ms and Δ = 50 ms gives
   // (2.675e8·0.25·0.001)²·(0.05−0.00033), about 2.22e8 s/m².
   newB=study.Rows.Select(row=>Math.Pow(gamma*G*row.GradientPercent!.Value/100*delta,2)*(big-delta/3)).ToArray();factor=1;explanation=$"PGSE rectangular: b=(γGδ)²(Δ−δ/3); γ={gamma:G12} rad s⁻¹ T⁻¹; Gmax={G:G12} T/m; δ={delta:G12} s; Δ={big:G12} s. DOI 10.1063/1.1695690. No aplicable a bipolares, SMSQ, gradientes adicionales o SPEN.";
  }
  // Every mode except nominal must give finite, non-negative b-values with at least three distinct
  // values.
  if(newB.Any(v=>!double.IsFinite(v)||v<0)||newB.Distinct().Count()<3)throw new InvalidDataException("Codificación calculada inválida.");return new(study.Fingerprint,newB,new(study.Fingerprint,request,factor,measured,r2,study.BSi.ToArray(),explanation));
 }
 public static PrimeStudy Apply(PrimeStudy original,GradientCalibrationPreview preview){
  // Preview runs again with the stored request, so any change to the study or to the preview data
  // makes the hashes differ.
  if(preview.SourceFingerprint!=original.Fingerprint)throw new InvalidDataException("La adquisición cambió después de la previsualización.");if(PrimeJson.Hash(Preview(original,preview.Record.Request))!=PrimeJson.Hash(preview))throw new InvalidDataException("Ha cambiado la calibración previsualizada.");
  // In nominal mode a plain clone comes back. Otherwise the copy gets a new Id, a DerivedFrom
  // link, the new b, the record, combined evidence text and a warning, and is then fully
  // validated.
  var r=PrimeJson.Clone(original);if(preview.Record.Request.Mode==GradientCalibrationMode.NominalData)return r;r.Id=Guid.NewGuid();r.DerivedFrom=original.Fingerprint;r.BSi=preview.B.ToArray();r.GradientCalibration=PrimeJson.Clone(preview.Record);r.EncodingEvidence=preview.Record.Explanation+"\nFuente y revisión: "+preview.Record.Request.Evidence;r.Warnings=[.. r.Warnings,"Calibración de gradiente aplicada en copia derivada. Resultados anteriores no transferibles; recalcular con esta codificación."];r.Validate(true);return r;
 }
}
