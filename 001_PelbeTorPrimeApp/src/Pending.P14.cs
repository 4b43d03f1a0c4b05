using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.SharedUI;

// Declarations of issue P14 (analysis windows, solver editors, assistant, Beatrix station, probe library): the shapes
// the first commit's code calls, with bodies that P14 writes.

namespace PelbeTor.Prime.App
{
    public partial class MainWindow
    {
        void InitializeVisualThreshold() => throw new NotImplementedException("P14");
        void InitializeDiffusionAlgorithms() => throw new NotImplementedException("P14");
        void InitializeMfProtocols() => throw new NotImplementedException("P14");
        void InitializeAutomaticSupport() => throw new NotImplementedException("P14");
        void InitializeFamilyMapCalibration() => throw new NotImplementedException("P14");
        void InitializeRampMapAverage() => throw new NotImplementedException("P14");
        void InitializeResultScope() => throw new NotImplementedException("P14");
        void InitializeBruker2rr() => throw new NotImplementedException("P14");
        void LoadPreferences() => throw new NotImplementedException("P14");
        void InitializeAssistant() => throw new NotImplementedException("P14");
        void RefreshAdvice() => throw new NotImplementedException("P14");
        void MaybeSuggest() => throw new NotImplementedException("P14");

        void HoverPeakCard(PlotPeakTarget? target) => throw new NotImplementedException("P14");
        void ClosePeakCard() => throw new NotImplementedException("P14");
        void OpenPeakAnalysis(SelectedMaximum maximum) => throw new NotImplementedException("P14");
        void OpenMapLocalSignal(int column) => throw new NotImplementedException("P14");
        void Alignment_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("P14");
        void Spectra_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("P14");
        void LocalSignal_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("P14");
        void Help_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("P14");
        Task EnsureAlignmentAuditAsync(CancellationToken ct, IProgress<string> progress, bool force) => throw new NotImplementedException("P14");

        string aun() => throw new NotImplementedException("P14");
        SpectrumData? auo() => throw new NotImplementedException("P14");
        BeatrixStationDraftPlan CreatePlan(bool review, string? request, CancellationToken ct) => throw new NotImplementedException("P14");
        void ApplyAllowedBeatrixEffects(IEnumerable<string> modules) => throw new NotImplementedException("P14");
        IReadOnlyCollection<string> UndoStack => throw new NotImplementedException("P14");
        IReadOnlyCollection<string> RedoStack => throw new NotImplementedException("P14");
    }

    internal sealed class ScreeningFailureWindow : Window
    {
        public ScreeningFailureWindow(Window owner, MapScreeningFailure failure) => throw new NotImplementedException("P14");
        public string RequestedAction => throw new NotImplementedException("P14");
        public double? SelectedPpm => throw new NotImplementedException("P14");
    }

    /// <summary>Selector of the automatic D support.</summary>
    internal sealed class PrimeAutomaticSupportChoice
    {
        public void Restore(AdaptiveDiffusionSupportOptions? options) => throw new NotImplementedException("P14");
        public AdaptiveDiffusionSupportOptions? Read(AdaptiveDiffusionSupportOptions? current) => throw new NotImplementedException("P14");
    }

    /// <summary>Routed-result members the Beatrix host reads; P14 gives them to BeatrixPrimeStationOrchestrator and its plan in 002.</summary>
    internal static class BeatrixRoutingPending
    {
        extension(BeatrixPrimeStationOrchestrator orchestrator)
        {
            public Task<BeatrixPrimeStationPlan> RouteAsync(string request, AcquisitionRow[]? rows, DirectoryInfo folder, IProgress<string> progress, CancellationToken ct) => throw new NotImplementedException("P14");
        }

        extension(BeatrixPrimeStationPlan plan)
        {
            public BeatrixRouteApproval Approval => throw new NotImplementedException("P14");
            public BeatrixRouteContext? Context => throw new NotImplementedException("P14");
            public object? Embedding => throw new NotImplementedException("P14");
            public object? StationPacket => throw new NotImplementedException("P14");
            public IReadOnlyList<string> NextModules => throw new NotImplementedException("P14");
        }
    }

    internal sealed record BeatrixRouteApproval(bool AdvisoryComplete, string TargetVersion, string Reason);
    internal sealed record BeatrixRouteContext(string Sha256);
}

namespace PelbeTor.DesktopUi
{
    /// <summary>Editor of the signed TRAIn-MF v2.2 protocol.</summary>
    public sealed class TrainMfV22Editor : StackPanel
    {
        public void RestoreDraft(Dictionary<string, string> draft) => throw new NotImplementedException("P14");
        public Dictionary<string, string> CaptureDraft() => throw new NotImplementedException("P14");
        public void Restore(DosyOptions solver) => throw new NotImplementedException("P14");
        public void Apply(DosyOptions solver) => throw new NotImplementedException("P14");
    }

    public sealed class ProbeLibraryRuntime
    {
        public static ProbeLibraryRuntime Shared { get; } = new();
        public Task AutoSynchronizeAsync() => throw new NotImplementedException("P14");
    }

    public sealed class HelpWindow : Window
    {
        public HelpWindow() => throw new NotImplementedException("P14");
    }
}

namespace PelbeTor.SharedUI
{
    public sealed record BeatrixStationScientificContext(string Title, Dictionary<string, string> Facts);
    public sealed record BeatrixStationUiPlan(string Request, string Protocol, string Manifest, bool CoreSolverBacked);
    public sealed record BeatrixStationDraftPlan(BeatrixStationDraft Draft, BeatrixStationAnalysis Analysis);
    public sealed record BeatrixStationDraft(string Manifest);
    public sealed record BeatrixStationAnalysis(bool CoreSolverBacked);

    public sealed class BeatrixStationUiHost
    {
        public Func<bool> IsBusy { get; init; } = null!;
        public Func<BeatrixStationScientificContext> ScientificContext { get; init; } = null!;
        public Func<string> ContextSha256 { get; init; } = null!;
        public Func<SpectrumData?> Spectrum { get; init; } = null!;
        public Func<string, CancellationToken, Task<BeatrixStationUiPlan>> PrepareAsync { get; init; } = null!;
        public Func<BeatrixStationUiPlan, IProgress<string>, CancellationToken, Task<string>> ExecuteAsync { get; init; } = null!;
    }

    public sealed class BeatrixStationWindow : Window
    {
        public BeatrixStationWindow(Window owner, BeatrixStationUiHost host, string language) => throw new NotImplementedException("P14");
    }

    public enum InterpretationAlgorithm { Prime }

    public static class InterpretationContextCache
    {
        public static bool TryGet(object? context, InterpretationAlgorithm algorithm, out object? value) => throw new NotImplementedException("P14");
        public static void Store(object? context, InterpretationAlgorithm algorithm) => throw new NotImplementedException("P14");
    }
}

namespace PelbeTor.Core
{
    /// <summary>Local-signal analyses of the session (local TRAIn and comparisons).</summary>
    public sealed class LocalSignalAnalysis;
}
