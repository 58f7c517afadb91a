using SyvaRio.Models;
using Autodesk.Revit.DB;

namespace SyvaRio.Core;

/// <summary>
/// Calculates the world-space bounding box that covers all building geometry.
/// Used by CastellatedGenerator to create clipping solids with correct extents.
/// </summary>
public static class BoundsCalculator
{
    /// <summary>
    /// Calculate bounds encompassing all geometry across all element categories.
    /// Samples every face of every solid over a grid of UV points to find the extents.
    /// </summary>
    public static BoundingBoxXYZ? CalculateModelBounds(ExportResults results)
    {
        var allSolids = results.GetAllSolids();
        if (allSolids.Count == 0) return null;

        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

        foreach (var solid in allSolids)
        {
            foreach (Face face in solid.Faces)
            {
                BoundingBoxUV uvBounds = face.GetBoundingBox();
                double stepU = (uvBounds.Max.U - uvBounds.Min.U) / 10.0;
                double stepV = (uvBounds.Max.V - uvBounds.Min.V) / 10.0;

                for (int i = 0; i <= 10; i++)
                {
                    for (int j = 0; j <= 10; j++)
                    {
                        XYZ point = face.Evaluate(new UV(uvBounds.Min.U + i * stepU, uvBounds.Min.V + j * stepV));
                        minX = Math.Min(minX, point.X);
                        minY = Math.Min(minY, point.Y);
                        minZ = Math.Min(minZ, point.Z);
                        maxX = Math.Max(maxX, point.X);
                        maxY = Math.Max(maxY, point.Y);
                        maxZ = Math.Max(maxZ, point.Z);
                    }
                }
            }
        }

        return new BoundingBoxXYZ
        {
            Min = new XYZ(minX, minY, minZ),
            Max = new XYZ(maxX, maxY, maxZ)
        };
    }
}
