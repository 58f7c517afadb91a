/*
 * Works out, for each scale in a fixed architectural list, how large a model's bounding box prints
 * in millimetres and whether it fits a print bed. BuildScaleOptions converts the box from feet to
 * millimetres once, multiplies each axis by every scale factor, and tests each axis against the
 * matching bed limit. The options come back in list order with their sizes, so a caller can show
 * every scale and mark which ones fit.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

public static class ScaleCalculator
{
    public const double DefaultBedWidthMm = 300.0;
    public const double DefaultBedDepthMm = 320.0;
    public const double DefaultBedHeightMm = 325.0;
    public const double FeetToMm = 304.8;

    /// <summary>
    /// Each factor is print length divided by real length: 1/8" = 1'-0" gives 1/8 ÷ 12 = 1/96. The
    /// nineteen entries run from the largest print (1/64) to the smallest (1/4800).
    /// </summary>
    private static readonly List<(string Name, double Factor)> Scales = new()
    {
        ("3/16\" = 1'-0\"", 3.0 / 16.0 / 12.0),
        ("1/8\" = 1'-0\"", 1.0 / 8.0 / 12.0),
        ("1\" = 10'-0\"", 1.0 / 120.0),
        ("3/32\" = 1'-0\"", 3.0 / 32.0 / 12.0),
        ("1/16\" = 1'-0\"", 1.0 / 16.0 / 12.0),
        ("1\" = 20'-0\"", 1.0 / 240.0),
        ("3/64\" = 1'-0\"", 3.0 / 64.0 / 12.0),
        ("1\" = 30'-0\"", 1.0 / 360.0),
        ("1/32\" = 1'-0\"", 1.0 / 32.0 / 12.0),
        ("1\" = 40'-0\"", 1.0 / 480.0),
        ("1\" = 50'-0\"", 1.0 / 600.0),
        ("1\" = 60'-0\"", 1.0 / 720.0),
        ("1/64\" = 1'-0\"", 1.0 / 64.0 / 12.0),
        ("1\" = 80'-0\"", 1.0 / 960.0),
        ("1\" = 100'-0\"", 1.0 / 1200.0),
        ("1\" = 160'-0\"", 1.0 / 1920.0),
        ("1\" = 200'-0\"", 1.0 / 2400.0),
        ("1\" = 300'-0\"", 1.0 / 3600.0),
        ("1\" = 400'-0\"", 1.0 / 4800.0),
    };

    public static List<ScaleDefinition> BuildScaleOptions(
        BoundingBoxXYZ modelBounds,
        double bedWidthMm = DefaultBedWidthMm,
        double bedDepthMm = DefaultBedDepthMm,
        double bedHeightMm = DefaultBedHeightMm)
    {
        // Example: a box 100 ft wide is 30480 mm. At 1/96 it prints 317.5 mm and fails a 300 mm
        // bed; at 1/120 it prints 254 mm and fits.
        double fullWidthMm = (modelBounds.Max.X - modelBounds.Min.X) * FeetToMm;
        double fullDepthMm = (modelBounds.Max.Y - modelBounds.Min.Y) * FeetToMm;
        double fullHeightMm = (modelBounds.Max.Z - modelBounds.Min.Z) * FeetToMm;

        var options = new List<ScaleDefinition>();

        foreach (var (name, factor) in Scales)
        {
            double printWidth = fullWidthMm * factor;
            double printDepth = fullDepthMm * factor;
            double printHeight = fullHeightMm * factor;

            options.Add(new ScaleDefinition
            {
                Name = name,
                Factor = factor,
                PrintWidthMm = printWidth,
                PrintDepthMm = printDepth,
                PrintHeightMm = printHeight,
                FitsOnBed = printWidth <= bedWidthMm && printDepth <= bedDepthMm && printHeight <= bedHeightMm
            });
        }

        return options;
    }
}
