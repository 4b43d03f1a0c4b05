/*
 * Fits a diffusion-coefficient distribution for each ppm column of a DOSY data set by calling a
 * native Tikhonov solver one column at a time. The results are assembled into a D-by-ppm weight
 * matrix with per-column diagnostics and an overall convergence status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using PelbeTor.Core;

namespace PelbeTor.Prime;

public static class InversionLibrary
{
    public const string Source = "https://code.example/inversion-author/diffusion-inversion";
    public const string Commit = "1d2656377a95833c4f7b0b5da2e3b6aca908f9f0";

    /// <summary>
    /// Adapta el algoritmo compilado en DiffusionInversion.dll con regularización de Tikhonov.
    /// La librería sólo se ejecuta sobre su dominio nativo de 64–512 bins; los ejes se reescalan
    /// (D×1e9, b×1e-9, con el producto bD invariante), cada columna se normaliza por su amplitud
    /// máxima y el resultado se desescala por columna.
    /// </summary>
    public static DosyNativeFit Fit(double[] b, double[] d, double[][] spectra, double lambda, int iterations, System.Threading.CancellationToken ct)
    {
        // The D grid must have 64 to 512 points; other sizes are rejected rather than resampled.
        if (d.Length is < 64 or > 512) throw new ArgumentException("Diffusion-Inversion C# usa 64–512 bins D. Ajuste Solver.Bins en opciones; no se reduce la rejilla silenciosamente.");
        // spectra holds one row per b value, and every row must share one length, which is the
        // number of ppm columns.
        if (b.Length < 3 || spectra.Length != b.Length || spectra[0].Length < 1 || spectra.Any(r=>r.Length!=spectra[0].Length)) throw new ArgumentException("Dimensiones b/espectros incompatibles con la biblioteca.");
        ct.ThrowIfCancellationRequested();
        var weights=DenseMatrix.Create(d.Length,spectra[0].Length,0);
        bool converged=true; var api=new List<object>();
        for(int col=0;col<spectra[0].Length;col++)
        {
            ct.ThrowIfCancellationRequested();
            var raw=spectra.Select(row=>row[col]).ToArray();
            // Each column is divided by its largest absolute value before solving, and its
            // distribution is multiplied back afterwards. For the column {-4, 2, 1} the scale is 4
            // and the solver sees {-1, 0.5, 0.25}. An all-zero or non-finite column throws.
            double scale=raw.Max(Math.Abs);
            if(!double.IsFinite(scale) || scale<=0)throw new ArgumentException("La columna "+col+" no contiene señal finita no nula.");
            var settings=DistributionAnalysis.Defaults();
            settings.InversionEngine="api";settings.InversionMethod="tikhonov";settings.GridSize=d.Length;settings.RegularizationAlpha=lambda;settings.MaxIterations=iterations;
            // D is multiplied by 1e9 and b by 1e-9, so each product b·D stays unchanged. The
            // unscaled b array is also passed.
            var fit=NativeInversion.Solve(d.Select(v=>v*1e9).ToArray(),b.Select(v=>v*1e-9).ToArray(),new[]{raw.Select(v=>v/scale).ToArray()},1,settings,ct,b,null).Fits.Single();
            // Overall convergence is the AND of all column flags, so a single unconverged column
            // marks the fit library_requires_review.
            weights.SetColumn(col,fit.Distribution.Select(v=>v*scale).ToArray()); converged&=fit.Converged; api.Add(new{PpmIndex=col,ReferencePointAmplitude=scale,fit.Converged,fit.Iterations,fit.ApiDiagnostics});
        }
        return new DosyNativeFit(weights,converged?"converged":"library_requires_review",new{Source,Commit,Scaling="shared-normalized-point-and-map-v2",Regularization="tikhonov",lambda,Order=2,converged,api});
    }
}
