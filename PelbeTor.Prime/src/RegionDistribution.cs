/*
 * Holds one region's inversion result: measured and calibrated D axes, bin weights, observed,
 * predicted and residual signals, calibration and settings, plus optional audit records. From
 * these it derives diffusion and molecular moments and Spanish or English summary text.
 * ValidateCore replays every stored value against a PrimeStudy and throws InvalidDataException at
 * the first mismatch. PrimeDistributionContracts builds DistributionMeasure contracts for a region
 * or a map and attaches them. On validation it rebuilds those contracts from the saved arrays and
 * compares metadata, bin geometry and integrated weights, so Attach must run only after the axes,
 * weights, calibration and mass settings are final.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PelbeTor.Core;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Double = System.Double;

namespace PelbeTor.Prime;
/// <summary>Active auditable distribution revision for one Prime region result.</summary>
public sealed class RegionDistribution : IJsonOnDeserialized
{
    /// <summary>
    /// Set only by the Settings setter. The field initializer below does not go through that
    /// setter, so the flag stays false unless a caller or the JSON reader assigns Settings.
    /// </summary>
    private bool _settingsSupplied;
[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public PrimeOriginalPointExtraction OriginalPointExtraction{get;set;}
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public RegionComponentRevisionLineage ComponentRevision{get;set;}
[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public PrimeAutomaticConvectionBinding ConvectionAssessment{get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public SupportPreflightAudit SupportPreflight{get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public AdaptiveDiffusionSupportReview AutomaticSupportReview{get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public AnalysisSettings AutomaticSupportRequestedSettings{get;set;}
    public Guid Id {get;set;}=Guid.NewGuid();
    public string StudyFingerprint{get;set;}="";
    public double Ppm{get;set;}
    public double HalfWidth{get;set;}
    public double[] MeasuredD{get;set;}=[];
    public double[] CalibratedD{get;set;}=[];
    public double[] MassAxis{get;set;}=[];
    public double[] Weights{get;set;}=[];
    public CalibrationResult Calibration{get;set;}
    public CalibrationSettings CalibrationSettings{get;set;}=new();
    private AnalysisSettings _settings=new();
    public AnalysisSettings Settings{get=>_settings;set{_settings=value;_settingsSupplied=true;}}
    /// <summary>
    /// Runs only after JSON deserialization, not for instances built in code.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        // If the payload had no Settings property, the default instance is given three Gaussian
        // components and no separation protocol. A payload that includes Settings, even one equal
        // to the defaults, is left exactly as read.
        if(!_settingsSupplied)
        {
            _settings.MaximumGaussianComponents=3;
            _settings.ComponentSeparationProtocol=null;
        }
    }
    public MassSettings MassSettings{get;set;}=new();
    public string Engine{get;set;}="";
    public string Status{get;set;}="";public bool Converged{get;set;}
    public double? SelectedParameter{get;set;}
    public string ParameterName{get;set;}="Parámetro no registrado";
    public AlphaCandidate[] AlphaSearch{get;set;}=[];
    public int Iterations{get;set;}public double RelativeResidual{get;set;}
    public JsonElement? SolverDiagnostics{get;set;}
    public double[] BSi{get;set;}=[];
    public double[] Observed{get;set;}=[];
    public double[] Prediction{get;set;}=[];
    public double[] Residual{get;set;}=[];
    public double EdgeFraction{get;set;}
    public double LagOneResidualCorrelation{get;set;}
public RegionComponents Components{get;set;}
public double MomentRelativeThreshold{get;set;}
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public DistributionMeasure DistributionContract{get;set;}
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public DistributionMeasure MolecularDistributionContract{get;set;}
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public ForwardObservationModel ForwardModel{get;set;}
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public ResidualSupportReview ForwardDiagnostics{get;set;}
    /// <summary>
    /// Recomputed on every read; Summary reads it several times, so each read repeats the moment
    /// calculation.
    /// </summary>
    public SignalMoments DiffusionMoments => DistributionAnalysis.Moments(CalibratedD, Weights, Calibration, false, MomentRelativeThreshold);
    public SignalMoments MolecularMoments
    {
        get
        {
            // An empty MassAxis alongside a non-empty weight vector also gives null, so no
            // molecular moments are reported.
            if(MassAxis.Length != Weights.Length)return null;
            // When a molecular contract exists, its own moment status gates the result.
            if(MolecularDistributionContract is not null&&MolecularDistributionContract.Moments().Status!="computed")return null;
            var moments=DistributionAnalysis.Moments(MassAxis, Weights, Calibration, true, MomentRelativeThreshold);
            // The contract's PDI and notice replace the values computed from MassAxis; the mean
            // and peak still come from MassAxis.
            return MolecularDistributionContract is not null?moments with{ApparentPdi=MolecularDistributionContract.Moments().Pdi,Notice=MolecularDistributionContract.Moments().Notice}:moments;
        }
    }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public DistributionMomentSummary MolecularMomentSummary => MolecularDistributionContract?.Moments();
    /// <summary>
    /// The "M pico" line appears only when there is no molecular contract. Otherwise the molecular
    /// details come from ContractDescription, which is appended only when a diffusion contract
    /// exists.
    /// </summary>
    public string Summary => $"δ {Ppm:F4} ± {HalfWidth:F4} ppm · {Settings.InversionMethod} · {Status}\n{ParameterName}: {SelectedParameter?.ToString("G6")??"no aplicable o no registrado"} · {Iterations} iteraciones\nD pico {DiffusionMoments.Peak:G5}; media {DiffusionMoments.Mean:G5} ×10⁻⁹ m²/s · Rh medio {DiffusionMoments.MeanRhAngstrom?.ToString("G5")??"no disponible sin viscosidad revisada"} Å\nResiduo {RelativeResidual:P2}; señal en extremos de rejilla {EdgeFraction:P1}; correlación residual adyacente {LagOneResidualCorrelation:F3}.\n"+(MolecularDistributionContract is null&&MolecularMoments is{} molecularSummary?$"M pico {molecularSummary.Peak:G5}; M media {molecularSummary.Mean:G5} Da; índice aparente {molecularSummary.ApparentPdi:G5}; señal dentro del dominio {molecularSummary.RetainedFraction:P1}.\n":"")+$"{Calibration.ReferenceStatus}. {Calibration.TemperatureStatus}.\nDistribución ponderada por señal; no demuestra especies ni polidispersidad molecular. No corrige convección."+(DistributionContract is null?"":"\n"+ContractDescription(UiText.Language));
    public string ContractDescription(string language="es")
    {
        // Support-review and point-extraction descriptions prefix the text whether or not a
        // contract exists.
        var intro=(AutomaticSupportReview is null?"":AutomaticSupportReview.Describe(language)+"\n")+(OriginalPointExtraction is null?"":OriginalPointExtraction.Describe(language)+"\n");
        // Without a diffusion contract, nothing after the intro is produced, even if forward
        // diagnostics are present.
        if(DistributionContract is null)return intro+(language=="es"?"Archivo histórico: contrato de bins no registrado; no se infieren límites físicos ni respuesta molecular.":"Historical archive: bin contract was not recorded; physical boundaries and molecular response are not inferred.");
        var text=intro+(language=="es"?$"Revisión de distribución {Id}\n":$"Distribution revision {Id}\n")+DistributionContract.Describe(language);
        if(MolecularDistributionContract is not null)
        {
            text+="\n"+MolecularDistributionContract.Describe(language);
            var modalD=DistributionContract.Moments().Peak;
            // The modal bin is found by exact equality between the contract's peak and a
            // CalibratedD entry. For example, CalibratedD [0.5, 1.0, 2.0] with peak 1.0 gives
            // index 1 and reads MassAxis[1]. A peak that equals no entry gives -1, and the line is
            // skipped.
            int modal=modalD is null?-1:Array.FindIndex(CalibratedD,d=>d==modalD.Value);
            if(modal>=0&&modal<MassAxis.Length&&double.IsFinite(MassAxis[modal]))text+=language=="es"?$"\nM(D pico de bin) = {MassAxis[modal]:G6} Da aparente: transformación del D modal, NO Mn ni Mw.":$"\nM(D bin peak) = {MassAxis[modal]:G6} apparent Da: transformed modal D, NOT Mn or Mw.";
        }
        if(ForwardDiagnostics is not null)text+="\n"+ForwardDiagnostics.Describe(language);
        // The acquisition audit is reachable only through ForwardModel, so it is omitted whenever
        // ForwardModel is null.
        var acquisition=ForwardModel?.AcquisitionAudit;
        if(acquisition is not null)text+="\n"+acquisition.Describe(language);
        return text;
    }
    /// <summary>Exact revalidation of one retained calculation/distribution pair.</summary>
    public void Validate(PrimeStudy study)
    {
        // Replays the reference policy against the study, letting the recorded calibration be
        // checked against current reference data.
        ValidateCore(study,replayReferencePolicy:true);
    }

    /// <summary>Immutable archive validation: never substitutes local reference chemistry.</summary>
    public void ValidateArchive(PrimeStudy study)
    {
        // Checks the calibration only against what it recorded.
        ValidateCore(study,replayReferencePolicy:false);
    }

    /// <summary>
    /// Order matters: calibration and lineage first, then automatic support, scalar bounds, array
    /// shapes, axis factors, contracts and forward model. The costliest step, the point-by-point
    /// replay against the raw region, runs last.
    /// </summary>
    void ValidateCore(PrimeStudy study,bool replayReferencePolicy)
    {
        if(Calibration is not null)
        {
            // Skipped when Calibration is null; the null case is still rejected further down by
            // the calibration bounds check.
            if(replayReferencePolicy)PrimeReferenceFactorTransfers.ValidateRecordedCalibration(study,Calibration,CalibrationSettings);
            else
            {
                Calibration.ValidateArchive();
                PrimeReferenceFactorTransfers.ValidateRecordedCalibrationArchive(study,Calibration,CalibrationSettings);
            }
        }
        // Called unconditionally, so component lineage is checked even when Components is null.
        RegionComponentRevision.Validate(this);
        // The convection record is bound to this distribution through a hash of the current
        // instance, so any edit to hashed fields invalidates it.
        ConvectionAssessment?.Validate(study,"distribution",Ppm,HalfWidth,PrimeAutomaticConvection.Hash(this),Observed,Prediction,OriginalPointExtraction);
        // Bin count: MeasuredD, CalibratedD, the support review and a non-empty MassAxis must all
        // agree with it.
        int n=Weights.Length;
        if(AutomaticSupportReview is not null)
        {
            AutomaticSupportReview.Validate();
            // A support review without the recipe that requested it is rejected rather than
            // treated as absent.
            var requested=AutomaticSupportRequestedSettings??throw new InvalidDataException("Automatic 1D support lacks the requested recipe.");
            AdaptiveDiffusionSupportPlanner.RequireCompatible(requested);AdaptiveDiffusionSupportPlanner.RequireCompatible(Settings);
            // Compare the fields that do not vary over the review's range/grid contract.
            var requestedTemplate=PrimeJson.Clone(requested);
            // Copying the effective range and grid into the clone makes the hash comparison ignore
            // only these three fields. For example, a request for 0.1–10 with 64 bins that ran as
            // 0.2–8 with 48 bins still matches. The requested and effective values are then
            // checked one by one against the review below.
            requestedTemplate.MinimumDiffusion=Settings.MinimumDiffusion;
            requestedTemplate.MaximumDiffusion=Settings.MaximumDiffusion;
            requestedTemplate.GridSize=Settings.GridSize;
            // Besides the settings hash, the review must cover exactly one signal whose b values
            // and signed signal equal this region's. Its last edge check must also hash the same
            // measured axis and weights.
            bool requestedResultMatch=PrimeJson.Hash(requestedTemplate)==PrimeJson.Hash(Settings)&&Settings.AutomaticSupport is not null&&requested.AutomaticSupport is not null&&AutomaticSupportReview.Scope=="single-marked-analyte"&&AutomaticSupportReview.AcquisitionFingerprint==study.Fingerprint&&
                AutomaticSupportReview.EffectiveBins==n&&AutomaticSupportReview.EffectiveMinimumD==Settings.MinimumDiffusion&&AutomaticSupportReview.EffectiveMaximumD==Settings.MaximumDiffusion&&
                AutomaticSupportReview.RequestedMinimumD==requested.MinimumDiffusion&&AutomaticSupportReview.RequestedMaximumD==requested.MaximumDiffusion&&AutomaticSupportReview.RequestedBins==requested.GridSize&&
                AutomaticSupportReview.LinearReview.Signals.Length==1&&AutomaticSupportReview.LinearReview.Signals[0].BSi.AsSpan().SequenceEqual(BSi)&&
                AutomaticSupportReview.LinearReview.Signals[0].SignedSignal.AsSpan().SequenceEqual(Observed)&&
                AutomaticSupportReview.Iterations[^1].Edge.InputSha256==DistributionSupportReviewService.Evaluate(MeasuredD,Weights).InputSha256;
            if(!requestedResultMatch)throw new InvalidDataException("The automatic 1D review no longer matches this region and effective grid.");
        }
        else if(Settings.AutomaticSupport is not null||AutomaticSupportRequestedSettings is not null)throw new InvalidDataException("Automatic 1D settings require their execution receipt.");
        // The threshold must be finite and lie in [0, 1); 1 itself is excluded.
        if(!double.IsFinite(MomentRelativeThreshold)||MomentRelativeThreshold<0||MomentRelativeThreshold>=1)throw new InvalidDataException("Umbral de momentos no válido.");
        // Summing the three factors makes one finiteness test catch a NaN or infinity in any of
        // them. Viscosity is optional, but if present it must be finite and positive.
        if(Calibration is null||!double.IsFinite(Calibration.ReferenceFactor+Calibration.TemperatureFactor+Calibration.OutputTemperatureK)||Calibration.ReferenceFactor<=0||Calibration.TemperatureFactor<=0||Calibration.OutputTemperatureK<=0||Calibration.OutputViscosityPas is {} viscosity&&(!double.IsFinite(viscosity)||viscosity<=0))throw new InvalidDataException("Calibración de distribución no válida.");
        // Weights must be non-negative with a positive sum, and every D must be strictly positive.
        // Observed must have one value per study row, and BSi must equal the study's b values
        // element for element.
        if(StudyFingerprint!=study.Fingerprint||n<2||MeasuredD.Length!=n||CalibratedD.Length!=n||Weights.Any(v=>!double.IsFinite(v)||v<0)||Weights.Sum()<=0||(MeasuredD.Concat(CalibratedD).Any(v=>!double.IsFinite(v)||v<=0))||Observed.Length!=study.Rows.Length||Prediction.Length!=Observed.Length||Residual.Length!=Observed.Length||!BSi.AsSpan().SequenceEqual(study.BSi)||Observed.Concat(Prediction).Concat(Residual).Any(v=>!double.IsFinite(v)))throw new InvalidDataException("Distribución incompatible con la adquisición o no finita.");
        // Each calibrated value must equal measured D times TotalFactor within a relative 1e-10.
        // For example, measured 2.0 with factor 1.05 must be stored as 2.1; a double-applied
        // factor gives 2.205 and fails.
        if(MeasuredD.Where((d,i)=>Math.Abs(CalibratedD[i]/(d*Calibration.TotalFactor)-1)>1e-10).Any())throw new InvalidDataException("El eje D no aplica referencia y temperatura exactamente una vez.");
            // An explicit support policy requires its preflight record, checked against the actual
            // measured D range.
            if(Settings.SupportPolicy is not null){if(SupportPreflight is null)throw new InvalidDataException("The explicit measured-support distribution lacks its pre-inversion review.");InversionSupportPreflight.Validate(SupportPreflight,MeasuredD.Min(),MeasuredD.Max());}
        // An empty MassAxis is allowed; a non-empty one must have one entry per bin.
        if(MassAxis.Length>0&&MassAxis.Length!=n)throw new InvalidDataException("Eje molecular incompatible.");
        MassSettings.ValidateResponseBasis();
        // Runs after the scalar and shape checks, so contract rebuilding sees arrays already known
        // to be consistent.
        PrimeDistributionContracts.Validate(this,study);
        if(ForwardModel is null&&ForwardDiagnostics is not null)throw new InvalidDataException("Forward diagnostics lack their source operator revision.");
        if(ForwardModel is not null)
        {
            ForwardModel.Validate();
            // The forward model stores D in m²/s, so each measured value, in units of 1e-9 m²/s,
            // is multiplied by 1e-9 before an exact element comparison.
            if(!ForwardModel.BDisplaySi.AsSpan().SequenceEqual(BSi)||ForwardModel.Observed is null||!ForwardModel.Observed.AsSpan().SequenceEqual(Observed)||!ForwardModel.MeasuredDSi.SequenceEqual(MeasuredD.Select(d=>d*1e-9)))throw new InvalidDataException("Forward metadata no longer matches the measured distribution and signed observations.");
            if(ForwardDiagnostics is null)throw new InvalidDataException("A new forward operator revision requires its residual/support review.");
            ForwardModelDiagnostics.Validate(ForwardModel,Weights,Prediction,Converged,ForwardDiagnostics);
        }
        // Re-extracts the region from the study's original points, using the same extraction
        // record, so the stored Observed can be checked.
        var raw=Signals.Extract(study,Ppm,HalfWidth,OriginalPointExtraction);
        // Residuals are stored as calculated in finite floating point and need a
        // small bounded replay tolerance; geometry identity remains required.
        double scale=Math.Max(1e-25,raw.Max(Math.Abs)*1e-8);
        for(int row=0;row<raw.Length;row++)
        {
            // Rebuilds the prediction as the sum over bins of weight × exp(−b·D). b is in s/m² and
            // D in 1e-9 m²/s, so b=1e9 with D=1 gives exp(−1).
            double prediction=MeasuredD.Select((d,i)=>Weights[i]*Math.Exp(-study.BSi[row]*1e-9*d)).Sum();
            // Observed, prediction and residual = observed − prediction must each hold within the
            // same tolerance, row by row.
            if(Math.Abs(raw[row]-Observed[row])>scale||Math.Abs(prediction-Prediction[row])>scale||Math.Abs(Residual[row]-(Observed[row]-Prediction[row]))>scale)throw new InvalidDataException("La distribución, predicción o residuos no corresponden a los puntos originales de la región.");
        }
        // Components are validated last, after all region-level arrays have been proven
        // consistent.
        Components?.Validate(this);
    }
}

/// <summary>
/// Builds, attaches and re-verifies bin contracts; the same builder functions serve both attaching
/// and validating, so the two paths agree.
/// </summary>
public static class PrimeDistributionContracts
{
    public const string DiffusionUnit="1e-9 m2/s";
    /// <summary>
    /// Any spacing other than "linear" is recorded as "log10", so "log" and unknown values both
    /// become log10.
    /// </summary>
    public static DistributionMeasure Diffusion(double[] axis,double[] weights,string responseBasis,double threshold,string spacing,string amplitudeUnit="input-response")=>DistributionMeasure.FromIntegrated(axis,weights,"D",DiffusionUnit,amplitudeUnit,responseBasis,threshold,spacing=="linear"?"linear":"log10");
    /// <summary>
    /// Dividing each calibrated bin value by TotalFactor recovers measured D before the mass axis
    /// is computed. For example, 2.1 with factor 1.05 becomes 2.0.
    /// </summary>
    public static DistributionMeasure Molecular(DistributionMeasure calibrated,PrimeStudy study,CalibrationResult calibration,MassSettings mass,CancellationToken ct=default)=>DistributionMeasureAdapters.TransformMapped(calibrated,values=>MassAxis.Calculate(new DosyMapResult{MeasuredD=values.Select(v=>v/calibration.TotalFactor).ToArray()},study,calibration,mass),"M","Da",ct);
    /// <summary>
    /// Reuses the source's bin geometry and metadata with new per-bin values. The new measure cites
    /// the source revision, and its moments are computed with an optional threshold override.
    /// </summary>
    public static DistributionMomentSummary AssignedMoments(DistributionMeasure source,double[] assigned,double? threshold=null)=>new DistributionMeasure{Quantity=source.Quantity,AxisUnit=source.AxisUnit,AmplitudeUnit=source.AmplitudeUnit,ResponseBasis=source.ResponseBasis,Representation="bin-amplitude",Centers=source.Centers,LowerEdges=source.LowerEdges,UpperEdges=source.UpperEdges,Values=assigned,Orientation=source.Orientation,BinGeometryProtocol=source.BinGeometryProtocol,MomentRelativeThreshold=source.MomentRelativeThreshold,SourceRevision=source.Revision}.Moments(threshold);
    /// <summary>
    /// Both contracts are assigned only after the second cancellation check, so a cancelled call
    /// leaves the previous contracts in place.
    /// </summary>
    public static void Attach(RegionDistribution result,PrimeStudy study,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var diffusion=Diffusion(result.CalibratedD,result.Weights,result.MassSettings.ResponseBasis??"unknown",result.MomentRelativeThreshold,result.Settings.GridSpacing);
        // Builds a molecular contract only when the mass axis has one entry per weight.
        var molecular=result.MassAxis.Length==result.Weights.Length?Molecular(diffusion,study,result.Calibration,result.MassSettings,ct):null;
        ct.ThrowIfCancellationRequested();result.DistributionContract=diffusion;result.MolecularDistributionContract=molecular;
    }
    /// <summary>Uses the same mapped bins as the compatibility output; unsupported rows/bins are zero.</summary>
    public static DistributionMeasure MapProjection(PrimeMap map)
    {
        int n=map.Raw.MeasuredD.Length;var projection=new double[n];
        // Weights are row-major, with n columns per ppm row. For example, with n=3, row 2, column
        // 1 reads index 7. Each excluded row contributes zero, and each kept row is scaled by its
        // ppm width.
        for(int row=0;row<map.Raw.Ppm.Length;row++)if(!DosyGaussianField.Excluded(map.Raw,row))for(int col=0;col<n;col++)projection[col]+=map.Raw.Weights[row*n+col]*map.Raw.WidthPpm[row];
        // Threshold 0 is fixed for maps. Spacing comes from the train grid for independent-train
        // or API grids; otherwise "log" is passed, which Diffusion records as log10.
        return Diffusion(map.Raw.MeasuredD.Select(d=>d*map.Calibration.TotalFactor).ToArray(),projection,map.Options.Mass.ResponseBasis??"unknown",0,map.Options.Solver.IsIndependentTrain||map.Options.Solver.IsApiGrid?map.Options.Solver.TrainGridSpacing:"log","input-response ppm");
    }
    public static void Attach(PrimeMap result,PrimeStudy study,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();var diffusion=MapProjection(result);
        // Any mass model other than "DOSY" gets a molecular contract.
        var molecular=result.Options.Mass.Model!="DOSY"?Molecular(diffusion,study,result.Calibration,result.Options.Mass,ct):null;
        ct.ThrowIfCancellationRequested();result.DistributionContract=diffusion;result.MolecularDistributionContract=molecular;
    }
    public static void Validate(RegionDistribution result,PrimeStudy study)
    {
        // Without a diffusion contract there is nothing to rebuild, but a lone molecular contract
        // is rejected.
        if(result.DistributionContract is null){if(result.MolecularDistributionContract is not null)throw new InvalidDataException("Molecular contract lacks its source diffusion revision.");return;}
        // Rebuilt with the same arguments Attach uses, so any later edit to weights, axis,
        // response basis, threshold or spacing shows up as a mismatch.
        var expected=Diffusion(result.CalibratedD,result.Weights,result.MassSettings.ResponseBasis??"unknown",result.MomentRelativeThreshold,result.Settings.GridSpacing);Match(result.DistributionContract,expected);
        ValidateMolecular(result.DistributionContract,result.MolecularDistributionContract,result.MassAxis,study,result.Calibration,result.MassSettings);
    }
    public static void Validate(PrimeMap result,PrimeStudy study)
    {
        if(result.DistributionContract is null){if(result.MolecularDistributionContract is not null)throw new InvalidDataException("Molecular map contract lacks its diffusion revision.");return;}
        Match(result.DistributionContract,MapProjection(result));
        // A DOSY model passes an empty axis, which forces the molecular contract to be null.
        ValidateMolecular(result.DistributionContract,result.MolecularDistributionContract,result.Options.Mass.Model=="DOSY"?[]:result.Axis,study,result.Calibration,result.Options.Mass);
    }
    static void ValidateMolecular(DistributionMeasure d,DistributionMeasure m,double[] axis,PrimeStudy study,CalibrationResult calibration,MassSettings mass)
    {
        // An empty axis means no molecular contract may exist.
        if(axis.Length==0){if(m is not null)throw new InvalidDataException("DOSY does not declare a molecular-axis contract.");return;}
        // The molecular contract must cite the exact revision of the diffusion contract it was
        // derived from.
        if(m is null||m.SourceRevision!=d.Revision)throw new InvalidDataException("Molecular contract must cite the exact calibrated source revision.");
        var expectedM=Molecular(d,study,calibration,mass);
        Match(m,expectedM);
        // Each non-finite saved M value must correspond to a null center; finite values must match
        // within Equal's tolerance.
        if(axis.Length!=m.Centers.Length||axis.Where((value,i)=>!Equal(m.Centers[i],double.IsFinite(value)?value:null)).Any())throw new InvalidDataException("Molecular contract does not match the complete saved M axis.");
    }
    /// <summary>
    /// Two nulls are equal, and one null against a value is not. Otherwise the tolerance is 1e-10
    /// times max(1, |a|, |b|), so 1000 vs 1000.00000005 passes and 1000 vs 1000.0000005 fails.
    /// </summary>
    static bool Equal(double? a,double? b)=>a.HasValue==b.HasValue&&(a is null||Math.Abs(a.Value-b!.Value)<=1e-10*Math.Max(1,Math.Max(Math.Abs(a.Value),Math.Abs(b.Value))));
    static void Match(DistributionMeasure actual,DistributionMeasure expected)
    {
        // Both measures must pass their own validation before they are compared.
        actual.Validate();expected.Validate();
        // Actual must be "bin-amplitude" whatever the expected representation, and the moment
        // threshold must match exactly.
        if(actual.Quantity!=expected.Quantity||actual.AxisUnit!=expected.AxisUnit||actual.AmplitudeUnit!=expected.AmplitudeUnit||actual.ResponseBasis!=expected.ResponseBasis||actual.Representation!="bin-amplitude"||actual.Orientation!=expected.Orientation||actual.MomentRelativeThreshold!=expected.MomentRelativeThreshold||actual.BinGeometryProtocol!=expected.BinGeometryProtocol)throw new InvalidDataException("Distribution metadata does not match its saved calculation and declared response.");
        // Centers and both edge arrays must have equal lengths and match element by element within
        // the Equal tolerance.
        foreach(var pair in new[]{(actual.Centers,expected.Centers),(actual.LowerEdges,expected.LowerEdges),(actual.UpperEdges,expected.UpperEdges)})if(pair.Item1.Length!=pair.Item2.Length||pair.Item1.Where((value,i)=>!Equal(value,pair.Item2[i])).Any())throw new InvalidDataException("Bin centers/bounds no longer match the complete source mapping.");
        // Integrated weights are compared exactly, with no tolerance, unlike the bin geometry.
        if(!actual.GetIntegratedWeights().AsSpan().SequenceEqual(expected.GetIntegratedWeights()))throw new InvalidDataException("Distribution contract does not conserve the exact original integrated bin amplitudes.");
    }
}
