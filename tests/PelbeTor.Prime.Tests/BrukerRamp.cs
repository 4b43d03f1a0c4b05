using System.Buffers.Binary;
using System.Globalization;
using PelbeTor.Core;

namespace PelbeTor.Prime.Tests;

/// <summary>One Gaussian line: centre (ppm), D (1e-9 m²/s), absolute amplitude at b = 0 (×1e6) and σ (ppm).</summary>
public sealed record BrukerPeak(double Ppm, double D, double Amplitude = 1, double Width = .01);

/// <summary>Writes a Bruker 1D DOSY ramp as TopSpin leaves it: &lt;n&gt;/acqus, pdata/&lt;p&gt;/procs, 1r (int32 little-endian by default,
/// stored = round(value / 2^NC_proc)) and title. Each experiment's peaks decay as exp(−b·D), with b from the shared TBO calibration
/// unless bOf is given. With complexDecay, each line is multiplied by complexDecay(b, peak) instead and pdata/&lt;p&gt;/1i holds the imaginary part;
/// shiftsPpm moves every line of experiment k by shiftsPpm[k].</summary>
public static class BrukerRamp
{
    public static readonly BrukerPeak[] DefaultPeaks = [new(0, 1.0), new(1.3, .5, .8, .02), new(7.2, 2.0, .6, .02)];
    public const string TboProbe = "5 mm TBO BB/1H-19F/D Z-GRD";
    public const string DefaultTitle = "Ramp test sample\nsoluto 12.0 mg; soluto + disolvente 612.0 mg";

    /// <summary>Sixteen gradients 5…95 % by default.</summary>
    public static double[] Gradients(int count = 16, double first = 5, double last = 95) => [.. Enumerable.Range(0, count).Select(i => first + (last - first) * i / (count - 1))];

    /// <summary>b (s/m²) the import assigns to a TBO stebpgp1s1d ramp.</summary>
    public static double TboB(double gradientPercent) => NativeCalibration.B(gradientPercent, NmrConstants.TboCoefficient);

    /// <summary>Writes experiments first, first+1, … under root (created if missing) and returns root.</summary>
    public static string Write(string root, int first = 10, double[]? gradients = null, BrukerPeak[]? peaks = null,
        double bigDelta = .1, double p30Microseconds = 1000, double d16 = 2e-4, double temperatureK = 298, string solvent = "CDCl3", string nucleus = "1H",
        string title = DefaultTitle, string probe = TboProbe, string pulseProgram = "stebpgp1s1d", string shape = "SMSQ10.100",
        int si = 2048, double offsetPpm = 10, double sweepPpm = 12, double sf = 400.13, int ncProc = 3, int process = 1,
        double noise = 0, double rg = 101, int ns = 16, bool bigEndian = false, bool float64 = false, Func<double, double>? bOf = null,
        Func<double, BrukerPeak, System.Numerics.Complex>? complexDecay = null, double[]? shiftsPpm = null)
    {
        gradients ??= Gradients(); peaks ??= DefaultPeaks; bOf ??= TboB;
        var c = CultureInfo.InvariantCulture;
        for (int k = 0; k < gradients.Length; k++)
        {
            string dir = Path.Combine(root, (first + k).ToString(c)), pdata = Path.Combine(dir, "pdata", process.ToString(c));
            Directory.CreateDirectory(pdata);
            string Array(int n, Func<int, string> item) => $"(0..{n - 1})\n" + string.Join(' ', Enumerable.Range(0, n).Select(item));
            File.WriteAllText(Path.Combine(dir, "acqus"), $"""
                ##TITLE= Parameter file, TopSpin 4.1.4
                ##JCAMPDX= 5.0
                ##ORIGIN= Bruker BioSpin GmbH
                $$ written by the BrukerRamp test helper
                ##$PULPROG= <{pulseProgram}>
                ##$NUC1= <{nucleus}>
                ##$SOLVENT= <{solvent}>
                ##$PROBHD= <{probe}>
                ##$TE= {temperatureK.ToString("R", c)}
                ##$RG= {rg.ToString("R", c)}
                ##$NS= {ns}
                ##$PARMODE= 0
                ##$D= {Array(64, i => i == 20 ? bigDelta.ToString("R", c) : i == 16 ? d16.ToString("R", c) : "0")}
                ##$P= {Array(64, i => i == 30 ? p30Microseconds.ToString("R", c) : i == 1 ? "10" : "0")}
                ##$GPZ= {Array(32, i => i == 6 ? gradients[k].ToString("R", c) : "0")}
                ##$GPNAM= {Array(32, i => i == 6 ? $"<{shape}>" : "<sine.100>")}
                ##END=
                """);
            File.WriteAllText(Path.Combine(pdata, "procs"), $"""
                ##TITLE= Parameter file, TopSpin 4.1.4
                ##$SI= {si}
                ##$OFFSET= {offsetPpm.ToString("R", c)}
                ##$SW_p= {(sweepPpm * sf).ToString("R", c)}
                ##$SF= {sf.ToString("R", c)}
                ##$NC_proc= {ncProc}
                ##$BYTORDP= {(bigEndian ? 1 : 0)}
                ##$DTYPP= {(float64 ? 2 : 0)}
                ##END=
                """);
            File.WriteAllText(Path.Combine(pdata, "title"), title);
            var random = new Random(first + k);
            double b = bOf(gradients[k]), scale = Math.Pow(2, ncProc), step = sweepPpm * sf / sf / si;
            var decay = peaks.Select(p => complexDecay?.Invoke(b, p) ?? 0).ToArray();
            var imaginaryNoise = new Random(-(first + k));
            foreach (var (name, part) in complexDecay is null ? [("1r", 0)] : new[] { ("1r", 0), ("1i", 1) })
            {
                var bytes = new byte[si * (float64 ? 8 : 4)];
                for (int i = 0; i < si; i++)
                {
                    double x = offsetPpm - i * step - (shiftsPpm?[k] ?? 0);
                    double v = (peaks.Select((p, j) => complexDecay is null ? p.Amplitude * 1e6 * Math.Exp(-.5 * Math.Pow((x - p.Ppm) / p.Width, 2) - b * p.D * 1e-9)
                        : p.Amplitude * 1e6 * Math.Exp(-.5 * Math.Pow((x - p.Ppm) / p.Width, 2)) * (part == 0 ? decay[j].Real : decay[j].Imaginary)).Sum()
                        + noise * 1e6 * (2 * (part == 0 ? random : imaginaryNoise).NextDouble() - 1)) / scale;
                    if (float64) { if (bigEndian) BinaryPrimitives.WriteDoubleBigEndian(bytes.AsSpan(i * 8), v); else BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(i * 8), v); }
                    else if (bigEndian) BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(i * 4), (int)Math.Round(v));
                    else BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), (int)Math.Round(v));
                }
                File.WriteAllBytes(Path.Combine(pdata, name), bytes);
            }
        }
        return root;
    }

    /// <summary>A fresh empty folder under the temporary directory.</summary>
    public static string TempRoot() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelbetor-bruker-" + Guid.NewGuid().ToString("N"))).FullName;
}
