/*
 * Holds exported Revit solids sorted into 23 fixed category lists, plus a list of tracked
 * elements. It offers four summaries over them: how many lists are non-empty, one flat list of
 * every solid, a dictionary keyed by category name for the 3D viewer, and the total solid count.
 * Each method names the same 23 lists in the same order. A new category needs its own property and
 * an entry in all four methods, or it silently drops out of the counts, the flat list or the
 * viewer.
 */
using Autodesk.Revit.DB;

namespace SyvaRio.Models;

/// <summary>
/// Results from export operation
/// </summary>
public class ExportResults
{
    /// <summary>
    /// Solids for each category
    /// </summary>
    public List<Solid> Walls { get; set; } = new();
    /// <summary>
    /// Every list starts empty, so the methods below never see null unless a caller assigns null
    /// through a public setter, which would make those methods throw.
    /// </summary>
    public List<Solid> Floors { get; set; } = new();
    public List<Solid> Roofs { get; set; } = new();
    public List<Solid> Ceilings { get; set; } = new();
    public List<Solid> Doors { get; set; } = new();
    public List<Solid> Door_Glass { get; set; } = new();
    public List<Solid> Windows_Glass { get; set; } = new();
    public List<Solid> Windows_Frames { get; set; } = new();
    public List<Solid> CurtainWalls { get; set; } = new();
    public List<Solid> Stairs { get; set; } = new();
    public List<Solid> Railings { get; set; } = new();
    public List<Solid> Columns { get; set; } = new();
    public List<Solid> Framing { get; set; } = new();
    public List<Solid> Furniture { get; set; } = new();
    public List<Solid> Appliances { get; set; } = new();
    public List<Solid> Casework { get; set; } = new();
    public List<Solid> Plumbing { get; set; } = new();
    public List<Solid> Mechanical { get; set; } = new();
    public List<Solid> Electrical { get; set; } = new();
    public List<Solid> Lighting { get; set; } = new();
    public List<Solid> Site { get; set; } = new();
    public List<Solid> Topography { get; set; } = new();
    public List<Solid> Other { get; set; } = new();

    /// <summary>
    /// List of tracked elements for analytics
    /// </summary>
    public List<TrackedElement> TrackedElements { get; set; } = new();

    /// <summary>
    /// Get the number of non-empty categories
    /// </summary>
    public int GetCategoryCount()
    {
        // Counts categories, not solids: with 5 walls, 2 doors and every other list empty, the
        // result is 2.
        int count = 0;
        if (Walls.Count > 0) count++;
        if (Floors.Count > 0) count++;
        if (Roofs.Count > 0) count++;
        if (Ceilings.Count > 0) count++;
        if (Doors.Count > 0) count++;
        if (Door_Glass.Count > 0) count++;
        if (Windows_Glass.Count > 0) count++;
        if (Windows_Frames.Count > 0) count++;
        if (CurtainWalls.Count > 0) count++;
        if (Stairs.Count > 0) count++;
        if (Railings.Count > 0) count++;
        if (Columns.Count > 0) count++;
        if (Framing.Count > 0) count++;
        if (Furniture.Count > 0) count++;
        if (Appliances.Count > 0) count++;
        if (Casework.Count > 0) count++;
        if (Plumbing.Count > 0) count++;
        if (Mechanical.Count > 0) count++;
        if (Electrical.Count > 0) count++;
        if (Lighting.Count > 0) count++;
        if (Site.Count > 0) count++;
        if (Topography.Count > 0) count++;
        if (Other.Count > 0) count++;
        return count;
    }

    /// <summary>
    /// Get all solids combined in a single list
    /// </summary>
    public List<Solid> GetAllSolids()
    {
        // Builds a new list each call and appends the categories in declaration order, so walls
        // come first and Other last. The Solid objects are the same instances held by the category
        // lists. A solid placed in two lists appears twice.
        var all = new List<Solid>();
        all.AddRange(Walls);
        all.AddRange(Floors);
        all.AddRange(Roofs);
        all.AddRange(Ceilings);
        all.AddRange(Doors);
        all.AddRange(Door_Glass);
        all.AddRange(Windows_Glass);
        all.AddRange(Windows_Frames);
        all.AddRange(CurtainWalls);
        all.AddRange(Stairs);
        all.AddRange(Railings);
        all.AddRange(Columns);
        all.AddRange(Framing);
        all.AddRange(Furniture);
        all.AddRange(Appliances);
        all.AddRange(Casework);
        all.AddRange(Plumbing);
        all.AddRange(Mechanical);
        all.AddRange(Electrical);
        all.AddRange(Lighting);
        all.AddRange(Site);
        all.AddRange(Topography);
        all.AddRange(Other);
        return all;
    }

    /// <summary>
    /// Get category dictionary for 3D visualization
    /// </summary>
    public Dictionary<string, List<Solid>> GetCategoryDictionary()
    {
        // A new dictionary is built on every call, but its values are the live category lists, so
        // adding to a list through it changes these results. The keys are spelled exactly like the
        // keys of ViewportHelper.CategoryColors, which is how each category gets its color; any
        // key missing there falls back to the Other color.
        return new Dictionary<string, List<Solid>>
        {
            { "Walls", Walls },
            { "Floors", Floors },
            { "Roofs", Roofs },
            { "Ceilings", Ceilings },
            { "Doors", Doors },
            { "Door_Glass", Door_Glass },
            { "Windows_Glass", Windows_Glass },
            { "Windows_Frames", Windows_Frames },
            { "CurtainWalls", CurtainWalls },
            { "Stairs", Stairs },
            { "Railings", Railings },
            { "Columns", Columns },
            { "Framing", Framing },
            { "Furniture", Furniture },
            { "Appliances", Appliances },
            { "Casework", Casework },
            { "Plumbing", Plumbing },
            { "Mechanical", Mechanical },
            { "Electrical", Electrical },
            { "Lighting", Lighting },
            { "Site", Site },
            { "Topography", Topography },
            { "Other", Other }
        };
    }

    /// <summary>
    /// Get total solid count
    /// </summary>
    public int GetTotalSolidCount()
    {
        // Counts every solid, duplicates included: 5 walls plus 2 doors gives 7, while
        // GetCategoryCount gives 2 for the same data.
        return Walls.Count + Floors.Count + Roofs.Count + Ceilings.Count + Doors.Count +
               Door_Glass.Count + Windows_Glass.Count + Windows_Frames.Count + CurtainWalls.Count +
               Stairs.Count + Railings.Count + Columns.Count + Framing.Count + Furniture.Count +
               Appliances.Count + Casework.Count + Plumbing.Count + Mechanical.Count +
               Electrical.Count + Lighting.Count + Site.Count + Topography.Count + Other.Count;
    }
}
