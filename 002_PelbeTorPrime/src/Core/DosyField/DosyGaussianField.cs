using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Descriptive 2-D Gaussian field over (ppm, log10 axis), bound to the map and axis it was fitted on.</summary>
public sealed class DosyGaussianField
{
    public DosyFieldOptions Options { get; set; } = new();
    public string MassModel { get; set; } = "";
    /// <summary>Fingerprint(raw, axis) of the input the field was fitted on.</summary>
    public string InputSha256 { get; set; } = "";
    public double RelativeError { get; set; }
    public DosyFieldComponent[] Components { get; set; } = [];

    /// <summary>SHA-256 of the map geometry, weights, exclusions and axis (uppercase hex).</summary>
    public static string Fingerprint(DosyMapResult raw, double[] axis)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var v in new[] { raw.Ppm, raw.WidthPpm, raw.MeasuredD, raw.Weights, axis })
        { hash.AppendData(BitConverter.GetBytes(v.Length)); hash.AppendData(MemoryMarshal.AsBytes(v.AsSpan())); }
        hash.AppendData(BitConverter.GetBytes(raw.Excluded.Length));
        hash.AppendData(raw.Excluded.Select(x => x ? (byte)1 : (byte)0).ToArray());
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Bin widths in log10 decades: edges at the log midpoints, outer edges half a step out; 0 for a non-finite or non-positive bin.</summary>
    public static double[] LogWidths(double[] axis)
    {
        double[] l = Array.ConvertAll(axis, q => double.IsFinite(q) && q > 0 ? Math.Log10(q) : double.NaN);
        var widths = new double[l.Length];
        for (int i = 0; i < l.Length; i++)
        {
            bool left = i > 0 && double.IsFinite(l[i - 1]), right = i + 1 < l.Length && double.IsFinite(l[i + 1]);
            double w = left && right ? (l[i + 1] - l[i - 1]) / 2 : left ? l[i] - l[i - 1] : right ? l[i + 1] - l[i] : double.NaN;
            widths[i] = double.IsFinite(l[i]) && double.IsFinite(w) ? Math.Abs(w) : 0;
        }
        return widths;
    }

    /// <summary>True when the screening excluded this spectral row from the map.</summary>
    public static bool Excluded(DosyMapResult raw, int row) => row < raw.Excluded.Length && raw.Excluded[row];

    public bool Matches(DosyMapResult raw, double[] axis, string massModel, DosyFieldOptions options) =>
        MassModel == massModel && InputSha256 == Fingerprint(raw, axis) && PrimeJson.Hash(Options) == PrimeJson.Hash(options);

    public void Validate()
    {
        static bool Finite(params double[] v) => v.All(double.IsFinite);
        if (Options is null || string.IsNullOrWhiteSpace(MassModel) || InputSha256?.Length != 64 || !InputSha256.All(Uri.IsHexDigit)
            || !double.IsFinite(RelativeError) || RelativeError < 0 || Components is null || Components.Length > Math.Max(1, Options.MaximumComponents))
            throw new InvalidDataException("Campo gaussiano 2D incompleto o fuera de sus opciones.");
        Options.Validate();
        foreach (var c in Components)
            if (c is null || !Finite(c.Amplitude, c.Ppm, c.SigmaPpm, c.MinimumPpm, c.MaximumPpm, c.LogCenter, c.SigmaLog) || c.Amplitude < 0
                || c.SigmaPpm <= 0 || c.SigmaLog <= 0 || c.MinimumPpm >= c.MaximumPpm || c.Ppm < c.MinimumPpm || c.Ppm > c.MaximumPpm
                || Options.MaximumSigmaPpm > 0 && c.SigmaPpm > Options.MaximumSigmaPpm || Options.MaximumSigmaLog10 > 0 && c.SigmaLog > Options.MaximumSigmaLog10)
                throw new InvalidDataException("Componente del campo gaussiano 2D no válido.");
    }

    public Task ExportAsync(DosyMapResult raw, string folder, AnalysisSettings settings, bool recalibrate, bool writeComponentCsvs, CancellationToken ct = default) =>
        throw new NotImplementedException("P6");
}

/// <summary>One separable atom: Amplitude · G(ppm; Ppm, SigmaPpm) on [MinimumPpm, MaximumPpm] · G(log10 q; LogCenter, SigmaLog).</summary>
public sealed class DosyFieldComponent
{
    public double Amplitude { get; set; }
    public double Ppm { get; set; }
    public double SigmaPpm { get; set; }
    public double MinimumPpm { get; set; }
    public double MaximumPpm { get; set; }
    public double LogCenter { get; set; }
    public double SigmaLog { get; set; }
}

/// <summary>Fits the descriptive 2-D Gaussian dictionary of a map (protocol and atom cap from DosyFieldOptions).</summary>
public static class DosyFieldFitter
{
    public static DosyGaussianField Fit(DosyMapResult raw, double[] axis, string massModel, DosyFieldOptions options,
        IProgress<string>? progress, CancellationToken ct) => throw new NotImplementedException("P6");
}

/// <summary>What the map shows: density per log10 coordinate, ppm-major (Density[ppm * axis.Length + column]), and its ppm-integrated projection.</summary>
public sealed class DosyFieldDisplay
{
    private readonly string representation;
    private readonly DosyGaussianField? field;
    public double[] Density { get; }
    public double Maximum { get; }
    /// <summary>Active density per log10 coordinate integrated over ppm (excluded rows skipped), one value per axis bin.</summary>
    public double[] Projection { get; }

    public DosyFieldDisplay(DosyMapResult raw, double[] axis, DosyGaussianField? field, string representation)
    {
        this.representation = representation; this.field = field;
        if (representation == "model") throw new NotImplementedException("P6");
        if (representation != "original") throw new ArgumentException("Representación del mapa desconocida.", nameof(representation));
        int n = axis.Length, rows = raw.Ppm.Length;
        if (raw.Weights.Length != rows * n || raw.WidthPpm.Length != rows)
            throw new InvalidDataException("La geometría del mapa no coincide con su eje.");
        double[] widths = DosyGaussianField.LogWidths(axis);
        Density = new double[rows * n]; Projection = new double[n];
        for (int row = 0; row < rows; row++)
            if (!DosyGaussianField.Excluded(raw, row))
                for (int col = 0; col < n; col++)
                    if (widths[col] > 0)
                    { double d = raw.Weights[row * n + col] / widths[col]; Density[row * n + col] = d; Projection[col] += d * raw.WidthPpm[row]; }
        Maximum = Density.Length == 0 ? 0 : Density.Max();
    }

    public string Summary(string lang)
    {
        bool es = lang == "es"; var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        return representation == "model" && field is not null
            ? string.Format(culture, es ? "Vista modelada: {0} átomos gaussianos 2D descriptivos + señal conservada; error relativo {1:P2}. Los átomos no son especies."
                : "Model view: {0} descriptive 2D Gaussian atoms + preserved signal; relative error {1:P2}. Atoms are not species.", field.Components.Length, field.RelativeError)
            : string.Format(culture, es ? "Vista original: densidad por década del eje; máximo {0:G4}." : "Original view: density per axis decade; maximum {0:G4}.", Maximum);
    }
}

/// <summary>Where a reference's measured D falls on a map axis (log-log interpolation over the measured-D grid).</summary>
public static class DosyReferenceCoordinate
{
    public static bool TryGet(double[] measuredD, double referenceD, double[] axis, out double coordinate)
    {
        coordinate = double.NaN;
        if (!double.IsFinite(referenceD) || referenceD <= 0 || measuredD.Length < 2 || axis.Length != measuredD.Length) return false;
        for (int i = 0; i + 1 < measuredD.Length; i++)
        {
            double d0 = measuredD[i], d1 = measuredD[i + 1], a0 = axis[i], a1 = axis[i + 1];
            if (!(d0 > 0 && d1 > d0 && referenceD >= d0 && referenceD <= d1)) continue;
            if (!(double.IsFinite(a0) && a0 > 0 && double.IsFinite(a1) && a1 > 0)) return false;
            double t = Math.Log(referenceD / d0) / Math.Log(d1 / d0);
            coordinate = Math.Exp(Math.Log(a0) + t * Math.Log(a1 / a0));
            return double.IsFinite(coordinate);
        }
        return false;
    }
}
