/*
 * Turns Revit solids into one combined triangle mesh at millimetre scale for export. Each solid is
 * triangulated face by face twice. The first pass finds its scaled bounding box. The second pass
 * emits the vertices, resizing a solid whose thinnest axis is under MinThicknessMm to exactly that
 * thickness, and appends triangle indices offset into the shared vertex list.
 */
using Autodesk.Revit.DB;

namespace SyvaRio.Export;

/// <summary>
/// Converts Revit Solid faces into mesh vertex/triangle arrays.
/// Handles scaling (feet→mm, scale factor) and thin-wall inflation.
/// </summary>
public static class MeshConverter
{
    /// <summary>
    /// This is the minimum thickness in millimetres after scaling; it is compared to the scaled
    /// bounding box, not to the true wall thickness.
    /// </summary>
    public const double MinThicknessMm = 1.2;

    /// <summary>
    /// Triangulate a collection of Solids into vertex and triangle lists.
    /// Scale up (enlarge) or down (miniaturize) → inflate to minimum printable thickness.
    /// Returns vertices in mm and triangle indices (0-based).
    /// </summary>
    public static (List<(double x, double y, double z)> Vertices,
                   List<(int v1, int v2, int v3)> Triangles) TriangulateSolids(
        List<Solid> solids, double scale, double feetToMm)
    {
        var outVertices = new List<(double, double, double)>();
        var outTriangles = new List<(int, int, int)>();
        // Each face mesh numbers its vertices from 0, and this running count shifts them to their
        // positions in outVertices.
        int vertexOffset = 0;

        foreach (var solid in solids)
        {
            // Null solids and solids with near-zero volume are skipped and add no vertices.
            if (solid == null || solid.Volume < 0.0001) continue;

            // Compute scaled bounding box for thin-wall detection
            double sMinX = double.MaxValue, sMinY = double.MaxValue, sMinZ = double.MaxValue;
            double sMaxX = double.MinValue, sMaxY = double.MinValue, sMaxZ = double.MinValue;
            var allVerts = new List<XYZ>();

            foreach (Face face in solid.Faces)
            {
                Mesh triangulation = face.Triangulate();
                if (triangulation == null) continue;
                foreach (XYZ vert in triangulation.Vertices)
                {
                    double sx = vert.X * feetToMm * scale;
                    double sy = vert.Y * feetToMm * scale;
                    double sz = vert.Z * feetToMm * scale;
                    if (sx < sMinX) sMinX = sx;
                    if (sx > sMaxX) sMaxX = sx;
                    if (sy < sMinY) sMinY = sy;
                    if (sy > sMaxY) sMaxY = sy;
                    if (sz < sMinZ) sMinZ = sz;
                    if (sz > sMaxZ) sMaxZ = sz;
                }
            }

            // Thin-wall inflation: if the thinnest axis < MinThicknessMm, inflate that axis
            double thinAxis = Math.Min(sMaxX - sMinX,
                              Math.Min(sMaxY - sMinY, sMaxZ - sMinZ));
            // Inflation needs the thinnest extent to be above 0.01 mm, below MinThicknessMm and
            // under 30% of the largest extent; e.g. 100 × 50 × 0.5 mm inflates Z, while 1 × 1 ×
            // 0.8 mm does not. A solid with no triangulated faces keeps the MaxValue/MinValue
            // seeds, which gives a negative extent and no inflation.
            bool inflate = thinAxis > 0.01 && thinAxis < MinThicknessMm
                        && thinAxis < Math.Max(sMaxX - sMinX,
                                      Math.Max(sMaxY - sMinY, sMaxZ - sMinZ)) * 0.3;

            // Determine inflation scale factors per axis
            double xScale = 1.0, yScale = 1.0, zScale = 1.0;
            if (inflate)
            {
                double ratio = MinThicknessMm / thinAxis;
                // Exact comparisons pick the axis, preferring Z, then Y, then X when extents tie.
                if (thinAxis == (sMaxZ - sMinZ)) zScale = ratio;
                else if (thinAxis == (sMaxY - sMinY)) yScale = ratio;
                else xScale = ratio;
                System.Diagnostics.Debug.WriteLine(
                    $"  INFLATE: thin={thinAxis:F2}mm → {MinThicknessMm}mm, " +
                    $"axis={(thinAxis == (sMaxZ - sMinZ) ? "Z" : thinAxis == (sMaxY - sMinY) ? "Y" : "X")}, " +
                    $"ratio={ratio:F1}x");
            }

            // Triangulate faces (with inflation)
            foreach (Face face in solid.Faces)
            {
                Mesh triangles = face.Triangulate();
                if (triangles == null) continue;

                foreach (XYZ vert in triangles.Vertices)
                {
                    double x = vert.X * feetToMm * scale;
                    double y = vert.Y * feetToMm * scale;
                    double z = vert.Z * feetToMm * scale;

                    if (inflate)
                    {
                        if (zScale > 1.0 && (sMaxZ - sMinZ) > 0.01)
                        {
                            double t = (z - sMinZ) / (sMaxZ - sMinZ);
                            // This maps [sMinZ, sMaxZ] onto [sMaxZ − MinThicknessMm, sMaxZ] with
                            // the top kept fixed: for Z from 10 to 10.5 mm, 10 becomes 9.3 and
                            // 10.5 stays. The Y and X branches work the same way.
                            z = sMaxZ - MinThicknessMm * (1.0 - t);
                        }
                        if (yScale > 1.0 && (sMaxY - sMinY) > 0.01)
                        {
                            double t = (y - sMinY) / (sMaxY - sMinY);
                            y = sMaxY - MinThicknessMm * (1.0 - t);
                        }
                        if (xScale > 1.0 && (sMaxX - sMinX) > 0.01)
                        {
                            double t = (x - sMinX) / (sMaxX - sMinX);
                            x = sMaxX - MinThicknessMm * (1.0 - t);
                        }
                    }

                    outVertices.Add((x, y, z));
                }

                // Triangle indices are copied from the face mesh and shifted by vertexOffset, and
                // vertex order within each triangle is kept as Revit returns it.
                for (int t = 0; t < triangles.NumTriangles; t++)
                {
                    MeshTriangle tri = triangles.get_Triangle(t);
                    outTriangles.Add((
                        (int)tri.get_Index(0) + vertexOffset,
                        (int)tri.get_Index(1) + vertexOffset,
                        (int)tri.get_Index(2) + vertexOffset
                    ));
                }

                // The offset advances by this face's vertex count, matching the vertices just
                // appended.
                vertexOffset += triangles.Vertices.Count;
            }
        }

        return (outVertices, outTriangles);
    }
}
