/*
 * Turns a section box into a clipping solid and intersects element solids with it, counting in
 * shared statistics how many were trimmed or removed. CreateClipperSolid builds the prism once,
 * then ClipSolidIfNeeded runs per solid. A null clipper makes every call return its input
 * unchanged, so callers need no separate path when there is no box.
 */
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

/// <summary>
/// Box clipping utilities: clips element solids against a SectionBox region.
/// </summary>
public static class SectionBoxClipper
{
    /// <summary>
    /// Create a clipper solid from a SectionBox using its Transform.
    /// Takes the 4 bottom corners in local space, transforms them to model space,
    /// and extrudes the resulting footprint upward by the box height.
    /// </summary>
    public static Solid? CreateClipperSolid(BoundingBoxXYZ sectionBox)
    {
        try
        {
            var localMin = sectionBox.Min;
            var localMax = sectionBox.Max;
            var transform = sectionBox.Transform;

            // Get 4 corners of the SectionBox in LOCAL space, then transform to Model space
            var localCorners = new XYZ[]
            {
                new XYZ(localMin.X, localMin.Y, localMin.Z),
                new XYZ(localMax.X, localMin.Y, localMin.Z),
                new XYZ(localMax.X, localMax.Y, localMin.Z),
                new XYZ(localMin.X, localMax.Y, localMin.Z)
            };
            // The bottom corners go through the box transform, so a box rotated about Z gives a
            // rotated footprint in model space.
            var modelCorners = new XYZ[4];
            for (int i = 0; i < 4; i++)
                modelCorners[i] = transform.OfPoint(localCorners[i]);

            // Build extrusion: CurveLoop at Z=minimum (in Model space),
            // extruded upward by height.
            var modelMinZ = transform.OfPoint(localMin).Z;
            // The height is the model-space Z difference of the transformed min and max corners. A
            // zero or negative height returns null, which ClipSolidIfNeeded then treats as no
            // clipping.
            var modelMaxZ = transform.OfPoint(localMax).Z;
            double extrudeH = modelMaxZ - modelMinZ;
            if (extrudeH <= 0) return null;

            // Project the 4 corners onto the Z=modelMinZ plane to create the profile
            var curveLoop = new CurveLoop();
            for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) % 4;
                // Every corner is flattened onto one Z so the profile is planar, and the prism is
                // always extruded straight up along the model Z axis.
                var p1 = new XYZ(modelCorners[i].X, modelCorners[i].Y, modelMinZ);
                var p2 = new XYZ(modelCorners[next].X, modelCorners[next].Y, modelMinZ);
                curveLoop.Append(Line.CreateBound(p1, p2));
            }

            var curveLoops = new List<CurveLoop> { curveLoop };
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                curveLoops, XYZ.BasisZ, extrudeH);
        }
        catch (Exception)
        {
            // Any exception during geometry creation yields null, the same result as having no
            // section box.
            return null;
        }
    }

    /// <summary>
    /// Clip a solid against the clipper solid: element ∩ clipperBox.
    /// Returns null if nothing remains inside the box.
    /// </summary>
    public static Solid? ClipSolidIfNeeded(Solid? solid, Solid? clipperSolid,
        Element? element, ProcessingStats stats)
    {
        if (clipperSolid == null)
            return solid;

        try
        {
            // The stats object is shared across calls and must be non-null whenever a clipper
            // exists. It is left untouched when the operation throws.
            var intersected = BooleanOperationsUtils.ExecuteBooleanOperation(
                solid, clipperSolid, BooleanOperationsType.Intersect);
            // A result at or below 0.0001 cubic feet counts as outside the box and returns null.
            // Any larger result counts as clipped, even for an element lying wholly inside the
            // box.
            if (intersected != null && intersected.Volume > 0.0001)
            {
                stats.ElementsClippedBySectionBox++;
                return intersected;
            }
            else
            {
                stats.ElementsFilteredBySectionBox++;
                return null;
            }
        }
        catch (Exception)
        {
            return solid; // Fall back to unclipped geometry
        }
    }
}
