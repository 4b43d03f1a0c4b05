/*
 * Holds a separable Gaussian model of a molecular mass distribution over chemical shift and log10
 * mass, ties it to its source map by hashes, and checks that it still reproduces that map. Each
 * factor multiplies a spectral profile, built from Gaussians confined to one ppm interval, by a
 * mass profile. Sample evaluates those profiles on a grid, and SampledMassField sums their
 * products. Bind must run once on an unbound field. Validate later requires both stored hashes to
 * match and repeats the same geometry and residual checks.
 */
using System;
using System.IO;
using System.Linq;
using PelbeTor.Core;

namespace PelbeTor.Prime;

public sealed class PrimeMassGaussianField
{
    public string Schema { get; set; } = "pelbetor.prime.mass-field.separable.v1";
    public string SourceProjectSha256 { get; set; } = "";
    public string SourceModelSha256 { get; set; } = "";
    public string SourceGridSha256 { get; set; } = "";
    public string InputSha256 { get; set; } = "";
    public string CoefficientSha256 { get; set; } = "";
    public double RelativeError { get; set; }
    public int ObservedColumns { get; set; }
    public int InterpolatedColumns { get; set; }
    public MassFieldInterval[] Intervals { get; set; } = Array.Empty<MassFieldInterval>();
    public MassFieldFactor[] Factors { get; set; } = Array.Empty<MassFieldFactor>();
    /// <summary>
    /// Hashes the raw bytes of the ppm centres, ppm widths, mass axis and weights, in that order,
    /// into one uppercase hex SHA-256, so any change in grid geometry or weights changes
    /// SourceGridSha256.
    /// </summary>
    private static string GridHash(PrimeMap map)
    { using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);foreach(var v in new[]{map.Raw.Ppm,map.Raw.WidthPpm,map.Axis,map.Raw.Weights}) hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(v.AsSpan()));return Convert.ToHexString(hash.GetHashAndReset());}
    /// <summary>
    /// Fingerprint of the study, the mass model and the raw grid, which MatchesSource compares
    /// against InputSha256.
    /// </summary>
    private static string InputHash(PrimeMap map) => PrimeJson.Hash(new { map.StudyFingerprint, map.Options.Mass.Model, sourceFingerprint=DosyGaussianField.Fingerprint(map.Raw,map.Axis) });
    /// <summary>
    /// Covers the coefficients and recorded fit statistics but leaves out InputSha256 and
    /// CoefficientSha256, so the result can be stored in CoefficientSha256 without feeding back
    /// into itself.
    /// </summary>
    private string CoefficientHash() => PrimeJson.Hash(new { Schema,SourceProjectSha256,SourceModelSha256,SourceGridSha256,Intervals,Factors,ObservedColumns,InterpolatedColumns,RelativeError });
    private static bool IsHash(string?text) => text?.Length==64 && text.All(Uri.IsHexDigit);
    private static bool FinitePositive(double x) => double.IsFinite(x) && x>0;
    /// <summary>
    /// A DOSY mass model never matches, even when the hashes are equal; the hash comparison ignores
    /// case.
    /// </summary>
    public bool MatchesSource(PrimeMap map) => map.Options.Mass.Model != "DOSY" && string.Equals(InputSha256,InputHash(map),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Refuses a field that already carries either hash, and validates the physics before stamping
    /// anything, so a field that fails validation stays unbound.
    /// </summary>
    public void Bind(PrimeMap map)
    { if(InputSha256.Length!=0||CoefficientSha256.Length!=0) throw new InvalidDataException("This continuous field is already bound to its source.");ValidatePhysics(map);InputSha256=InputHash(map);CoefficientSha256=CoefficientHash(); }
    /// <summary>
    /// Fails if the source map or any coefficient has changed since Bind, then reruns the full
    /// physical check.
    /// </summary>
    public void Validate(PrimeMap map) { if(!MatchesSource(map)||!string.Equals(CoefficientSha256,CoefficientHash(),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Continuous mass field source or coefficients have changed."); ValidatePhysics(map); }
    private void ValidatePhysics(PrimeMap map)
    {
        // Limits are 1 to 4096 intervals, 1 to 256 factors, a finite non-negative recorded error,
        // one attenuation column per ppm point, and a molecular distribution contract whose edges
        // give the mass bins.
        if(Schema!="pelbetor.prime.mass-field.separable.v1"|| map.Options.Mass.Model=="DOSY" || !IsHash(SourceModelSha256)||!IsHash(SourceProjectSha256)|| !string.Equals(SourceGridSha256,GridHash(map),StringComparison.OrdinalIgnoreCase)||Intervals is not {Length:>0 and <=4096}||Factors is not {Length:>0 and <=256}||!double.IsFinite(RelativeError)||RelativeError<0|| map.Raw.Attenuation?.Columns.Length!=map.Raw.Ppm.Length||map.MolecularDistributionContract is not {} response) throw new InvalidDataException("Invalid source or geometry for the continuous molecular mass field.");
        var ordered=Intervals.OrderBy(static s=>s.MinimumPpm).ToArray();
        // After sorting by lower bound, each interval needs finite bounds with minimum below
        // maximum, and it must start strictly after the previous one ends, because IntervalAt
        // treats both ends as inclusive.
        for(int q=0;q<ordered.Length;q++) if(!double.IsFinite(ordered[q].MinimumPpm)||!double.IsFinite(ordered[q].MaximumPpm)||ordered[q].MinimumPpm>=ordered[q].MaximumPpm||(q>0&&ordered[q-1].MaximumPpm>=ordered[q].MinimumPpm)) throw new InvalidDataException("Invalid or overlapping spectral intervals in the continuous molecular mass field.");
        // Each spectral Gaussian must be centred inside the interval it names, and every amplitude
        // and width must be finite and positive; one factor may hold up to 4096 mass terms and
        // 65536 spectral terms.
        foreach(var coefficient in Factors) if(coefficient is null||coefficient.Mass is not{Length:>0 and <=4096}||coefficient.Spectral is not{Length:>0 and <=65536}||coefficient.Mass.Any(a=>a is null||!FinitePositive(a.Amplitude)||!FinitePositive(a.SigmaLogMass)||!double.IsFinite(a.LogMass))||coefficient.Spectral.Any(a=>a is null||!FinitePositive(a.Amplitude)||!FinitePositive(a.SigmaPpm)||a.Interval<0||a.Interval>=Intervals.Length||IntervalAt(a.Ppm)!=a.Interval)) throw new InvalidDataException("Invalid continuous-field Gaussian coefficients.");
        // Bin width in decades: edges of 100 and 1000 give log10(10) = 1. A missing edge becomes
        // NaN and is rejected below.
        var widths=response.UpperEdges.Select((u,i)=>Math.Log10(u.GetValueOrDefault(double.NaN)/response.LowerEdges[i].GetValueOrDefault(double.NaN))).ToArray();
        if(widths.Length!=map.Axis.Length||widths.Any(w=>!FinitePositive(w))) throw new InvalidDataException("The continuous field requires positive finite molecular mass bins.");
        // Evaluates the model at every ppm column and at log10 of each mass axis point, which
        // matches the units of LogMass.
        var sample=Sample(map.Raw.Ppm,map.Axis.Select(Math.Log10).ToArray()); double signal=0,residual=0;int observed=0,interpolated=0;
        for(int j=0;j<map.Raw.Ppm.Length;j++){var route=map.Raw.Attenuation!.Columns[j].Route;bool inside=IntervalAt(map.Raw.Ppm[j])>=0;
            // Every in-support column must be represented either as continuous support or as an explicitly omitted interpolation site. Recorded separation exclusions are never silently bridged by the spectral basis.
            if(((route=="continuous")&&!inside)||(inside&&(!(route=="continuous"||route=="omitted")||map.Raw.Options.Exclusions.Any(e=>map.Raw.Ppm[j]>=e.MinimumPpm&&map.Raw.Ppm[j]<=e.MaximumPpm)))) throw new InvalidDataException("The continuous-field intervals do not reproduce the recorded spectral support.");
            // Omitted columns are only counted; only continuous columns enter the fit residual.
            if(inside) {
                if(route=="omitted") interpolated++;else{
                observed++;for(int m=0;m<widths.Length;m++){
                // Weights are stored ppm column by ppm column, with one value per mass bin in each
                // column. Dividing by the bin width turns a bin weight into a density per decade
                // that can be compared with the model.
                double y=map.Raw.Weights[j*widths.Length+m]/widths[m];
                double difference=y-sample.Value(j,m);
                // Each cell is weighted by its ppm width times its width in decades, so the sums
                // approximate integrals.
                double area=map.Raw.WidthPpm[j]*widths[m];
                signal+=area*y*y;
                residual+=area*difference*difference;}
            }
            }
        }
        // The area-weighted relative L2 error must equal RelativeError within 1e-8: a signal of 4
        // and a residual of 0.01 give sqrt(0.0025) = 0.05. A support with no signal gives 0 and is
        // rejected.
        if(observed!=ObservedColumns||interpolated!=InterpolatedColumns||signal<=0||!double.IsFinite(residual)||Math.Abs(Math.Sqrt(residual/signal)-RelativeError)>1e-8) throw new InvalidDataException("The continuous field does not reproduce its recorded fit residual or support.");
    }
    /// <summary>
    /// Returns the first interval that contains ppm, counting both ends, or -1 when none does.
    /// </summary>
    private int IntervalAt(double ppm)=>Array.FindIndex(Intervals,x=>ppm>=x.MinimumPpm&&ppm<=x.MaximumPpm);
    public SampledMassField Sample(double[] ppm,double[] logMass)
    {
        // Interval lookups run once per ppm point, so each spectral term only touches points
        // inside its own interval.
        var interval=Array.ConvertAll(ppm,IntervalAt);var spectra=new double[Factors.Length][];var mass=new double[Factors.Length][];
        for(int k=0;k<Factors.Length;k++){var S=spectra[k]=new double[ppm.Length];var M=mass[k]=new double[logMass.Length];
            // Spectral Gaussians are cut off beyond 8 standard deviations and are zero outside
            // their interval, while mass Gaussians are evaluated across the whole axis.
            foreach(var s in Factors[k].Spectral) for(int i=0;i<S.Length;i++) if(interval[i]==s.Interval){double z=(ppm[i]-s.Ppm)/s.SigmaPpm;if(Math.Abs(z)<=8)S[i]+=s.Amplitude*Math.Exp(-.5*z*z);}    
            foreach(var m in Factors[k].Mass) for(int j=0;j<M.Length;j++){double z=(logMass[j]-m.LogMass)/m.SigmaLogMass;M[j]+=m.Amplitude*Math.Exp(-.5*z*z);}    
        }
        return new SampledMassField(spectra,mass);
    }
}
/// <summary>
/// Stores per-factor spectral and mass profiles, so a point value is a short sum rather than a
/// fresh evaluation of every Gaussian.
/// </summary>
public sealed class SampledMassField
{
    private readonly double[][]S,M;
    public SampledMassField(double[][]spectra,double[][]mass){S=spectra;M=mass;}
    /// <summary>
    /// Value(i, j) is the sum over factors of spectral[k][i] times mass[k][j]; the indices follow
    /// the ppm and mass arrays given to Sample.
    /// </summary>
    public double Value(int ppmIndex,int massIndex){double v=0;for(int k=0;k<S.Length;k++)v+=S[k][ppmIndex]*M[k][massIndex];return v;}
}
