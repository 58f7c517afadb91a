/*
 * Divides per-category solids into stacked horizontal bands, then sizes each band for printing and
 * groups the bands onto printer beds. The bands are bounded by the model's bottom, each sorted cut
 * elevation and the model's top. SliceModel walks every solid once and measures its Z extent by
 * triangulating its faces. For each band the solid overlaps, it either adds the solid whole or
 * intersects it with a wide box spanning that band's heights. AssignBeds must run after
 * SliceModel, since it reads each piece's elevations and writes print sizes, fit flags and bed
 * indices back onto the same SlicedPiece objects.
 */
using Autodesk.Revit.DB;
using SyvaRio.Models;
using SyvaRio.Export;
using Nice3point.Revit.Toolkit.External;

namespace SyvaRio.Core;

/// <summary>
/// Core slicing engine: splits model solids into vertical pieces at the planned cut elevations.
///
/// Single-pass slicing: each solid is clipped directly against the Z range of every piece
/// it overlaps, using a Boolean intersection with a box spanning that range.
///
/// MeshFallbackCategories: if the Boolean cut fails for Stairs/Railings (non-planar geometry),
/// the solid is triangulated and clipped with MeshSlicer.SliceByZRange instead of
/// assigning the original uncut solid.
/// </summary>
public static class ModelSlicer
{
    /// <summary>
    /// Categories that receive mesh fallback when Boolean cut fails.
    /// These contain curved geometry (stair runs, rail arcs/curves) where
    /// SolidSolidBooleanOperation can fail on non-planar faces.
    /// </summary>
    private static readonly HashSet<string> MeshFallbackCategories = 
        new(StringComparer.OrdinalIgnoreCase) 
        {
            "Stairs", "Railings"
        };

    /// <summary>
    /// Slice all model solids into vertical pieces per the slice plan.
    /// Single-pass: solids are assigned directly to their target piece during classification.
    /// </summary>
    public static List<SlicedPiece> SliceModel(
        Dictionary<string, List<Solid>> categorySolids,
        List<SliceDefinition> slices,
        BoundingBoxXYZ modelBounds,
        double scaleFactor)
    {
        // With no cuts, the caller's dictionary itself becomes the single piece spanning the
        // model's full height; the same reference is stored, not a copy.
        if (slices == null || slices.Count == 0)
        {
            return new List<SlicedPiece>
            {
                new SlicedPiece
                {
                    Index = 0,
                    Name = "Complete Model",
                    BottomElevationFeet = modelBounds.Min.Z,
                    TopElevationFeet = modelBounds.Max.Z,
                    CategorySolids = categorySolids
                }
            };
        }

        var orderedSlices = slices.OrderBy(s => s.CutElevationFeet).ToList();

        // Sorting lets cuts arrive in any order, and the boundary list then holds pieceCount + 1
        // values, so piece i spans boundaries i to i + 1. Example: bounds 0 to 30 ft with cuts at
        // 20 and 10 give boundaries 0, 10, 20, 30 and three pieces.
        var sortedElevations = new List<double> { modelBounds.Min.Z };
        sortedElevations.AddRange(orderedSlices.Select(s => s.CutElevationFeet));
        sortedElevations.Add(modelBounds.Max.Z);
        int pieceCount = orderedSlices.Count + 1;

        var pieces = new List<SlicedPiece>();
        for (int i = 0; i < pieceCount; i++)
        {
            // The label uses i + 1, so piece 0 is Ground Floor and the next pieces are Floor 2,
            // Floor 3 and so on.
            pieces.Add(new SlicedPiece
            {
                Index = i,
                Name = i == 0 ? "Ground Floor" : $"Floor {i + 1}",
                BottomElevationFeet = sortedElevations[i],
                TopElevationFeet = sortedElevations[i + 1]
            });
        }

        // The clipping box reaches 10 ft past the model's X and Y bounds, so for solids within
        // those bounds the intersection trims only in Z and leaves their plan outline intact.
        const double horizontalExpansion = 10.0;
        int elementCount = 0;
        int booleanCuts = 0;

        foreach (var (category, solids) in categorySolids)
        {
            bool isMeshFallback = MeshFallbackCategories.Contains(category);

            foreach (var solid in solids)
            {
                // Null solids and those under 0.0001 cubic feet are skipped before counting; the
                // same threshold later decides whether a Boolean result counts as empty.
                if (solid == null || solid.Volume < 0.0001) continue;
                elementCount++;

                // Pre-compute Z range once per solid — not per-piece
                var (solidBottomZ, solidTopZ) = GetSolidZRange(solid);
                // If no face could be triangulated, GetSolidZRange returns (MaxValue, MinValue),
                // which also lands here, so such a solid is left out of every piece.
                if (solidBottomZ >= solidTopZ) continue; // degenerate solid

                // Lazy-load mesh only when needed (once per solid)
                g3.DMesh3? meshSoup = null;
                // The flag separates "not tried" from "tried and got null", so a failed
                // triangulation is not repeated for later bands of the same solid.
                bool meshSoupLoaded = false;

                for (int pieceIdx = 0; pieceIdx < pieceCount; pieceIdx++)
                {
                    double pieceBottomZ = sortedElevations[pieceIdx];
                    double pieceTopZ = sortedElevations[pieceIdx + 1];

                    // Skip pieces the solid doesn't overlap vertically
                    if (solidTopZ <= pieceBottomZ) continue;  // solid entirely below this piece
                    // Touching counts as no overlap: a solid whose top equals a band's bottom goes
                    // only to the lower band.
                    if (solidBottomZ >= pieceTopZ) continue; // solid entirely above this piece

                    // Fully contained: assign directly
                    if (solidBottomZ >= pieceBottomZ && solidTopZ <= pieceTopZ)
                    {
                        // A solid inside one band is added uncut. A solid spanning several bands
                        // reaches the else branch once per band and gives one clipped part each.
                        // Example: with cuts at 10 and 20, a wall from 5 to 25 is intersected
                        // three times, yielding 5–10, 10–20 and 20–25.
                        pieces[pieceIdx].AddSolid(category, solid);
                    }
                    else
                    {
                        // Partial overlap: Boolean intersection is primary
                        var clippedSolid = solid;
                        // Cleared by any of three outcomes: a null clipper, an intersection at or
                        // below 0.0001, or an exception.
                        bool booleanSuccess = true;

                        try
                        {
                            var clipper = CastellatedGenerator.CreateBox(
                                modelBounds.Min.X - horizontalExpansion,
                                modelBounds.Min.Y - horizontalExpansion,
                                pieceBottomZ,
                                modelBounds.Max.X + horizontalExpansion,
                                modelBounds.Max.Y + horizontalExpansion,
                                pieceTopZ);

                            if (clipper != null)
                            {
                                // Each band intersects the original solid, not an earlier band's
                                // result, so a failure in one band does not affect the others.
                                var intersected = BooleanOperationsUtils.ExecuteBooleanOperation(
                                    clippedSolid, clipper, BooleanOperationsType.Intersect);

                                if (intersected != null && intersected.Volume > 0.0001)
                                {
                                    clippedSolid = intersected;
                                    booleanCuts++;
                                }
                                else
                                {
                                    booleanSuccess = false;
                                }
                            }
                            else
                            {
                                booleanSuccess = false;
                            }
                        }
                        catch
                        {
                            booleanSuccess = false;
                        }

                        if (booleanSuccess)
                        {
                            pieces[pieceIdx].AddSolid(category, clippedSolid);
                        }
                        else
                        {
                            // Boolean cut failed. For mesh-fallback categories (Stairs, Railings),
                            // use MeshSlicer direct triangle clipping instead of assigning
                            // the raw uncut solid.
                            pieces[pieceIdx].BooleanFailures++;

                            // BooleanFailures counts every failed band, while
                            // BooleanFailuresRecovered counts only the bands rescued by a mesh.
                            // Their difference is the number of bands that received the uncut
                            // solid.
                            if (isMeshFallback)
                            {
                                // Lazy-load mesh all at once
                                if (!meshSoupLoaded)
                                {
                                    // The original solid is triangulated at most once even if
                                    // several bands fail. A null mesh sends every remaining failed
                                    // band of this solid to the uncut fallback.
                                    meshSoup = MeshSlicer.TriangulateSolidToMesh(solid);
                                    meshSoupLoaded = true;
                                }

                                if (meshSoup != null)
                                {
                                    var clipped = MeshSlicer.SliceByZRange(meshSoup, pieceBottomZ, pieceTopZ);
                                    if (clipped != null)
                                    {
                                        pieces[pieceIdx].AddMeshSoup(category, clipped);
                                        pieces[pieceIdx].BooleanFailuresRecovered++;
                                        continue; // Successfully recovered via mesh — skip fallback below
                                    }
                                }
                                // Mesh clip also failed — fall through to direct solid assignment
                            }

                            // Direct solid assignment (non-mesh categories or all paths exhausted)
                            pieces[pieceIdx].AddSolid(category, solid);
                        }
                    }
                }
            }
        }

        return pieces;
    }

    /// <summary>
    /// The range comes from the vertices of each face's triangulation rather than an analytic
    /// bound, so curved faces are measured only at tessellation points. Faces yielding no mesh are
    /// skipped, and an exception keeps whatever extremes were gathered so far.
    /// </summary>
    private static (double Min, double Max) GetSolidZRange(Solid solid)
    {
        double minZ = double.MaxValue;
        double maxZ = double.MinValue;

        try
        {
            foreach (Face face in solid.Faces)
            {
                var mesh = face.Triangulate();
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
        foreach (var piece in pieces)
        {
            // Every piece gets the whole model's scaled plan width and depth but its own band
            // height; 304.8 converts feet to millimetres. Example: a 50 ft wide model at a factor
            // of 1/96 prints 50 × 304.8 / 96 = 158.75 mm wide.
            piece.PrintWidthMm = (modelBounds.Max.X - modelBounds.Min.X) * ScaleCalculator.FeetToMm * scaleFactor;
            piece.PrintDepthMm = (modelBounds.Max.Y - modelBounds.Min.Y) * ScaleCalculator.FeetToMm * scaleFactor;
            piece.PrintHeightMm = (piece.TopElevationFeet - piece.BottomElevationFeet) * ScaleCalculator.FeetToMm * scaleFactor;
            piece.FitsOnBed = piece.PrintWidthMm <= bedWidthMm &&
                             piece.PrintDepthMm <= bedDepthMm &&
                             piece.PrintHeightMm <= bedHeightMm;
        }

        // Pieces are placed in list order. A piece joins the current bed only when that bed
        // already holds something, the piece fits a bed by itself, and its width plus a 10 mm gap
        // still fits. Otherwise it opens the next bed. Example: on a 300 mm bed with 120 mm
        // pieces, piece 0 opens bed 0 (120 used) and piece 1 needs 130 and joins (250). Piece 2
        // would need 380, so it opens bed 1.
        int bedIndex = 0;
        double bedUsedWidth = 0;

        foreach (var piece in pieces)
        {
            double neededWidth = piece.PrintWidthMm + 10;

            if (bedUsedWidth > 0 && bedUsedWidth + neededWidth <= bedWidthMm && piece.FitsOnBed)
            {
                piece.BedIndex = bedIndex;
                bedUsedWidth += neededWidth;
            }
            else
            {
                if (bedUsedWidth > 0) bedIndex++;
                piece.BedIndex = bedIndex;
                // A newly opened bed starts with the piece's width alone; the 10 mm gap is added
                // only for pieces placed beside it. A piece that does not fit still gets a bed of
                // its own.
                bedUsedWidth = piece.PrintWidthMm;
            }
        }
    }
}
