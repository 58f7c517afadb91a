/*
 * Builds the geometry for splitting a model at one cut elevation into a lower and an upper piece
 * joined by square pins. CreateClippers makes a padded box below the cut and another above it, and
 * lays out pin footprints according to the joint mode. Callers turn each PinDef into a pin solid
 * or a larger socket void at the same elevation. All boxes come from CreateBox, which yields null
 * for empty ranges or failed extrusions.
 */
using SyvaRio.Models;
using Autodesk.Revit.DB;

namespace SyvaRio.Core;

/// <summary>
/// Generates castellated join solids for multi-slice export.
/// </summary>
public static class CastellatedGenerator
{
    /// <summary>
    /// X and Y are the footprint's minimum corner, Width is its side on both axes, Depth is its
    /// height above the cut, and Clearance is the socket's extra gap per side.
    /// </summary>
    public class PinDef
    {
        public double X, Y;
        public double Width, Depth;
        public double Clearance;
    }

    /// <summary>
    /// Create bottom-slice solid, top-slice clip box, and pin definitions.
    /// </summary>
    public static (Solid BottomSlice, Solid TopClipBox,
                   List<PinDef> PinDefinitions)
        CreateClippers(
            BoundingBoxXYZ modelBounds,
            SliceDefinition slice,
            double scaleFactor)
    {
        double cutZ = slice.CutElevationFeet;

        double stepW = slice.StepWidthFeet(scaleFactor);
        double stepD = slice.StepDepthFeet(scaleFactor);
        double clearance = slice.ClearanceFeet(scaleFactor);

        // The clip boxes extend two step widths past the model in X and Y, e.g. stepW 0.5 ft pads
        // by 1 ft per side; Z is not padded.
        double margin = stepW * 2;
        double minX = modelBounds.Min.X - margin;
        double minY = modelBounds.Min.Y - margin;
        double maxX = modelBounds.Max.X + margin;
        double maxY = modelBounds.Max.Y + margin;

        // Bottom slice: everything up to CutZ
        Solid bottomSlice = CreateBox(minX, minY, modelBounds.Min.Z,
                                      maxX, maxY, cutZ);

        // Top slice: everything above CutZ
        Solid topClipBox = CreateBox(minX, minY, cutZ,
                                     maxX, maxY, modelBounds.Max.Z);

        // Calculate pin positions
        double bMinX = modelBounds.Min.X;
        double bMinY = modelBounds.Min.Y;
        double bMaxX = modelBounds.Max.X;
        double bMaxY = modelBounds.Max.Y;

        // Pins are placed against the unpadded extents, and an unrecognised joint mode yields no
        // pins.
        var steps = slice.Joint switch
        {
            JointMode.Perimeter => GetPerimeterSteps(bMinX, bMinY, bMaxX, bMaxY, stepW),
            JointMode.Grid => GetGridSteps(bMinX, bMinY, bMaxX, bMaxY, stepW),
            JointMode.Both => GetCombinedSteps(bMinX, bMinY, bMaxX, bMaxY, stepW),
            _ => new List<(double x, double y)>()
        };

        var pins = new List<PinDef>();
        foreach (var (sx, sy) in steps)
        {
            pins.Add(new PinDef
            {
                X = sx, Y = sy,
                Width = stepW, Depth = stepD,
                Clearance = clearance
            });
        }

        System.Diagnostics.Debug.WriteLine(
            $"=== CASTELLATED: {pins.Count} pins, " +
            $"stepW={stepW:F4}ft, stepD={stepD:F4}ft, cutZ={cutZ:F2}ft ===");

        return (bottomSlice, topClipBox, pins);
    }

    /// <summary>Create one pin solid at cut elevation with 0.01ft overlap.</summary>
    public static Solid CreatePinSolid(PinDef pin, double cutZ)
    {
        // Starting 0.01 ft below the cut makes the pin overlap the lower piece instead of just
        // touching the cut plane.
        double overlap = 0.01; // ~3mm overlap in feet
        return CreateBox(pin.X, pin.Y,
                        cutZ - overlap,
                        pin.X + pin.Width, pin.Y + pin.Width,
                        cutZ + pin.Depth);
    }

    /// <summary>Create one socket void solid with clearance + 0.01ft overlap.</summary>
    public static Solid CreateSocketVoid(PinDef pin, double cutZ)
    {
        // For example, Width 0.1 ft with Clearance 0.01 ft gives a 0.12 ft square socket running
        // from 0.01 ft below the cut to 0.01 ft above the pin top.
        double overlap = 0.01;
        double c = pin.Clearance;
        return CreateBox(pin.X - c, pin.Y - c, cutZ - overlap,
                        pin.X + pin.Width + c, pin.Y + pin.Width + c,
                        cutZ + pin.Depth + overlap);
    }

    /// <summary>AABB overlap test for joining pins to solids.</summary>
    public static bool PinOverlapsSolid(PinDef pin,
        double solidMinX, double solidMinY,
        double solidMaxX, double solidMaxY)
    {
        // The comparisons are strict, so edges that only touch do not count as overlapping; Z is
        // not tested.
        return pin.X + pin.Width > solidMinX &&
               pin.X < solidMaxX &&
               pin.Y + pin.Width > solidMinY &&
               pin.Y < solidMaxY;
    }

    // ── Joint pattern calculations ──────────────────────

    private static List<(double x, double y)> GetPerimeterSteps(
        double minX, double minY, double maxX, double maxY, double stepW)
    {
        // The three positions are the min corner, the max-X end of the min-Y edge moved in by one
        // step width, and a point 60% across the max-Y edge moved in by one step width.
        double inset = 0;
        return new List<(double x, double y)>
        {
            (minX + inset, minY + inset),
            (maxX - stepW - inset, minY + inset),
            (minX + (maxX - minX) * 0.6, maxY - stepW - inset),
        };
    }

    private static List<(double x, double y)> GetGridSteps(
        double minX, double minY, double maxX, double maxY, double stepW)
    {
        var steps = new List<(double x, double y)>();
        double gridSpacing = stepW * 2;
        // Spacing is twice the step width, and only positions where a whole pin fits are kept: X
        // from 0 to 2 ft with stepW 0.5 gives x = 0 and 1.
        for (double x = minX; x + stepW <= maxX; x += gridSpacing)
            for (double y = minY; y + stepW <= maxY; y += gridSpacing)
                steps.Add((x, y));
        return steps;
    }

    private static List<(double x, double y)> GetCombinedSteps(
        double minX, double minY, double maxX, double maxY, double stepW)
    {
        var perimeter = GetPerimeterSteps(minX, minY, maxX, maxY, stepW);
        var grid = GetGridSteps(minX, minY, maxX, maxY, stepW);
        // Perimeter positions come first, and a grid position is added only if its coordinates,
        // rounded to four decimals, match no earlier one.
        var seen = new HashSet<string>();
        foreach (var s in perimeter) seen.Add($"{s.x:F4}_{s.y:F4}");
        foreach (var g in grid)
        {
            string key = $"{g.x:F4}_{g.y:F4}";
            if (!seen.Contains(key)) { perimeter.Add(g); seen.Add(key); }
        }
        return perimeter;
    }

    // ── Geometry primitives ──────────────────────────────

    public static Solid? CreateBox(double x1, double y1, double z1,
                                    double x2, double y2, double z2)
    {
        try
        {
            double h = z2 - z1;
            // A zero or negative extent on any axis gives null, e.g. a cut at or below the model's
            // bottom yields no bottom box.
            if (h <= 0 || x2 <= x1 || y2 <= y1) return null;

            CurveLoop baseLoop = new CurveLoop();
            baseLoop.Append(Line.CreateBound(
                new XYZ(x1, y1, z1), new XYZ(x2, y1, z1)));
            baseLoop.Append(Line.CreateBound(
                new XYZ(x2, y1, z1), new XYZ(x2, y2, z1)));
            baseLoop.Append(Line.CreateBound(
                new XYZ(x2, y2, z1), new XYZ(x1, y2, z1)));
            baseLoop.Append(Line.CreateBound(
                new XYZ(x1, y2, z1), new XYZ(x1, y1, z1)));

            var loops = new List<CurveLoop> { baseLoop };
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                loops, XYZ.BasisZ, h);
        }
        catch (Exception ex)
        {
            // Geometry errors are logged and returned as null instead of being thrown.
            System.Diagnostics.Debug.WriteLine("CreateBox failed: " + ex.Message);
            return null;
        }
    }
}
