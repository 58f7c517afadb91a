/*
 * A WPF dialog for picking a print scale, either from precomputed ScaleDefinition presets or from
 * a typed custom ratio. It shows the model extents and the printer bed taken from ExportSettings.
 * As the selection or the text changes, it previews the printed size and whether it fits. On
 * Export it stores SelectedScaleName and SelectedScaleFactor and closes with DialogResult true.
 * The combo items are built from the preset list in the same order, with the custom label appended
 * last, so combo index i maps to _scales[i] and index _scales.Count means custom.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using SyvaRio.Models;

namespace SyvaRio.UI;

public partial class ScaleSelectionDialog : Window
{
    /// <summary>
    /// Index-aligned with the combo items; the handlers rely on this to turn SelectedIndex back
    /// into a preset.
    /// </summary>
    private readonly List<ScaleDefinition> _scales;
    private readonly ExportSettings _settings;
    /// <summary>
    /// Model extents in feet, used only for the custom preview, since each preset already carries
    /// its own print dimensions.
    /// </summary>
    private readonly double _modelWidthFt, _modelDepthFt, _modelHeightFt;

    /// <summary>
    /// Both keep their defaults unless Export succeeds, so callers should read them only after the
    /// dialog returns true.
    /// </summary>
    public string SelectedScaleName { get; private set; }
    public double SelectedScaleFactor { get; private set; }

    public ScaleSelectionDialog(List<ScaleDefinition> scales, double modelWidthFt, double modelDepthFt, double modelHeightFt, ExportSettings settings)
    {
        // Runs first because it creates ScaleCombo, CustomPanel and the other named controls that
        // the lines below use.
        InitializeComponent();
        _scales = scales;
        _settings = settings;
        _modelWidthFt = modelWidthFt;
        _modelDepthFt = modelDepthFt;
        _modelHeightFt = modelHeightFt;

        // Model info
        ModelInfoText.Text = $"Model: {modelWidthFt:F1}' \u00d7 {modelDepthFt:F1}' \u00d7 {modelHeightFt:F1}'  " +
            $"({modelWidthFt * 304.8:F0} \u00d7 {modelDepthFt * 304.8:F0} \u00d7 {modelHeightFt * 304.8:F0}mm)";

        // Printer info
        PrinterInfoText.Text = $"Printer: {settings.PrinterName} \u2014 {settings.BedWidthMm}\u00d7{settings.BedDepthMm}\u00d7{settings.BedHeightMm}mm";

        // Populate scale combo
        int firstFitting = -1;
        for (int i = 0; i < scales.Count; i++)
        {
            var s = scales[i];
            string fits = s.FitsOnBed ? "\u2713" : "\u2717";
            ScaleCombo.Items.Add($"{fits}  {s.Name}  \u00b7  {s.PrintWidthMm:F0}\u00d7{s.PrintDepthMm:F0}\u00d7{s.PrintHeightMm:F0}mm");
            // Remembers only the first preset that fits. For fit flags [false, true, true], index
            // 1 is preselected.
            if (s.FitsOnBed && firstFitting < 0) firstFitting = i;
        }
        // Appended after all presets so its index equals _scales.Count.
        ScaleCombo.Items.Add(CustomLabel);
        // If no preset fits, index 0 is selected even though it is too large.
        ScaleCombo.SelectedIndex = firstFitting >= 0 ? firstFitting : 0;
    }

    /// <summary>
    /// No preset item can equal this text, because every preset item starts with a check or cross
    /// mark.
    /// </summary>
    private const string CustomLabel = "Custom Scale...";

    private void ScaleCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectedItem can be null while the selection is cleared; nothing is updated then.
        if (ScaleCombo.SelectedItem == null) return;
        bool isCustom = ScaleCombo.SelectedItem.ToString() == CustomLabel;
        CustomPanel.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;

        // The bounds check keeps the custom item, at index _scales.Count, from indexing past the
        // preset list.
        if (!isCustom && ScaleCombo.SelectedIndex < _scales.Count)
        {
            var s = _scales[ScaleCombo.SelectedIndex];
            UpdatePrintDims(s.PrintWidthMm, s.PrintDepthMm, s.PrintHeightMm, s.FitsOnBed);
        }
    }

    private void CustomInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var factor = ParseCustomScale(CustomInput.Text);
        if (factor > 0)
        {
            // Converts feet to millimetres (304.8 per foot), then applies the factor. For example,
            // 40 ft at 1:100 gives 40 × 304.8 × 0.01 = 121.92, shown as 122.
            double wmm = _modelWidthFt * 304.8 * factor;
            double dmm = _modelDepthFt * 304.8 * factor;
            double hmm = _modelHeightFt * 304.8 * factor;
            // Every axis must fit its matching bed axis; the model is never rotated to test
            // another orientation.
            bool fits = wmm <= _settings.BedWidthMm && dmm <= _settings.BedDepthMm && hmm <= _settings.BedHeightMm;
            UpdatePrintDims(wmm, dmm, hmm, fits);
        }
        else
        {
            PrintDimsText.Text = "Enter a valid ratio (e.g. 1:87, 1/100, or 0.01)";
        }
    }

    /// <summary>
    /// Returns the scale factor, or 0 for empty or unparseable input. It accepts "num:den",
    /// "num/den" or a plain positive number, always with '.' as the decimal point whatever the
    /// system locale. For example, "1:87" gives 1/87 ≈ 0.0115. A denominator of zero or below is
    /// rejected. A negative numerator yields a negative factor, which callers reject through their
    /// &gt; 0 checks.
    /// </summary>
    private static double ParseCustomScale(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return 0;
        input = input.Trim();

        // Try "1:X" format
        if (input.Contains(':'))
        {
            var parts = input.Split(':');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double num) &&
                double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double den) &&
                den > 0)
                return num / den;
        }

        // Try "1/X" format
        if (input.Contains('/'))
        {
            var parts = input.Split('/');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double num) &&
                double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double den) &&
                den > 0)
                return num / den;
        }

        // Try plain number (already a factor like 0.01)
        if (double.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out double raw) && raw > 0)
            return raw;

        // Zero is the "invalid" sentinel that both callers test for.
        return 0;
    }

    private void UpdatePrintDims(double w, double d, double h, bool fits)
    {
        string status = fits ? "\u2713 Fits on bed" : "\u2717 Too large for bed";
        // Sizes are rounded to whole millimetres for display only.
        PrintDimsText.Text = $"Print size: {w:F0} \u00d7 {d:F0} \u00d7 {h:F0}mm  \u2014  {status}";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        bool isCustom = ScaleCombo.SelectedItem?.ToString() == CustomLabel;
        if (isCustom)
        {
            double factor = ParseCustomScale(CustomInput.Text);
            if (factor <= 0)
            {
                MessageBox.Show("Please enter a valid scale ratio.", "Invalid Scale");
                return;
            }
            // The name comes from the reciprocal rounded to an integer: a factor of 1/87 gives
            // "Custom (1:87)".
            SelectedScaleName = $"Custom (1:{1.0 / factor:F0})";
            SelectedScaleFactor = factor;
        }
        else if (ScaleCombo.SelectedIndex < _scales.Count)
        {
            var s = _scales[ScaleCombo.SelectedIndex];
            SelectedScaleName = s.Name;
            SelectedScaleFactor = s.Factor;
        }
        // Setting DialogResult closes the window and makes ShowDialog return this value.
        DialogResult = true;
    }

    /// <summary>
    /// Cancel leaves both selection properties at their defaults.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
