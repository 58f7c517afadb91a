/*
 * Builds the Revit solids that cut a model at a horizontal plane into two stacking pieces and join
 * them with square pins. CreateClippers turns the model bounds and slice settings into a lower box
 * and an upper box that meet at the cut elevation. It also returns pin definitions laid out by
 * joint mode. Each definition becomes a pin through CreatePinSolid and a slightly larger socket
 * through CreateSocketVoid, and PinOverlapsSolid tests a pin footprint against a box. All sizes
 * are in feet, and every box comes from CreateBox.
 */
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

/// <summary>
/// Generates castellated puzzle-lock geometry (pins and socket voids) for
/// building stacking joints, and provides the half-space clipper solids
/// that split a model into a lower half and an upper half.
///
/// The socket void is padded by the pin clearance on all sides.
/// </summary>
public static class CastellatedGenerator
{
    /// <summary>Pin grid definition (feet, post-scale).</summary>
    public class PinDef
    {
        public double X;        // min X corner
        public double Y;        // min Y corner
        public double Width;    // pin width (X and Y are equal)
        public double Depth;    // pin height in Z
        /// <summary>
        /// Gap added on every side of the socket, in feet.
        /// </summary>
        public double Clearance;
    }

    /// <summary>
    /// Creates the two half-space clipper solids from the model bounding box
    /// and the slice's cut elevation. The lower clipper extends from the
    /// model bottom up to the cut plane; the upper clipper extends from
    /// the cut plane up to the model top.
    ///
    /// Both clippers are oversized in X/Y so that the
    /// extruded geometry always fully covers the model footprint.
    /// </summary>
    public static (Solid Lower, Solid Upper, List<PinDef> Pins) CreateClippers(
        BoundingBoxXYZ modelBounds,
        SliceDefinition slice,
        double scaleFactor)
    {
        // The slice supplies step width, depth and clearance already adjusted by scaleFactor, so
        // every value here is in feet.
        double cutZ = slice.CutElevationFeet;
        double stepW = slice.StepWidthFeet(scaleFactor);
        double stepD = slice.StepDepthFeet(scaleFactor);
        double clearance = slice.ClearanceFeet(scaleFactor);

        // Pad the XY extents so the extrusion always covers the model.
        double pad = stepW * 2;
        // Each side is widened by two step widths, so a stepW of 0.1 ft makes the boxes 0.2 ft
        // larger on every side.
        double cMinX = modelBounds.Min.X - pad;
        double cMinY = modelBounds.Min.Y - pad;
        double cMaxX = modelBounds.Max.X + pad;
        double cMaxY = modelBounds.Max.Y + pad;

        // Lower clipper: model bottom → cut plane.
        Solid lower = CreateBox(
            cMinX, cMinY, modelBounds.Min.Z,
            cMaxX, cMaxY, cutZ);

        // Upper clipper: cut plane → model top.
        Solid upper = CreateBox(
            cMinX, cMinY, cutZ,
            cMaxX, cMaxY, modelBounds.Max.Z);

        // Pin positions within the unpadded model footprint, by joint mode.
        double minX = modelBounds.Min.X;
        // Pins use the unpadded bounds, so they are laid out inside the real model footprint.
        double minY = modelBounds.Min.Y;
        double maxX = modelBounds.Max.X;
        double maxY = modelBounds.Max.Y;

        var pins = new List<PinDef>();
        // An unrecognised joint mode gives an empty pin list, but both clippers are still
        // returned.
        var lowerSteps = slice.Joint switch
        {
            JointMode.Perimeter => GetPerimeterSteps(minX, minY, maxX, maxY, stepW),
            JointMode.Grid      => GetGridSteps(minX, minY, maxX, maxY, stepW),
            JointMode.Both      => GetCombinedSteps(minX, minY, maxX, maxY, stepW),
            _                   => new List<(double X, double Y)>(),
        };

        // Each step is a pin's minimum X/Y corner, and every pin is a square of side stepW.
        foreach (var (sx, sy) in lowerSteps)
        {
            // Pin sits directly at the step position.
            pins.Add(new PinDef
            {
                X = sx,
                Y = sy,
                Width = stepW,
                Depth = stepD,
                Clearance = clearance
            });
        }

        return (lower, upper, pins);
    }

    /// <summary>
    /// Builds the actual pin solid (a small box rising from just below the
    /// cut plane to the pin depth above it).
    /// </summary>
    public static Solid CreatePinSolid(PinDef pin, double cutZ)
    {
        // Tiny overlap into the lower solid so Boolean intersect works.
        const double overlap = 0.01; // ft
        // With cutZ = 10 and Depth = 0.05 the pin runs from 9.99 to 10.05 ft, reaching 0.01 ft
        // into the lower piece.
        return CreateBox(
            pin.X, pin.Y, cutZ - overlap,
            pin.X + pin.Width, pin.Y + pin.Width, cutZ + pin.Depth);
    }

    /// <summary>
    /// Builds a void box that fits around a pin
    /// (pin dimensions + clearance × 2).
    /// </summary>
    public static Solid CreateSocketVoid(PinDef pin, double cutZ)
    {
        const double overlap = 0.01;
        // With X = 2, Width = 0.1 and Clearance = 0.005 the socket spans X 1.995 to 2.105; in Z it
        // extends the overlap past both the cut and the pin top.
        double c = pin.Clearance;
        return CreateBox(
            pin.X - c, pin.Y - c, cutZ - overlap,
            pin.X + pin.Width + c, pin.Y + pin.Width + c, cutZ + pin.Depth + overlap);
    }

    /// <summary>
    /// Returns true if the pin footprint overlaps a box defined by its
    /// minimum and maximum X/Y corners.
    /// </summary>
    public static bool PinOverlapsSolid(PinDef pin, double solidMinX, double solidMinY,
                                        double solidMaxX, double solidMaxY)
    {
        // The comparisons are strict, so a pin whose edge only touches the box edge does not count
        // as overlapping.
        return pin.X + pin.Width > solidMinX &&
               pin.X < solidMaxX &&
               pin.Y + pin.Width > solidMinY &&
               pin.Y < solidMaxY;
    }

    // =========================================================================
    // Pin layout helpers
    // =========================================================================

    private static List<(double X, double Y)> GetPerimeterSteps(
        double minX, double minY, double maxX, double maxY, double stepW)
    {
        // Three pins: two at the bottom corners and one on the top edge, 60% of the way along X.
        // For X 0 to 10, Y 0 to 6 and stepW 1 they are (0,0), (9,0) and (6,5).
        const double margin = 0.0;
        return new List<(double, double)>
        {
            (minX + margin, minY + margin),
            (maxX - stepW - margin, minY + margin),
            (minX + (maxX - minX) * 0.60, maxY - stepW - margin),
        };
    }

    private static List<(double X, double Y)> GetGridSteps(
        double minX, double minY, double maxX, double maxY, double stepW)
    {
        var steps = new List<(double, double)>();
        // The pitch is two step widths, leaving a one-width gap between pins; a pin is placed only
        // if it fits inside the max edge, so X 0 to 5 with stepW 1 gives x = 0, 2 and 4.
        double offset = stepW * 2;
        for (double x = minX; x + stepW <= maxX; x += offset)
            for (double y = minY; y + stepW <= maxY; y += offset)
                steps.Add((x, y));
        return steps;
    }

    private static List<(double X, double Y)> GetCombinedSteps(
        double minX, double minY, double maxX, double maxY, double stepW)
    {
        var perimeter = GetPerimeterSteps(minX, minY, maxX, maxY, stepW);
        var grid = GetGridSteps(minX, minY, maxX, maxY, stepW);

        // Keys round to four decimals, so a grid point that matches a perimeter pin is kept only
        // once; for example (0,0) is in both lists, and perimeter pins stay first.
        var seenKeys = new HashSet<string>();
        foreach (var (px, py) in perimeter)
            seenKeys.Add($"{px:F4}_{py:F4}");

        foreach (var (gx, gy) in grid)
        {
            string key = $"{gx:F4}_{gy:F4}";
            if (!seenKeys.Contains(key))
            {
                perimeter.Add((gx, gy));
                seenKeys.Add(key);
            }
        }

        return perimeter;
    }

    // =========================================================================
    // Box geometry helper
    // =========================================================================

    /// <summary>
    /// Creates a rectangular extruded box Solid. Returns null if the
    /// box is degenerate or the extrude fails.
    /// </summary>
    public static Solid? CreateBox(
        double x1, double y1, double z1,
        double x2, double y2, double z2)
    {
        try
        {
            double height = z2 - z1;
            // A zero-height or inverted box returns null instead of reaching the geometry call.
            if (height <= 0.0 || x2 <= x1 || y2 <= y1) return null;

            // Counter-clockwise when viewed from above (+Z).
            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(new XYZ(x1, y1, z1), new XYZ(x2, y1, z1)));
            loop.Append(Line.CreateBound(new XYZ(x2, y1, z1), new XYZ(x2, y2, z1)));
            loop.Append(Line.CreateBound(new XYZ(x2, y2, z1), new XYZ(x1, y2, z1)));
            loop.Append(Line.CreateBound(new XYZ(x1, y2, z1), new XYZ(x1, y1, z1)));

            // Extrudes the base rectangle upward from z1 by the height.
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { loop }, XYZ.BasisZ, height);
        }
        catch (Exception)
        {
            // Any Revit geometry failure also yields null, so callers get null both for degenerate
            // input and for failed creation.
            return null;
        }
    }
}
