using System.Windows;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>
/// The studio's report figures: the plot drawn off screen on a light page in the report language and exported as PNG.
/// WPF work runs on the given (UI) dispatcher, so reports may ask for figures from any thread.
/// </summary>
internal sealed class PlotReportFigures(Dispatcher dispatcher) : IPrimeZentetixReportFigureProvider, IPrimeRampMeanReportFigureProvider
{
    /// <summary>PrimeZentetixReportFigures refuses figures narrower than 2400 px.</summary>
    const int PixelWidth = 2400;
    const double LayoutWidth = 1200, LayoutHeight = 720;

    static string L(string es, string en) => UiText.Language == "es" ? es : en;

    /// <summary>
    /// The session's saved map on its reviewed molecular axis, as zentetix.png. The inversion and calibration are the
    /// saved ones ("reused-map"); only the view is rebuilt when the map is shown as DOSY or as a model.
    /// </summary>
    public async Task<PrimeZentetixReportPreparation> PrepareAsync(PrimeSession session, string folder, IProgress<string>? progress, CancellationToken ct)
    {
        if (session.Map is not { } saved)
            return new(null!, null, L("No hay mapa calculado para la figura ZenteTix.", "There is no calculated map for the ZenteTix figure."), "reused-map");
        var mass = PrimeJson.Clone(saved.Options.Mass.Model != "DOSY" ? saved.Options.Mass : session.Options.Mass);
        if (mass.Model == "DOSY")
            return new(null!, null, L("El estudio no tiene una calibración molecular revisada; la figura ZenteTix no se dibuja.", "The study has no reviewed molecular calibration; the ZenteTix figure is not drawn."), "reused-map");
        var map = PrimeJson.Clone(saved);
        if (map.Representation != "original" || PrimeJson.Hash(map.Options.Mass) != PrimeJson.Hash(mass))
            await Task.Run(() => map.RebuildView(session.Study, mass, false, progress ?? new Progress<string>(), ct), ct);
        string png = Path.Combine(folder, "zentetix.png");
        await RenderAsync(session.Study, map, png, ct);
        return new(map, png, null, "reused-map");
    }

    /// <summary>
    /// One sample's report map: each ramp's saved map on the mode's axis (PrimeRampMeanReport.MassForMode), and their
    /// mean when every ramp shares the same δ columns and axis. Writes map.png, figure.json, explanation-es/en.json and
    /// sources.json (the ramp snapshots), the folder layout ReportMapFigures reads. With Source "frozen-average" it draws
    /// the sample's captured average (PrimeSession.CapturedAverageReports) as frozen, with average.json beside it.
    /// </summary>
    public async Task<ReportMapPreparation> PrepareAsync(IReadOnlyList<PrimeSession> sessions, string folder, ReportMapOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        var first = sessions[0].Study;
        string key = PrimeRampMeanReport.SampleKey(first), label = first.Name, language = UiText.Language;
        string[] ids = [.. sessions.Select(s => PrimeRampMeanReport.RampId(s.Study))];
        ReportMapPreparation Unavailable(string reason) => new(null, reason, key, label, ids);
        if (options.Source == "frozen-average")
            return await PrepareCapturedAsync(sessions[0], key, folder, options, ct);
        if (sessions.Any(s => s.Map is null))
            return Unavailable(L("Alguna rampa no tiene mapa calculado; no se presenta una media parcial.", "A ramp has no calculated map; no partial mean is presented."));
        var views = new List<PrimeMap>();
        foreach (var s in sessions)
        {
            MassSettings mass;
            try { mass = PrimeRampMeanReport.MassForMode(s, options.Mode); }
            catch (InvalidOperationException failure) { return Unavailable(failure.Message); }
            var view = PrimeJson.Clone(s.Map!);
            if (view.Representation != "original" || PrimeJson.Hash(view.Options.Mass) != PrimeJson.Hash(mass))
                await Task.Run(() => view.RebuildView(s.Study, mass, false, progress ?? new Progress<string>(), ct), ct);
            views.Add(view);
        }
        var basis = views[0];
        if (views.Any(v => !v.Raw.Ppm.SequenceEqual(basis.Raw.Ppm) || !v.Axis.SequenceEqual(basis.Axis) || !v.Raw.Excluded.SequenceEqual(basis.Raw.Excluded) || v.Raw.Weights.Length != basis.Raw.Weights.Length))
            return Unavailable(L("Las rampas no comparten las mismas columnas δ y el mismo eje; no se dibuja una media.", "The ramps do not share the same δ columns and axis; no mean is drawn."));
        var figure = PrimeJson.Clone(basis);
        if (views.Count > 1)
        {
            // Arithmetic mean of the ramps' fitted weights, cell by cell in a fixed order; band models belong to single ramps.
            figure.Raw.Weights = [.. Enumerable.Range(0, basis.Raw.Weights.Length).Select(i => views.Sum(v => v.Raw.Weights[i]) / views.Count)];
            figure.Field = null; figure.Projection = null; figure.ProjectionPopulationReviews = null;
        }
        Directory.CreateDirectory(folder);
        var metadata = new ReportMapFigureMetadata { Mode = options.Mode, SampleKey = key, SampleLabel = label, Language = language, SourceIds = ids };
        string png = Path.Combine(folder, ReportMapFigures.PngFileName(metadata));
        await RenderAsync(first, figure, png, ct);
        var sources = sessions.Select((s, i) => new RampMapSource
        {
            Id = ids[i], Label = PrimeRampMeanReport.RampDisplayLabel(s.Study, language), Map = views[i].Raw, Axis = views[i].Axis,
            AxisMode = options.Mode == "DOSY" ? "DOSY" : views[i].Options.Mass.Model, SourceFingerprint = FamilyMapCalibration.SourceFingerprint(views[i].Raw),
            AxisRecipe = new(StringComparer.Ordinal) { ["host"] = "PelbeTor Prime", ["mode"] = options.Mode, ["studyFingerprint"] = s.Study.Fingerprint }
        }).ToArray();
        await PrimeJson.SaveAsync(Path.Combine(folder, "sources.json"), sources, ct);
        await PrimeJson.SaveAsync(Path.Combine(folder, ReportMapFigures.MetadataFile), metadata, ct);
        foreach (string lang in new[] { "es", "en" })
        {
            bool es = lang == "es";
            string caption = views.Count == 1
                ? (es ? "Mapa guardado de la rampa, sin recalcular." : "Saved map of the ramp, not recalculated.")
                : (es ? $"Media aritmética de {views.Count} rampas sobre las mismas columnas δ y el mismo eje; cada rampa conserva su inversión y sus factores." : $"Arithmetic mean of {views.Count} ramps on the same δ columns and axis; each ramp keeps its inversion and factors.");
            var provenance = sessions.Select(s => PrimeRampMeanReport.RampDisplayLabel(s.Study, lang) + " · SHA-256 " + s.Study.Fingerprint).ToArray();
            await PrimeJson.SaveAsync(Path.Combine(folder, ReportMapFigures.ExplanationFile(lang)), new ReportMapFigureExplanation(caption, provenance), ct);
        }
        return new(new ReportMapFigure(metadata, folder, await File.ReadAllBytesAsync(png, ct)), null, key, label, ids);
    }

    /// <summary>
    /// The captured average as frozen: its mean grid on its own δ columns and axis, nothing recalculated. The copy of
    /// average.json in the folder is the one the figure's SHA-256 names and the library binds to the requested ramps.
    /// </summary>
    async Task<ReportMapPreparation> PrepareCapturedAsync(PrimeSession session, string key, string folder, ReportMapOptions options, CancellationToken ct)
    {
        string label = session.Study.Name, language = UiText.Language, file = Path.Combine(folder, ReportMapFigures.AverageFile);
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(session.CapturedAverageReports[key], ReportMapFigures.AverageFile), file);
        var average = await ReportMapCapturedAverage.ReadAverageAsync(folder, ct);
        string[] ids = PrimeCapturedAverageReportBinding.RampIds(average);
        var figure = new PrimeMap { StudyFingerprint = session.Study.Fingerprint, Raw = average.SourceSnapshots[0].Map, Axis = average.Axis };
        figure.Raw.Weights = [.. average.Grid.SelectMany(row => row)];
        figure.Options.Mass.Model = average.AxisMode;
        var metadata = new ReportMapFigureMetadata { Mode = options.Mode, SampleKey = key, SampleLabel = label, Language = language, SourceIds = ids, CapturedAverageSha256 = TraceabilityService.ComputeFileSha256(file) };
        string png = Path.Combine(folder, ReportMapFigures.PngFileName(metadata));
        await RenderAsync(session.Study, figure, png, ct);
        await PrimeJson.SaveAsync(Path.Combine(folder, ReportMapFigures.MetadataFile), metadata, ct);
        foreach (string lang in new[] { "es", "en" })
        {
            string caption = lang == "es"
                ? $"Promedio capturado de {ids.Length} rampas (peso 1/n cada una), tal como se congeló; no se recalcula ni se remuestrea."
                : $"Captured average of {ids.Length} ramps (weight 1/n each), as frozen; nothing is recalculated or resampled.";
            string[] provenance = [.. average.SourceSnapshots.Select(s => "exp. " + s.Id + " · SHA-256 " + s.Map.InputManifestSha256)];
            await PrimeJson.SaveAsync(Path.Combine(folder, ReportMapFigures.ExplanationFile(lang)), new ReportMapFigureExplanation(caption, provenance), ct);
        }
        return new(new ReportMapFigure(metadata, folder, await File.ReadAllBytesAsync(png, ct)), null, key, label, ids);
    }

    /// <summary>Lays a plot out off screen with the study and map and exports it as a new PNG.</summary>
    Task RenderAsync(PrimeStudy study, PrimeMap map, string path, CancellationToken ct) => dispatcher.InvokeAsync(() =>
    {
        var plot = new ScientificPlot { ReportLightTheme = true, ReportLanguage = UiText.Language, Width = LayoutWidth, Height = LayoutHeight };
        plot.Measure(new Size(LayoutWidth, LayoutHeight));
        plot.Arrange(new Rect(0, 0, LayoutWidth, LayoutHeight));
        plot.Set(study, map, true);
        plot.ExportPng(path, new PngExportOptions { PixelWidth = PixelWidth }, false, ct);
    }).Task;
}
