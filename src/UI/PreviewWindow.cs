/*
 * Drives a modal preview dialog. The constructor fills the printer, scale, quality, inflation and
 * level controls from the settings and model bounds. The Loaded handler then builds one 3D visual
 * per category from the CategoryManager's solids and raw meshes, while a checklist overlay shows
 * progress. Changing the printer or scale recomputes the scale options, print size and bed
 * outline; changing quality calls the re-extract callback and rebuilds everything; adding or
 * removing horizontal cuts swaps the whole-category visuals for per-piece containers that an
 * explode slider lifts apart. Category visibility is kept by name in a disabled set so it survives
 * every rebuild, and suppress flags stop combo-box events raised by the code itself from starting
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using HelixToolkit.Wpf;
using SyvaRio.Models;
using SyvaRio.Core;
using SyvaRio.Export;
using Color = System.Windows.Media.Color;

namespace SyvaRio.UI
{
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// Rows of the loading checklist move through these states in declaration order: Wait when
        /// the row is created, Progress while its category is being converted, and Done once it is
        /// converted, skipped or has failed.
        /// </summary>
        public enum LoadingStatus { Wait, Progress, Done }

        /// <summary>
        /// One row of the loading overlay. It raises PropertyChanged itself because the rows are
        /// already bound while RebuildViewport changes their state between awaits.
        /// </summary>
        public class LoadingChecklistItem : System.ComponentModel.INotifyPropertyChanged
        {
            public string Name { get; set; }
            public SolidColorBrush ColorBrush { get; set; }

            private LoadingStatus _status = LoadingStatus.Wait;
            /// <summary>
            /// The setter also raises change notices for every derived property, since StatusGlyph,
            /// StatusBrush, RowOpacity and ProgressText are computed from _status and the bindings
            /// would otherwise keep stale values. An equal value returns early, so no notice fires.
            /// </summary>
            public LoadingStatus Status
            {
                get => _status;
                set
                {
                    if (_status == value) return;
                    _status = value;
                    Raise(nameof(Status));
                    Raise(nameof(StatusGlyph));
                    Raise(nameof(StatusBrush));
                    Raise(nameof(RowOpacity));
                    Raise(nameof(ProgressText));
                }
            }

            private int _triangleCount;
            /// <summary>
            /// ProgressText depends on this count too, so both names are raised. RebuildViewport
            /// sets the count before Status becomes Done, and ProgressText stays empty until then.
            /// </summary>
            public int TriangleCount
            {
                get => _triangleCount;
                set
                {
                    if (_triangleCount == value) return;
                    _triangleCount = value;
                    Raise(nameof(TriangleCount));
                    Raise(nameof(ProgressText));
                }
            }

            public string StatusGlyph
            {
                get
                {
                    return _status switch
                    {
                        LoadingStatus.Progress => "◐",
                        LoadingStatus.Done => "✓",
                        _ => "○"
                    };
                }
            }

            /// <summary>
            /// The Progress brush is created anew on each read; the other two states return shared
            /// system brushes.
            /// </summary>
            public Brush StatusBrush
            {
                get
                {
                    return _status switch
                    {
                        LoadingStatus.Progress => new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
                        LoadingStatus.Done => Brushes.Green,
                        _ => Brushes.Gray
                    };
                }
            }

            public double RowOpacity =>
                _status == LoadingStatus.Wait ? 0.55 : 1.0;

            /// <summary>
            /// Shows the count only for finished rows with at least one triangle, e.g. 12345
            /// becomes "12,345 tri" with N0 grouping under the current culture. Skipped or failed
            /// rows keep the count at zero and show nothing.
            /// </summary>
            public string ProgressText =>
                _status == LoadingStatus.Done && _triangleCount > 0
                    ? _triangleCount.ToString("N0") + " tri"
                    : "";

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Row model for the scale combo. BuildScaleDisplayItems picks its brushes from the fit
        /// result, and ToString returns Name, so any place that renders the item as plain text
        /// shows the scale name.
        /// </summary>
        public class ScaleDisplayItem { public string Name { get; set; } public string DimsText { get; set; } public string FitGlyph { get; set; } public Brush NameBrush { get; set; } public Brush DimsBrush { get; set; } public Brush FitBrush { get; set; } public override string ToString() => Name; }

        /// <summary>
        /// One checkbox row in the inflation exclude list. IsExcluded is written by a two-way
        /// binding and copied into _inflationExcluded by InflationExclude_Changed.
        /// </summary>
        public class InflationExcludeItem
        {
            public string Name { get; set; }
            public bool IsExcluded { get; set; }
        }

        /// <summary>
        /// Zero when inflation is off, otherwise nozzle diameter times wall loops. With the
        /// defaults, 0.4 mm × 2 gives 0.8 mm, which AnalyzePrintability uses as the target
        /// thickness.
        /// </summary>
        public double EffectiveMinThicknessMm =>
            !InflationEnabled ? 0 : _nozzleDiameterMm * _wallLoopCount;

        /// <summary>
        /// Read straight from the checkboxes rather than from cached fields, so the values reflect
        /// the controls at the moment the caller reads them after the dialog closes.
        /// </summary>
        public bool InflationEnabled => InflationCheckBox?.IsChecked == true;
        public double NozzleDiameterMm => _nozzleDiameterMm;
        public int WallLoopCount => _wallLoopCount;
        /// <summary>
        /// Returns a new set on each read, so callers can change it without touching the window's
        /// own exclusions.
        /// </summary>
        public HashSet<string> InflationExcludedCategories => new(_inflationExcluded);
        public Quality SelectedQuality => _currentQuality;
        public CategoryManager? CurrentCategoryManager => _categoryMgr;
        public bool MeshCleanupEnabled => MeshCleanupCheckBox?.IsChecked == true;

        /// <summary>
        /// Index-aligned with NozzleCombo's items: PopulateInflationControls adds one entry per
        /// value in this order, and InflationConfig_Changed maps SelectedIndex back into this
        /// array.
        /// </summary>
        private static readonly double[] NozzleSizes =
        [
            0.25, 0.40, 0.60, 0.80
        ];

        /// <summary>
        /// Index-aligned with WallLoopsCombo in the same way as NozzleSizes.
        /// </summary>
        private static readonly int[] WallLoopOptions = [1, 2, 3];

        // Common 3D printer models with build volumes (W × D × H in mm)
        private static readonly (string name, double w, double d, double h)[] Printers =
        [
            // --- Bambu Lab ---
            ("Bambu Lab A1 Mini",              180, 180, 180),
            ("Bambu Lab A1",                   256, 256, 256),
            ("Bambu Lab P1S",                  256, 256, 256),
            ("Bambu Lab P2S",                  256, 256, 256),
            ("Bambu Lab X1 Carbon",            256, 256, 256),
            ("Bambu Lab X1E",                  256, 256, 256),
            ("Bambu Lab H2D (Dual Nozzle)",    300, 320, 325),
            ("Bambu Lab H2D (Single Nozzle)",  325, 320, 325),
            ("Bambu Lab H2S",                  340, 320, 340),
            ("Bambu Lab H2C",                  300, 320, 325),
            // --- Prusa Research ---
            ("Prusa MINI+",                    180, 180, 180),
            ("Prusa MK4S",                     250, 210, 220),
            ("Prusa CORE One",                 250, 220, 270),
            ("Prusa CORE One L",               300, 300, 330),
            ("Prusa XL (5-tool)",              360, 360, 360),
            // --- Creality ---
            ("Creality Ender 3 V3",            220, 220, 250),
            ("Creality Ender 3 V3 Plus",       300, 300, 330),
            ("Creality K1",                    220, 220, 250),
            ("Creality K1 Max",                300, 300, 300),
            ("Creality K2 Plus",               350, 350, 350),
            ("Creality CR-10 SE",              220, 220, 250),
            ("Creality CR-M4",                 450, 450, 470),
            // --- Snapmaker ---
            ("Snapmaker A350T",                320, 350, 325),
            ("Snapmaker Artisan",              400, 400, 400),
            ("Snapmaker J1s",                  300, 200, 200),
            ("Snapmaker U1",                   270, 270, 270),
        ];

        /// <summary>
        /// Warning texts in insertion order. AddWarning drops exact duplicates, and RebuildViewport
        /// clears the list at the start of every rebuild.
        /// </summary>
        private readonly List<string> _warnings = [];
        /// <summary>
        /// Replaced, together with _categoryMgr, when a quality change re-extracts the model.
        /// </summary>
        private ExportResults _results;
        /// <summary>
        /// Printer_Changed writes the printer name and bed size into this object; the scale, fit
        /// and bed-outline code read them back from here.
        /// </summary>
        private readonly ExportSettings _settings;
        private readonly BoundingBoxXYZ _modelBounds;
        private CategoryManager? _categoryMgr;
        /// <summary>
        /// Derived once from the model bounds in the constructor and passed unchanged to every
        /// CreateCategoryVisual call, so whole-category and per-piece visuals share one placement.
        /// _minZ is also the base that cut-plane heights are measured from.
        /// </summary>
        private readonly double _minZ;
        private readonly double _midX;
        private readonly double _midY;
        private Quality _currentQuality = Quality.Standard;
        /// <summary>
        /// Null when the caller gave no re-extraction callback. That leaves the quality combo
        /// disabled and makes Quality_Changed return early.
        /// </summary>
        private readonly Func<Quality, (ExportResults, CategoryManager)>? _reExtract;
        private double _nozzleDiameterMm = 0.4;
        private int _wallLoopCount = 2;
        /// <summary>
        /// Category names excluded from inflation. It can hold names the current CategoryManager no
        /// longer reports, and RefreshInflationExcludeList keeps showing those as checked rows.
        /// </summary>
        private readonly HashSet<string> _inflationExcluded = [];
        private readonly List<InflationExcludeItem> _inflationExcludeItems = [];

        /// <summary>
        /// Whole-category visuals keyed by category name. They stay here while cuts are active and
        /// are only detached from the viewport, so RebuildPieces can put them back when the last
        /// cut is removed.
        /// </summary>
        private readonly Dictionary<string, ModelVisual3D> _categoryVisuals = [];
        /// <summary>
        /// Names of categories the user unchecked. Keyed by name rather than by visual, so the
        /// choice survives RebuildViewport, piece rebuilds and quality changes;
        /// GetEnabledExportDictionary filters by it.
        /// </summary>
        private readonly HashSet<string> _disabledCategories = [];
        private readonly List<CategoryDisplayItem> _displayItems = [];
        /// <summary>
        /// AddSlice keeps this list sorted by cut elevation. Plane visuals are built in this order,
        /// so the i-th plane's explode offset follows its position here.
        /// </summary>
        private readonly List<SliceDisplayItem> _sliceItems = [];
        private List<(string Name, double Z)> _levels = [];
        private readonly List<ModelVisual3D> _slicePlaneVisuals = [];
        /// <summary>
        /// One entry per piece that produced at least one visual; empty when no cuts exist.
        /// </summary>
        private readonly List<PieceVisualEntry> _pieceVisuals = [];

        /// <summary>
        /// Follows the built pieces rather than the cut list. When cuts exist but yield no visible
        /// piece, this is false while HasAnyCut is true, and category toggles then act on the
        /// detached whole-category visuals.
        /// </summary>
        private bool InPiecesMode => _pieceVisuals.Count > 0;

        /// <summary>
        /// Pairs a sliced piece with its container visual and its per-category child visuals.
        /// Children of disabled categories are built but kept here unattached, so toggling can
        /// attach them without a rebuild.
        /// </summary>
        private class PieceVisualEntry
        {
            public SlicedPiece Piece;
            public ModelVisual3D Container;
            public Dictionary<string, ModelVisual3D> CategoryChildren = new();
        }

        /// <summary>
        /// Set only by Export_Click; closing with Cancel, Escape or the title bar leaves it false.
        /// </summary>
        public bool ExportConfirmed { get; private set; }
        public double SelectedScaleFactor => _scaleFactor;
        public string SelectedScaleName => _scaleName;

        /// <summary>
        /// Built from the sorted _sliceItems on each read, so callers get cuts in ascending
        /// elevation order.
        /// </summary>
        public List<SliceDefinition> SliceDefinitions =>
            _sliceItems.Select(s => s.Definition).ToList();

        /// <summary>
        /// Zero until the first ApplySelectedScale; UpdateBedOutline draws nothing while it is not
        /// positive.
        /// </summary>
        private double _scaleFactor;
        private string _scaleName;
        private List<ScaleDefinition> _scaleOptions;
        /// <summary>
        /// Used only when the previous selection's name cannot be matched after the scale list is
        /// rebuilt.
        /// </summary>
        private readonly string _preferredScaleName;
        /// <summary>
        /// The suppress flags guard handlers against SelectionChanged events the code raises itself
        /// by setting SelectedIndex or ItemsSource. WPF raises those events synchronously, so each
        /// flag is set just before the assignment and cleared just after.
        /// </summary>
        private bool _suppressScaleEvent;
        /// <summary>
        /// Set only after the first RebuildViewport finishes without an exception; until then
        /// Quality_Changed ignores selections.
        /// </summary>
        private bool _initialLoadComplete;
        /// <summary>Raised by each RebuildViewport; an older rebuild that sees it changed stops.</summary>
        private int _rebuildGeneration;
        private bool _suppressQualityEvent;
        private bool _isDarkTheme;
        private bool _warningsExpanded;
        private bool _suppressInflationEvent;
        private ModelVisual3D _bedOutlineVisual;

        /// <summary>
        /// Explode gap in millimetres per piece index, copied from the slider.
        /// </summary>
        private double _liftMm;
#pragma warning disable CS0414 // assigned but never read
        private double _modelHeightMm;
#pragma warning restore CS0414

        /// <summary>
        /// Order matters here. InitializeComponent must run before any named control is touched.
        /// ApplyTheme runs before the scale list is built because BuildScaleDisplayItems reads the
        /// themed brushes. The fields must be assigned before the Populate calls read them.
        /// </summary>
        public PreviewWindow(
            ExportResults results,
            ExportSettings settings,
            BoundingBoxXYZ modelBounds,
            CategoryManager categoryMgr,
            List<(string Name, double Z)>? levels = null,
            string? preferredScaleName = null,
            Quality initialQuality = Quality.Standard,
            Func<Quality, (ExportResults, CategoryManager)>? reExtractCallback = null,
            bool isDarkTheme = false,
            bool initialMeshCleanupEnabled = true,
            bool initialInflationEnabled = false,
            double nozzleDiameterMm = 0.4,
            int wallLoopCount = 2,
            IEnumerable<string>? inflationExcludedCategories = null)
        {
            InitializeComponent();

            _preferredScaleName = preferredScaleName;
            _isDarkTheme = isDarkTheme;
            ApplyTheme(_isDarkTheme);

            MeshCleanupCheckBox.IsChecked = initialMeshCleanupEnabled;

            _nozzleDiameterMm = nozzleDiameterMm;
            _wallLoopCount = wallLoopCount;
            if (inflationExcludedCategories != null)
                foreach (var cat in inflationExcludedCategories)
                    _inflationExcluded.Add(cat);
            // Setting IsChecked from code does not raise the checkbox's Click event, so the
            // details panel visibility is set later in PopulateInflationControls instead.
            InflationCheckBox.IsChecked = initialInflationEnabled;

            _results = results;
            _settings = settings;
            _modelBounds = modelBounds;
            _categoryMgr = categoryMgr;
            _minZ = modelBounds.Min.Z;
            _midX = (modelBounds.Min.X + modelBounds.Max.X) * 0.5;
            _midY = (modelBounds.Min.Y + modelBounds.Max.Y) * 0.5;
            _currentQuality = initialQuality;
            _reExtract = reExtractCallback;

            // The model size is shown in feet straight from the bounds; print sizes elsewhere
            // convert with 304.8 mm per foot and the scale factor.
            var w = modelBounds.Max.X - modelBounds.Min.X;
            var d = modelBounds.Max.Y - modelBounds.Min.Y;
            var h = modelBounds.Max.Z - modelBounds.Min.Z;
            ModelDimsText.Text = $"Model: {w:F1}' × {d:F1}' × {h:F1}'";

            // The printer dropdown is filled first because selecting its index raises
            // Printer_Changed, which copies that printer's bed size into _settings before the
            // scale options are computed from it.
            PopulatePrinterDropdown();
            PopulateScaleDropdown();
            PopulateQualityDropdown();
            PopulateInflationControls();
            PopulateLevelDropdown(levels);
            // Export stays disabled until RebuildViewport has produced a preview, or until the
            // first load fails.
            ExportBtn.IsEnabled = false;

            // The first rebuild waits for Loaded, so the window and its loading overlay are on
            // screen before category conversion starts on the UI thread.
            Loaded += async (s, e) =>
            {
                try
                {
                    await RebuildViewport();
                    _initialLoadComplete = true;
                }
                catch (Exception ex)
                {
                    // If the first rebuild throws, the overlay is hidden and Export is enabled
                    // anyway. _initialLoadComplete stays false, so quality changes are still
                    // ignored.
                    LoadingStatusText.Text = "Error: " + ex.Message;
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    ExportBtn.IsEnabled = true;
                }
            };
            // Fills the cuts summary with its empty state, "0 cuts · 1 piece".
            RebuildCutsList();
        }

        /// <summary>
        /// Fills the nozzle and wall combos and the exclude list from the fields. The inflation
        /// suppress flag keeps the SelectedIndex assignments from writing back through
        /// InflationConfig_Changed.
        /// </summary>
        private void PopulateInflationControls()
        {
            _suppressInflationEvent = true;

            NozzleCombo.Items.Clear();
            foreach (var n in NozzleSizes)
                NozzleCombo.Items.Add($"{n:F2} mm");

            // Array.IndexOf compares doubles exactly, so a diameter not in NozzleSizes, such as
            // 0.5, falls back to index 1 for display. _nozzleDiameterMm itself keeps the passed
            // value until the user picks a nozzle.
            var nozzleIdx = Array.IndexOf(NozzleSizes, _nozzleDiameterMm);
            NozzleCombo.SelectedIndex = nozzleIdx >= 0 ? nozzleIdx : 1;

            WallLoopsCombo.Items.Clear();
            foreach (var wl in WallLoopOptions)
                WallLoopsCombo.Items.Add(wl.ToString());

            var wallIdx = Array.IndexOf(WallLoopOptions, _wallLoopCount);
            // Wall loops use the same fallback: a count outside 1–3 shows as 2, but the field
            // keeps the passed count.
            WallLoopsCombo.SelectedIndex = wallIdx >= 0 ? wallIdx : 1;

            InflationDetailsPanel.Visibility =
                InflationCheckBox.IsChecked == true
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            RefreshInflationExcludeList();
            UpdateMinThicknessText();

            _suppressInflationEvent = false;
        }

        /// <summary>
        /// Lists the manager's categories first, then any excluded names the manager does not
        /// report, so an exclusion stays visible and kept even when its category is missing. The
        /// seen set drops duplicates across both passes.
        /// </summary>
        private void RefreshInflationExcludeList()
        {
            _inflationExcludeItems.Clear();

            var seen = new HashSet<string>();
            if (_categoryMgr != null)
            {
                foreach (var cat in _categoryMgr.GetAllCategoryNames())
                {
                    if (!seen.Add(cat)) continue;
                    _inflationExcludeItems.Add(new InflationExcludeItem
                    {
                        Name = cat,
                        IsExcluded = _inflationExcluded.Contains(cat)
                    });
                }
            }

            foreach (var cat in _inflationExcluded)
            {
                if (!seen.Add(cat)) continue;
                _inflationExcludeItems.Add(new InflationExcludeItem
                {
                    Name = cat,
                    IsExcluded = true
                });
            }

            // The source is a plain List that raises no change notices, so ItemsSource is cleared
            // and reassigned to make the ItemsControl regenerate its rows.
            InflationExcludeList.ItemsSource = null;
            InflationExcludeList.ItemsSource = _inflationExcludeItems;
        }

        /// <summary>
        /// Shows nozzle times loops even when inflation is off, e.g. 0.60 mm with 3 walls reads
        /// "Min thickness: 1.80 mm". EffectiveMinThicknessMm is the value that becomes zero when
        /// inflation is disabled.
        /// </summary>
        private void UpdateMinThicknessText()
        {
            var minThickness = _nozzleDiameterMm * _wallLoopCount;
            MinThicknessText.Text =
                $"Min thickness: {minThickness:F2} mm";
        }

        /// <summary>
        /// Only shows or hides the details. The printability warnings are recomputed on the next
        /// RebuildViewport, not here.
        /// </summary>
        private void InflationToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressInflationEvent) return;

            InflationDetailsPanel.Visibility =
                InflationCheckBox.IsChecked == true
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// Both combos share this handler, so both fields are re-read whichever one changed. A
        /// negative index leaves its field unchanged.
        /// </summary>
        private void InflationConfig_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressInflationEvent) return;

            if (NozzleCombo.SelectedIndex >= 0)
                _nozzleDiameterMm = NozzleSizes[NozzleCombo.SelectedIndex];

            if (WallLoopsCombo.SelectedIndex >= 0)
                _wallLoopCount = WallLoopOptions[WallLoopsCombo.SelectedIndex];

            UpdateMinThicknessText();
        }

        /// <summary>
        /// Wired to each row's Click. By then the two-way binding has already written the new
        /// IsChecked into the row, so the set is rebuilt from all rows in one pass.
        /// </summary>
        private void InflationExclude_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressInflationEvent) return;

            _inflationExcluded.Clear();
            foreach (var item in _inflationExcludeItems)
            {
                if (item.IsExcluded)
                    _inflationExcluded.Add(item.Name);
            }
        }

        /// <summary>
        /// The combo order must match the Quality enum's numeric values, because selection is
        /// mapped with (int)_currentQuality here and cast back in Quality_Changed.
        /// </summary>
        private void PopulateQualityDropdown()
        {
            _suppressQualityEvent = true;
            QualityCombo.Items.Clear();
            QualityCombo.Items.Add(Quality.Draft.ToDisplayName());
            QualityCombo.Items.Add(Quality.Standard.ToDisplayName());
            QualityCombo.Items.Add(Quality.HighDetail.ToDisplayName());
            QualityCombo.SelectedIndex = (int)_currentQuality;
            QualityCombo.IsEnabled = _reExtract != null;
            _suppressQualityEvent = false;
        }

        /// <summary>
        /// An async void event handler. Exceptions from the re-extraction and from the rebuild are
        /// caught below.
        /// </summary>
        private async void Quality_Changed(object? sender, SelectionChangedEventArgs e)
        {
            // The guards skip, in order: self-raised events, changes before the first load
            // finished, a missing callback, a cleared selection, and reselecting the quality
            // already in use.
            if (_suppressQualityEvent) return;
            if (!_initialLoadComplete) return;
            if (_reExtract == null) return;
            if (QualityCombo.SelectedIndex < 0) return;
            var newQuality = (Quality)QualityCombo.SelectedIndex;
            if (newQuality == _currentQuality) return;

            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingStatusText.Text = $"Re-extracting at {newQuality.ToDisplayName()}...";
            QualityNoteText.Text = $"Re-extracting at {newQuality.ToDisplayName()}...";
            QualityNoteText.Visibility = Visibility.Visible;
            QualityCombo.IsEnabled = false;
            ExportBtn.IsEnabled = false;
            // Yields once at Render priority so the overlay and notes paint before _reExtract,
            // which runs synchronously on the UI thread and blocks it.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            try
            {
                // The fields are replaced only after the callback returns, so a throwing callback
                // leaves the previous results, manager and quality in place.
                var (newResults, newCatMgr) = _reExtract(newQuality);
                _results = newResults;
                _categoryMgr = newCatMgr;
                _currentQuality = newQuality;
                QualityNoteText.Visibility = Visibility.Collapsed;

                // RebuildViewport clears warnings, rebuilds category and piece visuals against the
                // new manager, and re-enables Export.
                await RebuildViewport();
            }
            catch (Exception ex)
            {
                QualityNoteText.Text = "Re-extraction failed: " + ex.Message;
                QualityNoteText.Foreground = System.Windows.Media.Brushes.IndianRed;
                AddWarning($"Quality change to {newQuality.ToDisplayName()} failed: {ex.Message}");
                _suppressQualityEvent = true;
                // Restores the combo to the quality still in use under the suppress flag, so the
                // rollback does not start another re-extraction.
                QualityCombo.SelectedIndex = (int)_currentQuality;
                _suppressQualityEvent = false;
                // The overlay and Export are restored here because the failed path may not have
                // reached the end of RebuildViewport, which is where they are normally restored.
                LoadingOverlay.Visibility = Visibility.Collapsed;
                ExportBtn.IsEnabled = true;
            }
            finally
            {
                // Runs on both paths. The combo was disabled during re-extraction to block
                // overlapping changes.
                QualityCombo.IsEnabled = _reExtract != null;
            }
        }

        /// <summary>
        /// Each combo entry is index-aligned with Printers, which Printer_Changed relies on. An
        /// unknown or empty saved printer name selects the first row.
        /// </summary>
        private void PopulatePrinterDropdown()
        {
            foreach (var p in Printers)
            {
                PrinterCombo.Items.Add($"{p.name} — {p.w}×{p.d}×{p.h}mm");
            }
            int match = Array.FindIndex(Printers, p => p.name == _settings.PrinterName);
            // During construction this assignment raises Printer_Changed, which overwrites the bed
            // size in _settings with the table row's values.
            PrinterCombo.SelectedIndex = match >= 0 ? match : 0;
            UpdatePrinterBedText();
        }

        /// <summary>
        /// Copies the chosen row into _settings, then rebuilds the scale list because which scales
        /// fit depends on the bed. The scale rebuild already redraws the outline through
        /// ApplySelectedScale, and the final call redraws it once more.
        /// </summary>
        private void Printer_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (PrinterCombo.SelectedIndex < 0) return;
            var p = Printers[PrinterCombo.SelectedIndex];
            _settings.PrinterName = p.name;
            _settings.BedWidthMm = p.w;
            _settings.BedDepthMm = p.d;
            _settings.BedHeightMm = p.h;
            UpdatePrinterBedText();
            PopulateScaleDropdown();
            UpdateBedOutline();
        }

        private void UpdatePrinterBedText()
        {
            PrinterBedText.Text = $"Bed: {_settings.BedWidthMm}×{_settings.BedDepthMm}×{_settings.BedHeightMm}mm";
        }

        // ------- Scale -------

        private void PopulateScaleDropdown()
        {
            // Suppressed so that replacing ItemsSource and setting SelectedIndex do not run
            // Scale_Changed, which would rebuild the viewport. ApplySelectedScale is called
            // explicitly at the end instead.
            _suppressScaleEvent = true;
            // Remembered before the list is replaced, so the same scale stays selected when it is
            // still offered, for example after a printer change.
            var prevName = _scaleName;

            // ScaleCalculator supplies the options for these bounds and bed size. A custom entry
            // added by ApplyCustomScale is not in the new list, so a custom selection falls
            // through to the preferred scale or to the first one that fits.
            _scaleOptions = ScaleCalculator.BuildScaleOptions(
                _modelBounds,
                _settings.BedWidthMm,
                _settings.BedDepthMm,
                _settings.BedHeightMm);

            // Build display items using current theme brushes
            var displayItems = BuildScaleDisplayItems(_scaleOptions);
            ScaleCombo.ItemsSource = displayItems;

            // Try to match previous selection by name first
            int idx = -1;
            if (prevName != null)
                idx = _scaleOptions.FindIndex(o => o.Name == prevName);
            // Otherwise try the preferred scale passed in by the caller
            if (idx < 0 && !string.IsNullOrEmpty(_preferredScaleName))
                idx = _scaleOptions.FindIndex(o => o.Name == _preferredScaleName);
            // Fallback: first option that fits
            if (idx < 0)
                idx = _scaleOptions.FindIndex(o => o.FitsOnBed);

            // Math.Max(0, idx) selects the first option when no name matched and nothing fits the
            // bed.
            ScaleCombo.SelectedIndex = Math.Max(0, idx);
            _suppressScaleEvent = false;
            ApplySelectedScale();
        }

        /// <summary>
        /// Row colours follow the fit result. Fitting rows get normal text, faint dimensions and a
        /// green check; rows that don't fit get a muted name and danger-coloured dimensions and
        /// cross.
        /// </summary>
        private List<ScaleDisplayItem> BuildScaleDisplayItems(
            List<ScaleDefinition> opts)
        {
            // The direct indexer reads require these keys to exist in the window resources as
            // Brush values; ApplyTheme keeps them as SolidColorBrush.
            var textBrush = (Brush)Resources["TextBrush"];
            var mutedBrush = (Brush)Resources["MutedTextBrush"];
            var faintBrush = (Brush)Resources["FaintTextBrush"];
            var dangerBrush = (Brush)Resources["DangerBrush"];
            var greenBrush = Brushes.Green;

            var items = new List<ScaleDisplayItem>();
            foreach (var o in opts)
            {
                // F0 rounds to whole millimetres, e.g. 152.4 × 91.44 × 36.6 shows as "152×91×37
                // mm".
                items.Add(new ScaleDisplayItem
                {
                    Name = o.Name,
                    DimsText = $"{o.PrintWidthMm:F0}×{o.PrintDepthMm:F0}×{o.PrintHeightMm:F0} mm",
                    FitGlyph = o.FitsOnBed ? "✓" : "✗",
                    NameBrush = o.FitsOnBed ? textBrush : mutedBrush,
                    DimsBrush = o.FitsOnBed ? faintBrush : dangerBrush,
                    FitBrush = o.FitsOnBed ? greenBrush : dangerBrush
                });
            }
            return items;
        }

        /// <summary>
        /// Unlike a printer change, a scale change rebuilds the whole viewport, since every visual
        /// is generated at _scaleFactor.
        /// </summary>
        private async void Scale_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressScaleEvent || ScaleCombo.SelectedIndex < 0) return;
            ApplySelectedScale();
            try { await RebuildViewport(); }
            catch (Exception ex) { ShowRebuildFailure("Scale change", ex); }
        }

        /// <summary>
        /// The legend lists only enabled categories, sorted by name. Clearing ItemsSource first
        /// makes the ItemsControl pick up the new list.
        /// </summary>
        private void RefreshLegend()
        {
            var enabled = _displayItems
                .Where(d => d.IsEnabled)
                .OrderBy(d => d.Name)
                .ToList();
            LegendList.ItemsSource = null;
            LegendList.ItemsSource = enabled;
            LegendOverlay.Visibility = enabled.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Toggles the legend body and swaps the button glyph between minus when expanded and plus
        /// when collapsed.
        /// </summary>
        private void LegendToggle_Click(object sender, RoutedEventArgs e)
        {
            var collapsed = LegendBody.Visibility == Visibility.Collapsed;
            LegendBody.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
            LegendCollapseBtn.Content = collapsed ? "−" : "+";
        }

        /// <summary>
        /// PreviewKeyDown sees keys before the focused control. Shortcuts are skipped while a
        /// TextBox or ComboBox has focus, so letters such as A, F or N can still be typed into the
        /// scale, height or level boxes.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox) return;

            switch (e.Key)
            {
                case Key.Escape:
                    // When the window was shown with ShowDialog, setting DialogResult closes it.
                    DialogResult = false;
                    e.Handled = true;
                    break;
                case Key.F:
                    Viewport?.ZoomExtents();
                    e.Handled = true;
                    break;
                case Key.A:
                    SelectAll_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.N:
                    SelectNone_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        }

        private void CustomScale_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) ApplyCustomScale();
        }

        private void CustomScale_Apply(object? sender, RoutedEventArgs e)
        {
            ApplyCustomScale();
        }

        /// <summary>
        /// Empty input only hides any earlier error. Invalid input shows an error; in both cases
        /// the current scale is kept.
        /// </summary>
        private async void ApplyCustomScale()
        {
            var text = CustomScaleBox.Text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                ShowCustomScaleError(null);
                return;
            }

            // NaN and non-positive divisors are rejected after parsing, and TryParseScaleDivisor
            // already refuses zero and negative inputs.
            if (!TryParseScaleDivisor(text, out double divisor) || divisor <= 0 || double.IsNaN(divisor))
            {
                ShowCustomScaleError("Enter a positive divisor (e.g. 100, 1:100, 1/100).");
                return;
            }

            // A divisor of 100 gives factor 0.01, so a model 50 ft wide prints 50 × 0.01 × 304.8 =
            // 152.4 mm wide.
            double factor = 1.0 / divisor;

            double modelWidthFt  = _modelBounds.Max.X - _modelBounds.Min.X;
            double modelDepthFt  = _modelBounds.Max.Y - _modelBounds.Min.Y;
            double modelHeightFt = _modelBounds.Max.Z - _modelBounds.Min.Z;
            double printW = modelWidthFt  * factor * ScaleCalculator.FeetToMm;
            double printD = modelDepthFt  * factor * ScaleCalculator.FeetToMm;
            double printH = modelHeightFt * factor * ScaleCalculator.FeetToMm;

            // A custom scale is checked against all three bed dimensions.
            bool fits = printW <= _settings.BedWidthMm && printD <= _settings.BedDepthMm && printH <= _settings.BedHeightMm;

            // G6 keeps up to six significant digits. "1/100" and "100" both give the name "Custom
            // 1:100", and "2:5" gives "Custom 1:2.5".
            var custom = new ScaleDefinition
            {
                Name        = $"Custom 1:{divisor:G6}",
                Factor      = factor,
                PrintWidthMm  = printW,
                PrintDepthMm  = printD,
                PrintHeightMm = printH,
                FitsOnBed   = fits,
            };

            _suppressScaleEvent = true;
            // At most one custom entry exists: earlier ones are removed by name prefix and the new
            // one goes to the top, so index 0 selects it.
            _scaleOptions.RemoveAll(o => o.Name.StartsWith("Custom 1:"));
            _scaleOptions.Insert(0, custom);

            // The display list is rebuilt from _scaleOptions so the combo's indices stay aligned
            // with it; ApplySelectedScale indexes _scaleOptions by SelectedIndex.
            ScaleCombo.ItemsSource = BuildScaleDisplayItems(_scaleOptions);
            ScaleCombo.SelectedIndex = 0;
            _suppressScaleEvent = false;

            ShowCustomScaleError(null);
            ApplySelectedScale();
            try { await RebuildViewport(); }
            catch (Exception ex) { ShowRebuildFailure("Scale change", ex); }
        }

        private void ShowCustomScaleError(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                CustomScaleErrorText.Visibility = Visibility.Collapsed;
                CustomScaleErrorText.Text = "";
            }
            else
            {
                CustomScaleErrorText.Text = message;
                CustomScaleErrorText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Accepts "a:b" or "a/b" as a ratio and returns b/a, e.g. "1:100" gives 100 and "2:100"
        /// gives 50. A bare number n gives n when n ≥ 1 and 1/n below 1, so "100" and "0.01" both
        /// give 100. Parsing uses the invariant culture, so the decimal separator is always a
        /// point.
        /// </summary>
        private static bool TryParseScaleDivisor(string? text, out double divisor)
        {
            divisor = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string trimmed = text.Trim();
            // Only the first ':' or '/' splits the text. The colonIdx > 0 test sends text that
            // starts with a separator, such as ":100", to the plain-number branch, where it fails
            // to parse.
            int colonIdx = trimmed.IndexOfAny(new[] { ':', '/' });

            if (colonIdx > 0)
            {
                string left = trimmed.Substring(0, colonIdx).Trim();
                string right = trimmed.Substring(colonIdx + 1).Trim();
                if (!double.TryParse(left, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double a)) return false;
                if (!double.TryParse(right, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double b)) return false;
                if (a <= 0 || b <= 0) return false;
                // A ratio such as "100:1" gives a divisor of 0.01, which is a factor of 100.
                // Enlargements are therefore possible only through the ratio form; a bare number
                // below 1 always becomes its reciprocal.
                divisor = b / a;
                return divisor > 0;
            }
            else
            {
                if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double n)) return false;
                if (n <= 0) return false;
                divisor = n >= 1.0 ? n : 1.0 / n;
                return divisor > 0;
            }
        }

        /// <summary>
        /// Reads the option at the combo's index, so _scaleOptions and ScaleCombo.ItemsSource must
        /// stay in the same order. It stores the factor and name that the public properties return.
        /// </summary>
        private void ApplySelectedScale()
        {
            if (ScaleCombo.SelectedIndex < 0 || _scaleOptions == null) return;
            var opt = _scaleOptions[ScaleCombo.SelectedIndex];
            _scaleFactor = opt.Factor;
            _scaleName = opt.Name;

            // Feet times 304.8 gives millimetres, which the scale factor then shrinks; these
            // values match the dimensions shown in the scale rows.
            double w = (_modelBounds.Max.X - _modelBounds.Min.X) * ScaleCalculator.FeetToMm * opt.Factor;
            double d = (_modelBounds.Max.Y - _modelBounds.Min.Y) * ScaleCalculator.FeetToMm * opt.Factor;
            double h = (_modelBounds.Max.Z - _modelBounds.Min.Z) * ScaleCalculator.FeetToMm * opt.Factor;
            PrintDimsText.Text = $"Print: {w:F0} × {d:F0} × {h:F0} mm";

            UpdateBedOutline();
        }

        // ------- Viewport -------

        private async System.Threading.Tasks.Task RebuildViewport()
        {
            int generation = ++_rebuildGeneration;
            // Everything from the previous build is detached first: whole-category visuals,
            // per-piece containers and display rows. Names in _disabledCategories are kept.
            foreach (var kvp in _categoryVisuals)
                Viewport.Children.Remove(kvp.Value);
            _categoryVisuals.Clear();
            _displayItems.Clear();
            ClearPieceVisuals();

            LoadingOverlay.Visibility = Visibility.Visible;
            ExportBtn.IsEnabled = false;
            // Warnings are rebuilt from scratch on each pass, so messages from earlier passes,
            // including a failed quality change, are cleared here.
            ClearWarnings();

            var groups = _categoryMgr.GetExportDictionary();
            var rawMeshGroups = _categoryMgr.GetRawMeshesDictionary();

            // Categories that exist only as raw meshes get an empty solid list, so the loop below
            // visits them too.
            foreach (var catName in rawMeshGroups.Keys)
            {
                if (!groups.ContainsKey(catName)) groups[catName] = new List<Solid>();
            }

            // Only categories with at least one solid or raw mesh get a checklist row. The loop
            // below applies the same test in the same dictionary order, which keeps
            // checklist[processed] on the right row.
            var checklist = groups
                .Where(g => g.Value.Count > 0 || (rawMeshGroups.ContainsKey(g.Key) && rawMeshGroups[g.Key].Count > 0))
                .Select(g => new LoadingChecklistItem
                {
                    Name = g.Key,
                    ColorBrush = new SolidColorBrush(ViewportHelper.GetCategoryColor(g.Key)),
                })
                .ToList();
            LoadingChecklist.ItemsSource = checklist;
            int totalCats = checklist.Count;
            int processed = 0;

            foreach (var (catName, solids) in groups)
            {
                bool hasRaw = rawMeshGroups.ContainsKey(catName) && rawMeshGroups[catName].Count > 0;
                if (solids.Count == 0 && !hasRaw) continue;

                var checklistItem = checklist[processed];
                checklistItem.Status = LoadingStatus.Progress;
                processed++;
                LoadingStatusText.Text = $"Processing {catName} ({processed} / {totalCats})";

                // Force the checklist to render Progress state before the heavy
                // mesh conversion blocks the UI thread. Without this pause, on
                // fast machines all rows snap from Wait → Done within a few ms
                // of each other and the user never sees the Progress state.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                // A rebuild started meanwhile has cleared this one's visuals and draws its own.
                if (generation != _rebuildGeneration) return;

                try
                {
                    // A category without raw meshes leaves rawMeshList null, and null is passed on
                    // unchanged.
                    rawMeshGroups.TryGetValue(catName, out var rawMeshList);
                    var visual = ViewportHelper.CreateCategoryVisual(
                        catName, solids, _scaleFactor, _minZ, _midX, _midY,
                        rawMeshList);

                    // A null visual still counts as processed and marks its row Done, but it adds
                    // no display row, so that category is absent from the tree and legend.
                    if (visual == null)
                    {
                        checklistItem.Status = LoadingStatus.Done;
                        continue;
                    }

                    // The visual is stored even for disabled categories, so re-enabling can attach
                    // it without a rebuild.
                    _categoryVisuals[catName] = visual;
                    if (!_disabledCategories.Contains(catName))
                        Viewport.Children.Add(visual);

                    int tris = 0;
                    // Triangles are counted only when the content is a single GeometryModel3D
                    // holding a MeshGeometry3D; 3,600 indices give 1,200 triangles. Any other
                    // content shape counts as 0.
                    if (visual.Content is GeometryModel3D gm && gm.Geometry is MeshGeometry3D mg)
                        tris = mg.TriangleIndices.Count / 3;

                    // Each family entry becomes a row carrying its category name, which
                    // Family_RightClick uses as the move source. Only the category named "Other"
                    // starts expanded in the tree.
                    var families = _categoryMgr.GetFamiliesInCategory(catName);
                    _displayItems.Add(new CategoryDisplayItem
                    {
                        Name = catName,
                        SolidCount = solids.Count,
                        TriangleCount = tris,
                        Color = ViewportHelper.GetCategoryColor(catName),
                        IsEnabled = !_disabledCategories.Contains(catName),
                        IsExpanded = catName == "Other",
                        Families = families.Select(kv => new FamilyDisplayItem
                        {
                            FamilyName = kv.Key,
                            ElementCount = kv.Value.Count,
                            CategoryName = catName
                        }).ToList()
                    });
                    checklistItem.TriangleCount = tris;
                    checklistItem.Status = LoadingStatus.Done;
                }
                catch (Exception ex)
                {
                    // A failing category adds a warning and is marked Done, so the loop and the
                    // overlay keep going; it gets no display row.
                    AddWarning($"Failed to render {catName} in preview: {ex.Message}");
                    checklistItem.Status = LoadingStatus.Done;
                }
            }

            // Rebinding after the loop shows all rows at once. The source is a plain List, so
            // clearing ItemsSource first forces regeneration.
            CategoryTree.ItemsSource = null;
            CategoryTree.ItemsSource = _displayItems;

            RefreshLegend();

            var totalTris = _displayItems.Sum(i => i.TriangleCount);
            // Totals come from the display rows, so categories whose visual failed or was null add
            // no triangles.
            ModelStatsText.Text = $"{_results.TrackedElements.Count} elements, {_displayItems.Count} categories, {totalTris:N0} triangles";

            // The change line is shown only when the manager reports logged changes.
            if (_categoryMgr.ChangeCount > 0)
            {
                ChangeCountText.Text = $"{_categoryMgr.ChangeCount} change(s) logged";
                ChangeCountText.Visibility = Visibility.Visible;
            }
            else
                ChangeCountText.Visibility = Visibility.Collapsed;

            // Runs on the full groups, including disabled categories, and only adds warnings.
            AnalyzePrintability(groups);

            // With cuts, the whole-category visuals are swapped for per-piece containers built
            // from ModelSlicer output, and the current explode gap is reapplied to the new
            // containers.
            if (HasAnyCut())
            {
                foreach (var kvp in _categoryVisuals)
                    Viewport.Children.Remove(kvp.Value);

                BuildPieceVisuals(groups);
                ApplyExplodeTransform();
            }

            UpdateExplodePanelVisibility();

            LoadingOverlay.Visibility = Visibility.Collapsed;
            ExportBtn.IsEnabled = true;
            UpdateSlicePlaneVisuals();
            UpdateBedOutline();
            // ZoomExtents fits the camera to everything in the viewport, including the bed outline
            // added just before.
            Viewport.ZoomExtents();
        }

        /// <summary>
        /// A non-empty cut list counts as cut even when slicing yields no visible piece; see
        /// InPiecesMode.
        /// </summary>
        private bool HasAnyCut()
        {
            return _sliceItems.Count > 0;
        }

        private void ClearPieceVisuals()
        {
            foreach (var entry in _pieceVisuals)
                Viewport.Children.Remove(entry.Container);
            _pieceVisuals.Clear();
        }

        /// <summary>
        /// Slicing runs through ModelSlicer at the current scale. Boolean failures are summed over
        /// all pieces into one warning; 5 failures with 3 recovered read "5 solid(s) failed Boolean
        /// clip — 3 recovered via mesh fallback, 2 exported uncut."
        /// </summary>
        private void BuildPieceVisuals(Dictionary<string, List<Solid>> groups)
        {
            var definitions = _sliceItems.Select(s => s.Definition).ToList();
            var pieces = ModelSlicer.SliceModel(groups, definitions, _modelBounds, _scaleFactor);

            int totalFailures = pieces.Sum(p => p.BooleanFailures);
            int totalRecovered = pieces.Sum(p => p.BooleanFailuresRecovered);
            if (totalFailures > 0)
            {
                int trulyUnrecovered = totalFailures - totalRecovered;
                var msg = totalRecovered > 0
                    ? $"{totalFailures} solid(s) failed Boolean clip — {totalRecovered} recovered via mesh fallback"
                      + (trulyUnrecovered > 0 ? $", {trulyUnrecovered} exported uncut." : ".")
                    : $"{totalFailures} solid(s) failed Boolean clip during slicing — exported uncut.";
                AddWarning(msg);
            }

            double scaleFtToMm = _scaleFactor * ScaleCalculator.FeetToMm;
            _modelHeightMm = (_modelBounds.Max.Z - _modelBounds.Min.Z) * scaleFtToMm;

            foreach (var piece in pieces)
            {
                // Empty pieces get no container and therefore no explode offset.
                if (piece.IsEmpty) continue;

                var entry = new PieceVisualEntry
                {
                    Piece = piece,
                    Container = new ModelVisual3D(),
                };

                // A category may appear only in the clipped solids or only in the recovered
                // meshes, so both key sets are merged.
                var catNames = new HashSet<string>(piece.CategorySolids.Keys);
                foreach (var cn in piece.CategoryMeshes.Keys) catNames.Add(cn);

                foreach (var catName in catNames)
                {
                    piece.CategorySolids.TryGetValue(catName, out var solids);
                    piece.CategoryMeshes.TryGetValue(catName, out var meshes);

                    bool hasSolids = solids != null && solids.Count > 0;
                    bool hasMeshes = meshes != null && meshes.Count > 0;
                    if (!hasSolids && !hasMeshes) continue;

                    // Raw meshes are not passed in piece mode; only the piece's own clipped solids
                    // and recovered meshes are drawn.
                    var visual = ViewportHelper.CreateCategoryVisual(
                        catName, solids, _scaleFactor, _minZ, _midX, _midY,
                        rawMeshes: null, triangleSoups: meshes);

                    if (visual != null)
                    {
                        entry.CategoryChildren[catName] = visual;
                        if (!_disabledCategories.Contains(catName))
                            entry.Container.Children.Add(visual);
                    }
                }

                // Pieces whose categories all failed to produce a visual are dropped, which is why
                // InPiecesMode can be false while cuts exist.
                if (entry.CategoryChildren.Count > 0)
                {
                    Viewport.Children.Add(entry.Container);
                    _pieceVisuals.Add(entry);
                }
            }
        }

        /// <summary>
        /// Offsets are absolute, not cumulative. Each call replaces the transform, so a piece with
        /// Index 2 at a 15 mm gap sits 30 mm up whatever the earlier slider values were.
        /// </summary>
        private void ApplyExplodeTransform()
        {
            foreach (var entry in _pieceVisuals)
            {
                int index = entry.Piece.Index;
                var translate = new System.Windows.Media.Media3D.TranslateTransform3D(0, 0, index * _liftMm);
                entry.Container.Transform = translate;
            }

            // The i-th cut plane, in _sliceItems order, gets the same offset as a piece with Index
            // i.
            for (int i = 0; i < _slicePlaneVisuals.Count; i++)
            {
                _slicePlaneVisuals[i].Transform = new System.Windows.Media.Media3D.TranslateTransform3D(0, 0, i * _liftMm);
            }
        }

        /// <summary>
        /// Called whenever the cut list changes. It rebuilds pieces from the manager's export
        /// dictionary without redoing the category conversion; with no cuts left, it reattaches the
        /// enabled whole-category visuals instead.
        /// </summary>
        private void RebuildPieces()
        {
            ClearPieceVisuals();

            if (HasAnyCut())
            {
                foreach (var kvp in _categoryVisuals)
                    Viewport.Children.Remove(kvp.Value);

                var groups = _categoryMgr.GetExportDictionary();
                BuildPieceVisuals(groups);
                ApplyExplodeTransform();
            }
            else
            {
                foreach (var kvp in _categoryVisuals)
                {
                    var catName = kvp.Key;
                    var visual = kvp.Value;
                    // The Contains check avoids adding a visual that is already a child, which WPF
                    // rejects with an exception.
                    if (!_disabledCategories.Contains(catName) && !Viewport.Children.Contains(visual))
                        Viewport.Children.Add(visual);
                }
            }

            UpdateExplodePanelVisibility();
        }

        /// <summary>
        /// Without cuts the gap is reset to zero. Setting the slider raises Explode_Changed, which
        /// stores the zero and reapplies the transforms.
        /// </summary>
        private void UpdateExplodePanelVisibility()
        {
            ExplodePanel.Visibility = HasAnyCut() ? Visibility.Visible : Visibility.Collapsed;
            if (!HasAnyCut() && _liftMm != 0)
            {
                _liftMm = 0;
                if (ExplodeSlider != null) ExplodeSlider.Value = 0;
                if (ExplodeValueText != null) ExplodeValueText.Text = "0 mm";
            }
        }

        /// <summary>
        /// The slider runs from 0 to 100 mm, and the text shows the gap rounded to whole
        /// millimetres.
        /// </summary>
        private void Explode_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _liftMm = e.NewValue;
            if (ExplodeValueText != null)
                ExplodeValueText.Text = $"{_liftMm:F0} mm";
            ApplyExplodeTransform();
        }

        // ------- Printability Analysis -------

        private void AnalyzePrintability(Dictionary<string, List<Solid>> groups)
        {
            // Nothing is reported when inflation is off. EffectiveMinThicknessMm is zero then as
            // well, so the second check only matters for zero nozzle or loop values passed to the
            // constructor.
            if (!InflationEnabled) return;

            var minThickness = EffectiveMinThicknessMm;
            if (minThickness <= 0) return;

            var totalThin = 0;

            foreach (var (catName, solids) in groups)
            {
                // Categories with no solids, such as mesh-only ones, and excluded categories are
                // skipped, so raw meshes are never analysed here.
                if (solids == null || solids.Count == 0) continue;
                if (_inflationExcluded.Contains(catName) || catName.StartsWith("Walls: ") && _inflationExcluded.Contains("Walls")) continue;

                // The scale and the feet-to-millimetre factor are passed so thicknesses are
                // compared in printed millimetres. Each returned record carries an original
                // thickness and a Ratio.
                var records = Export.MeshConverter.AnalyzePrintability(solids, _scaleFactor, ScaleCalculator.FeetToMm, minThickness);
                if (records.Count == 0) continue;

                totalThin += records.Count;

                var avgRatio = records.Average(r => r.Ratio);
                var worst = records.Min(r => r.OriginalThicknessMm);
                // One line per category: three records with the thinnest at 0.3 mm and an average
                // ratio of 2.1 at a 0.8 mm target read "Walls: 3 solids inflated (thinnest 0.3mm →
                // 0.8mm, avg 2.1x)". A final line totals all categories.
                var msg = records.Count == 1
                    ? $"{catName}: 1 solid inflated ({worst:F1}mm → {minThickness:F1}mm, {avgRatio:F1}x)"
                    : $"{catName}: {records.Count} solids inflated (thinnest {worst:F1}mm → {minThickness:F1}mm, avg {avgRatio:F1}x)";
                AddWarning(msg);
            }

            if (totalThin > 0)
            {
                AddWarning(
                    $"{totalThin} total thin solids will be inflated. " +
                    $"Nozzle {_nozzleDiameterMm:F2}mm × {_wallLoopCount} walls = {minThickness:F2}mm.");
            }
        }

        // ------- Category toggle -------

        private void CategoryToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Wired to both Checked and Unchecked on the tree checkbox. The state is recorded by
            // name in _disabledCategories, so later rebuilds honour it.
            if (sender is not CheckBox cb || cb.DataContext is not CategoryDisplayItem item) return;
            bool enabled = cb.IsChecked == true;
            item.IsEnabled = enabled;

            if (enabled) _disabledCategories.Remove(item.Name);
            else _disabledCategories.Add(item.Name);

            // In piece mode the category's child is toggled inside every piece container;
            // otherwise the whole-category visual is attached to or detached from the viewport.
            if (InPiecesMode)
            {
                foreach (var entry in _pieceVisuals)
                {
                    if (entry.CategoryChildren.TryGetValue(item.Name, out var child))
                    {
                        if (enabled)
                        {
                            if (!entry.Container.Children.Contains(child))
                                entry.Container.Children.Add(child);
                        }
                        else
                        {
                            entry.Container.Children.Remove(child);
                        }
                    }
                }
            }
            else
            {
                if (_categoryVisuals.TryGetValue(item.Name, out var visual))
                {
                    if (enabled)
                    {
                        if (!Viewport.Children.Contains(visual))
                            Viewport.Children.Add(visual);
                    }
                    else
                    {
                        Viewport.Children.Remove(visual);
                    }
                }
            }

            RefreshLegend();
        }

        /// <summary>
        /// Clears the disabled set entirely, so categories without a current display row are
        /// re-enabled too. The Contains checks keep already attached visuals from being added
        /// twice.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var d in _displayItems) d.IsEnabled = true;
            _disabledCategories.Clear();

            if (InPiecesMode)
            {
                foreach (var entry in _pieceVisuals)
                {
                    foreach (var kvp in entry.CategoryChildren)
                    {
                        if (!entry.Container.Children.Contains(kvp.Value))
                            entry.Container.Children.Add(kvp.Value);
                    }
                }
            }
            else
            {
                foreach (var kvp in _categoryVisuals)
                {
                    if (!Viewport.Children.Contains(kvp.Value))
                        Viewport.Children.Add(kvp.Value);
                }
            }

            CategoryTree.ItemsSource = null;
            CategoryTree.ItemsSource = _displayItems;
            RefreshLegend();
        }

        /// <summary>
        /// Adds every displayed category to the disabled set. In piece mode the containers are
        /// emptied, but each entry keeps its CategoryChildren, so All can reattach them.
        /// </summary>
        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var d in _displayItems)
            {
                d.IsEnabled = false;
                _disabledCategories.Add(d.Name);
            }

            if (InPiecesMode)
            {
                foreach (var entry in _pieceVisuals)
                    entry.Container.Children.Clear();
            }
            else
            {
                foreach (var kvp in _categoryVisuals)
                    Viewport.Children.Remove(kvp.Value);
            }

            CategoryTree.ItemsSource = null;
            CategoryTree.ItemsSource = _displayItems;
            RefreshLegend();
        }

        // ------- Level / Slice -------

        private void PopulateLevelDropdown(List<(string Name, double Z)> levels)
        {
            // A null level list becomes empty, leaving the combo with only its placeholder text.
            // Entries read like "Level 2 (12.0')", with the elevation in feet.
            _levels = levels ?? new List<(string, double)>();
            LevelCombo.Items.Clear();
            foreach (var (name, z) in _levels)
            {
                LevelCombo.Items.Add($"{name} ({z:F1}')");
            }
            if (LevelCombo.Items.Count > 0) LevelCombo.SelectedIndex = 0;
        }

        private JointMode GetSelectedJointMode() => JointMode.None;

        /// <summary>
        /// The level combo is editable. A selected item uses that level; otherwise the typed text
        /// is matched as a case-insensitive substring of a level name, and failing that it is
        /// parsed as a height in feet using the current culture.
        /// </summary>
        private void AddLevelSlice_Click(object sender, RoutedEventArgs e)
        {
            var text = LevelCombo.Text?.Trim();
            // "Select level..." is the placeholder text set in XAML, so it is treated as no input.
            if (string.IsNullOrEmpty(text) || text == "Select level...") return;

            if (LevelCombo.SelectedIndex >= 0)
            {
                // _levels and the combo items are index-aligned because PopulateLevelDropdown adds
                // one item per level in order.
                var (name, z) = _levels[LevelCombo.SelectedIndex];
                var def = SlicePlanner.CreateSliceFromLevel(name, z, offsetFeet: SlicePlanner.DefaultOffsetFeet, joint: GetSelectedJointMode());
                AddSlice(def);
            }
            else
            {
                // FirstOrDefault on a tuple list returns a default tuple with a null Name when
                // nothing matches, which the null check below detects. A typed "2" picks the first
                // level whose name contains "2".
                var match = _levels.FirstOrDefault(l => l.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match.Name != null)
                {
                    var def = SlicePlanner.CreateSliceFromLevel(match.Name, match.Z, offsetFeet: SlicePlanner.DefaultOffsetFeet, joint: GetSelectedJointMode());
                    AddSlice(def);
                }
                else if (double.TryParse(text, out double height))
                {
                    var def = SlicePlanner.CreateSliceFromHeight(height, GetSelectedJointMode());
                    AddSlice(def);
                }
            }
        }

        private void AddManualSlice_Click(object sender, RoutedEventArgs e)
        {
            // Non-numeric text is ignored and left in the box. The height is in feet and is parsed
            // with the current culture.
            if (!double.TryParse(ManualHeightBox.Text, out double heightFt)) return;
            var def = SlicePlanner.CreateSliceFromHeight(heightFt, GetSelectedJointMode());
            AddSlice(def);
            ManualHeightBox.Text = "";
        }

        /// <summary>
        /// Builds one row per cut and shows n+1 pieces, e.g. 2 cuts give "2 cuts · 3 pieces". The
        /// piece count comes from this formula, not from the number of pieces actually built.
        /// </summary>
        private void RebuildCutsList()
        {
            var items = new List<CutListItem>();
            foreach (var s in _sliceItems) items.Add(new CutListItem { LegacyHorizontalItem = s });
            CutsList.ItemsSource = null;
            CutsList.ItemsSource = items;

            var n = items.Count;
            var pieceCount = n + 1;
            CutsSummaryText.Text = n == 0
                ? "0 cuts · 1 piece"
                : $"{n} cut{(n==1?"":"s")} · {pieceCount} piece{(pieceCount==1?"":"s")}";
        }

        /// <summary>
        /// The remove button's Tag is bound to its row, which leads back to the slice item. The
        /// planes, the list and the pieces are then refreshed.
        /// </summary>
        private void RemoveCut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not CutListItem item) return;

            if (item.LegacyHorizontalItem != null) _sliceItems.Remove(item.LegacyHorizontalItem);

            UpdateSlicePlaneVisuals();
            RebuildCutsList();
            RebuildPieces();
        }

        private void RemoveSlice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not SliceDisplayItem item) return;

            _sliceItems.Remove(item);
            RefreshSliceUI();
        }

        /// <summary>
        /// Rejects a cut closer than 0.1 ft to an existing one, e.g. 10.05 ft next to 10.0 ft. It
        /// then re-sorts, so _sliceItems stays in ascending elevation order.
        /// </summary>
        private void AddSlice(SliceDefinition def)
        {
            if (_sliceItems.Any(s => Math.Abs(s.Definition.CutElevationFeet - def.CutElevationFeet) < 0.1))
                return;

            _sliceItems.Add(new SliceDisplayItem
            {
                Definition = def,
            });
            _sliceItems.Sort((a, b) => a.Definition.CutElevationFeet.CompareTo(b.Definition.CutElevationFeet));
            RefreshSliceUI();
        }

        /// <summary>
        /// Refreshes the list text first, then the plane visuals, then the pieces; RebuildPieces
        /// reapplies the explode transform to both planes and pieces.
        /// </summary>
        private void RefreshSliceUI()
        {
            RebuildCutsList();
            UpdateSlicePlaneVisuals();
            RebuildPieces();
        }

        /// <summary>
        /// Planes are redrawn from scratch at the current scale. A cut at 12 ft with _minZ at 0 and
        /// a scale of 1:100 sits at 12 × 0.01 × 304.8 ≈ 36.6 mm. Each plane covers the model
        /// footprint plus 5 mm on every side, centred on the origin.
        /// </summary>
        private void UpdateSlicePlaneVisuals()
        {
            foreach (var visual in _slicePlaneVisuals)
                Viewport.Children.Remove(visual);
            _slicePlaneVisuals.Clear();

            double scaleFtToMm = _scaleFactor * ScaleCalculator.FeetToMm;
            double viewWidthMm = (_modelBounds.Max.X - _modelBounds.Min.X) * scaleFtToMm;
            double viewDepthMm = (_modelBounds.Max.Y - _modelBounds.Min.Y) * scaleFtToMm;
            double pad = 5;

            foreach (var s in _sliceItems)
            {
                double zMm = (s.Definition.CutElevationFeet - _minZ) * scaleFtToMm;
                double halfW = viewWidthMm * 0.5 + pad;
                double halfD = viewDepthMm * 0.5 + pad;
                var visual = BuildHorizontalPlaneVisual(zMm, halfW, halfD, isSelected: false);
                Viewport.Children.Add(visual);
                _slicePlaneVisuals.Add(visual);
            }

            // New planes start without a transform, so the current gap is reapplied when one is
            // set.
            if (_liftMm > 0) ApplyExplodeTransform();
        }

        /// <summary>
        /// Builds a quad from two triangles at height zMm; BackMaterial makes it visible from below
        /// as well. A selected plane is drawn more opaque, with alpha 140 against 80.
        /// </summary>
        private ModelVisual3D BuildHorizontalPlaneVisual(double zMm, double halfW, double halfD, bool isSelected)
        {
            var mesh = new MeshGeometry3D();
            mesh.Positions.Add(new Point3D(-halfW, -halfD, zMm));
            mesh.Positions.Add(new Point3D(halfW, -halfD, zMm));
            mesh.Positions.Add(new Point3D(halfW, halfD, zMm));
            mesh.Positions.Add(new Point3D(-halfW, halfD, zMm));
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1); mesh.TriangleIndices.Add(2);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(3);

            byte alpha = isSelected ? (byte)140 : (byte)80;
            var mat = new DiffuseMaterial(new SolidColorBrush(isSelected
                ? Color.FromArgb(alpha, 255, 100, 100)
                : Color.FromArgb(alpha, 255, 60, 60)));

            return new ModelVisual3D
            {
                Content = new GeometryModel3D(mesh, mat) { BackMaterial = mat }
            };
        }

        // ------- Build volume bed outline -------

        private void UpdateBedOutline()
        {
            // Remove previous outline
            if (_bedOutlineVisual != null)
            {
                // Only one outline exists at a time, so the old one is removed before a new one is
                // built.
                Viewport.Children.Remove(_bedOutlineVisual);
                _bedOutlineVisual = null;
            }

            // Before any scale has been applied the factor is zero, and no outline is drawn.
            if (_scaleFactor <= 0) return;

            // Bed in mm, centered at origin
            double bedW = _settings.BedWidthMm;
            double bedD = _settings.BedDepthMm;
            double halfW = bedW / 2.0;
            double halfD = bedD / 2.0;

            // Model print dimensions in mm after scale
            double printW = (_modelBounds.Max.X - _modelBounds.Min.X) * ScaleCalculator.FeetToMm * _scaleFactor;
            double printD = (_modelBounds.Max.Y - _modelBounds.Min.Y) * ScaleCalculator.FeetToMm * _scaleFactor;

            // Fit is judged on width and depth only. A 50 × 30 ft footprint at 1:100 prints 152.4
            // × 91.4 mm and fits a 256 × 256 bed, so the outline turns green.
            bool fits = printW <= bedW && printD <= bedD;

            // Bed floor: semi-transparent colored rectangle
            var floorColor = fits
                ? Color.FromArgb(40, 0x2E, 0x7D, 0x32) // green tint
                : Color.FromArgb(50, 0xDD, 0x22, 0x22); // red tint

            var outlineColor = fits
                ? Color.FromRgb(0x2E, 0x7D, 0x32)
                : Color.FromRgb(0xDD, 0x22, 0x22);

            // The floor sits just below z = 0, the base that cut-plane heights are measured from,
            // so it lies under geometry at that level instead of overlapping it.
            double floorZ = -0.1; // slightly below model

            var group = new Model3DGroup();

            // Floor quad
            var floorMesh = new MeshGeometry3D();
            floorMesh.Positions.Add(new Point3D(-halfW, -halfD, floorZ));
            floorMesh.Positions.Add(new Point3D(halfW, -halfD, floorZ));
            floorMesh.Positions.Add(new Point3D(halfW, halfD, floorZ));
            floorMesh.Positions.Add(new Point3D(-halfW, halfD, floorZ));
            floorMesh.TriangleIndices.Add(0); floorMesh.TriangleIndices.Add(1); floorMesh.TriangleIndices.Add(2);
            floorMesh.TriangleIndices.Add(0); floorMesh.TriangleIndices.Add(2); floorMesh.TriangleIndices.Add(3);

            var floorMat = new DiffuseMaterial(new SolidColorBrush(floorColor));
            group.Children.Add(new GeometryModel3D(floorMesh, floorMat) { BackMaterial = floorMat });

            // 4 border strips (thin lines along bed edges)
            double lineThick = 0.5;
            // The four strips are 0.5 mm wide and run just inside the bed edges (bottom, top, left
            // and right) at floor height.
            AddBorderStrip(group, -halfW, -halfD, halfW, -halfD + lineThick, floorZ, outlineColor);
            AddBorderStrip(group, -halfW, halfD - lineThick, halfW, halfD, floorZ, outlineColor);
            AddBorderStrip(group, -halfW, -halfD, -halfW + lineThick, halfD, floorZ, outlineColor);
            AddBorderStrip(group, halfW - lineThick, -halfD, halfW, halfD, floorZ, outlineColor);

            _bedOutlineVisual = new ModelVisual3D { Content = group };
            Viewport.Children.Add(_bedOutlineVisual);
        }

        /// <summary>
        /// Uses the same two-triangle, double-sided quad as the cut planes, spanning the rectangle
        /// from (x1, y1) to (x2, y2) at height z.
        /// </summary>
        private static void AddBorderStrip(Model3DGroup group,
            double x1, double y1, double x2, double y2, double z, Color color)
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

        // ------- Context menu & category creation -------

        private void Family_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Acts on all checked families across categories when the clicked one is among them.
            // Otherwise it acts only on the clicked family, so a right-click outside the selection
            // never moves other checked rows.
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not FamilyDisplayItem clickedItem) return;

            var selectedFamilies = new List<FamilyDisplayItem>();
            foreach (var cat in _displayItems)
            {
                if (cat.Families == null) continue;
                foreach (var fam in cat.Families)
                {
                    if (fam.IsSelected)
                        selectedFamilies.Add(fam);
                }
            }

            if (!selectedFamilies.Any(s => s.FamilyName == clickedItem.FamilyName && s.CategoryName == clickedItem.CategoryName))
            {
                selectedFamilies = new List<FamilyDisplayItem> { clickedItem };
            }

            string header = selectedFamilies.Count == 1
                ? $"Move \"{selectedFamilies[0].FamilyName}\" to:"
                : $"Move {selectedFamilies.Count} families to:";

            var menu = new ContextMenu { FontSize = 12 };
            menu.Items.Add(new MenuItem { Header = header, IsEnabled = false, FontWeight = FontWeights.SemiBold });
            menu.Items.Add(new Separator());

            // Offers every category except one that all selected families already share. For mixed
            // selections every category is listed, and families already in the target are skipped
            // when moving.
            foreach (var targetCat in _categoryMgr.GetAllCategoryNames())
            {
                if (selectedFamilies.All(s => s.CategoryName == targetCat)) continue;
                var mi = new MenuItem { Header = targetCat };
                // These copies are taken per iteration, so each menu item's handler keeps its own
                // target and family list even after the selection changes.
                var itemsToMove = selectedFamilies.ToList();
                string dst = targetCat;
                mi.Click += async (s, args) =>
                {
                    try
                    {
                        foreach (var fam in itemsToMove)
                        {
                            if (fam.CategoryName != dst)
                                _categoryMgr.MoveFamilyElements(fam.FamilyName, fam.CategoryName, dst);
                        }
                        // Selections are cleared after the move, before RebuildViewport rebuilds
                        // the tree from the manager.
                        foreach (var cat in _displayItems)
                        {
                            if (cat.Families != null)
                            {
                                foreach (var fam in cat.Families)
                                    fam.IsSelected = false;
                            }
                        }
                        await RebuildViewport();
                    }
                    catch (Exception ex) { ShowRebuildFailure("Moving to " + dst, ex); }
                };
                menu.Items.Add(mi);
            }

            menu.Items.Add(new Separator());
            var newCatItem = new MenuItem { Header = "New Category..." };
            newCatItem.Click += (s, args) => NewCategory_Click(s, args);
            menu.Items.Add(newCatItem);

            // The menu is attached to the clicked element and opened from code. e.Handled stops
            // the event from bubbling up to parent tree items.
            fe.ContextMenu = menu;
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// The dialog is built in code with fixed light colours rather than theme resources. Create
        /// sets DialogResult to true, which closes the dialog; closing it any other way makes
        /// ShowDialog return false.
        /// </summary>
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
                Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5))
            };

            var sp = new StackPanel { Margin = new Thickness(16) };
            var label = new TextBlock
            {
                Text = "Category name:",
                Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var textBox = new TextBox
            {
                Height = 30,
                FontSize = 13,
                Background = new SolidColorBrush(Colors.White),
                Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)),
                Padding = new Thickness(6, 4, 6, 4)
            };
            var okBtn = new Button
            {
                Content = "Create",
                Height = 32, Width = 90,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x38, 0x8E, 0x3C))
            };
            okBtn.Click += (s, args) => { dlg.DialogResult = true; };
            sp.Children.Add(label);
            sp.Children.Add(textBox);
            sp.Children.Add(okBtn);
            dlg.Content = sp;
            textBox.Focus();

            // Blank names are ignored. The name is trimmed before it reaches CreateCategory, and a
            // false result is reported as a duplicate.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                var catName = textBox.Text.Trim();
                if (_categoryMgr.CreateCategory(catName))
                {
                    MessageBox.Show(
                        $"Category \"{catName}\" created.\n\nRight-click a family to move it here.",
                        "Category Created");
                    // The exclude list is refreshed so the new category can be excluded from
                    // inflation right away; the tree is not rebuilt here.
                    RefreshInflationExcludeList();
                }
                else
                {
                    MessageBox.Show("A category with that name already exists.", "Duplicate");
                }
            }
        }

        private void Donate_Click(object sender, RoutedEventArgs e)
        {
            WelcomeDialog.OpenDonateUrl();
        }

        // ------- Warnings card -------

        /// <summary>
        /// A failed move or scale change is shown as a warning, and the overlay and Export are
        /// restored, as RebuildViewport does at its end.
        /// </summary>
        private void ShowRebuildFailure(string what, Exception ex)
        {
            AddWarning($"{what} failed: {ex.Message}");
            LoadingOverlay.Visibility = Visibility.Collapsed;
            ExportBtn.IsEnabled = true;
        }

        private void AddWarning(string message)
        {
            // Blank messages and exact duplicates are dropped, so repeated passes do not stack the
            // same text.
            if (string.IsNullOrWhiteSpace(message)) return;
            if (_warnings.Contains(message)) return;
            _warnings.Add(message);
            RefreshWarningsUI();
        }

        private void ClearWarnings()
        {
            // Skips the UI refresh when there is nothing to clear.
            if (_warnings.Count == 0) return;
            _warnings.Clear();
            RefreshWarningsUI();
        }

        private void RefreshWarningsUI()
        {
            if (WarningsCard == null) return;
            if (_warnings.Count == 0)
            {
                WarningsCard.Visibility = Visibility.Collapsed;
                return;
            }

            WarningsCard.Visibility = Visibility.Visible;
            WarningsHeader.Text = _warnings.Count == 1
                ? "1 warning"
                : $"{_warnings.Count} warnings";

            WarningsList.ItemsSource = null;
            // A fresh copy is bound each time, so the ItemsControl sees a new source and redraws.
            // The expanded or collapsed state carries over between refreshes through
            // _warningsExpanded.
            WarningsList.ItemsSource = _warnings.ToList();

            WarningsList.Visibility = _warningsExpanded ? Visibility.Visible : Visibility.Collapsed;
            WarningsChevron.Text = _warningsExpanded ? "▴" : "▾";
        }

        private void WarningsToggle_Click(object sender, MouseButtonEventArgs e)
        {
            _warningsExpanded = !_warningsExpanded;
            RefreshWarningsUI();
        }

        // ------- Camera presets -------

        private void ApplyCameraPreset(double x, double y, double z,
                                        double lx, double ly, double lz)
        {
            // Only a PerspectiveCamera is adjusted, with Z up for every preset. ZoomExtents then
            // moves the camera along the new direction to fit the scene, so the preset positions
            // mostly set the viewing direction.
            var cam = Viewport?.Camera as PerspectiveCamera;
            if (cam == null) return;
            cam.Position = new Point3D(x, y, z);
            cam.LookDirection = new Vector3D(lx, ly, lz);
            cam.UpDirection = new Vector3D(0, 0, 1);
            Viewport.ZoomExtents();
        }

        private void View_Iso_Click(object sender, RoutedEventArgs e)
        {
            // Each preset looks from its position straight back through the origin, e.g. the
            // isometric view from (100, 100, 80) along (−100, −100, −80).
            ApplyCameraPreset(100, 100, 80, -100, -100, -80);
        }
        private void View_Top_Click(object sender, RoutedEventArgs e)
        {
            ApplyCameraPreset(0, 0, 200, 0, 0, -200);
        }
        private void View_Front_Click(object sender, RoutedEventArgs e)
        {
            ApplyCameraPreset(0, -200, 50, 0, 200, 0);
        }
        private void View_Side_Click(object sender, RoutedEventArgs e)
        {
            ApplyCameraPreset(200, 0, 50, -200, 0, 0);
        }

        // ------- Panel collapse / expand -------

        private void PanelCollapse_Click(object sender, RoutedEventArgs e)
        {
            // Collapsing hides the panel and shows the small expand button in its place; expanding
            // does the reverse.
            FloatingPanel.Visibility = Visibility.Collapsed;
            PanelExpandBtn.Visibility = Visibility.Visible;
        }

        private void PanelExpand_Click(object sender, RoutedEventArgs e)
        {
            FloatingPanel.Visibility = Visibility.Visible;
            PanelExpandBtn.Visibility = Visibility.Collapsed;
        }

        // ------- Theme -------

        private void ApplyTheme(bool isDark)
        {
            // A frozen brush can't be changed, so it is replaced in the dictionary, and
            // DynamicResource references pick up the replacement. An unfrozen brush is recoloured
            // in place, so every holder of that instance updates. Keys that don't hold a
            // SolidColorBrush are left alone.
            static void SetColor(System.Windows.ResourceDictionary res, string key, Color light, Color dark, bool isDarkMode)
            {
                var c = isDarkMode ? dark : light;
                if (res[key] is SolidColorBrush sb)
                {
                    if (sb.IsFrozen)
                        res[key] = new SolidColorBrush(c);
                    else
                        sb.Color = c;
                }
            }

            // Each call passes the light colour first and the dark one second. The light values
            // equal the XAML defaults, so applying the light theme leaves the look unchanged.
            SetColor(Resources, "WindowBgBrush",      Color.FromRgb(233, 234, 238), Color.FromRgb(20, 22, 26),   isDark);
            SetColor(Resources, "ViewportBgBrush",    Color.FromRgb(245, 246, 248), Color.FromRgb(15, 17, 21),   isDark);
            SetColor(Resources, "PanelBgBrush",       Color.FromArgb(242, 255, 255, 255), Color.FromArgb(242, 33, 36, 42), isDark);
            SetColor(Resources, "PanelHeaderBgBrush", Color.FromRgb(243, 243, 245), Color.FromRgb(38, 42, 49),   isDark);
            SetColor(Resources, "PanelBorderBrush",   Color.FromArgb(26, 0, 0, 0), Color.FromArgb(51, 255, 255, 255), isDark);
            SetColor(Resources, "CardBgBrush",        Color.FromRgb(255, 255, 255), Color.FromRgb(31, 34, 40),   isDark);
            SetColor(Resources, "CardBorderBrush",    Color.FromRgb(230, 230, 233), Color.FromArgb(31, 255, 255, 255), isDark);
            SetColor(Resources, "DividerBrush",       Color.FromRgb(234, 234, 236), Color.FromArgb(20, 255, 255, 255), isDark);
            SetColor(Resources, "TextBrush",          Color.FromRgb(26, 26, 26), Color.FromRgb(232, 232, 236),  isDark);
            SetColor(Resources, "MutedTextBrush",     Color.FromRgb(107, 107, 112), Color.FromRgb(144, 152, 164), isDark);
            SetColor(Resources, "FaintTextBrush",     Color.FromRgb(154, 154, 160), Color.FromRgb(124, 132, 147), isDark);
            SetColor(Resources, "SectionTitleBrush",  Color.FromRgb(154, 154, 160), Color.FromRgb(124, 132, 147), isDark);
            SetColor(Resources, "AccentBrush",        Color.FromRgb(37, 99, 235), Color.FromRgb(122, 167, 255), isDark);
            SetColor(Resources, "AccentFgBrush",      Color.FromRgb(255, 255, 255), Color.FromRgb(10, 13, 18),   isDark);
            SetColor(Resources, "DangerBrush",        Color.FromRgb(180, 35, 24), Color.FromRgb(255, 139, 122), isDark);
            SetColor(Resources, "RowHoverBrush",      Color.FromArgb(10, 0, 0, 0), Color.FromArgb(10, 255, 255, 255), isDark);
            SetColor(Resources, "OverlayBgBrush",     Color.FromArgb(224, 255, 255, 255), Color.FromArgb(224, 33, 36, 42), isDark);
            SetColor(Resources, "LoadingBgBrush",     Color.FromArgb(204, 245, 245, 245), Color.FromArgb(204, 20, 22, 26), isDark);
            SetColor(Resources, "BtnSecondaryBgBrush",Color.FromRgb(255, 255, 255), Color.FromRgb(43, 47, 55),   isDark);
            SetColor(Resources, "BtnSecondaryFgBrush",Color.FromRgb(51, 51, 51), Color.FromRgb(232, 232, 236),  isDark);
            SetColor(Resources, "BtnSecondaryBorderBrush", Color.FromRgb(208, 208, 212), Color.FromArgb(26, 255, 255, 255), isDark);
            SetColor(Resources, "DonateBtnBgBrush",   Color.FromArgb(224, 255, 255, 255), Color.FromArgb(224, 38, 42, 49), isDark);
        }

        // ------- Export -------

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // ExportConfirmed is set before DialogResult because assigning DialogResult closes the
            // window, and the caller reads the flag afterwards.
            ExportConfirmed = true;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Rebuilt from the manager on each call and filtered by name against the disabled set. The
        /// solid lists are the same objects GetExportDictionary returned.
        /// </summary>
        public Dictionary<string, List<Solid>> GetEnabledExportDictionary()
        {
            var full = _categoryMgr.GetExportDictionary();
            var filtered = new Dictionary<string, List<Solid>>();
            foreach (var kvp in full)
            {
                var catName = kvp.Key;
                var solids = kvp.Value;
                if (!_disabledCategories.Contains(catName))
                    filtered[catName] = solids;
            }
            return filtered;
        }

        /// <summary>
        /// Tree row for one category. Only IsEnabled and IsExpanded raise change notices; the other
        /// values are fixed when RebuildViewport creates the row.
        /// </summary>
        public class CategoryDisplayItem : System.ComponentModel.INotifyPropertyChanged
        {
            public string Name { get; set; }
            public int SolidCount { get; set; }
            public int TriangleCount { get; set; }
            public Color Color { get; set; }
            /// <summary>
            /// A new brush is built from Color on every read.
            /// </summary>
            public System.Windows.Media.SolidColorBrush ColorBrush => new System.Windows.Media.SolidColorBrush(Color);

            public List<FamilyDisplayItem> Families { get; set; } = new();

            private bool _isEnabled = true;
            public bool IsEnabled
            {
                get => _isEnabled;
                set { if (_isEnabled != value) { _isEnabled = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEnabled))); } }
            }

            private bool _isExpanded;
            public bool IsExpanded
            {
                get => _isExpanded;
                set { if (_isExpanded != value) { _isExpanded = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded))); } }
            }

            /// <summary>
            /// SolidCount is labelled "elements", e.g. "Walls (12 elements, 3,400 tri)".
            /// </summary>
            public string DisplayText => $"{Name} ({SolidCount} elements, {TriangleCount:N0} tri)";
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Family row under a category. IsSelected is bound two-way to its checkbox and read by
        /// Family_RightClick to gather a multi-family move.
        /// </summary>
        public class FamilyDisplayItem : System.ComponentModel.INotifyPropertyChanged
        {
            public string FamilyName { get; set; }
            public int ElementCount { get; set; }
            public string CategoryName { get; set; }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected))); } }
            }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Wraps a SliceDefinition for the cut lists; DisplayText shows the cut's name and joint.
        /// </summary>
        public class SliceDisplayItem
        {
            public SliceDefinition Definition { get; set; }
            public string DisplayText => $"✂ {Definition.Name} ({Definition.Joint})";
        }

        /// <summary>
        /// Every row is a horizontal cut, so the icon and its brush are constant. DisplayText reads
        /// like "Level 2  Z 12.0'", with the elevation in feet, or "(unknown)" when there is no
        /// slice.
        /// </summary>
        public class CutListItem
        {
            public SliceDisplayItem LegacyHorizontalItem { get; set; }

            public string KindIcon => "─";
            public Brush KindIconBrush => Brushes.Green;

            public string DisplayText
            {
                get
                {
                    if (LegacyHorizontalItem != null)
                        return $"{LegacyHorizontalItem.Definition.Name}  Z {LegacyHorizontalItem.Definition.CutElevationFeet:F1}'";
                    return "(unknown)";
                }
            }
        }

    }
}
