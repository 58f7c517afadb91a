// Stand-in for Revit's API (Autodesk.Revit.DB): points, boxes, transforms and the geometry objects
// (solids of planar faces, meshes, instances, lines).
using System.Collections;

namespace Autodesk.Revit.DB;

public class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ BasisZ { get; } = new(0, 0, 1);
    /// <summary>
    /// These helpers are internal here; Revit's XYZ exposes the same operations publicly as Add,
    /// Subtract, Multiply, DotProduct, CrossProduct and Normalize.
    /// </summary>
    internal XYZ Add(XYZ o) => new(X + o.X, Y + o.Y, Z + o.Z);
    internal XYZ Sub(XYZ o) => new(X - o.X, Y - o.Y, Z - o.Z);
    internal XYZ Mul(double s) => new(X * s, Y * s, Z * s);
    internal double Dot(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    internal XYZ Cross(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    internal XYZ Unit() { double l = Math.Sqrt(Dot(this)); return l > 0 ? Mul(1 / l) : this; }
}

public class UV
{
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
}

public class BoundingBoxUV
{
    internal BoundingBoxUV(UV min, UV max) { Min = min; Max = max; }
    public UV Min { get; }
    public UV Max { get; }
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = new(0, 0, 0);
    public XYZ Max { get; set; } = new(0, 0, 0);
    /// <summary>Maps box coordinates to model coordinates (settable for setup).</summary>
    public Transform Transform { get; set; } = Transform.Identity;
}

/// <summary>A translation (all this stand-in needs).</summary>
public class Transform
{
    private Transform(XYZ origin) => Origin = origin;
    internal XYZ Origin { get; }
    public static Transform Identity => new(new XYZ(0, 0, 0));
    public static Transform CreateTranslation(XYZ vector) => new(vector);
    public XYZ OfPoint(XYZ point) => point.Add(Origin);
}

public abstract class GeometryObject
{
    internal abstract GeometryObject Moved(XYZ d);
}

public class GeometryElement : IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> items;
    public GeometryElement(params GeometryObject[] objects) => items = objects.ToList();
    public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement symbol;
    private readonly Transform transform;
    public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { symbol = symbolGeometry; this.transform = transform; }
    /// <summary>
    /// Only a translation is applied, since Transform here holds nothing else; Revit's
    /// GetInstanceGeometry applies the instance's full transform, including rotation.
    /// </summary>
    public GeometryElement GetInstanceGeometry() => new(symbol.Select(o => o.Moved(transform.Origin)).ToArray());
    internal override GeometryObject Moved(XYZ d) => new GeometryInstance(symbol, Transform.CreateTranslation(transform.Origin.Add(d)));
}

public class Mesh : GeometryObject
{
    private readonly List<int> indices;
    /// <summary>Setup: vertices in feet and three indices per triangle, counter-clockwise seen from outside.</summary>
    public Mesh(IList<XYZ> vertices, IList<int> triangleIndices)
    {
        Vertices = vertices.ToList().AsReadOnly();
        indices = triangleIndices.ToList();
    }
    public IList<XYZ> Vertices { get; }
    public int NumTriangles => indices.Count / 3;
    public MeshTriangle get_Triangle(int index) => new((uint)indices[3 * index], (uint)indices[3 * index + 1], (uint)indices[3 * index + 2]);
    internal override GeometryObject Moved(XYZ d) => new Mesh(Vertices.Select(p => p.Add(d)).ToList(), indices);
}

public class MeshTriangle
{
    private readonly uint[] corners;
    internal MeshTriangle(params uint[] corners) => this.corners = corners;
    public uint get_Index(int index) => corners[index];
}

/// <summary>Planar polygon(s) held as triangles (counter-clockwise seen from outside) in one plane.</summary>
public class Face
{
    private readonly List<XYZ> pts;
    private readonly List<int> tris;
    private XYZ? axisU, axisV;
    private BoundingBoxUV? box;

    /// <summary>Setup: one planar polygon, counter-clockwise seen from outside the solid.</summary>
    public Face(IList<XYZ> polygon, ElementId? materialId = null)
        : this(polygon.ToList(), EarClip(polygon, Newell(polygon)), Newell(polygon), materialId) { }

    internal Face(List<XYZ> points, List<int> triangles, XYZ normal, ElementId? materialId)
    {
        pts = points;
        tris = triangles;
        Normal = normal;
        MaterialElementId = materialId ?? ElementId.InvalidElementId;
    }

    public ElementId MaterialElementId { get; set; }
    internal XYZ Normal { get; }
    internal IReadOnlyList<XYZ> Points => pts;
    internal IReadOnlyList<int> Triangles => tris;

    public Mesh Triangulate() => new(pts, tris);

    public BoundingBoxUV GetBoundingBox()
    {
        Frame();
        return box!;
    }

    public XYZ Evaluate(UV uv)
    {
        Frame();
        return pts[0].Add(axisU!.Mul(uv.U)).Add(axisV!.Mul(uv.V));
    }

    internal double SignedVolume()
    {
        double v = 0;
        for (int i = 0; i < tris.Count; i += 3)
            v += pts[tris[i]].Dot(pts[tris[i + 1]].Cross(pts[tris[i + 2]]));
        return v / 6;
    }

    internal Face Moved(XYZ d) => new(pts.Select(p => p.Add(d)).ToList(), tris, Normal, MaterialElementId);

    // The plane frame: origin at the first point, U along the edge direction giving the smallest box.
    private void Frame()
    {
        if (box != null) return;
        double best = double.MaxValue;
        for (int i = 0; i < tris.Count; i++)
        {
            var e = pts[tris[i - i % 3 + (i + 1) % 3]].Sub(pts[tris[i]]);
            var u = e.Sub(Normal.Mul(e.Dot(Normal))).Unit();
            if (u.Dot(u) < 0.5) continue;
            var v = Normal.Cross(u);
            double u0 = double.MaxValue, v0 = double.MaxValue, u1 = double.MinValue, v1 = double.MinValue;
            foreach (var p in pts)
            {
                var r = p.Sub(pts[0]);
                double pu = r.Dot(u), pv = r.Dot(v);
                u0 = Math.Min(u0, pu); u1 = Math.Max(u1, pu); v0 = Math.Min(v0, pv); v1 = Math.Max(v1, pv);
            }
            double area = (u1 - u0) * (v1 - v0);
            if (area >= best - 1e-12) continue;
            best = area;
            axisU = u;
            axisV = v;
            box = new BoundingBoxUV(new UV(u0, v0), new UV(Math.Max(u1, u0 + 1e-6), Math.Max(v1, v0 + 1e-6)));
        }
        if (box != null) return;
        axisU = new XYZ(1, 0, 0);
        axisV = new XYZ(0, 1, 0);
        box = new BoundingBoxUV(new UV(0, 0), new UV(1e-6, 1e-6));
    }

    internal static XYZ Newell(IList<XYZ> p)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < p.Count; i++)
        {
            XYZ a = p[i], b = p[(i + 1) % p.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new XYZ(x, y, z).Unit();
    }

    private static List<int> EarClip(IList<XYZ> p, XYZ n)
    {
        var ax = p[1].Sub(p[0]).Unit();
        var ay = n.Cross(ax);
        var q = p.Select(x => (U: x.Sub(p[0]).Dot(ax), V: x.Sub(p[0]).Dot(ay))).ToList();
        double Cross((double U, double V) a, (double U, double V) b, (double U, double V) c) =>
            (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
        var idx = Enumerable.Range(0, p.Count).ToList();
        var result = new List<int>();
        while (idx.Count > 2)
        {
            int k = idx.Count, ear = 0;
            for (int i = 0; i < k; i++)
            {
                int a = idx[(i + k - 1) % k], b = idx[i], c = idx[(i + 1) % k];
                if (Cross(q[a], q[b], q[c]) > 1e-12 && !idx.Any(j => j != a && j != b && j != c &&
                    Cross(q[a], q[b], q[j]) >= 0 && Cross(q[b], q[c], q[j]) >= 0 && Cross(q[c], q[a], q[j]) >= 0))
                {
                    ear = i;
                    break;
                }
            }
            result.AddRange(new[] { idx[(ear + k - 1) % k], idx[ear], idx[(ear + 1) % k] });
            idx.RemoveAt(ear);
        }
        return result;
    }
}

/// <summary>A closed polyhedron of planar faces.</summary>
public class Solid : GeometryObject
{
    private double? volume;
    /// <summary>Setup: the faces must close the solid, each facing outwards.</summary>
    public Solid(IEnumerable<Face> faces) => Faces = faces.ToList();
    public IReadOnlyList<Face> Faces { get; }
    public double Volume => volume ??= Faces.Sum(f => f.SignedVolume());
    internal override GeometryObject Moved(XYZ d) => new Solid(Faces.Select(f => f.Moved(d)));
}

public abstract class Curve
{
    private protected Curve(XYZ start, XYZ end) { Start = start; End = end; }
    internal XYZ Start { get; }
    internal XYZ End { get; }
}

public class Line : Curve
{
    private Line(XYZ start, XYZ end) : base(start, end) { }
    /// <summary>
    /// Any two points are accepted here, even equal ones; Revit throws when the endpoints are
    /// closer than its short-curve tolerance.
    /// </summary>
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new(endpoint1, endpoint2);
}

public class CurveLoop
{
    internal List<Curve> Curves { get; } = new();
    /// <summary>
    /// Curves are appended without a check here; Revit throws when a curve does not start where the
    /// loop's last curve ends.
    /// </summary>
    public void Append(Curve curve) => Curves.Add(curve);
}
