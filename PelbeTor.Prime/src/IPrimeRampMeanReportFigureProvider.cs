using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>
/// Prepares a report figure from several Prime sessions.
/// </summary>
public interface IPrimeRampMeanReportFigureProvider
{
    /// <summary>
    /// Combines all given sessions into one map preparation; progress is optional, and cancellation
    /// arrives through ct.
    /// </summary>
    Task<ReportMapPreparation> PrepareAsync(
        IReadOnlyList<PrimeSession> sessions,
        string folder,
        ReportMapOptions options,
        IProgress<string>? progress,
        CancellationToken ct);
}
