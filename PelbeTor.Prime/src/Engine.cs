/*
 * Prepares, runs and explains a convection diagnostic over several diffusion ramps of a real
 * acquisition, and holds the persisted state of a Prime working session. Prepare checks the
 * acquisition and builds a FlowInput, Analyze turns that input into a FlowAudit, and Explain
 * renders one diagnosis from it as text. PrimeSession is serialized as JSON, restores legacy
 * option defaults after loading, and Validate checks every stored part against the study.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using MathNet.Numerics.LinearAlgebra;
using PelbeTor.Core;
using CPCV = PelbeTor.Core.CachedProbeCalibrationValue;
namespace PelbeTor.Prime;
public static class PrimeConvection {
 public static FlowInput Prepare(PrimeStudy study,double ppm,double halfWidth){
  if(study.Synthetic||!Directory.Exists(study.Root)) throw new InvalidOperationException("Seleccione una adquisición real; la demostración no contiene FID ni varias rampas para evaluar convección.");
  var rampas = new BrukerSpectrumService().Discover(study.Root,study.SourceProcessNumber)
   .Pipe(RampDetector.Split).Where(r=>r.Count>=6).ToArray();
  // Distinctness is judged on each ramp's first experiment only. For example, four ramps with Δ of
  // 0.05, 0.05, 0.1 and 0.2 s give three distinct values and pass.
  if(rampas.Select(r=>r[0].BigDeltaSeconds).Distinct().Count()<3) throw new InvalidOperationException("Diagnóstico comparativo: se necesitan al menos 3 tiempos de difusión y ≥6 gradientes por rampa de la misma preparación. Una única rampa no permite este diagnóstico.");
  // A single experiment with a different probe header, pulse program or gradient shape rejects the
  // whole study. The header match ignores case, but the other two must match exactly.
  if(rampas.SelectMany(r=>r).Any(e=>!e.ProbeHeader.Contains("TBO",StringComparison.OrdinalIgnoreCase)||e.PulseProgram!="stebpgp1s1d"||e.GradientShape!="SMSQ10.100")) throw new InvalidOperationException("El asistente automático usa sólo la calibración TBO compartida. Para otras secuencias importe FlowInput con calibración física revisada.");
  // Each kept ramp becomes one sample whose experiment expression is its numbers joined by commas,
  // such as "10,11,12", previewing the first experiment. All samples carry the same single enabled
  // peak.
  var samples=rampas.Select(r=>new SampleConfiguration{DataRoot=study.Root,ExperimentExpression=string.Join(',',r.Select(e=>e.Number)),ProcessNumber=study.SourceProcessNumber,PreviewExperiment=r[0].Number,Peaks=[new PeakSelection{Ppm=ppm,Label=$"δ {ppm:F4}",Enabled=true}]}).ToArray();
  return new FlowInput(study.Root,new AnalysisSettings{
   ProbeType="TBO",InversionEngine="native",InversionMethod="train",CorrectTemperature=false,TemperatureCompensation=CPCV.Inactive,MolecularCalibration="ps"
  },samples,halfWidth) { MeasuredExtractionProtocol="measured-diagnostic-per-ramp-v1" };
 }
 public static FlowAudit Analyze(FlowInput input,IProgress<string>? progress,CancellationToken ct){
  var study=ConvectionDataService.Read(input,progress,ct);
  var d=new List<FlowDiagnosis>();
  // Cancellation is checked before each signal, so a cancelled run stops between signals and
  // produces no audit.
  foreach(var s in study.Signals){ct.ThrowIfCancellationRequested();progress?.Report($"Convección · extracción compleja y modelos · {s.Label}");
   d.Add(ConvectionDiagnostics.Analyze(s,true,ct));
  }
  // File verification runs only after every signal has been analysed, just before the audit is
  // stamped with the current UTC time.
  ConvectionDataService.VerifyFiles(study.Files);
  return new FlowAudit("resinatonce.flow.v6",DateTimeOffset.UtcNow,study,d.ToArray(),study.Warnings);
 }
 /// <summary>
 /// Uses the uncorrected wording.
 /// </summary>
 public static string Explain(FlowDiagnosis d)=>Explain(d,false);
 /// <summary>
 /// A null Detection or any unlisted state reads as inconclusive. For the second line, the
 /// corrected flag takes priority over CanReviewInversion, and the stored reasons are shown only
 /// when neither applies.
 /// </summary>
 public static string Explain(FlowDiagnosis d,bool corrected)=>
  (d.Detection?.State switch{"convection_supported"=>"CONVECCIÓN DETECTADA · evidencia compatible","no_detectable_convection"=>"SIN CONVECCIÓN DETECTABLE en esta comprobación",_=>"DIAGNÓSTICO NO CONCLUYENTE"})+"\n"+
  (corrected?"Revisión física condicional activa para esta señal; sus valores finales están separados del ajuste convencional.":d.CanReviewInversion?"Puede comprobar la inversión física condicional. Todavía no se ha aplicado.":"No hay una corrección aprobada. "+string.Join(" · ",d.Reasons))+"\nLa detección no prueba una causa única ni ausencia absoluta; límite de detección no cuantificado.";
}
public sealed class PrimeSession:IJsonOnDeserialized {
 public string Schema {get;set;}="pelbetor.prime.session.v1";
 public PrimeStudy Study {get;set;}=null!;
 /// <summary>The session's own working folder, kept apart from the original acquisition (outputs written beside originals are refused):
 /// Documents/PelbeTor Prime Results/&lt;study name&gt; &lt;first 12 characters of its fingerprint&gt;. It serves a demo with no acquisition folder too.</summary>
 [JsonIgnore] public DirectoryInfo Root => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelbeTor Prime Results",
  string.Concat(Study.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim() + " " + Study.Fingerprint[..12]));
 public PrimeMap? Map {get;set;}
 public PeakResult? Peak {get;set;}
 public List<PeakResult> Peaks {get;set;}=new();
  public List<RegionDistribution> Distributions {get;set;}=new();
 public List<ScientificReviewRecord> ScientificReviews {get;set;}=new();
 public List<ScientificReviewApplication> ScientificReviewApplications {get;set;}=new();
 public List<ScientificExchangeReference> ScientificExchanges {get;set;}=new();
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
 public List<ReferenceInputHash>? ReferenceSourceArchives {get;set;}
 [JsonIgnore] public Dictionary<string,string> CapturedAverageReports {get;set;}=new(StringComparer.Ordinal);
 [JsonPropertyName("capturedAverageReports")][JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
 public Dictionary<string,string>? CapturedAverageReportsSnapshot{get=>CapturedAverageReports.Count==0?null:CapturedAverageReports;set=>CapturedAverageReports=value??new(StringComparer.Ordinal);}
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
  public List<FamilyMapCalibrationRevision>? FamilyMapRevisions {get;set;}
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
 public List<LinearAttenuationResult>? LinearFits {get;set;}
 private PrimeMapOptions _options=new();
 /// <summary>
 /// Set only by the Options setter, so it stays false when loaded JSON has no options entry.
 /// </summary>
 private bool _optionsSupplied;
 public PrimeMapOptions Options { get=>_options; set{ _options=value; _optionsSupplied=true; } }
 /// <summary>
 /// Runs after deserialization, restoring legacy defaults on the default options only when the file
 /// supplied none. Options loaded from the file are kept as they are.
 /// </summary>
 void IJsonOnDeserialized.OnDeserialized(){ if(!_optionsSupplied) _options.RestoreMissingLegacyDefaults(); }
 public InstrumentSettings Instrument {get;set;}=new();
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
 public Dictionary<string,string>? WorkingEditor {get;set;}
 public AlignmentAudit? AlignmentAudit {get;set;}
 public FlowAudit? Flow {get;set;}
 public ConditionalDiffusionResult? FinalCorrection {get;set;}
 public ControlMeasurement? Control {get;set;}
 public string FlowCorrectionFolder {get;set;}="";
 public string FlowCorrectionReport {get;set;}="";
 public void Validate(){
  // Only this exact schema string is accepted.
  if(Schema!="pelbetor.prime.session.v1"||Study==null) throw new InvalidDataException("No es un proyecto de Prime.");
  PrimeTtmsReferenceArchives.ValidateLinks(ReferenceSourceArchives);
  Study.Validate(false); Options.Validate(); Map?.Validate(Study);
  AlignmentAudit?.Validate(Study);
  ScientificReviewReporting.Validate(ScientificReviews);
  PelbeTor.Core.ScientificReviewApplications.Validate(ScientificReviewApplications,ScientificReviews);
  ScientificExchangeReference.ValidateCollection(ScientificExchanges);
  FamilyMapCalibration.ValidateCollection(FamilyMapRevisions!);
  Peak?.Validate(Study); foreach(var p in Peaks) p.Validate(Study); foreach(var r in Distributions) r.Validate(Study);
  foreach(var fit in LinearFits??[]) fit.Validate(Study);
  // Control is validated before the exclusivity check, and an active control cannot coexist with a
  // final correction. The correction is validated against the study only after that check passes.
  Control?.Validate(Study,false); if((Control?.Active==true)&&FinalCorrection!=null) throw new InvalidDataException("Seleccione una única fuente final: revisión física o medida control."); FinalCorrection?.ValidateForStudy(Study); }
}
