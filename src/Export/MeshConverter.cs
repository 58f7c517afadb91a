/*
 * Converts Revit solids and raw meshes into one shared vertex list with index triangles.
 * Coordinates go from feet to millimetres, are multiplied by the scale and are shifted down by a Z
 * offset. Each solid is first measured by a bounding-box pass over its triangulated faces, and
 * only then written out, because the optional thickening needs the finished extents.
 * AnalyzePrintability repeats the same measurement and thickness test without producing geometry,
 * so thin parts can be reported before export. TriangulateSolids appends the same kind of record
 * to a caller-supplied list while it builds the mesh.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace SyvaRio.Export
{
    /// <summary>
    /// Converts Revit geometry to 3D mesh vertices and triangle indices.
    /// </summary>
    public static class MeshConverter
    {
        /// <summary>
        /// Minimum allowed thickness in mm for any axis of a solid.
        /// 0 = no inflation (use original geometry).
        /// </summary>
        public const double MinThicknessMm = 0;
        
        /// <summary>
        /// Triangulates Revit Solids into a combined mesh.
        /// Returns (vertices, triangleIndices) where each triangle is (i0, i1, i2).
        /// </summary>
        public static (List<(double x, double y, double z)> Vertices, List<(int i0, int i1, int i2)> Triangles)
            TriangulateSolids(List<Solid> solids, double scale, double feetToMm, double zOffsetFeet = 0,
                              double minThicknessMm = MinThicknessMm,
                              List<InflationRecord> inflationReports = null)
        {
            // The output lists gather every solid. baseIndex counts the vertices already added, so
            // each face's local triangle indices can be shifted into the shared list.
            var vertices = new List<(double x, double y, double z)>();
            var triangles = new List<(int i0, int i1, int i2)>();
            int baseIndex = 0;

            foreach (var solid in solids)
            {
                // Null solids and solids with near-zero volume are skipped and add nothing to the
                // output or to the reports.
                if (solid == null || solid.Volume < 0.0001) continue;

                // Compute solid bounding box in Revit space
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                // Extents start inverted so the first vertex sets them. If none of a solid's faces
                // triangulate, these values stay, the spans come out negative, and the solid is
                // neither thickened nor emitted.
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (var face in solid.Faces)
                {
                    var pm = ((Face)face).Triangulate();
                    if (pm == null) continue;
                    foreach (var v in pm.Vertices)
                    {
                        // This uses the same transform as the output pass, so the box and the
                        // spans are in final scaled millimetres.
                        double mx = v.X * feetToMm * scale;
                        double my = v.Y * feetToMm * scale;
                        double mz = (v.Z - zOffsetFeet) * feetToMm * scale;
                        if (mx < minX) minX = mx; if (mx > maxX) maxX = mx;
                        if (my < minY) minY = my; if (my > maxY) maxY = my;
                        if (mz < minZ) minZ = mz; if (mz > maxZ) maxZ = mz;
                    }
                }
                double spanX = maxX - minX;
                double spanY = maxY - minY;
                double spanZ = maxZ - minZ;
                // The smallest span is the solid's thinnest dimension, measured along a world
                // axis.
                double minSpan = Math.Min(spanX, Math.Min(spanY, spanZ));

                // Only inflate if overall element is thin AND solid is small (not a full wall).
                bool needsInflation = minSpan > 0.01 && minSpan < minThicknessMm
                                      && minSpan < Math.Max(spanX, Math.Max(spanY, spanZ)) * 0.3;

                // Compute per-axis inflation ratio
                double ratioX = 1.0, ratioY = 1.0, ratioZ = 1.0;
                // Thickening needs minSpan above 0.01 mm, below minThicknessMm and under 30% of
                // the largest span, so with the default of 0 it never happens. Example:
                // minThicknessMm 2 with spans X 100, Y 50 and Z 0.5 gives minSpan 0.5. That is
                // above 0.01, below 2 and below 30, so Z is thickened with ratio 4.
                if (needsInflation)
                {
                    double target = minThicknessMm / minSpan;
                    string axis;
                    // Ties prefer Z, then Y, then X, so exactly one axis is marked even when two
                    // spans are equal.
                    if (minSpan == spanZ) { ratioZ = target; axis = "Z"; }
                    else if (minSpan == spanY) { ratioY = target; axis = "Y"; }
                    else { ratioX = target; axis = "X"; }
                    // The ratio here is always above 1 because minSpan is below minThicknessMm.
                    inflationReports?.Add(new InflationRecord(minSpan, minThicknessMm, target, axis));
                }

                foreach (var face in solid.Faces)
                {
                    Mesh pmesh = ((Face)face).Triangulate();
                    if (pmesh == null) continue;

                    foreach (var v in pmesh.Vertices)
                    {
                        double mx = v.X * feetToMm * scale;
                        double my = v.Y * feetToMm * scale;
                        double mz = (v.Z - zOffsetFeet) * feetToMm * scale;

                        // The marked axis is remapped so its maximum stays put and its span
                        // becomes exactly minThicknessMm, with t running from 0 at the minimum to
                        // 1 at the maximum. With maxZ 10 and minThicknessMm 2, a vertex at minZ
                        // moves to 8 and one at maxZ stays at 10, so the part grows downward. The
                        // ratios serve only as flags here.
                        if (needsInflation)
                        {
                            if (ratioZ > 1.0 && spanZ > 0.01)
                            {
                                double t = (mz - minZ) / spanZ;
                                mz = maxZ - minThicknessMm * (1.0 - t);
                            }
                            if (ratioY > 1.0 && spanY > 0.01)
                            {
                                double t = (my - minY) / spanY;
                                my = maxY - minThicknessMm * (1.0 - t);
                            }
                            if (ratioX > 1.0 && spanX > 0.01)
                            {
                                double t = (mx - minX) / spanX;
                                mx = maxX - minThicknessMm * (1.0 - t);
                            }
                        }

                        // Vertices are written per face without merging, so an edge shared by two
                        // faces appears once for each face.
                        vertices.Add((mx, my, mz));
                    }

                    for (int i = 0; i < pmesh.NumTriangles; i++)
                    {
                        var tri = pmesh.get_Triangle(i);
                        triangles.Add((
                            (int)tri.get_Index(0) + baseIndex,
                            (int)tri.get_Index(1) + baseIndex,
                            (int)tri.get_Index(2) + baseIndex));
                    }
                    // Advancing by this face's vertex count makes the next face's indices point
                    // past the vertices just added.
                    baseIndex += pmesh.Vertices.Count;
                }
            }

            return (vertices, triangles);
        }

        /// <summary>
        /// Converts raw Revit Mesh objects to mesh vertices and triangle indices.
        /// </summary>
        public static (List<(double x, double y, double z)> Vertices, List<(int i0, int i1, int i2)> Triangles)
            TriangulateRawMeshes(List<Mesh> meshes, double scale, double feetToMm, double zOffsetFeet = 0)
        {
            // Applies the same unit, scale and offset transform as TriangulateSolids, but with no
            // thickness analysis.
            var vertices = new List<(double x, double y, double z)>();
            var triangles = new List<(int i0, int i1, int i2)>();
            int baseIndex = 0;

            foreach (var mesh in meshes)
            {
                // Meshes without triangles are skipped, so their vertices never enter the list and
                // never shift later indices.
                if (mesh == null || mesh.NumTriangles == 0) continue;

                foreach (var v in mesh.Vertices)
                {
                    vertices.Add((
                        v.X * feetToMm * scale,
                        v.Y * feetToMm * scale,
                        (v.Z - zOffsetFeet) * feetToMm * scale));
                }

                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    var tri = mesh.get_Triangle(i);
                    triangles.Add((
                        (int)tri.get_Index(0) + baseIndex,
                        (int)tri.get_Index(1) + baseIndex,
                        (int)tri.get_Index(2) + baseIndex));
                }
                baseIndex += mesh.Vertices.Count;
            }

            return (vertices, triangles);
        }

        /// <summary>
        /// Analyzes solids and returns inflation records WITHOUT storing triangle data.
        /// </summary>
        public static List<InflationRecord> AnalyzePrintability(List<Solid> solids, double scale, double feetToMm,
                                                                 double minThicknessMm = MinThicknessMm)
        {
            // Produces one record per solid that TriangulateSolids would thicken for the same
            // solids, scale and thickness.
            var results = new List<InflationRecord>();
            foreach (var solid in solids)
            {
                if (solid == null || solid.Volume < 0.0001) continue;

                // Compute bounding box
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (var face in solid.Faces)
                {
                    var pm = ((Face)face).Triangulate();
                    if (pm == null) continue;
                    foreach (var v in pm.Vertices)
                    {
                        double mx = v.X * feetToMm * scale;
                        double my = v.Y * feetToMm * scale;
                        // The Z offset is not subtracted here. Only spans are used, and shifting
                        // every vertex leaves them unchanged.
                        double mz = v.Z * feetToMm * scale;
                        if (mx < minX) minX = mx; if (mx > maxX) maxX = mx;
                        if (my < minY) minY = my; if (my > maxY) maxY = my;
                        if (mz < minZ) minZ = mz; if (mz > maxZ) maxZ = mz;
                    }
                }
                double spanX = maxX - minX, spanY = maxY - minY, spanZ = maxZ - minZ;
                double minSpan = Math.Min(spanX, Math.Min(spanY, spanZ));

                // This uses the same thin, small and proportion test, and the same Z, Y, X tie
                // order, as TriangulateSolids.
                if (minSpan > 0.01 && minSpan < minThicknessMm
                    && minSpan < Math.Max(spanX, Math.Max(spanY, spanZ)) * 0.3)
                {
                    double target = minThicknessMm / minSpan;
                    string axis = minSpan == spanZ ? "Z" : minSpan == spanY ? "Y" : "X";
                    results.Add(new InflationRecord(minSpan, minThicknessMm, target, axis));
                }
            }
            return results;
        }

        /// <summary>
        /// OriginalThicknessMm is the measured smallest span, InflatedToMm is the target thickness,
        /// Ratio is their quotient and Axis is the letter of the thickened axis.
        /// </summary>
        public readonly record struct InflationRecord(double OriginalThicknessMm, double InflatedToMm, double Ratio, string Axis);
    }
}
