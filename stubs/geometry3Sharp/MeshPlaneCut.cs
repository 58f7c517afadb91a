// Stands in for geometry3Sharp's MeshPlaneCut (g3): removes what lies on the side the normal points to, splitting
// crossing triangles, and caps the loops left on the plane by ear clipping, holes bridged into their outer loop.
namespace g3;

public class MeshPlaneCut
{
    const double E2 = DMesh3.Eps * DMesh3.Eps;
    readonly DMesh3 mesh;
    readonly Vector3d origin, normal;
    readonly Dictionary<int, (double x, double y)> pts = new();

    public MeshPlaneCut(DMesh3 mesh, Vector3d origin, Vector3d normal)
    {
        this.mesh = mesh;
        this.origin = origin;
        this.normal = (1 / normal.Length) * normal;
    }

    double D(int v)
    {
        double d = (mesh.V[v] - origin).Dot(normal);
        return Math.Abs(d) <= DMesh3.Eps ? 0 : d;
    }

    public bool Cut()
    {
        if (!double.IsFinite(normal.x + normal.y + normal.z)) return false;
        var m = mesh;
        var split = new Dictionary<(int, int), int>();
        int Split(int a, int b, double da, double db)
        {
            var key = a < b ? (a, b) : (b, a);
            if (!split.TryGetValue(key, out int v))
                split[key] = v = m.AppendVertex(m.V[a] + (da / (da - db)) * (m.V[b] - m.V[a]));
            return v;
        }
        foreach (int tid in m.TriangleIndices().ToList())
        {
            var t = m.T[tid];
            int[] vs = { t.a, t.b, t.c };
            double[] d = { D(t.a), D(t.b), D(t.c) };
            bool pos = d.Any(x => x > 0), neg = d.Any(x => x < 0);
            if (!pos && !neg)
            {
                // On the plane: kept only when it faces +normal, i.e. it already caps the kept side.
                if ((m.V[t.b] - m.V[t.a]).Cross(m.V[t.c] - m.V[t.a]).Dot(normal) <= 0) m.RemoveTriangle(tid);
                continue;
            }
            if (!pos) continue;
            if (!neg) { m.RemoveTriangle(tid); continue; }
            var poly = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (d[i] <= 0) poly.Add(vs[i]);
                if (d[i] * d[j] < 0) poly.Add(Split(vs[i], vs[j], d[i], d[j]));
            }
            m.T[tid] = new Index3i(poly[0], poly[1], poly[2]);
            if (poly.Count == 4) m.AppendTriangle(new Index3i(poly[0], poly[2], poly[3]), m.G[tid]);
        }
        m.RemoveUnusedVertices();
        return true;
    }

    /// <summary>
    /// Every cap triangle here gets constantGroupID as given, -1 included, and the call returns
    /// true even when a loop is skipped or clipping stalls; geometry3Sharp's FillHoles allocates a
    /// new group per loop when the id is negative, and returns false when a loop fails to fill.
    /// </summary>
    public bool FillHoles(int constantGroupID = -1)
    {
        var m = mesh;
        var edges = new HashSet<(int, int)>();
        foreach (int t in m.TriangleIndices())
        {
            var k = m.T[t];
            edges.Add((k.a, k.b)); edges.Add((k.b, k.c)); edges.Add((k.c, k.a));
        }
        // Cap edges run opposite to the open boundary edges lying on the plane.
        var next = new Dictionary<int, List<int>>();
        foreach (var (a, b) in edges)
            if (!edges.Contains((b, a)) && D(a) == 0 && D(b) == 0)
            {
                if (!next.TryGetValue(b, out var l)) next[b] = l = new List<int>();
                l.Add(a);
            }
        var loops = new List<List<int>>();
        while (next.Count > 0)
        {
            int start = next.Keys.First(), cur = start;
            var loop = new List<int>();
            while (next.TryGetValue(cur, out var l))
            {
                loop.Add(cur);
                int nx = l[^1];
                l.RemoveAt(l.Count - 1);
                if (l.Count == 0) next.Remove(cur);
                cur = nx;
                if (cur == start) { loops.Add(loop); break; }
            }
        }

        // Plane frame (u, w) with u x w = normal, so counter-clockwise loops are outer loops facing +normal.
        var a0 = Math.Abs(normal.x) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
        var u = a0 - a0.Dot(normal) * normal;
        u = (1 / u.Length) * u;
        var w = normal.Cross(u);
        foreach (var v in loops.SelectMany(l => l))
            pts[v] = ((m.V[v] - origin).Dot(u), (m.V[v] - origin).Dot(w));

        var outers = loops.Where(l => Area(l) > 0).OrderBy(Area).ToList();
        var holes = outers.ToDictionary(o => o, o => new List<List<int>>());
        foreach (var h in loops.Where(l => Area(l) < 0))
        {
            var o = outers.FirstOrDefault(o => Inside(pts[h[0]], o));
            if (o != null) holes[o].Add(h);
        }
        // Holes are bridged into their outer loop, and the result is ear-clipped with no new
        // vertices; geometry3Sharp instead fills each cut loop on its own with SimpleHoleFiller, a
        // triangle fan around an added centre vertex.
        foreach (var outer in outers)
        {
            var o = outer;
            var hs = holes[outer];
            foreach (var h in hs.OrderByDescending(h => h.Max(v => pts[v].x)))
            {
                int hi = h.IndexOf(h.MaxBy(v => pts[v].x));
                var hp = pts[h[hi]];
                int best = Enumerable.Range(0, o.Count).OrderBy(i => Dot(hp, pts[o[i]], pts[o[i]]))
                    .FirstOrDefault(i => Visible(hp, pts[o[i]], hs.Append(o)), -1);
                if (best < 0) continue;
                o = o.Take(best + 1).Concat(h.Skip(hi)).Concat(h.Take(hi + 1)).Concat(o.Skip(best)).ToList();
            }
            EarClip(o, constantGroupID);
        }
        return true;
    }

    void EarClip(List<int> p, int gid)
    {
        while (p.Count > 3)
        {
            int n = p.Count;
            int ear = Enumerable.Range(0, n).FirstOrDefault(i => IsEar(p[(i + n - 1) % n], p[i], p[(i + 1) % n], p), 0);
            mesh.AppendTriangle(new Index3i(p[(ear + n - 1) % n], p[ear], p[(ear + 1) % n]), gid);
            p.RemoveAt(ear);
        }
        if (p.Count == 3) mesh.AppendTriangle(new Index3i(p[0], p[1], p[2]), gid);
    }

    bool IsEar(int a, int b, int c, List<int> p)
    {
        var (A, B, C) = (pts[a], pts[b], pts[c]);
        if (Cross(A, B, C) <= E2) return false;
        foreach (int v in p)
            if (v != a && v != b && v != c && Cross(A, B, pts[v]) >= -E2 && Cross(B, C, pts[v]) >= -E2 && Cross(C, A, pts[v]) >= -E2)
                return false;
        return true;
    }

    bool Visible((double x, double y) p, (double x, double y) q, IEnumerable<List<int>> polys)
    {
        foreach (var l in polys)
            for (int i = 0; i < l.Count; i++)
            {
                var (c, d) = (pts[l[i]], pts[l[(i + 1) % l.Count]]);
                if (Cross(p, q, c) * Cross(p, q, d) < 0 && Cross(c, d, p) * Cross(c, d, q) < 0) return false;
                if (Math.Abs(Cross(p, q, c)) <= E2 && Dot(p, q, c) > E2 && Dot(q, p, c) > E2) return false;
            }
        return true;
    }

    bool Inside((double x, double y) p, List<int> l)
    {
        bool inside = false;
        for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
        {
            var (a, b) = (pts[l[i]], pts[l[j]]);
            if ((a.y > p.y) != (b.y > p.y) && p.x < a.x + (p.y - a.y) * (b.x - a.x) / (b.y - a.y)) inside = !inside;
        }
        return inside;
    }

    double Area(List<int> l) => Enumerable.Range(0, l.Count).Sum(i => Cross((0, 0), pts[l[i]], pts[l[(i + 1) % l.Count]])) / 2;

    static double Cross((double x, double y) a, (double x, double y) b, (double x, double y) c) =>
        (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

    static double Dot((double x, double y) a, (double x, double y) b, (double x, double y) c) =>
        (b.x - a.x) * (c.x - a.x) + (b.y - a.y) * (c.y - a.y);
}
