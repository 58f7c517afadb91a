using SyvaRio.Core;

namespace SyvaRio.Models;

/// <summary>
/// Configuration for the size-based multi-piece cut plan.
///
/// Anansi cuts the model at one height — Z = PrintHeight - OffsetFeet,
/// where OffsetFeet is the offset from the top (4 ft by default).
///
/// The Step* fields are vestigial from the parametric stepped-joint
/// algorithm.
/// </summary>
public class SliceDefinition
{
    /// <summary>
    /// Display name shown in the split window list.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Name of the source level.
    /// </summary>
    public string? SourceLevelName { get; set; }

    /// <summary>
    /// Distance from the top of the model where the cut is placed, in
    /// feet. Default is 4 ft.
    /// </summary>
    public double OffsetFeet { get; set; } = SlicePlanner.DefaultOffsetFeet;

    /// <summary>
    /// Absolute Z of the single cut plane in feet, in the source model's
    /// coordinate system. Zero means "not yet computed".
    /// </summary>
    public double CutElevationFeet { get; set; } = 0.0;

    /// <summary>
    /// The cut type. Anansi only ever runs Perimeter — a single flat cut
    /// across the full footprint.
    /// </summary>
    public JointMode Joint { get; set; } = JointMode.Perimeter;

    // -------------------------------------------------------------
    // Vestigial fields from the stepped-joint algorithm.
    // -------------------------------------------------------------

    /// <summary>
    /// Vestigial: width of the alignment step in inches.
    /// </summary>
    public double StepWidthInches { get; set; } = 0.20;

    /// <summary>
    /// Vestigial: depth of the alignment step in inches.
    /// </summary>
    public double StepDepthInches { get; set; } = 0.125;

    /// <summary>
    /// Vestigial: clearance of the alignment step in inches.
    /// </summary>
    public double ClearanceInches { get; set; } = 0.012;

    /// <summary>Vestigial: StepWidthInches converted to feet.</summary>
    public double StepWidthFeet(double scaleFactor) => StepWidthInches / 12.0 / scaleFactor;

    /// <summary>Vestigial: StepDepthInches converted to feet.</summary>
    public double StepDepthFeet(double scaleFactor) => StepDepthInches / 12.0 / scaleFactor;

    /// <summary>Vestigial: ClearanceInches converted to feet.</summary>
    public double ClearanceFeet(double scaleFactor) => ClearanceInches / 12.0 / scaleFactor;
}
