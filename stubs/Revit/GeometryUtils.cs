// Stand-in for Revit's API (Autodesk.Revit.DB): extrusion and Boolean intersection of solids.
using g3;
using gs;

namespace Autodesk.Revit.DB;

public static class GeometryCreationUtilities
{
    /// <summary>The prism of one closed loop of lines, swept along the direction by the distance.</summary>
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
    {
        // Single throws unless there is exactly one loop, and only each curve's start point is
        // kept; Revit's method also takes holes as further loops and curved edges.
        var bottom = profileLoops.Single().Curves.Select(c => c.Start).ToList();
        var d = extrusionDir.Unit().Mul(extrusionDist);
        if (Face.Newell(bottom).Dot(d) < 0) bottom.Reverse();
        var top = bottom.Select(p => p.Add(d)).ToList();
        var faces = new List<Face> { new(Enumerable.Reverse(bottom).ToList()), new(top) };
        for (int i = 0; i < bottom.Count; i++)
        {
            int j = (i + 1) % bottom.Count;
            faces.Add(new Face(new[] { bottom[i], bottom[j], top[j], top[i] }));
        }
        return new Solid(faces);
    }
}

public enum BooleanOperationsType { Union, Difference, Intersect }

public static class BooleanOperationsUtils
{
    /// <summary>
    /// Intersect only: solid0 clipped to the convex solid1, by cutting it with each face plane of solid1
    /// and capping the cut. Faces keep their material; caps take that of solid0's first face.
    /// </summary>
    public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
    {
        if (booleanType != BooleanOperationsType.Intersect)
            throw new InvalidOperationException("Only Intersect is available.");
        var mats = new List<ElementId>();
        var m = new DMesh3(false, false, false, true);
        foreach (var f in solid0.Faces)
        {
            int g = mats.IndexOf(f.MaterialElementId);
            if (g < 0) { g = mats.Count; mats.Add(f.MaterialElementId); }
            var ids = f.Points.Select(p => m.AppendVertex(new Vector3d(p.X, p.Y, p.Z))).ToList();
            var t = f.Triangles;
            for (int i = 0; i < t.Count; i += 3)
                m.AppendTriangle(new Index3i(ids[t[i]], ids[t[i + 1]], ids[t[i + 2]]), g);
        }
        new MeshAutoRepair(m).Apply();
        foreach (var f in solid1.Faces)
        {
            var o = f.Points[0];
            var cut = new MeshPlaneCut(m, new Vector3d(o.X, o.Y, o.Z), new Vector3d(f.Normal.X, f.Normal.Y, f.Normal.Z));
            if (!cut.Cut()) throw new InvalidOperationException("Boolean operation failed.");
            cut.FillHoles(0);
        }

        // Triangles of one material lying in one plane make one face.
        var faces = new Dictionary<(int, long, long, long, long), FaceBuilder>();
        XYZ P(int v) { var p = m.GetVertex(v); return new XYZ(p.x, p.y, p.z); }
        long R(double x) => (long)Math.Round(x * 1e6);
        foreach (int tid in m.TriangleIndices())
        {
            var t = m.GetTriangle(tid);
            var n = P(t.b).Sub(P(t.a)).Cross(P(t.c).Sub(P(t.a)));
            if (n.Dot(n) < 1e-24) continue;
            n = n.Unit();
            int g = m.GetTriangleGroup(tid);
            var key = (g, R(n.X), R(n.Y), R(n.Z), R(n.Dot(P(t.a))));
            if (!faces.TryGetValue(key, out var fb))
                faces[key] = fb = new FaceBuilder(n, g >= 0 && g < mats.Count ? mats[g] : ElementId.InvalidElementId);
            foreach (int v in new[] { t.a, t.b, t.c })
            {
                if (!fb.Map.TryGetValue(v, out int i)) { fb.Map[v] = i = fb.Points.Count; fb.Points.Add(P(v)); }
                fb.Triangles.Add(i);
            }
        }
        return new Solid(faces.Values.Select(fb => new Face(fb.Points, fb.Triangles, fb.Normal, fb.Material)));
    }

    private sealed record FaceBuilder(XYZ Normal, ElementId Material)
    {
        public Dictionary<int, int> Map { get; } = new();
        public List<XYZ> Points { get; } = new();
        public List<int> Triangles { get; } = new();
    }
}
