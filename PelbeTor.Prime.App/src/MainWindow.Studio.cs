/*
 * Supplies fresh default options, switches the window between Spanish and English, and relabels
 * its controls. It keeps the map displays in step with the session: export availability, automatic
 * D-support notes, the calibration line and the band descriptions. The lateral-projection buttons
 * are created in code, added to the map actions panel, and enabled only when a map or its bands
 * exist. The rebuild refits the bands on a cloned map and publishes the clone only after
 * validation. The helpers run inside Work record when the principal result changes, restore the
 * requested D range, and scan the catalogue for internal references once per study and
 * calibration.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>Start-up defaults, the map display, the projection components, language, and the helpers Work runs after an operation.</summary>
public partial class MainWindow
{
    /// <summary>Default options for a new study: nothing chosen for an earlier experiment is inherited.</summary>
    static PrimeMapOptions FreshSupportOptions() => new();

    /// <summary>Local-signal settings that follow the default map solver (same D range, grid and TRAIn settings).</summary>
    static AnalysisSettings FreshDistributionSupport() => DistributionAnalysis.ForDosy(FreshSupportOptions().Solver);

    /// <summary>
    /// Both helpers return the Spanish text only when UiText.Language is "es"; any other language
    /// gets the English text.
    /// </summary>
    string BatchL(string es, string en) => UiText.Language == "es" ? es : en;
    string RL(string es, string en) => UiText.Language == "es" ? es : en;

    // ---- Language ----
    void InitializeLanguage()
    {
        DesktopUiLocalization.SetSkip(LanguageChoice, true);
        DesktopUiLocalization.SetSkip(Method, true);
        Status.Text = UiText.TranslateDisplay(Status.Text);
        SelectLanguageItem();
    }

    void SelectLanguageItem()
    {
        // The previous loading value is saved and restored, so a call made during an outer load
        // keeps that load's flag. Setting SelectedItem raises SelectionChanged, and
        // Language_Changed returns while loading is true, so reselecting does not write
        // UiText.Language back. First throws if no item's Tag equals the current language.
        bool previous = loading; loading = true;
        try { LanguageChoice.SelectedItem = LanguageChoice.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == UiText.Language); }
        finally { loading = previous; }
    }

    void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns for changes made before the window is ready, for changes made in code while
        // loading, and for items without a string Tag.
        if (!ready || loading || LanguageChoice.SelectedItem is not ComboBoxItem { Tag: string language }) return;
        UiText.Language = language;
    }

    /// <summary>UiText.LanguageChanged may be raised from anywhere; the window relabels itself on its own thread.</summary>
    void InvalidatePrimeLocalization() => Dispatcher.BeginInvoke(new Action(() =>
    {
        // The map UI is rebuilt only when no operation runs and a study exists. The plot is
        // invalidated in every case so that its drawn labels follow the new language.
        LocalizePrimeControls();
        if (!busy && session.Study is not null) UpdateMapUi();
        Plot.InvalidateVisual();
    }));

    void LocalizePrimeControls()
    {
        SelectLanguageItem();
        referencePreflightButton.Content = BatchL("Revisar referencias", "Review references");
        referencePreflightButton.ToolTip = BatchL("Revisa referencias internas, transferencias y puntos antes de calcular; no calcula ni cambia resultados.", "Reviews internal references, transfers and points before calculating; it neither calculates nor changes results.");
        LabelProjectionButtons();
        // The heading and the selection label are reset only in their empty states. Otherwise they
        // hold study and peak text set elsewhere.
        if (session.Study is null) MapHeading.Text = BatchL("Espectro / DOSY", "Spectrum / DOSY");
        if (selected is null) SelectedLabel.Text = BatchL("Sin selección", "No selection");
        DesktopUiLocalization.Apply(this, UiText.Language);
        // The threshold is formatted as a percentage with one decimal in the UI culture. For
        // example, 0.125 shows as 12.5 % in English or 12,5 % in Spanish, depending on culture
        // spacing.
        ThresholdLabel.Text = BatchL("Umbral visual", "Visual threshold") + " · " + Plot.Threshold.ToString("P1", UiText.Culture);
        RefreshDiffusionAlgorithmLanguage();
        UpdateAlgorithmRecipeInfo();
    }

    // ---- Map display ----
    string CurrentMapAlgorithmLabel => session.Map is not { } map ? "" :
        (map.Options.UseDiffusionInversionLibrary ? "api" : DiffusionAlgorithmCatalogue.SelectionId(map.Options.Solver)) is var id
        && DiffusionAlgorithmCatalogue.Find(id) is { } entry ? entry.Label(UiText.Language) : id;

    /// <summary>Export needs a study and no running operation; the tool tip says whether map figures will be included.</summary>
    void RefreshFigureExport()
    {
        // The enabled state and the tool tip are recomputed together, so the tool tip always
        // describes whether the current map's figures go into the report.
        ExportButton.IsEnabled = !busy && session.Study is not null;
        ExportButton.ToolTip = session.Map is null
            ? BatchL("Informes del estudio; calcule el mapa para incluir sus figuras.", "Study reports; calculate the map to include its figures.")
            : BatchL("Informe completo y resumen de la misma revisión, con las figuras del mapa.", "Full report and summary of the same revision, with the map figures.");
        // The projection buttons depend on the same busy flag and map, so they are refreshed here
        // as well.
        RefreshProjectionComponentControls();
    }

    void RefreshAutomaticSupportDisplay()
    {
        var solver = session.Options.Solver;
        // Priority: the review stored with a calculated map comes first. Without one, a null
        // AutomaticSupport means a fixed axis; otherwise the review is still pending.
        automaticSupportReview.Text = session.Map?.Raw.AutomaticSupportReview is { } review ? review.Describe(UiText.Language)
            : solver.AutomaticSupport is null ? BatchL("Eje D fijo: sin ampliación automática.", "Fixed D axis: no automatic widening.")
            : BatchL("Eje D automático: se revisará al calcular.", "Automatic D axis: reviewed when calculating.");
        // Cleared when the support policy holds no proposal, so a stale notice does not remain.
        automaticSupportProposal.Text = solver.SupportPolicy?.Proposal is { } proposal ? UiText.TranslateDisplay(proposal.Notice) : "";
        automaticSupportPreview.IsEnabled = session.Study is not null;
    }

    void RefreshGaussianFieldReviewNotice()
    {
        string text = Plot.GaussianFieldReviewText;
        // An empty review text sets the tool tip to null, so no empty tool tip appears.
        Gaussian.ToolTip = text.Length == 0 ? null : text;
    }

    /// <summary>A new principal result (another map, representation, mass axis or band set) makes the working state unsaved.</summary>
    void CapturePrincipalResult()
    {
        // The key combines the study fingerprint, the creation time in round-trip "O" format, the
        // representation, the mass model and a hash of the projection bands. Any of these changing
        // yields a new key. Without a map the key is empty.
        string key = session.Map is not { } m ? "" : string.Join("|", m.StudyFingerprint, m.CreatedUtc.ToString("O"), m.Representation,
            m.Options.Mass.Model, m.Projection is null ? "" : PrimeJson.Hash(m.Projection.Bands));
        // Only a change of key does anything. Removing the map updates the key but does not mark
        // the work dirty, because key.Length is then 0.
        if (key == principalResultKey) return;
        principalResultKey = key;
        if (key.Length > 0) recoveryDirty = true;
    }

    /// <summary>After a calculation the calibration line tells what the map applied, not what is pending.</summary>
    void ClearCalibrationReviewHighlight()
    {
        CalibrationInfo.ClearValue(TextBlock.BackgroundProperty);
        // The highlight is removed in every case, but the text is replaced only when a map exists.
        if (session.Map is { } map) CalibrationInfo.Text = UiText.TranslateDisplay(map.Calibration.ReferenceStatus);
    }

    string FlowContext()
    {
        // Each diagnosis contributes its input label and only the first line of its explanation,
        // joined with " | ".
        if (session.Flow is { } flow)
            return BatchL("Convección · ", "Convection · ") + string.Join(" | ", flow.Diagnoses.Select(d =>
                d.Input.Label + ": " + UiText.TranslateDisplay(PrimeConvection.Explain(d).Split('\n')[0])));
        return BatchL("Convección: sin diagnóstico en esta sesión (necesita varias rampas reales).", "Convection: not diagnosed in this session (needs several real ramps).");
    }

    string BandDescription(PrimeMap map, int band)
    {
        // band must be a valid index into projection.Bands; OpenComponentAnalysis passes only
        // indices in range.
        var projection = map.Projection ?? throw new InvalidOperationException(BatchL("El mapa no tiene proyección lateral.", "The map has no lateral projection."));
        var b = projection.Bands[band]; bool es = UiText.Language == "es", dosy = map.Options.Mass.Model == "DOSY";
        // The axis unit follows the mass model: D in 10⁻⁹ m²/s for DOSY, and apparent M in Da for
        // any other model.
        var lines = new List<string> { $"{b.Id} · {b.Kind} · {(dosy ? "D / 10⁻⁹ m²/s" : es ? "M aparente / Da" : "apparent M / Da")}", projection.BandEvidenceDescription(band, UiText.Language) };
        // Censored continuous bands get no moments, so their description has no peak, mean, Rh or
        // PDI lines.
        if (!b.IsCensoredContinuous)
        {
            var m = DistributionAnalysis.BandMoments(map, band);
            lines.Add(es ? $"Pico {m.Peak:G5} · media {m.Mean:G5} · media armónica {m.HarmonicMean:G5}" : $"Peak {m.Peak:G5} · mean {m.Mean:G5} · harmonic mean {m.HarmonicMean:G5}");
            // DOSY bands report the mean hydrodynamic radius, or "η pending" when it is null.
            // Other models report the apparent PDI, or "undefined".
            lines.Add(dosy ? (es ? "Rh medio " : "Mean Rh ") + (m.MeanRhAngstrom?.ToString("G4") ?? (es ? "η pendiente" : "η pending")) + " Å"
                : (es ? "PDI aparente " : "Apparent PDI ") + (m.ApparentPdi?.ToString("G4") ?? (es ? "no definido" : "undefined")));
        }
        // At most eight cross-peak shifts are listed. For example, 10 peaks give eight "δ" values
        // followed by " …".
        if (b.Peaks.Length > 0) lines.Add((es ? "Picos cruzados: " : "Cross peaks: ") + string.Join(", ", b.Peaks.Take(8).Select(p => $"δ {p.Ppm:F3}")) + (b.Peaks.Length > 8 ? " …" : ""));
        lines.Add(es ? "Banda descriptiva de la proyección; no identifica una especie." : "Descriptive projection band; it does not identify a species.");
        return string.Join("\n", lines);
    }

    /// <summary>The editor shows the D range the user asked for, not the one automatic support widened it to.</summary>
    void RestoreRequestedSupportEditor()
    {
        // Acts only when the calculated map carries a support review and automatic support is
        // still switched on.
        if (session.Map?.Raw.AutomaticSupportReview is not { } review || session.Options.Solver.AutomaticSupport is null) return;
        var solver = session.Options.Solver;
        // The requested range is restored only if the options still equal the widened values, all
        // three of minimum, maximum and bins. A range the user edited since then is left as it is.
        if (solver.MinimumD == review.EffectiveMinimumD && solver.MaximumD == review.EffectiveMaximumD && solver.Bins == review.EffectiveBins)
            session.Options.Solver = solver with { MinimumD = review.RequestedMinimumD, MaximumD = review.RequestedMaximumD, Bins = review.RequestedBins };
    }

    // ---- Lateral-projection components ----
    void InitializeProjectionComponents()
    {
        // The rebuild button may be absent from the layout. When present, it is skipped by
        // localization because LabelProjectionButtons sets its text.
        if (FindName("ProjectionRebuildButton") is Button rebuild) DesktopUiLocalization.SetSkip(rebuild, true);
        foreach (var button in new[] { inspectProjectionComponents, openComponentAnalysis })
        {
            // Registering the names lets name lookups such as FindName find these buttons, which
            // are created in code rather than markup.
            RegisterName(button.Name, button);
            DesktopUiLocalization.SetSkip(button, true);
            button.IsEnabled = false; button.Margin = new Thickness(0, 0, 4, 0); button.Padding = new Thickness(6, 2, 6, 2);
            MapActionsPanel.Children.Add(button);
        }
        inspectProjectionComponents.Click += (_, _) => Safe(InspectProjectionComponents);
        openComponentAnalysis.Click += (_, _) => Safe(OpenComponentAnalysis);
        LabelProjectionButtons();
    }

    void LabelProjectionButtons()
    {
        if (FindName("ProjectionRebuildButton") is Button rebuild)
        {
            rebuild.Content = BatchL("Recalcular componentes de la proyección lateral", "Recalculate lateral projection components");
            rebuild.ToolTip = BatchL("Recalcula sólo componentes gaussianos 1D de la proyección activa. Conserva el campo 2D, inversión y calibración; la revisión anterior sigue en Historial y recuperación.",
                "Recalculates only the 1D Gaussian components of the active projection. The 2D field, inversion and calibration are kept; the previous revision stays in History and recovery.");
        }
        inspectProjectionComponents.Content = BatchL("Inspeccionar componentes de la proyección", "Inspect projection components");
        openComponentAnalysis.Content = BatchL("Análisis de componentes", "Component analysis");
    }

    void RefreshProjectionComponentControls()
    {
        bool bands = session.Map?.Projection is { Bands.Length: > 0 };
        // The rebuild needs only a map. Inspecting and component analysis also need at least one
        // projection band.
        if (FindName("ProjectionRebuildButton") is Button rebuild) rebuild.IsEnabled = !busy && session.Map is not null;
        inspectProjectionComponents.IsEnabled = openComponentAnalysis.IsEnabled = !busy && bands;
    }

    /// <summary>Refits only the band decomposition with the editor's projection recipe, on a copy that replaces the map once validated.</summary>
    async void ProjectionRebuild_Click(object sender, RoutedEventArgs e)
    {
        if (busy || session.Map is null) return;
        bool changed = false;
        await Work(BatchL("Recalculando componentes de la proyección lateral…", "Recalculating lateral projection components…"), async (ct, p) =>
        {
            // The refit runs on a clone. The live map stays unchanged if the refit fails, is
            // cancelled or changes nothing.
            var copy = PrimeJson.Clone(session.Map);
            var recipe = PrimeJson.Clone(session.Options.Projection);
            // A recipe without a decomposition protocol gets the default from
            // DosyProjectionOptions.
            recipe.DecompositionProtocol ??= new DosyProjectionOptions().DecompositionProtocol;
            copy.Options.Projection = recipe;
            // RefreshProjection reports whether the bands changed. If they did not, nothing is
            // validated or published.
            changed = await Task.Run(() => copy.RefreshProjection(p, ct), ct);
            if (!changed) return;
            // The copy is validated against the study and cancellation is checked before the
            // session sees it. The replacement below therefore happens all at once or not at all.
            copy.Validate(Study); ct.ThrowIfCancellationRequested();
            // The editor recipe is resynced from the published copy, so the editor and the map
            // carry the same projection options.
            session.Map = copy; session.Options.Projection = PrimeJson.Clone(copy.Options.Projection);
            Plot.Set(Study, copy, false); UpdateMapUi();
        }, false);
        // When nothing changed, a completion status is replaced by a note that no revision was
        // made. Any other status text is kept.
        if (!changed && Status.Text.StartsWith("Operación completada", StringComparison.Ordinal))
            Status.Text = BatchL("La proyección ya sigue la receta actual; no se creó otra revisión.", "The projection already follows the current recipe; no revision was created.");
    }

    void InspectProjectionComponents()
    {
        var map = session.Map ?? throw new InvalidOperationException(BatchL("Calcule el mapa primero.", "Calculate the map first."));
        var projection = map.Projection ?? throw new InvalidOperationException(BatchL("El mapa no tiene proyección lateral.", "The map has no lateral projection."));
        // The population reviews default to an empty array when the map has none.
        var summary = ProjectionComponentSummary.From(projection, PrimeZentetixReportFigures.ScientificHash(projection), UiText.Language, map.ProjectionPopulationReviews ?? []);
        // The dialog text is a tab-separated table: the header line, one line per row, a blank
        // line, then the summary note.
        Dialogs.Text(this, BatchL("Componentes de la proyección lateral", "Lateral projection components"),
            string.Join("\t", summary.Headers) + "\n" + string.Join("\n", summary.Rows.Select(r => string.Join("\t", r))) + "\n\n" + summary.Note);
    }

    void OpenComponentAnalysis()
    {
        var map = session.Map ?? throw new InvalidOperationException(BatchL("Calcule el mapa primero.", "Calculate the map first."));
        var projection = map.Projection ?? throw new InvalidOperationException(BatchL("El mapa no tiene proyección lateral.", "The map has no lateral projection."));
        // The Band selector is offset by one. SelectedIndex 3 means band 2. Index 0, or no
        // selection (-1), gives a negative value, so every band is described.
        int selectedBand = Band.SelectedIndex - 1;
        int[] bands = selectedBand >= 0 && selectedBand < projection.Bands.Length ? [selectedBand] : [.. Enumerable.Range(0, projection.Bands.Length)];
        Dialogs.Text(this, BatchL("Análisis de componentes", "Component analysis"),
            projection.Summary(UiText.Language) + "\n\n" + string.Join("\n\n", bands.Select(b => BandDescription(map, b))));
    }

    // ---- Work's helpers ----
    /// <summary>Catalogue references present in this study's solvent, found once per study and calibration.</summary>
    async Task EnsureReferenceDiscoveryAsync(CancellationToken ct, IProgress<string> progress)
    {
        if (session.Study is not { } study) return;
        // The calibration is cloned, so the background scan and the cache key use one fixed copy
        // even if the editor changes meanwhile.
        var calibration = PrimeJson.Clone(session.Options.Calibration);
        string key = study.Fingerprint + "|" + PrimeJson.Hash(calibration);
        // The same study with the same calibration was already scanned, so the earlier candidates
        // are kept.
        if (key == referenceAuditKey) return;
        progress.Report(BatchL("Buscando referencias internas del catálogo…", "Looking for catalogue internal references…"));
        var found = await Task.Run(() => ReferenceDiscovery.Scan(study, calibration, ct), ct);
        ct.ThrowIfCancellationRequested();
        // If the study was replaced during the scan, the result is discarded and the key is not
        // stored, so the next call scans again.
        if (!ReferenceEquals(session.Study, study)) return;
        referenceCandidates = found; referenceAuditKey = key;
        // The candidates go into the calibration line's tool tip. An empty result removes the tool
        // tip.
        CalibrationInfo.ToolTip = found.Length == 0 ? null : BatchL("Candidatas del catálogo (confirmar identidad):\n", "Catalogue candidates (confirm identity):\n") + string.Join("\n", found.Select(c => c.Candidate + " · " + UiText.TranslateDisplay(c.State)));
    }

    void Station_Click(object sender, RoutedEventArgs e) => Safe(OpenBeatrixStation);
}
