/*
 * Turns a study's measured diffusion coefficients into a calibrated scale, and optionally into an
 * apparent molecular-mass axis. Calibration.Apply builds one reference factor and validates the
 * settings first. The factor comes from one of three sources: a reference-free decision, an
 * explicitly transferred factor, or the geometric mean of internal reference fits. Apply then
 * multiplies in an optional temperature/viscosity factor and returns a CalibrationResult.
 * MassAxis.Calculate multiplies each map D by that result's TotalFactor. It then either returns
 * the values unchanged or maps them to mass through a bundled CDCl3 curve or a user-supplied
 * log–log line.
 */
using PelbeTor.Core;
namespace PelbeTor.Prime;
/// <summary>Rh/D patrón dependen de temperatura y viscosidad.</summary>
public static class Calibration{
 /// <summary>
 /// Stokes–Einstein Rh = kT/(6πηD). D is scaled by 1e-9 and the result by 1e10, so D in 10⁻⁹ m²/s
 /// and η in Pa·s give Rh in Å, assuming the Boltzmann constant is in SI units. Checking the sum
 /// for finiteness rejects the call if any input is NaN or infinite.
 /// </summary>
 public static double Radius(double diffusion,double temperatureK,double viscosityPas){if(!double.IsFinite(diffusion+temperatureK+viscosityPas)||diffusion<=0||temperatureK<=0||viscosityPas<=0)throw new ArgumentException("D, T y viscosidad deben ser positivas y finitas.");return NmrConstants.Boltzmann*temperatureK/(6*Math.PI*viscosityPas*diffusion*1e-9)*1e10;}
 /// <summary>
 /// Same as the overload below, but it cannot be cancelled.
 /// </summary>
 public static CalibrationResult Apply(PrimeStudy study,CalibrationSettings s)=>Apply(study,s,CancellationToken.None);
 /// <summary>
 /// The checks run in a set order. A reference-free decision excludes local and transferred
 /// factors. SolventViscosity.Resolve replaces s, so every later read uses the resolved
 /// viscosities. The tolerance must lie in (0, 0.5], and a thermal spread over 1 K across rows is
 /// refused; an empty Rows makes Max throw. Without a transfer or internal references, totalFactor
 /// stays 1. Each reference must be bound to this study's fingerprint, and its factor is
 /// expected/measured D. Factors 1.00 and 1.08 differ by 0.08, which passes the default 0.1
 /// tolerance. Their geometric mean is exp((0+ln1.08)/2) ≈ 1.039.
 /// </summary>
 public static CalibrationResult Apply(PrimeStudy study,CalibrationSettings s,CancellationToken ct){ct.ThrowIfCancellationRequested();if(s.ReferenceFreeDecision is{} nativeDecision){nativeDecision.Validate(study);if(s.UseInternalReferences||s.ReferenceFactorTransfer!=null)throw new InvalidOperationException("Explicitly replace the reference-free mode before using a local or transferred factor.");}s=SolventViscosity.Resolve(study,s);if(!double.IsFinite(s.TargetTemperatureK+s.MaximumReferenceDisagreement)||s.TargetTemperatureK<=0||s.MaximumReferenceDisagreement<=0||s.MaximumReferenceDisagreement>.5)throw new ArgumentException("Revise temperatura objetivo y tolerancia entre patrones.");if(study.Rows.Max(r=>r.TemperatureK)-study.Rows.Min(r=>r.TemperatureK)>1)throw new InvalidOperationException("Variación térmica >1 K dentro de la rampa: una única corrección posterior no explica adquisiciones a distinta temperatura.");var fits=new List<ReferenceFit>();double totalFactor=1;ReferenceFactorTransferResolution? transfer=null;var decision=s.ReferenceFactorTransfer;if(decision!=null){if(s.UseInternalReferences)throw new InvalidOperationException(UiText.Language=="es"?"Elija referencias locales O transferencia explícita de fTTMS; no se combinan ni se duplica el factor. Desactive expresamente el modo local antes de preparar la transferencia.":"Choose local references OR an explicit fTTMS transfer; they are not combined and the factor is not duplicated. Explicitly disable local-reference mode before preparing the transfer.");var context=PrimeReferenceFactorTransfers.CaptureContext(study,s,ct);transfer=ReferenceFactorTransfer.Resolve(decision,context,ct);totalFactor=transfer.Factor;}if(s.UseInternalReferences){if(study.BSi.Distinct().Count()<6)throw new InvalidOperationException("Patrones internos: se requieren al menos 6 valores b distintos para comprobar una atenuación local.");var active=s.References.Where(r=>r.Enabled).ToArray();var usedGradient=study.GradientCalibration?.Request;if(usedGradient?.Mode==GradientCalibrationMode.KnownSolute&&active.Any(r=>Math.Abs(r.Ppm-usedGradient.Ppm)<=r.HalfWidthPpm+usedGradient.HalfWidthPpm))throw new InvalidOperationException("Esta región ya calibró el gradiente. No puede aplicarse otra vez como patrón interno posterior ni contarse como control independiente.");if(active.Length==0)throw new InvalidOperationException("Active al menos una referencia o elija expresamente «Sin referencia interna».");if(active.Select(r=>r.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=active.Length||active.Where((a,i)=>active.Skip(i+1).Any(b=>Math.Abs(a.Ppm-b.Ppm)<a.HalfWidthPpm+b.HalfWidthPpm)).Any())throw new InvalidOperationException("Los patrones activos deben tener nombres distintos y regiones no solapadas. No cuente la misma señal como dos referencias independientes.");foreach(var r in active){ct.ThrowIfCancellationRequested();if(r.Extraction?.ManualSelection is not null&&r.SourceFingerprint!=study.Fingerprint)throw new InvalidOperationException(UiText.Language=="es"?"La selección manual de la referencia no está vinculada a esta rampa. Revise sus puntos originales y confirme identidad/Rh antes de aplicar el factor; no se reutiliza una máscara sin procedencia o de otra adquisición.":"The manual reference selection is not bound to this ramp. Review its original points and confirm identity/Rh before applying the factor; an unbound or different-acquisition mask is not reused.");if(r.SourceFingerprint!=null&&r.SourceFingerprint!=study.Fingerprint)throw new InvalidOperationException(r.Name+": referencia revisada en otra rampa. Vuelva a detectar y confirmar en esta adquisición.");if(string.IsNullOrWhiteSpace(r.Name)||!double.IsFinite(r.Ppm+r.HalfWidthPpm)||r.HalfWidthPpm<=0||!r.Reviewed||r.Evidence.Trim().Length<10||!double.IsFinite(r.ExpectedDAtAcquisition)||r.ExpectedDAtAcquisition<=0)throw new InvalidOperationException("Revise "+r.Name+": región, D esperada a T de adquisición y fuente son obligatorias.");var expected=r.ExpectedDAtAcquisition;if(r.RadiusAngstrom is{} Rh){RequireViscosity(s);expected=ExpectedDiffusion(Rh,study.TemperatureK,s.ViscosityAtAcquisitionPas);}if(r.Extraction is{} extraction){if(r.ExtractionReviewSha256!=ScientificReliability.Hash(extraction))throw new InvalidOperationException("The raw reference extraction changed after confirmation. Review the fixed ppm window again.");var measured=RawReferenceExtraction.Fit(study,extraction,ct);fits.Add(new(r.Name,extraction.CenterPpm,measured.MeasuredD,expected,expected/measured.MeasuredD,measured.R2){ExtractionEvidence=measured});}else{var f=Signals.Fit(study,r.Ppm,r.HalfWidthPpm,new(),ct);if(f.R2<.98||f.DStandardError/f.MeasuredD>.2)throw new InvalidOperationException(r.Name+": ajuste local insuficiente para calibrar (R² o precisión). No se sustituye por la banda del mapa.");fits.Add(new(r.Name,r.Ppm,f.MeasuredD,expected,expected/f.MeasuredD,f.R2));}}if(fits.Max(r=>r.Factor)/fits.Min(r=>r.Factor)-1>s.MaximumReferenceDisagreement)throw new InvalidOperationException("Los patrones discrepan: no se promedian factores incompatibles. Revise regiones, solapamiento, D esperada y temperatura.");totalFactor=Math.Exp(fits.Average(r=>Math.Log(r.Factor)));}
 // Defaults mean no thermal correction: a factor of 1, with output reported at the acquisition
 // temperature.
 double tf=1,outTemp=study.TemperatureK;
 // The empirical law scales only by Ttarget/T, for example 293/298 ≈ 0.983. The Stokes–Einstein
 // law multiplies that by η_acq/η_target, so a ratio of 0.9 gives ≈ 0.885. Unknown law names throw
 // only when correction is requested.
 if(s.CorrectTemperature){tf=s.TargetTemperatureK/study.TemperatureK;if(s.TemperatureLaw=="stokes-einstein-viscosity"){RequireViscosity(s);tf*=s.ViscosityAtAcquisitionPas/s.ViscosityAtTargetPas;}else if(s.TemperatureLaw!="empirical-T-ratio")throw new ArgumentException("Ley térmica desconocida.");outTemp=s.TargetTemperatureK;}
 // The viscosity is chosen to match outTemp, so CalibrationResult.RadiusAngstrom pairs one
 // temperature with the viscosity at that same temperature. When the viscosity is unreviewed the
 // output stays null and no radius can be derived.
 double? outputViscosity=null;if(s.ViscosityReviewed){RequireViscosity(s);outputViscosity=s.CorrectTemperature?s.ViscosityAtTargetPas:s.ViscosityAtAcquisitionPas;}
 // Validates the product that becomes TotalFactor, not each factor alone.
 if(!double.IsFinite(totalFactor*tf)||totalFactor*tf<=0)throw new InvalidOperationException("Factor de calibración no finito o no positivo.");
 // The status texts record which of the three reference paths ran and which thermal law was used.
 // Both decisions are passed through PrimeJson.Clone rather than stored as the settings' own
 // instances. Viscosity source and model are kept only when an output viscosity exists.
 // ReferenceEvidence lists each enabled reference's evidence and notes whether its expected D came
 // from Rh.
 ct.ThrowIfCancellationRequested();return new(totalFactor,tf,outTemp,outputViscosity,transfer is not null?UiText.Language=="es"?"fTTMS TRANSFERIDO EXPLÍCITAMENTE · sin ajuste local en destino":"EXPLICITLY TRANSFERRED fTTMS · no target-local reference fit":s.UseInternalReferences?$"Con referencia · {fits.Count} patrón(es) · media geométrica de factores":"SIN REFERENCIA INTERNA · D medida por codificación b",!s.CorrectTemperature?"Sin normalización térmica":s.TemperatureLaw=="empirical-T-ratio"?"Normalización empírica Tobjetivo/T; no incluye cambio de viscosidad":"Stokes–Einstein: Tobjetivo/T × η(T)/η(objetivo)",fits.ToArray()){ReferenceFreeDecision=s.ReferenceFreeDecision==null?null:PrimeJson.Clone(s.ReferenceFreeDecision),ReferenceFactorTransfer=s.ReferenceFactorTransfer==null?null:PrimeJson.Clone(s.ReferenceFactorTransfer),ViscositySource=outputViscosity.HasValue?s.ViscosityEvidence:null,ViscosityModelId=outputViscosity.HasValue?s.ViscosityModel:null,ReferenceEvidence=transfer is not null?UiText.Language=="es"?transfer.WarningEs:transfer.WarningEn:s.UseInternalReferences?string.Join("\n",s.References.Where(r=>r.Enabled).Select(r=>r.Name+": "+r.Evidence+(r.RadiusAngstrom is null?"":$" · D esperada calculada desde Rh={r.RadiusAngstrom:G6} Å a T adquirida y "+(s.ViscosityReferenceTemperatureK is double tref?$"η fija a Tref={tref:G6} K (aproximación solicitada)": "η adquirida")))):s.ReferenceFreeDecision?.Describe(UiText.Language)};}
 /// <summary>D esperada de una referencia según Stokes–Einstein a partir de Rh, T y viscosidad del medio adquirido.</summary>
 public static double ExpectedDiffusion(double radiusAngstrom,double temperatureK,double viscosityPas){if(!double.IsFinite(radiusAngstrom)||radiusAngstrom<=0)throw new ArgumentException("Rh del patrón debe ser positivo y finito.");return Radius(1,temperatureK,viscosityPas)/radiusAngstrom;}
 /// <summary>
 /// This gate is needed by every path that reads a viscosity: Rh-based expected D, the
 /// Stokes–Einstein law and the output viscosity. It requires the reviewed flag, at least 10
 /// non-blank evidence characters, and both viscosities positive and finite.
 /// </summary>
 static void RequireViscosity(CalibrationSettings s){if(!s.ViscosityReviewed||s.ViscosityEvidence.Trim().Length<10||!double.IsFinite(s.ViscosityAtAcquisitionPas+s.ViscosityAtTargetPas)||s.ViscosityAtAcquisitionPas<=0||s.ViscosityAtTargetPas<=0)throw new InvalidOperationException("Rh / ley térmica: revise la viscosidad real del medio (Pa·s) y su fuente. No se presupone CDCl3.");}
}
/// <summary>
/// With the default Model "DOSY", MassAxis returns calibrated D values and none of the mass
/// settings below are used.
/// </summary>
public sealed class MassSettings{public string Model{get;set;}="DOSY";public double ConcentrationMassRatio{get;set;}
 /// <summary>
 /// Each property marked this way is left out of serialized JSON while it is null.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public ConcentrationPreparation? Weighings{get;set;}
 public bool ApplicabilityReviewed{get;set;}
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public string? ViscosityConvention{get;set;}
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public string? ResponseBasis{get;set;}
 /// <summary>
 /// Null is accepted, as are exactly the four listed strings; any other value throws.
 /// </summary>
 public void ValidateResponseBasis(){if(ResponseBasis is not null and not"unknown"and not"number"and not"mass"and not"mass_assumed")throw new InvalidDataException("Unknown distribution signal-response basis.");}
 /// <summary>
 /// The custom line defaults to the PS constants. The mass bounds apply only to the custom model
 /// and turn out-of-range masses into NaN.
 /// </summary>
 public string Evidence{get;set;}="";public double CustomSlope{get;set;}=NmrConstants.PsSlope;public double CustomIntercept{get;set;}=NmrConstants.PsIntercept;public double MinimumMass{get;set;}=1;public double MaximumMass{get;set;}=5e6;}
/// <summary>
/// Maps calibrated diffusion values to apparent molecular mass, one output per map point, in the
/// same order.
/// </summary>
public static class MassAxis{
 /// <summary>
 /// The D values are first brought to the calibrated scale. Every model except DOSY also needs the
 /// concentration preparation and a documented applicability review.
 /// </summary>
 public static double[] Calculate(DosyMapResult map,PrimeStudy study,CalibrationResult calibration,MassSettings s){s.ValidateResponseBasis();var atT=map.MeasuredD.Select(v=>v*calibration.TotalFactor).ToArray();if(s.Model=="DOSY")return atT;ConcentrationPreparation.Require(s,study);if(!s.ApplicabilityReviewed||s.Evidence.Trim().Length<10)throw new InvalidOperationException("Abra «Preparar DOSY / ZenteTix», paso 3: confirme aplicabilidad y documente la calibración. Mw es aparente, no una masa absoluta general.");
 // These three models share one CDCl3 curve through NativeScience.Map.
 if(s.Model is"ps"or"ppg"or"empirical"){
  // A recorded viscosity model other than Chloroform would scale D for a medium the curve was not
  // built on.
  if(calibration.ViscosityModelId is{}viscosityModel&&viscosityModel!="Chloroform")throw new InvalidOperationException("La curva de viscosidad elegida no corresponde al medio de calibración molecular (CDCl3). Use una curva molecular propia para otro medio.");
  // Every row must be ¹H in CDCl3, and the output temperature must be within 0.5 K of the curve
  // temperature. So a temperature correction to a different target also blocks these models.
  if(study.Rows.Any(r=>InternalReferenceCatalogue.NormalizeSolvent(r.Solvent)!="CDCl3"||r.Nucleus!="1H")||Math.Abs(calibration.OutputTemperatureK-NmrConstants.MolecularCurveTemperatureK)>.5)throw new InvalidOperationException("PS/PPG y modelo de concentración compartido: implementación calibrada para ¹H/CDCl3 a 293 K. Para otros medios use una calibración propia revisada.");
  // Only the empirical model consumes the concentration ratio, so only it checks the ratio.
  if(s.Model=="empirical"&&(!double.IsFinite(s.ConcentrationMassRatio)||s.ConcentrationMassRatio<=0))throw new ArgumentException("C debe ser m(soluto)/m(disolvente), positiva, en mg/mg.");
  // Concentration correction is switched on only for the empirical model, with an exponent of 1.
  var settings=new AnalysisSettings{MolecularCalibration=s.Model,ApplyConcentrationCorrection=s.Model=="empirical",ConcentrationNu=1};
  if(s.ViscosityConvention is not null and not"reviewed-medium")throw new ArgumentException("Convención de viscosidad molecular desconocida.");
  // Without a convention, the chloroform reference viscosity is used, so the scaling below becomes
  // a ratio of 1. The reviewed-medium convention needs the calibration's output viscosity.
  double mediumEta=s.ViscosityConvention=="reviewed-medium"?calibration.OutputViscosityPas??throw new InvalidOperationException("ZenteTix: revise la viscosidad en Preparar DOSY / ZenteTix."):NmrConstants.ChloroformReferenceViscosity;
  // Each D is scaled by η/η_ref before mapping, so a medium 10% more viscous than the reference
  // multiplies D by 1.1. Non-empirical models pass 0 as the concentration.
  var corrected=atT.Select(v=>v*mediumEta/NmrConstants.ChloroformReferenceViscosity).ToArray();return PelbeTor.Core.NativeScience.Map(corrected,settings,s.Model=="empirical"?s.ConcentrationMassRatio:0).Item1;}
 // The custom line gives M = 10^((log10(D·η) − intercept)/slope). For example, with slope −0.5,
 // intercept 0 and D·η = 0.01, the exponent is (−2)/(−0.5) = 4, so M = 10⁴, which is kept because
 // it lies within the bounds.
 if(s.Model=="custom"&&calibration.OutputViscosityPas is{} eta&&double.IsFinite(s.CustomSlope+s.CustomIntercept+s.MinimumMass+s.MaximumMass)&&s.CustomSlope<0&&s.MinimumMass>0&&s.MaximumMass>s.MinimumMass)
  return atT.Select(v=>Math.Pow(10,(Math.Log10(v*eta)-s.CustomIntercept)/s.CustomSlope)).Select(m=>m>=s.MinimumMass&&m<=s.MaximumMass?m:double.NaN).ToArray();
 // Reached by any unrecognised model, or by a custom model that lacks a viscosity or has invalid
 // slope or bounds.
 throw new InvalidOperationException("Curva propia: pendiente negativa, límites positivos, unidades revisadas y viscosidad necesarias.");}
}
