/*
 * Builds a closed g3Sharp mesh from a Revit solid, still in feet, then cuts out horizontal slabs
 * between two heights and caps the cut faces. SliceByZRange trims a mesh built from the source
 * with a top plane and then a bottom plane. ConvertToSoup renumbers what remains into compact
 * index lists. Each method returns null instead of throwing when the input is empty or a step
 * fails.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using g3;
using gs;

namespace SyvaRio.Export
{
    /// <summary>
    /// Slices a mesh by horizontal planes and caps the cuts, producing
    /// closed triangle soups suitable for export.
    /// </summary>
    public static class MeshSlicer
    {
        /// <summary>
        /// Converts a Revit Solid to a closed g3Sharp DMesh3.
        /// </summary>
        public static DMesh3 TriangulateSolidToMesh(Solid solid)
        {
            if (solid == null || solid.Volume < 0.0001)
                return null;

            try
            {
                // Only vertex normals are requested; the mesh keeps no colours, UVs or triangle
                // groups.
                var mesh = new DMesh3(true, false, false, false);

                foreach (Face face in solid.Faces)
                {
                    var pm = face.Triangulate();
                    if (pm == null || pm.NumTriangles == 0) continue;

                    // Each face's vertices are appended unwelded, and its triangle indices are
                    // offset by the vertex count before the face.
                    int baseIndex = mesh.VertexCount;
                    foreach (var v in pm.Vertices)
                        mesh.AppendVertex(new Vector3d(v.X, v.Y, v.Z));

                    for (int i = 0; i < pm.NumTriangles; i++)
                    {
                        var tri = pm.get_Triangle(i);
                        mesh.AppendTriangle(
                            new Index3i(baseIndex + (int)tri.get_Index(0),
                                        baseIndex + (int)tri.get_Index(1),
                                        baseIndex + (int)tri.get_Index(2)),
                            -1);
                    }
                }

                if (mesh.TriangleCount == 0) return null;

                try
                {
                    // The repair works on the mesh in place. If it throws, the unrepaired mesh is
                    // still returned.
                    var repair = new MeshAutoRepair(mesh);
                    repair.Apply();
                }
                catch (Exception) { /* repair is best-effort */ }

                return mesh;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Slices a DMesh3 by a Z-range (in feet) and returns a triangle soup
        /// covering only that slab. Both cut planes are capped.
        /// </summary>
        public static TriangleSoup SliceByZRange(DMesh3 source, double zBotFeet, double zTopFeet)
        {
            if (source == null || source.TriangleCount == 0)
                return null;
            // An empty or inverted height range yields null.
            if (zTopFeet <= zBotFeet)
                return null;

            try
            {
                var cutMesh = new DMesh3(source, false, true, true, true);

                // The plane normal points away from the slab being kept. +Z at the top removes
                // what lies above zTopFeet, and -Z at the bottom removes what lies below zBotFeet.
                // Heights use the same feet units as TriangulateSolidToMesh.
                var cutTop = new MeshPlaneCut(cutMesh,
                    new Vector3d(0, 0, zTopFeet),
                    new Vector3d(0, 0, 1));
                if (!cutTop.Cut()) return null;
                // FillHoles caps the opening left by the cut. A failure returns null, so no slab
                // comes back with an open cut face.
                if (!cutTop.FillHoles(-1)) return null;

                var cutBot = new MeshPlaneCut(cutMesh,
                    new Vector3d(0, 0, zBotFeet),
                    new Vector3d(0, 0, -1));
                if (!cutBot.Cut()) return null;
                if (!cutBot.FillHoles(-1)) return null;

                // A range that misses the mesh leaves no triangles, and the method returns null.
                if (cutMesh.TriangleCount == 0) return null;

                return ConvertToSoup(cutMesh);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static TriangleSoup ConvertToSoup(DMesh3 mesh)
        {
            var verts = new List<(double x, double y, double z)>(mesh.VertexCount);
            // Vertex ids in a DMesh3 can have gaps after cutting, so each live id is mapped to its
            // position in the packed list.
            var vertMap = new Dictionary<int, int>(mesh.VertexCount);

            foreach (int vi in mesh.VertexIndices())
            {
                vertMap[vi] = verts.Count;
                var v = mesh.GetVertex(vi);
                verts.Add((v.x, v.y, v.z));
            }

            var tris = new List<(int a, int b, int c)>(mesh.TriangleCount);
            foreach (int ti in mesh.TriangleIndices())
            {
                var tri = mesh.GetTriangle(ti);
                // A triangle with any corner missing from the map is dropped rather than given a
                // bad index.
                if (vertMap.TryGetValue(tri.a, out int a) &&
                    vertMap.TryGetValue(tri.b, out int b) &&
                    vertMap.TryGetValue(tri.c, out int c))
                {
                    tris.Add((a, b, c));
                }
            }

            return new TriangleSoup(verts, tris);
        }

        public sealed record TriangleSoup(
            List<(double x, double y, double z)> Vertices,
            List<(int a, int b, int c)> Triangles);
    }
}
