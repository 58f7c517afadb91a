// Stands in for geometry3Sharp's MeshAutoRepair (gs): welds coincident vertices, drops degenerate and repeated
// triangles and unused vertices, in place.
using g3;

namespace gs;

public class MeshAutoRepair
{
    readonly DMesh3 mesh;

    public MeshAutoRepair(DMesh3 mesh) => this.mesh = mesh;

    /// <summary>
    /// This stub only welds vertices within 1e-6, drops degenerate or repeated triangles and
    /// removes unused vertices, and it always returns true; geometry3Sharp's MeshAutoRepair.Apply
    /// also fills holes.
    /// </summary>
    public bool Apply()
    {
        const double tol = DMesh3.Eps;
        var m = mesh;
        var grid = new Dictionary<(long, long, long), List<int>>();
        var map = new int[m.V.Count];
        (long, long, long) Cell(Vector3d p, int dx, int dy, int dz) =>
            ((long)Math.Floor(p.x / tol) + dx, (long)Math.Floor(p.y / tol) + dy, (long)Math.Floor(p.z / tol) + dz);
        int Find(Vector3d p)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (grid.TryGetValue(Cell(p, dx, dy, dz), out var list))
                            foreach (int q in list)
                                if ((m.V[q] - p).Length <= tol) return q;
            return -1;
        }
        foreach (int v in m.VertexIndices())
        {
            int q = Find(m.V[v]);
            if (q >= 0) { map[v] = q; continue; }
            map[v] = v;
            var key = Cell(m.V[v], 0, 0, 0);
            if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<int>();
            list.Add(v);
        }

        var seen = new HashSet<(int, int, int)>();
        foreach (int tid in m.TriangleIndices().ToList())
        {
            var t = m.T[tid];
            int a = map[t.a], b = map[t.b], c = map[t.c];
            var s = new[] { a, b, c };
            Array.Sort(s);
            double area2 = (m.V[b] - m.V[a]).Cross(m.V[c] - m.V[a]).Length;
            if (a == b || b == c || a == c || area2 <= tol * tol || !seen.Add((s[0], s[1], s[2])))
                m.RemoveTriangle(tid);
            else
                m.T[tid] = new Index3i(a, b, c);
        }
        m.RemoveUnusedVertices();
        return true;
    }
}
