/*
 * Shows a modal preview of categorized export geometry and lets the user pick a printer bed and
 * print scale, choose which categories are exported, move families between categories, and plan
 * horizontal slice heights before confirming. The constructor fills the printer, scale and level
 * dropdowns. Once the window loads, RebuildViewport turns each non-empty category from
 * CategoryManager into a 3D visual and a tree row. The bed plate and slice planes are redrawn from
 * the shared scale factor and model bounds whenever the scale, printer or slice list changes. The
 * disabled-category set outlives every rebuild, so the export filter and the viewport visibility
 * stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SyvaRio.Core;
using SyvaRio.Models;
using Autodesk.Revit.DB;
using Color = System.Windows.Media.Color;

namespace SyvaRio.UI
{
    public partial class PreviewWindow : Window
    {
        // --- Printer presets: (name, widthMm, depthMm, heightMm) ---
        static readonly (string Name, double W, double D, double H)[] Printers = new (string Name, double W, double D, double H)[]
        {
            // Bambu Lab
            ("Bambu Lab A1 Mini",          180, 180, 180),
            ("Bambu Lab A1",               256, 256, 256),
            ("Bambu Lab P1S",              256, 256, 256),
            ("Bambu Lab P2S",              256, 256, 256),
            ("Bambu Lab X1 Carbon",        256, 256, 256),
            ("Bambu Lab X1E",              256, 256, 256),
            ("Bambu Lab H2D (Dual Nozzle)",300, 320, 325),
            ("Bambu Lab H2D (Single Nozzle)",325, 320, 325),
            ("Bambu Lab H2S",              340, 320, 340),
            ("Bambu Lab H2C",              300, 320, 325),
            // Prusa
            ("Prusa MINI+",                180, 180, 180),
            ("Prusa MK4S",                 250, 210, 220),
            ("Prusa CORE One",             250, 220, 270),
            ("Prusa CORE One L",           300, 300, 330),
            ("Prusa XL (5-tool)",          360, 360, 360),
            // Creality
            ("Creality Ender 3 V3",        220, 220, 250),
            ("Creality Ender 3 V3 Plus",   300, 300, 330),
            ("Creality K1",                220, 220, 250),
            ("Creality K1 Max",            300, 300, 300),
            ("Creality K2 Plus",           350, 350, 350),
            ("Creality CR-10 SE",          220, 220, 250),
            ("Creality CR-M4",             450, 450, 470),
            // Snapmaker
            ("Snapmaker A350T",            320, 350, 325),
            ("Snapmaker Artisan",          400, 400, 400),
            ("Snapmaker J1s",              300, 200, 200),
            ("Snapmaker U1",               270, 270, 270),
        };

        /// <summary>
        /// Keyed by category name. It holds every visual built by the last rebuild, whether or not
        /// it is shown, so toggling a category can re-add its visual without rebuilding geometry.
        /// </summary>
        private readonly Dictionary<string, ModelVisual3D> _categoryVisuals = new Dictionary<string, ModelVisual3D>();
        /// <summary>
        /// Not cleared by RebuildViewport, so a hidden category stays hidden after a rescale or a
        /// family move. GetEnabledExportDictionary reads it to leave categories out of the export.
        /// </summary>
        private readonly HashSet<string> _disabledCategories = new HashSet<string>();
        private readonly ExportResults _results;
        private readonly ExportSettings _settings;
        private readonly BoundingBoxXYZ _modelBounds;
        private readonly CategoryManager _categoryMgr;
        /// <summary>
        /// Rows bound to CategoryTree. They are rebuilt from scratch on each rebuild, so selection
        /// flags on family rows do not survive one.
        /// </summary>
        private readonly List<CategoryDisplayItem> _displayItems = new List<CategoryDisplayItem>();
        /// <summary>
        /// _minZ, _midX and _midY are in model feet. They are handed to CreateCategoryVisual and
        /// reused by the slice planes, so every visual shares one reference point.
        /// </summary>
        private readonly double _minZ;
        private readonly double _midX;
        private readonly double _midY;
        /// <summary>
        /// Stays 0 until ApplySelectedScale first runs. UpdateBedOutline treats a value of 0 or
        /// less as "no scale yet".
        /// </summary>
        private double _scaleFactor;
        private string _scaleName;
        private List<ScaleDefinition> _scaleOptions;
        /// <summary>
        /// Set while the scale combo is being refilled, so the selection changes it fires do not
        /// start a viewport rebuild halfway through.
        /// </summary>
        private bool _suppressScaleEvent;
        private int _rebuildGeneration; // an older rebuild that sees it changed stops
        private ModelVisual3D _bedOutlineVisual;

        /// <summary>
        /// Projects the slice list in its sorted order, lowest cut elevation first, because
        /// AddSlice re-sorts after every insert.
        /// </summary>
        public List<SliceDefinition> SliceDefinitions => 
            _sliceItems.Select(s => s.Definition).ToList();

        public bool ExportConfirmed { get; private set; }

        public double SelectedScaleFactor => _scaleFactor;

        public string SelectedScaleName => _scaleName;

        public PreviewWindow(ExportResults results, ExportSettings settings, BoundingBoxXYZ modelBounds, 
            CategoryManager categoryMgr, List<(string, double)> levels = null)
        {
            // The named controls below only exist after InitializeComponent, so it must run before
            // any of the dropdown setup.
            InitializeComponent();
            _results = results;
            _settings = settings;
            _modelBounds = modelBounds;
            _categoryMgr = categoryMgr;

            // Model bounds are in feet; the ScaleCalculator converts to mm internally
            _minZ = modelBounds.Min.Z;
            // Midpoint of the model footprint in feet. For bounds X from 10 to 50, _midX is 30.
            _midX = (modelBounds.Min.X + modelBounds.Max.X) * 0.5;
            _midY = (modelBounds.Min.Y + modelBounds.Max.Y) * 0.5;

            // Model dimensions
            double sizeX = modelBounds.Max.X - modelBounds.Min.X;
            double sizeY = modelBounds.Max.Y - modelBounds.Min.Y;
            double sizeZ = modelBounds.Max.Z - modelBounds.Min.Z;
            // Shows the raw model size in feet with one decimal, before any scale is applied.
            ModelDimsText.Text = $"Model: {sizeX:F1}' × {sizeY:F1}' × {sizeZ:F1}'";

            // Populate printer dropdown. PopulateScaleDropdown calls ApplySelectedScale
            // internally, which is what wires the bed outline + print dims text.
            PopulatePrinterDropdown();
            // Scale options are built from the bed sizes held in _settings, so the printer list is
            // filled first. The level list does not depend on either.
            PopulateScaleDropdown();
            PopulateLevelDropdown(levels);

            // Build category tree + 3D viewport on load
            ExportBtn.IsEnabled = false;
            // Geometry is built only after the window has loaded, so the overlay and status text
            // can paint while categories are processed.
            Loaded += async (s, e) =>
            {
                try
                {
                    // Any exception leaves the overlay hidden and Export enabled, so the user can
                    // still confirm or cancel even though the viewport is empty.
                    await RebuildViewport();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Geometry loading failed: {ex.Message}");
                    LoadingStatusText.Text = $"Error: {ex.Message}";
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    ExportBtn.IsEnabled = true;
                }
            };
        }

        private void PopulatePrinterDropdown()
        {
            // Combo item order matches the Printers array order. Printer_Changed relies on this to
            // map SelectedIndex straight back to an entry.
            foreach (var p in Printers)
            {
                PrinterCombo.Items.Add($"{p.Name} — {p.W}×{p.D}×{p.H}mm");
            }
            // Select the printer matching settings, or default to first
            int idx = Array.FindIndex(Printers, p => p.Name == _settings.PrinterName);
            // An unknown or null saved printer name falls back to index 0, the first preset.
            PrinterCombo.SelectedIndex = idx >= 0 ? idx : 0;
            UpdatePrinterBedText();
        }

        private void Printer_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives index -1, which would throw when indexing Printers.
            if (PrinterCombo.SelectedIndex < 0) return;
            var p = Printers[PrinterCombo.SelectedIndex];
            // Writes the preset into the shared settings object, so the caller sees the chosen bed
            // size after the dialog closes.
            _settings.PrinterName = p.Name;
            _settings.BedWidthMm = p.W;
            _settings.BedDepthMm = p.D;
            _settings.BedHeightMm = p.H;
            UpdatePrinterBedText();
            // Fit flags depend on the bed size, so the list is rebuilt. The current scale name is
            // kept when it still exists.
            PopulateScaleDropdown(); // rebuild scales for new bed size
            UpdateBedOutline();
        }

        private void UpdatePrinterBedText()
        {
            PrinterBedText.Text = $"Bed: {_settings.BedWidthMm}×{_settings.BedDepthMm}×{_settings.BedHeightMm}mm";
        }

        private void PopulateScaleDropdown()
        {
            // While this is true, Scale_Changed ignores the events raised by Clear and by setting
            // SelectedIndex. ApplySelectedScale is then called once, explicitly, at the end.
            _suppressScaleEvent = true;

            // Null on the first call from the constructor, which switches the restore rule below.
            string prevName = _scaleName;

            ScaleCombo.Items.Clear();
            _scaleOptions = ScaleCalculator.BuildScaleOptions(_modelBounds, _settings.BedWidthMm, _settings.BedDepthMm, _settings.BedHeightMm);

            foreach (var opt in _scaleOptions)
            {
                // The check or cross mark comes from FitsOnBed as computed by ScaleCalculator for
                // the current bed.
                string fitIcon = opt.FitsOnBed ? "  ✓" : "  ✗";
                ScaleCombo.Items.Add($"{opt.Name}{fitIcon}");
            }

            // Try to keep the previous selection (e.g., after printer change)
            int restored = prevName != null
                ? _scaleOptions.FindIndex(o => o.Name == prevName)
                : _scaleOptions.FindIndex(o => o.FitsOnBed);

            // If the name is not found or nothing fits, FindIndex gives -1 and the first option is
            // selected. On first open with options whose fit flags are ✗, ✓, ✓, index 1 is chosen.
            ScaleCombo.SelectedIndex = Math.Max(0, restored);
            _suppressScaleEvent = false;

            // Runs even though events were suppressed, so the factor, the print dimension text and
            // the bed outline always match the new selection.
            ApplySelectedScale();
        }

        /// <summary>
        /// async void event handler, so exceptions are caught here. If one escaped, nothing would
        /// await it to observe it.
        /// </summary>
        private async void Scale_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressScaleEvent || ScaleCombo.SelectedIndex < 0) return;
            // The factor must be updated before the rebuild, because CreateCategoryVisual reads
            // _scaleFactor.
            ApplySelectedScale();
            // Rebuild viewport with new scale
            try { await RebuildViewport(); }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Scale change failed: {ex.Message}");
                LoadingOverlay.Visibility = Visibility.Collapsed;
                ExportBtn.IsEnabled = true;
            }
        }

        private void ApplySelectedScale()
        {
            // The guard covers a combo emptied by Items.Clear and a call made before any options
            // exist.
            if (ScaleCombo.SelectedIndex < 0 || _scaleOptions == null) return;
            var selected = _scaleOptions[ScaleCombo.SelectedIndex];

            _scaleFactor = selected.Factor;
            _scaleName = selected.Name;

            // Compute print dims from model dims in mm
            double pxMm = (_modelBounds.Max.X - _modelBounds.Min.X) * 304.8 * selected.Factor;
            double pyMm = (_modelBounds.Max.Y - _modelBounds.Min.Y) * 304.8 * selected.Factor;
            double pzMm = (_modelBounds.Max.Z - _modelBounds.Min.Z) * 304.8 * selected.Factor;
            PrintDimsText.Text = $"Print: {pxMm:F0} × {pyMm:F0} × {pzMm:F0} mm";

            UpdateBedOutline();
        }

        // --- 3D Viewport Rebuild ---

        private async System.Threading.Tasks.Task RebuildViewport()
        {
            // Each call takes a new generation number. After every await, an older call sees the
            // counter has moved on and returns, so two overlapping rebuilds never both add
            // visuals.
            int generation = ++_rebuildGeneration;
            // Clear old visuals
            foreach (var v in _categoryVisuals.Values)
                Viewport.Children.Remove(v);
            _categoryVisuals.Clear();
            _displayItems.Clear();

            // Show loading overlay
            LoadingOverlay.Visibility = Visibility.Visible;
            ExportBtn.IsEnabled = false;

            // Phase 1: Get categorized geometry dictionary
            var groups = _categoryMgr.GetExportDictionary();
            int processed = 0;
            // Only non-empty categories are counted, so the "(n/total)" progress matches the
            // categories the loop actually processes.
            int totalCats = groups.Count(g => g.Value.Count > 0);

            // Phase 2: Convert each category to 3D visuals
            foreach (var (catName, solids) in groups)
            {
                // Empty categories get no visual and no tree row.
                if (solids.Count == 0) continue;

                processed++;
                LoadingStatusText.Text = $"Processing {catName}... ({processed}/{totalCats})";
                // Awaiting an empty action at Render priority lets the dispatcher paint the
                // updated status text before the next category's geometry is built.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render); // force repaint
                // Returns without hiding the overlay. The newer rebuild now owns the overlay and
                // the Export button state.
                if (generation != _rebuildGeneration) return; // a newer rebuild took over

                try
                {
                    var visual = ViewportHelper.CreateCategoryVisual(catName, solids, _scaleFactor, _minZ, _midX, _midY);
                    // A null visual means nothing to draw. The category is left out of both the
                    // viewport and the tree.
                    if (visual == null) { continue; }

                    _categoryVisuals[catName] = visual;
                    // The visual is stored even when its category is disabled, so re-enabling it
                    // later needs no rebuild.
                    if (!_disabledCategories.Contains(catName))
                        Viewport.Children.Add(visual);

                    // Count triangles
                    int triCount = 0;
                    // The count is taken only when the content is a single GeometryModel3D holding
                    // a MeshGeometry3D, at three indices per triangle. Any other content shape
                    // counts as 0.
                    if (visual.Content is GeometryModel3D gm && gm.Geometry is MeshGeometry3D meshTri)
                        triCount = meshTri.TriangleIndices.Count / 3;

                    // Collect per-family element data
                    var familyData = _categoryMgr.GetFamiliesInCategory(catName);
                    var familyItems = familyData.Select(kv => new FamilyDisplayItem
                    {
                        FamilyName = kv.Key,
                        ElementCount = kv.Value.Count,
                        CategoryName = catName
                    }).ToList();

                    _displayItems.Add(new CategoryDisplayItem
                    {
                        Name = catName,
                        SolidCount = solids.Count,
                        TriangleCount = triCount,
                        Color = ViewportHelper.GetCategoryColor(catName),
                        IsEnabled = !_disabledCategories.Contains(catName),
                        IsExpanded = catName == "Other", // auto-expand uncategorized
                        Families = familyItems
                    });
                }
                catch (Exception ex)
                {
                    // A failed category is logged and skipped. The remaining categories still
                    // load.
                    System.Diagnostics.Debug.WriteLine($"Failed to convert {catName}: {ex.Message}");
                }
            }

            // Refresh tree — must reset ItemsSource to pick up IsExpanded changes
            CategoryTree.ItemsSource = null;
            // Setting ItemsSource to null first makes the TreeView regenerate its rows from the
            // rebuilt list.
            CategoryTree.ItemsSource = _displayItems;

            // Update stats
            int totalTris = _displayItems.Sum(i => i.TriangleCount);
            ModelStatsText.Text = $"{_results.TrackedElements.Count} elements, {_displayItems.Count} categories, {totalTris:N0} triangles";

            // Show change count
            if (_categoryMgr.ChangeCount > 0)
            {
                // The text is only set and shown when the count is above zero.
                ChangeCountText.Text = $"{_categoryMgr.ChangeCount} change(s) logged";
                ChangeCountText.Visibility = Visibility.Visible;
            }

            // Phase 3: done
            LoadingOverlay.Visibility = Visibility.Collapsed;
            ExportBtn.IsEnabled = true;

            // Draw bed outline (in-viewport, persistent) and the slice planes at the current scale
            UpdateBedOutline();
            UpdateSlicePlaneVisuals();

            // Run last, so the camera fitting takes in the model, the bed plate and the slice
            // planes.
            Viewport.ZoomExtents(0);
        }



        // --- Category toggle ---
        private void CategoryToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Each checkbox's DataContext is its CategoryDisplayItem. Any other sender is ignored.
            if (!(sender is System.Windows.Controls.CheckBox cb)) return;
            if (!(cb.DataContext is CategoryDisplayItem item)) return;

            bool isChecked = cb.IsChecked == true;
            item.IsEnabled = isChecked;

            // A row can exist without a stored visual only in odd cases. The item flag is still
            // updated first so the tree stays consistent.
            if (!_categoryVisuals.TryGetValue(item.Name, out var visual)) return;

            if (isChecked)
            {
                _disabledCategories.Remove(item.Name);
                // The Contains check stops the same visual from being added to the viewport twice.
                if (!Viewport.Children.Contains(visual))
                    Viewport.Children.Add(visual);
            }
            else
            {
                _disabledCategories.Add(item.Name);
                Viewport.Children.Remove(visual);
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the set re-enables every category for export, including any not currently
            // in the tree.
            _disabledCategories.Clear();
            foreach (var item in _displayItems) item.IsEnabled = true;
            // Every stored visual is shown, whichever visuals are currently in the viewport.
            foreach (var (_, visual) in _categoryVisuals)
            {
                if (!Viewport.Children.Contains(visual))
                    Viewport.Children.Add(visual);
            }
            // Refresh tree
            CategoryTree.ItemsSource = null;
            // Rebinding refreshes the checkbox states in the tree after the bulk change.
            CategoryTree.ItemsSource = _displayItems;
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _displayItems)
            {
                item.IsEnabled = false;
                // Disables only the categories that currently have tree rows. Names absent from
                // _displayItems are not added.
                _disabledCategories.Add(item.Name);
            }
            foreach (var (_, visual) in _categoryVisuals)
                Viewport.Children.Remove(visual);
            // Refresh tree
            CategoryTree.ItemsSource = null;
            CategoryTree.ItemsSource = _displayItems;
        }

        // --- Slice planning ---
        private readonly List<SliceDisplayItem> _sliceItems = new List<SliceDisplayItem>();
        /// <summary>
        /// Elevations are in feet, in the order the caller supplied. LevelCombo indices map
        /// straight onto this list.
        /// </summary>
        private List<(string Name, double Elevation)> _levels = new List<(string, double)>();
        /// <summary>
        /// Only the red cut-plane visuals. They are removed and recreated as a group on every
        /// update.
        /// </summary>
        private readonly List<ModelVisual3D> _slicePlaneVisuals = new List<ModelVisual3D>();

        private void PopulateLevelDropdown(List<(string Name, double Elevation)> levels)
        {
            // A null level list becomes empty, leaving the combo with nothing selected.
            _levels = levels ?? new List<(string, double)>();
            LevelCombo.Items.Clear();
            // Show all levels
            foreach (var (name, elev) in _levels)
            {
                // Each entry shows the level name and its elevation in feet with one decimal, for
                // example "Level 2 (12.0')".
                LevelCombo.Items.Add($"{name} ({elev:F1}')");
            }
            if (LevelCombo.Items.Count > 0) LevelCombo.SelectedIndex = 0;
        }

        private JointMode GetSelectedJointMode()
        {
            return JointMode.None;
        }

        private void AddLevelSlice_Click(object sender, RoutedEventArgs e)
        {
            // ComboBox is editable — user may type a manual elevation instead of selecting a level
            string text = LevelCombo.Text?.Trim();
            // Empty text and the placeholder text are both ignored.
            if (string.IsNullOrEmpty(text) || text == "Select level...") return;

            if (LevelCombo.SelectedIndex >= 0)
            {
                // User selected a level from the dropdown
                var (levelName, elevationFt) = _levels[LevelCombo.SelectedIndex];
                var def = SlicePlanner.CreateSliceFromLevel(levelName, elevationFt, 4.0, GetSelectedJointMode());
                AddSlice(def);
            }
            else
            {
                // User typed something — try as level name first
                var byName = _levels.FirstOrDefault(l => l.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
                // With no match, FirstOrDefault returns the default tuple, whose Name is null.
                if (byName.Name != null)
                {
                    var def = SlicePlanner.CreateSliceFromLevel(byName.Name, byName.Elevation, 4.0, GetSelectedJointMode());
                    AddSlice(def);
                }
                else if (double.TryParse(text, out double height))
                {
                    // Fallback: manual elevation in feet
                    var def = SlicePlanner.CreateSliceFromHeight(height, GetSelectedJointMode());
                    AddSlice(def);
                }
            }
        }

        private void AddManualSlice_Click(object sender, RoutedEventArgs e)
        {
            // Invalid text leaves the box unchanged. The box is cleared only after a slice is
            // added or rejected as a near-duplicate.
            if (!double.TryParse(ManualHeightBox.Text, out double height)) return;
            var def = SlicePlanner.CreateSliceFromHeight(height, GetSelectedJointMode());
            AddSlice(def);
            ManualHeightBox.Text = "";
        }

        private void RemoveSlice_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe)) return;
            if (!(fe.DataContext is SliceDisplayItem item)) return;
            // Removal is by reference to the bound item, and the list stays sorted.
            _sliceItems.Remove(item);
            RefreshSliceUI();
        }

        private void AddSlice(SliceDefinition def)
        {
            // Avoid duplicates at nearly the same height
            if (_sliceItems.Any(s => Math.Abs(s.Definition.CutElevationFeet - def.CutElevationFeet) < 0.1))
                return;

            _sliceItems.Add(new SliceDisplayItem { Definition = def });
            // Kept ascending by elevation, so the list, the planes and SliceDefinitions all run
            // bottom to top.
            _sliceItems.Sort((a, b) => a.Definition.CutElevationFeet.CompareTo(b.Definition.CutElevationFeet));
            RefreshSliceUI();
        }

        private void RefreshSliceUI()
        {
            SliceList.ItemsSource = null;
            // Reset through null so the ListBox picks up the add, sort or remove on this plain
            // List.
            SliceList.ItemsSource = _sliceItems;

            // N cuts split the model into N + 1 pieces. Two slices give three pieces.
            int pieces = _sliceItems.Count + 1;
            SliceInfoText.Text = _sliceItems.Count == 0
                ? "No slices — model exports as one piece"
                : $"{_sliceItems.Count} slice(s) → {pieces} pieces";

            // Update 3D viewport with slice plane indicators
            UpdateSlicePlaneVisuals();
        }

        // --- Slice plane visualization in 3D viewport ---
        private void UpdateSlicePlaneVisuals()
        {
            // Remove old slice plane indicators
            foreach (var v in _slicePlaneVisuals)
                Viewport.Children.Remove(v);
            // Rebuilt from _sliceItems each time, so the planes follow both slice edits and scale
            // changes.
            _slicePlaneVisuals.Clear();

            // Model bounding box in feet
            double sizeX = (_modelBounds.Max.X - _modelBounds.Min.X);
            double sizeY = (_modelBounds.Max.Y - _modelBounds.Min.Y);
            
            foreach (var slice in _sliceItems)
            {
                // Convert cut elevation to 3D viewport coordinates
                // Z = (elevation - minZ) * scaleFactor * 304.8 mm/ft
                double cutZ = (slice.Definition.CutElevationFeet - _minZ) * _scaleFactor * 304.8;

                // Half the scaled footprint, so the quad is centered on the origin. This matches
                // the _midX and _midY offsets passed to CreateCategoryVisual.
                double halfX = sizeX * _scaleFactor * 304.8 * 0.5;
                double halfY = sizeY * _scaleFactor * 304.8 * 0.5;
                // The fixed 5 mm margin keeps the plane edges visible outside the model at any
                // scale.
                double pad = 5; // mm padding beyond model bounds

                // Plane quad centered at origin XY, at cutZ height
                var mesh = new MeshGeometry3D();
                mesh.Positions.Add(new Point3D(-halfX - pad, -halfY - pad, cutZ));
                mesh.Positions.Add(new Point3D( halfX + pad, -halfY - pad, cutZ));
                mesh.Positions.Add(new Point3D( halfX + pad,  halfY + pad, cutZ));
                mesh.Positions.Add(new Point3D(-halfX - pad,  halfY + pad, cutZ));
                mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1); mesh.TriangleIndices.Add(2);
                mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(3);

                // Alpha 80 keeps the plane see-through. BackMaterial makes it visible from below
                // as well as above.
                var mat = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(80, 255, 60, 60)));
                var visual = new ModelVisual3D
                {
                    Content = new GeometryModel3D(mesh, mat) { BackMaterial = mat }
                };

                Viewport.Children.Add(visual);
                _slicePlaneVisuals.Add(visual);
            }
        }

        private void UpdateBedOutline()
        {
            // Remove old outline
            if (_bedOutlineVisual != null)
                Viewport.Children.Remove(_bedOutlineVisual);
            // The old outline is always removed, even when no new one is drawn below.
            _bedOutlineVisual = null;

            // Before a scale is chosen the factor is 0, so no plate is drawn.
            if (_scaleFactor <= 0) return;

            // Bed boundary: full printer bed footprint in mm, centered at origin (0,0)
            double bedW = _settings.BedWidthMm;
            double bedD = _settings.BedDepthMm;

            double halfW = bedW / 2.0;
            double halfD = bedD / 2.0;
            double zFloor = 0; // build plate

            // Check if model fits
            double modelSizeMmX = (_modelBounds.Max.X - _modelBounds.Min.X) * 304.8 * _scaleFactor;
            double modelSizeMmY = (_modelBounds.Max.Y - _modelBounds.Min.Y) * 304.8 * _scaleFactor;
            // Checks only the footprint against the bed. Height is not part of this colour test. A
            // 100 × 60 ft model at factor 0.005 is 152.4 × 91.44 mm, which fits a 180 × 180 bed,
            // so the plate is green.
            bool fitsOk = modelSizeMmX <= bedW && modelSizeMmY <= bedD;

            // Color: green tint if fits, red tint if overflow
            var col = fitsOk ? Color.FromArgb(40, 46, 125, 50) : Color.FromArgb(50, 221, 34, 34);
            var border = fitsOk ? Color.FromRgb(46, 125, 50) : Color.FromRgb(221, 34, 34);

            // Build plate as a filled quad + border strips (clearer visual intent)
            double thickness = 0.1; // tiny offset below the model floor
            var plateGroup = new Model3DGroup();

            // Build plate - large translucent rectangle
            var plateMesh = new MeshGeometry3D();
            plateMesh.Positions.Add(new Point3D(-halfW, -halfD, zFloor - thickness));
            plateMesh.Positions.Add(new Point3D( halfW, -halfD, zFloor - thickness));
            plateMesh.Positions.Add(new Point3D( halfW,  halfD, zFloor - thickness));
            plateMesh.Positions.Add(new Point3D(-halfW,  halfD, zFloor - thickness));
            plateMesh.TriangleIndices.Add(0); plateMesh.TriangleIndices.Add(1); plateMesh.TriangleIndices.Add(2);
            plateMesh.TriangleIndices.Add(0); plateMesh.TriangleIndices.Add(2); plateMesh.TriangleIndices.Add(3);
            var plateMat = new DiffuseMaterial(new SolidColorBrush(col));
            plateGroup.Children.Add(new GeometryModel3D(plateMesh, plateMat) { BackMaterial = plateMat });

            // Border strips along 4 edges — framing the plate
            double stripW = 0.5; // mm — thin lip
            // Bottom, top, left and right strips, each 0.5 mm wide inside the plate edge. They
            // overlap at the corners.
            AddBorderStrip(plateGroup, -halfW, -halfD, halfW, -halfD + stripW, zFloor - thickness, border);
            AddBorderStrip(plateGroup, -halfW, halfD - stripW, halfW, halfD, zFloor - thickness, border);
            AddBorderStrip(plateGroup, -halfW, -halfD, -halfW + stripW, halfD, zFloor - thickness, border);
            AddBorderStrip(plateGroup, halfW - stripW, -halfD, halfW, halfD, zFloor - thickness, border);

            _bedOutlineVisual = new ModelVisual3D { Content = plateGroup };
            Viewport.Children.Add(_bedOutlineVisual);
        }

        /// <summary>
        /// Adds one flat, two-sided rectangle spanning (x1, y1) to (x2, y2) at height z. x1 &lt; x2
        /// and y1 &lt; y2 are expected, but the BackMaterial draws it from either side anyway.
        /// </summary>
        private static void AddBorderStrip(Model3DGroup group, double x1, double y1, double x2, double y2, double z, Color color)
        {
            var mesh = new MeshGeometry3D();
            mesh.Positions.Add(new Point3D(x1, y1, z));
            mesh.Positions.Add(new Point3D(x2, y1, z));
            mesh.Positions.Add(new Point3D(x2, y2, z));
            mesh.Positions.Add(new Point3D(x1, y2, z));
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1); mesh.TriangleIndices.Add(2);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(3);
            var mat = new DiffuseMaterial(new SolidColorBrush(color));
            group.Children.Add(new GeometryModel3D(mesh, mat) { BackMaterial = mat });
        }

        // --- Family right-click context menu ---
        private void Family_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement fe)) return;
            // The right-clicked row's DataContext is the family item. Other senders are ignored.
            if (!(fe.DataContext is FamilyDisplayItem clickedItem)) return;

            // Collect all selected families across all categories
            var selectedFamilies = new List<FamilyDisplayItem>();
            foreach (var cat in _displayItems)
            {
                foreach (var fam in cat.Families)
                    if (fam.IsSelected) selectedFamilies.Add(fam);
            }

            // If the clicked item itself isn't selected, select only it
            if (!selectedFamilies.Any(s => s.FamilyName == clickedItem.FamilyName && s.CategoryName == clickedItem.CategoryName))
                selectedFamilies = new List<FamilyDisplayItem> { clickedItem };

            // Header
            string headerText = selectedFamilies.Count == 1
                ? "Move \"" + selectedFamilies[0].FamilyName + "\" to:"
                : $"Move {selectedFamilies.Count} families to:";

            var menu = new ContextMenu { FontSize = 12 };

            var menuHeader = new MenuItem { Header = headerText, IsEnabled = false, FontWeight = FontWeights.SemiBold };
            menu.Items.Add(menuHeader);
            menu.Items.Add(new Separator());

            // All categories (existing + new)
            foreach (var targetCat in _categoryMgr.GetAllCategoryNames())
            {
                // Skip if ALL selected families are from this category
                if (selectedFamilies.All(s => s.CategoryName == targetCat)) continue;

                var item = new MenuItem { Header = targetCat };
                // The list and the target name are copied per menu item, so each Click handler
                // keeps its own values.
                var itemsToMove = selectedFamilies.ToList();
                var dst = targetCat;

                item.Click += async (s2, args) =>
                {
                    try
                    {
                        // Move each selected family (all instances) to target category
                        foreach (var fam in itemsToMove)
                        {
                            // Families already in the target are skipped when the selection spans
                            // several categories.
                            if (fam.CategoryName != dst)
                                _categoryMgr.MoveFamilyElements(fam.FamilyName, fam.CategoryName, dst);
                        }

                        // Clear selection
                        foreach (var cat in _displayItems)
                            foreach (var fam in cat.Families)
                                fam.IsSelected = false;

                        // Rebuild viewport — _categoryMgr.GetExportDictionary() is source of truth
                        await RebuildViewport();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Move failed: {ex.Message}");
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                        // The overlay is hidden and Export re-enabled on failure, so the window
                        // does not stay blocked.
                        ExportBtn.IsEnabled = true;
                    }
                };

                menu.Items.Add(item);
            }

            // New Category option
            menu.Items.Add(new Separator());
            var newCatItem = new MenuItem { Header = "New Category..." };
            // Only creates a category. Moving families into it takes another right-click once it
            // exists.
            newCatItem.Click += (s2, args) => NewCategory_Click(s2, args);
            menu.Items.Add(newCatItem);

            // Attaching the menu to the row and opening it directly, with the event marked
            // handled, shows it at once instead of leaving it to default right-click processing.
            fe.ContextMenu = menu;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void NewCategory_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Window
            {
                Title = "New Category",
                Width = 320, Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                Background = new SolidColorBrush(Color.FromRgb(245, 245, 245))
            };

            var panel = new StackPanel { Margin = new Thickness(16) };
            var lbl = new TextBlock
            {
                Text = "Category name:",
                Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var box = new TextBox
            {
                FontSize = 13,
                Height = 30,
                Background = new SolidColorBrush(Colors.White),
                Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(208, 208, 208)),
                Padding = new Thickness(6, 4, 6, 4)
            };
            var btn = new Button
            {
                Content = "Create",
                Height = 32,
                Width = 90,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Color.FromRgb(56, 142, 60))
            };
            // Setting DialogResult closes the modal dialog, so ShowDialog returns true. Closing
            // any other way returns false or null.
            btn.Click += (s, args) => { dlg.DialogResult = true; };
            panel.Children.Add(lbl);
            panel.Children.Add(box);
            panel.Children.Add(btn);
            dlg.Content = panel;
            // The dialog is not shown yet at this point; the input box is given focus before
            // ShowDialog is called.
            box.Focus();

            // Blank or whitespace names are ignored silently. Names are trimmed before use.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(box.Text))
            {
                string name = box.Text.Trim();
                // A false result means the manager refused the name, reported to the user as a
                // duplicate.
                if (_categoryMgr.CreateCategory(name))
                    MessageBox.Show($"Category \"{name}\" created.\n\nRight-click a family to move it here.", "Category Created");
                else
                    MessageBox.Show("A category with that name already exists.", "Duplicate");
            }
        }


        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Lets the caller tell Export from Cancel or a closed window. Setting DialogResult
            // also closes the dialog.
            ExportConfirmed = true;
            DialogResult = true;
        }

        /// <summary>
        /// Get the export dictionary filtered by enabled/disabled state.
        /// </summary>
        public Dictionary<string, List<Solid>> GetEnabledExportDictionary(CategoryManager mgr)
        {
            // Reads the given manager's current dictionary, not the geometry last drawn, and
            // removes only the names in _disabledCategories. Empty categories pass through, and
            // each solid list goes in as the same reference.
            var all = mgr.GetExportDictionary();
            var result = new Dictionary<string, List<Solid>>();
            foreach (var (catName, solids) in all)
            {
                if (!_disabledCategories.Contains(catName))
                    result[catName] = solids;
            }
            return result;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves ExportConfirmed false.
            DialogResult = false;
        }

        // --- Display item classes for the 3D viewport tree ---
        public class CategoryDisplayItem : System.ComponentModel.INotifyPropertyChanged
        {
            public string Name { get; set; }
            public int SolidCount { get; set; }
            public int TriangleCount { get; set; }
            public Color Color { get; set; }
            /// <summary>
            /// A new brush is built on every read from the current Color. It does not raise change
            /// notification.
            /// </summary>
            public SolidColorBrush ColorBrush => new SolidColorBrush(Color);
            public List<FamilyDisplayItem> Families { get; set; } = new List<FamilyDisplayItem>();
            private bool _isEnabled = true;
            public bool IsEnabled
            {
                get => _isEnabled;
                // PropertyChanged is raised only on a real change, so bound checkboxes do not loop
                // back into CategoryToggle_Changed.
                set { if (_isEnabled != value) { _isEnabled = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEnabled))); } }
            }
            private bool _isExpanded = false;
            public bool IsExpanded
            {
                get => _isExpanded;
                set { if (_isExpanded != value) { _isExpanded = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded))); } }
            }
            /// <summary>
            /// The "elements" count shown is SolidCount, the number of solids in the category.
            /// </summary>
            public string DisplayText => $"{Name} ({SolidCount} elements, {TriangleCount:N0} tri)";
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        // --- Family display item for tree view (selectable element list within cat) ---
        public class FamilyDisplayItem : System.ComponentModel.INotifyPropertyChanged
        {
            public string FamilyName { get; set; }
            public int ElementCount { get; set; }
            public string CategoryName { get; set; }
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                // Raises a notification so bound tree rows reflect selection changes, including
                // the reset done after a move.
                set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected))); } }
            }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        // --- Slice display item for the slice list ---
        public class SliceDisplayItem
        {
            public SliceDefinition Definition { get; set; }
            /// <summary>
            /// Reads Definition directly, so an item is only valid once Definition has been set, as
            /// AddSlice does.
            /// </summary>
            public string DisplayText => $"✂ {Definition.Name} ({Definition.Joint})";
        }
    }
}
