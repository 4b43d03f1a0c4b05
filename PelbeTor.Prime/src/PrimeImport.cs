/*
 * Builds a PrimeStudy either from a series of Bruker one-dimensional experiments or from
 * reproducible synthetic data, and declares the TTMS reference archive record. The Bruker path
 * checks its arguments, resolves the chosen experiment numbers against those discovered on disk,
 * and requires every chosen experiment to share its acquisition settings. It then reads each
 * processed spectrum with its intensity scale applied, hashing the source files before and after
 * the read. Finally it averages adjacent points into bins, and it fills in b values only for one
 * recognised probe and sequence combination.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DiffusionInversion;
using PelbeTor.Core;
namespace PelbeTor.Prime;
public static class PrimeImport
{
 public static PrimeStudy Bruker(string root,string experiments,int process,int binPoints,IProgress<string>? progress,CancellationToken ct)
 {
  // Bins may hold 1 to 128 points, and the processing number must be at least 1.
  if(binPoints<1||binPoints>128||process<1)throw new ArgumentException("Agrupación espectral: 1–128 puntos; pdata positivo.");
  var service=new BrukerSpectrumService();
  var selected=ExperimentExpression.Parse(experiments);
  Bruker2DImportGuard.RequireOneDimensionalSeries(root,selected,process);
  var discovered=service.Discover(root,process,null);
  // A number with no discovered experiment throws here, and so does a number discovered more than
  // once, because SingleOrDefault fails on duplicates.
  Func<int,NumericExperimentInfo>pick=n=>discovered.SingleOrDefault(e=>e.Number==n)??throw new InvalidDataException($"No existe el experimento {n}.");
  var numeric=selected.Select(pick).ToArray();
  if(numeric.Length<3)throw new InvalidDataException("Seleccione al menos tres experimentos de una misma rampa.");
  // Each listed property must take exactly one distinct value across the selection, or the whole
  // selection is rejected.
  if(numeric.Select(e=>e.ReceiverGain).Distinct().Count()!=1||numeric.Select(e=>e.ScanCount).Distinct().Count()!=1||
    numeric.Select(e=>e.PulseProgram).Distinct().Count()!=1||numeric.Select(e=>e.ObservedNucleus).Distinct().Count()!=1||
    numeric.Select(e=>e.Solvent).Distinct().Count()!=1||numeric.Select(e=>e.BigDeltaSeconds).Distinct().Count()!=1||
    numeric.Select(e=>e.ProbeHeader).Distinct().Count()!=1)
   throw new InvalidDataException("Seleccione UNA rampa: sonda, RG, NS, núcleo, disolvente, secuencia y d20 deben coincidir. No se normalizan espectros individualmente.");
  if(numeric.Any(e=>e.TemperatureK is null or<=0))throw new InvalidDataException("Falta TE: revise la temperatura de adquisición.");
  var inputs=new List<InputFile>();var spectra=new List<double[]>();double[]?ppm=null;
  foreach(var item in numeric){
   ct.ThrowIfCancellationRequested();progress?.Report($"Leyendo exp. {item.Number} · conservando amplitud NC_PROC");
   // Only those of the four files that exist are kept, and each is paired with its SHA-256 hash
   // taken before the spectrum is loaded.
   var files=new[]{Path.Combine(item.Directory,"acqus"),Path.Combine(item.Directory,"pdata",process.ToString(),"procs"),Path.Combine(item.Directory,"pdata",process.ToString(),"1r"),Path.Combine(item.Directory,"pdata",process.ToString(),"title")}.Where(File.Exists).Select(p=>new InputFile(Path.GetFullPath(p),TraceabilityService.ComputeFileSha256(p))).ToArray();
   // The first spectrum's ppm axis becomes the reference, and every later axis must match it
   // exactly, element by element.
   var s=service.Load(root,item.Number,process);ppm??=s.Ppm;if(!ppm.SequenceEqual(s.Ppm))throw new InvalidDataException("Ejes espectrales distintos: no se remuestrea silenciosamente.");
   // Each file is hashed again after loading, so a file that changed while it was being read fails
   // the import.
   if(files.Any(f=>TraceabilityService.ComputeFileSha256(f.Path)!=f.Sha256))throw new IOException("La adquisición cambió durante su lectura.");
   // Multiplying by ProcessedIntensityScale keeps amplitudes comparable across experiments instead
   // of normalising each one.
   inputs.AddRange(files);spectra.Add(s.Intensity.Select(v=>v*s.ProcessedIntensityScale).ToArray());
  }
  // The bin count is rounded down, so 1000 points with 3-point bins give 333 bins; fewer than 8
  // bins is rejected.
  int count=ppm!.Length/binPoints;if(count<8)throw new InvalidDataException("Resolución espectral insuficiente.");
  // Each bin is the plain mean of consecutive points, and any points left over at the end are
  // dropped.
  double[] Bin(double[] x)=>Enumerable.Range(0,count).Select(j=>x.Skip(j*binPoints).Take(binPoints).Average()).ToArray();
  var study=new PrimeStudy{Name=Path.GetFileName(Path.GetFullPath(root)),Root=Path.GetFullPath(root),SourceProcessNumber=process,SpectralBinPoints=binPoints,
   Ppm=Bin(ppm),Spectra=spectra.Select(Bin).ToArray(),Inputs=inputs.ToArray(),
   Rows=numeric.Select(e=>new AcquisitionRow(e.Number,e.TemperatureK!.Value,e.GradientPercent,e.BigDeltaSeconds,e.PulseProgram,e.ObservedNucleus,e.Solvent,e.Title)).ToArray()};
  // b values are set only when every experiment passes all of these checks; otherwise BSi keeps
  // its default.
  if(numeric.All(e=>e.ProbeHeader.Contains("TBO",StringComparison.OrdinalIgnoreCase)&&e.GradientPercent is>=0 and<=100&&e.PulseProgram=="stebpgp1s1d"&&e.GradientShape=="SMSQ10.100"&&e.ObservedNucleus=="1H")){
   // b is (gradient percent/100)² divided by the resolved TeslaPerMeter, times 1e9, so a gradient
   // of 50 % gives 0.25/TeslaPerMeter·1e9.
   study.BSi=numeric.Select(e=>Math.Pow(e.GradientPercent!.Value/100,2)/NativeCalibration.Resolve(new AnalysisSettings{ProbeType="TBO"},e).TeslaPerMeter*1.0e9).ToArray();
   study.EncodingEvidence="TBO_HDO_20260904 compartida · pendiente HDO 1.58627 · stebpgp1s1d / SMSQ10.100 · referencia térmica aproximada";
  }
  study.Warnings=["Amplitud absoluta procesada conservada. La agrupación espectral es una media, no una selección transferida.",
   "Fase y línea base deben revisarse antes de interpretar distribuciones."];
  // Appends a warning giving the number of dropped trailing points, for example 1 when 1000 points
  // are binned by 3.
  if(ppm.Length%binPoints!=0)study.Warnings=[.. study.Warnings,$"Agrupación de {binPoints}: {ppm.Length%binPoints} puntos finales del extremo ppm mínimo no forman un bin completo. Use agrupación 1 para conservar todo el eje."];
  study.Validate(false);return study;
 }
 public static PrimeStudy Demo()
 {
  // The fixed seed makes the noise reproducible, and the axis runs in 1024 steps from 9 down to −1
  // ppm.
  var random=new Random(1729);var ppm=Enumerable.Range(0,1024).Select(i=>9.0-10.0*i/1023).ToArray();
  // The 18 b values grow quadratically, from about 2.7e5 at i=0 up to 2.0e9 at i=17.
  var b=Enumerable.Range(0,18).Select(i=>2.0E9*Math.Pow((i+0.2)/17.2,2)).ToArray();
  // Tuple fields are centre ppm, width, decay factor and amplitude.
  var peaks=new[]{(7.15,.035,.32,1.0),(6.8,.027,.32,.6),(4.1,.14,.28,.5),(3.5,.04,.9,.8),(1.3,.07,.28,.8),(.08,.025,1.05,.7)};
  // Each peak shifts by 0.002 ppm per row and decays as exp(−b·factor·1e-9), and uniform noise of
  // ±0.0015 is added.
  var data=b.Select((bb,row)=>ppm.Select(x=>peaks.Sum(q=>q.Item4*Math.Exp(-.5*Math.Pow((x-q.Item1-.002*row)/q.Item2,2))*Math.Exp(-bb*q.Item3*1e-9))+.0015*(2*random.NextDouble()-1)).ToArray()).ToArray();
  return new PrimeStudy{Name="Mezcla simulada · NO es una medida",Synthetic=true,Ppm=ppm,BSi=b,Spectra=data,
   Rows=Enumerable.Range(0,18).Select(i=>new AcquisitionRow(i+1,293.0,100.0*i/17,0.1,"synthetic_pgse","1H","CDCl3","Datos sintéticos: D=0.28 / 0.32 / 0.90 / 1.05 ×10⁻⁹ m²/s; deriva 0.002 ppm/exp.")).ToArray(),
   EncodingEvidence="Simulación monoexponencial con b SI conocido, semilla 1729",
   Warnings=["Demostración sintética, no validación experimental.","Deriva añadida deliberadamente: 0.002 ppm por experimento."]};
 }
}
public sealed record PrimeTtmsReferenceArchive
{
 public const string CurrentSchema="pelbetor.prime.local-ttms-reference-archive.v1";
 public string Schema{get;init;}=CurrentSchema;
 public Guid Id{get;init;}=Guid.NewGuid();
 public DateTimeOffset CreatedUtc{get;init;}=DateTimeOffset.UtcNow;
 public string StudyFingerprint{get;init;}="";
 public ReferenceFactorTransferContext Context{get;init;}=new();
 public CalibrationSettings OriginalSettings{get;init;}=new();
 public CalibrationSettings SourceSettings{get;init;}=new();
 public CalibrationSettings EffectiveSettings{get;init;}=new();
 public ReferenceRegion PrimaryTtms{get;init;}=new();
 public CalibrationResult? Calibration{get;init;}
 public string Actor{get;init;}="";
 public string Note{get;init;}="";
 public bool IdentityAndRhAcknowledged{get;init;}
 public string ArchiveSha256{get;init;}="";
 /// <summary>
 /// Validation is handed to PrimeTtmsReferenceArchives.Validate with this instance.
 /// </summary>
 public void Validate()=>PrimeTtmsReferenceArchives.Validate(this);
}
