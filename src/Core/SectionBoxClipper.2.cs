/*
 * Clips element solids to a 3D view's section box. CreateClipperSolid turns the box into a solid:
 * it maps the four bottom corners into model space, sets them all to the mapped Z of Min, and
 * extrudes straight up to the mapped Z of Max. ClipSolidIfNeeded intersects each solid with that
 * clipper and records in ProcessingStats whether the element was clipped or dropped. A null
 * clipper, returned on degenerate boxes or errors, turns clipping off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

public static class SectionBoxClipper
{
    public static Solid CreateClipperSolid(BoundingBoxXYZ sectionBox)
    {
        try
        {
            var min = sectionBox.Min;
            var max = sectionBox.Max;
            var t = sectionBox.Transform;

            var corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z)
            };

            var wc = new XYZ[4];
            for (int i = 0; i < 4; i++) wc[i] = t.OfPoint(corners[i]);

            // Only the Z of the mapped Min and Max is used, and the extrusion is along world Z, so
            // a box turned about Z keeps its footprint but a tilted box becomes an upright prism.
            double bottomZ = t.OfPoint(min).Z;
            double topZ = t.OfPoint(max).Z;
            double height = topZ - bottomZ;
            if (height <= 0) return null;

            var profile = new CurveLoop();
            for (int i = 0; i < 4; i++)
            {
                // The modulo wraps the fourth edge back to corner 0, closing the loop.
                int j = (i + 1) % 4;
                profile.Append(Line.CreateBound(
                    new XYZ(wc[i].X, wc[i].Y, bottomZ),
                    new XYZ(wc[j].X, wc[j].Y, bottomZ)));
            }

            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { profile }, XYZ.BasisZ, height);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Failed to create clipper solid: {ex.Message}");
            return null;
        }
    }

    public static Solid ClipSolidIfNeeded(
        Solid solid, Solid clipperSolid, Element element, ProcessingStats stats)
    {
        if (clipperSolid == null) return solid;

        try
        {
            var clipped = BooleanOperationsUtils.ExecuteBooleanOperation(
                solid, clipperSolid, BooleanOperationsType.Intersect);

            // Results of 0.0001 cubic feet or less count as outside the box. The element is
            // dropped by returning null.
            if (clipped != null && clipped.Volume > 0.0001)
            {
                stats.ElementsClippedBySectionBox++;
                return clipped;
            }

            stats.ElementsFilteredBySectionBox++;
            return null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Boolean operation failed for element {element.Id}: {ex.Message}");
            // On a failed boolean the unclipped solid is returned, so the element is still
            // exported and neither counter changes.
            return solid;
        }
    }
}
