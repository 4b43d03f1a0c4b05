/*
 * Splits one region's diffusion distribution into descriptive components and binds the stored
 * result to that exact distribution. Calculate checks the D grid, runs the native separation,
 * stamps SourceHash from Identity and re-validates. Summaries and Describe call Validate first, so
 * a stored separation is reported only against a distribution whose identity hash matches. They
 * also require each bin's assigned amplitudes to add back to the original weight.
 */
using PelbeTor.Core;
namespace PelbeTor.Prime;
public sealed class RegionComponents
{
 public string Schema{get;set;}="pelbetor.prime.components.v1";
 public string SourceHash{get;set;}=""; public int Maximum{get;set;}=6; public NativeSeparation? Separation{get;set;}
 public static string Identity(RegionDistribution d)=>Identity(d,d.Components?.Separation?.Protocol);
 /// <summary>
 /// Each optional layer wraps the previous hash only when present: a nonzero moment threshold, a
 /// distribution contract, an original point extraction, then the protocol. A distribution with
 /// none of these hashes to the base hash alone.
 /// </summary>
 static string Identity(RegionDistribution d,string? protocol){var n=PrimeJson.Hash(new{d.Id,d.StudyFingerprint,d.MeasuredD,d.CalibratedD,d.MassAxis,d.Weights,d.Calibration});var rb=d.MomentRelativeThreshold==0?n:PrimeJson.Hash(new{source=n,d.MomentRelativeThreshold});var contractIdentity=d.DistributionContract is null?rb:PrimeJson.Hash(new {source=rb,contract=d.DistributionContract,molecular=d.MolecularDistributionContract,amplituded=d.MassSettings.ResponseBasis});var original=d.OriginalPointExtraction is null?contractIdentity:PrimeJson.Hash(new{source=contractIdentity,original=d.OriginalPointExtraction});return protocol is null?original:PrimeJson.Hash(new{source=original,protocol});}
 public static RegionComponents Calculate(RegionDistribution d,int maximum,System.Threading.CancellationToken ct,string? protocol="valley-basin-native-v2-censored")
 {
   GaussianComponentPolicy.Validate(maximum);
   // D {1,2,2} fails because the last pair is not strictly increasing, and fewer than three bins
   // fail even on a valid grid.
   if((d.Weights.Length<3||d.MeasuredD.Length!=d.Weights.Length)||d.MeasuredD.Any(v=>!double.IsFinite(v)||v<=0)||d.MeasuredD.Zip(d.MeasuredD.Skip(1)).Any(v=>v.Second<=v.First)) throw new System.ArgumentException("La separación necesita una rejilla D positiva, creciente y al menos tres bins.");
   ct.ThrowIfCancellationRequested();
   // The protocol is part of SourceHash, so Validate, which hashes with Separation.Protocol,
   // rejects a result reused under another protocol.
   var result=new RegionComponents{SourceHash=Identity(d,protocol),Maximum=maximum,Separation=NativeComponents.Separate(d.Weights,d.MeasuredD,maximum,ct,protocol)};
   ct.ThrowIfCancellationRequested();result.Validate(d);return result;
 }
 public void Validate(RegionDistribution d)
 {
   // A SourceHash mismatch here means the components were computed from a different distribution
   // or settings.
   if(Schema!="pelbetor.prime.components.v1"||Separation is null||Separation.Protocol is not (null or "valley-basin-native-v2-censored")||SourceHash!=Identity(d,Separation.Protocol)||!GaussianComponentPolicy.IsValid(Maximum)||Separation.Components.Length==0||!double.IsFinite(Separation.Error)||Separation.Error<0) throw new System.IO.InvalidDataException("Componentes de otra distribución o revisión no válida.");
   int n=d.Weights.Length;
   // Lower and Upper are inclusive bin indices and must lie within 0..n-1.
   foreach(var c in Separation.Components)if(c.Assigned.Length!=n||c.Gaussian.Length!=n||c.Assigned.Concat(c.Gaussian).Any(v=>!double.IsFinite(v)||v<0)||c.Lower<0||c.Upper>=n||c.Lower>c.Upper)throw new System.IO.InvalidDataException("Componente no finito o incompatible.");
   // The tolerance scales with the largest weight, with 1e-25 as a floor. For a maximum weight of
   // 2 it is 2e-10.
   double tolerance=Math.Max(1e-25,d.Weights.Max()*1e-10);
   // This checks conservation: for each bin, the component amplitudes must add back to the
   // original weight.
   for(int i=0;i<n;i++)if(Math.Abs(Separation.Components.Sum(c=>c.Assigned[i])-d.Weights[i])>tolerance)throw new System.IO.InvalidDataException("La separación no conserva toda la señal original por bin.");
 }
 public ComponentSummary[] Summaries(RegionDistribution d)
 {
   Validate(d);
   return[..Separation!.Components.Select((c,i)=>
   {
     var molecular=d.MolecularDistributionContract is {}sourceContract?PrimeDistributionContracts.AssignedMoments(sourceContract,c.Assigned):null;
     // Signal fraction is the component's assigned sum over the total weight, so 3 of 12 gives
     // 0.25. The last argument is true only when no modes were left unresolved.
     var state=ComponentReportPresentation.Create("","",d.Ppm.ToString("G17",System.Globalization.CultureInfo.InvariantCulture),"C"+(i+1),c.Assigned.Sum()/d.Weights.Sum(),d.MeasuredD,d.CalibratedD,c.Assigned,AssignedMolecular(d,c.Assigned),d.MomentRelativeThreshold,true,d.Converged,c.Eligible,c.Boundary,Separation!.Unresolved==0);
     // A dispersion around one peak is not a sufficient basis to infer an
     // apparent molecular-weight distribution. Keep the diffusion component
     // identical; only its mass product is withheld when the report state
     // lacks Mn or Mw.
     if(molecular is not null&&(state.Mn is null||state.Mw is null))molecular=molecular with{Mn=null,Mw=null,Pdi=null,Notice=molecular.Notice+" "+state.State(UiText.Language)};
     // Mass moments are computed only when the mass axis matches the bins and some bin has a
     // finite positive mass. That bin's assigned amplitude must also be positive and at least the
     // threshold times the component maximum.
     var mass=d.MassAxis.Length==d.Weights.Length&&d.MassAxis.Where((m,j)=>double.IsFinite(m)&&m>0&&c.Assigned[j]>0&&c.Assigned[j]>=c.Assigned.Max()*d.MomentRelativeThreshold).Any()?
     DistributionAnalysis.Moments(d.MassAxis,c.Assigned,d.Calibration,true,d.MomentRelativeThreshold):null;
     // PDI belongs only to moments that passed the common threshold. Defensive
     // consumers therefore do not need to reinterpret an invalid full-axis ratio.
     if(mass is not null)mass=mass with{ApparentPdi=state.Mn is null&&state.Mw is null?null:molecular?.Pdi,Notice=(molecular?.Notice??mass.Notice)+" "+state.State(UiText.Language)};
     // Diffusion moments use the calibrated D axis. Ids run C1, C2, … in component order.
     return new ComponentSummary("C"+(i+1),c.Assigned.Sum()/d.Weights.Sum(),DistributionAnalysis.Moments(d.CalibratedD,c.Assigned,d.Calibration,false,d.MomentRelativeThreshold),mass,state.State(UiText.Language)){MolecularMomentSummary=molecular};
   })];
 }
 /// <summary>
 /// The contract's bin geometry and units are reused, with the component's assigned amplitudes as
 /// values. The result is null when the distribution has no molecular contract.
 /// </summary>
 public static DistributionMeasure? AssignedMolecular(RegionDistribution d,double[] assigned)=>d.MolecularDistributionContract is not{}x?null:new DistributionMeasure
 {Quantity=x.Quantity,AxisUnit=x.AxisUnit,AmplitudeUnit=x.AmplitudeUnit,ResponseBasis=x.ResponseBasis,Representation="bin-amplitude",Centers=x.Centers,LowerEdges=x.LowerEdges,UpperEdges=x.UpperEdges,Values=assigned,Orientation=x.Orientation,BinGeometryProtocol=x.BinGeometryProtocol,MomentRelativeThreshold=x.MomentRelativeThreshold,SourceRevision=x.Revision};
 public string Describe(RegionDistribution d)=>$"{Separation!.Components.Length} componentes descriptivos · {Separation.Unresolved} modos no resueltos · error gaussiano {Separation.Error:P2}.\nSe conserva el 100 % de las amplitudes originales. Momentos de las amplitudes asignadas, no de colas gaussianas. No demuestra especies ni valida dispersidad.\n"+string.Join("\n",Summaries(d).Select(c=>$"{c.Id}: señal {c.SignalFraction:P1}; D pico {c.Diffusion.Peak:G5}; media {c.Diffusion.Mean:G5} ×10⁻⁹ m²/s; Rh {c.Diffusion.MeanRhAngstrom?.ToString("G5")??"η pendiente"} Å. {c.Status}"));
}
public sealed record ComponentSummary(string Id,double SignalFraction,SignalMoments Diffusion,SignalMoments? Molecular,string Status)
{
 /// <summary>
 /// The property is omitted from JSON output when no molecular summary exists.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
 public DistributionMomentSummary? MolecularMomentSummary{get;init;}
}
