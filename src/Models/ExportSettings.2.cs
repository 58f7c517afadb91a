namespace SyvaRio.Models;

/// <summary>
/// Settings for export operation
/// </summary>
public class ExportSettings
{
    /// <summary>
    /// Selected scale definition for export
    /// </summary>
    public ScaleDefinition? SelectedScale { get; set; }

    /// <summary>
    /// Selected quality level
    /// </summary>
    public QualityLevel Quality { get; set; } = QualityLevel.Standard;

    /// <summary>
    /// Output file path for export
    /// </summary>
    public string? OutputPath { get; set; }

    /// <summary>
    /// Dictionary of enabled categories for analytics/export
    /// Key: Category name, Value: true if enabled
    /// </summary>
    public Dictionary<string, bool> EnabledCategories { get; set; } = new();

    // Printer bed dimensions (mm)
    public double BedWidthMm { get; set; } = 300;   // X axis
    public double BedDepthMm { get; set; } = 320;   // Y axis
    public double BedHeightMm { get; set; } = 325;  // Z axis
    public string PrinterName { get; set; } = "Bambu Lab H2D (Dual Nozzle)";
}
