using System.Windows;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

// Declarations of issue P13 (recovery, batch workspace and manager, report export, reference windows, preparation
// wizard): the shapes the first commit's code calls, with bodies that P13 writes.

namespace PelbeTor.Prime.App
{
    public partial class MainWindow
    {
        void InitializeRecovery() => throw new NotImplementedException("P13");
        Task<bool> CaptureRecoveryAsync(string reason) => throw new NotImplementedException("P13");
        void MarkRecoveryDirty() => throw new NotImplementedException("P13");
        void MarkRecoverySaved() => throw new NotImplementedException("P13");
        bool HasRecoveryChanges => throw new NotImplementedException("P13");
        bool HasSavedBatchRecoveryReference => throw new NotImplementedException("P13");
        string RecoveryRoot => throw new NotImplementedException("P13");
        Dictionary<string, string> CaptureWorkingEditor() => throw new NotImplementedException("P13");
        static string BatchRecoveryBinding(PrimeBatchDocument document) => throw new NotImplementedException("P13");
        void RememberBatchRecoveryBinding(PrimeBatchDocument? document) => throw new NotImplementedException("P13");

        void InitializeBatchWorkspace() => throw new NotImplementedException("P13");
        void RefreshBatchWorkspace() => throw new NotImplementedException("P13");
        void DetachBatchWorkspace() => throw new NotImplementedException("P13");
        Task ApplyBatchDocumentAsync(PrimeBatchDocument document, string fullPath, CancellationToken ct) => throw new NotImplementedException("P13");
        Task<bool> SaveBatchWithDialogAsync() => throw new NotImplementedException("P13");
        void Batch_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("P13");

        Task ExportSameRevisionReportsAsync() => throw new NotImplementedException("P13");
        Task PrepareAsync(int step) => throw new NotImplementedException("P13");

        /// <summary>An item of the history picker: a revision of this session or a snapshot left by an earlier one.</summary>
        sealed record RecoveryChoice(string Label, RecoveryJournalEntry? Entry, RecoveryCandidate<PrimeWorkingSnapshot>? Candidate);
    }

    /// <summary>The working state kept by the recovery journal.</summary>
    internal sealed class PrimeWorkingSnapshot
    {
        public PrimeSession Session { get; set; } = null!;
        public Dictionary<string, string>? Editor { get; set; }
        public double? SelectedPpm { get; set; }
        public BatchRecoveryReference? BatchRecovery { get; set; }
        public string? BatchUnavailableReason { get; set; }
    }

    /// <summary>The saved batch file a snapshot belongs to: path, file SHA-256, scope binding, document id ("N") and selected entry.</summary>
    internal sealed class BatchRecoveryReference
    {
        public string Path { get; set; } = "";
        public string? Sha256 { get; set; }
        public string? DocumentBinding { get; set; }
        public string? DocumentId { get; set; }
        public string? SelectedEntryId { get; set; }
    }

    /// <summary>A restore verified in full and published in one step.</summary>
    internal sealed record PreparedRecovery(PrimeSession Session, Dictionary<string, string> Editor, double? SelectedPpm, PrimeBatchDocument? Batch,
        string BatchPath, string BatchSha256, string? BatchUnavailableReason);

    internal sealed class PrimeBatchWindow : Window
    {
        public PrimeBatchWindow() => throw new NotImplementedException("P13");
        public bool IsBusy => throw new NotImplementedException("P13");
        public void CancelOperation() => throw new NotImplementedException("P13");
    }

    internal sealed class ReferencePreflightWindow : Window
    {
        public ReferencePreflightWindow(Window owner, PrimeReferencePreflightReport report) => throw new NotImplementedException("P13");
        public PrimeReferencePreflightAction ActionChoice => throw new NotImplementedException("P13");
        public string Reason => throw new NotImplementedException("P13");
        public bool Acknowledged => throw new NotImplementedException("P13");
    }

    internal sealed class PreparationWindow : Window
    {
        public PreparationWindow(Window owner, PrimeStudy study, PrimeMapOptions options, InstrumentSettings instrument, int step) => throw new NotImplementedException("P13");
        public PrimeMapOptions? Result => throw new NotImplementedException("P13");
    }

    internal sealed class ReferenceEditorWindow : Window
    {
        public ReferenceEditorWindow(Window owner, PrimeStudy study, CalibrationSettings calibration, ReferenceRegion region) => throw new NotImplementedException("P13");
        public ReferenceRegion? Result => throw new NotImplementedException("P13");
    }

    internal static class PrimeReferenceTransferWorkflow
    {
        public static Task<CalibrationSettings?> PrepareCurrentAsync(Window owner, PrimeStudy study, CalibrationSettings calibration, CancellationToken ct,
            ReferenceFactorTransferSource[]? suggested) => throw new NotImplementedException("P13");
    }
}

namespace PelbeTor.DesktopUi
{
    /// <summary>One revision in a recovery journal.</summary>
    public sealed class RecoveryJournalEntry
    {
        public string Id { get; set; } = "";
        public DateTimeOffset CreatedUtc { get; set; }
        public string Reason { get; set; } = "";
    }

    /// <summary>The latest state left by an earlier session of the same application.</summary>
    public sealed record RecoveryCandidate<T>(RecoveryJournalEntry Entry, T State);

    /// <summary>Per-application journal of working snapshots with an undo/redo pointer.</summary>
    public sealed class RecoveryJournal<T>
    {
        public static IEnumerable<RecoveryCandidate<T>> FindRecent(string root, string application, System.Text.Json.JsonSerializerOptions options) => throw new NotImplementedException("P13");
        public IReadOnlyList<RecoveryJournalEntry> Entries => throw new NotImplementedException("P13");
        public RecoveryJournalEntry? UndoTarget => throw new NotImplementedException("P13");
        public RecoveryJournalEntry? RedoTarget => throw new NotImplementedException("P13");
        public T Read(string id) => throw new NotImplementedException("P13");
        public Task SelectAsync(string id) => throw new NotImplementedException("P13");
        public Task CloseAsync() => throw new NotImplementedException("P13");
    }
}
