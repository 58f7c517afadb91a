// Stands in for geometry3Sharp's DMesh3 and MeshNormals (g3): an indexed triangle mesh whose ids stay fixed
// when other vertices or triangles are removed, so live ids may have gaps.
namespace g3;

public class DMesh3
{
    /// <summary>Weld distance and on-plane distance, in model units (feet).</summary>
    internal const double Eps = 1e-6;
    internal readonly List<Vector3d> V = new();
    internal readonly List<bool> VLive = new();
    internal readonly List<Index3i> T = new();
    internal readonly List<int> G = new();

    public DMesh3(bool wantNormals = true, bool wantColors = false, bool wantUVs = false, bool wantTriGroups = false) { }

    /// <summary>Copies the mesh with its ids; the flags are accepted and ignored.</summary>
    public DMesh3(DMesh3 copy, bool bCompact, bool bWantNormals, bool bWantColors, bool bWantUVs)
    {
        V.AddRange(copy.V); VLive.AddRange(copy.VLive); T.AddRange(copy.T); G.AddRange(copy.G);
        VertexCount = copy.VertexCount; TriangleCount = copy.TriangleCount;
    }

    public int VertexCount { get; private set; }
    public int TriangleCount { get; private set; }

    public int AppendVertex(Vector3d v)
    {
        V.Add(v); VLive.Add(true); VertexCount++;
        return V.Count - 1;
    }

    public int AppendTriangle(Index3i t, int gid = -1)
    {
        T.Add(t); G.Add(gid); TriangleCount++;
        return T.Count - 1;
    }

    public IEnumerable<int> VertexIndices()
    {
        for (int i = 0; i < V.Count; i++) if (VLive[i]) yield return i;
    }

    public IEnumerable<int> TriangleIndices()
    {
        for (int i = 0; i < T.Count; i++) if (T[i].a >= 0) yield return i;
    }

    public Vector3d GetVertex(int vid) => V[vid];
    public Index3i GetTriangle(int tid) => T[tid];
    public int GetTriangleGroup(int tid) => G[tid];

    internal void RemoveTriangle(int tid)
    {
        T[tid] = new Index3i(-1, -1, -1);
        TriangleCount--;
    }

    internal void RemoveUnusedVertices()
    {
        var used = new bool[V.Count];
        foreach (int t in TriangleIndices()) used[T[t].a] = used[T[t].b] = used[T[t].c] = true;
        for (int i = 0; i < V.Count; i++)
            if (VLive[i] && !used[i]) { VLive[i] = false; VertexCount--; }
    }
}

public static class MeshNormals
{
    /// <summary>This stand-in keeps no normals, so there is nothing to compute.</summary>
    public static void QuickCompute(DMesh3 mesh) { }
}
