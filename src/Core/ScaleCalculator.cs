/*
 * Keeps a fixed table of architectural and engineering scales and, for a model bounding box, works
 * out each scale's printed width, depth and height in millimetres. It also checks whether all
 * three fit within a printer bed. BuildScaleOptions is a pure calculation returning one entry per
 * scale in table order, and the default bed dimensions apply when the caller passes none.
 */
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

/// <summary>
/// Computes scaled print dimensions for standard architectural scales.
/// </summary>
public static class ScaleCalculator
{
    public const double DefaultBedWidthMm = 300.0;
    public const double DefaultBedDepthMm = 320.0;
    public const double DefaultBedHeightMm = 325.0;
    public const double FeetToMm = 304.8;

    /// <summary>
    /// Each factor is model length over real length in the same unit, so 1/8 inch to 1 foot is 1/8
    /// ÷ 12 = 1/96. The list runs from largest to smallest factor, so printed size shrinks down the
    /// list.
    /// </summary>
    private static readonly List<(string Name, double Factor)> Scales = new()
    {
        ("3/16\" = 1'-0\"", 3.0 / 192.0),
        ("1/8\" = 1'-0\"", 1.0 / 96.0),
        ("1\" = 10'-0\"", 1.0 / 120.0),
        ("3/32\" = 1'-0\"", 3.0 / 384.0),
        ("1/16\" = 1'-0\"", 1.0 / 192.0),
        ("1\" = 20'-0\"", 1.0 / 240.0),
        ("3/64\" = 1'-0\"", 3.0 / 768.0),
        ("1\" = 30'-0\"", 1.0 / 360.0),
        ("1/32\" = 1'-0\"", 1.0 / 384.0),
        ("1\" = 40'-0\"", 1.0 / 480.0),
        ("1\" = 50'-0\"", 1.0 / 600.0),
        ("1\" = 60'-0\"", 1.0 / 720.0),
        ("1/64\" = 1'-0\"", 1.0 / 768.0),
        ("1\" = 80'-0\"", 1.0 / 960.0),
        ("1\" = 100'-0\"", 1.0 / 1200.0),
        ("1\" = 160'-0\"", 1.0 / 1920.0),
        ("1\" = 200'-0\"", 1.0 / 2400.0),
        ("1\" = 300'-0\"", 1.0 / 3600.0),
        ("1\" = 400'-0\"", 1.0 / 4800.0),
    };

    /// <summary>Build scale options with print dimensions and bed-fit check.</summary>
    public static List<ScaleDefinition> BuildScaleOptions(
        BoundingBoxXYZ modelBounds,
        double bedWidthMm = DefaultBedWidthMm,
        double bedDepthMm = DefaultBedDepthMm,
        double bedHeightMm = DefaultBedHeightMm)
    {
        // Sizes come from the bounding box extents, not from the solids inside, so empty space
        // within the box is counted.
        double widthFeet = modelBounds.Max.X - modelBounds.Min.X;
        double depthFeet = modelBounds.Max.Y - modelBounds.Min.Y;
        double heightFeet = modelBounds.Max.Z - modelBounds.Min.Z;

        double widthMm = widthFeet * FeetToMm;
        double depthMm = depthFeet * FeetToMm;
        double heightMm = heightFeet * FeetToMm;

        var result = new List<ScaleDefinition>();
        foreach (var (name, factor) in Scales)
        {
            // Example: a model 100 ft long is 30480 mm, which at 1/96 prints 317.5 mm, so with the
            // default 300 mm bed width that scale does not fit.
            var printW = widthMm * factor;
            var printD = depthMm * factor;
            var printH = heightMm * factor;
            result.Add(new ScaleDefinition
            {
                Name = name,
                Factor = factor,
                PrintWidthMm = printW,
                PrintDepthMm = printD,
                PrintHeightMm = printH,
                FitsOnBed = printW <= bedWidthMm && printD <= bedDepthMm && printH <= bedHeightMm,
            });
        }
        return result;
    }
}
