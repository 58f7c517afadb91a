/*
 * Exports the active 3D view's visible geometry to 3MF in one modal session. Execute checks for a
 * project and a 3D view, loads saved settings, and extracts geometry inside a rolled-back
 * transaction at the saved quality. The preview window receives the results, bounds, levels and
 * the capture routine itself, so it can extract again when the quality changes. Confirmed choices
 * are copied back into the settings, which are saved only after a save location is picked. The
 * enabled solids are then written as one file or as sliced pieces packed onto beds, and a summary
 * closes the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using SyvaRio.Core;
using SyvaRio.Export;
using SyvaRio.Models;
using SyvaRio.UI;
using Nice3point.Revit.Toolkit.External;
using Microsoft.Win32;

namespace SyvaRio.Commands;

/// <summary>
/// Main SyvaRio export. Runs the modal PreviewWindow against the
/// captured result, then writes the enabled geometry to 3MF.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ExportCommand : ExternalCommand
{
    public override void Execute()
    {
        // Application or its active UI document can be null when nothing is open; either case ends
        // up in the same message and ends the command.
        Document? doc = Application?.ActiveUIDocument?.Document;
        if (doc == null)
        {
            TaskDialog.Show("SyvaRio", "No project is open.\n\nPlease open a Revit project with 3D geometry, then try again.");
            return;
        }

        // Only a View3D is accepted because that is what the extractor is handed; plans, sections
        // and sheets stop here.
        View3D? view3D = doc.ActiveView as View3D;
        if (view3D == null)
        {
            TaskDialog.Show("SyvaRio", "Please run this command in a 3D view.");
            return;
        }

        // Everything from here on, including failures rethrown from geometry capture, is caught by
        // the single handler at the end, which reports the exception message.
        try
        {
            // Welcome dialog on first run.
            var earlySettings = SyvaRio.Core.UserSettingsStore.Load();
            // The flag is saved straight away, so the welcome appears once even if the user later
            // cancels the export.
            if (!earlySettings.HasSeenWelcome)
            {
                SyvaRio.UI.WelcomeDialog.ShowOnce(null);
                earlySettings.HasSeenWelcome = true;
                SyvaRio.Core.UserSettingsStore.Save(earlySettings);
            }

            // Settings load happens BEFORE the geometry capture so
            // we can apply the saved export quality when Revit's
            // ViewDetailLevel is set. Capture itself is wrapped in a
            // local function so the modal window can re-capture on the
            // fly when the user changes the quality dropdown.
            var settings = SyvaRio.Core.UserSettingsStore.Load();
            var initialQuality = SyvaRio.Models.QualityExtensions.ParseQuality(settings.LastQuality);

            (ExportResults results, CategoryManager categoryManager) Capture(SyvaRio.Models.Quality q)
            {
                var r = new ExportResults();
                var stats = new SyvaRio.Models.ProcessingStats();
                var sw = Stopwatch.StartNew();
                // Regenerate needs an open transaction; it is rolled back on success and on
                // failure, so nothing from the capture is ever committed to the model.
                using (Transaction t = new(doc, "SyvaRio: Extract Geometry"))
                {
                    // If the transaction fails to start, extraction is skipped and the newly
                    // created, unfilled results are returned.
                    if (t.Start() == TransactionStatus.Started)
                    {
                        try
                        {
                            doc.Regenerate();
                            GeometryExtractor.ProcessVisibleElements(
                                doc, view3D, r, stats,
                                q.ToViewDetailLevel());
                            t.RollBack();
                        }
                        catch
                        {
                            // Rolling back before rethrowing means a failed extraction leaves no
                            // open transaction behind for the caller, whether that is Execute or
                            // the preview window.
                            if (t.HasStarted()) t.RollBack();
                            throw;
                        }
                    }
                }
                sw.Stop();
                // Each capture builds a new category manager from that capture's tracked elements,
                // so every re-capture from the preview yields a fresh pair keyed to the project
                // title without its extension.
                return (r, new CategoryManager(r.TrackedElements, Path.GetFileNameWithoutExtension(doc.Title)));
            }

            var (results, categoryManager) = Capture(initialQuality);
            var bounds = BoundsCalculator.CalculateModelBounds(results);
            // A null bounds result ends the command before the preview window opens.
            if (bounds == null)
            {
                TaskDialog.Show("SyvaRio", "No geometry found to export.");
                return;
            }

            var levels = SlicePlanner.GetLevels(doc);

            // Build the export settings; the selected printer is carried
            // over from the last session for the bed-arrangement step.
            var exportSettings = new ExportSettings();
            // A blank saved printer name keeps the ExportSettings default.
            if (!string.IsNullOrWhiteSpace(settings.LastPrinterName))
                exportSettings.PrinterName = settings.LastPrinterName!;

            // Light mode is the fallback when the theme query throws.
            bool isDarkTheme = false;
            try
            {
                isDarkTheme = Autodesk.Revit.UI.UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Dark;
            }
            catch { /* defensive — theme manager might not be available */ }

            var window = new PreviewWindow(
                results, exportSettings, bounds, categoryManager, levels,
                settings.LastScaleName, initialQuality,
                reExtractCallback: Capture,
                isDarkTheme: isDarkTheme,
                initialMeshCleanupEnabled: settings.MeshCleanupEnabled,
                initialInflationEnabled: settings.InflationEnabled,
                nozzleDiameterMm: settings.NozzleDiameterMm,
                wallLoopCount: settings.WallLoopCount,
                inflationExcludedCategories: settings.InflationExcludedCategories);

            // Closing the window in any way other than a confirmed export ends the command without
            // saving any of the choices made in it.
            if (window.ShowDialog() != true || !window.ExportConfirmed)
                return;
            // A quality change in the preview re-extracts with a new manager.
            categoryManager = window.CurrentCategoryManager ?? categoryManager;

            // Persist the modal's settings — quality + mesh cleanup
            // are part of the same session, so we save them here
            // along with the existing printer/scale.
            settings.LastPrinterName = exportSettings.PrinterName;
            settings.LastScaleName = window.SelectedScaleName;
            settings.LastQuality = window.SelectedQuality.ToString();
            settings.MeshCleanupEnabled = window.MeshCleanupEnabled;
            settings.InflationEnabled = window.InflationEnabled;
            settings.NozzleDiameterMm = window.NozzleDiameterMm;
            settings.WallLoopCount = window.WallLoopCount;
            // ToList copies the window's excluded categories, so the stored settings hold their
            // own list.
            settings.InflationExcludedCategories = window.InflationExcludedCategories.ToList();

            var scaleFactor = window.SelectedScaleFactor;
            var sliceDefinitions = window.SliceDefinitions;
            var allSolids = window.GetEnabledExportDictionary();
            bool runMeshCleanup = window.MeshCleanupEnabled;
            // The same list is passed to every Export call below, so when cleanup runs, the
            // reports from all pieces collect in one place; null means no cleanup.
            var cleanupReports = runMeshCleanup
                ? new List<MeshCleaner.Report>()
                : null;
            double thicknessMm = window.EffectiveMinThicknessMm;
            var excludedCategories = window.InflationExcludedCategories;
            // Raw meshes captured by the CategoryManager, of the enabled
            // categories only, passed to the 3MF writer for the single-piece export.
            var rawMeshes = categoryManager.GetRawMeshesDictionary()
                .Where(kv => allSolids.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);

            // No slice definitions means the whole model goes to one file; otherwise it is cut
            // into pieces.
            if (sliceDefinitions.Count == 0)
            {
                // Single piece
                var saveDialog = new SaveFileDialog
                {
                    Filter = "3MF files (*.3mf)|*.3mf",
                    DefaultExt = ".3mf",
                    FileName = SuggestFileName(doc, window.SelectedScaleName, null),
                    InitialDirectory = ResolveInitialDirectory(settings.LastSaveFolder),
                };
                // Cancelling here returns before the settings are saved, so the preview choices
                // copied into them above are discarded.
                if (saveDialog.ShowDialog() != true) return;
                settings.LastSaveFolder = Path.GetDirectoryName(saveDialog.FileName);
                SyvaRio.Core.UserSettingsStore.Save(settings);
                var writeSw = Stopwatch.StartNew();
                // Heights are measured from the model's lowest point, bounds.Min.Z. The raw
                // per-category meshes are passed while the triangle input stays null, the reverse
                // of the sliced path.
                bool success = ThreeMFWriter.Export(
                    allSolids,
                    saveDialog.FileName,
                    scaleFactor,
                    bounds.Min.Z,
                    "Building_Assembly",
                    runMeshCleanup,
                    cleanupReports,
                    thicknessMm,
                    rawMeshDict: rawMeshes,
                    preTriangulatedMeshes: null,
                    inflationExcludedCategories: excludedCategories);
                writeSw.Stop();
                // The change log is saved whether or not the write succeeded.
                categoryManager.SaveChangeLog();
                // A single file counts as one piece on zero beds; a failed write leaves the file
                // list empty.
                var s = new ExportSummary {
                    Success = success,
                    ScaleName = window.SelectedScaleName,
                    SaveFolder = Path.GetDirectoryName(saveDialog.FileName),
                    FileNames = success
                        ? new List<string> { Path.GetFileName(saveDialog.FileName) }
                        : new List<string>(),
                    CategoryCount = allSolids.Count,
                    SolidCount = allSolids.Values.Sum(v => v.Count),
                    PieceCount = 1,
                    BedsNeeded = 0,
                    BooleanFailures = 0,
                    ChangeCount = categoryManager.ChangeCount,
                    Elapsed = writeSw.Elapsed,
                };
                AttachCleanupStats(s, runMeshCleanup, cleanupReports);
                ShowSummary(s);
            }
            else
            {
                // Sliced — slice once, then pack into beds.
                var pieces = ModelSlicer.SliceModel(allSolids, sliceDefinitions, bounds, scaleFactor);
                // Bed sizes come from exportSettings in millimetres; each piece receives a
                // BedIndex, which the bed count below relies on.
                ModelSlicer.AssignBeds(pieces, bounds, scaleFactor,
                    exportSettings.BedWidthMm, exportSettings.BedDepthMm, exportSettings.BedHeightMm);

                string baseFileName = Path.GetFileNameWithoutExtension(doc.Title);
                // Pre-fill with the canonical {date}_{title}_{scale}.3mf name
                // and open the dialog where the previous export landed.
                var folderDialog = new SaveFileDialog
                {
                    Filter = "3MF files (*.3mf)|*.3mf",
                    DefaultExt = ".3mf",
                    FileName = SuggestFileName(doc, window.SelectedScaleName, null),
                    InitialDirectory = ResolveInitialDirectory(settings.LastSaveFolder),
                    Title = "Choose save location (piece names added automatically)",
                };
                // Only the folder of the chosen path is used; the typed file name itself is never
                // written, since every piece gets its own name.
                if (folderDialog.ShowDialog() != true) return;

                settings.LastSaveFolder = Path.GetDirectoryName(folderDialog.FileName);
                SyvaRio.Core.UserSettingsStore.Save(settings);

                string saveFolder = Path.GetDirectoryName(folderDialog.FileName)!;
                int successCount = 0;
                var fileNames = new List<string>();
                var writeSw = Stopwatch.StartNew();
                foreach (var piece in pieces)
                {
                    // Per-piece filename: {title}_{piece name}.3mf in the
                    // chosen folder.
                    string pieceFileName =
                        $"{baseFileName}_{piece.Name.Replace(" ", "_")}.3mf";
                    // For a project titled Tower and a piece named Level 2, the file is
                    // Tower_Level_2.3mf; only spaces are replaced, and other characters in the
                    // piece name pass through unchanged.
                    string filePath = Path.Combine(saveFolder, pieceFileName);
                    // Each piece is placed by its own bottom elevation and passes its per-category
                    // triangles, with raw meshes left null; a piece that fails to write is skipped
                    // and the loop continues.
                    if (ThreeMFWriter.Export(
                        piece.CategorySolids,
                        filePath,
                        scaleFactor,
                        piece.BottomElevationFeet,
                        piece.Name,
                        runMeshCleanup,
                        cleanupReports,
                        thicknessMm,
                        rawMeshDict: null,
                        preTriangulatedMeshes: piece.CategoryMeshes,
                        inflationExcludedCategories: excludedCategories))
                    {
                        successCount++;
                        fileNames.Add(pieceFileName);
                    }
                }
                writeSw.Stop();

                categoryManager.SaveChangeLog();

                // Bed indices count from zero, so indices 0, 0, 1 and 2 give 3 beds; with no
                // pieces the count is 0.
                int totalBeds = pieces.Count > 0 ? (pieces.Max(p => p.BedIndex) + 1) : 0;
                // The export counts as successful when at least one piece was written, even if
                // others failed.
                var s = new ExportSummary {
                    Success = successCount > 0,
                    ScaleName = window.SelectedScaleName,
                    SaveFolder = saveFolder,
                    FileNames = fileNames,
                    CategoryCount = allSolids.Count,
                    SolidCount = allSolids.Values.Sum(v => v.Count),
                    PieceCount = pieces.Count,
                    BedsNeeded = totalBeds,
                    BooleanFailures = pieces.Sum(p => p.BooleanFailures - p.BooleanFailuresRecovered),
                    ChangeCount = categoryManager.ChangeCount,
                    Elapsed = writeSw.Elapsed,
                };
                AttachCleanupStats(s, runMeshCleanup, cleanupReports);
                ShowSummary(s);
            }
        }
        catch (Exception ex)
        {
            TaskDialog.Show("SyvaRio Error", $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Sum a list of <see cref="MeshCleaner.Report"/> entries into the
    /// summary's aggregate fields. No-op when <paramref name="ran"/> is
    /// false, so the summary dialog hides the cleanup card automatically.
    /// </summary>
    private static void AttachCleanupStats(
        ExportSummary s, bool ran, List<MeshCleaner.Report>? reports)
    {
        s.MeshCleanupRan = ran;
        if (!ran || reports == null) return;
        // Totals add onto whatever the summary already holds; two reports with 1000 and 500 input
        // triangles give 1500 before cleanup, plus one success or failure each.
        foreach (var r in reports)
        {
            s.MeshCleanupBeforeTris += r.InputTriangles;
            s.MeshCleanupAfterTris  += r.OutputTriangles;
            if (r.Succeeded) s.MeshCleanupSucceeded++;
            else             s.MeshCleanupFailed++;
        }
    }

    /// <summary>
    /// Loosely structured file name: date first so listings sort
    /// chronologically, then project title for context, then scale,
    /// then anything else (a part designation).
    /// </summary>
    private static string SuggestFileName(Document? doc, string scaleName, string? extra)
    {
        // A project titled Tower at scale 1:100 yields yyyyMMdd_Tower_1-100.3mf, with the local
        // date in place of the pattern; an empty scale or extra is left out along with its
        // underscore.
        var title = Path.GetFileNameWithoutExtension(doc?.Title ?? "model");
        var scale = SanitiseForFile(scaleName);
        var date  = DateTime.Now.ToString("yyyyMMdd");
        var parts = new List<string> { date, title };
        if (!string.IsNullOrEmpty(scale)) parts.Add(scale);
        if (!string.IsNullOrEmpty(extra)) parts.Add(SanitiseForFile(extra));
        return string.Join("_", parts) + ".3mf";
    }

    /// <summary>
    /// Strip characters that are illegal in file names. Spaces, colons
    /// and slashes become dashes so a name like "1:100 scale" survives
    /// as "1-100-scale".
    /// </summary>
    private static string SanitiseForFile(string? s)
    {
        // Null or empty input gives an empty string, which SuggestFileName then leaves out.
        if (string.IsNullOrEmpty(s)) return "";
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // These four are mapped before the invalid-character check because colon and both
            // slashes are among the invalid characters on Windows and would otherwise vanish,
            // turning A/B into AB instead of A-B.
            if (ch == ' ' || ch == ':' || ch == '/' || ch == '\\') { sb.Append('-'); continue; }
            // Any other invalid character is dropped, not replaced.
            if (Array.IndexOf(invalid, ch) >= 0) continue;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Pick a directory that definitely exists for the SaveFileDialog.
    /// Priority: the user's last-used save folder; then a Documents
    /// fallback. Any caller-supplied empty / missing path is replaced
    /// with the Documents fallback so the dialog never throws on a
    /// stale saved path.
    /// </summary>
    private static string ResolveInitialDirectory(string? folder)
    {
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            return folder!;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// Show the export summary dialog. Falls back to the stock
    /// TaskDialog if the WPF dialog fails so the user always sees
    /// a result.
    /// </summary>
    private static void ShowSummary(ExportSummary summary)
    {
        // The dialog is modal, so Execute does not return until the user closes the summary.
        try { new ExportSummaryDialog(summary).ShowDialog(); }
        catch (Exception)
        {
            TaskDialog.Show("SyvaRio",
                summary.Success
                    ? $"{summary.Headline}\n\nFolder: {summary.SaveFolder}"
                    : "Export failed. Check debug output.");
        }
    }
}
