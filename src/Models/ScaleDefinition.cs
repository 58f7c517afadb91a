namespace SyvaRio.Models;

/// <summary>
/// Represents a 3D print scale with factor and calculated dimensions.
/// </summary>
public class ScaleDefinition
{
    /// <summary>
    /// Display name (e.g., "1:35 Miniatures", "1:1 No Scaling")
    /// </summary>
    public string? Name { get; set; }
    
    /// <summary>
    /// Scale factor (e.g., 35.0 for 1:35, 1.0 for 1:1)
    /// </summary>
    public double Factor { get; set; }
    
    /// <summary>
    /// Calculated print width in millimeters
    /// </summary>
    public double PrintWidthMm { get; set; }
    
    /// <summary>
    /// Calculated print depth in millimeters
    /// </summary>
    public double PrintDepthMm { get; set; }
    
    /// <summary>
    /// Calculated print height in millimeters
    /// </summary>
    public double PrintHeightMm { get; set; }
    
    /// <summary>
    /// True if the model fits on the selected target printer's bed.
    /// </summary>
    public bool FitsOnBed { get; set; }
    
    /// <summary>
    /// Gets the display text for dropdown
    /// </summary>
    public string DisplayText => $"{Name}  ·  {PrintWidthMm:F0}×{PrintDepthMm:F0}×{PrintHeightMm:F0}mm  ·  {(FitsOnBed ? "✓ Fits" : "✗ Too large")}";
    
    /// <summary>
    /// Returns string representation
    /// </summary>
    public override string ToString() => DisplayText;
}
