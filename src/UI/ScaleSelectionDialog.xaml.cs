/*
 * Lets the user pick a print scale for a model whose extents in feet are passed in. Each preset
 * shows its printed size and whether it fits the printer bed, and a free-text custom ratio is also
 * offered. The constructor adds the presets in list order and then the custom entry last, so any
 * combo index below the list's count maps straight to a preset. Selection and text changes only
 * refresh the size line. The chosen name and factor are set only in the Export handler, just
 * before DialogResult becomes true, so callers should read them only after ShowDialog returns
 * true.
 */
using SyvaRio.Core;
using SyvaRio.Export;
using SyvaRio.Models;
using System.Windows;
using System.Windows.Controls;

namespace SyvaRio.UI;

public partial class ScaleSelectionDialog : Window
{
    /// <summary>
    /// Presets in display order; combo item i is _scales[i] for every i below Count.
    /// </summary>
    private readonly List<ScaleDefinition> _scales;
    private readonly ExportSettings _settings;
    /// <summary>
    /// Model extents in feet, used only for custom-scale sizes; preset sizes come precomputed on
    /// each ScaleDefinition.
    /// </summary>
    private readonly double _modelWidthFt;
    private readonly double _modelDepthFt;
    private readonly double _modelHeightFt;

    /// <summary>
    /// Serves both as the last combo item and as the marker that the selected item's text is
    /// compared against to detect custom mode.
    /// </summary>
    private const string CustomLabel = "Custom Scale...";

    public string SelectedScaleName { get; private set; }
    public double SelectedScaleFactor { get; private set; }

    public ScaleSelectionDialog(
        List<ScaleDefinition> scales,
        double modelWidthFt,
        double modelDepthFt,
        double modelHeightFt,
        ExportSettings settings)
    {
        InitializeComponent();
        _scales = scales;
        _settings = settings;
        _modelWidthFt = modelWidthFt;
        _modelDepthFt = modelDepthFt;
        _modelHeightFt = modelHeightFt;

        // 304.8 is millimetres per foot, so a 50 ft width shows as 50.0' and 15240mm.
        ModelInfoText.Text = $"Model: {modelWidthFt:F1}' × {modelDepthFt:F1}' × {modelHeightFt:F1}'  " +
                             $"({modelWidthFt * ScaleCalculator.FeetToMm:F0} × {modelDepthFt * ScaleCalculator.FeetToMm:F0} × {modelHeightFt * ScaleCalculator.FeetToMm:F0}mm)";
        PrinterInfoText.Text = $"Printer: {settings.PrinterName} — {settings.BedWidthMm}×{settings.BedDepthMm}×{settings.BedHeightMm}mm";

        int largestFitIndex = -1;
        for (int i = 0; i < scales.Count; i++)
        {
            var s = scales[i];
            var fit = s.FitsOnBed ? "✓" : "✗";
            ScaleCombo.Items.Add($"{fit}  {s.Name}  ·  {s.PrintWidthMm:F0}×{s.PrintDepthMm:F0}×{s.PrintHeightMm:F0}mm");
            if (s.FitsOnBed && largestFitIndex < 0) largestFitIndex = i;
        }
        ScaleCombo.Items.Add(CustomLabel);

        // Preselects the first preset in list order that fits the bed; if none fits it falls back
        // to index 0, which is the custom entry when the list is empty.
        ScaleCombo.SelectedIndex = largestFitIndex >= 0 ? largestFitIndex : 0;
    }

    private void ScaleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ScaleCombo.SelectedItem == null) return;

        var isCustom = ScaleCombo.SelectedItem.ToString() == CustomLabel;
        CustomPanel.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;

        // In custom mode the size line is left as it was until the custom text changes.
        if (!isCustom && ScaleCombo.SelectedIndex < _scales.Count)
        {
            var s = _scales[ScaleCombo.SelectedIndex];
            UpdatePrintDims(s.PrintWidthMm, s.PrintDepthMm, s.PrintHeightMm, s.FitsOnBed);
        }
    }

    private void CustomInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The factor is printed size over real size, so 0.01 turns a 50 ft (15240 mm) width into
        // 152.4 mm; it fits only if all three axes are within the bed.
        var factor = ParseCustomScale(CustomInput.Text);
        if (factor > 0)
        {
            var w = _modelWidthFt * ScaleCalculator.FeetToMm * factor;
            var d = _modelDepthFt * ScaleCalculator.FeetToMm * factor;
            var h = _modelHeightFt * ScaleCalculator.FeetToMm * factor;
            var fits = w <= _settings.BedWidthMm && d <= _settings.BedDepthMm && h <= _settings.BedHeightMm;
            UpdatePrintDims(w, d, h, fits);
        }
        else
        {
            PrintDimsText.Text = "Enter a valid ratio (e.g. 1:87, 1/100, or 0.01)";
        }
    }

    /// <summary>
    /// Tries "n:d", then "n/d", then a plain number, all culture-invariant, and returns 0 for
    /// anything unparsable, which callers treat as invalid. "1:87" gives about 0.0115 and "1/100"
    /// gives 0.01. A colon or slash form that fails falls through to the plain parse, which then
    /// also fails. A zero or negative numerator yields a value of zero or below, which callers also
    /// reject.
    /// </summary>
    private static double ParseCustomScale(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return 0;
        input = input.Trim();

        if (input.Contains(':'))
        {
            var parts = input.Split(':');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) &&
                double.TryParse(parts[1], System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) &&
                d > 0)
                return n / d;
        }

        if (input.Contains('/'))
        {
            var parts = input.Split('/');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) &&
                double.TryParse(parts[1], System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) &&
                d > 0)
                return n / d;
        }

        if (double.TryParse(input, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var val) && val > 0)
            return val;

        return 0;
    }

    private void UpdatePrintDims(double w, double d, double h, bool fits)
    {
        var fitText = fits ? "✓ Fits on bed" : "✗ Too large for bed";
        PrintDimsText.Text = $"Print size: {w:F0} × {d:F0} × {h:F0}mm  —  {fitText}";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (ScaleCombo.SelectedItem?.ToString() == CustomLabel)
        {
            var factor = ParseCustomScale(CustomInput.Text);
            if (factor <= 0)
            {
                MessageBox.Show("Please enter a valid scale ratio.", "Invalid Scale");
                return;
            }
            // The name shows the rounded reciprocal, so a factor of about 0.0115 becomes "Custom
            // (1:87)".
            SelectedScaleName = $"Custom (1:{1.0 / factor:F0})";
            SelectedScaleFactor = factor;
        }
        else if (ScaleCombo.SelectedIndex < _scales.Count)
        {
            var s = _scales[ScaleCombo.SelectedIndex];
            SelectedScaleName = s.Name;
            SelectedScaleFactor = s.Factor;
        }

        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
