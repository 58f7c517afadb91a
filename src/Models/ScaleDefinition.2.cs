namespace SyvaRio.Models;

/// <summary>
/// Defines a 3D print scale with dimensions and whether it fits the printer bed
/// </summary>
public class ScaleDefinition
{
    public string? Name { get; set; }
    public double Factor { get; set; }
    public double PrintWidthMm { get; set; }
    public double PrintDepthMm { get; set; }
    public double PrintHeightMm { get; set; }
    public bool FitsOnBed { get; set; }

    /// <summary>
    /// Display text for UI
    /// </summary>
    public string DisplayText => $"{Name}  ·  {PrintWidthMm:F0}×{PrintDepthMm:F0}×{PrintHeightMm:F0}mm  ·  {(FitsOnBed ? "✓ Fits" : "✗ Too large")}";

    public override string ToString() => DisplayText;
}
