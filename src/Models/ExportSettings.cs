/*
 * Defines the three quality presets, their mapping to Revit's view detail level, their display
 * text and their parsing from a saved string, plus the bag of choices made in the export window.
 * Draft, Standard and HighDetail map to Coarse, Medium and Fine. ParseQuality reads only the
 * exact, case-sensitive member names "Draft" and "HighDetail", so anything else comes back as
 * Standard, including null, "Standard" or display text such as "High Detail". ExportSettings
 * starts with no scale and no output folder, an empty category map, and default bed dimensions of
 * 300 × 320 × 325 mm.
 */
using Autodesk.Revit.DB;
using SyvaRio.Core;

namespace SyvaRio.Models;

/// <summary>
/// Selects how much Revit computes/renders each element's solid geometry
/// during extraction. The user just picks this; the mapping to Revit's
/// <see cref="ViewDetailLevel"/> is internal (see <see cref="QualityExtensions.ToViewDetailLevel"/>).
/// </summary>
public enum Quality
{
    /// <summary>Fastest — least geometry work, good for checking scale/fit.</summary>
    Draft,

    /// <summary>Balanced default.</summary>
    Standard,

    /// <summary>Maximum fidelity — slowest.</summary>
    HighDetail
}

/// <summary>
/// Maps the friendly quality enum to Revit's internal detail level.
/// Kept in one place so the user-facing names can change without
/// touching every call site.
/// </summary>
public static class QualityExtensions
{
    /// <summary>
    /// A value outside the three named members, such as one cast from an integer, falls to Fine,
    /// the most detailed level.
    /// </summary>
    public static ViewDetailLevel ToViewDetailLevel(this Quality q) => q switch
    {
        Quality.Draft => ViewDetailLevel.Coarse,
        Quality.Standard => ViewDetailLevel.Medium,
        Quality.HighDetail => ViewDetailLevel.Fine,
        _ => ViewDetailLevel.Fine
    };

    /// <summary>
    /// The returned text is for display only. Passing it to ParseQuality gives Standard for every
    /// preset, so the value that is saved has to be the member name.
    /// </summary>
    public static string ToDisplayName(this Quality q) => q switch
    {
        Quality.Draft => "Draft (fastest)",
        Quality.Standard => "Standard",
        Quality.HighDetail => "High Detail",
        _ => "Standard"
    };

    /// <summary>Parses a persisted quality string back to the enum, defaulting to Standard.</summary>
    public static Quality ParseQuality(string? s) => s switch
    {
        "Draft" => Quality.Draft,
        "HighDetail" => Quality.HighDetail,
        _ => Quality.Standard
    };
}

/// <summary>
/// All settings chosen in the export window.
/// </summary>
public class ExportSettings
{
    /// <summary>Selected export scale definition.</summary>
    public ScaleDefinition? SelectedScale { get; set; }

    /// <summary>
    /// How much detail Revit uses when computing element solids during
    /// extraction.
    /// </summary>
    public QualityLevel Quality { get; set; } = QualityLevel.Standard;

    /// <summary>
    /// Folder where the .obj file(s) will be saved.
    /// Multi-piece scaled exports produce one file per piece.
    /// </summary>
    public string? OutputPath { get; set; }

    /// <summary>
    /// Per-category enable toggles, keyed by category name
    /// ("Walls", "Floors", …). True = include in export.
    /// </summary>
    public Dictionary<string, bool> EnabledCategories { get; set; } = new();

    /// <summary>
    /// Display name of the selected printer profile, e.g.
    /// "Bambu Lab H2D (Dual Nozzle)". Stored for the log file and the
    /// post-export summary so the user remembers what they printed for.
    /// </summary>
    public string PrinterName { get; set; } = "Bambu Lab H2D (Dual Nozzle)";

    // -----------------------------------------------------------------
    // Per-piece bed dimensions (mm).
    // -----------------------------------------------------------------

    /// <summary>Built piece X dimension per bed (mm).</summary>
    public double BedWidthMm { get; set; } = ScaleCalculator.DefaultBedWidthMm;

    /// <summary>Built piece Y dimension per bed (mm).</summary>
    public double BedDepthMm { get; set; } = ScaleCalculator.DefaultBedDepthMm;

    /// <summary>Built piece Z dimension per bed (mm).</summary>
    public double BedHeightMm { get; set; } = ScaleCalculator.DefaultBedHeightMm;
}
