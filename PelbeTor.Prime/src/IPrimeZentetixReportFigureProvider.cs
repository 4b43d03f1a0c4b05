/*
 * Declares an asynchronous contract that prepares report output from a single Prime session.
 */
namespace PelbeTor.Prime;

public interface IPrimeZentetixReportFigureProvider
{
    /// <summary>
    /// Takes one session, unlike the ramp-mean provider, which accepts a list.
    /// </summary>
    Task<PrimeZentetixReportPreparation> PrepareAsync(
        PrimeSession session,
        string folder,
        IProgress<string>? progress,
        CancellationToken ct);
}
