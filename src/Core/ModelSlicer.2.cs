/*
 * Cuts per-category solids into horizontal bands for 3D printing, then sizes each band and packs
 * bands onto print beds. SliceModel must run first: it builds the pieces with their elevations and
 * solids. AssignBeds then reads those elevations to compute printed sizes and bed indices. Solids
 * fully inside a band are reused unchanged; straddling solids are intersected with a padded box,
 * and the uncut solid is kept when that fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SyvaRio.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SyvaRio.Core;

/// <summary>
/// 3D Printing Slicer — cuts a tall model into stacked slices at predetermined elevations.
/// </summary>
public static class ModelSlicer
{
    public static List<SlicedPiece> SliceModel(
        Dictionary<string, List<Solid>> categorySolids,
        List<SliceDefinition> slices,
        BoundingBoxXYZ modelBounds,
        double scaleFactor)
    {
        // Without cut elevations, a single piece covering the full model height is returned,
        // sharing the caller's dictionary instead of copying solids.
        if (slices == null || slices.Count == 0)
            return new List<SlicedPiece>
            {
                new SlicedPiece
                {
                    Index = 0, Name = "Complete Model",
                    BottomElevationFeet = modelBounds.Min.Z,
                    TopElevationFeet = modelBounds.Max.Z,
                    CategorySolids = categorySolids
                }
            };

        // Cuts are sorted so they can be given in any order. For example, model Z from 0 to 30
        // with cuts at 20 and 10 gives elevations [0, 10, 20, 30] and three pieces: "Ground
        // Floor", "Floor 2" and "Floor 3".
        var sortedSlices = slices.OrderBy(s => s.CutElevationFeet).ToList();
        var sw = Stopwatch.StartNew();
        var elevations = new List<double> { modelBounds.Min.Z };
        elevations.AddRange(sortedSlices.Select(s => s.CutElevationFeet));
        elevations.Add(modelBounds.Max.Z);
        int pieceCount = sortedSlices.Count + 1;

        var pieces = new List<SlicedPiece>();
        for (int i = 0; i < pieceCount; i++)
            pieces.Add(new SlicedPiece
            {
                Index = i,
                Name = i == 0 ? "Ground Floor" : $"Floor {i + 1}",
                BottomElevationFeet = elevations[i],
                TopElevationFeet = elevations[i + 1]
            });

        // The slice box extends 10 feet past the model bounds in X and Y, so the intersection
        // limits only Z and never trims a solid's footprint.
        double padding = 10.0;
        int totalInputSolids = 0, totalClipped = 0;

        foreach (var kvp in categorySolids)
        {
            string cat = kvp.Key;
            var solids = kvp.Value;
            foreach (Solid solid in solids)
            {
                if (solid == null || solid.Volume < 0.0001) continue;
                totalInputSolids++;

                var (solidMinZ, solidMaxZ) = GetSolidZRange(solid);
                // An empty Z range, such as the (MaxValue, MinValue) pair returned when no
                // vertices were read, means the solid is skipped.
                if (solidMinZ >= solidMaxZ) continue;

                for (int p = 0; p < pieceCount; p++)
                {
                    double pieceBottom = elevations[p];
                    double pieceTop = elevations[p + 1];

                    // A solid that only touches a piece boundary, for example ending exactly at
                    // pieceBottom, is not added to that piece.
                    if (solidMaxZ <= pieceBottom || solidMinZ >= pieceTop) continue;

                    // A solid lying wholly within one band is added without any Boolean operation,
                    // which avoids the cost of intersection.
                    if (solidMinZ >= pieceBottom && solidMaxZ <= pieceTop)
                    {
                        pieces[p].AddSolid(cat, solid);
                    }
                    else
                    {
                        Solid clipped = solid;
                        bool success = true;
                        try
                        {
                            Solid sliceBox = CastellatedGenerator.CreateBox(
                                modelBounds.Min.X - padding,
                                modelBounds.Min.Y - padding,
                                pieceBottom,
                                modelBounds.Max.X + padding,
                                modelBounds.Max.Y + padding,
                                pieceTop);

                            if (sliceBox != null)
                            {
                                Solid intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                                    clipped, sliceBox, BooleanOperationsType.Intersect);

                                if (intersection != null && intersection.Volume > 0.0001)
                                {
                                    clipped = intersection;
                                    totalClipped++;
                                }
                                else
                                {
                                    success = false;
                                }
                            }
                            else
                            {
                                success = false;
                            }
                        }
                        catch
                        {
                            success = false;
                        }

                        // On any failure, whether a null box, an empty intersection or an
                        // exception, the full unclipped solid is added and the piece's failure
                        // count goes up, so no geometry is lost.
                        pieces[p].AddSolid(cat, success ? clipped : solid);
                        if (!success) pieces[p].BooleanFailures++;
                    }
                }
            }
        }

        sw.Stop();
        Debug.WriteLine($"=== SLICING DONE: {sw.ElapsedMilliseconds}ms, {totalInputSolids} solids, {totalClipped} clipped ===");
        foreach (var p in pieces)
            Debug.WriteLine($"  {p.Name}: {p.TotalSolidCount} solids, {p.BooleanFailures} failures");

        return pieces;
    }

    /// <summary>
    /// Finds the Z extent from the vertices of triangulated faces. Exceptions are swallowed, which
    /// leaves the extremes found so far, or (MaxValue, MinValue) if no vertex was read.
    /// </summary>
    private static (double minZ, double maxZ) GetSolidZRange(Solid solid)
    {
        double minZ = double.MaxValue, maxZ = double.MinValue;
        try
        {
            foreach (Face face in solid.Faces)
            {
                Mesh mesh = face.Triangulate();
                if (mesh == null) continue;
                foreach (var v in mesh.Vertices)
                {
                    if (v.Z < minZ) minZ = v.Z;
                    if (v.Z > maxZ) maxZ = v.Z;
                }
            }
        }
        catch { }
        return (minZ, maxZ);
    }

    public static void AssignBeds(
        List<SlicedPiece> pieces,
        BoundingBoxXYZ modelBounds,
        double scaleFactor,
        double bedWidthMm,
        double bedDepthMm,
        double bedHeightMm)
    {
        // Sizes use 304.8 mm per foot times scaleFactor. Width and depth come from the overall
        // model bounds, so every piece gets the same footprint and only height varies.
        double feetToMm = 304.8;
        foreach (var p in pieces)
        {
            p.PrintWidthMm = (modelBounds.Max.X - modelBounds.Min.X) * feetToMm * scaleFactor;
            p.PrintDepthMm = (modelBounds.Max.Y - modelBounds.Min.Y) * feetToMm * scaleFactor;
            p.PrintHeightMm = (p.TopElevationFeet - p.BottomElevationFeet) * feetToMm * scaleFactor;
            p.FitsOnBed = p.PrintWidthMm <= bedWidthMm && p.PrintDepthMm <= bedDepthMm && p.PrintHeightMm <= bedHeightMm;
        }

        // Pieces are placed left to right along the bed width with a 10 mm gap, in list order. For
        // example, with a 250 mm bed and 100 mm pieces: bed 0 takes 100 then 210 mm, and the third
        // would reach 320 mm, so it opens bed 1. A piece that does not fit on a bed always starts
        // a new bed.
        int currentBed = 0;
        double currentX = 0;
        foreach (var p in pieces)
        {
            if (currentX > 0 && currentX + p.PrintWidthMm + 10 <= bedWidthMm && p.FitsOnBed)
            {
                p.BedIndex = currentBed;
                currentX += p.PrintWidthMm + 10;
            }
            else
            {
                if (currentX > 0) currentBed++;
                p.BedIndex = currentBed;
                currentX = p.PrintWidthMm;
            }
        }
    }
}
