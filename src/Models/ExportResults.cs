/*
 * Holds the Revit solids pulled from a model, sorted into 25 fixed category lists, plus a record
 * of every tracked element, and offers four views over those lists: a count of non-empty
 * categories, one flattened list, a name-to-list dictionary and a total count. Each of the four
 * helpers spells out the same 25 properties by hand, so a new category has to be added to every
 * one of them or it will be missing from counts, flattening or the dictionary. TrackedElements is
 * outside all four helpers and is never counted or merged with the solids. Every list starts empty
 * rather than null; because the setters are public, a caller that assigns null makes the helpers
 * throw.
 */
using Autodesk.Revit.DB;

namespace SyvaRio.Models;

/// <summary>
/// Result of extracting solids from model elements.
/// Stores BRep Solids by category for direct solid slicing.
/// </summary>
public class ExportResults
{
    /// <summary>
    /// Wall solids
    /// </summary>
    public List<Solid> Walls { get; set; } = new();
    
    /// <summary>
    /// Floor solids
    /// </summary>
    public List<Solid> Floors { get; set; } = new();
    
    /// <summary>
    /// Roof solids
    /// </summary>
    public List<Solid> Roofs { get; set; } = new();
    
    /// <summary>
    /// Ceiling solids
    /// </summary>
    public List<Solid> Ceilings { get; set; } = new();
    
    /// <summary>
    /// Door frame solids
    /// </summary>
    public List<Solid> Doors { get; set; } = new();
    
    /// <summary>
    /// Door glass panel solids
    /// </summary>
    public List<Solid> Door_Glass { get; set; } = new();
    
    /// <summary>
    /// Window glass panel solids
    /// </summary>
    public List<Solid> Windows_Glass { get; set; } = new();
    
    /// <summary>
    /// Window frame solids
    /// </summary>
    public List<Solid> Windows_Frames { get; set; } = new();
    
    /// <summary>
    /// Curtain wall solids
    /// </summary>
    public List<Solid> CurtainWalls { get; set; } = new();
    
    /// <summary>
    /// Stair solids
    /// </summary>
    public List<Solid> Stairs { get; set; } = new();
    
    /// <summary>
    /// Railing solids
    /// </summary>
    public List<Solid> Railings { get; set; } = new();
    
    /// <summary>
    /// Column solids
    /// </summary>
    public List<Solid> Columns { get; set; } = new();
    
    /// <summary>
    /// Structural framing solids
    /// </summary>
    public List<Solid> Framing { get; set; } = new();
    
    /// <summary>
    /// Furniture solids
    /// </summary>
    public List<Solid> Furniture { get; set; } = new();
    
    /// <summary>
    /// Appliance solids
    /// </summary>
    public List<Solid> Appliances { get; set; } = new();
    
    /// <summary>
    /// Casework (cabinets, vanities) solids
    /// </summary>
    public List<Solid> Casework { get; set; } = new();
    
    /// <summary>
    /// Plumbing fixture solids
    /// </summary>
    public List<Solid> Plumbing { get; set; } = new();
    
    /// <summary>
    /// Mechanical equipment solids
    /// </summary>
    public List<Solid> Mechanical { get; set; } = new();
    
    /// <summary>
    /// Electrical equipment solids
    /// </summary>
    public List<Solid> Electrical { get; set; } = new();
    
    /// <summary>
    /// Lighting fixture solids
    /// </summary>
    public List<Solid> Lighting { get; set; } = new();
    
    /// <summary>
    /// Site element solids
    /// </summary>
    public List<Solid> Site { get; set; } = new();
    
    /// <summary>
    /// Planting solids
    /// </summary>
    public List<Solid> Plantings { get; set; } = new();
    
    /// <summary>
    /// Topography solids
    /// </summary>
    public List<Solid> Topography { get; set; } = new();

    /// <summary>
    /// Massing solids
    /// </summary>
    public List<Solid> Masses { get; set; } = new();

    /// <summary>
    /// Other category solids
    /// </summary>
    public List<Solid> Other { get; set; } = new();

    /// <summary>
    /// Every extracted element and how it was categorized.
    /// </summary>
    public List<TrackedElement> TrackedElements { get; set; } = new();

    /// <summary>
    /// Gets the count of non-empty categories
    /// </summary>
    public int GetCategoryCount()
    {
        // Counts categories, not solids, so the result runs from 0 to 25 and a category with one
        // solid weighs the same as one with a thousand. For example, 40 walls, 2 floors and
        // everything else empty gives 2.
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
        if (Plantings.Count > 0) count++;
        if (Topography.Count > 0) count++;
        if (Masses.Count > 0) count++;
        if (Other.Count > 0) count++;
        
        return count;
    }
    
    /// <summary>
    /// Gets all solids combined into a single list
    /// </summary>
    public List<Solid> GetAllSolids()
    {
        // Concatenates in declaration order, walls first and Other last, so callers that index
        // into the result see that order. The new list holds the same Solid references as the
        // category lists, and a solid stored under two categories appears twice. Adding to or
        // removing from the returned list leaves the categories unchanged.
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
        all.AddRange(Plantings);
        all.AddRange(Topography);
        all.AddRange(Masses);
        all.AddRange(Other);
        return all;
    }
    
    /// <summary>
    /// Gets a dictionary mapping category name to solid list (for API compatibility)
    /// </summary>
    public Dictionary<string, List<Solid>> GetCategoryDictionary()
    {
        // Builds a fresh dictionary on each call, but its values are the very list instances held
        // by the properties, so adding a solid through the dictionary adds it to this object too.
        // Keys are the property names spelled exactly, including the underscores in Door_Glass,
        // Windows_Glass and Windows_Frames, which is the shape SlicedPiece.CategorySolids follows.
        // If a property is later replaced with a new list, a dictionary fetched earlier still
        // points at the old one.
        return new Dictionary<string, List<Solid>>
        {
            ["Walls"] = Walls,
            ["Floors"] = Floors,
            ["Roofs"] = Roofs,
            ["Ceilings"] = Ceilings,
            ["Doors"] = Doors,
            ["Door_Glass"] = Door_Glass,
            ["Windows_Glass"] = Windows_Glass,
            ["Windows_Frames"] = Windows_Frames,
            ["CurtainWalls"] = CurtainWalls,
            ["Stairs"] = Stairs,
            ["Railings"] = Railings,
            ["Columns"] = Columns,
            ["Framing"] = Framing,
            ["Furniture"] = Furniture,
            ["Appliances"] = Appliances,
            ["Casework"] = Casework,
            ["Plumbing"] = Plumbing,
            ["Mechanical"] = Mechanical,
            ["Electrical"] = Electrical,
            ["Lighting"] = Lighting,
            ["Site"] = Site,
            ["Plantings"] = Plantings,
            ["Topography"] = Topography,
            ["Masses"] = Masses,
            ["Other"] = Other
        };
    }
    
    /// <summary>
    /// Total count of all solids across all categories
    /// </summary>
    public int GetTotalSolidCount()
    {
        // Gives the same number as GetAllSolids().Count without building a list. A solid held in
        // two categories counts once for each.
        return Walls.Count + Floors.Count + Roofs.Count + Ceilings.Count +
               Doors.Count + Door_Glass.Count + Windows_Glass.Count + 
               Windows_Frames.Count + CurtainWalls.Count + Stairs.Count +
               Railings.Count + Columns.Count + Framing.Count + Furniture.Count + 
               Appliances.Count + Casework.Count + Plumbing.Count +
               Mechanical.Count + Electrical.Count + Lighting.Count +
               Site.Count + Plantings.Count + Topography.Count + Masses.Count + Other.Count;
    }
}
