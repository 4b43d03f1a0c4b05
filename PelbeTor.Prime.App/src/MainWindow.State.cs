/*
 * Holds the fields that the main window's other partial parts share: operation flags, the open
 * batch workspace and its controls, recovery journal state, the algorithm and solver editors,
 * result and configuration-guard controls, and assistant, catalogue and hover state. The fields
 * carry no logic of their own. The other parts read and change them; for example, the recovery
 * fields decide when an autosave is kept and when work counts as unsaved.
 */
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>The window's state. Every field is assigned in the constructor before InitializeComponent.</summary>
public partial class MainWindow
{
    // Session and operation state.
    PrimeSession session;
    /// <summary>
    /// busy blocks new operations and autosaves while one runs. loading is raised while code fills
    /// controls, so their change handlers return early. Language_Changed also ignores changes until
    /// ready is set.
    /// </summary>
    bool busy, loading, ready;
    CancellationTokenSource? cancellation;
    double? selected;
    DetectedPeak[] peaks;
    string projectPath, alignmentNotice, currentMethodId, resultsRoot, assistantPreferencesOverride;
    FlowInput? physicalInput;
    readonly HttpClient http;
    AssistantSettings assistant;

    // Batch workspace.
    PrimeBatchDocument? batchDocument;
    string batchDocumentPath, batchDocumentFileSha256;
    readonly Border batchWorkspace;
    readonly TextBlock batchHeading, batchScope, batchDetailNote;
    readonly ComboBox batchResults;
    readonly Button batchPrevious, batchNext, batchManager, batchSave, batchOpen;
    PrimeBatchWindow? batchManagerWindow;

    // Recovery.
    RecoveryJournal<PrimeWorkingSnapshot>? recovery;
    readonly DispatcherTimer recoveryTimer;
    /// <summary>
    /// Serializes CaptureRecoveryAsync, so two captures never append to the journal at the same
    /// time.
    /// </summary>
    readonly SemaphoreSlim recoveryGate;
    /// <summary>
    /// recoverySavedHash is the WorkingHash taken at the last save; HasRecoveryChanges compares it
    /// with the current hash.
    /// </summary>
    string recoverySavedHash, batchDocumentRecoveryBinding, recoveryBatchNotice;
    bool recoveryDirty, recoveryApplying, recoveryClosing, recoveryClosed, recoveryRequested;
    /// <summary>
    /// ShowBatchEntry and ApplyBatchDocumentAsync increase this when they replace what the editor
    /// holds. An autosave that started under an older value is dropped.
    /// </summary>
    int recoveryRevision;

    // Algorithm and solver editors.
    readonly Button gridParametersButton, neuralReviewButton, automaticSupportPreview;
    AnalysisSettings? apiGridDraft;
    readonly PrimeAutomaticSupportChoice automaticSupportChoice;
    readonly TextBlock automaticSupportReview, automaticSupportProposal;
    readonly TrainMfV22Editor mfV22Editor;
    DosyOptions mfV22OptionSnapshot;
    string lastMfProtocolId;
    AnalysisSettings distributionSettings;
    readonly LocalSignalAnalysis localSignals;

    // Results, projection components and the configuration guard.
    readonly Button inspectProjectionComponents, openComponentAnalysis, allRampsAverage, referencePreflightButton;
    readonly TextBlock scientificRecipe, scientificChanges;
    readonly Expander scientificConfigurationPanel;
    string scientificWorkflowStatusRendered;
    PrimeMapOptions? scientificBaseline;
    /// <summary>
    /// The key of the last map seen by CapturePrincipalResult; it is empty while there is no map.
    /// </summary>
    string principalResultKey = "";

    // Assistant, catalogue and hover.
    readonly List<AssistantContext> adviceHistory;
    Popup? advicePopup;
    DateTime mutedUntil, lastPopup;
    RegionScan? catalogueScan;
    /// <summary>
    /// referenceAuditKey is the study fingerprint plus the calibration hash of the last reference
    /// scan, so the same scan is not run twice.
    /// </summary>
    string catalogueStudy, referenceAuditKey, mediumSummary, hoverKey;
    ReferenceCandidate[] referenceCandidates;
    readonly DispatcherTimer hoverTimer;
}
