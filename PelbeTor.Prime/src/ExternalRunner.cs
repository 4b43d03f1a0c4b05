/*
 * Sends a validated diffusion-inversion job to an outside solver, either a local executable or an
 * HTTP endpoint, and accepts the answer only after checking it against the same request. The local
 * path writes the request as JSON into a fresh job folder and runs the approved, hash-checked
 * executable with placeholders replaced by file paths. It then waits under a timeout and reads and
 * validates the response before recording provenance. The remote path posts the request and
 * validates the returned body the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.Core;

namespace PelbeTor.Prime;
/// <summary>
/// Settings for a local solver executable, which runs only when approved, given a fully qualified
/// path and matching ExpectedSha256 without regard to case.
/// </summary>
public sealed class ExternalAlgorithm
{
    public string Name { get; set; } = "Motor externo";
    public string Executable { get; set; } = "";
    public string[] Arguments { get; set; } = Array.Empty<string>();
    public string ExpectedSha256 { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 300;
    public bool ExecutionApproved { get; set; }
}
/// <summary>
/// Solver input, with B in s/m2, a D grid in m2/s, a ppm axis, and one signal row per B value
/// holding one value per ppm point.
/// </summary>
public sealed class InversionRequest
{
    public string Schema { get; set; } = "pelbetor.prime.inversion-request.v1";
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string BUnits { get; set; } = "s/m2";
    public string DUnits { get; set; } = "m2/s";
    public double[] B { get; set; } = Array.Empty<double>();
    public double[] D { get; set; } = Array.Empty<double>();
    public double[] Ppm { get; set; } = Array.Empty<double>();
    public double[][] Signals { get; set; } = Array.Empty<double[]>();

    /// <summary>Impide que motores ajenos reciban ejes incompletos, unidades ambiguas o valores no finitos.</summary>
    public void Validate()
    {
        // Requires at least three distinct non-negative B values, at least two positive D values
        // in strictly increasing order, at least one ppm point, a Signals matrix of B.Length rows
        // by Ppm.Length columns, and all values finite. For example, B of length 3 and Ppm of
        // length 5 need three rows of five values.
        if (Schema!="pelbetor.prime.inversion-request.v1"
            || BUnits!="s/m2"
            || DUnits!="m2/s"
            || B.Length<3
            || B.Distinct().Count()<3
            || D.Length<2
            || Ppm.Length<1
            || Signals.Length!=B.Length
            || Signals.Any(r=>r.Length!=Ppm.Length)
            || B.Any(v=>!double.IsFinite(v)||v<0)
            || D.Any(v=>!double.IsFinite(v)||v<=0)
            || D.Zip(D.Skip(1)).Any(p=>p.First>=p.Second)
            || Ppm.Any(v=>!double.IsFinite(v))
            || Signals.SelectMany(r=>r).Any(v=>!double.IsFinite(v)))
        {
            throw new InvalidDataException("Petición externa inválida: unidades SI, dimensiones y valores finitos obligatorios.");
        }
    }
}
public sealed class InversionResponse
{
    public string Schema { get; set; } = "pelbetor.prime.inversion-response.v1";
    public string RequestId { get; set; } = "";
    public string DUnits { get; set; } = "m2/s";
    public double[] D { get; set; } = Array.Empty<double>();
    public double[][] WeightsByPpm { get; set; } = Array.Empty<double[]>();
    public string AlgorithmVersion { get; set; } = "";
    public bool Converged { get; set; }
    /// <summary>
    /// The response must echo the request Id and its exact D grid, give one row per ppm point with
    /// one finite non-negative weight per D value, and name a version.
    /// </summary>
    public void Validate(InversionRequest request)
    {
        request.Validate();
        if (Schema!="pelbetor.prime.inversion-response.v1"
            || RequestId!=request.Id
            || DUnits!="m2/s"
            || !D.SequenceEqual(request.D)
            || WeightsByPpm.Length!=request.Ppm.Length
            || WeightsByPpm.Any(r=>r.Length!=D.Length||r.Any(v=>!double.IsFinite(v)||v<0))
            || string.IsNullOrWhiteSpace(AlgorithmVersion))
        {
            throw new InvalidDataException("Respuesta externa incompatible, no finita, con ejes distintos o sin versión. No se aplicará.");
        }
    }
}
public static class ExternalRunner
{
    public static async Task<InversionResponse> RunAsync(ExternalAlgorithm config, InversionRequest request, string jobsRoot, IProgress<string>? progress, CancellationToken ct)
    {
        request.Validate();
        // The hash is recomputed from the file on disk on every call, before anything is written
        // or started.
        if(!config.ExecutionApproved || !Path.IsPathFullyQualified(config.Executable) || !File.Exists(config.Executable) || config.TimeoutSeconds is < 1 or > 3600 || !string.Equals(TraceabilityService.ComputeFileSha256(config.Executable),config.ExpectedSha256,StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Motor externo: autorice explícitamente su ejecutable local y verifique SHA-256. No se ejecutan comandos de shell.");
        }
        // A GUID-named folder per call keeps concurrent jobs from sharing request or response
        // files.
        var dir=Path.Combine(jobsRoot,"external_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);
        var req=Path.Combine(dir,"request.json");var res=Path.Combine(dir,"response.json");await PrimeJson.SaveAsync(req,request,ct);
        var psi=new ProcessStartInfo(config.Executable){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=dir,RedirectStandardOutput=true,RedirectStandardError=true};
        // ArgumentList passes each entry as one argument without a shell, with {input} and
        // {output} replaced by the full file paths.
        foreach(var a in config.Arguments)psi.ArgumentList.Add(a.Replace("{input}",req).Replace("{output}",res));
        if(!config.Arguments.Any(a=>a.Contains("{input}"))||!config.Arguments.Any(a=>a.Contains("{output}")))throw new ArgumentException("Argumentos deben incluir {input} y {output}.");
        // The linked source cancels the wait on either caller cancellation or the elapsed
        // TimeoutSeconds.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(config.TimeoutSeconds));using var p=new Process{StartInfo=psi};p.Start();
        // Both streams are drained concurrently and discarded, so the child cannot block on a full
        // pipe.
        var stdout=ReadAsync(p.StandardOutput);
        var stderr=ReadAsync(p.StandardError);
        Exception? failure=null; try { await p.WaitForExitAsync(timeout.Token); await Task.WhenAll(stdout,stderr); }
        catch(Exception ex){ failure=ex; if(!p.HasExited){p.Kill(true);await p.WaitForExitAsync(CancellationToken.None);} try{await Task.WhenAll(stdout,stderr);}catch{} }
        if(failure!=null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        if(p.ExitCode!=0)throw new InvalidOperationException($"El motor terminó con código {p.ExitCode}. Carpeta de petición: {dir}");
        // A missing response, or one larger than 256 MiB, is refused before parsing.
        if(!File.Exists(res)||new FileInfo(res).Length>256L*1024*1024)throw new InvalidDataException("Respuesta ausente o demasiado grande.");
        // provenance.json is written only after validation and links the expected hash and request
        // id to the reported version and to hashes of the exact request and response files.
        var response=await PrimeJson.ReadAsync<InversionResponse>(res,ct);response.Validate(request);await PrimeJson.SaveAsync(Path.Combine(dir,"provenance.json"),new{Algorithm=config.Name,Hash=config.ExpectedSha256,request.Id,response.AlgorithmVersion,response.Converged,Sha256_Request=TraceabilityService.ComputeFileSha256(req),Sha256_Response=TraceabilityService.ComputeFileSha256(res)},ct);progress?.Report("Respuesta externa verificada; no equivale a validación científica.");return response;

        async Task ReadAsync(StreamReader reader){var b=new char[4096];while(await reader.ReadAsync(b,timeout.Token)>0){}}
    }
    public static async Task<InversionResponse> RemoteAsync(HttpClient client,Uri endpoint,InversionRequest request,bool dataTransferApproved,CancellationToken ct)
    {
        request.Validate();
        // Plain HTTP is accepted only for loopback hosts, and URLs carrying user info are refused.
        if(!dataTransferApproved || (endpoint.Scheme!="https" && (endpoint.Scheme!="http"||!endpoint.IsLoopback)) || !string.IsNullOrEmpty(endpoint.UserInfo))throw new InvalidOperationException("Autorice la transferencia a una URL HTTPS concreta, sin credenciales en la URL (HTTP sólo para loopback).");
        using var m=new HttpRequestMessage(HttpMethod.Post,endpoint){Content=JsonContent.Create(request,options:PrimeJson.Options)};
        // A non-success status throws, and the body is buffered under a 256 MiB cap before
        // parsing.
        using var response=await client.SendAsync(m,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();await response.Content.LoadIntoBufferAsync(256L*1024*1024,ct);
        var result=await response.Content.ReadFromJsonAsync<InversionResponse>(PrimeJson.Options,ct)??throw new InvalidDataException("Respuesta vacía.");result.Validate(request);return result;
    }
}
