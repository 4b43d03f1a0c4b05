namespace PelbeTor.Prime;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

/// <summary>
/// Spectra, BSi and AlignmentShiftsPpm are parallel to Rows, index for index.
/// </summary>
public sealed class PrimeStudy
{
 public string Schema{get;set;}="pelbetor.prime.study.v1";
 public Guid Id{get;set;}=Guid.NewGuid();
 public string Name{get;set;}="Estudio";
 public string Root{get;set;}="";
 public AcquisitionKind Kind{get;set;}=AcquisitionKind.ConventionalDosy;
 public bool Synthetic{get;set;}
 [System.Text.Json.Serialization.JsonIgnore]
 public string Fingerprint
 {
  get
  {
   // Name, Root and Warnings are left out, so renaming, moving or annotating a study keeps its
   // fingerprint.
   var core=PrimeJson.Hash(new{Id,Kind,Synthetic,SourceProcessNumber,SpectralBinPoints,Ppm,Spectra,BSi,Rows,Inputs,EncodingEvidence,AlignmentShiftsPpm,DerivedFrom});
   // Each optional record is chained onto the previous hash, so a study without it keeps exactly
   // the earlier fingerprint.
   var calibrated=GradientCalibration is null?core:PrimeJson.Hash(new{Previous=core,GradientCalibration});
   var alignedHash=Alignment is null?calibrated:PrimeJson.Hash(new{Previous=calibrated,Alignment});
   return ProbeLibraryCalibration is null?alignedHash:PrimeJson.Hash(new{Previous=alignedHash,ProbeLibraryCalibration});
  }
 }
 public int SourceProcessNumber{get;set;}=1;

 public int SpectralBinPoints{get;set;}=1;
 public double[] Ppm{get;set;}=Array.Empty<double>();
 public double[][] Spectra{get;set;}=Array.Empty<double[]>();
 // Paired with Rows. Empty intentionally means "not encoded" and cannot drive regression.
 public double[] BSi{get;set;}=Array.Empty<double>();
 public AcquisitionRow[] Rows{get;set;}=Array.Empty<AcquisitionRow>();
 public InputFile[] Inputs{get;set;}=Array.Empty<InputFile>();
 public string EncodingEvidence{get;set;}="";
 // temperature is a measured physical quantity, not a constrained virtual slider.
 [System.Text.Json.Serialization.JsonIgnore]
 public double TemperatureK=>Rows.Average(r=>r.TemperatureK);
 public double[]? AlignmentShiftsPpm{get;set;}
 public GradientCalibrationRecord? GradientCalibration{get;set;}
 public AlignmentRecord? Alignment{get;set;}
 /// <summary>
 /// Omitted from JSON when null, so files saved without it still read back unchanged.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
 public AppliedProbeLibraryCalibration? ProbeLibraryCalibration{get;set;}
 public string[] Warnings{get;set;}=Array.Empty<string>();
 public string DerivedFrom{get;set;}="";
 /// <summary>
 /// encodingRequired=false admits an unencoded study, but any BSi that is present is still checked
 /// in full.
 /// </summary>
 public void Validate(bool encodingRequired=true)
 {
  // The strict comparison makes the axis strictly descending, so step below is positive and never
  // zero.
  if(Schema!="pelbetor.prime.study.v1" || !Enum.IsDefined(Kind) ||
   Ppm.Length<8 || Rows.Length<3 || Spectra.Length!=Rows.Length || Spectra.Any(s=>s.Length!=Ppm.Length || s.Any(v=>!double.IsFinite(v))) ||
   Ppm.Any(v=>!double.IsFinite(v)) || Ppm.Zip(Ppm.Skip(1)).Any(p=>p.First<=p.Second))
   throw new InvalidDataException("Se requieren ≥3 espectros reales con un eje ppm descendente común, valores finitos y ≥8 puntos.");
  if(Rows.Any(r=>!double.IsFinite(r.TemperatureK) || r.TemperatureK<=0) || Rows.Select(r=>r.Experiment).Distinct().Count()!=Rows.Length)
   throw new InvalidDataException("Temperatura o números de experimento no válidos.");
  if(SourceProcessNumber<1 || SpectralBinPoints<1 || SpectralBinPoints>128)
   throw new InvalidDataException("Procedencia del procesado o agrupación inválida.");
  // ppm is an instrument coordinate and axis[i]=anchor+(i-index)*step. Ingest
  // must therefore reject xscale_flag/nonuniform rows instead of resampling
  // and silently labelling them b. Linear interpolation across a desert is a
  // fake measurement; irregular axes need an explicit later reconstruction
  // study and encoding manifest, not automatic rescue here.
  double step=Ppm[0]-Ppm[1];
  // Relative tolerance: with step 0.001 ppm a gap of 0.0010000005 passes and 0.0010001 fails.
  if(Ppm.Zip(Ppm.Skip(1)).Any(p=>Math.Abs((p.First-p.Second)/step-1)>1e-6))
   throw new InvalidDataException("Se requiere una rejilla ppm uniforme. No se interpola un eje irregular sin revisión.");
  // A spreadsheet left blank must never switch off the decay term or create a
  // synthetic acquisition-gradient regression. Decay uses the same B directly;
  // file-list order is provenance, not relative q(z) order.
  if(encodingRequired || BSi.Length>0)
  {
   // Three distinct b values are the least accepted; duplicates beyond that are allowed.
   if(BSi.Length!=Rows.Length||BSi.Any(b=>!double.IsFinite(b)||b<0)||BSi.Distinct().Count()<3||string.IsNullOrWhiteSpace(EncodingEvidence)) throw new InvalidDataException("Falta codificación b en s/m²: importe un manifiesto revisado. No se usará un gradiente nominal.");
  }
  if(AlignmentShiftsPpm is{} a && (a.Length!=Rows.Length || a.Any(v=>!double.IsFinite(v))))
   throw new InvalidDataException("Alineación incompleta.");
  // A previously re-accepted spectrum must remain tied to the same exact
  // review, selected intervals and resampled output. Without this check a
  // later input refresh could keep "Aligned" flags on unreviewed data.
  var aligned=Alignment;
  // Any edit to Spectra after review changes the hash and invalidates the alignment record.
  if(aligned is not null && (!SpectralAlignment.KnownVersion(aligned.Audit.Version)||aligned.OutputSpectraSha256!=PrimeJson.Hash(Spectra)||aligned.ReviewNote.Trim().Length<15 ||
   aligned.SelectedIntervals.Length==0||aligned.SelectedIntervals.Distinct().Count()!=aligned.SelectedIntervals.Length ||
   aligned.SelectedIntervals.Any(id=>!aligned.Audit.Regions.Any(r=>r.Id==id)) ||
   aligned.Audit.SourceFingerprint!=(ProbeLibraryCalibration?.OriginalDerivedFrom??DerivedFrom)))
   throw new InvalidDataException("La copia alineada no coincide con su registro de revisión.");
  PelbeTor.Prime.ProbeLibraryCalibration.Validate(this);
 }
 public void VerifyOriginals()
  => VerifyOriginals(CancellationToken.None);
 public void VerifyOriginals(CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();
  // Iterates a copy so reassigning Inputs during the loop cannot change what is checked.
  foreach(var f in Inputs.ToArray())
  {
   ct.ThrowIfCancellationRequested();
   // An empty Inputs passes here; only the async variant rejects a missing manifest for real
   // studies.
   if(!File.Exists(f.Path)||HashOriginal(f.Path,ct)!=f.Sha256)throw new InvalidDataException("Un original ha cambiado o no está disponible: "+f.Path);
  }
  ct.ThrowIfCancellationRequested();
 }
 static string HashOriginal(string path,CancellationToken ct)
 {
  using var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,FileOptions.SequentialScan);
  return HashOriginal(f,ct);
 }
 static string HashOriginal(Stream file,CancellationToken ct)
 {
  using var sha=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var b=new byte[64*1024];
  while(true)
  {ct.ThrowIfCancellationRequested();var n=file.Read(b,0,b.Length);ct.ThrowIfCancellationRequested();
   if(n==0)break;sha.AppendData(b,0,n);}
  ct.ThrowIfCancellationRequested();
  // Uppercase hex, matching what the exact comparison in VerifyOriginals expects.
  return Convert.ToHexString(sha.GetHashAndReset());
 }
 public async Task VerifyOriginalsAsync(CancellationToken ct=default)
 {
  // Synthetic projects never wrote a file manifest. Any real study that
  // reaches acceptance without the exact inputs list must fail closed; never
  // infer provenance from presence/absence or from unlocked modified times.
  if(Inputs is null||(!Synthetic&&Inputs.Length==0))
   throw new InvalidDataException("No original-file manifest is available. Reimport the experimental data before accepting this review.");
  // A copy taken before hashing so later reassignment of Inputs cannot alter the set verified.
  var inputs=Inputs.ToArray();
  foreach(var input in inputs)
  {
   ct.ThrowIfCancellationRequested();
   await using var file=new FileStream(input.Path,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,useAsync:true);
   if(!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(file,ct)),input.Sha256,StringComparison.OrdinalIgnoreCase))
    throw new InvalidDataException("Un original ha cambiado o no está disponible: "+input.Path);
  }
  ct.ThrowIfCancellationRequested();
 }
}
public sealed class EncodingManifest
{
 public string Schema{get;set;}="pelbetor.prime.encoding.v1";
 public string Units{get;set;}="s/m2";
 public string StudyFingerprint{get;set;}="";
 public string Evidence{get;set;}="";
 public bool Reviewed{get;set;}
 public int[] Experiments{get;set;}=Array.Empty<int>();
 public double[] B{get;set;}=Array.Empty<double>();
 /// <summary>
 /// Replaces the study's b values; the study must already have the fingerprint the manifest was
 /// reviewed against.
 /// </summary>
 public void Apply(PrimeStudy study)
 {
  // A calibration is part of the fingerprint, so a manifest made before it could not match anyway.
  if(study.GradientCalibration is not null) throw new InvalidOperationException("Esta copia tiene una calibración de gradiente aplicada. Abra el proyecto anterior archivado o reimporte los originales antes de usar otro manifiesto b; no se conservará una procedencia de calibración que ya no corresponde.");
  if(Schema!="pelbetor.prime.encoding.v1" || Units!="s/m2" || !Reviewed || Evidence.Trim().Length<20 ||
   StudyFingerprint!=study.Fingerprint || !Experiments.SequenceEqual(study.Rows.Select(r=>r.Experiment)) ||
   B.Length!=study.Rows.Length || B.Any(v=>!double.IsFinite(v)||v<0) || B.Distinct().Count()<3)
   throw new InvalidDataException("Codificación: revise unidades SI, evidencia, experimentos y huella exacta del estudio.");
  // The manifest array is copied, so later edits to B do not reach the study; this also changes
  // the study's fingerprint.
  study.BSi=B.ToArray(); study.EncodingEvidence=Evidence; study.Validate(true);
 }
}
