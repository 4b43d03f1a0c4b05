using System.Text.Json.Serialization;
using PelbeTor.Core;
namespace PelbeTor.Prime;
public sealed class AlgorithmPreset:IJsonOnDeserialized
{
 /// <summary>
 /// Set only by the Field and Projection setters, which System.Text.Json calls when the block is
 /// present, so OnDeserialized can tell an absent block from a default one.
 /// </summary>
 bool _fieldSupplied,_projectionSupplied;
 public string Schema{get;set;}=""; public string Name{get;set;}="Método revisado"; public DosyOptions Solver{get;set;}=new();
 public DosyAttenuationOptions Screening{get;set;}=new();
 DosyFieldOptions _field=new();
 public DosyFieldOptions Field{get=>_field;set{_field=value;_fieldSupplied=true;}}
 DosyProjectionOptions _projection=new();
 public DosyProjectionOptions Projection{get=>_projection;set{_projection=value;_projectionSupplied=true;}}
 void IJsonOnDeserialized.OnDeserialized()
 {
  // Legacy v1 presets stored only the physical solver. Keep them executable,
  // but do not let their absent field/projection blocks become current v2 defaults.
  if(!_fieldSupplied) _field=new(){Protocol="legacy-v1",MaximumComponents=48};
  // Only the component cap and decomposition protocol are pinned; the rest of the projection keeps
  // its constructor defaults.
  if(!_projectionSupplied){_projection.MaximumComponents=6;_projection.DecompositionProtocol=null;}
 }
 public bool ModelField{get;set;}=true; public bool UseDiffusionInversionLibrary{get;set;}=false;
 public static AlgorithmPreset Capture(string name,PrimeMapOptions o)
 {
   // Region, exclusions, interpreter path and attenuation belong to the current study, so they are
   // reset and Apply takes them from the options it receives.
   var s=PrimeJson.Clone(o.Solver); s.MinimumPpm=0;s.MaximumPpm=10;s.Exclusions=[];s.PythonExecutable="";s.Attenuation=null;s.SeparateReferenceRegions=false;
   // GUI numerical settings are canonicalised before storing the preset, so
   // applying it yields the exact same analysis even if a prune/grid value was
   // selected or validated through another front end first.
   if(s.ApiGridSettings is {}requested) s.ApiGridSettings=DiffusionAlgorithmCatalogue.NumericalSettings(requested);
   // Noise estimates and validation rows describe one dataset; they are cleared so a preset never
   // carries another study's sigma into a new analysis.
   s.MfV22=s.MfV22 with{Sigma=null,ValidationRows=null}; s.MfV22SignalMask=null;s.MfV22SigmaSource="";s.MfV22SigmaIndependentReviewed=false;s.MfV22NoiseModel="unknown";
   return new(){Schema="pelbetor.prime.algorithm-preset.v1",Name=name,Solver=s,Screening=PrimeJson.Clone(o.Screening),Field=PrimeJson.Clone(o.Field),Projection=PrimeJson.Clone(o.Projection),ModelField=o.ModelField,UseDiffusionInversionLibrary=o.UseDiffusionInversionLibrary};
 }
 public PrimeMapOptions Apply(PrimeMapOptions current)
 {
   // A preset saved under another schema, or with a blank name, is rejected rather than partially
   // applied.
   if(Schema!="pelbetor.prime.algorithm-preset.v1"||string.IsNullOrWhiteSpace(Name)) throw new System.IO.InvalidDataException("No es un ajuste de algoritmo Prime compatible.");
   var o=PrimeJson.Clone(current);
   // Engine is forced to native. Region, exclusions, reference separation, attenuation and all
   // sigma and noise state come from the current options, while the remaining MfV22 settings come
   // from the preset.
   var s=PrimeJson.Clone(Solver)with{Engine="native",PythonExecutable="",MinimumPpm=current.Solver.MinimumPpm,MaximumPpm=current.Solver.MaximumPpm,Exclusions=PrimeJson.Clone(current.Solver.Exclusions),SeparateReferenceRegions=current.Solver.SeparateReferenceRegions,Attenuation=PrimeJson.Clone(current.Solver.Attenuation),MfV22=PrimeJson.Clone(Solver.MfV22)with{Sigma=current.Solver.MfV22.Sigma,ValidationRows=current.Solver.MfV22.ValidationRows?.ToArray()},MfV22SignalMask=current.Solver.MfV22SignalMask?.ToArray(),MfV22SigmaSource=current.Solver.MfV22SigmaSource,MfV22SigmaIndependentReviewed=current.Solver.MfV22SigmaIndependentReviewed,MfV22NoiseModel=current.Solver.MfV22NoiseModel};
   o.Solver=s;o.Screening=PrimeJson.Clone(Screening);o.Field=PrimeJson.Clone(Field);o.Projection=PrimeJson.Clone(Projection);o.ModelField=ModelField;o.UseDiffusionInversionLibrary=UseDiffusionInversionLibrary;
   // Each block is validated after assembly, so an inconsistent preset throws here instead of
   // reaching the solver.
   o.Solver.Validate();o.Screening.Validate();o.Field.Validate();o.Projection.Validate();return o;
 }
}
public static class SpectrumReview
{
 /// <summary>
 /// BSi is reported per row only when its length matches the row count; otherwise every point gets
 /// null.
 /// </summary>
 public static AttenuationPoint[] Region(PrimeStudy study,double ppm,double halfWidth) { study.Validate(false);double[]y=Signals.Extract(study,ppm,halfWidth);return[..study.Rows.Select((r,i)=>new AttenuationPoint(r.Experiment,study.BSi.Length==study.Rows.Length?study.BSi[i]:null,r.TemperatureK,r.GradientPercent,y[i]))]; }
}
public sealed record AttenuationPoint(int Experiment,double? BSi,double TemperatureK,double? GradientPercent,double SignedIntensity);
