/*
 * Runs geometry3Sharp's automatic repair over one indexed triangle mesh given as plain tuple
 * lists, and hands back compacted tuple lists with a report. The steps are: copy the tuples into a
 * DMesh3, apply MeshAutoRepair, recompute normals, then renumber the surviving vertices densely
 * and rewrite the triangles against the new numbers. Any failure returns the caller's own lists
 * unchanged, so the returned geometry is always usable. Only the report's Succeeded and
 * ErrorMessage show whether the mesh was actually cleaned.
 */
using g3;
using gs;

namespace SyvaRio.Export;

/// <summary>
/// Post-export mesh-cleanup pass built on geometry3Sharp's
/// <see cref="MeshAutoRepair"/>.
///
/// Takes (vertices, triangles) tuples in, returns the same shape plus a
/// <see cref="Report"/> with vertex/tri counts and any error text.
/// </summary>
public static class MeshCleaner
{
    /// <summary>Result + diagnostic info for one Clean() call.</summary>
    public sealed class Report
    {
        /// <summary>
        /// The output counts start equal to the input counts, so a failed call still reports the
        /// size of the geometry it returned.
        /// </summary>
        public int InputVertices;
        public int InputTriangles;
        public int OutputVertices;
        public int OutputTriangles;
        public bool Succeeded;
        public string? ErrorMessage;
        public TimeSpan Elapsed;
    }

    /// <summary>
    /// Run AutoRepair over a triangle soup.
    /// Soup goes in (parallel <c>(x, y, z)</c> + <c>(i, j, k)</c> lists),
    /// cleaned soup comes out.
    /// Non-destructive: returns the original inputs untouched if the
    /// cleanup fails.
    /// </summary>
    public static (List<(double, double, double)> Vertices,
                   List<(int, int, int)> Triangles,
                   Report Report) Clean(
        List<(double, double, double)>? vertices,
        List<(int, int, int)>? triangles)
    {
        var report = new Report
        {
            InputVertices = vertices?.Count ?? 0,
            InputTriangles = triangles?.Count ?? 0,
            OutputVertices = vertices?.Count ?? 0,
            OutputTriangles = triangles?.Count ?? 0,
            Succeeded = false
        };

        // Null or empty input is returned exactly as passed, nulls included, with Succeeded true
        // and Elapsed left at zero, so a caller that passed null gets null back.
        if (vertices == null || triangles == null
            || vertices.Count == 0 || triangles.Count == 0)
        {
            report.Succeeded = true;   // vacuous success — nothing to clean
            return (vertices!, triangles!, report);
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Requests per-vertex normals only, with no colours, UVs or triangle groups. Vertices
            // are appended in list order, so mesh ids 0..n-1 line up with the indices the incoming
            // triangles use.
            var dm = new DMesh3(true, false, false, false);

            foreach (var (x, y, z) in vertices)
                dm.AppendVertex(new Vector3d(x, y, z));

            foreach (var (i, j, k) in triangles)
                dm.AppendTriangle(new Index3i(i, j, k));

            var repair = new MeshAutoRepair(dm);
            try
            {
                repair.Apply();
            }
            catch (Exception exRepair)
            {
                // A repair exception returns the originals with Succeeded still false and the
                // message prefixed "AutoRepair failed: ". That prefix separates it from errors
                // raised while building or compacting the mesh.
                report.ErrorMessage = "AutoRepair failed: " + exRepair.Message;
                report.Elapsed = sw.Elapsed;
                return (vertices, triangles, report);   // original — never destroy a piece
            }

            // Recompute normals that the repaired topology may have invalidated.
            try
            {
                MeshNormals.QuickCompute(dm);
            }
            catch { /* normals are advisory at this layer */ }

            // Compact + re-map: the repaired DMesh may have gaps in its
            // vertex ids. Build new tight tuples.
            var newV = new List<(double, double, double)>(dm.VertexCount);
            // Maps each surviving mesh id to its position in newV. For example, if repair leaves
            // vertex ids 0, 2 and 5, they become 0, 1 and 2, and a triangle (2, 5, 0) is written
            // as (1, 2, 0).
            var idMap = new Dictionary<int, int>(dm.VertexCount);
            foreach (int old in dm.VertexIndices())
            {
                idMap[old] = newV.Count;
                var p = dm.GetVertex(old);
                newV.Add((p.x, p.y, p.z));
            }

            var newT = new List<(int, int, int)>(dm.TriangleCount);
            foreach (int tid in dm.TriangleIndices())
            {
                var tri = dm.GetTriangle(tid);
                // A triangle is kept only if all three of its vertex ids were mapped; any other
                // triangle is dropped rather than written with a stale index.
                if (idMap.TryGetValue(tri.a, out int a)
                 && idMap.TryGetValue(tri.b, out int b)
                 && idMap.TryGetValue(tri.c, out int c))
                {
                    newT.Add((a, b, c));
                }
            }

            sw.Stop();
            report.OutputVertices = newV.Count;
            report.OutputTriangles = newT.Count;
            report.Succeeded = true;
            report.Elapsed = sw.Elapsed;
            return (newV, newT, report);
        }
        catch (Exception ex)
        {
            // Reached when building or compacting the mesh fails; the originals come back with the
            // bare exception message.
            sw.Stop();
            report.ErrorMessage = ex.Message;
            report.Elapsed = sw.Elapsed;
            return (vertices, triangles, report);   // never destroy a piece
        }
    }
}
