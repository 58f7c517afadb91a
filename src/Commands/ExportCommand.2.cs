/*
 * Extracts the geometry visible in the active 3D view, lets the user choose a scale and slices in
 * a preview window, and writes the result as one or more 3MF files. Extraction runs inside a
 * transaction that is rolled back, so the document keeps no changes from it. The extracted results
 * feed the bounds calculation, the CategoryManager and the preview window, whose choices then pick
 * one of two paths. With no slices, a single file is written. With slices, ModelSlicer cuts the
 * model into pieces and assigns them to print beds, and each piece is written to its own file. Any
 * exception is reported in an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

using Nice3point.Revit.Toolkit.External;

using SyvaRio.Core;
using SyvaRio.Export;
using SyvaRio.Models;
using SyvaRio.UI;

namespace SyvaRio.Commands;

/// <summary>
/// Manual mode lets Execute open and roll back its own transaction around extraction.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ExportCommand : ExternalCommand
{
    public override void Execute()
    {
        var doc = Document;
        if (doc == null)
        {
            TaskDialog.Show("SyvaRio", "No project is open.\n\nPlease open a Revit project with 3D geometry, then try again.");
            return;
        }

        // The `as` cast gives null for plans, sections and other non-3D views, so they are turned
        // away before any work starts.
        var activeView = doc.ActiveView as View3D;
        if (activeView == null)
        {
            TaskDialog.Show("SyvaRio", "Please run this command in a 3D view.");
            return;
        }

        try
        {
            var exportResults = new ExportResults();
            var stats = new ProcessingStats();

            var sw = Stopwatch.StartNew();
            using (var t = new Transaction(doc, "SyvaRio: Extract Geometry"))
            {
                // If Start does not return Started, extraction is skipped and exportResults stays
                // as constructed.
                if (t.Start() == TransactionStatus.Started)
                {
                    try
                    {
                        doc.Regenerate();
                        GeometryExtractor.ProcessVisibleElements(
                            doc, activeView, exportResults, stats, ViewDetailLevel.Fine);
                        // The rollback on success and in the catch below means regeneration and
                        // extraction leave nothing behind in the document.
                        t.RollBack();
                    }
                    catch
                    {
                        if (t.HasStarted()) t.RollBack();
                        // The rethrow lets the outer catch show the error dialog once the
                        // transaction has been rolled back.
                        throw;
                    }
                }
            }
            sw.Stop();
            Debug.WriteLine($"=== EXTRACTION: {sw.ElapsedMilliseconds}ms, " +
                $"{exportResults.GetCategoryCount()} cats, {exportResults.GetTotalSolidCount()} solids ===");

            var modelBounds = BoundsCalculator.CalculateModelBounds(exportResults);
            // A null result stops the command before the preview window opens.
            if (modelBounds == null)
            {
                TaskDialog.Show("SyvaRio", "No geometry found to export.");
                return;
            }

            var mgr = new CategoryManager(
                exportResults.TrackedElements,
                Path.GetFileNameWithoutExtension(doc.Title));
            var levels = SlicePlanner.GetLevels(doc);

            var defaultSettings = new ExportSettings();
            var previewWindow = new PreviewWindow(exportResults, defaultSettings, modelBounds, mgr, levels);
            bool? dialogResult = previewWindow.ShowDialog();
            // Both the dialog result and the ExportConfirmed flag must be true; closing or
            // cancelling the window ends the command without writing anything.
            if (dialogResult != true || !previewWindow.ExportConfirmed) return;

            double selectedScale = previewWindow.SelectedScaleFactor;
            var sliceDefs = previewWindow.SliceDefinitions;
            var exportDict = previewWindow.GetEnabledExportDictionary(mgr);

            Debug.WriteLine($"=== EXPORT: scale={selectedScale:F6}, " +
                $"slices={sliceDefs.Count}, categories={exportDict.Count} ===");

            // With no slice definitions, the whole enabled dictionary goes into one file.
            if (sliceDefs.Count == 0)
            {
                var sfd = new SaveFileDialog
                {
                    Filter = "3MF files (*.3mf)|*.3mf",
                    DefaultExt = ".3mf",
                    FileName = Path.GetFileNameWithoutExtension(doc.Title) + ".3mf"
                };
                if (sfd.ShowDialog() != true) return;

                bool success = ThreeMFWriter.Export(
                    exportDict, sfd.FileName, selectedScale);
                // The change log is saved whether or not the write succeeded.
                mgr.SaveChangeLog();
                ShowResult(success, sfd.FileName, selectedScale,
                    previewWindow.SelectedScaleName, exportDict, mgr);
                return;
            }

            var slicedPieces = ModelSlicer.SliceModel(
                exportDict, sliceDefs, modelBounds, selectedScale);
            // Bed sizes come from a fresh ExportSettings, not from anything chosen in the preview
            // window.
            ModelSlicer.AssignBeds(slicedPieces, modelBounds, selectedScale,
                defaultSettings.BedWidthMm,
                defaultSettings.BedDepthMm,
                defaultSettings.BedHeightMm);

            string baseName = Path.GetFileNameWithoutExtension(doc.Title);
            var sfd2 = new SaveFileDialog
            {
                Filter = "3MF files (*.3mf)|*.3mf",
                DefaultExt = ".3mf",
                FileName = baseName + ".3mf",
                Title = "Choose save location (piece names added automatically)"
            };
            if (sfd2.ShowDialog() != true) return;

            // Only the folder of the chosen path is kept. Each piece is named after the document
            // instead, with spaces in the piece name replaced by underscores: a piece "Top Half"
            // from "House" becomes "House_Top_Half.3mf".
            string directory = Path.GetDirectoryName(sfd2.FileName);
            int successCount = 0;
            var exportedFiles = new List<string>();

            foreach (var piece in slicedPieces)
            {
                string fileName = baseName + "_" +
                    piece.Name.Replace(" ", "_") + ".3mf";
                string filePath = Path.Combine(directory, fileName);

                // A failed write does not stop the loop; that piece is just missing from the count
                // and from the file list.
                if (ThreeMFWriter.Export(piece.CategorySolids, filePath, selectedScale))
                {
                    successCount++;
                    exportedFiles.Add(fileName);
                }
            }

            mgr.SaveChangeLog();

            // BedIndex is zero-based, so indices 0, 1 and 2 give three beds. An empty piece list
            // makes Max throw, and the outer catch reports it.
            int maxBed = slicedPieces.Max(p => p.BedIndex) + 1;
            string fileList = string.Join("\n", exportedFiles);

            TaskDialog.Show("SyvaRio",
                $"Exported {successCount}/{slicedPieces.Count} pieces!\n\n" +
                $"{fileList}\n\n" +
                $"Folder: {directory}\n" +
                $"Scale: {previewWindow.SelectedScaleName}\n" +
                $"Beds needed: {maxBed}\n" +
                $"Boolean failures: {slicedPieces.Sum(p => p.BooleanFailures)}");
        }
        catch (Exception ex)
        {
            // The dialog shows only the exception message.
            TaskDialog.Show("SyvaRio Error", "Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the summary for the single-file path. Two categories holding 3 and 5 solids report
    /// "Categories: 2" and "Solids: 8".
    /// </summary>
    private static void ShowResult(
        bool success, string filePath, double scale, string scaleName,
        Dictionary<string, List<Solid>> exportDict, CategoryManager mgr)
    {
        int totalSolids = exportDict.Values.Sum(v => v.Count);
        int categoryCount = exportDict.Count;

        string message = success
            ? $"Export completed!\n\n" +
              $"File: {filePath}\n" +
              $"Scale: {scaleName}\n" +
              $"Categories: {categoryCount}\n" +
              $"Solids: {totalSolids}\n" +
              $"Changes logged: {mgr.ChangeCount}"
            : "Export failed. Check debug output.";

        TaskDialog.Show("SyvaRio", message);
    }
}
