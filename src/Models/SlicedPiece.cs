/*
 * Describes one printable piece of a split export: its position in the sequence and on the beds,
 * its elevation range, its scaled size and whether that size fits, and the geometry assigned to
 * it. The geometry lives in two category-keyed dictionaries, one of Revit solids and one of
 * triangle soups from MeshSlicer. AddSolid and AddMeshSoup fill them and create a category's list
 * on first use. The count properties and IsEmpty are recomputed from those dictionaries on every
 * read, so they always match the current contents.
 */
using SyvaRio.Export;

namespace SyvaRio.Models;

/// <summary>
/// One piece of a multi-bed export.
///
/// Each piece is a horizontal slice of the model between two elevations,
/// plus a copy of the per-category Solid lists clipped to that slice.
/// </summary>
public class SlicedPiece
{
    /// <summary>
    /// Zero-based index of this piece in the output sequence.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Display name for the Assembly Order list (e.g., "Base").
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// The elevation at the bottom of this piece's slice, in feet.
    /// </summary>
    public double BottomElevationFeet { get; set; }

    /// <summary>
    /// The elevation at the top of this piece's slice, in feet.
    /// </summary>
    public double TopElevationFeet { get; set; }

    /// <summary>
    /// Zero-based index of the bed this piece lives on.
    /// May differ from <see cref="Index"/> if multiple pieces share a bed.
    /// </summary>
    public int BedIndex { get; set; }

    /// <summary>
    /// Built piece X dimension (mm) after scaling.
    /// </summary>
    public double PrintWidthMm { get; set; }

    /// <summary>
    /// Built piece Y dimension (mm) after scaling.
    /// </summary>
    public double PrintDepthMm { get; set; }

    /// <summary>
    /// Built piece Z dimension (mm) — height of this slice on the bed.
    /// </summary>
    public double PrintHeightMm { get; set; }

    /// <summary>
    /// True if this piece's W/D/H all fit on the printer's bed.
    /// </summary>
    public bool FitsOnBed { get; set; }

    /// <summary>
    /// Per-category solid lists clipped to this slice. Same shape as
    /// ExportResults.GetCategoryDictionary().
    /// </summary>
    public Dictionary<string, List<Autodesk.Revit.DB.Solid>> CategorySolids { get; set; } = new();

    /// <summary>
    /// Per-category triangle soups produced by <see cref="MeshSlicer"/>.
    /// Keyed by category name, matching <see cref="CategorySolids"/>.
    /// </summary>
    public Dictionary<string, List<MeshSlicer.TriangleSoup>> CategoryMeshes { get; set; } = new();

    /// <summary>
    /// Total solid count across every category in this piece.
    /// </summary>
    public int TotalSolidCount
    {
        get
        {
            // Walks every category list on each read; a category key that holds an empty list adds
            // nothing.
            int n = 0;
            foreach (var l in CategorySolids.Values) n += l.Count;
            return n;
        }
    }

    /// <summary>Total mesh-soup count across every category in this piece.</summary>
    public int TotalMeshSoupCount
    {
        get
        {
            // Counts soups, not triangles, so one soup with thousands of triangles adds one.
            int n = 0;
            foreach (var l in CategoryMeshes.Values) n += l.Count;
            return n;
        }
    }

    /// <summary>
    /// True when this piece contains no usable geometry — no solids and
    /// no mesh soups.
    /// </summary>
    public bool IsEmpty => TotalSolidCount == 0 && TotalMeshSoupCount == 0;

    /// <summary>
    /// Total number of booleans (clipping or intersect) that failed for this
    /// piece.
    /// </summary>
    public int BooleanFailures { get; set; }

    /// <summary>How many of those failures were recovered via the fallback path.</summary>
    public int BooleanFailuresRecovered { get; set; }

    /// <summary>Add a solid to this piece under the named category.</summary>
    public void AddSolid(string category, Autodesk.Revit.DB.Solid solid)
    {
        // Keys use the dictionary's default ordinal, case-sensitive comparer, so "walls" and
        // "Walls" would become separate categories. The same solid can be added twice and is then
        // counted twice.
        if (!CategorySolids.ContainsKey(category))
            CategorySolids[category] = new List<Autodesk.Revit.DB.Solid>();
        CategorySolids[category].Add(solid);
    }

    /// <summary>
    /// Stash a slicer-produced triangle soup under the named category.
    /// Null soups are silently dropped.
    /// </summary>
    public void AddMeshSoup(string category, MeshSlicer.TriangleSoup soup)
    {
        // The null check comes before any list is created, so a null soup never leaves an empty
        // category entry behind.
        if (soup == null) return;
        if (!CategoryMeshes.ContainsKey(category))
            CategoryMeshes[category] = new List<MeshSlicer.TriangleSoup>();
        CategoryMeshes[category].Add(soup);
    }
}
