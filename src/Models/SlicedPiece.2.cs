using Autodesk.Revit.DB;

namespace SyvaRio.Models;

/// <summary>
/// A solid cut from the building for one vertical slice.
/// Contains per-category solid lists for color-assigned export.
/// </summary>
public class SlicedPiece
{
    /// <summary>
    /// Solids grouped by category name.
    /// Used for per-category color/material assignment in export.
    /// </summary>
    public Dictionary<string, List<Solid>> CategorySolids { get; set; } = new();

    /// <summary>
    /// Total solid count across all categories (for logging).
    /// </summary>
    public int TotalSolidCount
    {
        get
        {
            int count = 0;
            foreach (var list in CategorySolids.Values)
                count += list.Count;
            return count;
        }
    }

    public int Index { get; set; }
    public string Name { get; set; }
    public double BottomElevationFeet { get; set; }
    public double TopElevationFeet { get; set; }
    public int BedIndex { get; set; }
    public double PrintWidthMm { get; set; }
    public double PrintDepthMm { get; set; }
    public double PrintHeightMm { get; set; }
    public bool FitsOnBed { get; set; }
    public int BooleanFailures { get; set; }

    /// <summary>
    /// Add a solid to the appropriate category.
    /// Creates the category list if it doesn't exist.
    /// </summary>
    public void AddSolid(string category, Solid solid)
    {
        if (!CategorySolids.ContainsKey(category))
            CategorySolids[category] = new List<Solid>();
        CategorySolids[category].Add(solid);
    }
}
