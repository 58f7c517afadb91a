using Autodesk.Revit.DB;

namespace SyvaRio.Models;

/// <summary>
/// A cut plane / slice marker (Revit level)
/// </summary>
public class SliceDefinition
{
    /// <summary>
    /// Cut elevation in feet (Revit internal)
    /// </summary>
    public double CutElevationFeet { get; set; }

    /// <summary>
    /// Display name for the slice marker
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Source level name (for reference)
    /// </summary>
    public string? SourceLevelName { get; set; }

    /// <summary>
    /// Slice offset distance in feet
    /// </summary>
    public double OffsetFeet { get; set; } = 4.0;

    /// <summary>
    /// Joint connector mode for printing and assembly
    /// </summary>
    public JointMode Joint { get; set; } = JointMode.Perimeter;

    // Joint dimensions in inches (user-facing, converted to feet by the methods below)
    public double StepWidthInches { get; set; } = 0.2;
    public double StepDepthInches { get; set; } = 0.125;
    public double ClearanceInches { get; set; } = 0.012;

    /// <summary>
    /// Get step width in feet, scaled for the current export factor.
    /// </summary>
    public double StepWidthFeet(double scaleFactor) => StepWidthInches / 12.0 / scaleFactor;

    /// <summary>
    /// Get step depth in feet, scaled for the current export factor.
    /// </summary>
    public double StepDepthFeet(double scaleFactor) => StepDepthInches / 12.0 / scaleFactor;

    /// <summary>
    /// Get clearance in feet, scaled for the current export factor.
    /// </summary>
    public double ClearanceFeet(double scaleFactor) => ClearanceInches / 12.0 / scaleFactor;
}
