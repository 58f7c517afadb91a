/*
 * Estimates the extent of every exported solid in Revit feet. It samples points across each face's
 * UV range and keeps running minimum and maximum coordinates. The result is an axis-aligned box,
 * or null when there are no solids.
 */
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

/// <summary>
/// Calculates bounding boxes for export results.
/// </summary>
public static class BoundsCalculator
{
    /// <summary>
    ///     Calculates the combined bounding box of all solids in the export results.
    /// </summary>
    /// <param name="results">Export results containing solid collections</param>
    /// <returns>Combined bounding box encompassing all exported solids</returns>
    public static BoundingBoxXYZ? CalculateModelBounds(ExportResults results)
    {
        var solids = results.GetAllSolids();
        // With no solids it returns null, not a box whose extents are still the starting
        // sentinels.
        if (solids.Count == 0) return null;

        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

        foreach (var solid in solids)
        {
            // Get bounding box from all faces
            foreach (Face face in solid.Faces)
            {
                BoundingBoxUV uvBounds = face.GetBoundingBox();
                // Sample a few points to get face bounds
                double stepU = (uvBounds.Max.U - uvBounds.Min.U) / 10;
                // Each face is sampled at steps of one tenth of its UV range, so a U range of 0 to
                // 2 gives samples at 0, 0.2, 0.4 and so on; the bounds are built only from these
                // evaluated points.
                double stepV = (uvBounds.Max.V - uvBounds.Min.V) / 10;

                // Counting steps rather than adding them up keeps the last sample on the far edge.
                for (int i = 0; i <= 10; i++)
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

        // The box is in the model's internal feet, unchanged by any print scale.
        return new BoundingBoxXYZ
        {
            Min = new XYZ(minX, minY, minZ),
            Max = new XYZ(maxX, maxY, maxZ)
        };
    }
}
