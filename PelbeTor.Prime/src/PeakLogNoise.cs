/*
 * Measures per-peak noise for log-attenuation fits and selects their rows, passing both jobs to
 * SpectralWindowLogNoise, and checks archived S/N fits against fresh measurements. Verify lets
 * legacy OLS fits without noise evidence pass unchanged. Any other fit must carry this Version, an
 * snr or snr-manual mode and one observation per signal value. Its evidence must hash equal to a
 * new Measure over the same study, peak and threshold, and each point's inclusion and reason must
 * agree with that evidence.
 */
using System.Collections.Generic;
using System.IO;
using PelbeTor.Core;
namespace PelbeTor.Prime;
public static class PeakLogNoise {
public const string Version="prime-peak-log-snr-v1"; public const string Protocol="offpeak-equal-window-median-mad-v1"; public const double DefaultThreshold=5d; public const int MinimumLevels=5; public const int MinimumWindows=16;
public static LogNoiseSelection Measure(PrimeStudy study,double ppm,double half,double[] signed,double threshold)=>SpectralWindowLogNoise.Measure(study.Ppm,study.Spectra,ppm,half,signed,threshold);
public static LogFitResult Select(double[] b,double[] signed,int[] exp,LogNoiseSelection evidence,IReadOnlySet<int>? extra=null)=>SpectralWindowLogNoise.Select(b,signed,exp,evidence,extra);
internal static bool ValidSupport(LogFitResult r)=>SpectralWindowLogNoise.ValidSupport(r);
/// <summary>
/// A hash compare keeps the check short, and any differing field of the evidence makes the fit
/// fail.
/// </summary>
internal static void Verify(LinearAttenuationResult result,PrimeStudy study,double[] signal) { var fit=result.Data; if(fit.Version=="log-attenuation-ols-selection-v1"&&fit.NoiseSelection is null&&fit.Mode!="snr"&&fit.Mode!="snr-manual") return; if(fit.Version!=Version||fit.NoiseSelection is not {} evidence||fit.Mode!="snr"&&fit.Mode!="snr-manual"||evidence.Observations is null||evidence.Observations.Length!=signal.Length) throw new InvalidDataException("Invalid S/N provenance."); var expected=Measure(study,result.Ppm,result.HalfWidth,signal,evidence.MinimumSnr); if(PrimeJson.Hash(evidence)!=PrimeJson.Hash(expected)) throw new InvalidDataException("Noise estimates differ from the original spectral windows.");
// Points with no log ratio must be excluded, with b tested before I. Points the gate passes (empty
// reason) are included with no reason, or excluded as "manual" only in snr-manual mode; points it
// rejects must be excluded with its exact reason.
foreach(var p in fit.Points) { if(p.LogRatio is null){var reason=!double.IsFinite(p.BSi)||p.BSi<0?"b no finito o negativo": !double.IsFinite(p.Intensity)?"I no finita (NaN/Inf)": "I ≤ 0: ln no definido"; if(p.Included||p.Reason!=reason) throw new InvalidDataException("Invalid log-point reason.");continue;} var expectedReason=SpectralWindowLogNoise.GateReason(p,expected.Observations![p.Index],evidence.MinimumSnr); if((expectedReason==""?(p.Included?p.Reason!="":fit.Mode!="snr-manual"||p.Reason!="manual"):p.Included||p.Reason!=expectedReason)) throw new InvalidDataException("S/N row selection is inconsistent with its evidence.");}}
}
