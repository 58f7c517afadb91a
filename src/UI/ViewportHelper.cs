/*
 * Turns Revit geometry into WPF 3D visuals for the category preview viewport. ConvertSolidsToMesh
 * triangulates solid faces and appends raw Revit meshes and MeshSlicer triangle soups into one
 * shared position and index list. Along the way it moves every vertex into a centred, floor-based
 * millimetre frame. CreateCategoryVisual wraps that mesh in a material from
 * CreateCategoryMaterial, whose colour comes from CategoryPalette through GetCategoryColor.
 */
using SyvaRio.Core;
using SyvaRio.Export;
using Autodesk.Revit.DB;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Color = System.Windows.Media.Color;
using Material = System.Windows.Media.Media3D.Material;

namespace SyvaRio.UI;

/// <summary>
/// Converts Revit solids into WPF 3D mesh models for viewport visualization.
/// </summary>
public static class ViewportHelper
{
    public static Color GetCategoryColor(string categoryName)
    {
        return CategoryPalette.GetColor(categoryName);
    }

    /// <summary>
    /// Convert a list of Revit Solids, raw meshes and triangle soups into a single merged MeshGeometry3D.
    /// Applies the XY offset, Z-shift and feet-to-mm transform.
    /// </summary>
    public static MeshGeometry3D ConvertSolidsToMesh(
        List<Solid> solids,
        double scale,
        double minZ,
        double midX = 0,
        double midY = 0,
        List<Mesh>? rawMeshes = null,
        List<MeshSlicer.TriangleSoup>? triangleSoups = null)
    {
        var mesh = new MeshGeometry3D();
        var positions = new Point3DCollection();
        var indices = new System.Windows.Media.Int32Collection();
        // Count of positions already added; each source's local triangle indices are shifted by it
        // so they point at that source's own vertices in the shared list. After a face with 4
        // vertices, the next face's index 0 becomes 4.
        int vertexOffset = 0;
        // Revit coordinates are in feet; 304.8 converts them to millimetres before the print scale
        // is applied.
        foreach (var solid in solids)
        {
            // Skips null solids and those under 0.0001 cubic feet, which have no body worth
            // drawing.
            if (solid == null || solid.Volume < 0.0001) continue;

            foreach (Face face in solid.Faces)
            {
                // Each face is triangulated on its own, so vertices on shared edges are added once
                // per face and never merged.
                Mesh faceMesh = face.Triangulate();
                if (faceMesh == null) continue;

                foreach (var v in faceMesh.Vertices)
                {
                    // X and Y are centred on midX and midY and Z is lifted so minZ sits at zero;
                    // with scale 0.01, a point 10 ft above minZ lands at 30.48 mm.
                    double x = (v.X - midX) * ScaleCalculator.FeetToMm * scale;
                    double y = (v.Y - midY) * ScaleCalculator.FeetToMm * scale;
                    double z = (v.Z - minZ) * ScaleCalculator.FeetToMm * scale;
                    positions.Add(new Point3D(x, y, z));
                }

                for (int i = 0; i < faceMesh.NumTriangles; i++)
                {
                    var tri = faceMesh.get_Triangle(i);
                    indices.Add((int)tri.get_Index(0) + vertexOffset);
                    indices.Add((int)tri.get_Index(1) + vertexOffset);
                    indices.Add((int)tri.get_Index(2) + vertexOffset);
                }

                // Advanced only after this face's indices are written, so they use the offset from
                // before the face.
                vertexOffset += faceMesh.Vertices.Count;
            }
        }

        if (rawMeshes != null)
        {
            foreach (var rawMesh in rawMeshes)
            {
                // Meshes without triangles are skipped whole, so their vertices never enter the
                // positions.
                if (rawMesh == null || rawMesh.NumTriangles == 0) continue;

                foreach (var v in rawMesh.Vertices)
                {
                    double x = (v.X - midX) * ScaleCalculator.FeetToMm * scale;
                    double y = (v.Y - midY) * ScaleCalculator.FeetToMm * scale;
                    double z = (v.Z - minZ) * ScaleCalculator.FeetToMm * scale;
                    positions.Add(new Point3D(x, y, z));
                }

                for (int i = 0; i < rawMesh.NumTriangles; i++)
                {
                    var tri = rawMesh.get_Triangle(i);
                    indices.Add((int)tri.get_Index(0) + vertexOffset);
                    indices.Add((int)tri.get_Index(1) + vertexOffset);
                    indices.Add((int)tri.get_Index(2) + vertexOffset);
                }

                vertexOffset += rawMesh.Vertices.Count;
            }
        }

        if (triangleSoups != null)
        {
            foreach (var soup in triangleSoups)
            {
                // Soup triangles index zero-based into that soup's own vertex list, which is why
                // the same offset shift applies.
                if (soup == null || soup.Vertices.Count == 0 || soup.Triangles.Count == 0) continue;

                foreach (var (vx, vy, vz) in soup.Vertices)
                {
                    double x = (vx - midX) * ScaleCalculator.FeetToMm * scale;
                    double y = (vy - midY) * ScaleCalculator.FeetToMm * scale;
                    double z = (vz - minZ) * ScaleCalculator.FeetToMm * scale;
                    positions.Add(new Point3D(x, y, z));
                }

                foreach (var (a, b, c) in soup.Triangles)
                {
                    indices.Add(a + vertexOffset);
                    indices.Add(b + vertexOffset);
                    indices.Add(c + vertexOffset);
                }

                vertexOffset += soup.Vertices.Count;
            }
        }

        // The collections are assigned only once they are full.
        mesh.Positions = positions;
        mesh.TriangleIndices = indices;
        return mesh;
    }

    /// <summary>
    /// Build a WPF 3D material with the category's colour.
    /// Glass categories get an additional specular highlight.
    /// </summary>
    public static Material CreateCategoryMaterial(string categoryName)
    {
        var brush = new SolidColorBrush(GetCategoryColor(categoryName));

        // Glass is detected by a case-sensitive substring match on the category name.
        if (categoryName.Contains("Glass"))
        {
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(brush));
            // A specular power of 90 gives a small, tight white highlight.
            group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(255, 255, 255)), 90));
            return group;
        }

        return new DiffuseMaterial(brush);
    }

    /// <summary>
    /// Create a ModelVisual3D for a single category.
    /// </summary>
    public static ModelVisual3D? CreateCategoryVisual(
        string categoryName,
        List<Solid>? solids,
        double scale,
        double minZ,
        double midX = 0,
        double midY = 0,
        List<Mesh>? rawMeshes = null,
        List<MeshSlicer.TriangleSoup>? triangleSoups = null)
    {
        bool noSolids = solids == null || solids.Count == 0;
        bool noMeshes = rawMeshes == null || rawMeshes.Count == 0;
        bool noSoups = triangleSoups == null || triangleSoups.Count == 0;
        // Returns null when nothing is supplied, and also when every input was filtered out and
        // the mesh ended up empty.
        if (noSolids && noMeshes && noSoups) return null;

        var mesh = ConvertSolidsToMesh(solids ?? new List<Solid>(), scale, minZ, midX, midY, rawMeshes, triangleSoups);
        if (mesh.Positions.Count == 0) return null;

        var material = CreateCategoryMaterial(categoryName);
        var model = new GeometryModel3D(mesh, material);
        // WPF draws back faces only when BackMaterial is set, so reusing the material keeps
        // triangles visible whichever way they wind.
        model.BackMaterial = material;
        return new ModelVisual3D { Content = model };
    }
}
