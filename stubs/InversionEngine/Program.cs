// Stand-in for an outside DOSY inversion engine (the local executable ExternalRunner.RunAsync starts,
// or the service ExternalRunner.RemoteAsync posts to), which this machine cannot have. It does a real
// non-negative inversion of the request it is given: for every ppm column, Lawson–Hanson NNLS of the
// signals against the kernel exp(−b·D) on the request's own D axis.
// File tool:  InversionEngine <request.json> <response.json>
// Loopback:   InversionEngine --serve [--port N]   (POST the request JSON to /, the response JSON comes back)
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace InversionEngine;

public sealed record Request(string Schema, string Id, string BUnits, string DUnits, double[] B, double[] D, double[] Ppm, double[][] Signals);
public sealed record Response(string Schema, string RequestId, string DUnits, double[] D, double[][] WeightsByPpm, string AlgorithmVersion, bool Converged);

public static class Engine
{
    public const string Version = "stand-in-nnls-lawson-hanson/1";

    public static async Task<int> Main(string[] args)
    {
        if (args.Length >= 1 && args[0] == "--serve")
        {
            await using var app = await StartAsync(args.Length == 3 && args[1] == "--port" ? int.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 0);
            Console.WriteLine(Endpoint(app)); await app.WaitForShutdownAsync(); return 0;
        }
        if (args.Length != 2) { Console.Error.WriteLine("usage: InversionEngine <request.json> <response.json> | --serve [--port N]"); return 2; }
        try
        {
            var request = JsonSerializer.Deserialize<Request>(await File.ReadAllTextAsync(args[0])) ?? throw new InvalidDataException("empty request");
            await File.WriteAllTextAsync(args[1], JsonSerializer.Serialize(Solve(request)));
            return 0;
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or IOException) { Console.Error.WriteLine(e.Message); return 1; }
    }

    public static async Task<WebApplication> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapPost("/", async (HttpRequest http) =>
        {
            try { return Results.Text(JsonSerializer.Serialize(Solve(await JsonSerializer.DeserializeAsync<Request>(http.Body) ?? throw new InvalidDataException("empty request"))), "application/json"); }
            catch (Exception e) when (e is InvalidDataException or JsonException) { return Results.BadRequest(e.Message); }
        });
        await app.StartAsync();
        return app;
    }

    public static string Endpoint(WebApplication app) => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";

    public static Response Solve(Request r)
    {
        if (r.Schema != "pelbetor.prime.inversion-request.v1" || r.BUnits != "s/m2" || r.DUnits != "m2/s" || r.B is null || r.D is null || r.Ppm is null || r.Signals is null
            || r.D.Length == 0 || r.Signals.Length != r.B.Length || r.Signals.Any(s => s is null || s.Length != r.Ppm.Length))
            throw new InvalidDataException("request does not follow pelbetor.prime.inversion-request.v1");
        var kernel = r.B.Select(b => r.D.Select(d => Math.Exp(-b * d)).ToArray()).ToArray();
        bool converged = true; var weights = new double[r.Ppm.Length][];
        for (int j = 0; j < r.Ppm.Length; j++)
        {
            (weights[j], bool ok) = Nnls(kernel, r.Signals.Select(s => s[j]).ToArray());
            converged &= ok;
        }
        return new("pelbetor.prime.inversion-response.v1", r.Id, "m2/s", r.D, weights, Version, converged);
    }

    /// <summary>Lawson–Hanson active-set NNLS: min ‖A·x − b‖ with x ≥ 0 (Lawson and Hanson, Solving Least Squares Problems, 1974, ch. 23).</summary>
    public static (double[] X, bool Converged) Nnls(double[][] a, double[] b)
    {
        int m = a.Length, n = a[0].Length; var x = new double[n]; var passive = new bool[n];
        double tolerance = 1e-12 * Math.Sqrt(a.Sum(row => row.Sum(v => v * v)) * b.Sum(v => v * v));
        for (int outer = 0; outer < 3 * n; outer++)
        {
            var residual = Enumerable.Range(0, m).Select(i => b[i] - Dot(a[i], x)).ToArray();
            int t = -1; double best = tolerance;
            for (int k = 0; k < n; k++) { double w = Enumerable.Range(0, m).Sum(i => a[i][k] * residual[i]); if (!passive[k] && w > best) (t, best) = (k, w); }
            if (t < 0) return (x, true);
            passive[t] = true;
            while (passive.Any(p => p))
            {
                int[] set = [.. Enumerable.Range(0, n).Where(k => passive[k])];
                double[] z = LeastSquares(a, b, set);
                if (z.All(v => v > 0)) { for (int q = 0; q < set.Length; q++) x[set[q]] = z[q]; break; }
                // Step back to the first passive coefficient that would turn negative, and free it.
                double alpha = 1; int drop = -1;
                for (int q = 0; q < set.Length; q++) if (z[q] <= 0) { double den = x[set[q]] - z[q], s = den > 0 ? x[set[q]] / den : 0; if (s <= alpha) (alpha, drop) = (s, q); }
                for (int q = 0; q < set.Length; q++) x[set[q]] += alpha * (z[q] - x[set[q]]);
                x[set[drop]] = 0;
                for (int q = 0; q < set.Length; q++) if (x[set[q]] <= 0) { x[set[q]] = 0; passive[set[q]] = false; }
            }
        }
        return (x, false);
    }

    static double Dot(double[] u, double[] v) { double s = 0; for (int i = 0; i < u.Length; i++) s += u[i] * v[i]; return s; }

    /// <summary>Least squares on the chosen columns through the normal equations, Gaussian elimination with partial pivoting.</summary>
    static double[] LeastSquares(double[][] a, double[] b, int[] set)
    {
        int p = set.Length; var g = new double[p, p + 1];
        for (int r = 0; r < p; r++)
        {
            for (int c = 0; c < p; c++) g[r, c] = a.Sum(row => row[set[r]] * row[set[c]]);
            g[r, p] = Enumerable.Range(0, a.Length).Sum(i => a[i][set[r]] * b[i]);
        }
        for (int c = 0; c < p; c++)
        {
            int pivot = Enumerable.Range(c, p - c).MaxBy(r => Math.Abs(g[r, c]));
            if (Math.Abs(g[pivot, c]) < 1e-300) return new double[p];
            for (int k = 0; k <= p; k++) (g[c, k], g[pivot, k]) = (g[pivot, k], g[c, k]);
            for (int r = c + 1; r < p; r++) { double f = g[r, c] / g[c, c]; for (int k = c; k <= p; k++) g[r, k] -= f * g[c, k]; }
        }
        var z = new double[p];
        for (int r = p - 1; r >= 0; r--) { double s = g[r, p]; for (int k = r + 1; k < p; k++) s -= g[r, k] * z[k]; z[r] = s / g[r, r]; }
        return z;
    }
}
