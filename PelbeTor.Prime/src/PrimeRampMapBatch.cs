/*
 * Computes one ramp's corrected map inside a batch and packages it as a RampMapSource for
 * averaging across ramps. CalculateAsync reuses the template study when the requested experiments
 * match its rows. Otherwise it imports them again and refuses to carry decisions tied to one ramp
 * (factor transfer, manual masks, gradient calibration) over to another range. Reference,
 * viscosity and mass settings are rebound to the new study's fingerprint, with evidence notes
 * appended, before MapPipeline runs. CaptureSource then requires uniform acquisition metadata and
 * hashes the settings into a compatibility key, so only maps with matching acquisition and
 * calibration settings share a key.
 */
using PelbeTor.Core;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTor.Prime;
public static class PrimeRampMapBatch
{
    public static async Task<RampMapSource> CalculateAsync(PrimeStudy template,PrimeMapOptions request,string experiments,bool selectedRegionsReviewed,IProgress<string>? progress,CancellationToken ct)
    {
        // Cancellation is checked first, and nothing proceeds unless the caller states that the
        // ramps, references and calibrations were reviewed.
        ct.ThrowIfCancellationRequested();if(!selectedRegionsReviewed) throw new InvalidOperationException("Review the selected ramps, reference regions and calibrations before batch calculation.");
        PrimeStudy frozen=PrimeJson.Clone(template); PrimeMapOptions options=PrimeJson.Clone(request); frozen.Validate(true); Signals.EnsureConventional(frozen); frozen.VerifyOriginals();
        // SequenceEqual compares element by element, so the same experiment numbers in a different
        // order count as a different range and trigger a fresh import.
        int[] wanted=PelbeTor.Core.ExperimentExpression.Parse(experiments);bool same=wanted.SequenceEqual(frozen.Rows.Select(r=>r.Experiment));
        // These refusals run before the import at the next step, so no import work is done for a
        // range they reject.
        if(!same&&options.Calibration.ReferenceFactorTransfer!=null)throw new InvalidOperationException(UiText.Language=="es"?"La transferencia de fTTMS está autorizada sólo para su destino exacto. Prepare explícitamente una decisión por cada rampa en una revisión nueva del lote; no se propaga una decisión al cambiar el rango.":"The fTTMS transfer is authorized only for its exact destination. Explicitly prepare one decision per ramp in a new batch revision; changing the range does not propagate a decision.");
        if(!same&&options.Calibration.UseInternalReferences&&options.Calibration.References.Any(r=>r.Enabled&&r.Extraction?.ManualSelection!=null))throw new InvalidOperationException(UiText.Language=="es"?"La selección manual de puntos de referencia pertenece sólo a su rampa y no se puede propagar al lote. Abra la otra rampa y revise sus puntos antes de calcular; no se transfiere máscara ni factor.":"A manually selected reference-point mask belongs only to its own ramp and cannot be propagated to the batch. Open the other ramp and review its points before calculating; neither mask nor factor is transferred.");
        // When same is true, the template validated above is reused as is; otherwise import runs
        // on the thread pool with the template's root, process number and bin size.
        PrimeStudy study=same?frozen:await Task.Run(()=>PrimeImport.Bruker(frozen.Root,experiments,frozen.SourceProcessNumber,frozen.SpectralBinPoints,progress,ct),ct);
        if(!same&&frozen.GradientCalibration!=null)throw new InvalidOperationException("A manually reviewed encoding belongs to its own ramp. Import and review the other encodings separately; a b list or solute calibration is not transferred automatically.");
        // The template's probe-library profile is reapplied to the newly imported study, with the
        // batch statement appended to its review evidence.
        if(!same&&frozen.ProbeLibraryCalibration is {} library)study=await Task.Run(()=>ProbeLibraryCalibration.Apply(study,library.Profile,library.ReviewEvidence+" Batch application explicitly reviewed for selected ramps; acquired timings checked independently.",ct),ct);
        if(!same&&frozen.Alignment!=null){study.Warnings=[.. study.Warnings,"The first ramp's alignment was not transferred. This ramp retains its original spectra; review shifts between ramps."];}
        options.Calibration=ReviewBatchViscosity(frozen,study,options.Calibration,same);
        foreach(var r in options.Calibration.References.Where(r2=>r2.Enabled)){if(!same&&r.Extraction?.ManualSelection!=null)continue;if(!same&&r.RadiusAngstrom==null&&Math.Abs(study.TemperatureK-frozen.TemperatureK)>0.5)throw new InvalidOperationException($"{r.Name}: manual expected D has no Rh/temperature model for this ramp. Review it individually before averaging.");var source=r.SourceFingerprint;if(source!=null&&source!=frozen.Fingerprint&&source!=study.Fingerprint)throw new InvalidDataException("A reference proposal is not bound to the reviewed source preparation.");
            // Each accepted reference is rebound to the new study, so the evidence records where
            // the ppm proposal came from.
            r.SourceFingerprint=study.Fingerprint;r.Evidence+=$"\nSelected-ramp batch review; ppm proposal from {frozen.Fingerprint}; attenuation fitted independently in {study.Fingerprint}. No factor transferred.";
        }
        // Weighings in the new ramp's first title take precedence. Without a ratio there, the
        // template's reviewed weighings are required and copied with their source experiment
        // cleared and their origin marked.
        if(!same&&options.Mass.Model=="empirical"){ConcentrationPreparation read=ConcentrationPreparation.ReadFirstTitle(study);
            if(read.Ratio is {} n){options.Mass.Weighings=read;options.Mass.ConcentrationMassRatio=n;}
            else {ConcentrationPreparation.Require(options.Mass,frozen);if(options.Mass.Weighings is {} w){var copy=PrimeJson.Clone(w);copy.SourceExperiment=null;copy.Origin="same-preparation-batch-reviewed";options.Mass.Weighings=copy;}options.Mass.Evidence+=$"\nExplicit batch input for the same preparation. No weighings found in this ramp's first title; retained reviewed C from {frozen.Fingerprint}.";}
        }
        // Set off for every batch calculation, whatever the request held.
        options.ModelField=false;
        // After the pipeline, cancellation is checked again and both the study originals and the
        // map are verified before capture.
        var map=await Task.Run(()=>MapPipeline.Calculate(study,options,progress,ct),ct);ct.ThrowIfCancellationRequested();study.VerifyOriginals();map.Validate(study);
        return CaptureSource(study,map,experiments);
        }
        /// <summary>
        /// Returns the calibration with viscosity resolved against the template when the range is
        /// the same. Otherwise it is resolved against the new study, but only after both share one
        /// solvent and the reviewed curve.
        /// </summary>
        private static CalibrationSettings ReviewBatchViscosity(PrimeStudy frozen, PrimeStudy study, CalibrationSettings request, bool same)
        {
            // A request without a viscosity model passes through unchanged.
            if(request.ViscosityModel==null)return request;var reviewed=SolventViscosity.Resolve(frozen,request);
            if(same)return reviewed;
            var from=SolventViscosity.Detect(frozen);var to=SolventViscosity.Detect(study);
            // Solvent names are trimmed and deduplicated ignoring case, so " dmso-d6" and
            // "DMSO-d6" count as one solvent.
            var old=frozen.Rows.Select(r=>r.Solvent.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();var now=study.Rows.Select(r=>r.Solvent.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Each study must report exactly one solvent, the same one. Both detected curves must
            // equal the reviewed model, with matching deuteration.
            if(old.Length!=1||now.Length!=1||!string.Equals(old[0],now[0],StringComparison.OrdinalIgnoreCase)||from.CurveId!=reviewed.ViscosityModel||to.CurveId!=reviewed.ViscosityModel||from.Deuterated!=to.Deuterated)throw new InvalidOperationException("The selected ramp's solvent or viscosity model differs from the reviewed preparation. Review its medium individually before averaging.");
            // Results are discarded; this only evaluates the curve at every row temperature, so an
            // exception from curve.At stops the batch.
            var curve=SolventViscosity.Get(reviewed.ViscosityModel);foreach(var r in study.Rows)curve.At(r.TemperatureK);
            // The "R" invariant format keeps the recorded temperature round-trippable whatever the
            // UI culture.
            var option=PrimeJson.Clone(reviewed);option.ViscosityReviewFingerprint=study.Fingerprint;option.ViscosityReviewNote+=$" Explicit selected-ramp batch acceptance of the same solvent/curve; original review {frozen.Fingerprint}; acquired T={study.TemperatureK.ToString("R",CultureInfo.InvariantCulture)} K in {study.Fingerprint}. Viscosity reevaluated for this ramp; no eta or correction factor transferred.";
            return SolventViscosity.Resolve(study,option);
        }
    /// <summary>
    /// Checks the study and map, then builds the averaging source from the acquisition metadata and
    /// the map's axis and calibration.
    /// </summary>
    public static RampMapSource CaptureSource(PrimeStudy study,PrimeMap map,string label)
    {
        study.Validate(true);map.Validate(study);study.VerifyOriginals();
        // Single throws when a row's experiment is missing from the discovered metadata or appears
        // more than once.
        var meta=new BrukerSpectrumService().Discover(study.Root,study.SourceProcessNumber);var rows=study.Rows.Select(r=>meta.Single(e=>e.Number==r.Experiment)).ToArray();
        // The pattern "is not (>0)" rejects null as well as zero or negative gain and scan counts.
        if(rows.Any(r=>r.ReceiverGain is not (>0)||r.ScanCount is not (>0)||string.IsNullOrWhiteSpace(r.PulseProgram)||string.IsNullOrWhiteSpace(r.ObservedNucleus)||string.IsNullOrWhiteSpace(r.Solvent)))throw new InvalidDataException("Receiver gain, scan count, sequence, nucleus and solvent must be documented before averaging ramp amplitudes.");
        // Anonymous types compare by value, so Distinct leaves one entry only when all rows agree
        // on all five fields.
        var checks=rows.Select(r=>new{r.ReceiverGain,r.ScanCount,r.PulseProgram,r.ObservedNucleus,r.Solvent}).Distinct().ToArray();if(checks.Length!=1)throw new InvalidDataException("Inter-ramp mean requires one documented receiver/scan/sequence scale per ramp.");
        // Full path, trimmed trailing separator and upper case make roots that differ only in
        // letter case or a trailing slash hash the same.
        string root=Path.GetFullPath(study.Root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        var mass=map.Options.Mass;
        // For DOSY the molecular block is null. Other models hash their slope, bounds and output
        // viscosity, and only the empirical model contributes its mass ratio (otherwise 0).
        var key=PrimeJson.Hash(new{Root=root,study.SourceProcessNumber,study.Kind,Acquisition=checks[0],map.Calibration.OutputTemperatureK,map.Options.Calibration.UseInternalReferences,TemperatureLaw=map.Options.Calibration.CorrectTemperature?map.Options.Calibration.TemperatureLaw:"not-normalized",mass.Model,mass.ResponseBasis,Molecular=mass.Model=="DOSY"?null:new{mass.CustomSlope,mass.CustomIntercept,mass.MinimumMass,mass.MaximumMass,mass.ViscosityConvention,OutputViscosity=map.Calibration.OutputViscosityPas,DosyMassProportionality=mass.Model=="empirical"?mass.ConcentrationMassRatio:0d}});
        // The contract follows the axis mode; below, null edges become NaN, and a null contract
        // leaves both edge arrays null.
        var contract=mass.Model=="DOSY"?map.DistributionContract:map.MolecularDistributionContract;
        return new RampMapSource{Id=label,Label=label,Map=map.Raw,Axis=[.. map.Axis],AxisMode=mass.Model,
            CompatibilityKey=key,SourceFingerprint=FamilyMapCalibration.SourceFingerprint(map.Raw),AxisSupportPolicy=mass.Model=="DOSY"?"complete":"declared-molecular-domain",
            AxisRecipe=new(StringComparer.Ordinal){["host"]="PelbeTor Prime",["mode"]=mass.Model,["corrected"]="true",["massSettingsJson"]=JsonSerializer.Serialize(mass,PrimeJson.Options),["calibrationJson"]=JsonSerializer.Serialize(map.Calibration,PrimeJson.Options),["studyFingerprint"]=study.Fingerprint,["acquisitionSchema"]="pelbetor.prime-ramp-acquisition.v1",["acquisitionRoot"]=Path.GetFullPath(study.Root).TrimEnd('\\','/'),["acquisitionProcessNumber"]=study.SourceProcessNumber.ToString(CultureInfo.InvariantCulture),["acquisitionExperiments"]=PrimeRampMeanReport.RampId(study)},
            AxisLowerEdges=contract==null?null:[.. contract.LowerEdges.Select(x=>x??double.NaN)],AxisUpperEdges=contract==null?null:[.. contract.UpperEdges.Select(x=>x??double.NaN)]};
    }
}
