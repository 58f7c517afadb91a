/*
 * Turns Revit solids into colored WPF 3D visuals. CreateCategoryVisual drives the process:
 * ConvertSolidsToMesh triangulates the solids into one mesh, CreateCategoryMaterial builds a
 * material from the GetCategoryColor lookup, and the result becomes a GeometryModel3D with that
 * material on both sides. Coordinates are converted from feet to millimetres and multiplied by
 * scale, with X/Y shifted by the given midpoint and Z by minZ. Categories built with the same
 * scale, minZ and midpoint therefore line up in the viewport.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using Color = System.Windows.Media.Color;
using Material = System.Windows.Media.Media3D.Material;

namespace SyvaRio.UI;

/// <summary>
/// Helper class for 3D viewport operations
/// </summary>
public static class ViewportHelper
{
    /// <summary>
    /// Keys match ExportResults.GetCategoryDictionary. Only the two glass entries set an alpha
    /// channel, through FromArgb; all others are opaque through FromRgb. The Other entry must stay
    /// because it is the fallback.
    /// </summary>
    private static readonly Dictionary<string, Color> CategoryColors = new()
    {
        { "Walls",           Color.FromRgb(0xD0, 0xD0, 0xD0) },
        { "Floors",          Color.FromRgb(0xB0, 0xA8, 0x9A) },
        { "Roofs",           Color.FromRgb(0x80, 0x80, 0x80) },
        { "Ceilings",        Color.FromRgb(0xC8, 0xC0, 0xB8) },
        { "Doors",           Color.FromRgb(0x8B, 0x69, 0x14) },
        { "Door_Glass",      Color.FromArgb(0x90, 0x44, 0x88, 0xCC) },
        { "Windows_Glass",   Color.FromArgb(0x90, 0x44, 0x88, 0xCC) },
        { "Windows_Frames",  Color.FromRgb(0x50, 0x50, 0x50) },
        { "CurtainWalls",    Color.FromRgb(0x60, 0x60, 0x60) },
        { "Stairs",          Color.FromRgb(0xA0, 0x98, 0x90) },
        { "Railings",        Color.FromRgb(0x70, 0x70, 0x70) },
        { "Columns",         Color.FromRgb(0x90, 0x90, 0x90) },
        { "Framing",         Color.FromRgb(0x88, 0x88, 0x80) },
        { "Furniture",       Color.FromRgb(0xCD, 0x85, 0x3F) },
        { "Appliances",      Color.FromRgb(0xB0, 0xB0, 0xC0) },
        { "Casework",        Color.FromRgb(0xA5, 0x82, 0x5A) },
        { "Plumbing",        Color.FromRgb(0x46, 0x82, 0xB4) },
        { "Mechanical",      Color.FromRgb(0xCD, 0x85, 0x3F) },
        { "Electrical",      Color.FromRgb(0xDA, 0xA5, 0x20) },
        { "Lighting",        Color.FromRgb(0xFF, 0xD7, 0x00) },
        { "Site",            Color.FromRgb(0x6B, 0x8E, 0x23) },
        { "Topography",      Color.FromRgb(0x55, 0x77, 0x33) },
        { "Other",           Color.FromRgb(0x99, 0x99, 0x99) },
    };

    /// <summary>
    /// Get display color for a category
    /// </summary>
    public static Color GetCategoryColor(string categoryName)
    {
        // Unknown or differently cased names get the Other color; without the Other key this
        // indexer would throw KeyNotFoundException.
        return CategoryColors.TryGetValue(categoryName, out var color) ? color : CategoryColors["Other"];
    }

    /// <summary>
    /// Convert Revit solids to WPF 3D mesh geometry
    /// </summary>
    public static MeshGeometry3D ConvertSolidsToMesh(
        List<Solid> solids,
        double scale,
        double minZ,
        double midX = 0, double midY = 0)
    {
        var meshGeometry = new MeshGeometry3D();
        var points = new Point3DCollection();
        var triangleIndices = new System.Windows.Media.Int32Collection();

        // All faces of all solids share one position list, so each face's local triangle indices
        // are shifted by the number of vertices already added.
        int vertexOffset = 0;
        const double FT_TO_MM = 304.8;

        foreach (var solid in solids)
        {
            // Skips null solids and solids whose volume, in Revit internal units, is below 0.0001.
            if (solid == null || solid.Volume < 0.0001)
                continue;

            foreach (Face face in solid.Faces)
            {
                // Each face is triangulated and its vertices are added separately, so vertices on
                // shared edges are not merged across faces.
                var mesh = face.Triangulate();
                if (mesh == null)
                    continue;

                // Add vertices (X/Y centered at model midpoint for consistent scaling)
                foreach (var vertex in mesh.Vertices)
                {
                    // For example, vertex X = 12 ft with midX = 10 and scale 0.01 gives (12 − 10)
                    // × 304.8 × 0.01 = 6.096.
                    points.Add(new Point3D(
                        (vertex.X - midX) * FT_TO_MM * scale,
                        (vertex.Y - midY) * FT_TO_MM * scale,
                        (vertex.Z - minZ) * FT_TO_MM * scale));
                }

                // Add triangle indices
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    var triangle = mesh.get_Triangle(i);
                    triangleIndices.Add((int)triangle.get_Index(0) + vertexOffset);
                    triangleIndices.Add((int)triangle.get_Index(1) + vertexOffset);
                    triangleIndices.Add((int)triangle.get_Index(2) + vertexOffset);
                }

                // If the first face added 4 vertices, the second face's index 0 becomes 4.
                vertexOffset += mesh.Vertices.Count;
            }
        }

        meshGeometry.Positions = points;
        meshGeometry.TriangleIndices = triangleIndices;

        return meshGeometry;
    }

    /// <summary>
    /// Create a display material for a category
    /// </summary>
    public static Material CreateCategoryMaterial(string categoryName)
    {
        var color = GetCategoryColor(categoryName);
        var brush = new SolidColorBrush(color);

        // A case-sensitive substring test, true for Door_Glass and Windows_Glass.
        var isTransparent = categoryName.Contains("Glass");

        if (isTransparent)
        {
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(brush));
            // Adds a white specular highlight with power 90 on top of the translucent diffuse
            // color.
            group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(255, 255, 255)), 90));
            return group;
        }

        return new DiffuseMaterial(brush);
    }

    /// <summary>
    /// Create a geometry visual with material for display
    /// </summary>
    public static ModelVisual3D? CreateCategoryVisual(
        string categoryName,
        List<Solid> solids,
        double scale,
        double minZ,
        double midX = 0, double midY = 0)
    {
        // Callers must handle null here, which means there is nothing to display.
        if (solids == null || solids.Count == 0)
            return null;

        var mesh = ConvertSolidsToMesh(solids, scale, minZ, midX, midY);
        // Also returns null when every solid was skipped or no face could be triangulated.
        if (mesh.Positions.Count == 0)
            return null;

        var material = CreateCategoryMaterial(categoryName);

        var geometryModel = new GeometryModel3D(mesh, material);
        // WPF draws only front faces unless BackMaterial is set, so this keeps faces visible from
        // behind or with reversed winding.
        geometryModel.BackMaterial = material;

        var visual = new ModelVisual3D { Content = geometryModel };
        return visual;
    }
}
