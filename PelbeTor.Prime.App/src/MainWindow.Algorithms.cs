using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>The method list and solver editors and the guard that confirms configuration changes before computing.</summary>
public partial class MainWindow
{
    string SelectedMethodId => (Method.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? currentMethodId;

    static bool IsMfMethod(string id) => id == "mf-nnls256" || id.StartsWith(DiffusionAlgorithmCatalogue.SignedMfPrefix, StringComparison.Ordinal);

    /// <summary>
    /// The solver the catalogue entry selects: its algorithm and MF protocol, and for an explicit grid the grid recipe
    /// (the editor's grid draft, or the defaults) with the entry's inversion method. Other entries drop the grid.
    /// </summary>
    DosyOptions ApplyGridSelection(DosyOptions solver, string selectionId)
    {
        var entry = DiffusionAlgorithmCatalogue.Find(selectionId) ?? throw new ArgumentException(BatchL("Método no disponible: ", "Method not available: ") + selectionId);
        var next = PrimeJson.Clone(solver);
        if (entry.Algorithm is { } algorithm) next.Algorithm = algorithm;
        if (entry.MfProtocol is { } protocol) next.MfProtocol = protocol;
        if (entry.GridMethod is { } method)
        {
            var grid = apiGridDraft is null ? DistributionAnalysis.Defaults() : PrimeJson.Clone(apiGridDraft);
            grid.InversionMethod = method;
            next.ApiGridSettings = DiffusionAlgorithmCatalogue.NumericalSettings(grid);
        }
        else next.ApiGridSettings = null;
        return next;
    }

    /// <summary>Selects an MF protocol; when an MF method is chosen, the method follows the protocol.</summary>
    void SelectMfProtocol(string id)
    {
        var item = MfProtocol.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == id)
            ?? throw new ArgumentException(BatchL("Protocolo MF desconocido: ", "Unknown MF protocol: ") + id);
        bool previous = loading; loading = true;
        try
        {
            MfProtocol.SelectedItem = item; lastMfProtocolId = id;
            if (!IsMfMethod(SelectedMethodId)) return;
            string method = id == DiffusionAlgorithmCatalogue.LegacyMfProtocol ? "mf-nnls256" : DiffusionAlgorithmCatalogue.SignedMfPrefix + id;
            if (Method.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == method) is { } methodItem) { Method.SelectedItem = methodItem; currentMethodId = method; }
        }
        finally { loading = previous; }
    }

    void MfProtocol_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || loading || busy || MfProtocol.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        SelectMfProtocol(id);
        RefreshMfProtocolControls(); RefreshDiffusionAlgorithmLanguage(); UpdateAlgorithmRecipeInfo();
    }

    /// <summary>The protocol list follows an MF method; signed v2.2 takes rank and regularisation from its own editor.</summary>
    void RefreshMfProtocolControls()
    {
        string id = SelectedMethodId; bool mf = IsMfMethod(id), v22 = id == DiffusionAlgorithmCatalogue.SignedMfPrefix + DiffusionAlgorithmCatalogue.SignedV22MfProtocol;
        MfProtocol.IsEnabled = mf;
        if (mf)
        {
            string protocol = id == "mf-nnls256" ? DiffusionAlgorithmCatalogue.LegacyMfProtocol : id[DiffusionAlgorithmCatalogue.SignedMfPrefix.Length..];
            bool previous = loading; loading = true;
            try { MfProtocol.SelectedItem = MfProtocol.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == protocol); lastMfProtocolId = protocol; }
            finally { loading = previous; }
        }
        mfV22Editor.Visibility = v22 ? Visibility.Visible : Visibility.Collapsed;
        Iterations.IsEnabled = Rank.IsEnabled = Lambda.IsEnabled = !v22;
    }

    /// <summary>Signed TRAIn-MF v2.2 reads its parameters from its editor; other solvers are left as read.</summary>
    void ApplyMfV22(DosyOptions solver)
    {
        if (solver.IsSignedV22Mf) mfV22Editor.Apply(solver);
    }

    void RestoreMfV22(DosyOptions solver)
    {
        mfV22OptionSnapshot = PrimeJson.Clone(solver);
        if (solver.Algorithm == "mf-nnls256") lastMfProtocolId = solver.MfProtocol;
        if (solver.IsSignedV22Mf) mfV22Editor.Restore(solver);
        RefreshMfProtocolControls();
    }

    /// <summary>Catalogue labels and descriptions in the current language; a label set by the window is translated, not replaced.</summary>
    void RefreshDiffusionAlgorithmLanguage()
    {
        string language = UiText.Language;
        foreach (ComboBoxItem item in Method.Items)
        {
            if (item.Tag is not string id || DiffusionAlgorithmCatalogue.Find(id) is not { } entry) continue;
            if (item.Content is string label && (label == entry.LabelEs || label == entry.LabelEn)) item.Content = entry.Label(language);
            else DesktopUiLocalization.Apply(item, language);
            item.ToolTip = entry.Description(language);
        }
        Method.ToolTip = DiffusionAlgorithmCatalogue.Find(SelectedMethodId)?.Description(language);
    }

    /// <summary>The recipe line of the configuration panel: method, ranges, solver parameters, representation and scale.</summary>
    void UpdateAlgorithmRecipeInfo()
    {
        if (!ready) return;
        bool es = UiText.Language == "es"; string id = SelectedMethodId;
        var entry = DiffusionAlgorithmCatalogue.Find(id);
        string parameters = id.EndsWith(DiffusionAlgorithmCatalogue.SignedV22MfProtocol, StringComparison.Ordinal) ? (es ? "parámetros del editor v2.2" : "v2.2 editor parameters")
            : entry?.Family == "joint" ? $"{Iterations.Text} it · {(es ? "rango" : "rank")} {Rank.Text} · λ {Lambda.Text}" : $"{Iterations.Text} it";
        scientificRecipe.Text = $"{(Method.SelectedItem as ComboBoxItem)?.Content ?? id}: D {DMin.Text}–{DMax.Text} ×10⁻⁹ m²/s · δ {PpmMin.Text}–{PpmMax.Text} ppm · {parameters} · "
            + (Gaussian.IsChecked == true ? es ? "campo 2D modelado" : "modelled 2D field" : es ? "mapa original" : "original map")
            + $" · {(Scale.SelectedItem as ComboBoxItem)?.Tag}" + (entry is null ? "" : "\n" + entry.Description(UiText.Language));
        RefreshScientificConfigurationNotice();
    }

    // ---- Scientific-configuration guard ----
    void InitializeScientificConfigurationGuard()
    {
        DesktopUiLocalization.SetSkip(scientificConfigurationPanel, true);
        scientificConfigurationPanel.Content = new StackPanel { Children = { scientificRecipe, scientificChanges } };
        InspectorPanel.Children.Insert(0, scientificConfigurationPanel);
        Scale.SelectionChanged += (_, _) => RefreshScientificConfigurationNotice();
        SupportPreflight.Click += (_, _) => RefreshScientificConfigurationNotice();
        UpdateAlgorithmRecipeInfo();
    }

    PrimeMapOptions? TryReadOptions()
    {
        try { return ReadOptions(false); }
        catch (Exception) { return null; }
    }

    /// <summary>The loaded (or last confirmed) configuration; later edits are listed against it.</summary>
    void RetainScientificConfigurationBaseline()
    {
        scientificBaseline = TryReadOptions() ?? PrimeJson.Clone(session.Options);
        RefreshScientificConfigurationNotice();
    }

    /// <summary>True when nothing changed since the baseline, or the user confirms the listed changes (which become the baseline).</summary>
    bool ReviewScientificConfigurationBeforeCalculation(PrimeMapOptions options)
    {
        string[] changes = ConfigurationChanges(scientificBaseline, options);
        if (changes.Length > 0 && Dialogs.Message(this,
                BatchL("La configuración científica difiere de la cargada o confirmada:\n\n", "The scientific configuration differs from the loaded or confirmed one:\n\n") + Listed(changes)
                + BatchL("\n\n¿Calcular con estos cambios? Los resultados anteriores no se modifican.", "\n\nCalculate with these changes? Earlier results are not modified."),
                BatchL("Prime · confirmar configuración", "Prime · confirm configuration"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            Status.Text = BatchL("No se ha calculado: revise la configuración.", "Nothing calculated: review the configuration.");
            return false;
        }
        scientificBaseline = PrimeJson.Clone(options);
        RefreshScientificConfigurationNotice();
        return true;
    }

    void RefreshScientificConfigurationNotice()
    {
        if (!ready) return;
        string title = BatchL("Configuración científica", "Scientific configuration"), text, header;
        try
        {
            string[] changes = ConfigurationChanges(scientificBaseline, ReadOptions(false));
            text = changes.Length == 0 ? BatchL("Sin cambios respecto a la configuración cargada o confirmada.", "No changes from the loaded or confirmed configuration.")
                : BatchL("Se confirmarán antes de calcular:\n", "To be confirmed before calculating:\n") + Listed(changes);
            header = changes.Length == 0 ? title : $"{title} · {changes.Length} {BatchL("cambios", "changes")}";
        }
        catch (Exception failure) { text = BatchL("El editor no forma una configuración completa: ", "The editor does not form a complete configuration: ") + failure.Message; header = title + " · !"; }
        if (text == scientificWorkflowStatusRendered && Equals(scientificConfigurationPanel.Header, header)) return;
        scientificWorkflowStatusRendered = text;
        scientificChanges.Text = text; scientificConfigurationPanel.Header = header;
    }

    static string Listed(string[] changes) => string.Join("\n", changes.Take(12)) + (changes.Length > 12 ? $"\n… (+{changes.Length - 12})" : "");

    /// <summary>Every leaf of the archived JSON that differs, as "path: before → after".</summary>
    static string[] ConfigurationChanges(PrimeMapOptions? before, PrimeMapOptions after)
    {
        if (before is null) return [];
        using var a = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(before, PrimeJson.Options));
        using var b = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(after, PrimeJson.Options));
        var changes = new List<string>();
        Compare(a.RootElement, b.RootElement, "", changes);
        return [.. changes];

        static void Compare(JsonElement x, JsonElement y, string path, List<string> changes)
        {
            if (x.ValueKind == JsonValueKind.Object && y.ValueKind == JsonValueKind.Object)
            {
                foreach (string name in x.EnumerateObject().Select(p => p.Name).Union(y.EnumerateObject().Select(p => p.Name)))
                {
                    string at = path.Length == 0 ? name : path + "." + name;
                    bool hx = x.TryGetProperty(name, out var vx), hy = y.TryGetProperty(name, out var vy);
                    if (hx && hy) Compare(vx, vy, at, changes);
                    else changes.Add($"{at}: {(hx ? Short(vx) : "—")} → {(hy ? Short(vy) : "—")}");
                }
            }
            else if (x.GetRawText() != y.GetRawText()) changes.Add($"{path}: {Short(x)} → {Short(y)}");
        }

        static string Short(JsonElement value)
        {
            string text = value.ValueKind == JsonValueKind.String ? value.GetString()! : System.Text.RegularExpressions.Regex.Replace(value.GetRawText(), @"\s+", " ");
            return text.Length <= 48 ? text : text[..45] + "…";
        }
    }

    /// <summary>Stops a reference review whose session, acquisition or editor changed while a dialog or the preflight was open.</summary>
    void FailIfFutureSettingsChanged(PrimeMapOptions options, PrimeSession owner, string studyHash, string editorHash)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!ReferenceEquals(session, owner) || session.Study?.Fingerprint != studyHash || PrimeJson.Hash(ReadOptions(true)) != editorHash)
            throw new InvalidOperationException(BatchL("La sesión, la adquisición o el editor cambiaron durante la revisión. No se ha calculado; revise otra vez.",
                "The session, acquisition or editor changed during the review. Nothing was calculated; review again."));
    }

    /// <summary>Replaces the options for the next calculation and shows them; maps and results already made are not touched.</summary>
    void UpdateEditableOptions(PrimeMapOptions options, string status)
    {
        bool calibrationChanged = PrimeJson.Hash(options.Calibration) != PrimeJson.Hash(session.Options.Calibration);
        session.Options = PrimeJson.Clone(options);
        bool previous = loading; loading = true;
        try { SyncOptionControls(); } finally { loading = previous; }
        if (calibrationChanged) CalibrationInfo.Background = SystemColors.InfoBrush;
        RetainScientificConfigurationBaseline();
        MarkRecoveryDirty();
        Status.Text = status;
    }
}
