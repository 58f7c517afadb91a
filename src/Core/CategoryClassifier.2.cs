/*
 * Maps a Revit category to one of a fixed set of export group names by switching on its built-in
 * category id. Several ids share a name, and a null or unmatched category falls to Other.
 */
using Autodesk.Revit.DB;

namespace SyvaRio.Core;

/// <summary>
/// Classifies Revit categories into named export categories.
/// </summary>
public static class CategoryClassifier
{
    /// <summary>
    /// These are two built-in category values written as raw integers and matched in the switch
    /// like named members.
    /// </summary>
    private const BuiltInCategory CurtainWallPartCategory = (BuiltInCategory)(-2000172);
    private const BuiltInCategory RailingCategory = (BuiltInCategory)(-2000175);

    /// <summary>
    /// Maps a category to a canonical category name for export.
    /// </summary>
    public static string GetCategoryName(Category? category)
    {
        if (category == null) return "Other";

        // Id.Value is cast straight to the enum, so an id that is not a built-in category misses
        // every arm and becomes Other.
        BuiltInCategory bic = (BuiltInCategory)category.Id.Value;

        // OST_StairsRailing is grouped with Stairs, while RailingCategory gets its own Railings
        // group.
        return bic switch
        {
            BuiltInCategory.OST_Walls => "Walls",
            BuiltInCategory.OST_Floors => "Floors",
            BuiltInCategory.OST_Roofs => "Roofs",
            BuiltInCategory.OST_Ceilings => "Ceilings",
            BuiltInCategory.OST_Doors => "Doors",
            BuiltInCategory.OST_Windows => "Windows",
            BuiltInCategory.OST_CurtainWallMullions or CurtainWallPartCategory => "CurtainWalls",
            BuiltInCategory.OST_Stairs or BuiltInCategory.OST_StairsRailing => "Stairs",
            RailingCategory => "Railings",
            BuiltInCategory.OST_Columns or BuiltInCategory.OST_StructuralColumns => "Columns",
            BuiltInCategory.OST_StructuralFraming => "Framing",
            BuiltInCategory.OST_Furniture or BuiltInCategory.OST_FurnitureSystems => "Furniture",
            BuiltInCategory.OST_Casework => "Casework",
            BuiltInCategory.OST_PlumbingFixtures => "Plumbing",
            BuiltInCategory.OST_MechanicalEquipment => "Mechanical",
            BuiltInCategory.OST_ElectricalFixtures or BuiltInCategory.OST_ElectricalEquipment => "Electrical",
            BuiltInCategory.OST_LightingFixtures => "Lighting",
            BuiltInCategory.OST_Site or BuiltInCategory.OST_Planting => "Site",
            BuiltInCategory.OST_Topography => "Topography",
            _ => "Other"
        };
    }
}
