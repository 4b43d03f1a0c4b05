/*
 * Handles the main window's user actions: picking a signal, moving solver settings between the
 * panel and the session, starting map calculations, peak fits and convection diagnoses, and
 * rebuilding the displayed field. Settings go from the controls through ReadOptions into a copy of
 * session.Options, pass the review dialogs, and are committed to the session only after the
 * background work inside Work finishes. SyncOptionControls does the reverse and writes
 * session.Options back into the controls. The ready, loading and busy flags are shared across
 * handlers; loading is set around programmatic control changes so that the change handlers return
 * early instead of starting another rebuild.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    /// <summary>
    /// Stores the chosen shift in both the window field and the plot. PeakFit_Click,
    /// Convection_Click and AddReference_Click read `selected` later, so a signal must be picked
    /// here before they can run.
    /// </summary>
    private void SelectPpm(double ppm)
    {
        selected = ppm;
        Plot.Selection = ppm;
        Plot.InvalidateVisual();
        SelectedLabel.Text = $"δ {ppm:F4} ppm";
        RefreshAdvice();
        MaybeSuggest();
    }
    /// <summary>
    /// Builds options from a clone of session.Options, so fields with no control on the panel carry
    /// over and the session is not touched until a caller commits. selectedMethod, when given,
    /// replaces the combo box tag; validate false returns an unchecked draft.
    /// </summary>
    private PrimeMapOptions ReadOptions(bool validate = true, string? selectedMethod = null)
    {
        var options = PrimeJson.Clone(session.Options);
        string selectedAlgorithm = selectedMethod ?? ((ComboBoxItem)Method.SelectedItem).Tag.ToString()!;
        options.UseDiffusionInversionLibrary = selectedAlgorithm == "api";
        var solver = options.Solver = ApplyGridSelection(options.Solver, selectedAlgorithm);
        if (selectedAlgorithm is "train-per-bin" or "grid:train")
            solver.TrainProtocol = "shared-signed-maxabs-v1";
        // Dialogs.Number and int.Parse throw on text they cannot parse; Calculate_Click and
        // PeakFit_Click catch the exception and show its message in Status.
        solver.MinimumD = Dialogs.Number(DMin.Text); solver.MaximumD = Dialogs.Number(DMax.Text);
        solver.MinimumPpm = Dialogs.Number(PpmMin.Text); solver.MaximumPpm = Dialogs.Number(PpmMax.Text);
        // When checked, an existing policy is kept and a default one is created only if none
        // exists; when unchecked, the policy is cleared.
        solver.SupportPolicy = SupportPreflight.IsChecked == true
            ? solver.SupportPolicy ?? new InversionSupportPolicy()
            : null;
        solver.AutomaticSupport = automaticSupportChoice.Read(solver.AutomaticSupport);
        ApplyMfV22(solver);
        // Iterations, Rank and Lambda are applied only to solvers that are not signed V22 MF; for
        // those solvers the fields keep the values from the clone or from ApplyMfV22.
        if (!solver.IsSignedV22Mf)
        {
            solver.MaxIterations = int.Parse(Iterations.Text); solver.Rank = int.Parse(Rank.Text); solver.LambdaS = Dialogs.Number(Lambda.Text);
        }
        // Called after every solver field has been written, so it receives the finished solver.
        options.Solver = DiffusionAlgorithmCatalogue.WithGridGeometry(solver);
        options.ModelField = Gaussian.IsChecked == true;
        options.Mass.Model = ((ComboBoxItem)Scale.SelectedItem).Tag.ToString()!;
        // Validate throws on inconsistent options, so callers wrap this method in try/catch.
        if (validate) options.Validate();
        return options;
    }
    /// <summary>
    /// Every caller shown sets loading = true around this method, so the SelectionChanged handlers
    /// triggered by the assignments below return early. Single() throws if no item, or more than
    /// one item, has the stored tag.
    /// </summary>
    private void SyncOptionControls()
    {
        var options = session.Options;
        string method = options.UseDiffusionInversionLibrary ? "api" : DiffusionAlgorithmCatalogue.SelectionId(options.Solver);
        // Takes its own copy, so edits to the draft do not change the grid settings held in
        // session.Options.
        apiGridDraft = options.Solver.ApiGridSettings is null ? null : AnalysisRunner.Clone(options.Solver.ApiGridSettings);
        SupportPreflight.IsChecked = options.Solver.SupportPolicy is not null;
        automaticSupportChoice.Restore(options.Solver.AutomaticSupport);
        Method.SelectedItem = Method.Items.Cast<ComboBoxItem>().Single(x => x.Tag.ToString() == method);
        // Invariant culture keeps the decimal point the same on every system. Iterations and Rank
        // use the current culture, which is harmless for integers.
        DMin.Text = options.Solver.MinimumD.ToString(System.Globalization.CultureInfo.InvariantCulture); DMax.Text = options.Solver.MaximumD.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PpmMin.Text = options.Solver.MinimumPpm.ToString(System.Globalization.CultureInfo.InvariantCulture); PpmMax.Text = options.Solver.MaximumPpm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Iterations.Text = options.Solver.MaxIterations.ToString(); Rank.Text = options.Solver.Rank.ToString(); Lambda.Text = options.Solver.LambdaS.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Gaussian.IsChecked = options.ModelField; RestoreMfV22(options.Solver);
        Scale.SelectedItem = Scale.Items.Cast<ComboBoxItem>().Single(x => x.Tag.ToString() == options.Mass.Model);
        // Example: three references with two enabled shows "2 patrones activos / 3 definidos".
        CalibrationInfo.Text = options.Calibration.UseInternalReferences
            ? $"{options.Calibration.References.Count(r => r.Enabled)} patrones activos / {options.Calibration.References.Count} definidos · recalcular para aplicar"
            : "Sin referencia interna · D medida por codificación b";
        currentMethodId = method;
        RefreshDiffusionAlgorithmLanguage();
        UpdateAlgorithmRecipeInfo();
    }
    /// <summary>
    /// Ignored while the window is not ready, while controls are being synced, or while work runs.
    /// Only currentMethodId and the labels change here; the new method reaches the options through
    /// ReadOptions when a calculation starts.
    /// </summary>
    private void Method_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || loading || busy) return;
        if (Method.SelectedItem is not ComboBoxItem selected || selected.Tag?.ToString() is not string id) return;
        // Tags with this 16-character prefix carry a protocol suffix, so id[16..] keeps only the
        // suffix: "train-mf-signed-x" gives "x".
        if (id.StartsWith("train-mf-signed-", StringComparison.Ordinal))
            SelectMfProtocol(id[16..]);
        currentMethodId = id;
        // Cambiar de algoritmo sólo cambia la prescripción activa; no restaura
        // valores por defecto ni descarta los ajustes visibles del panel.
        RefreshMfProtocolControls();
        RefreshDiffusionAlgorithmLanguage();
        UpdateAlgorithmRecipeInfo();
        Status.Text = UiText.Language=="es" ? "Método seleccionado; los parámetros se conservan. Revise las opciones o restaure sus valores estándar explícitamente. Se confirmarán los cambios antes de calcular." : "Method selected; settings retained. Review the options or explicitly restore standard values. Changes will be confirmed before calculation.";
        RefreshMfProtocolControls();
    }
    /// <summary>
    /// Order: read and validate options, review references (null means cancelled), then review the
    /// scientific configuration. An exception in any of these steps is shown in Status and nothing
    /// is committed.
    /// </summary>
    private async void Calculate_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        PrimeMapOptions? options;
        try
        {
            options = await ReviewReferencesBeforeCalculationAsync(ReadOptions(true));
            if (options is null) return;
            if (!ReviewScientificConfigurationBeforeCalculation(options))
                return;
        }
        catch (Exception ex) { Status.Text = ex.Message; return; }
        await Work("Preparando cálculo nativo…", async (ct,p)=>
        {
            // The pipeline runs on the thread pool. If it throws or is cancelled, the lines below
            // never run, so session.Map and session.Options are replaced only as a matching pair.
            session.Map = await Task.Run(() => MapPipeline.Calculate(Study, options, p, ct), ct);
            session.Options = options;
            ClearCalibrationReviewHighlight();
            Plot.Set(Study, session.Map, true);
            UpdateMapUi();
        }, true);
    }
    /// <summary>
    /// Rebuilds the result panel from session.Map. loading stays true while Band items are cleared
    /// and reselected, so Band_Changed returns early; the finally block resets it even when an
    /// exception occurs.
    /// </summary>
    private void UpdateMapUi()
    {
        RefreshProjectionComponentControls();
        RefreshAutomaticSupportDisplay();
        RefreshFigureExport();
        RefreshGaussianFieldReviewNotice();
        var map = session.Map; loading = true; ClosePeakCard();
        Plot.ToolTip = null;
        try
        {
            // Index 0 is the "all bands" entry, so projection band i sits at index i + 1, which
            // Band_Changed reverses with SelectedIndex - 1.
            Band.Items.Clear(); Band.Items.Add(UiText.T("Todas las bandas"));
            if (map?.Projection is { } adaptive)
                foreach (var band in adaptive.Bands) Band.Items.Add($"{band.Id} · {band.Center:G4} · {band.AreaFraction:P0}");
            Band.SelectedIndex = 0;
            Attenuations.ItemsSource = map?.Raw.Attenuation?.Columns; CrossPeaks.ItemsSource = null;
            bool es=UiText.Language=="es";
            MapHeading.Text = map == null ? (es ? "Espectro / DOSY" : "Spectrum / DOSY") : map.Options.Mass.Model == "DOSY" ? (es ? "DOSY · difusión" : "DOSY · diffusion") : (es ? "ZenteTix · masa aparente" : "ZenteTix · apparent mass");
            // With no map only the hint text is shown; otherwise the text lists the algorithm,
            // solver status, residual, calibration factors, projection summary and field
            // description.
            ResultText.Text = map == null ? (es ? "Sin mapa calculado. Seleccione una señal o calcule el mapa completo." : "No calculated map. Select a signal or calculate the full map.") : $"{CurrentMapAlgorithmLabel} · {map.Raw.SolverStatus} · {(es ? "residuo" : "residual")} {map.Raw.RelativeResidual:P2}\n{map.Calibration.ReferenceStatus}\nfRef={map.Calibration.ReferenceFactor:G7}; fT={map.Calibration.TemperatureFactor:G7}; total={map.Calibration.TotalFactor:G7} ({(es ? "una vez" : "once")}).\n{map.Projection?.Summary(UiText.Language)}\n{(map.Field is null ? (es ? "Original, sin modelar." : "Original, not modelled.") : map.Display.Summary(UiText.Language))}";
            // Dictionary-marginal projections get a warning placed before the existing text rather
            // than after it.
            if (map?.Projection?.IsDictionaryMarginal == true)
                ResultText.Text = (UiText.Language=="es" ? "Diagnóstico histórico: marginal de átomos 2D, no componentes gaussianos 1D. Pulse Recalcular componentes de la proyección lateral para crear otra revisión.\n" : "Historical diagnostic: 2D-atom marginal, not 1D Gaussian components. Click Recalculate lateral projection components to create another revision.\n") + ResultText.Text;
            // Each reference's local D is MeasuredD × TotalFactor, e.g. 2.0 × 1.05 = 2.1. When
            // RadiusAngstrom returns null, the "no η" text is shown instead of a radius.
            if (map?.Calibration.References.Length > 0) ResultText.Text += "\n" + string.Join(" · ", map.Calibration.References.Select(r => $"{r.Name}: {(es ? "D local" : "local D")} {r.MeasuredD * map.Calibration.TotalFactor:G5}; Rh {map.Calibration.RadiusAngstrom(r.MeasuredD * map.Calibration.TotalFactor)?.ToString("F2") ?? (es ? "sin η" : "no η")} Å"));
            FlowInfo.Text = FlowContext();
            var a = map?.Raw.Attenuation;
            // Counts attenuation columns by Route; other route values are not counted in any
            // group.
            if (a is not null) ResultText.Text += es ? $"\nAtenuaciones: {a.Columns.Count(c=>c.Route=="continuous")} continuas · {a.Columns.Count(c=>c.Route=="discrete")} discretas · {a.Columns.Count(c=>c.Route=="omitted")} omitidas. Consulte motivos; el residuo sólo resume columnas aceptadas." : $"\nAttenuations: {a.Columns.Count(c=>c.Route=="continuous")} continuous · {a.Columns.Count(c=>c.Route=="discrete")} discrete · {a.Columns.Count(c=>c.Route=="omitted")} omitted. Review the reasons; the residual summarizes accepted columns only.";
            MfV22Diagnostics.Text = map is null ? "" : TrainMfV22Presentation.Describe(map.Raw, UiText.Language);
            CapturePrincipalResult();
        }
        finally { loading = false; }
    }
    /// <summary>
    /// Runs the same option read and scientific review as Calculate_Click, but without the
    /// reference review. Each successful fit becomes the current peak and is also appended to
    /// session.Peaks, so repeating a fit adds another entry.
    /// </summary>
    private async void PeakFit_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        PrimeMapOptions options;
        try
        {
            options = ReadOptions(true);
            if (!ReviewScientificConfigurationBeforeCalculation(options))
                return;
        }
        catch (Exception exception) { Status.Text = exception.Message; return; }
        await Work("Ajustando la región…", async(ct,p)=> {
            // The selection check happens inside the work delegate, so a missing signal fails as
            // part of that work rather than before it starts.
            if (selected is not double ppm) throw new InvalidOperationException("Pulse una señal primero.");
            double width=Dialogs.Number(HalfWidth.Text);
            // The calibration is cloned so the background fit does not share the options object.
            var calibration=PrimeJson.Clone(options.Calibration);
            // The fit result is assigned to the session only after ReadyToCommitAsync completes.
            var r=await PrimeOperation.ReadyToCommitAsync(Task.Run(() => PrimeAutomaticConvection.CalculatePeak(Study, ppm, width, calibration, p, ct), ct), ct);
            session.Peak=r;
            session.Peaks.Add(r);
            ResultText.Text=$"δ {r.CenterPpm:F4} ± {r.HalfWidthPpm:F4} ppm\nD medida {r.MeasuredD:G6}; D final {r.FinalD:G6} ± {r.FinalStandardError:G3} ×10⁻⁹ m²/s (error de ajuste); R²={r.R2:F6}\n{r.Calibration.ReferenceStatus}\n{r.Note}\n\n{r.ConvectionAssessment?.Text(UiText.Language)}";
        }, true);
    }
    /// <summary>Convection diagnosis of the selected signal over the ramps of the acquisition with at least three Δ; the audit is kept in the session.</summary>
    private async void Convection_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        await Work(BatchL("Diagnosticando convección…", "Diagnosing convection…"), async (ct, p) =>
        {
            if (selected is not double ppm) throw new InvalidOperationException("Pulse una señal primero.");
            double width = Dialogs.Number(HalfWidth.Text);
            // Prepare extracts the selected region from the study, and Analyze runs on the thread
            // pool. The audit then becomes session.Flow and its request becomes physicalInput.
            var audit = await PrimeOperation.ReadyToCommitAsync(Task.Run(() => PrimeConvection.Analyze(PrimeConvection.Prepare(Study, ppm, width), p, ct), ct), ct);
            session.Flow = audit;
            physicalInput = audit.Study.Request;
            MarkRecoveryDirty();
            FlowInfo.Text = FlowContext();
        }, false);
    }
    /// <summary>
    /// Both buttons go to the same alignment handler.
    /// </summary>
    private void Drift_Click(object sender, RoutedEventArgs e) => Alignment_Click(sender, e);
    private void Align_Click(object sender, RoutedEventArgs e) => Alignment_Click(sender, e);
    /// <summary>
    /// Redraws the existing map with the current scale and Gaussian choice without running the
    /// inversion again; it returns when no map exists. The review is based on the map's own options
    /// with only Mass and ModelField changed.
    /// </summary>
    private async Task RebuildView()
    {
        if (!ready || loading || busy || session.Map is not { } ) return;
        var mass = PrimeJson.Clone(session.Options.Mass); mass.Model=((ComboBoxItem)Scale.SelectedItem).Tag.ToString()!; bool useModel=Gaussian.IsChecked==true;
        PrimeMapOptions protocol=PrimeJson.Clone(session.Map.Options);
        protocol.Mass=mass;
        protocol.ModelField=useModel;
        if (!ReviewScientificConfigurationBeforeCalculation(protocol))
        {
            // If the review is rejected, the controls go back to the map's current state. loading
            // stops these assignments from calling this method again.
            loading=true;
            try
            {
                Gaussian.IsChecked=session.Map.Representation=="model";
                Scale.SelectedItem=Scale.Items.Cast<ComboBoxItem>().Single(i=>i.Tag.ToString()==session.Map.Options.Mass.Model);
            }
            finally { loading=false; }
            return; // La vista actual sigue vigente hasta que se confirme un protocolo consistente.
        }
        // The rebuild works on a clone. session.Map and the mass and model options are replaced
        // only after Validate passes and no cancellation has been requested.
        await Work("Actualizando campo y proyección activa…", async(ct,p)=> { var copy=PrimeJson.Clone(session.Map); await Task.Run(()=>copy.RebuildView(Study,mass,useModel,p,ct),ct); copy.Validate(Study); ct.ThrowIfCancellationRequested(); session.Map=copy; session.Options.Mass=mass; session.Options.ModelField=useModel; Plot.Set(Study,copy,true); UpdateMapUi(); }, true);
        // Syncs the controls to the map the session now holds, under loading so Scale_Changed does
        // not run again.
        loading = true; Gaussian.IsChecked = session.Map.Representation == "model"; Scale.SelectedItem = Scale.Items.Cast<ComboBoxItem>().Single(i => i.Tag.ToString() == session.Map.Options.Mass.Model); loading = false;
    }
    private async void Gaussian_Click(object sender, RoutedEventArgs e) => await RebuildView();

    /// <summary>
    /// Switches the field to the dictionary protocol with a cap of 128 components. With no map this
    /// only stages options for the next calculation; with a map it builds a new field revision.
    /// </summary>
    private async void DictionaryRebuild_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var next = PrimeJson.Clone(session.Map?.Options.Field ?? session.Options.Field);
        // Validate runs before anything is stored, so invalid settings throw with the session
        // unchanged.
        next.Protocol = "dictionary-v3-separable"; next.MaximumComponents = 128; next.Validate();
        if (session.Map is null)
        {
            session.Options.Field = next; session.Options.ModelField = true; session.Options.Projection = PrimeJson.Clone(session.Options.Projection);
            session.Options.Projection.DecompositionProtocol = "lateral-modes-v2-audited";
            loading = true; try { SyncOptionControls(); } finally { loading = false; }
            Status.Text = UiText.Language == "es"
                ? "Diccionario automático actual seleccionado para el próximo cálculo. Ningún resultado histórico ha cambiado."
                : "Current automatic dictionary selected for the next calculation. No historical result changed.";
            return;
        }
        await Work(UiText.Language == "es"
            ? "Creando revisión del campo con el diccionario actual…"
            : "Creating a field revision with the current dictionary…", async (ct, p) =>
        {
            // next is cloned again for the copy, so the map and session.Options.Field do not share
            // one instance.
            var copy = PrimeJson.Clone(session.Map); copy.Options.Field = PrimeJson.Clone(next);
            copy.Options.Projection.DecompositionProtocol = "lateral-modes-v2-audited";
            // Always rebuilds as the model field, whatever the current representation is.
            await Task.Run(() => copy.RebuildView(Study, copy.Options.Mass, true, p, ct), ct);
            copy.Validate(Study); ct.ThrowIfCancellationRequested(); session.Map = copy; session.Options.Field = next;
            // The projection is copied from the rebuilt map so the session options match the
            // protocol that map used.
            session.Options.ModelField = true; session.Options.Projection = PrimeJson.Clone(copy.Options.Projection);
            loading = true; try { SyncOptionControls(); } finally { loading = false; }
            Plot.Set(Study, copy, true); UpdateMapUi(); UpdateAlgorithmRecipeInfo();
        }, true);
    }
    /// <summary>
    /// The editor starts from the map's field options when a map exists, otherwise from the
    /// session's. If Validate throws, edited is never assigned and the method returns with nothing
    /// changed.
    /// </summary>
    private async void GaussianOptions_Click(object sender, RoutedEventArgs e)
    {
        if (busy || session.Study is null) return; DosyFieldOptions? edited = null;
        Safe(() => { var r = Dialogs.Json(this, UiText.Language == "es" ? "Diccionario gaussiano 2D · opciones descriptivas" : "2D Gaussian dictionary · descriptive options", session.Map?.Options.Field ?? session.Options.Field, UiText.Language == "es" ? "Selección automática de átomos: MaximumComponents (1–128) es un límite operativo, no el número de especies. MaximumSigmaPpm/MaximumSigmaLog10 limitan anchuras. No fuerce un error objetivo para validar especies. Se conservan la inversión, sus correcciones y los modelos históricos." : "Automatic atom selection: MaximumComponents (1–128) is an operational cap, not a species count. MaximumSigmaPpm/MaximumSigmaLog10 limit widths. Do not force a target error to claim species validation. Inversion, corrections and historical models are retained."); r?.Validate(); edited = r; });
        if (edited is null) return; var next = PrimeJson.Clone(edited);
        if (session.Map is null) { session.Options.Field = next; UpdateAlgorithmRecipeInfo(); Status.Text = "Opciones del campo 2D guardadas para el próximo cálculo."; return; }
        await Work("Recalculando sólo el campo 2D y su proyección…", async (ct, p) =>
        {
            var copy = PrimeJson.Clone(session.Map); copy.Options.Field = PrimeJson.Clone(next);
            // Keeps the map's current representation, unlike DictionaryRebuild_Click, which always
            // switches to the model.
            await Task.Run(() => copy.RebuildView(Study, copy.Options.Mass, copy.Representation == "model", p, ct), ct);
            copy.Validate(Study); ct.ThrowIfCancellationRequested();
            session.Map = copy; session.Options.Field = next;
            Plot.Set(Study, copy, true); UpdateMapUi(); UpdateAlgorithmRecipeInfo();
        }, true);
    }
    private async void Scale_Changed(object sender, SelectionChangedEventArgs e) => await RebuildView();
    private void FitView_Click(object sender, RoutedEventArgs e) { if (busy) return; Plot.FitSignals(); Status.Text = "Encuadre ajustado; modelo y proyección conservados."; }
    private void FullView_Click(object sender, RoutedEventArgs e) { if (busy) return; Plot.FullRange(); Status.Text = "Rango completo; modelo y proyección conservados."; }
    /// <summary>
    /// Changes only the plot's display threshold; the map data stays the same.
    /// </summary>
    private void Threshold_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (!ready) return; Plot.Threshold = e.NewValue; ThresholdLabel.Text = (UiText.Language == "es" ? "Umbral visual" : "Visual threshold") + " · " + e.NewValue.ToString("P1", UiText.Culture); }
    /// <summary>
    /// SelectedIndex 0 gives b = -1, meaning all bands, and the full summary is restored through
    /// UpdateMapUi. For example, SelectedIndex 3 gives b = 2 and shows pr.Bands[2].
    /// </summary>
    private void Band_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || loading) return;
        ClosePeakCard();
        Plot.ToolTip = null;
        int b = Band.SelectedIndex - 1; Plot.SelectedBand = b;
        if (b < 0 || session.Map?.Projection is not { } pr) { UpdateMapUi(); RefreshAdvice(); return; }
        var band = pr.Bands[b]; CrossPeaks.ItemsSource = band.Peaks;
        ResultText.Text = BandDescription(session.Map, b);
        RefreshAdvice();
    }
    private void Options_Click(object sender, RoutedEventArgs e)
    {
        Safe(() =>
        {
            // The editor starts from ReadOptions(), so values typed into the panel but not yet
            // applied are included. The validated result replaces session.Options and the controls
            // are synced, while the current map stays as it is.
            var edited = Dialogs.Json(this, "Parámetros avanzados de Prime", ReadOptions(), "Todos los parámetros se conservarán en el resultado. No aumente tolerancias para forzar una aprobación. Screening.LimitedMethod: omit, rai-s o dome-s.");
            if (edited is null) return; edited.Validate(); session.Options = edited; loading = true; SyncOptionControls(); loading = false; Status.Text = "Parámetros editados; el mapa anterior no ha cambiado. Pulse Calcular para aplicarlos.";
        });
    }
    private async void MassSettings_Click(object sender, RoutedEventArgs e) => await PrepareAsync(PrimeWizardStep.MassModel);
    private async void Calibration_Click(object sender, RoutedEventArgs e) => await PrepareAsync(PrimeWizardStep.CommonConditions);
    /// <summary>
    /// Needs a selected signal. The editor starts from the selected shift and the half-width field,
    /// with ExpectedDAtAcquisition set to 0.
    /// </summary>
    private void AddReference_Click(object sender, RoutedEventArgs e)
    {
        Safe(() =>
        {
            if (selected is not double ppm) { throw new InvalidOperationException("Seleccione la región real de la referencia en el espectro."); }
            var window = new ReferenceEditorWindow(this, Study, session.Options.Calibration, new ReferenceRegion { Ppm = ppm, HalfWidthPpm = Dialogs.Number(HalfWidth.Text), ExpectedDAtAcquisition = 0 });
            if (window.ShowDialog() != true || window.Result is not { } r) { return; }
            // Only a reviewed reference turns on internal references; an unreviewed one is stored
            // without changing that flag. SyncOptionControls then updates the reference counts in
            // CalibrationInfo.
            session.Options.Calibration.References.Add(r); if (r.Reviewed) { session.Options.Calibration.UseInternalReferences = true; }
            loading = true; SyncOptionControls(); loading = false;
            Status.Text = "Definición de patrón añadida con su Rh/fuente. Confirme las condiciones y recalcule para aplicarla; los resultados previos no cambian.";
        });
    }
}
